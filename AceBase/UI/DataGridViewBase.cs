/*
 * Hosts a WinForms grid in virtual mode over a DataView that shows its records in reverse order,
 * and adds header-click multi-column sorting, saved column layout, row drag-out and context-menu
 * row tracking. A subclass passes its grid to DataGridViewSetup, which wires the cell, header and
 * selection events. While the control is active, a 200 ms timer ticks. When m_UpdateNeeded is set,
 * HandleGuiTimerTick matches the grid's row count to the view. CellValueNeeded then pulls each
 * value from m_DataView. The tick handler, the cell reads and the Sort setter all lock on
 * m_DataView.Table. Cluster changes rebuild the item list and the derivative holdings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Drawing;
using System.Data;
using System.Windows.Forms;
using System.Xml;

using Lanralin;
using Lanralin.Core;
using Lanralin.CoreClient;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// Holds the saved layout of one grid column. ToString returns the header text, so lists of
	/// settings show the header.
	/// </summary>
	[AceObject]
	[SaveAsElement]
	public class ColumnSettings : MziObject
	{
		[Saveable]
		[GlobalizedCategory("מאפיינים")]
		[DisplayName("שם עמודה")]
		[ReadOnly(true)]
		public string Name { get; set; }

		[Saveable]
		[GlobalizedCategory("מאפיינים")]
		[DisplayName("כותרת")]
		[DependsOn("DataGridView")]
		public string HeaderText { get; set; }

		[Saveable]
		[GlobalizedCategory("מאפיינים")]
		[DisplayName("רוחב עמודה")]
		public int Width { get; set; }

		[Saveable]
		[GlobalizedCategory("מאפיינים")]
		[DisplayName("מקובע")]
		public bool Frozen { get; set; }

		[Saveable]
		[GlobalizedCategory("מאפיינים")]
		[DisplayName("מוצג\\מוסתר")]
		public bool Visible { get; set; }

		[Saveable]
		[GlobalizedCategory("מאפיינים")]
		[DisplayName("סדר תצוגה")]
		public int DisplayIndex { get; set; }

		public override string ToString()
		{
			return HeaderText;
		}
	}

	/// <summary>
	/// Reverses record order for the grid. Row i maps to base record Count - i - 1, so with Count
	/// 5, row 0 reads record 4 and row 4 reads record 0.
	/// </summary>
	public class MyDataView : DataView
	{
		public MyDataView(DataTable dt) : base(dt) { }

		/// <summary>
		/// Declared with new, so the reversal applies only when the object is used through a
		/// MyDataView reference. An index at or past Count yields null.
		/// </summary>
		public new DataRowView this[int recIndex]
		{
			get {
				if(Count > recIndex)
					return base[GridDisplayIndex(recIndex)];
				return null;
			}
		}
		/// <summary>
		/// Returns -1 for any index at or past Count.
		/// </summary>
		public int GridDisplayIndex(int index)
		{
			if(Count > index)
				return Count - index - 1;
			else
				return -1;
		}
	}

	[MziControl]
	[TypeConverter(typeof(MziControlTypeConverter))]
	public class PortfolioDataGridViewBase : AceRTControlBase
	{
		/// <summary>
		/// Replaced by a new list on every cluster change rather than cleared.
		/// </summary>
		protected ItemInfoList m_ItemsInCluster = new ItemInfoList();
		protected List<AceHolding> m_AllDerivatives = new List<AceHolding>();

		#region private member variables
		/// <summary>
		/// Set elsewhere and cleared by HandleGuiTimerTick. Because it is volatile, a write from
		/// any thread is seen by the timer tick on the UI thread.
		/// </summary>
		protected volatile bool m_UpdateNeeded = false;
		protected System.Windows.Forms.Timer m_GuiTimer;
		/// <summary>
		/// Its Table is the lock object shared by the timer tick, cell value reads and the Sort
		/// setter.
		/// </summary>
		protected volatile MyDataView m_DataView = null;
		protected DragSourceHelper m_DragSourceHelper;
		protected DataGridView m_DataGridView;
		protected TorenAccount m_TorenAccount;
		private string _colName;
		/// <summary>
		/// Entries take the form "Column ASC" or "Column DESC" and are kept in priority order. The
		/// Sort property joins them with commas.
		/// </summary>
		private List<string> m_Sort = new List<string>();
		protected DataGridViewColumnSettings m_DataGridViewSettings = new DataGridViewColumnSettings();
		protected ItemInfoList m_SelectedItems = new ItemInfoList();
		private IContainer components;

		/// <summary>
		/// Keyed by style name, and every entry starts out null.
		/// </summary>
		protected Dictionary<string, DrawStyle> m_DataGridStyles = new Dictionary<string, DrawStyle> {
			{ "GridColumnHeadersStyle", null },
			{ "RowCellStyle", null },
			{ "FilledOrderStyle", null },
			{ "PartiallyFilledOrderStyle", null },
			{ "BuyOrderStyle", null },
			{ "SellOrderStyle", null },
			{ "OtherOrderStateStyle", null },
			{ "PositiveValuesStyle", null },
			{ "NegativeValuesStyle", null },
			{ "NormalTradeStyle", null },
			{ "OtherTradeStyle", null },
			{ "UnfilledProgressBarColor", null }
		};

		/// <summary>
		/// Recomputed each time a menu opens. It is null when the point was not over a data cell.
		/// </summary>
		protected System.Data.DataRowView m_RightClickedRow;
		#endregion

		#region protected member functions
		/// <summary>
		/// Virtual mode makes the grid ask CellValueNeeded for every value instead of storing
		/// cells. Programmatic sort mode, applied only to the columns present at this call, stops
		/// the grid from sorting itself and leaves header clicks to the handler wired below.
		/// </summary>
		protected void DataGridViewSetup(DataGridView dgv)
		{
			dgv.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
			dgv.MultiSelect = false;
			dgv.VirtualMode = true;
			foreach(DataGridViewColumn c in dgv.Columns)
				c.SortMode = DataGridViewColumnSortMode.Programmatic;
			dgv.ColumnHeaderMouseClick += new DataGridViewCellMouseEventHandler(dataGridView_ColumnHeaderMouseClick);
			dgv.CellValueNeeded += new DataGridViewCellValueEventHandler(dataGridView_CellValueNeeded);
			dgv.CellFormatting += new DataGridViewCellFormattingEventHandler(dataGridView_CellFormatting);
			dgv.SelectionChanged += new EventHandler(dataGridView_SelectionChanged);
			m_DataGridView = dgv;
		}

		/// <summary>
		/// Without a Context nothing is rebuilt. Distinct drops duplicate items, and items whose
		/// info is null or empty are skipped.
		/// </summary>
		public override void OnClusterItemsChanged()
		{
			if(Context == null)
				return;
			lock(m_ItemsInCluster)
			{
				m_ItemsInCluster = new ItemInfoList();
				foreach(Item item in Cluster.GetItems().Distinct())
				{
					ItemInfo itemInfo = CoreClient.GetItemInfo(item.Symbol);
					if(itemInfo != null && !itemInfo.IsEmpty)
						m_ItemsInCluster.Add(itemInfo);
				}
			}
			Logger.WriteVerbose("Class = {0}, Cluster length = {1} , Context = {2}", GetType().Name, m_ItemsInCluster.Count, Context == null ? "NULL" : Context.Symbol);
			// Refilled from the new item list once the lock is released. Only futures and options
			// become holdings, and each of the three values falls back to 0 through GetDouble.
			m_AllDerivatives.Clear();
			foreach(ItemInfo item in m_ItemsInCluster.Where(x => x.ItemType == ItemType.Future || x.ItemType == ItemType.Option))
			{
				AceHolding ah = new AceHolding(item);
				ah.MorningParVal = GetDouble(item, "MorningParVal", Context);
				ah.CurrentParVal = GetDouble(item, "BuyAmount", Context);
				ah.SimParVal = GetDouble(item, "SimAmount", Context);
				m_AllDerivatives.Add(ah);
			}
			Logger.WriteVerbose("# of derivatives = {0}", m_AllDerivatives.Count());
			base.OnClusterItemsChanged();
		}

		/// <summary>
		/// Reached through the "AdjustWidth" menu command. Sizing counts header text as well as
		/// visible cells.
		/// </summary>
		protected void AdjustWidth()
		{
			if(m_DataGridView == null)
				return;
			m_DataGridView.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells);
		}

		/// <summary>
		/// Like AdjustWidth, but the header text is left out of the width.
		/// </summary>
		protected void AdjustWidthWithoutHeaders()
		{
			if(m_DataGridView == null)
				return;
			m_DataGridView.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCellsExceptHeader);
		}

		/// <summary>
		/// For selected cells in frozen columns, sets a style whose selection colours are the
		/// default row colours swapped, so those cells show inverted while the rest of the row does
		/// not.
		/// </summary>
		protected virtual void dataGridView_SelectionChanged(object sender, EventArgs e)
		{
			foreach(DataGridViewCell cell in ((DataGridView)sender).SelectedCells)
			{
				if(((DataGridView)sender).Columns[cell.ColumnIndex].Frozen)
					((DataGridView)sender).Rows[cell.RowIndex].Cells[cell.ColumnIndex].Style =
						new DataGridViewCellStyle(((DataGridView)sender).RowsDefaultCellStyle)
						{
							SelectionForeColor = ((DataGridView)sender).RowsDefaultCellStyle.BackColor,
							SelectionBackColor = ((DataGridView)sender).RowsDefaultCellStyle.ForeColor
						};
			}
		}

		protected virtual void dataGridView_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
		{ }

		/// <summary>
		/// Acts only when flagged, with a view and at least one column. Virtual rows hold no data,
		/// so only the count must match. For example, a view of 10 against 7 rows adds 3, while a
		/// view of 4 against 7 clears and adds 4.
		/// </summary>
		protected void HandleGuiTimerTick(DataGridView dgv)
		{
			if(!m_UpdateNeeded || m_DataView == null || dgv.Columns.Count == 0)
				return;
			dgv.SuspendLayout();
			// The count is read and applied under the table lock, so it cannot change between the
			// two steps.
			lock(m_DataView.Table)
			{
				int diff = m_DataView.Count - dgv.Rows.Count;
				if(diff > 0)
					dgv.Rows.Add(diff);
				else if(diff < 0)
				{
					dgv.Rows.Clear();
					if(m_DataView.Count > 0)
						dgv.Rows.Add(m_DataView.Count);
				}
			}
			// Invalidating makes the grid call CellValueNeeded again for the visible cells, which
			// picks up changed values and not just new rows.
			m_DataGridView.Invalidate(m_DataGridView.DisplayRectangle);
			dgv.ResumeLayout(true);
			m_UpdateNeeded = false;
		}
		#endregion

		#region virtual public properties
		public virtual ItemInfoList SelectedItems
		{
			get { return m_SelectedItems; }
			set { m_SelectedItems = value; }
		}
		#endregion

		#region public properties
		[Saveable, SaveAsElement, AceObject]
		[GlobalizedCategory]
		[DisplayName("עמודות")]
		public virtual DataGridViewColumnSettings DataGridViewSettings { get { return m_DataGridViewSettings; } }

		[Saveable]
		public string Sort
		{
			// Joins the entries, so ["Price DESC", "Name ASC"] becomes "Price DESC,Name ASC".
			get
			{
				string res = string.Empty;
				for(int i = 0; i < m_Sort.Count; i++)
				{
					if(i > 0)
						res += ",";
					res += m_Sort[i];
				}
				return res;
			}
			set
			{
				// Splits the same format back into entries. An empty string leaves a single empty
				// entry, which MatchColName ignores and which stops SetDataGridViewSortGlyphs.
				string[] elements = value.Split(',');
				m_Sort = new List<string>(elements);
				if(m_Sort == null || m_DataView == null)
					return;
				lock(m_DataView.Table)
					m_DataView.Sort = value;
			}
		}
		#endregion

		/// <summary>
		/// In design mode the method returns before the timer exists. The timer is only enabled in
		/// OnControlActivate.
		/// </summary>
		public PortfolioDataGridViewBase()
		{
			InitializeComponent();
			if(InDesignMode)
				return;

			m_GuiTimer = new Timer();
			m_GuiTimer.Interval = 200;
			m_GuiTimer.Tick += m_GuiTimer_Tick;
			AllowDrop = true;
		}

		public override void OnClusterUpdate(ClusterUpdates updates)
		{
			base.OnClusterUpdate(updates);
		}


		protected override void  OnContextChanged(Context newContext)
		{
			base.OnContextChanged(newContext);
		}

		/// <summary>
		/// Unhooks the tick and clears the pending flag, so no later tick redraws a disposed grid.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			if(disposing)
			{
				m_GuiTimer.Tick -= m_GuiTimer_Tick;
				m_UpdateNeeded = false;
			}
		}

		protected override void OnControlDeactivated()
		{
			base.OnControlDeactivated();
			m_GuiTimer.Enabled = false;
		}

		protected virtual void m_GuiTimer_Tick(object sender, EventArgs e)
		{ }

		protected override void HandleDoubleClick(object sender, EventArgs e)
		{ }

		/// <summary>
		/// AdvancedOrder events end in this branch on every path and never reach the base handler.
		/// Every other event type goes to the base.
		/// </summary>
		public override void NotifyEvent(AceApplicationEventArgs args)
		{

			if(args.EventType == AceApplicationEventType.AdvancedOrder)
			{
				ItemInfoList items = null;
				PortfolioDataGridViewBase control = args.EventData as PortfolioDataGridViewBase;
				if(args.EventData is AceRTControlBase)
					items = new ItemInfoList();
				else if(control != null)
					items = control.SelectedItems;
				else
					return;
				if(items == null || items.Count != 1)
					return;
				ItemInfo item = items[0];
				return;
			}
			base.NotifyEvent(args);
		}

		/// <summary>
		/// Saved column settings are applied only on the first activation, with layout suspended.
		/// The timer restarts on every activation and stops in OnControlDeactivated.
		/// </summary>
		protected override void OnControlActivate(bool firstTime)
		{
			base.OnControlActivate(firstTime);
			if(firstTime)
			{
				SuspendLayout();
				if(m_DataGridView != null)
					m_DataGridViewSettings.ApplyPropertiesToDataGridView(m_DataGridView);
				ResumeLayout(true);
			}
			m_GuiTimer.Enabled = true;
		}

		/// <summary>
		/// Row selection colours equal the normal colours, so a selected row looks unselected.
		/// Frozen cells are the exception, handled by dataGridView_SelectionChanged.
		/// </summary>
		protected void CommonDataGridStyles(System.Windows.Forms.DataGridView dgv)
		{
			DrawStyle ds;
			ds = GetDrawStyle();
			dgv.BackgroundColor = ds.BackColor;

			ds = GetDrawStyle("Grid", "ColumnHeadersStyle");
			dgv.ColumnHeadersDefaultCellStyle.BackColor = ds.BackColor;
			dgv.ColumnHeadersDefaultCellStyle.ForeColor = ds.ForeColor;
			dgv.ColumnHeadersDefaultCellStyle.Font = ds.Font;

			ds = GetDrawStyle("Grid", "RowCellStyle");
			DataGridViewCellStyle dgs = MergeStyles(new DataGridViewCellStyle(dgv.RowsDefaultCellStyle), ds);
			dgs.SelectionBackColor = dgs.BackColor;
			dgs.SelectionForeColor = dgs.ForeColor;
			dgv.RowsDefaultCellStyle = dgs;
			dgv.Invalidate();
		}

		/// <summary>
		/// A plain click replaces the whole list with this column, Shift toggles the column or
		/// appends it, and Control removes it. Other key combinations change nothing. A column not
		/// yet sorted starts as "Col ASC" before the toggle, so a first plain click on B gives ["B
		/// DESC"].
		/// </summary>
		protected void SetDataGridViewColumnSort(DataGridView dgv, DataGridViewCellMouseEventArgs e)
		{
			// Stored in a field because MatchColName, called from the FindIndex lambda, compares
			// against it.
			_colName = dgv.Columns[e.ColumnIndex].Name;

			int index = m_Sort.FindIndex(s => MatchColName(s));
			string cs = index != -1 ? m_Sort[index] : _colName + " ASC";

			if(ModifierKeys == Keys.None)
			{
				m_Sort.Clear();
				m_Sort.Add(ToggleSortDirection(cs));
			}
			else if(ModifierKeys == Keys.Shift)
			{
				string s = ToggleSortDirection(cs);
				if(index != -1)
					m_Sort[index] = s;
				else
					m_Sort.Add(s);
			}
			else if(ModifierKeys == Keys.Control)
			{
				if(index != -1)
					m_Sort.RemoveAt(index);
			}
		}

		void dataGridView_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
		{
			SetDataGridViewColumnSort((DataGridView)sender, e);
			SetFilterAndSort();
		}

		/// <summary>
		/// The base version only redraws. Applying m_Sort to the view is left to overrides.
		/// </summary>
		protected virtual void SetFilterAndSort()
		{
			m_DataGridView.Invalidate(m_DataGridView.DisplayRectangle);
		}

		/// <summary>
		/// Expects "Name DIR". A direction containing "ASC" becomes " DESC", and anything else
		/// becomes " ASC".
		/// </summary>
		private string ToggleSortDirection(string s)
		{
			string[] s1 = s.Split(' ');
			string sortDir = s1[1].Contains("ASC") ? " DESC" : " ASC";
			return s1[0] + sortDir;
		}

		private bool MatchColName(string s)
		{
			if(string.IsNullOrEmpty(s))
				return false;
			if(s.Split(' ')[0] == _colName)
				return true;
			return false;
		}

		/// <summary>
		/// Clears every glyph, then marks each listed column. The loop stops at the first entry
		/// that does not split into exactly two words.
		/// </summary>
		protected void SetDataGridViewSortGlyphs(DataGridView dgv)
		{
			foreach(DataGridViewColumn c in dgv.Columns)
				c.HeaderCell.SortGlyphDirection = SortOrder.None;
			foreach(string s in m_Sort)
			{
				string[] ss = s.Split(' ');
				if(ss.Length != 2)
					return;
				dgv.Columns[ss[0]].HeaderCell.SortGlyphDirection = ss[1].Contains("ASC") ? SortOrder.Ascending : SortOrder.Descending;
			}
		}

		/// <summary>
		/// When the view has fewer records than the grid has rows, as between a shrink and the next
		/// tick, the value is left unset. DBNull shows as an empty string.
		/// </summary>
		protected virtual void dataGridView_CellValueNeeded(object sender, DataGridViewCellValueEventArgs e)
		{
			lock(m_DataView.Table)
			{
				if(m_DataView.Count < ((DataGridView)sender).Rows.Count)
					return;
				object val = GetDataViewValue((DataGridView)sender, e.RowIndex, e.ColumnIndex);
				if(val != System.DBNull.Value)
					e.Value = val;
				else
					e.Value = string.Empty;
			}
		}

		/// <summary>
		/// The grid column's Name must match a table column. The row index is a grid row and is
		/// reversed by MyDataView.
		/// </summary>
		protected object GetDataViewValue(DataGridView dgv, int row, int column)
		{
			return m_DataView[row][dgv.Columns[column].Name];
		}

		protected object GetDataViewValue(DataGridView dgv, int row, string column)
		{
			return m_DataView[row][column];
		}

		/// <summary>
		/// Writes the indicator only when it changes. Any exception is logged and flushed, not
		/// rethrown.
		/// </summary>
		protected void SetBusyIndicator(bool busy)
		{
			try
			{
				MziArticle article = MziArticle.GetArticle(this);
				if(article == null)
					return;
				if(article.BusyIndicator != busy)
					article.BusyIndicator = busy;
			}
			catch(Exception e)
			{
				Logger.AddToLogFile(e.ToString());
				Logger.Flush();
			}
		}

		/// <summary>
		/// Copies the grid's current layout into the settings before the base serializes saveable
		/// properties, so user changes are saved.
		/// </summary>
		public override XmlElement GetXmlElement(XmlDocument doc, SaveableOption saveableOption)
		{
			if(m_DataGridView != null)
				m_DataGridViewSettings = m_DataGridViewSettings.GetPropertiesFromDataGridView(m_DataGridView);

			return base.GetXmlElement(doc, saveableOption);
		}

		/// <summary>
		/// Drags only start from a data cell. When a table has both SecCode and SecCodeCol,
		/// SecCodeCol wins because it is read second. The code is looked up with the "solvelin:"
		/// prefix, and the drag is cancelled if no item is found.
		/// </summary>
		protected void PortfolioControlDragSourceHelper_BeforeStartDrag(object sender, DragSourceHelperEventArgs e)
		{
			DataGridView dgv = e.DragSource as DataGridView;
			if(dgv == null) return;
			DataGridView.HitTestInfo hti = dgv.HitTest(e.Location.X, e.Location.Y);
			if(hti.Type != DataGridViewHitTestType.Cell || hti.RowIndex < 0 || hti.RowIndex > dgv.Rows.Count)
			{
				e.Cancel = true;
				return;
			}
			string secID = string.Empty;
			// The hit row is read through the reversed indexer, so it matches the displayed row.
			if(m_DataView.Table.Columns.Contains("SecCode")) secID = (string)m_DataView[hti.RowIndex]["SecCode"];
			if(m_DataView.Table.Columns.Contains("SecCodeCol")) secID = (string)m_DataView[hti.RowIndex]["SecCodeCol"];
			string item1 = string.Format("solvelin:{0}", secID);
			ItemInfo ii = CoreClient.GetItemInfo(item1);
			if(ii == null)
			{
				e.Cancel = true;
				return;
			}
			e.Data = ii;
			e.AllowedEffects = DragDropEffects.All;
		}

		/// <summary>
		/// Returns 1 for futures and options, and 0.01 for everything else, including null.
		/// </summary>
		protected decimal SecurityDisplayToNIS(ItemInfo item)
		{
			if(item == null)
				return 0.01m;
			if(item.ItemType == ItemType.Future || item.ItemType == ItemType.Option)
				return 1m;
			return 0.01m;
		}

		/// <summary>
		/// A null DrawStyle returns the input unchanged. The other overloads require a non-null
		/// DrawStyle.
		/// </summary>
		public static DataGridViewCellStyle MergeStyles(DataGridViewCellStyle dgs, DrawStyle ds)
		{
			if(ds == null)
				return dgs;
			dgs.SelectionBackColor = dgs.BackColor = ds.BackColor;
			dgs.SelectionForeColor = dgs.ForeColor = ds.ForeColor;
			dgs.Font = ds.Font;
			return dgs;
		}

		public static void MergeStyles(Janus.Windows.GridEX.GridEXFormatStyle gs, DrawStyle ds)
		{
			gs.BackColor = ds.BackColor;
			gs.ForeColor = ds.ForeColor;
			gs.Font = ds.Font;
		}

		public static void MergeStyles(Control target, DrawStyle ds)
		{
			target.BackColor = ds.BackColor;
			target.ForeColor = ds.ForeColor;
			target.Font = ds.Font;
		}

		public static void MergeStyles(TabPage target, DrawStyle ds)
		{
			target.BackColor = ds.BackColor;
			target.ForeColor = ds.ForeColor;
			target.Font = ds.Font;
		}

		/// <summary>
		/// Reads the field for the item's symbol, scoped to the context's symbol when a context is
		/// given. A CoreError or unparsable text gives 0, so "12.5" gives 12.5 and an error gives
		/// 0.
		/// </summary>
		public static double GetDouble(Item item, string field, Context context = null)
		{
			double d = 0;
			object value = Lanralin.CoreClient.CoreClient.Instance.GetData(item.Symbol, field, context != null ? context.Symbol : null);
			if(value is CoreError)
				return 0;
			return double.TryParse((string)value, out d) ? d : 0;
		}

		/// <summary>
		/// True when the last menu opened over a data cell.
		/// </summary>
		public bool DataGridViewHit {
			get
			{
				return m_RightClickedRow != null;
			}
		}

		/// <summary>
		/// Every ShowMenu overload records the row under the point before the base shows the menu,
		/// so menu handlers can read m_RightClickedRow.
		/// </summary>
		public override void ShowMenu(Control c, object obj, string component, Point at)
		{
			RightClickedRow(at);
			base.ShowMenu(c, obj, component, at);
		}

		public override void ShowMenu(string component, Point at)
		{
			RightClickedRow(at);
			base.ShowMenu(component, at);
		}

		protected override void ShowMenu(Point at)
		{
			RightClickedRow(at);
			base.ShowMenu(at);
		}

		/// <summary>
		/// Handles the two width commands here, then always passes the command on to the base.
		/// </summary>
		public override void MenuClick(string component, string cmd, string parm)
		{
			switch(cmd)
			{
				case "AdjustWidth":
					AdjustWidth();
					break;
				case "AdjustWidthWithoutHeaders":
					AdjustWidthWithoutHeaders();
					break;
			}
			base.MenuClick(component, cmd, parm);
		}

		/// <summary>
		/// Also selects the hit grid row. The stored DataRowView comes through the reversed view,
		/// so it is the displayed record.
		/// </summary>
		void RightClickedRow(Point at)
		{
			if(m_DataGridView == null)
			{
				m_RightClickedRow = null;
				return;
			}
			DataGridView.HitTestInfo hti = m_DataGridView.HitTest(at.X, at.Y);
			if(hti.Type == DataGridViewHitTestType.Cell)
			{
				m_RightClickedRow = m_DataView[hti.RowIndex]; m_DataGridView.Rows[hti.RowIndex].Selected = true;
			}
			else
				m_RightClickedRow = null;
		}

		/// <summary>
		/// Sets DPI-based auto-scaling for the control.
		/// </summary>
		private void InitializeComponent()
		{
			SuspendLayout();
			AutoScaleDimensions = new SizeF(96F, 96F);
			AutoScaleMode = AutoScaleMode.Dpi;
			Name = "DataGridViewBase";
			ResumeLayout(false);
		}
	}
}
