/*
 * Shows a live data table: a grid in virtual mode fed by a cluster query that selects a fixed list
 * of fields from one cluster name picked at random. The constructor builds the columns and the
 * cluster, which starts disabled. A 100 ms timer then sends the visible row range to the cluster
 * and enables it. OnClusterUpdate moves onto the UI thread, grows the rows and stores a Celldata
 * in each cell's Tag. Painting reads those Tags: a row whose hidden "Special" cell holds an
 * ItemHeader is drawn as a branch header, and other cells are drawn as data cells that stay
 * highlighted for five seconds after each update.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Solvelin.Ace;
using Lanralin.CoreClient;
using Lanralin.Core;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// Simple Grid Control for testing. 
	/// </summary>
	[MziControlAttribute("TestGridControl", "Simple Grid control for testing", "", MziControlUsage.All, "כלים")]
	[System.ComponentModel.TypeConverterAttribute(typeof(MziControlTypeConverter))]
	public class TestGridControl : AceRTControlBase
	{
		#region fields
		private System.Windows.Forms.DataGridView m_Grid;
		private System.Windows.Forms.Timer m_Timer;
		/// <summary>
		/// Sets the row template height, and the timer also uses it to estimate how many rows fit
		/// when none are displayed.
		/// </summary>
		int m_RowsHeight = 20;
		string[] m_AvailableFields = new string[]{
			"updatetime" ,
			"name",
			"base",
			"last",
			"bid",
			"ask" ,
			"volume" ,
			"value" ,
			"high" ,
			"low" , 
			"tradescount" , 
			"open" , 
			"official_symbol" , 
			"change" , 
			"percentchange" , 
		};
		string[] m_AvailableClusters = new string[]{
			"ta25",
			"ta100" ,
			"ta75" ,
			"bonds",
			"ta25-629014",
			"ta25+ta75-629014",
			"maofopt",
			"derivatives-maofder",
			"FOREX_VS_USD",
			"NY_ISRAELI_STOCKS",
			"EUROPE_ISRAELI_STOCKS"
		};
		List<string> m_Columns = new List<string>();
		/// <summary>
		/// Maps grid row index to grid column index to the time that cell's highlight ends; it is
		/// filled during painting and read by ClearCellsHighlight under a lock on itself.
		/// </summary>
		Dictionary<int, Dictionary<int, DateTime>> m_CellsToClearHighlight = new Dictionary<int, Dictionary<int, DateTime>>();
		#endregion

		#region ctor
		public TestGridControl()
		{
			SetStyle(ControlStyles.ContainerControl |
				ControlStyles.UserPaint |
				ControlStyles.ResizeRedraw |
				ControlStyles.AllPaintingInWmPaint |
				ControlStyles.OptimizedDoubleBuffer,
				true);

			InitializeComponent();
			// In the designer the control stops here, so no cluster, timer or grid event handlers
			// are set up.
			if (InDesignMode)
				return;
			m_Grid.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
			m_Grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
			m_Grid.AllowUserToResizeRows = true;
			var rt = m_Grid.RowTemplate;
			rt.Height = m_RowsHeight;
			rt.MinimumHeight = 10;

			CreateTestCluster();

			m_Timer = new Timer();
			m_Timer.Interval = 100;
			m_Timer.Enabled = true;
			m_Timer.Tick += new EventHandler(HandleGuiTimer);

			m_Grid.CellValueNeeded += DataGridView_CellValueNeeded;
			m_Grid.CellPainting += new DataGridViewCellPaintingEventHandler(DataGridView_CellPainting);
			OnClusterChanged();
		}

		private void CreateTestCluster()
		{
			// Seeding with the instance hash lets separate instances pick different clusters;
			// Next() is non-negative, so the modulo gives an index from 0 to 10.
			Random rnd = new Random(this.GetHashCode());

			m_Columns = new List<string>();
			foreach (var i in m_AvailableFields)
				m_Columns.Add(i);

			var fieldslist = String.Join(",",m_Columns);
			var selectIndex = rnd.Next()%m_AvailableClusters.Length;
			// The query text is "select " plus the comma-joined field list plus " from " plus the
			// chosen cluster name.
			var cluster = CoreClient.CreateCluster(String.Format("select {0} from {1}", fieldslist, m_AvailableClusters[selectIndex]), this);
			// Kept disabled until the first timer tick has set the row bounds.
			cluster.Enabled = false;
			Cluster = cluster;

			m_Grid.SuspendLayout();
			for (int i = 0; i < m_Columns.Count; i++)
			{

				var name = m_Columns[i];
				// Use DataGridViewTextBoxCell for cells in this column

				DataGridViewTextBoxColumn col = new DataGridViewTextBoxColumn();
				if (null != col)
				{
					col.SortMode = DataGridViewColumnSortMode.Programmatic;
					col.Name = name;
					// The first column is 60 wide, the second 100, and all others 50.
					col.Width = 50;
					if (i == 0)
						col.Width = 60;
					if (i == 1)
						col.Width = 100;

					col.MinimumWidth = 20;
					col.HeaderText = name;
					col.ReadOnly = true;
					// Col.Index is still -1 before Add, so the loop index gives the column's
					// position.
					col.Frozen = i < 3;
					m_Grid.Columns.Add(col);
				}

			}
			// special column - for rows
			var b = new DataGridViewTextBoxColumn();
			if (null == b)
				throw new Lanralin.AceException("cannot create special column");
			b.Name = "Special";
			b.Visible = false;
			m_Grid.Columns.Add(b);


			m_Grid.ResumeLayout();


		}
		#endregion

		#region InitializeComponent
		private void InitializeComponent()
		{
			this.m_Grid = new System.Windows.Forms.DataGridView();
			((System.ComponentModel.ISupportInitialize)(this.m_Grid)).BeginInit();
			this.SuspendLayout();
			// 
			// m_Grid
			// 
			this.m_Grid.AllowUserToAddRows = false;
			this.m_Grid.AllowUserToDeleteRows = false;
			this.m_Grid.AllowUserToOrderColumns = true;
			this.m_Grid.Dock = System.Windows.Forms.DockStyle.Fill;
			this.m_Grid.Location = new System.Drawing.Point(0, 0);
			this.m_Grid.MultiSelect = false;
			this.m_Grid.Name = "m_Grid";
			this.m_Grid.ReadOnly = false;
			this.m_Grid.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
			this.m_Grid.ShowCellToolTips = false;
			this.m_Grid.ShowEditingIcon = false;
			this.m_Grid.Size = new System.Drawing.Size(478, 401);
			this.m_Grid.TabIndex = 0;
			this.m_Grid.VirtualMode = true;
			// 
			// TestGridControl
			// 
			this.Controls.Add(this.m_Grid);
			this.Name = "TestGridControl";
			this.Size = new System.Drawing.Size(424, 150);
			((System.ComponentModel.ISupportInitialize)(this.m_Grid)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		#region event handlers
		private void HandleGuiTimer(System.Object sender, System.EventArgs e)
		{
			if (null == Cluster)
				return;
			if (null == m_Grid || m_Grid.IsDisposed)
				return;

			// FirstDisplayedScrollingRowIndex is -1 when no row is shown, which leads to the
			// height-based estimate below.
			var from = m_Grid.FirstDisplayedScrollingRowIndex;
			var to = m_Grid.FirstDisplayedScrollingRowIndex + m_Grid.DisplayedRowCount(true);
			if (to < 0)
				to = (m_Grid.Height - m_Grid.ColumnHeadersHeight) / m_RowsHeight;

			// Grid row r-1 holds cluster row r, so both ends shift by one; for example, if row 0
			// is first and 10 rows are shown, the bounds are 1 to 11.
			Cluster.SetBounds(/*headerrows*/ from + 1, /*rows to*/ to + 1, /*branches to*/ 0, /*depth to*/ 0);
			Cluster.Enabled = true;
		}

		public override void OnClusterUpdate(ClusterUpdates updates)
		{
			base.OnClusterUpdate(updates);
			if (null == m_Grid || m_Grid.IsDisposed)
				return;
			// A negative row count or a missing cell list drops the whole update.
			if (updates.RowsCount < 0 || null == updates.Cells)
				return;
			// When the update arrives off the UI thread, the whole update is replayed on the
			// grid's thread, so rows are added and cells written where the DataGridView owns them.
			if (m_Grid.InvokeRequired)
			{
				// in case rows has been changed, redraw needed
				System.Action act = () =>
					{
						OnClusterUpdate(updates);
					};
				m_Grid.Invoke(act);
				return;
			}
			// Rows are only ever added, so a smaller count leaves the existing rows in place.
			SetRowsCount(updates.RowsCount);
			if (0 == updates.RowsCount)
				return;

			// set the cells
			foreach (var x in updates.Cells)
			{
				// Cluster row 0 has no grid row, so its cells are skipped.
				if (x.RowIndex == 0)
					continue;
				// RowCount was already raised to updates.RowsCount, so a row index above it breaks
				// the mapping and throws.
				var cnt = m_Grid.RowCount;
				var row = x.RowIndex;
				if (row > cnt)
					throw new Lanralin.AceException("too many rows");
				// columns in grid start from zero, but in the cluster first column is reserved for branch header item
				var col = x.ColumnIndex;
				if (0 == col)
				{
					// Cluster column 0 goes to the Special column: with 15 fields Special has
					// index 15, col becomes 16, and Cells[col - 1] is Cells[15].
					col = m_Grid.Columns["Special"].Index + 1;
				}
				if (col <= 0)
					throw new Lanralin.AceException("bad column index: {0}", x.ColumnIndex);

				// update cell
				var cell = this.m_Grid.Rows[row - 1].Cells[col - 1];
				var celldata = new Celldata();
				celldata.Value = x.Value;
				celldata.Item = x.Item;
				celldata.Field = x.Field;
				celldata.LastUpdate = DateTime.Now;
				// The Tag is the only store of the value; CellValueNeeded and the painters both
				// read it from there.
				cell.Tag = celldata;
				if (0 != x.ColumnIndex) // Special column (0) is used for cell painting to draw branch header and not visible
					m_Grid.InvalidateCell(x.ColumnIndex - 1, x.RowIndex - 1);
			}
			// Highlight expiry is only checked here, so cells that have expired are repainted when
			// the next update arrives.
			ClearCellsHighlight();
		}
		private void SetRowsCount(int newCount)
		{
			var oldCount = m_Grid.RowCount;
			if (newCount <= oldCount)
				return;
			m_Grid.Rows.Add(newCount - oldCount);
		}

		/// <summary>
		/// Fills the cell navy and draws top and bottom lines on every column, which makes the
		/// header look like a single band across the row.
		/// </summary>
		private void HandleDrawBranchHeader(string text, DataGridViewCellPaintingEventArgs e)
		{
			Brush backBrush = new SolidBrush(Color.Navy);
			Brush gridBrush = new SolidBrush(Color.Yellow);
			Font f = new Font("Arial", 9, FontStyle.Regular);
			e.Graphics.FillRectangle(backBrush, e.CellBounds);

			using (Pen gridLinePen = new Pen(Color.LightGray))
			{
				e.Graphics.DrawLine(gridLinePen, e.CellBounds.X, e.CellBounds.Y,
					e.CellBounds.Right, e.CellBounds.Y);
				e.Graphics.DrawLine(gridLinePen, e.CellBounds.X, e.CellBounds.Bottom,
					e.CellBounds.Right, e.CellBounds.Bottom);


				var rtl = m_Grid.RightToLeft == RightToLeft.Yes;
				bool is_left = false;
				bool is_right = false;
				if (e.ColumnIndex == 0)
					is_left = is_right = true;
				// ColumnCount - 2 is the last visible field column, because the hidden Special
				// column is last; which side gets its edge depends on RightToLeft.
				if (e.ColumnIndex == m_Grid.ColumnCount - 2)
				{
					is_left = !rtl;
					is_right = rtl;
				}

				if (is_left)
					e.Graphics.DrawLine(gridLinePen, e.CellBounds.Right, e.CellBounds.Y,
						e.CellBounds.Right, e.CellBounds.Bottom);
				if (is_right)
					e.Graphics.DrawLine(gridLinePen, e.CellBounds.Left, e.CellBounds.Y,
						e.CellBounds.Left, e.CellBounds.Bottom);
			}
			// Only the second column draws the branch symbol text.
			if (e.ColumnIndex == 1)
			{
				// draw text
				StringFormat fmt = new StringFormat(StringFormatFlags.DirectionRightToLeft | StringFormatFlags.NoWrap | StringFormatFlags.NoClip);
				fmt.Alignment = StringAlignment.Near;
				fmt.LineAlignment = StringAlignment.Center;
				var fulltext = text;
				// dirty hack not to draw long symbol
				while (text.Length > 5 && e.Graphics.MeasureString(text, f).Width > e.CellBounds.Width)
				{
					// Each pass cuts four characters and adds three, so the net loss is one
					// character; for example, "ABCDEFGH" becomes "ABCD...", then "ABC...", then
					// "AB...", and the length check stops there at 5.
					text = text.Remove(text.Length - 4) + "...";
				}
				var cell = m_Grid.Rows[e.RowIndex].Cells[e.ColumnIndex];
				// A tooltip with the full text is set only when the text was shortened, and
				// cleared otherwise.
				if (fulltext != text)
					cell.ToolTipText = fulltext;
				else
					cell.ToolTipText = String.Empty;

				e.Graphics.DrawString(text,
					f,
					gridBrush,
					e.CellBounds,
					fmt);
			}
		}
		void DataGridView_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
		{
			// Row header cells, with column index -1, are left to the grid's default painting.
			if (e.ColumnIndex < 0)
				return;
			// column header
			if (e.RowIndex < 0)
			{
				DrawColumnHeader(e);
				e.Handled = true;
				return;
			}

			// Each row is checked for a branch header through its Special cell, so a single header
			// cell turns the whole row into a header band.
			var cell_special = m_Grid.Rows[e.RowIndex].Cells["Special"];
			var celldata_special = cell_special.Tag as Celldata;
			if (null != celldata_special)
			{
				var branchitem = celldata_special.Item as ItemHeader;
				if (null != branchitem)
				{
					HandleDrawBranchHeader(branchitem.Symbol, e); // drawing all header with branch name
					e.Handled = true;
					return;
				}
			}
			HandleDrawGridCell(e);
			e.Handled = true;
		}

		private void DrawColumnHeader(DataGridViewCellPaintingEventArgs e)
		{
			// Columns past the field list get no drawing here, although the caller still marks
			// them handled.
			if (e.ColumnIndex < 0 || e.ColumnIndex >= m_Columns.Count)
				return;
			StringFormat fmt = new StringFormat(StringFormatFlags.DirectionRightToLeft | StringFormatFlags.NoWrap | StringFormatFlags.NoClip);
			fmt.Alignment = StringAlignment.Center;
			fmt.LineAlignment = StringAlignment.Center;
			var text = m_Columns[e.ColumnIndex];
			Brush backBrush = new SolidBrush(Color.Brown);
			Brush gridBrush = new SolidBrush(Color.White);
			Pen gridLinePen = new Pen(Color.LightGray);
			e.Graphics.FillRectangle(backBrush, e.CellBounds);
			var bounds = e.CellBounds;
			bounds.Inflate(0, -1);
			e.Graphics.DrawRectangle(gridLinePen, bounds);
			var box = e.CellBounds;
			Font f = new Font("David", 9, FontStyle.Bold);
			e.Graphics.DrawString(text,
				f,
				gridBrush,
				box,
				fmt);
			backBrush.Dispose();
			gridBrush.Dispose();
			gridLinePen.Dispose();
			f.Dispose();

			e.Handled = true;
		}
		private void DrawRowHeader(DataGridViewCellPaintingEventArgs e)
		{
		}

		private void m_DataGridView_RowPrePaint(object sender, DataGridViewRowPrePaintEventArgs e)
		{
			var row = e.RowIndex;

		}

		void DataGridView_CellValueNeeded(object sender, DataGridViewCellValueEventArgs e)
		{
			// In virtual mode the grid asks for values on demand; a cell with no Celldata shows
			// nothing.
			var cell = m_Grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Tag as Celldata;
			if (null == cell)
			{
				e.Value = null;
				return;
			}
			e.Value = cell.Value;

		}
		private void HandleDrawGridCell(DataGridViewCellPaintingEventArgs e)
		{
			bool IsCurrentRowSelected = m_Grid.Rows[e.RowIndex].Selected;
			var x = m_Grid.Rows[e.RowIndex].Cells[e.ColumnIndex];
			var celldata = m_Grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Tag as Celldata;
			if (null == celldata)
				return;
			var val = celldata.Value;
			var text = string.Empty;
			if (null != val)
			{
				// DateTime values are shown as short time, and every other type as ToString().
				if (val.GetType() == typeof(DateTime))
					text = ((DateTime)val).ToShortTimeString();
				else
					text = val.ToString();
			}
			var color = Color.Black;
			var backgroundColor = Color.WhiteSmoke;
			var cellLinesColor = Color.LightGray;
			if (IsCurrentRowSelected)
				backgroundColor = Color.LightSalmon;
			// check if need to highlight cell. The time checking is if update was not too long ago
			var cellHighlighTime = celldata.LastUpdate + new TimeSpan(0, 0, 5);
			// A cell updated less than five seconds ago shows light cyan instead of the selection
			// color, and its expiry time is recorded so it can be repainted once the highlight
			// ends.
			if (DateTime.Now < cellHighlighTime)
			{
				backgroundColor = Color.LightCyan;
				AddCellHighlight(e.RowIndex, e.ColumnIndex, cellHighlighTime);
			}
			using (Brush backBrush = new SolidBrush(backgroundColor))
			{
				e.Graphics.FillRectangle(backBrush, e.CellBounds);
			}

			var egdes = new Rectangle(e.CellBounds.Location, e.CellBounds.Size);
			// On the last row the rectangle is made one pixel shorter so its bottom line stays
			// inside the cell bounds.
			if (e.RowIndex == m_Grid.RowCount - 1)
				egdes.Height--;
			using (var cellLines = new System.Drawing.Pen(cellLinesColor))
			{
				e.Graphics.DrawRectangle(cellLines, egdes);
			}
			egdes.Inflate(-1, -1);
			var box = (RectangleF)egdes;

			var fmt = new StringFormat(StringFormatFlags.NoWrap);
			fmt.Trimming = StringTrimming.None;
			fmt.Alignment = StringAlignment.Far;
			fmt.LineAlignment = StringAlignment.Center;

			using (Font f = new Font("Arial", 9, FontStyle.Regular))
			{
				using (Brush dataItemCellBrush = new SolidBrush(color))
				{
					e.Graphics.DrawString(text,
						f,
						dataItemCellBrush,
						box,
						fmt);
				}
			}
		}
		#endregion

		#region highlight cells
		private void AddCellHighlight(int row, int col, DateTime cleartime)
		{
			// Negative indices and expiry times already in the past are ignored; a later call for
			// the same cell replaces the stored time.
			if (row < 0 || col < 0 || cleartime < DateTime.Now)
				return;
			lock (m_CellsToClearHighlight)
			{
				Dictionary<int, DateTime> cellscols;
				if (!m_CellsToClearHighlight.TryGetValue(row, out cellscols))
					cellscols = new Dictionary<int, DateTime>();
				cellscols[col] = cleartime;
				m_CellsToClearHighlight[row] = cellscols;
			}
		}
		private void ClearCellsHighlight()
		{
			lock (m_CellsToClearHighlight)
			{
				foreach (var rowcells in m_CellsToClearHighlight)
				{
					List<int> cells_to_remove = new List<int>();
					foreach (var cell in rowcells.Value)
					{
						// Cells that are still within their highlight time are kept for a later
						// pass.
						if (cell.Value > DateTime.Now)
						{
							continue;
						}
						// invalidate cell
						m_Grid.InvalidateCell(cell.Key, rowcells.Key);
						cells_to_remove.Add(cell.Key);
					}
					// remove cells from highlight list
					foreach (var i in cells_to_remove)
					{
						// Expired cells are removed after the inner loop so the dictionary is not
						// changed while it is being enumerated; row entries stay even when they
						// become empty.
						rowcells.Value.Remove(i);
					}
				}
			}
		}
		#endregion


		#region MziControlBase members
		public override string ToString()
		{
			return "גריד נסיון";
		}
		#region properties
		public override string Caption
		{
			get
			{
				return "חלון טבלת זמן אמת לבדיקה";
			}
		}



		#endregion



		#endregion

		#region override
		public override object Clone()
		{
			// The "as" cast gives null if the base clone is not a TestGridControl.
			return base.Clone() as TestGridControl;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && null != m_Timer)
			{
				// Stopping the timer keeps further ticks from calling HandleGuiTimer while the
				// control is being disposed.
				m_Timer.Stop();
			}
			base.Dispose(disposing);
		}
		#endregion
	}



	internal class Celldata
	{
		/// <summary>
		/// Set to the local time when a cell update is stored, and compared with the current time
		/// to decide the five-second highlight.
		/// </summary>
		public DateTime LastUpdate;
		public object Value;
		/// <summary>
		/// In the Special cell this may be an ItemHeader, which makes the row paint as a branch
		/// header.
		/// </summary>
		public Lanralin.Core.Item Item;
		public Lanralin.Core.Field Field;
	}
}
