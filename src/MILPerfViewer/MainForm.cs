/*
 * Builds the viewer window: a tree of every performance counter category, instance and counter on
 * this machine, a graph panel, and a legend with one row per plotted counter. Ticking a counter
 * node creates a PerformanceCounter and a PerfListItem, hands both to the panel's collection, and
 * appends the row to the legend; unticking removes both. Each counter item keeps its row in
 * UserRef, so OnInvalidated can write sampled values back into the legend, and the selection,
 * colour and scale commands can find the counter behind the selected row. Every tree node's Tag
 * holds a NodeType that the handlers check before acting. The toolbar boxes are always refilled
 * from the panel through ShowValues.
 */
#region Using directives

using System;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using CNTFiles;

#endregion


namespace MILPerfViewer
{
	#region PerfListItem Class
	/// <summary>
	/// One legend row: the plotted counter and the tree node that ticked it. Columns: Counter,
	/// Instance, Category, Scale, Last, Average, Min, Max.
	/// </summary>
	public class PerfListItem : ListViewItem
	{
		/// <summary>
		/// The tree node whose tick created this row; FindRow matches on it by reference.
		/// </summary>
		public TreeNode				NodeItem;
		public PerformanceCounter	Counter;

		/// <summary>
		/// The three name columns are filled now and the five value columns start blank;
		/// OnInvalidated fills sub-items 3 to 7 later.
		/// </summary>
		public PerfListItem(PerformanceCounter PC, TreeNode Node)
			: base(new string[] { PC.CounterName, PC.InstanceName, PC.CategoryName, "", "", "", "", "" })
		{
			Counter = PC;
			NodeItem = Node;
		}
	}
	#endregion

	#region MainForm Class
	/// <summary>
	/// Counter tree on the left; on the right the graph panel above the legend.
	/// </summary>
	public class MainForm : Form
	{
		#region Private members
		private CounterPanel		m_Panel;
		private TreeView			m_Tree;
		private ListView			m_List;
		private ToolStripStatusLabel m_Status;
		/// <summary>
		/// Kept so SetMode can uncheck every mode but the clicked one.
		/// </summary>
		private ToolStripMenuItem	m_ViewMenu;
		private ToolStripMenuItem	m_RecordItem;
		/// <summary>
		/// Its check mark mirrors the selected counter's AutoScale, set in SelectCounter and
		/// ToggleAutoScale.
		/// </summary>
		private ToolStripMenuItem	m_AutoScaleItem;
		/// <summary>
		/// ApplyBox tells which setting to change by comparing the sender with these four fields.
		/// </summary>
		private ToolStripTextBox	m_IntervalBox;
		private ToolStripTextBox	m_MaxBox;
		private ToolStripTextBox	m_MinBox;
		private ToolStripTextBox	m_ScaleBox;
		/// <summary>
		/// -1 means no column is sorted yet, so the first click on any column sorts ascending.
		/// </summary>
		private int					m_SortColumn = -1;
		private SortOrder			m_SortOrder = SortOrder.Ascending;
		#endregion

		public MainForm()
		{
			// ColorManager is started first: its Imagelist is assigned to the legend below, and
			// its colours are read when counters are ticked.
			ColorManager.start();

			m_Panel = new CounterPanel(this, 100, 1000);
			m_Panel.Dock = DockStyle.Fill;

			m_List = new ListView();
			m_List.Dock = DockStyle.Fill;
			m_List.View = View.Details;
			m_List.FullRowSelect = true;
			m_List.HideSelection = false;
			m_List.SmallImageList = ColorManager.Imagelist;
			// The columns are in PerfListItem's order; from index 3 (Scale) on they are the ones
			// OnInvalidated rewrites.
			foreach (string Column in new string[] { "Counter", "Instance", "Category", "Scale", "Last", "Average", "Min", "Max" })
				m_List.Columns.Add(Column, 100);
			m_List.ColumnClick += new ColumnClickEventHandler(SortList);
			m_List.SelectedIndexChanged += new EventHandler(SelectCounter);

			m_Tree = new TreeView();
			m_Tree.Dock = DockStyle.Fill;
			m_Tree.CheckBoxes = true;
			FillTree();
			// AfterCheck is hooked after the tree is filled; from then on every check change goes
			// through CheckCounter, including changes made from code in CheckDefaultCounters.
			m_Tree.AfterCheck += new TreeViewEventHandler(CheckCounter);

			Text = "MIL Performance Viewer";
			Size = new Size(1100, 750);

			SplitContainer Right = new SplitContainer();
			Right.Orientation = Orientation.Horizontal;
			// Size is set before SplitterDistance because a distance larger than the container's
			// current size is not accepted.
			Right.Size = new Size(800, 650);
			Right.SplitterDistance = 430;
			Right.Dock = DockStyle.Fill;
			Right.Panel1.Controls.Add(m_Panel);
			Right.Panel2.Controls.Add(m_List);

			SplitContainer Split = new SplitContainer();
			Split.Size = new Size(1100, 650);
			Split.SplitterDistance = 280;
			Split.Dock = DockStyle.Fill;
			Split.Panel1.Controls.Add(m_Tree);
			Split.Panel2.Controls.Add(Right);

			ToolStripMenuItem FileMenu = new ToolStripMenuItem("File");
			FileMenu.DropDownItems.Add("Open Counter File...", null, new EventHandler(OpenFile));

			m_ViewMenu = new ToolStripMenuItem("View");
			// One View item per GrpMode value, tagged with that value so SetMode can read it back;
			// the first value's item starts checked.
			foreach (GrpMode Mode in Enum.GetValues(typeof(GrpMode)))
				m_ViewMenu.DropDownItems.Add(Mode.ToString(), null, new EventHandler(SetMode)).Tag = Mode;
			((ToolStripMenuItem)m_ViewMenu.DropDownItems[0]).Checked = true;

			ToolStripMenuItem SamplingMenu = new ToolStripMenuItem("Sampling");
			SamplingMenu.DropDownItems.Add("Start", null, delegate { m_Panel.Start(); });
			SamplingMenu.DropDownItems.Add("Stop", null, delegate { m_Panel.Stop(); });
			SamplingMenu.DropDownItems.Add("Clear", null, delegate { m_Panel.ClearCounters(); });
			// Kept in a field so ToggleRecord can set its check mark.
			m_RecordItem = new ToolStripMenuItem("Record", null, new EventHandler(ToggleRecord));
			SamplingMenu.DropDownItems.Add(m_RecordItem);

			ToolStripMenuItem CounterMenu = new ToolStripMenuItem("Counter");
			CounterMenu.DropDownItems.Add("Next Colour", null, new EventHandler(NextColour));
			m_AutoScaleItem = new ToolStripMenuItem("Auto Scale", null, new EventHandler(ToggleAutoScale));
			CounterMenu.DropDownItems.Add(m_AutoScaleItem);

			MenuStrip Menu = new MenuStrip();
			Menu.Items.AddRange(new ToolStripItem[] { FileMenu, m_ViewMenu, SamplingMenu, CounterMenu });

			ToolStrip Tools = new ToolStrip();
			m_IntervalBox = AddBox(Tools, "Interval (ms)");
			m_MaxBox = AddBox(Tools, "Max");
			m_MinBox = AddBox(Tools, "Min");
			m_ScaleBox = AddBox(Tools, "Scale");
			// Fills the four boxes once they exist; with no row selected the Scale box stays
			// empty.
			ShowValues();

			StatusStrip Status = new StatusStrip();
			m_Status = new ToolStripStatusLabel();
			Status.AutoSize = false;
			Status.Items.Add(m_Status);

			// Docking runs from the last control added to the first, so the fill comes first.
			Controls.Add(Split);
			Controls.Add(Tools);
			Controls.Add(Menu);
			Controls.Add(Status);
			MainMenuStrip = Menu;
		}

		#region Public members
		/// <summary>
		/// Takes the counter out of the graph and its row out of the legend; a counter already
		/// removed is left alone.
		/// </summary>
		public void RemoveCounter(PerformanceCounter PC, TreeNode Node)
		{
			m_Panel.Counters.RemoveCounter(PC);

			// The row is found by its tree node, not by the counter.
			PerfListItem Row = FindRow(Node);

			if (Row != null)
				m_List.Items.Remove(Row);

			// Redraws the graph without the removed line.
			m_Panel.Invalidate();
		}

		/// <summary>
		/// Deletes each instance node named InstanceName, with its counter nodes, from every
		/// category under the machine root; legend rows are not touched here.
		/// </summary>
		public void RemoveCounterInstance(string InstanceName)
		{
			foreach (TreeNode CatNode in m_Tree.Nodes[0].Nodes)
			{
				// Walks backwards so that RemoveAt does not shift nodes still to be checked; a
				// forward walk would skip the node after each one removed.
				for (int i = CatNode.Nodes.Count - 1; i >= 0; i--)
				{
					if ((NodeType)CatNode.Nodes[i].Tag == NodeType.INSTANCE && CatNode.Nodes[i].Text == InstanceName)
						CatNode.Nodes.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// Ticks the default counters that the counter file names, under every instance of its
		/// category.
		/// </summary>
		public void OpenCounterFile(string FileName)
		{
			// Loads the file into CCNTFileInfo, whose getters below return the category and the
			// counter names it read.
			CCNTFileInfo.InitCNTInfo(FileName);

			foreach (TreeNode CatNode in m_Tree.Nodes[0].Nodes)
			{
				// Category names are compared exactly, and only the first match is used; on
				// success the status line is left as it was.
				if (CatNode.Text == CCNTFileInfo.GetCategoryName())
				{
					CheckDefaultCounters(CatNode, CCNTFileInfo.GetDefaultCounters());
					return;
				}
			}

			m_Status.Text = "Category '" + CCNTFileInfo.GetCategoryName() + "' not found";
		}
		#endregion

		/// <summary>
		/// Raised by the panel after each sample: refreshes the legend's values and the recording
		/// time.
		/// </summary>
		protected override void OnInvalidated(InvalidateEventArgs e)
		{
			base.OnInvalidated(e);

			PCountersCollection Counters = m_Panel.Counters;

			for (int i = 0; i < Counters.GetCount(); i++)
			{
				CounterItem Item = Counters[i];
				// Values lines up with sub-items 3 to 7: Scale, Last (the sample at the panel's
				// current draw index), Average, Min and Max. For example, Values[1] = 2500 goes to
				// sub-item 4 as "2500.0".
				double[] Values = { Item.Scale, Item.Values[m_Panel.CurrentDrawIndex], Item.AverageValue, Item.MinValue, Item.MaxValue };

				for (int j = 0; j < Values.Length; j++)
					((ListViewItem)Item.UserRef).SubItems[j + 3].Text = Values[j].ToString("0.0");
			}

			// RecordTime counts milliseconds here, so 1000 shows as "Recording: 1 s".
			if (m_Panel.Record)
				m_Status.Text = "Recording: " + m_Panel.RecordTime / 1000 + " s";
		}

		#region Tree
		private void FillTree()
		{
			// The root is named after this machine; every other lookup starts from
			// m_Tree.Nodes[0], which is this node.
			TreeNode Root = AddNode(m_Tree.Nodes, Environment.MachineName, NodeType.ROOT);

			foreach (PerformanceCounterCategory Category in PerformanceCounterCategory.GetCategories())
			{
				TreeNode CatNode = AddNode(Root.Nodes, Category.CategoryName, NodeType.CATEGORY);
				string[] Instances = Category.GetInstanceNames();

				// A category with no instances holds its counters itself.
				foreach (string Instance in (Instances.Length == 0) ? new string[] { "" } : Instances)
				{
					// With instances the path is category > instance > counter; without them it is
					// category > counter. CheckCounter tells the two apart by the parent's tag.
					TreeNode Parent = (Instances.Length == 0) ? CatNode : AddNode(CatNode.Nodes, Instance, NodeType.INSTANCE);

					foreach (PerformanceCounter PC in Category.GetCounters(Instance))
						AddNode(Parent.Nodes, PC.CounterName, NodeType.COUNTER);
				}
			}

			Root.Expand();
		}

		/// <summary>
		/// Every node carries its NodeType in Tag, and the handlers cast Tag without a null check,
		/// so nodes are added through here.
		/// </summary>
		private TreeNode AddNode(TreeNodeCollection Nodes, string Text, NodeType Type)
		{
			TreeNode Node = Nodes.Add(Text);

			Node.Tag = Type;
			return Node;
		}

		/// <summary>
		/// Linear search by reference; returns null when the node has no row.
		/// </summary>
		private PerfListItem FindRow(TreeNode Node)
		{
			foreach (PerfListItem Row in m_List.Items)
			{
				if (Row.NodeItem == Node)
					return Row;
			}

			return null;
		}

		private void CheckCounter(object sender, TreeViewEventArgs e)
		{
			TreeNode Node = e.Node;

			// Ticks on the root, a category or an instance do nothing, and none of them ticks the
			// counters below.
			if ((NodeType)Node.Tag != NodeType.COUNTER)
				return;

			// Unticking removes the row's own counter object, the one that was given to the panel.
			if (!Node.Checked)
			{
				PerfListItem Row = FindRow(Node);

				if (Row != null)
					RemoveCounter(Row.Counter, Node);
				return;
			}

			// Climbs one level further when the counter sits under an instance, so CatNode ends on
			// the category either way. For example, the path Cat > Inst > Ctr gives new
			// PerformanceCounter("Cat", "Ctr", "Inst", true), a read-only counter.
			TreeNode CatNode = Node.Parent;
			string Instance = "";

			if ((NodeType)CatNode.Tag == NodeType.INSTANCE)
			{
				Instance = CatNode.Text;
				CatNode = CatNode.Parent;
			}

			PerformanceCounter PC = new PerformanceCounter(CatNode.Text, Node.Text, Instance, true);
			PerfListItem NewRow = new PerfListItem(PC, Node);

			// The row goes in with the counter and becomes its UserRef; the image index is read
			// only after InsertCounter.
			m_Panel.Counters.InsertCounter(PC, NewRow);
			NewRow.ImageIndex = ColorManager.getCurrentColor().index;
			m_List.Items.Add(NewRow);
		}

		/// <summary>
		/// Recurses into instance nodes, so each named counter is ticked under every instance. Each
		/// tick adds its row through AfterCheck and CheckCounter.
		/// </summary>
		private void CheckDefaultCounters(TreeNode Parent, string[] CounterNames)
		{
			foreach (TreeNode Node in Parent.Nodes)
			{
				if ((NodeType)Node.Tag == NodeType.INSTANCE)
					CheckDefaultCounters(Node, CounterNames);
				else if (Array.IndexOf(CounterNames, Node.Text) >= 0)
					Node.Checked = true;
			}
		}
		#endregion

		#region Legend
		/// <summary>
		/// Maps the legend's first selected row back to its counter by comparing each item's
		/// UserRef; returns null when nothing is selected.
		/// </summary>
		private CounterItem SelectedCounter()
		{
			PCountersCollection Counters = m_Panel.Counters;

			for (int i = 0; i < Counters.GetCount(); i++)
			{
				if (m_List.SelectedItems.Count > 0 && Counters[i].UserRef == m_List.SelectedItems[0])
					return Counters[i];
			}

			return null;
		}

		private void SortList(object sender, ColumnClickEventArgs e)
		{
			// A second click on the same column reverses the order.
			if (e.Column == m_SortColumn && m_SortOrder == SortOrder.Ascending)
				m_SortOrder = SortOrder.Descending;
			else
				m_SortOrder = SortOrder.Ascending;

			m_SortColumn = e.Column;
			// Setting ListViewItemSorter makes the list sort straight away with the new comparer.
			m_List.ListViewItemSorter = new ListViewItemComparer(e.Column, m_SortOrder);
		}

		private void SelectCounter(object sender, EventArgs e)
		{
			PCountersCollection Counters = m_Panel.Counters;
			CounterItem Selected = SelectedCounter();

			for (int i = 0; i < Counters.GetCount(); i++)
				Counters[i].Bold = (Selected != null && Counters[i].UserRef == Selected.UserRef);

			// When the selection is cleared, the status text and the Auto Scale check keep their
			// last values.
			if (Selected != null)
			{
				m_Status.Text = Selected.CounterHelp;
				m_AutoScaleItem.Checked = Selected.AutoScale;
			}

			// Refreshes the Scale box for the new selection.
			ShowValues();
			m_Panel.Invalidate();
		}
		#endregion

		#region Menus and tool boxes
		private void OpenFile(object sender, EventArgs e)
		{
			using (OpenFileDialog Dialog = new OpenFileDialog())
			{
				Dialog.Filter = "Counter files (*.cnt)|*.cnt";

				if (Dialog.ShowDialog(this) == DialogResult.OK)
					OpenCounterFile(Dialog.FileName);
			}
		}

		private void SetMode(object sender, EventArgs e)
		{
			// The mode comes from the Tag set when the View menu was built.
			m_Panel.Mode = (GrpMode)((ToolStripItem)sender).Tag;

			// Only the clicked item stays checked.
			foreach (ToolStripMenuItem Item in m_ViewMenu.DropDownItems)
				Item.Checked = (Item == sender);
		}

		private void ToggleRecord(object sender, EventArgs e)
		{
			m_Panel.Record = !m_Panel.Record;
			m_RecordItem.Checked = m_Panel.Record;

			// Clears the "Recording" text, which OnInvalidated writes only while recording.
			if (!m_Panel.Record)
				m_Status.Text = "";
		}

		private void NextColour(object sender, EventArgs e)
		{
			CounterItem Selected = SelectedCounter();

			if (Selected == null)
				return;

			// The graph line and the row's icon both take the new colour, so the legend and the
			// graph stay matched.
			Color_Index c = ColorManager.GetColor();

			Selected.CounterColor = c.color;
			((ListViewItem)Selected.UserRef).ImageIndex = c.index;
			m_Panel.Invalidate();
		}

		private void ToggleAutoScale(object sender, EventArgs e)
		{
			CounterItem Selected = SelectedCounter();

			if (Selected == null)
				return;

			// Acts on the selected counter only, and the menu check follows it.
			Selected.AutoScale = !Selected.AutoScale;
			m_AutoScaleItem.Checked = Selected.AutoScale;
		}

		private ToolStripTextBox AddBox(ToolStrip Tools, string Label)
		{
			ToolStripTextBox Box = new ToolStripTextBox();

			Box.Control.MinimumSize = new Size(70, 0);
			// All four boxes share ApplyBox, and each follows its label on the strip.
			Box.KeyDown += new KeyEventHandler(ApplyBox);
			Tools.Items.Add(new ToolStripLabel(Label));
			Tools.Items.Add(Box);
			return Box;
		}

		/// <summary>
		/// Enter applies the box's number; every box then shows the value in force, so a refused
		/// value snaps back.
		/// </summary>
		private void ApplyBox(object sender, KeyEventArgs e)
		{
			double Value;

			if (e.KeyCode != Keys.Enter)
				return;

			CounterItem Selected = SelectedCounter();

			if (double.TryParse(((ToolStripTextBox)sender).Text, out Value))
			{
				// The interval must be at least 1 and fit in an int before the cast truncates it:
				// 0.5 and -3 are refused, and 200.7 becomes 200. Max and Min pass on unchecked,
				// and Scale needs a selected counter.
				if (sender == m_IntervalBox && Value >= 1 && Value <= int.MaxValue)
					m_Panel.SampleInterval = (int)Value;
				else if (sender == m_MaxBox)
					m_Panel.MaxValue = Value;
				else if (sender == m_MinBox)
					m_Panel.MinValue = Value;
				else if (sender == m_ScaleBox && Selected != null)
					Selected.Scale = Value;
			}

			// Runs even after a refused or unparsable entry, which restores the box text.
			ShowValues();
			m_Panel.Invalidate();
		}

		/// <summary>
		/// Overwrites anything typed with the settings now in force; Scale stays blank with no
		/// selection.
		/// </summary>
		private void ShowValues()
		{
			CounterItem Selected = SelectedCounter();

			m_IntervalBox.Text = m_Panel.SampleInterval.ToString();
			m_MaxBox.Text = m_Panel.MaxValue.ToString();
			m_MinBox.Text = m_Panel.MinValue.ToString();
			m_ScaleBox.Text = (Selected == null) ? "" : Selected.Scale.ToString();
		}
		#endregion
	}
	#endregion
}
