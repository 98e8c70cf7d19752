/*
 * xUnit tests that run MainForm through its own tree, menus and toolbar boxes, then check the
 * panel's counters and the legend. The helpers find controls by exact type, tick counter nodes,
 * click menu items by text, type into boxes and press Enter, and pump the message loop until a
 * condition holds or ten seconds pass. Most checks wait for real samples to reach the legend, so
 * the constructor shortens the sample interval.
 */
#region Using directives

using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MILPerfViewer;
using Xunit;

#endregion

namespace MILPerfViewer.Tests
{
	/// <summary>
	/// Each test builds the main window as Program does, with a single-instance category of its own
	/// ("Big" at 2500, "Small" at 5), and drives it through the form's controls.
	/// </summary>
	public class MainFormTests : IDisposable
	{
		/// <summary>
		/// Counts constructions so each test instance gets a category name that no earlier test in
		/// the run has used.
		/// </summary>
		private static int		s_Tests;
		private string			Category = "MILPerfViewer Test " + ++s_Tests;
		private MainForm		m_Form;
		private CounterPanel	m_Panel;
		private TreeView		m_Tree;
		private ListView		m_List;

		/// <summary>
		/// The values are written once the form is built: Mono then lists every written counter of
		/// the category as an instance of it.
		/// </summary>
		public MainFormTests()
		{
			CounterCreationDataCollection Counters = new CounterCreationDataCollection();

			Counters.Add(new CounterCreationData("Big", "A big count.", PerformanceCounterType.NumberOfItems32));
			Counters.Add(new CounterCreationData("Small", "A small count.", PerformanceCounterType.NumberOfItems32));
			PerformanceCounterCategory.Create(Category, "Test counters.", PerformanceCounterCategoryType.SingleInstance, Counters);

			m_Form = new MainForm();
			m_Form.Show();
			new PerformanceCounter(Category, "Big", false).RawValue = 2500;
			new PerformanceCounter(Category, "Small", false).RawValue = 5;
			m_Panel = Find<CounterPanel>(m_Form);
			m_Tree = Find<TreeView>(m_Form);
			m_List = Find<ListView>(m_Form);
			// A 50 ms interval keeps Pump's waits short.
			m_Panel.SampleInterval = 50;
		}

		public void Dispose()
		{
			// Sampling is stopped before the form is disposed.
			m_Panel.Stop();
			m_Form.Dispose();
		}

		#region Helpers
		/// <summary>
		/// Depth-first search for the first control whose type is exactly T; returns null if none
		/// is found.
		/// </summary>
		private static T Find<T>(Control Parent) where T : Control
		{
			foreach (Control Child in Parent.Controls)
			{
				// The exact type comparison keeps Find<ToolStrip> from returning the MenuStrip or
				// the StatusStrip, both of which are ToolStrip subclasses.
				T Found = (Child.GetType() == typeof(T)) ? (T)Child : Find<T>(Child);

				if (Found != null)
					return Found;
			}

			return null;
		}

		/// <summary>
		/// Looks only at nodes directly under each category. That holds for the test category: the
		/// tree was filled before any value was written, so its counters sit under the category
		/// node.
		/// </summary>
		private TreeNode Node(string CategoryName, string CounterName)
		{
			foreach (TreeNode CatNode in m_Tree.Nodes[0].Nodes)
			{
				foreach (TreeNode CounterNode in CatNode.Nodes)
				{
					if (CatNode.Text == CategoryName && CounterNode.Text == CounterName)
						return CounterNode;
				}
			}

			return null;
		}

		/// <summary>
		/// Takes the last legend row, because CheckCounter appends, then waits until its Last
		/// column shows a non-zero sample.
		/// </summary>
		private PerfListItem Tick(string CounterName)
		{
			Node(Category, CounterName).Checked = true;
			PerfListItem Row = (PerfListItem)m_List.Items[m_List.Items.Count - 1];
			Pump(() => Row.SubItems[4].Text != "0.0" && Row.SubItems[4].Text != "");
			return Row;
		}

		/// <summary>
		/// Processes the form's queued messages every 10 ms, and fails the test if Done is still
		/// false after ten seconds.
		/// </summary>
		private static void Pump(Func<bool> Done)
		{
			DateTime End = DateTime.Now.AddSeconds(10);

			while (!Done() && DateTime.Now < End)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}

			Assert.True(Done());
		}

		/// <summary>
		/// Searches one level into each top menu, and fails with the item's text when nothing
		/// matches.
		/// </summary>
		private void Click(string Text)
		{
			foreach (ToolStripMenuItem Menu in Find<MenuStrip>(m_Form).Items)
			{
				foreach (ToolStripItem Item in Menu.DropDownItems)
				{
					if (Item.Text == Text)
					{
						Item.PerformClick();
						return;
					}
				}
			}

			Assert.True(false, Text);
		}

		/// <summary>
		/// Types Text in the box after the label and presses Enter; returns what the box then shows.
		/// </summary>
		private string Type(string Label, string Text)
		{
			ToolStrip Tools = Find<ToolStrip>(m_Form);
			ToolStripTextBox Box = null;

			// Stops one short of the end so that Items[i + 1] exists; the box is the item after
			// the matching label.
			for (int i = 0; i < Tools.Items.Count - 1; i++)
			{
				if (Tools.Items[i].Text == Label)
					Box = (ToolStripTextBox)Tools.Items[i + 1];
			}

			Box.Text = Text;
			// Calls the protected OnKeyDown through reflection to raise KeyDown with Enter, which
			// reaches ApplyBox through the host's KeyDown event.
			typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Box.TextBox, new object[] { new KeyEventArgs(Keys.Enter) });
			return Box.Text;
		}

		private string Status()
		{
			return Find<StatusStrip>(m_Form).Items[0].Text;
		}
		#endregion

		[Fact]
		public void TickPlotsTheCounterAndFillsItsRow()
		{
			PerfListItem Row = Tick("Big");

			// Scale starts at 100 for a value of 2500, Last shows the written value, and the
			// instance column is empty.
			Assert.Equal(new[] { "Big", "", Category, "100.0", "2500.0" }, new[] { Row.SubItems[0].Text, Row.SubItems[1].Text, Row.SubItems[2].Text, Row.SubItems[3].Text, Row.SubItems[4].Text });
			Assert.Equal(1, m_Panel.Counters.GetCount());
			Assert.Same(Row, m_Panel.Counters[0].UserRef);
			Assert.Equal(2500, m_Panel.Counters[0].MaxValue);
		}

		[Fact]
		public void UntickRemovesRowAndCounterAndFreesItsColour()
		{
			int Colour = Tick("Big").ImageIndex;

			Node(Category, "Big").Checked = false;

			Assert.Equal(0, m_List.Items.Count);
			Assert.Equal(0, m_Panel.Counters.GetCount());
			// The colour freed by the untick goes to the next tick.
			Assert.Equal(Colour, Tick("Small").ImageIndex);
		}

		[Fact]
		public void VanishedCounterAndInstanceAreRemoved()
		{
			PerfListItem Row = Tick("Big");

			m_Form.RemoveCounter(Row.Counter, Row.NodeItem);
			// The second call checks the repeat case.
			m_Form.RemoveCounter(Row.Counter, Row.NodeItem);
			Assert.Equal(0, m_List.Items.Count);
			Assert.Equal(0, m_Panel.Counters.GetCount());

			TreeNode Instance = null;

			// Takes the last instance node found in any category.
			foreach (TreeNode CatNode in m_Tree.Nodes[0].Nodes)
			{
				foreach (TreeNode Child in CatNode.Nodes)
				{
					if ((NodeType)Child.Tag == NodeType.INSTANCE)
						Instance = Child;
				}
			}

			m_Form.RemoveCounterInstance(Instance.Text);

			foreach (TreeNode CatNode in m_Tree.Nodes[0].Nodes)
			{
				foreach (TreeNode Child in CatNode.Nodes)
					Assert.False((NodeType)Child.Tag == NodeType.INSTANCE && Child.Text == Instance.Text);
			}
		}

		[Fact]
		public void LegendSortsByColumnAndBoldsTheSelectedLine()
		{
			PerfListItem Small = Tick("Small");
			PerfListItem Big = Tick("Big");
			MethodInfo ColumnClick = typeof(ListView).GetMethod("OnColumnClick", BindingFlags.NonPublic | BindingFlags.Instance);

			// The first click on Counter sorts ascending (Big, Small), and the second reverses the
			// order.
			ColumnClick.Invoke(m_List, new object[] { new ColumnClickEventArgs(0) });
			Assert.Equal(new[] { Big, Small }, new[] { m_List.Items[0], m_List.Items[1] });
			ColumnClick.Invoke(m_List, new object[] { new ColumnClickEventArgs(0) });
			Assert.Equal(new[] { Small, Big }, new[] { m_List.Items[0], m_List.Items[1] });

			Big.Selected = true;
			Application.DoEvents();
			// Big was ticked second, so it is item 1 in the panel's collection.
			Assert.True(m_Panel.Counters[1].Bold);
			Assert.False(m_Panel.Counters[0].Bold);
			Assert.Equal(Big.Counter.CounterHelp, Status());
		}

		[Fact]
		public void CounterLookFollowsTheAutoScaleRuleAndTheColourMenu()
		{
			PerfListItem Small = Tick("Small");
			PerfListItem Big = Tick("Big");

			// Small (5) starts at scale 1 and Big (2500) at 100.
			Assert.Equal(1, m_Panel.Counters[0].Scale);
			Assert.Equal(100, m_Panel.Counters[1].Scale);

			Big.Selected = true;
			// Until Auto Scale is toggled, the typed scale is not kept and the box snaps back to
			// 100; after the toggle the same entry sticks.
			Assert.Equal("100", Type("Scale", "1000"));
			Click("Auto Scale");
			Assert.Equal("1000", Type("Scale", "1000"));
			Assert.Equal(1000, m_Panel.Counters[1].Scale);

			Click("Next Colour");
			Assert.Equal(ColorManager.getCurrentColor().index, Big.ImageIndex);
			Assert.Equal(ColorManager.getCurrentColor().color, m_Panel.Counters[1].CounterColor);
		}

		[Fact]
		public void EachViewSetsTheModeAndDraws()
		{
			Tick("Big");
			// Undocked and moved so that the panel's position differs from its margins.
			m_Panel.Dock = DockStyle.None;
			m_Panel.Location = new System.Drawing.Point(30, 20);

			foreach (GrpMode Mode in new[] { GrpMode.Histogram, GrpMode.Report, GrpMode.Graph })
			{
				Click(Mode.ToString());
				Assert.Equal(Mode, m_Panel.Mode);
				// Called directly so each mode draws at least once.
				m_Panel.Draw();
			}

			// The plot area sits at the panel's own margins, wherever the panel is placed.
			Assert.Equal(new System.Drawing.Point(70, 40), ((System.Drawing.Rectangle)typeof(CounterPanel).GetField("GraphicZone", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m_Panel)).Location);
		}

		[Fact]
		public void StopFreezesClearEmptiesAndStartResumes()
		{
			Tick("Big");
			Click("Stop");
			Click("Clear");

			// About 200 ms of pumping, four 50 ms intervals, in which a running sampler would have
			// stored a value.
			for (int i = 0; i < 20; i++)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}

			Assert.Equal(0, m_Panel.CurrentDrawIndex);
			Assert.DoesNotContain(2500.0, m_Panel.Counters[0].Values);

			Click("Start");
			Pump(() => Array.IndexOf(m_Panel.Counters[0].Values, 2500.0) >= 0);
			Assert.Equal("200", Type("Interval (ms)", "200"));
			Assert.Equal(200, m_Panel.SampleInterval);
		}

		[Fact]
		public void RangeBoxesRefuseCrossingValues()
		{
			// A Max below the current Min of 0 and a Min above the current Max of 100 are refused.
			// ApplyBox passes both on unchecked, so the refusal comes from the panel. "abc" does
			// not parse, and the box just reverts.
			Assert.Equal("100", Type("Max", "-1"));
			Assert.Equal("0", Type("Min", "200"));
			Assert.Equal("0", Type("Min", "abc"));
			Assert.Equal("50", Type("Max", "50"));
			Assert.Equal(50, m_Panel.MaxValue);
			Assert.Equal(0, m_Panel.MinValue);
		}

		[Fact]
		public void RecordCountsSecondsAtShortIntervals()
		{
			// With a 100 ms interval, the status shows whole seconds once RecordTime reaches 1000.
			Type("Interval (ms)", "100");
			Click("Record");
			Pump(() => m_Panel.RecordTime >= 1000);
			Assert.Equal("Recording: 1 s", Status());
		}

		[Fact]
		public void CounterFileTicksItsDefaultCounters()
		{
			string FileName = Path.GetTempFileName();

			// The first line names the category and the later lines the counters; two rows are
			// expected, one for Big and one for Small.
			File.WriteAllText(FileName, Category + "\r\nBig\r\n\r\nSmall\r\n");
			m_Form.OpenCounterFile(FileName);
			Assert.Equal(2, m_List.Items.Count);
			// Row 1 is Small, ticked second, and shows its written 5.
			Pump(() => ((PerfListItem)m_List.Items[1]).SubItems[4].Text == "5.0");

			File.WriteAllText(FileName, "NoSuchCategory\n% Processor Time\n");
			m_Form.OpenCounterFile(FileName);
			Assert.Equal("Category 'NoSuchCategory' not found", Status());

			File.Delete(FileName);
			// Neither an unknown category nor a deleted file ticks anything, so the row count
			// stays at 2.
			m_Form.OpenCounterFile(FileName);
			Assert.Equal("Category '' not found", Status());
			Assert.Equal(2, m_List.Items.Count);
		}
	}
}
