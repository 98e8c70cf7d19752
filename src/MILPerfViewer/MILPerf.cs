/*
 * Samples performance counters on a WinForms timer into one fixed-length ring buffer per counter,
 * and draws them as a line graph, a bar histogram or a text report. CounterPanel owns the list of
 * CounterInfo entries. PCountersCollection wraps that same list to add and remove counters, and
 * CounterItem exposes one entry. ColorManager is static: it hands out colours with 16x16 swatch
 * images and reuses released colours. On each tick the panel advances its write index, stores one
 * sample per counter, recomputes statistics, may rescale, and invalidates itself and its parent,
 * so Paint then calls Draw.
 */
#region Using directives

using System;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using CNTFiles;
using System.Collections;

#endregion


namespace MILPerfViewer
{
	#region ListViewItemComparer
	/// <summary>
	/// Compares two ListViewItems by the text of sub-item col, so numbers sort as strings (for
	/// example "10" comes before "9"). For descending order the arguments are swapped.
	/// </summary>
	internal class ListViewItemComparer : IComparer 
	{
		private int col;
		private SortOrder m_ReverseCompare;

		public ListViewItemComparer() 
		{
			col = 0;
			m_ReverseCompare = SortOrder.Ascending;
		}

		public ListViewItemComparer(int column, SortOrder ReverseCompare) 
		{
			col = column;
			m_ReverseCompare = ReverseCompare;
		}
		public int Compare(object x, object y) 
		{
			if (m_ReverseCompare == SortOrder.Descending)
			{
				return String.Compare(((ListViewItem)y).SubItems[col].Text, ((ListViewItem)x).SubItems[col].Text);
			}
			else
			{
				return String.Compare(((ListViewItem)x).SubItems[col].Text, ((ListViewItem)y).SubItems[col].Text);
			}
		}
	}
	#endregion

	#region CounterInfo Class
	/// <summary>
	/// Holds one counter's state. PCValues is a ring buffer written at the panel's current index,
	/// while MaxVal, MinVal and Average cover the whole buffer.
	/// </summary>
	public class CounterInfo
	{
		public PerformanceCounter	CounterObj;
		public Color				CounterColor;
		public Pen					CounterPen;
		public Pen					CounterPenBold;
		public Brush				CounterBrush;
		public int					CounterColorindex;
		public object				CounterUserRef;
		public double[]				PCValues;
		public double				MaxVal;
		public double				MinVal;
		public double				Average;
		/// <summary>
		/// Sampled values are divided by Scale before plotting; AutoScaleRoutine only overwrites it
		/// while AutoScale is true.
		/// </summary>
		public double				Scale = 1.0;
		public bool					AutoScale= true;
		public bool					Bold = false;	
	}
	#endregion
	
	#region CounterPanel Class
	public class CounterPanel: Panel
	{
		#region Private members
		private System.Collections.Generic.List<CounterInfo> m_CounterList;

		private GrpMode m_GraphMode;
		private int		m_NoOfPoints;
		/// <summary>
		/// After each tick this equals m_CurrentDrawIndex, and the next tick's slot is derived from
		/// it.
		/// </summary>
		private	int		m_LastDrawIndex;
		private int		m_CurrentDrawIndex;
		private int		m_SampleInterval;
		private Timer	m_SampleTimer;

		private Point	Origin;
		private	Rectangle	GraphicZone;
		private	Pen		   BlackPen;
		private Pen		   RedPen;	
		private Pen		   GridPen;	
		private Font	   m_FontTitle;
        private Font	   m_FontAxis;

		private MainForm m_Parent;
		#endregion

		#region Public members
		public string m_Title = "MIL Performance Graph";
		public string m_VerticalAxis = "";
		public bool HorizontalGrid = true;
		public bool VerticalGrid;
		public bool VerticalNb = true;
		
		private double m_MinVal;
		private double m_MaxVal = 100;

		private bool	m_Record;
		private long	m_RecordTime;

		#endregion

		/// <summary>
		/// NbOfPoints must be non-zero, because the write index is taken modulo it and DrawGraph
		/// divides by it. The timer starts before Tick is hooked, but no tick can run until this
		/// constructor returns to the message loop.
		/// </summary>
		public  CounterPanel(MainForm Parent, int NbOfPoints, int SampleInterval)
		{
			m_Parent = Parent;
			m_CounterList   = new System.Collections.Generic.List<CounterInfo>();

			m_GraphMode		= GrpMode.Graph;
			m_NoOfPoints		= NbOfPoints;
			m_LastDrawIndex	= 0;
			m_CurrentDrawIndex = 0;
			m_SampleInterval	= SampleInterval;

			Origin = new Point(0, 0);
			GraphicZone = new Rectangle();
			BlackPen = new Pen(Color.Black, 4);
			RedPen = new Pen(Color.Red, 3);
			GridPen = new Pen(Color.Black, 1.0f);
			GridPen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
			BlackPen.StartCap = System.Drawing.Drawing2D.LineCap.Flat;
			BlackPen.EndCap = System.Drawing.Drawing2D.LineCap.ArrowAnchor;

			m_FontTitle = new Font("Verdana", 14);
			m_FontAxis = new Font("Verdana", 10);

			m_SampleTimer = new Timer();
			m_SampleTimer.Interval = m_SampleInterval;
			m_SampleTimer.Start();
			
			m_SampleTimer.Tick += new EventHandler(this.UpdateCounters);
			this.Paint += new System.Windows.Forms.PaintEventHandler(Drawing);
		}

		#region Public members
		public int NbOfPoint {
			get{ return m_NoOfPoints; }
		}

		public void Start()
		{
			m_SampleTimer.Start();
		}

		public void Stop()
		{
			m_SampleTimer.Stop();
		}

		/// <summary>
		/// Paints through CreateGraphics instead of the paint event's Graphics. The plot area sits
		/// at (70,40) and is 110 px narrower and 80 px shorter than the panel; for example, a
		/// 500x300 panel gives a 390x220 zone.
		/// </summary>
		public void Draw()
		{
			Graphics G = this.CreateGraphics();

			GraphicZone.Location = new System.Drawing.Point(70, 40);
			GraphicZone.Size = new System.Drawing.Size(this.Size.Width - 110, this.Size.Height - 80);

			StringFormat drawFormat = new StringFormat();
			drawFormat.LineAlignment = StringAlignment.Center;
			drawFormat.Alignment = StringAlignment.Center;

			G.DrawString(m_Title, m_FontTitle, System.Drawing.Brushes.Black, GraphicZone.Left + GraphicZone.Width/2, GraphicZone.Top - 25, drawFormat);
			drawFormat.Dispose();
			drawFormat = new StringFormat(StringFormatFlags.DirectionVertical);
			drawFormat.LineAlignment = StringAlignment.Center;
			drawFormat.Alignment = StringAlignment.Center;

			G.DrawString(m_VerticalAxis, m_FontAxis, System.Drawing.Brushes.Black, 10.0f, GraphicZone.Top + GraphicZone.Height/2, drawFormat);
			drawFormat.Dispose();
	
			// draw the axis
			G.FillRectangle(System.Drawing.Brushes.White, GraphicZone);

			G.DrawLine(BlackPen, GraphicZone.Left, GraphicZone.Bottom, GraphicZone.Left, GraphicZone.Top - 10);
			G.DrawLine(BlackPen, GraphicZone.Left, GraphicZone.Bottom, GraphicZone.Right + 10, GraphicZone.Bottom);

			drawFormat = new StringFormat();
			drawFormat.LineAlignment = StringAlignment.Center;
			drawFormat.Alignment = StringAlignment.Far;
		
			// Draw the grid & the vertical axis values
			double val = (m_MaxVal - m_MinVal) / 5;
			int  j;
			
			for (int i = 0; i < 6; i++)
			{
				j = GraphicZone.Bottom - (i * GraphicZone.Height)/5; 
				
				if (VerticalNb)
					G.DrawString((m_MinVal + i*val).ToString("0.0"), m_FontAxis, System.Drawing.Brushes.Black, GraphicZone.Left - 10, j, drawFormat);
                
				if (HorizontalGrid)
					G.DrawLine(GridPen, GraphicZone.Left, j, GraphicZone.Right, j);
                
				if (VerticalGrid)
				{
					// j is reused here as an x coordinate, so the vertical grid lines share the
					// five-step spacing.
					j = GraphicZone.Left + (i * GraphicZone.Width)/5;
					
					G.DrawLine(GridPen, j, GraphicZone.Bottom, j, GraphicZone.Top);
					
				}
			}

			drawFormat.Dispose();
		
			switch (m_GraphMode)
			{
				case GrpMode.Graph:
					DrawGraph(G);
					break;

				case GrpMode.Histogram:
					DrawHistogram(G);
					break;

				case GrpMode.Report:
					DrawReport(G);
					break;
				
				default:
					break;
			}

			G.Dispose();
		}

		/// <summary>
		/// Plots every buffer slot left to right, which puts the newest sample under the red cursor
		/// with older samples wrapping around it. The y value is Bottom - Height*(v/Scale -
		/// min)/(max - min); for example, Height 220, range 0-100, v 50 and Scale 1 put the point
		/// 110 px above Bottom. If drawing a counter throws OverflowException, that counter is
		/// skipped.
		/// </summary>
		private void DrawGraph(Graphics Gr)
		{
			// Vertical line showing current Position
			int CurrentPos = GraphicZone.Left + (GraphicZone.Width * m_CurrentDrawIndex)/m_NoOfPoints;

			Gr.DrawLine(RedPen, CurrentPos, GraphicZone.Bottom, CurrentPos, GraphicZone.Top);
			// One point array is reused for every counter; each counter overwrites it before its
			// lines are drawn.
			Point[]  dr_pts = new Point[m_NoOfPoints];
			
			foreach (CounterInfo currCounter in m_CounterList)
			{
				try
				{
					for (int i = 0; i < currCounter.PCValues.Length && i < m_NoOfPoints; i++)
					{
						dr_pts[i] = new Point(GraphicZone.Left + (GraphicZone.Width * i)/m_NoOfPoints,
										(int)(GraphicZone.Bottom - (GraphicZone.Height*(currCounter.PCValues[i]/currCounter.Scale - m_MinVal))/(m_MaxVal - m_MinVal)));
					}

					if (currCounter.Bold)
						Gr.DrawLines(currCounter.CounterPenBold, dr_pts);
					else
						Gr.DrawLines(currCounter.CounterPen, dr_pts);
				}
				catch (OverflowException)
				{
				} 
			}
		}

		/// <summary>
		/// Draws one bar per counter, side by side with equal widths, sized by the value at the
		/// current index. For example, a 390 px zone with 3 counters gives 130 px bars.
		/// </summary>
		private void DrawHistogram(Graphics Gr)
		{
			int Interval = 0;
			
			if (m_CounterList.Count == 0)	return;
			 
			Interval = GraphicZone.Width / m_CounterList.Count;

			int X1  = GraphicZone.Left;
			int Y1 = 0;
			int Y2 = 0;

			foreach (CounterInfo currCounter in m_CounterList)
			{
				Y2 = (int)(GraphicZone.Height * ((currCounter.PCValues[m_CurrentDrawIndex]/currCounter.Scale) - m_MinVal)/(m_MaxVal - m_MinVal));
				Y1 = GraphicZone.Bottom - Y2;
				
				Gr.FillRectangle(currCounter.CounterBrush, X1, Y1, Interval, Y2);

				X1 += Interval;
			}
		}
		
		private void DrawReport(Graphics Gr)
		{
			// One line per counter in its colour: counter, instance and latest value.
			int Y = GraphicZone.Top;

			foreach (CounterInfo currCounter in m_CounterList)
			{
				Gr.DrawString(currCounter.CounterObj.CounterName + "   " + currCounter.CounterObj.InstanceName + "   " + currCounter.PCValues[m_CurrentDrawIndex].ToString("0.0"),
					m_FontAxis, currCounter.CounterBrush, GraphicZone.Left + 10, Y);
				Y += m_FontAxis.Height;
			}
		}

		/// <summary>
		/// Casts the sender, so this handler only works when the Paint event comes from a
		/// CounterPanel.
		/// </summary>
		void Drawing(object sender, PaintEventArgs e)
		{
			((CounterPanel)sender).Draw();
		}

		/// <summary>
		/// Ignores calls whose sender is not this panel's own timer.
		/// </summary>
		public void UpdateCounters(object sender, EventArgs eArgs)
		{
			if (sender != m_SampleTimer) return;
			
			bool bScaleChange = false;

			// Wraps around the ring buffer: with 100 points, index 99 is followed by 0.
			m_CurrentDrawIndex = (m_LastDrawIndex + 1)%m_NoOfPoints;
			m_LastDrawIndex = m_CurrentDrawIndex;

			foreach( CounterInfo currCounter in m_CounterList )
			{
				double Avg = 0;
				double Max = 0;
				double Min = 0;

				try
				{
					CounterSample PCSample;
			
					PCSample = currCounter.CounterObj.NextSample();

					// A RawBase sample is stored as its raw value; every other type goes through
					// NextValue, which computes a value from successive samples.
					if (PCSample.CounterType == PerformanceCounterType.RawBase)
						currCounter.PCValues[m_CurrentDrawIndex]	= PCSample.RawValue;
					else
						currCounter.PCValues[m_CurrentDrawIndex]	= currCounter.CounterObj.NextValue();

					// The statistics scan the whole buffer, including slots not yet written or
					// cleared to 0, so Min stays at 0 or below until the buffer fills with
					// positive values.
					Max = currCounter.PCValues[0];
					Min = currCounter.PCValues[0];
					Avg = 0;

					foreach (double value in currCounter.PCValues )
					{
						Avg += value;

						if (value >= Max)
							Max = value;

						if (value <= Min)
							Min = value;
					}

					Avg = Avg/currCounter.PCValues.Length;

					// Only a rising maximum forces a rescale; a falling one waits for the periodic
					// pass.
					if (currCounter.MaxVal < Max)
						bScaleChange = true;

					currCounter.MaxVal = Max;
					currCounter.MinVal = Min;
					currCounter.Average = Avg;
	
				}
				catch (InvalidOperationException)
				{
					// A counter that throws InvalidOperationException is removed through the
					// parent and its tree node is unchecked. The break means counters after it
					// keep the previous value in this slot for this tick.
					m_Parent.RemoveCounter(currCounter.CounterObj, ((PerfListItem)(currCounter.CounterUserRef)).NodeItem);
					((PerfListItem)(currCounter.CounterUserRef)).NodeItem.Checked = false;
					m_Parent.RemoveCounterInstance(currCounter.CounterObj.InstanceName);
					break;
				}
			}

			// Besides scale changes, rescaling runs whenever the index ends in 3, that is at 3,
			// 13, 23 and so on.
			if ((m_CurrentDrawIndex % 10 == 3) || bScaleChange)
				AutoScaleRoutine();

			// Recorded time in milliseconds.
			if (m_Record)	m_RecordTime += m_SampleInterval;

			this.Invalidate();
			// The parent is invalidated too, so anything it shows from these statistics repaints
			// along with the graph.
			m_Parent.Invalidate();
		}

		/// <summary>
		/// Picks a power-of-ten divisor that brings each auto-scaled counter's maximum into the
		/// panel's range. For example, with range 0-100, CounterPow is 2; a MaxVal of 4500 gives
		/// log10(4499)=3.65, truncated to 3, plus 1 minus 2 equals 2, so Scale is 100 and 4500 is
		/// drawn at 45. A maximum of 5 or less uses Scale 1.
		/// </summary>
		public void AutoScaleRoutine()
		{
			double	ScalePow;
			double	CounterPow = Math.Log10(m_MaxVal - m_MinVal);

			foreach (CounterInfo currCounter in m_CounterList)
			{
				if (currCounter.AutoScale)
				{
					if (currCounter.MaxVal <= 5)
						currCounter.Scale = 1;
					else
					{
						ScalePow = Math.Log10(currCounter.MaxVal - 1);
						ScalePow = Math.Truncate(ScalePow) + 1 - CounterPow;
						currCounter.Scale = Math.Pow(10, ScalePow);
					}
				}
			}
		}

		/// <summary>
		/// Zeroes every buffer and resets the index to 0; MaxVal, MinVal and Average keep their old
		/// values until the next tick.
		/// </summary>
		public void ClearCounters()
		{
			foreach (CounterInfo currCounter in m_CounterList)
			{
				for (int i = 0; i < currCounter.PCValues.Length; i++)
					currCounter.PCValues[i] = 0;
			}

			m_LastDrawIndex = 0;
			m_CurrentDrawIndex = 0;

			this.Invalidate();
		}
	
		public int CurrentDrawIndex
		{
			get{ return m_CurrentDrawIndex; }
		}

		/// <summary>
		/// Each call builds a new wrapper around the live list, so counters inserted or removed
		/// through it change what this panel samples and draws.
		/// </summary>
		public PCountersCollection Counters
		{
			get{ return new PCountersCollection(m_CounterList, m_NoOfPoints); }
		}

		public long RecordTime
		{
			get{ return m_RecordTime; }
		}

		public GrpMode Mode
		{ 
			get{ return m_GraphMode; }
			set
			{
				m_GraphMode = value;
				this.Invalidate();
			}
		}

		/// <summary>
		/// The setter stops and restarts the timer, so it also restarts sampling after Stop.
		/// </summary>
		public int SampleInterval
		{
			get{ return m_SampleInterval; }
			
			set
			{
				m_SampleInterval = value;
				m_SampleTimer.Stop();
				m_SampleTimer.Interval = m_SampleInterval;
				m_SampleTimer.Start();
			}
		}
		

		/// <summary>
		/// A value is ignored unless it stays above MinValue, which keeps the divisor in the
		/// drawing formulas positive.
		/// </summary>
		public double MaxValue
		{
			get{ return m_MaxVal; }
			set	{ if (value > m_MinVal) m_MaxVal = value; }
		}

		public double MinValue
		{ 
			get{ return m_MinVal; }
			// A value is ignored unless it stays below MaxValue, for the same reason.
			set { if (value < m_MaxVal) m_MinVal = value; }
		}

		/// <summary>
		/// Changing the value resets RecordTime to 0; assigning the value it already has leaves the
		/// time untouched.
		/// </summary>
		public bool Record 
		{
			get{ return m_Record; }
			set
			{
				if (m_Record != value)
				{
					m_RecordTime = 0;
					m_Record = value;
				}
			}
		}
		#endregion
	}
	#endregion

	#region PCountersCollection Class
	public class PCountersCollection
	{
		private System.Collections.Generic.List<CounterInfo> m_CounterList;
		private int		m_NbofPoints;

		public PCountersCollection(System.Collections.Generic.List<CounterInfo> CounterListRef, int NbofPoints)
		{
			m_CounterList = CounterListRef;
			m_NbofPoints = NbofPoints;
		}

		/// <summary>
		/// GetColor must run first, because it sets the colour that the getCurrentColor calls then
		/// read for the pens, brush and index. The buffer length comes from the point count fixed
		/// when this wrapper was built.
		/// </summary>
		public void InsertCounter(PerformanceCounter PC)
		{
			CounterInfo NewCounterInfo = new CounterInfo();

			NewCounterInfo.CounterObj = PC;
			NewCounterInfo.CounterColor = ColorManager.GetColor().color;
			NewCounterInfo.CounterPen = new Pen(ColorManager.getCurrentColor().color, 2.0f);
			NewCounterInfo.CounterPenBold = new Pen(ColorManager.getCurrentColor().color, 3.0f);
			NewCounterInfo.CounterBrush = new SolidBrush(ColorManager.getCurrentColor().color);
			NewCounterInfo.CounterColorindex = ColorManager.getCurrentColor().index;
			NewCounterInfo.PCValues = new double[m_NbofPoints];

			m_CounterList.Add(NewCounterInfo);
		}

		public void InsertCounter(PerformanceCounter PC, object UserRef)
		{
			CounterInfo NewCounterInfo = new CounterInfo();

			NewCounterInfo.CounterUserRef = UserRef;
			NewCounterInfo.CounterObj = PC;
			NewCounterInfo.CounterColor = ColorManager.GetColor().color;
			NewCounterInfo.CounterPen = new Pen(ColorManager.getCurrentColor().color, 2.0f);
			NewCounterInfo.CounterPenBold = new Pen(ColorManager.getCurrentColor().color, 3.0f);
			NewCounterInfo.CounterBrush = new SolidBrush(ColorManager.getCurrentColor().color);
			NewCounterInfo.CounterColorindex = ColorManager.getCurrentColor().index;
			NewCounterInfo.PCValues = new double[m_NbofPoints];

			m_CounterList.Add(NewCounterInfo);
		}

		/// <summary>
		/// Matches on category, instance and counter name together, and removes only the first
		/// match. It returns that match's colour to ColorManager and disposes its pens and brush.
		/// The break is required because the list was changed during enumeration.
		/// </summary>
		public void RemoveCounter(PerformanceCounter PC)
		{
			System.Collections.IEnumerator colCounterInfo = m_CounterList.GetEnumerator();
			bool	bCatName, bInstName, bCountName;

			bCatName = bInstName = bCountName = false;

			while (colCounterInfo.MoveNext())
			{
				bCatName   = ((CounterInfo)(colCounterInfo.Current)).CounterObj.CategoryName.Equals(PC.CategoryName);
				bInstName  = ((CounterInfo)(colCounterInfo.Current)).CounterObj.InstanceName.Equals(PC.InstanceName);
				bCountName = ((CounterInfo)(colCounterInfo.Current)).CounterObj.CounterName.Equals(PC.CounterName);

				if (bCatName && bInstName && bCountName)
				{
					ColorManager.DisposeColor(((CounterInfo)(colCounterInfo.Current)).CounterColorindex);
					((CounterInfo)(colCounterInfo.Current)).CounterPen.Dispose();
					((CounterInfo)(colCounterInfo.Current)).CounterPenBold.Dispose();
					((CounterInfo)(colCounterInfo.Current)).CounterBrush.Dispose();
					m_CounterList.Remove((CounterInfo)(colCounterInfo.Current));	
					break;
				}
			}
		}
		
		public int GetCount()
		{
			return m_CounterList.Count;
		}

		public CounterItem this[int index]
		{
			// Wraps the live entry, so CounterItem setters change the counter the panel draws.
			get{ return new CounterItem(m_CounterList[index]); }
		}
	}
	#endregion

	#region CounterItem Class
	public class CounterItem
	{
		private CounterInfo m_Counter;
		
		public CounterItem(CounterInfo Counter)
		{
			m_Counter = Counter;
		}
		
		public string CounterName
		{
			get{ return m_Counter.CounterObj.CounterName; }
		}
	
		public string CategoryName
		{
			get{ return m_Counter.CounterObj.CategoryName; }
		}

		public string InstanceName
		{
			get{ return m_Counter.CounterObj.InstanceName; }
		}

		public double MaxValue
		{
			get{ return m_Counter.MaxVal; }
		}
		
		public double MinValue
		{
			get{ return m_Counter.MinVal; }
		}
		
		public double AverageValue
		{
			get{ return m_Counter.Average; }
		}

		public double[] Values
		{
			get{ return m_Counter.PCValues; }
		}

		public string CounterHelp
		{
			get{ return m_Counter.CounterObj.CounterHelp; }
		}

		/// <summary>
		/// Rebuilds both pens and the brush in the new colour and disposes the old ones. The
		/// ColorManager index stays the same, so removing the counter later releases the originally
		/// assigned colour.
		/// </summary>
		public System.Drawing.Color CounterColor
		{
			get{ return m_Counter.CounterColor; }
			set
			{
				m_Counter.CounterColor = value;

				if (m_Counter.CounterPen != null) 
					m_Counter.CounterPen.Dispose();
				m_Counter.CounterPen = new Pen(m_Counter.CounterColor, 2.0f);

				if (m_Counter.CounterPenBold != null) 
					m_Counter.CounterPenBold.Dispose();

				m_Counter.CounterPenBold = new Pen(m_Counter.CounterColor, 3.0f);

				if (m_Counter.CounterBrush != null) 
					m_Counter.CounterBrush.Dispose();
				
				m_Counter.CounterBrush = new SolidBrush(m_Counter.CounterColor);
			}
		}

		public object UserRef
		{
			get{ return m_Counter.CounterUserRef; }
			set{ m_Counter.CounterUserRef = value; }
		}

		public bool Bold
		{
			get{ return m_Counter.Bold; }
			set{ m_Counter.Bold = value; }
		}

		/// <summary>
		/// Writes are ignored while AutoScale is true; set AutoScale to false first.
		/// </summary>
		public double Scale
		{
			get{ return m_Counter.Scale; }
			set
			{
				if (!m_Counter.AutoScale)
					m_Counter.Scale = value;
			}
		}

		public bool AutoScale
		{
			get{ return m_Counter.AutoScale; }
				set{ m_Counter.AutoScale = value; }
		}
	}
	#endregion

	/// <summary>
	/// Keeps every colour ever created in m_ColorList, each with a swatch in the image list.
	/// Released colours go on a stack, and GetColor reuses the most recently released one before
	/// generating a new colour.
	/// </summary>
	public class ColorManager
	{
		public ColorManager() {}

		public static void start()
		{
			m_ImageList.ImageSize = new Size(16, 16);
		}

		public static ImageList Imagelist
		{
			get{ return m_ImageList; }
		}

		public static Color_Index GetColor()
		{
			Color_Index Return;

			if (m_ColorStack.Count == 0)
			{
				Return = new Color_Index();
				PrevColor = NextColor(PrevColor);
				Return.color = PrevColor;
				// The index is the new swatch's position in the image list; DisposeColor(int)
				// later uses it as a position in m_ColorList.
				Return.index = m_ImageList.Images.Count;
				m_ColorList.Add(Return);
				Bitmap image = new Bitmap(16, 16);
				Graphics Gr = Graphics.FromImage(image);
				SolidBrush Brush = new SolidBrush(Return.color);
				Gr.FillRectangle(Brush, 0, 0, 16, 16);
				Brush.Dispose();
				Gr.Dispose();
				m_ImageList.Images.Add(image);
				m_CurrentColorIndex = Return;
				return Return;
			}
			else
			{
				Return = m_ColorStack.Pop();
				m_CurrentColorIndex = Return;
				return Return;
			}
		}

		/// <summary>
		/// Pushes back the first listed entry whose colour equals the argument, or does nothing if
		/// none matches.
		/// </summary>
		public static void DisposeColor(Color ColortoDispose)
		{
			Color_Index colorIndex;

			System.Collections.IEnumerator colColIndex = m_ColorList.GetEnumerator();

			while (colColIndex.MoveNext())
			{
				colorIndex = (Color_Index)(colColIndex.Current);

				if (colorIndex.color.Equals(ColortoDispose))
				{
					m_ColorStack.Push(colorIndex);
					return;
				}
			}

		}

		public static void DisposeColor(int IndextoDispose)
		{
			m_ColorStack.Push(m_ColorList[IndextoDispose]);
		}

		public static Color_Index getCurrentColor()
		{
			return m_CurrentColorIndex;
		}

		/// <summary>
		/// Generates a fixed sequence of colours from the previous one. Starting from red
		/// (255,0,0), the G==0 branch gives (63,255,0), the B&lt;50 branch then gives (31,127,255),
		/// and the B&gt;=200 branch then gives (15,63,127). The final check moves near-white
		/// results away from the background.
		/// </summary>
		public static Color NextColor(Color PrevColor)
		{
			int R = PrevColor.R;
			int G = PrevColor.G;
			int B = PrevColor.B;

			if (R == 0 && G == 0 && B == 0)
			{
				G = 255;
			}
			else if (G == 0)
			{
				R /= 4;
				G = 255;
			}
			else if (B < 50)
			{
				R /= 2;
				B = 255;
				G /= 2;
			}
			else if (B >= 200 && B <= 255)
			{
				B /= 2;
				R /= 2;
				G /= 2;
			}
			else
			{
				R+=119;
				R %= 255;
				B+=53;
				B %= 255;
				G+=61;
				G %= 255;
			}

			if (R > 240 && G > 240 && B > 240)
			{
				R = (R + 91) % 255;
				G = (G + 53) % 255;
				B = (B + 41) % 255;
			}

			return Color.FromArgb(R, G, B);
		}

		private static ImageList m_ImageList = new ImageList();
		private static System.Collections.Generic.List<Color_Index> m_ColorList = new System.Collections.Generic.List<Color_Index>();
		private static System.Collections.Generic.Stack<Color_Index> m_ColorStack = new System.Collections.Generic.Stack<Color_Index>();

		private static Color PrevColor = Color.Red;
		private static Color_Index m_CurrentColorIndex;
	}

	/// <summary>
	/// Pairs a colour with the position of its swatch image.
	/// </summary>
	public struct Color_Index
	{
		public Color color;
		public int index;
	}

	#region GrpMode Enum
	/// <summary>
	/// Chooses which drawing routine Draw calls after painting the axes.
	/// </summary>
	public enum GrpMode
	{
		Graph, Histogram, Report
	}
	#endregion

	#region NODETYPE Enum
	public enum NodeType
	{
		ROOT, CATEGORY, INSTANCE, COUNTER
	}
	#endregion
}
