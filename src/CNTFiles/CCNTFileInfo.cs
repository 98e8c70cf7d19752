/*
 * Reads a category name and a list of default counter names for a given file through three native
 * MILPerf.dll calls, and keeps them in static fields. InitCNTInfo must run first, since the two
 * getters only return what it stored. Each name comes back in a fixed char buffer and is cut at
 * its first NUL: 500 chars for the category, and one 1024-char slot per counter.
 */
namespace CNTFiles
{
	using System.Runtime.InteropServices;

	internal static class CCNTFileInfo
	{
		public static string[] CounterNames;
		private static string	CategoryName;
		
		[DllImport("MILPerf.dll")]	
		static extern unsafe int GetCategoryName(char *FileName, char *CategoryName, int CategoryNameSize);
	
		[DllImport("MILPerf.dll")]	
		static extern unsafe int GetDefaultCounterCounts(char *FileName, int *CounterCount);

		[DllImport("MILPerf.dll")]	
		static extern unsafe int GetDefaultCounters(char *FileName, char *CounterNames, int CounterNb, int CounterNameSize);

		public unsafe static void InitCNTInfo(string FileName)
		{			
			int			i = 0;
			char[]		CatName = new char[500];
			char[]		CountName = null;
			int			CounterNb = 0;
			
			fixed (char *fn = FileName)
			{
				fixed (char *cn = CatName) 
					GetCategoryName(fn, cn, 500);				
			}
			
			for (; CatName[i] != '\0'; i++);
			
				CategoryName = new string(CatName,0,i);

			fixed (char *fn = FileName)
			{
				GetDefaultCounterCounts(fn, &CounterNb);
			}
			
			// Counter j's name starts at offset j*1024. For example, with 3 counters the buffer
			// holds 3072 chars and the second name starts at 1024.
			CountName    = new char [CounterNb*1024];
			CounterNames = new string[CounterNb];
						
			fixed (char *fn = FileName)
			{
				fixed (char *cn = CountName)
					GetDefaultCounters(fn, cn, CounterNb, 1024);
			}
			
			for (int j = 0; j < CounterNb; j++ )
			{
				i = 0;
						
				for (; CountName[i + j*1024] != '\0'; i++);

				CounterNames[j] = new string(CountName, j*1024, i);
			}
		}

		public static string GetCategoryName()
		{
			return CategoryName;
		}
		
		public static string[] GetDefaultCounters()
		{
			return CounterNames;
		}
	}
}
