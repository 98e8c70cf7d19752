/*
 * Stand-in for the native MILPerf.dll, which can't be had here: the three counter-file functions that
 * src/CNTFiles/CCNTFileInfo.cs declares. It reads its own plain counter-file format: the first line is the
 * category name, each further non-empty line one default counter name (UTF-8, "\n" or "\r\n" line ends).
 * Names and the file name cross as UTF-16 (C#'s char). Each function returns 0 on success; a file that
 * can't be read returns 1 and writes nothing.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* Reads the whole file named by the null-terminated UTF-16 FileName; the caller frees it. NULL on failure. */
static char *ReadCounterFile(const uint16_t *FileName)
{
	size_t Length = 0, Size = 0, Read;
	char *Path, *Text = NULL, *Grown;
	FILE *File;

	while (FileName[Length])
		Length++;

	Path = malloc(Length * 3 + 1);
	if (!Path)
		return NULL;

	for (size_t i = 0; i < Length; i++)
	{
		uint32_t c = FileName[i];

		if (c >= 0xD800 && c < 0xDC00 && FileName[i + 1] >= 0xDC00 && FileName[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (FileName[++i] - 0xDC00);

		if (c < 0x80)
			Path[Size++] = (char)c;
		else
		{
			int Extra = c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;

			Path[Size++] = (char)((0xFF00 >> (Extra + 1)) | (c >> (6 * Extra)));
			while (Extra--)
				Path[Size++] = (char)(0x80 | ((c >> (6 * Extra)) & 0x3F));
		}
	}
	Path[Size] = '\0';

	File = fopen(Path, "rb");
	free(Path);
	if (!File)
		return NULL;

	Length = 0;
	Size = 4096;
	while ((Grown = realloc(Text, Size + 1)) != NULL)
	{
		Text = Grown;
		Read = fread(Text + Length, 1, Size - Length, File);
		Length += Read;
		if (Length < Size)
			break;
		Size *= 2;
	}

	if (!Grown || ferror(File))
	{
		free(Text);
		Text = NULL;
	}
	else
		Text[Length] = '\0';

	fclose(File);
	return Text;
}

/* Returns the line at *Position, null-terminated without its line end, and moves *Position past it; NULL at the end. */
static char *NextLine(char **Position)
{
	char *Line = *Position, *End;

	if (!*Line)
		return NULL;

	End = Line + strcspn(Line, "\n");
	*Position = *End ? End + 1 : End;
	*End = '\0';

	if (End > Line && End[-1] == '\r')
		End[-1] = '\0';

	return Line;
}

/* Writes the UTF-8 Line as UTF-16, null-terminated, in at most Size chars. */
static void CopyName(const char *Line, uint16_t *Name, int Size)
{
	const unsigned char *p = (const unsigned char *)Line;
	int n = 0;

	if (Size <= 0)
		return;

	while (*p)
	{
		uint32_t c = *p++;
		int Extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;

		if (Extra)
			c &= 0x3F >> Extra;
		while (Extra-- && (*p & 0xC0) == 0x80)
			c = (c << 6) | (*p++ & 0x3F);

		if (c >= 0x10000)
		{
			if (n + 2 > Size - 1)
				break;
			Name[n++] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10));
			Name[n++] = (uint16_t)(0xDC00 + ((c - 0x10000) & 0x3FF));
		}
		else
		{
			if (n + 1 > Size - 1)
				break;
			Name[n++] = (uint16_t)c;
		}
	}

	Name[n] = 0;
}

int GetCategoryName(uint16_t *FileName, uint16_t *CategoryName, int CategoryNameSize)
{
	char *Text = ReadCounterFile(FileName), *Position = Text, *Line;

	if (!Text)
		return 1;

	Line = NextLine(&Position);
	CopyName(Line ? Line : "", CategoryName, CategoryNameSize);
	free(Text);
	return 0;
}

/* Writes each non-empty line after the first into its Names slot (when Names is given) and returns how many there are, at most Max. */
static int ForEachCounter(char *Text, int Max, uint16_t *Names, int NameSize)
{
	char *Position = Text, *Line;
	int Count = 0;

	NextLine(&Position);
	while (Count < Max && (Line = NextLine(&Position)) != NULL)
	{
		if (!*Line)
			continue;
		if (Names)
			CopyName(Line, Names + (size_t)Count * NameSize, NameSize);
		Count++;
	}

	return Count;
}

int GetDefaultCounterCounts(uint16_t *FileName, int *CounterCount)
{
	char *Text = ReadCounterFile(FileName);

	if (!Text)
		return 1;

	*CounterCount = ForEachCounter(Text, INT32_MAX, NULL, 0);
	free(Text);
	return 0;
}

int GetDefaultCounters(uint16_t *FileName, uint16_t *CounterNames, int CounterNb, int CounterNameSize)
{
	char *Text = ReadCounterFile(FileName);

	if (!Text)
		return 1;

	ForEachCounter(Text, CounterNb, CounterNames, CounterNameSize);
	free(Text);
	return 0;
}
