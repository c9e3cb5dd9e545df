/*
 * Shows an option chain as a call grid and a put grid side by side, with a strike column between
 * them, all fed by one core-client query. CreateCluster turns the selected base asset and
 * expiration selector into that query, which selects only rows whose iscall field matches True;
 * each call's put row comes from the call's ParityOption value. SetItems(true) only builds and
 * assigns the cluster, and the grids are filled later when OnClusterUpdate calls SetItems(false).
 * Expiration dates per chain are cached in static state shared by all instances and cleared when
 * the hierarchy update time changes. The three grids stay aligned by row index, so scrolling, row
 * height and selection are mirrored between them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

using Lanralin;
using Lanralin.Core;
using Lanralin.CoreClient;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// A composite control: the call, put and strike grids sit in one three-column table, with the
	/// header labels above it and the synthetic contract panel docked below it.
	/// </summary>
	[MziControl("טבלת אופציות מעוף", "טבלת אופציות", "__maof.png", MziControlUsage._ANY, "כלים", true)]
	[NeededTool("Solvelin.Ace.UI.FieldChooser")]
	[NeededTool("Solvelin.Ace.UI.ParamChooser")]
	[AceBridgeAttribute(AceBridgeType.HOST)]
	public class OptMaofGrid : AceRTControlBase
	{
		/// <summary>
		/// Cache keyed by chain name, shared by every instance: the chain's distinct expiration
		/// dates in ascending order, each tagged "W", "M" or "" by FillExpirations.
		/// </summary>
		private static ConcurrentDictionary<string, List<Tuple<DateTime, string>>> m_Expirations = new ConcurrentDictionary<string, List<Tuple<DateTime, string>>>();
		/// <summary>
		/// Last hierarchy update time seen by any instance; HandleGuiTimer compares the current
		/// time with it to decide when the cache is stale.
		/// </summary>
		private static DateTime m_HierTime = DateTime.MinValue;
		/// <summary>
		/// One dispatcher is created per inner grid in InitializeGrids, passing the grid and this
		/// control.
		/// </summary>
		private MouseEventsDispatcher m_CallDispatcher = null;
		private MouseEventsDispatcher m_PutDispatcher = null;

		#region designer vars

		private TableLayoutPanel tableLayoutPanel;
		private FastGridSimple callGrid;
		private FastGridSimple putGrid;
		private Panel panel1;
		private TableLayoutPanel tableLayoutPanelHeader;
		private Label callLabel;
		private Label putLabel;
		private Panel panel2;
		private DataGridView strikeGrid;
		private SyntheticContractPanel contractPanel;
	
        #endregion

		/// <summary>
		/// The grid the user last selected in or opened a menu on. Active-item lookup, column menu
		/// commands and the selected-column properties all go through it.
		/// </summary>
		public FastGrid lastActiveGrid;
		/// <summary>
		/// Set only while Clone copies properties, so the CallsInRight setter skips its
		/// confirmation box.
		/// </summary>
		private bool m_IsCloning;

		/// <summary>
		/// The three fields are created before the grids because CreateCluster reads their symbols.
		/// OnSkinChanged runs after InitializeComponent and InitializeGrids, since it styles
		/// controls those two create. The contract panel changes visibility only when the
		/// "istrading" application property is a bool.
		/// </summary>
		public OptMaofGrid()
		{
            m_NameField = new Field("name");
            m_DaysTilExpField = new Field("DaysTillExp");
            m_Delta50 = new Field("Delta50");
			InitializeComponent();
			InitializeGrids();

            object value = MziGui.Application.GetProperty("istrading");
            if (value is bool)
                contractPanel.Visible = (bool)value;
            strikeGrid.GotFocus += new EventHandler(strikeGrid_GotFocus);
            OnSkinChanged();
            SizeChanged += new EventHandler(OptMaofGrid_SizeChanged);

			m_SupportAccount = true;
		}

		private Field m_NameField;
		private Field m_DaysTilExpField;
		private Field m_Delta50;

		/// <summary>
		/// Keyboard focus never stays on the strike column. It moves to the grid last selected in,
		/// or to the put grid if none has been selected yet.
		/// </summary>
		void strikeGrid_GotFocus(object sender, EventArgs e)
		{
			if (lastActiveGrid == null)
				lastActiveGrid = putGrid;
			lastActiveGrid.Focus();
		}

		/// <summary>
		/// Activation state is pushed to both inner grids, and SetItems copies it into
		/// Cluster.Enabled.
		/// </summary>
		protected override void OnControlActivate(bool firstTime)
		{
			base.OnControlActivate (firstTime);
			callGrid.ActiveStatus = true;
			putGrid.ActiveStatus = true;
		}

		protected override void OnControlDeactivated()
		{
			base.OnControlDeactivated ();
			callGrid.ActiveStatus = false;
			putGrid.ActiveStatus = false;
		}

		/// <summary>
		/// While the current chain has no cached expirations, each tick rebuilds the cluster, and
		/// CreateCluster fills the cache as it does so. Once the cache exists, the tick only
		/// watches the "hier" update time. When that time differs from the one recorded, the whole
		/// cache is cleared, so the next tick rebuilds. A first non-empty time is only recorded,
		/// not treated as a change.
		/// </summary>
		protected override void HandleGuiTimer(object sender, EventArgs e)
		{
			base.HandleGuiTimer(sender, e);
			if (!HasExpirations())
			{
				Logger.WriteVerbose("OptMaofGrid Timer no exp so rebuilding toolbar");
				SetItems(true);
				this.OnPropertyChanged();
			}
			else
			{
				var hierTime = CoreClient.GetInfoLastUpdate("hier");
				if (hierTime != DateTime.MinValue)
				{
					if (m_HierTime != DateTime.MinValue && m_HierTime != hierTime)
					{
						m_Expirations.Clear();
						Logger.WriteVerbose("OptMaofGrid Timer found new hier date {0} vs {1} - cleared expirations dictionary", hierTime, m_HierTime);
					}
					m_HierTime = hierTime;
				}
			}
		}

		/// <summary>
		/// Checks the cache for the chain of the selected branch, the same key CreateCluster and
		/// FillExpirations use.
		/// </summary>
		bool HasExpirations()
		{
			string chain = GetChain(m_branchSelectedItem);
			return m_Expirations.ContainsKey(chain);
		}

		/// <summary>
		/// Has two modes. With createCluster true, it builds a new query, assigns it, and returns
		/// before touching the grids. If the query cannot be built, the old cluster stays. With
		/// false, it refills the strike, call and put grids and the contract panel from the current
		/// cluster's items.
		/// </summary>
		void SetItems(bool createCluster = true)
		{
			if (createCluster)
			{
				var c = CreateCluster();
				if (c == null)
					return;
				Cluster = c;
			}
			// This runs in both modes, so the cluster's enabled state follows ActiveStatus on
			// every refill.
			Cluster.Enabled = ActiveStatus;
			if (createCluster)
				return;
			SetStrikesGrid(Cluster);
			ItemList callItems = Cluster.GetItems();
			ItemList putItems = new ItemList();

			Field parityField = CoreClient.GetFieldInfo("ParityOption");
			// Builds exactly one put item per call item, in the same order, so row i of each grid
			// shows the same strike. A missing or error parity value still adds a placeholder item
			// named "empty" to keep the rows aligned.
			foreach (Item item in callItems)
			{
				string parity = Cluster.GetLastUpdatedValue(item, parityField);
				if (string.IsNullOrEmpty(parity) || CoreResult.IsCoreError(parity))
					parity = "empty";
				Item pitem = new Item(parity);
				// A put item with no view type takes the view type of its call item.
				if (string.IsNullOrEmpty(pitem.ViewType))
					pitem.ViewType = item.ViewType;
				putItems.Add(pitem);
			}
			callGrid.Cluster.Clear();
			callGrid.Cluster.AddRange(callItems);
			putGrid.Cluster.Clear();
			putGrid.Cluster.AddRange(putItems);

			contractPanel.SetContext(Context);
			contractPanel.SetItems(callItems, putItems);
		}

		/// <summary>
		/// Returns null when no branch is selected or the branch has no chain. Otherwise the query
		/// has this shape: SELECT fields FROM chain WHERE iscall filter and optional date filter,
		/// an optional BOTTOM/SORTBY, then HEADERS and an optional CONTEXT. The expiration cache is
		/// filled here first, because the selector branches below read it through GetExp.
		/// </summary>
		ClientCluster CreateCluster()
		{
			if (m_branchSelectedItem == null)
				return null;

			string q = "SELECT symbol , name , ParityOption , exercise_price_nominal:#0.#### , expiration_date";

			string chain = GetChain(m_branchSelectedItem);
			if (string.IsNullOrEmpty(chain))
			{
				AceLogger.WriteError("Cant get the cluster for OptMaofGrid {0}", m_branchSelectedItem);
				return null;
			}
			if (!m_Expirations.ContainsKey(chain))
				FillExpirations(chain);

			q += " FROM " + chain;

			// Each option-type value maps to a date filter. "הכל" drops the filter. The lists of
			// dates are joined with " or ", and "ארוכות" becomes expiration_date>= the second "M"
			// date. Any other value is used as a literal date. For example, with W dates d1 and d2
			// and M dates m1 and m2, "קצרות" gives "expiration_date=d1 or expiration_date=d2 or
			// expiration_date=m1".
			string whereClause = "iscall like \"^True$\"";
			string typeSelector = m_optionTypeSelectedItem;
			if (typeSelector == "הכל")
				typeSelector = "all";
			else if (typeSelector == "שבועיות")
			{
				typeSelector = "";
				string f = GetExp(chain, "W");
				if (f != "")
					typeSelector = "expiration_date=" + f;
				f = GetExp(chain, "W", 1);
				if (f != "")
				{
					if (typeSelector != "")
						typeSelector += " or ";
					typeSelector += "expiration_date=" + f;
				}
			}
			else if (typeSelector == "קצרות חודשיות")
			{
                string f = GetExp(chain, "M", 0);

				if (f != "")
					typeSelector = "expiration_date=" + f;
				else
					typeSelector = "";
			}
			else if (typeSelector == "קצרות")
			{
				typeSelector = "";
				string f = GetExp(chain, "W");
				if (f != "")
					typeSelector = "expiration_date=" + f;
				f = GetExp(chain, "W", 1);
				if (f != "")
				{
					if (typeSelector != "")
						typeSelector += " or ";
					typeSelector += "expiration_date=" + f;
				}
				f = GetExp(chain, "M");
				if (f != "")
				{
					if (typeSelector != "")
						typeSelector += " or ";
					typeSelector += "expiration_date=" + f;
				}
			}
			else if (typeSelector == "ארוכות")
			{
				string f = GetExp(chain, "M", 1);
				if (f != "")
					typeSelector = "expiration_date>=" + f;
				else
					typeSelector = "";
			}
			else
				typeSelector = "expiration_date=" + typeSelector;
			// When the selector resolves to no date, a fixed date is used instead of dropping the
			// filter. Without this, the empty string would skip the filter and select every
			// expiration.
			if (typeSelector == "")
				typeSelector = "expiration_date=01/01/1970";
			if (typeSelector != "all" && typeSelector != "")
				whereClause += " and (" + typeSelector + ")";

			q += string.Format(" WHERE {0}", whereClause);
			// At the money, the query keeps the bottom NumOptionsToShow rows by the Delta50 field,
			// sorted by days to expiry and then strike. With 3 options this appends " BOTTOM 3
			// <Delta50 symbol> SORTBY <DaysTillExp symbol>,exercise_price_nominal".
			if (AtTheMoney)
			{
				string n = string.Format("{0} {1}", NumOptionsToShow, m_Delta50.Symbol);
				string s = string.Format("{0},{1}", m_DaysTilExpField.Symbol, "exercise_price_nominal");
				q += string.Format(" BOTTOM {0} SORTBY {1}", n, s);
			}

			q += " HEADERS none , nototal";

			var ct = Context;
			// The context symbol is quoted in single quotes; a context without a symbol adds
			// nothing.
			if (ct != null && !string.IsNullOrEmpty(ct.Symbol))
			{
				q += string.Format(" CONTEXT '{0}'", ct.Symbol);
			}

			return CoreClient.CreateCluster(q, this);
		}

		/// <summary>
		/// gets the expirations list from existing expiration_dates data of the branch 
		/// </summary>
		/// <param name="asset">the branch</param>
		/// <returns>list of expirations</returns>
		public static List<DateTime> GetAvailableExpirations(string asset)
		{
			// Reads only the cache and never fills it, so before any control has loaded the chain,
			// the result is an empty list. Dates come back in ascending order.
			var expirations = new List<DateTime>();
			var chain = GetChain(asset);
			if (chain == "")
				return expirations;

			List<Tuple<DateTime, string>> exps;
			if (!m_Expirations.TryGetValue(chain, out exps))
				return expirations;

			foreach (var exp in exps)
				expirations.Add(exp.Item1);

			return expirations;
		}

		/// <summary>
		/// Skips an empty chain. On a query error it logs and leaves the cache unchanged. When no
		/// date parses, it also writes nothing, so HasExpirations stays false and the GUI timer
		/// keeps rebuilding.
		/// </summary>
		void FillExpirations(string chain)
		{
			if (chain == "")
				return;

			CellArrayResponse cai = CoreClient.GetClusterValuesInChunks(string.Format("select expiration_date , name from {0}", chain), 100, 10);
			if (cai.Error != "")
			{
				AceLogger.WriteError("OptMaofGrid.FillExpirations({0}) - error getting dates ({1})", chain, cai.Error);
				return;
			}

			SortedDictionary<DateTime, string> sd = new SortedDictionary<DateTime, string>();

			Dictionary<int, DateTime> symdt = new Dictionary<int, DateTime>();
			Dictionary<int, string> symname = new Dictionary<int, string>();
			
			// Cells are gathered per row, column 1 holding the date and column 2 the name. Row 0
			// is skipped, and a row whose date fails to parse gets no date entry.
			foreach (RTCell cell in cai.Cells)
			{
				int row = cell.Row;
				if (row == 0)
					continue;
				switch (cell.Column)
				{
					case 1: // date
						DateTime d;
						if (!DateTimeParser.TryParseExact(cell.Value, out d))
							continue;
						d = d.Date;
						symdt[row] = d;
						break;
					case 2: //name
						symname[row] = cell.Value;
						break;
				}
			}

			// Only rows with a parsed date count. A row with no name gets kind "". A name that
			// compares equal to the pattern through rx gets "W", and any other name gets "M".
			// Because the dates are keys of a sorted dictionary, rows sharing a date collapse into
			// one entry, and the kind written last wins.
			foreach (int r in symdt.Keys)
			{
				string kind = "";
				string name;
				if (symname.TryGetValue(r, out name))
				{
					if (name == (rx)@"[WVBDF]-\d$")
						kind = "W";
					else 
						kind = "M";
				}
				sd[symdt[r]] = kind;
			}
			if (sd.Count == 0)
				return;
			List<Tuple<DateTime, string>> l = new List<Tuple<DateTime, string>>();
			foreach (var e in sd)
				l.Add(Tuple.Create(e.Key, e.Value));

			// The cache entry is replaced as a whole rather than edited in place.
			m_Expirations[chain] = l;

		}

		/// <summary>
		/// Returns the index-th expiration of the given kind ("" matches any kind) as a dd/MM/yyyy
		/// string, or "" when there is none. For example, with dates W1, M1, W2, M2, a call with
		/// "W" and 1 gives W2, and a call with "M" and 1 gives M2.
		/// </summary>
		string GetExp(string chain, string kind, int index = 0)
		{
			// A cache miss triggers one fill attempt. If the chain still has no entry, the result
			// is "".
			List<Tuple<DateTime, string>> l;
			if (!m_Expirations.TryGetValue(chain, out l))
			{
				FillExpirations(chain);
				if (!m_Expirations.TryGetValue(chain, out l))
					return "";
			}

			if (index < 0)
				return "";
			int found = 0;
			// found counts only entries of the requested kind and is compared before it is
			// incremented. For W1, M1, W2 with kind "W" and index 1: W1 is skipped with found
			// becoming 1, M1 is skipped by kind, and W2 matches with found 1.
			for (int i = 0; i < l.Count; i++)
			{
				if (kind != "")
				{
					if (l[i].Item2 != kind)
						continue;
				}

				if (index == found++)
				{
					var d = l[i].Item1;
					d = d.Date;
					// The text is day-first, as the core reads the dates of the query's WHERE
					// clause.
					return d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
				}
			}

			return "";
		}

		static string GetChain(string s)
		{
			return Lanralin.CoreClient.CoreClient.Instance.GetBaseAssetChain(s);
		}

		/// <summary>
		/// Builds one text row per cluster item, in the same order that SetItems puts into the call
		/// grid. Strike row i therefore belongs to call and put row i, and the selection and
		/// double-click handlers rely on that. The table is rebuilt from scratch on every call.
		/// </summary>
		void SetStrikesGrid(ClientCluster cluster)
		{
			var dt = new DataTable("Strike");
            dt.Columns.Add("מחיר מימוש");

			dt.Rows.Clear();
			strikeGrid.SelectionMode = DataGridViewSelectionMode.CellSelect;
			strikeGrid.AllowUserToResizeRows = false;
			strikeGrid.MultiSelect = false;
			strikeGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
			// One pixel taller than the put grid's header, so the strike rows line up with the
			// grid rows.
			strikeGrid.ColumnHeadersHeight = putGrid.DataGrid.ColumnHeadersHeight + 1;
			strikeGrid.RowHeadersVisible = false;
			strikeGrid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
			strikeGrid.BorderStyle = BorderStyle.None;
			strikeGrid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
			ItemList items = cluster.GetItems();
			int n = 0;
			Field nameField = new Field("name");
			Field ep = new Field("exercise_price_nominal");
			Field exp = new Field("expiration_date");
			foreach (Item item in items)
			{
				var row = dt.NewRow();
				string price = cluster.GetLastUpdatedValue(item, ep);
				string exdate = cluster.GetLastUpdatedValue(item, exp);
				// w-d don't have expiration_date , they are always expirations and thus don't need their expiration date
				string name = cluster.GetLastUpdatedValue(item, nameField);
				// Names that compare equal to the pattern through rx take rx.D0 as their suffix.
				// Other rows take the expiration's English month in capitals, so a strike of 1500
				// expiring in January shows "1500 JAN". An unparsable date shows "***" and is
				// logged.
				if (name != null && name == (rx)@"[WVBDF]-\d")
				{
					exdate = rx.D0;
				}
				else
				{
					DateTime d;
					if (!DateTimeParser.TryParseExact(exdate, out d))
					{
						Logger.WriteWarning("OptMaofGrid.SetStrikesGrid() - no exp for option {0} ({1})", item, exdate != null ? exdate : "null");
						exdate = "***";
					}
					else
						exdate = d.ToString("MMM", CultureInfo.CreateSpecificCulture("en-US")).ToUpper();
				}
				row[0] = price + " " + exdate;

				dt.Rows.Add(row);
				n++;
			}
			dt.DefaultView.AllowEdit = false;
			dt.DefaultView.AllowNew = false;
			strikeGrid.DataSource = null;   // very important , or else the changes will not take effect!
			strikeGrid.DataSource = dt;
		}

        public override bool Initialize()
        {
            // After base initialisation only the cluster is created. The grids fill once the first
            // cluster update arrives.
            if (!base.Initialize())
                return false;
            SetItems(true);
            return true;
        }

		/// <summary>
		/// Takes a screen point and returns the inner grid whose display rectangle, moved by the
		/// grid's location, contains it. Returns null over the strike column or anywhere else.
		/// </summary>
		FastGridSimple WhichGrid(Point sp)
		{
			Point p = PointToClient(sp);
			Rectangle r = callGrid.DisplayRectangle;
			r.Offset(callGrid.Location);
			if (r.Contains(p))
				return callGrid;
			r = putGrid.DisplayRectangle;
			r.Offset(putGrid.Location);
			if (r.Contains(p))
				return putGrid;
			return null;
		}

		protected override void HandleDragOver(object sender, DragEventArgs e)
		{
			// A locked control refuses every drop.
			if (Locked)
			{
				e.Effect = DragDropEffects.None;
				return;
			}

			// Context data is handled by this control itself, and HandleDragDrop passes it to the
			// base class.
			if (e.Data.GetDataPresent(typeof(Context)))
			{
				e.Effect = DragDropEffects.Move;
				return;
			}

			// forward drag and drop to inner grid
			FastGridSimple grid = WhichGrid(new Point(e.X, e.Y));
			if (grid != null)
				grid.InternalHandleDragOver(sender, e);

		}
		protected override void HandleDragDrop(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(typeof(Context)))
			{
				base.HandleDragDrop(sender, e);
				return;
			}

			// forward drag and drop to inner grid
			FastGridSimple grid = WhichGrid(new Point(e.X, e.Y));
			if (grid != null)
				grid.InternalHandleDragDrop(sender, e);
		}

		/// <summary>
		/// Re-applies the call grid's first visible row to the strike column, but only when both
		/// indexes are valid, and matches the strike column's height to the put grid's data area.
		/// </summary>
		void OptMaofGrid_SizeChanged(object sender, EventArgs e)
		{
			int n = callGrid.StartRowIndex;
			if (n >= 0 && strikeGrid.FirstDisplayedScrollingRowIndex >= 0)
				strikeGrid.FirstDisplayedScrollingRowIndex = n;
			strikeGrid.Height = putGrid.DataGrid.Height;
		}

		/// <summary>
		/// Call and put grids are created here rather than by the designer. The call grid goes into
		/// table column 2 and the put grid into column 0, around the strike panel the designer
		/// placed in column 1; CallsInRight later swaps the two. The grid on the left reads right
		/// to left, so the two grids mirror each other around the strikes.
		/// </summary>
		void InitializeGrids()
		{
			#region Create Grids

			callGrid = new FastGridSimple();
			callGrid.ControlToStyle = this;
			callGrid.Text = "Call";
			callGrid.SelectedColumnChanged += HandleCallGridSelectedColumnChanged;
			callGrid.DataGrid.RowHeightChanged += HandleCallGridRowHeightChanged;

            putGrid = new FastGridSimple();
			putGrid.ControlToStyle = this;
			putGrid.SelectedColumnChanged += putGrid_SelectedColumnChanged;
			putGrid.DataGrid.RowHeightChanged += HandlePutGridRowHeightChanged;
			putGrid.Text = "Put";

			callGrid.Initialize();
			putGrid.Initialize();

			#endregion Create Grids

			#region Setup Layout

			// put the two grids into layout
            putGrid.Margin = new Padding(0);
            callGrid.Margin = new Padding(0);

            callGrid.Dock = DockStyle.Fill;
            putGrid.Dock = DockStyle.Fill;

			putGrid.DataGrid.ScrollBars = ScrollBars.Vertical;
			callGrid.DataGrid.ScrollBars = ScrollBars.Vertical;
			callGrid.DataGrid.RightToLeft = RightToLeft.No;
			putGrid.DataGrid.RightToLeft = RightToLeft.Yes;

            tableLayoutPanel.Controls.Add(callGrid, 2, 0);
            tableLayoutPanel.Controls.Add(putGrid, 0, 0);
            tableLayoutPanelHeader.SetColumn(putLabel, 0);
            tableLayoutPanelHeader.SetColumn(callLabel, 1);

			// Scroll, selection and context events from each grid are wired to the handlers below,
			// which copy the change to the other grid and to the strike column.
			putGrid.DataGrid.Scroll += PutGridScroll;
			putGrid.SelectedRowChanged += PutGrid_SelectionChanged;
			callGrid.DataGrid.Scroll += CallGridScroll;
			callGrid.SelectedRowChanged += CallGrid_SelectionChanged;

			callGrid.ContextChanged += grid_ContextChanged;
			putGrid.ContextChanged += grid_ContextChanged;

            AceControlsManager.Instance.ApplyDefault(callGrid);
            AceControlsManager.Instance.ApplyDefault(putGrid);
			
			// init the strikes grid
			strikeGrid.ScrollBars = ScrollBars.None;
			strikeGrid.AllowDrop = false;
			strikeGrid.EditMode = DataGridViewEditMode.EditProgrammatically;
			strikeGrid.AllowUserToDeleteRows = false;
			strikeGrid.SelectionChanged += new EventHandler(strikeGrid_SelectionChanged);
			strikeGrid.DoubleClick += new EventHandler(strikeGrid_DoubleClick);
			strikeGrid.ColumnAdded += new DataGridViewColumnEventHandler(strikeGrid_ColumnAdded);

			#endregion Setup Layout			

			m_CallDispatcher = new MouseEventsDispatcher(callGrid, this);
			m_PutDispatcher = new MouseEventsDispatcher(putGrid, this);

		}

		/// <summary>
		/// Copies a grid's context to the whole control. The equality check makes this a no-op when
		/// the control already has that context, or when both are null.
		/// </summary>
		void grid_ContextChanged(object sender, EventArgs e)
		{
			FastGridSimple fg = sender as FastGridSimple;
			if (fg == null)
				return;
			var context = fg.Context;
			if ((context == null && Context == null) || (context != null && context.Equals(Context)))
				return;
			Context = context;
		}

		/// <summary>
		/// Row height changes in one grid are copied to the other. The strike table is then rebuilt
		/// because the new template height applies only to rows created after it changes.
		/// </summary>
		void HandleCallGridRowHeightChanged(object sender, DataGridViewRowEventArgs e)
		{
            putGrid.RowsHeight = callGrid.RowsHeight;
            putGrid.RowsHeightAdjust = callGrid.RowsHeightAdjust;
            strikeGrid.RowTemplate.Height = putGrid.DataGrid.RowTemplate.Height;
			SetStrikesGrid(Cluster);
		}

		void HandlePutGridRowHeightChanged(object sender, DataGridViewRowEventArgs e)
		{
            callGrid.RowsHeight = putGrid.RowsHeight;
            callGrid.RowsHeightAdjust = putGrid.RowsHeightAdjust;
            strikeGrid.RowTemplate.Height = putGrid.DataGrid.RowTemplate.Height;
			SetStrikesGrid(Cluster);
		}

		/// <summary>
		/// Only one grid holds a selected column at a time. The null check returns at once when
		/// clearing this grid triggers its own event, so the two handlers cannot bounce back and
		/// forth.
		/// </summary>
		void putGrid_SelectedColumnChanged(object sender, EventArgs e)
		{
			if (putGrid.SelectedColumn == null)
				return;
			callGrid.SelectedColumn = null;
		}

		void HandleCallGridSelectedColumnChanged(object sender, EventArgs e)
		{
			if (callGrid.SelectedColumn == null)
				return;
			putGrid.SelectedColumn = null;
		}

		/// <summary>
		/// Records the grid for later menu and active-item use, then syncs through the bridge and
		/// reports a property change.
		/// </summary>
		void CallGrid_SelectionChanged(object sender, EventArgs e)
		{
			lastActiveGrid = callGrid;
			strikeGrid.RowTemplate.Height = putGrid.DataGrid.RowTemplate.Height;

			Sync(AceBase.BridgeSyncName);
			OnPropertyChanged();
		}

		void PutGrid_SelectionChanged(object sender, EventArgs e)
		{
			lastActiveGrid = putGrid;
			strikeGrid.RowTemplate.Height = putGrid.DataGrid.RowTemplate.Height;

			Sync(AceBase.BridgeSyncName);
			OnPropertyChanged();
		}

		/// <summary>
		/// The clicked strike row is taken as a row of the call grid, so the dialog always opens
		/// for the call item of that strike.
		/// </summary>
		void strikeGrid_DoubleClick(object sender, EventArgs e)
		{
			if (strikeGrid.SelectedCells.Count == 0)
				return;

			int indx = strikeGrid.SelectedCells[0].RowIndex;
			Item it = callGrid.GetItemByRow(indx);
			if (it == null)
				return;
			ShowItemDialog(it, false);
		}

		/// <summary>
		/// Selecting a strike selects the same row index in both grids, which relies on the row
		/// alignment SetItems and SetStrikesGrid keep.
		/// </summary>
		void strikeGrid_SelectionChanged(object sender, EventArgs e)
		{
			if (strikeGrid.SelectedCells.Count == 0)
				return;
			var dsc = strikeGrid.SelectedCells[0];
			putGrid.SetSelectedRow(dsc.RowIndex);
			callGrid.SetSelectedRow(dsc.RowIndex);
			Sync(AceBase.BridgeSyncName);
			OnPropertyChanged();
		}

		/// <summary>
		/// Every new column is made unsortable, since sorting would break the row alignment with
		/// the grids; column 0 fills the panel width.
		/// </summary>
		void strikeGrid_ColumnAdded(object sender, DataGridViewColumnEventArgs e)
		{
			strikeGrid.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
			e.Column.SortMode = DataGridViewColumnSortMode.NotSortable;
		}

		/// <summary>
		/// Only vertical scrolling is mirrored; each grid keeps its own horizontal position.
		/// </summary>
		void CallGridScroll(object sender, ScrollEventArgs e)
		{
			if (e.ScrollOrientation == ScrollOrientation.HorizontalScroll)
				return;

			putGrid.StartRowIndex = callGrid.StartRowIndex;
			strikeGrid.FirstDisplayedScrollingRowIndex = callGrid.StartRowIndex;
		}

		void PutGridScroll(object sender, ScrollEventArgs e)
		{
			if (e.ScrollOrientation == ScrollOrientation.HorizontalScroll)
				return;

			callGrid.StartRowIndex = putGrid.StartRowIndex;
			strikeGrid.FirstDisplayedScrollingRowIndex = putGrid.StartRowIndex;
		}
#region properties
		private bool m_DisplayCallGridRight = true;
		[Saveable]
		[DefaultValue(true)]
		[MziProperty("Solvelin.Ace.UI.FastGrid.Resources.switch.png;AceControls")]
		[GlobalizedCategory("Properties")]
		[GlobalizedDisplayName("החלף  מיקום טבלאות Call ו Put")]
		[GlobalizedDescription("החלף  מיקום טבלאות Call ו Put")]
		public bool CallsInRight
		{
			// Unless the control is loading or being cloned, a change needs a Yes from the user;
			// answering No leaves the layout as it was. The table columns, the right-to-left flags
			// and the two header labels are then swapped together.
			get { return m_DisplayCallGridRight; }
			set
			{
				if (m_DisplayCallGridRight == value)
					return;

                if (!IsLoading && !m_IsCloning && AceMessageBox.Show(AceMessageBoxButtons.YesNo,
                                        AceMessageBoxResult.No,
                                        "החלפת מיקום טבלאות",
                                        "?Call -ו Put האם ברצונך להחליף בין מיקום הטבלאות") == AceMessageBoxResult.No)
                    return;
				
                m_DisplayCallGridRight = value;
				if (m_DisplayCallGridRight)
				{
                    tableLayoutPanel.SetColumn(callGrid, 2);
                    tableLayoutPanel.SetColumn(putGrid, 0);
                    putGrid.DataGrid.RightToLeft = RightToLeft.Yes;
                    callGrid.DataGrid.RightToLeft = RightToLeft.No;
                    tableLayoutPanelHeader.SetColumn(putLabel, 0);
                    tableLayoutPanelHeader.SetColumn(callLabel, 1);
				}
				else
				{
                    tableLayoutPanel.SetColumn(callGrid, 0);
                    tableLayoutPanel.SetColumn(putGrid, 2);
                    callGrid.DataGrid.RightToLeft = RightToLeft.Yes;
                    putGrid.DataGrid.RightToLeft = RightToLeft.No;
                    tableLayoutPanelHeader.SetColumn(putLabel, 1);
                    tableLayoutPanelHeader.SetColumn(callLabel, 0);
				}
                tableLayoutPanel.Refresh();
			}
		}
		
		/// <summary>
		/// Changing the branch rebuilds the cluster unless loading. A null value is stored but
		/// triggers no rebuild or notification. Focus goes to the strike column in every case, and
		/// its GotFocus handler passes it on to a grid.
		/// </summary>
		private string m_branchSelectedItem = "מעו\"ף";
		[Saveable]
        [DefaultValue("מעו\"ף")]
		[MziProperty(typeof(AceToolStripOptionBranchCombo))]
		[GlobalizedCategory("Properties")]
		[GlobalizedDisplayName("סוג נכס בסיס")]
		[Editor(typeof(AceToolStripOptionBranchCombo), typeof(ToolStripComboBox))]
		[TypeConverter(typeof(OptionBranchConverter))]
		[AutoCopy]
		public string OptionBranch
		{
			get { return m_branchSelectedItem; }
			set
			{
				if (m_branchSelectedItem != value)
				{
					m_branchSelectedItem = value;
					if (value != null)
					{
						if (!IsLoading)
							SetItems(true);
						this.OnPropertyChanged();
						this.OnCaptionChanged();
					}
				}
				strikeGrid.Focus();
			}
		}

		/// <summary>
		/// Accepts the same set of selector values that CreateCluster reads; any value it does not
		/// recognise is treated as a literal expiration date.
		/// </summary>
		private string m_optionTypeSelectedItem = "קצרות חודשיות";
		[Saveable]
        [DefaultValue("קצרות חודשיות")]
		[MziProperty(typeof(AceToolStripOptionTypeCombo))]
		[GlobalizedCategory("Properties")]
		[GlobalizedDisplayName("בחר סוג אופציה")]
		[TypeConverter(typeof(OptionTypeConverter))]
		[AutoCopy]
		public string OptionType
		{
			get { return m_optionTypeSelectedItem; }
			set
			{
				if (m_optionTypeSelectedItem != value)
				{
					m_optionTypeSelectedItem = value;
					if (value != null)
					{
						if (!IsLoading)
							SetItems(true);
						this.OnCaptionChanged();
						OnPropertyChanged();
					}
				}
				strikeGrid.Focus();
			}
		}

		/// <summary>
		/// Values below 1 are ignored. The count is used only by the BOTTOM clause when AtTheMoney
		/// is on.
		/// </summary>
		private int m_NumOptionsToShow = 3;
		[Saveable]
		[MziProperty(typeof(AceToolStripIntegerUpDown), "כללי")]
		[GlobalizedCategory("Properties")]
		[GlobalizedDisplayName("מס' אופציות בכסף")]
		public int NumOptionsToShow
		{
			get { return m_NumOptionsToShow; }
			set
			{
				if (value < 1)
					return;
				if (m_NumOptionsToShow == value)
					return;
				m_NumOptionsToShow = value;
				if (!IsLoading)
					SetItems(true);
			}
		}
		
		/// <summary>
		/// Turning this on or off rebuilds the cluster with or without the BOTTOM/SORTBY clause.
		/// </summary>
		private bool m_ATM = false;
		[Saveable]
        [DefaultValue(false)]
		[MziProperty("Solvelin.Ace.UI.FastGrid.Resources.optionATM.png;AceControls")]
		[GlobalizedCategory("Properties")]
		[GlobalizedDisplayName("הצג אופציות בכסף")]
		public bool AtTheMoney
		{
			get { return m_ATM; }
			set
			{
				if (m_ATM == value) 
					return;

				m_ATM = value;
				if (!IsLoading)
					SetItems(true);
			}
		}

		public override string Caption
		{
			get 
			{
				// Made of branch, type and, when present, the account name, each separated by a
				// space.
				string ret = OptionBranch + " " + OptionType;
				string accountName = TitleAccountLink();
				if (!string.IsNullOrEmpty(accountName))
					ret += " " + accountName;
				return ret;
			}
		}

		public override Item GetActiveItem()
		{
			// Falls back to the call grid when no grid has been selected yet.
			if (lastActiveGrid == null)
				lastActiveGrid = callGrid;
			return lastActiveGrid.GetActiveItem();
		}

		protected override void HandleDoubleClick(object sender, EventArgs e)
		{
			FastGridSimple grid;
			// Only double clicks on one of the two inner data grids are handled; any other sender
			// is ignored.
			if (callGrid != null && sender == callGrid.DataGrid)
				grid = callGrid;
			else if (putGrid != null && sender == putGrid.DataGrid)
				grid = putGrid;
			else
				return;
			if (HandleGridDoubleClick(grid))
				return;

			grid.DefaultHandleDoubleClick();

		}

		bool HandleGridDoubleClick(FastGridSimple grid)
		{
			// Hit-tests at the current mouse position. The column index is used as an index into
			// the grid's TabColumns, so a cell outside that list, or a header or row header,
			// returns false.
			Point p = grid.DataGrid.PointToClient(MousePosition);
			DataGridView.HitTestInfo hti = grid.DataGrid.HitTest(p.X, p.Y);
			if (hti.ColumnIndex < 0 || hti.RowIndex < 0)
				return false;

			FieldInfoList fil = grid.TabColumns;
			if (hti.ColumnIndex < 0 || hti.ColumnIndex >= fil.Count)
				return false;
			FieldInfo fi = fil[hti.ColumnIndex];
			if (fi == null || fi.Symbol == null)
				return false;
			switch (fi.Symbol)
			{
				case "underlying_synthetic_buy_with_amount":
					return BuySellContract(grid, true);
				case "underlying_synthetic_sell_with_amount":
					return BuySellContract(grid, false);
				default:
					return false;
			}
		}

		bool BuySellContract(FastGridSimple grid, bool buy)
		{
			// Buying is only started from the call grid and selling only from the put grid; any
			// other pairing returns false so the default double-click runs.
			if ((buy && grid != callGrid) || (!buy && grid != PutGrid))
				return false;

			Item call;
			Item put;
			ClientCluster callCluster;
			ClientCluster putCluster;

			if (grid == callGrid)
			{
				callCluster = contractPanel.CallsCluster.Cluster;
				putCluster = contractPanel.PutsCluster.Cluster;
			}
			else
			{
				callCluster = contractPanel.PutsCluster.Cluster;
				putCluster = contractPanel.CallsCluster.Cluster;
			}
			// The put leg is the item named by the selected row's "underlying_synthetic_put"
			// value. The call price is the call's ask and the put price is the put's bid. These
			// and the amount go through System.Convert, so non-numeric text throws and a null
			// value becomes zero.
			call = grid.SelectedItem;
			string puts = callCluster.GetLastUpdatedValue(call, new Field("underlying_synthetic_put"));
			put = new Item(puts);

			Item item = buy ? call : put;
			string actionType = buy ? "buy" : "sell";
			decimal callMatch = System.Convert.ToDecimal(callCluster.GetLastUpdatedValue(call, new Field("ask")));
			decimal putMatch = System.Convert.ToDecimal(putCluster.GetLastUpdatedValue(put, new Field("bid")));

			// The quantity is the synthetic amount for the action, capped by the panel's
			// MaxAmount: an amount of 25 with a MaxAmount of 10 sends 10.
			int maxQuantity = System.Convert.ToInt32(callCluster.GetLastUpdatedValue(call, new Field("underlying_synthetic_" + actionType + "_amount")));
			int defaultAmount = contractPanel.MaxAmount;
			if (maxQuantity > defaultAmount)
				maxQuantity = defaultAmount;
			string name = contractPanel.CallsCluster.Cluster.GetLastUpdatedValue(item, new Field("name"));
			name = contractPanel.GetContractName(name);
			string underlyingPrice = callCluster.GetLastUpdatedValue(call, new Field("underlying_synthetic_" + actionType));
			contractPanel.TransmitContractOrder(buy, call, callMatch, put, putMatch, maxQuantity, 100, name, underlyingPrice, true);
			return true;
		}


		public override object Clone()
		{
			// Copies the column layouts and totals first, then the settings whose setters may
			// rebuild the cluster. m_IsCloning is on only around these assignments so the swap
			// prompt is not shown.
			OptMaofGrid clone = base.Clone() as OptMaofGrid;
			clone.m_IsCloning = true;
			clone.CallColumns = CallColumns;
			clone.PutColumns = PutColumns;
			clone.GrandTotal = GrandTotal;
			clone.ShowTotals = ShowTotals;

			clone.CallsInRight = CallsInRight;
			clone.OptionBranch = OptionBranch;
			clone.OptionType = OptionType;
			clone.NumOptionsToShow = NumOptionsToShow;
			clone.AtTheMoney = AtTheMoney;
			clone.m_IsCloning = false;
			return clone;
		}

		[Saveable]
		public string CallColumns
		{
			get 
			{
				// Saves the call grid's column list as text through the core Cluster helpers; a
				// null value on load is ignored.
				return Lanralin.Core.Cluster.FieldInfoListTostring(callGrid.TabColumns, CoreClient);
			}
			set
			{
				if (value == null)
					return;
				var fil = Lanralin.Core.Cluster.ParseFieldInfoList(value, CoreClient, "");
				callGrid.TabColumns = fil;
			}
		}

		[Saveable]
		public string PutColumns
		{
			get
			{
				// Same as CallColumns, for the put grid's column list.
				return Lanralin.Core.Cluster.FieldInfoListTostring(putGrid.TabColumns, CoreClient);
			}
			set
			{
				if (value == null)
					return;
				FieldInfoList fil = Lanralin.Core.Cluster.ParseFieldInfoList(value, CoreClient, "");
				putGrid.TabColumns = fil;
			}
		}
#endregion

		public override bool CanAcceptDragDrop(IDataObject data)
		{
			// Dropped Item data is refused; everything else is left to the base class.
			if (data.GetData(typeof(Item)) is Item)
				return false;// don't accept variables
			return base.CanAcceptDragDrop(data);
		}

		public override void OnClusterUpdate(ClusterUpdates updates)
		{
			// Updates that arrive off the UI thread are re-posted through the application bar's
			// BeginInvoke and the method returns; the re-posted call then runs the rest. An update
			// with no cells changes nothing here. Otherwise the grids are refilled from the
			// current cluster.
			XMziBar tb = MziGui.Application.AceBar;
			if (tb != null && tb.InvokeRequired)
			{
				Action a = () => OnClusterUpdate(updates);
				tb.BeginInvoke(a);
				return;
			}
			base.OnClusterUpdate(updates);
			if (updates.Cells.Count == 0)
				return;

			SetItems(false);
			OnPropertyChanged();
		}

		#region skins

		protected override void OnSkinChanged()
		{
			// The control's own colours and font come from the default style, the header labels
			// from "PutTitle" and "CallTitle", and both grids from the style named "".
			DrawStyle style = GetDrawStyle();
			ForeColor = style.ForeColor;
			BackColor = style.BackColor;
			Font = style.Font;

			DrawStyle putTitleStyle = GetDrawStyle("PutTitle");
			DrawStyle callTitleStyle = GetDrawStyle("CallTitle");
			DrawStyle strikeTitleStyle = GetDrawStyle("StrikeTitle");
			DrawStyle strikeLinesStyle = GetDrawStyle("StrikeLines");
			DrawStyle selectedRowStyle = GetDrawStyle("Selected");

			putLabel.BackColor = putTitleStyle.BackColor;
			putLabel.ForeColor = putTitleStyle.ForeColor;
			putLabel.Font = putTitleStyle.Font;

			callLabel.BackColor = callTitleStyle.BackColor;
			callLabel.ForeColor = callTitleStyle.ForeColor;
			callLabel.Font = callTitleStyle.Font;

			DrawStyle general = GetDrawStyle("");
            putGrid.DataGrid.BackColor = general.BackColor;
            putGrid.DataGrid.BackgroundColor = general.BackColor;
            putGrid.DataGrid.ForeColor = general.ForeColor;
            putGrid.DataGrid.Font = general.Font;
            putGrid.BackColor = general.BackColor;
            putGrid.ForeColor = general.ForeColor;
            putGrid.Font = general.Font;

            callGrid.DataGrid.BackColor = general.BackColor;
            callGrid.DataGrid.BackgroundColor = general.BackColor;
            callGrid.DataGrid.ForeColor = general.ForeColor;
            callGrid.DataGrid.Font = general.Font;

			#region strike grid
			strikeGrid.Font = general.Font;
			strikeGrid.BackColor = general.BackColor;
			strikeGrid.BackgroundColor = general.BackColor;
			strikeGrid.GridColor = strikeLinesStyle.ForeColor;

			strikeGrid.ColumnHeadersDefaultCellStyle.BackColor = strikeTitleStyle.BackColor;
			strikeGrid.ColumnHeadersDefaultCellStyle.ForeColor = strikeTitleStyle.ForeColor;
			strikeGrid.ColumnHeadersDefaultCellStyle.SelectionBackColor = strikeTitleStyle.BackColor;
			strikeGrid.ColumnHeadersDefaultCellStyle.SelectionForeColor = strikeTitleStyle.ForeColor;
			strikeGrid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
			strikeGrid.EnableHeadersVisualStyles = false;
			
			// Template settings reach only new rows, so the loop below also restyles the cells of
			// rows that already exist.
			strikeGrid.RowTemplate.Height = putGrid.DataGrid.RowTemplate.Height;
			strikeGrid.RowTemplate.DefaultCellStyle.BackColor = general.BackColor;
			strikeGrid.RowTemplate.DefaultCellStyle.ForeColor = general.ForeColor;
			strikeGrid.RowTemplate.DefaultCellStyle.SelectionBackColor = selectedRowStyle.BackColor;
			strikeGrid.RowTemplate.DefaultCellStyle.SelectionForeColor = selectedRowStyle.ForeColor;
			strikeGrid.RowTemplate.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
			strikeGrid.RowTemplate.DefaultCellStyle.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
			if (strikeGrid.Columns.Count > 0)
			{
				var c0 = strikeGrid.Columns[0];
				c0.DefaultCellStyle.BackColor = general.BackColor;
				c0.DefaultCellStyle.ForeColor = general.ForeColor;
				c0.DefaultCellStyle.SelectionBackColor = selectedRowStyle.BackColor;
				c0.DefaultCellStyle.SelectionForeColor = selectedRowStyle.ForeColor;
				foreach (DataGridViewRow r in strikeGrid.Rows)
					r.Cells[0].Style = c0.DefaultCellStyle;
			}

			#endregion strike grid
		}
		#endregion

		/// <summary>
		/// A new context is pushed down to both grids, which grid_ContextChanged then sees as equal
		/// and ignores.
		/// </summary>
		protected override void OnContextChanged(Context newContext)
		{
			base.OnContextChanged(newContext);
			putGrid.Context = newContext;
			callGrid.Context = newContext;
		}

		[AceObject]
		public FastGridSimple PutGrid
		{
			get { return putGrid; }
		}

		[AceObject]
		public FastGridSimple CallGrid
		{
			get { return callGrid; }
		}

		[Saveable]
        [DefaultValue(true)]
		[GlobalizedCategory("Properties")]
		[GlobalizedDisplayName("שורת סיכום כללית")]
		[GlobalizedDescription("הצג שורת סיכום לטבלה כולה")]
		public bool GrandTotal
		{
			// The getter reads the call grid only, and the setter writes both grids so they stay
			// the same.
			get { return callGrid.GrandTotal; }
			set 
			{ 
				callGrid.GrandTotal = value;
				putGrid.GrandTotal = value;
			}
		}

		[Saveable]
        [DefaultValue(true)]
		[GlobalizedCategory("Properties")]
		[GlobalizedDisplayName("שורות סיכום ענפיות")]
		[GlobalizedDescription("הצג שורות סיכום לכל ענף")]
		public bool ShowTotals
		{
			get { return callGrid.ShowTotals; }
			set
			{
				callGrid.ShowTotals = value;
				putGrid.ShowTotals = value;
			}
		}

		[Saveable]
        [DefaultValue(0)]
		[GlobalizedCategory("Properties")]
		[GlobalizedDisplayName("תוספת מרווח לשורות")]
		[GlobalizedDescription("תוספת בפיקסלים לכל שורה מעבר לגובה המחושב")]
		public int RowsHeightAdjust
		{
			// Sets both grids in one statement, then copies the put grid's resulting template
			// height to the strike column.
			get { return callGrid.RowsHeightAdjust; }
			set
			{
				callGrid.RowsHeightAdjust = putGrid.RowsHeightAdjust = value;
				strikeGrid.RowTemplate.Height = putGrid.DataGrid.RowTemplate.Height;
			}
		}

		protected override bool InternalLoadFromElement()
		{
			// After the base load, each grid's column list is rebuilt from copies of its own
			// FieldInfo entries and set again through SetTabColumns. A null list becomes an empty
			// one.
			if (!base.InternalLoadFromElement())
				return false;

			#region backward comp
			FieldInfoList fil = putGrid.TabColumns;
			var fil2 = new FieldInfoList();
			if (fil != null)
			{
				foreach (FieldInfo fi in fil)
				{
					FieldInfo n = new FieldInfo(fi);
					fil2.Add(n);
				}
			}
			putGrid.SetTabColumns(fil2);

			fil = callGrid.TabColumns;
			fil2 = new FieldInfoList();
			if (fil != null)
			{
				foreach (FieldInfo fi in fil)
				{
					FieldInfo n = new FieldInfo(fi);
					fil2.Add(n);
				}
			}
			callGrid.SetTabColumns(fil2);
			#endregion backward comp

			return true;
		}

		/// <summary>
		/// Reports "ColumnHeader" for a header of either inner grid, or of the strike column when
		/// the point is outside both grids; all other points go to the base class.
		/// </summary>
		protected override string GetMenuComponent(Point at)
		{
			Point sp = this.PointToScreen(at);
			FastGridSimple grid = WhichGrid(sp);
			if (grid != null)
			{
				Point gp = grid.PointToClient(sp);
				DataGridView.HitTestInfo hti = grid.DataGrid.HitTest(gp.X, gp.Y);
				if (hti.Type == DataGridViewHitTestType.ColumnHeader)
					return "ColumnHeader";
			} 
			else
			{
				Point gp = strikeGrid.PointToClient(sp);
				DataGridView.HitTestInfo hti = strikeGrid.HitTest(gp.X, gp.Y);
				if (hti.Type == DataGridViewHitTestType.ColumnHeader)
					return "ColumnHeader";
			}

			return base.GetMenuComponent(at);
		}

		protected override void ShowMenu(Point at)
		{
			// The grid under the menu point becomes lastActiveGrid, so column commands chosen from
			// this menu go to that grid.
			FastGridSimple grid = WhichGrid(this.PointToScreen(at));
			if (grid != null)
				lastActiveGrid = grid;
			base.ShowMenu(at);
		}

		public override void MenuClick(string component, string cmd, string parm)
		{
			// An empty command does nothing. The listed column commands go to lastActiveGrid, and
			// reach the base class only when no grid has been active yet.
			if (cmd == "")
				return;

			if (cmd == "DeleteColumn" || cmd == "RenameColumnCaption" || cmd == "CopyColumn" || cmd == "PasteColumn" || cmd == "ColumnStyleEditor" || cmd == "ColumnProperties")
			{
				if (lastActiveGrid != null)
				{
					lastActiveGrid.MenuClick(component, cmd, parm);
					return;
				}
			}
			base.MenuClick(component, cmd, parm);
		}

		public int SelectedColumnIndex
		{
			get
			{
				// Each of these column queries asks lastActiveGrid and answers -1, "" or false
				// when no grid has been active.
				if (lastActiveGrid == null)
					return -1;
				return lastActiveGrid.SelectedColumnIndex;
			}
		}

		public string SelectedColumnName
		{
			get
			{
				if (lastActiveGrid == null)
					return "";
				return lastActiveGrid.SelectedColumnName;
			}
		}

		public bool CanPasteColumn
		{
			get
			{
				if (lastActiveGrid == null)
					return false;
				return lastActiveGrid.CanPasteColumn;
			}
		}

		public bool HasSelectedColumn
		{
			get
			{
				if (lastActiveGrid == null)
					return false;
				return lastActiveGrid.HasSelectedColumn;
			}
		}
		    /// <summary>
		    /// Lays out the designer's controls: a header row on top, the contract panel at the
		    /// bottom, and a three-column table filling the rest, with two 50% columns around an
		    /// 80-pixel strike column.
		    /// </summary>
		    void InitializeComponent()
			{
            this.tableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.panel2 = new System.Windows.Forms.Panel();
            this.strikeGrid = new System.Windows.Forms.DataGridView();
            this.panel1 = new System.Windows.Forms.Panel();
            this.contractPanel = new Solvelin.Ace.UI.SyntheticContractPanel();
            this.tableLayoutPanelHeader = new System.Windows.Forms.TableLayoutPanel();
            this.callLabel = new System.Windows.Forms.Label();
            this.putLabel = new System.Windows.Forms.Label();
            this.tableLayoutPanel.SuspendLayout();
            this.panel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.strikeGrid)).BeginInit();
            this.panel1.SuspendLayout();
            this.tableLayoutPanelHeader.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel
            // 
            this.tableLayoutPanel.ColumnCount = 3;
            this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 80F));
            this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel.Controls.Add(this.panel2, 1, 0);
            this.tableLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel.Location = new System.Drawing.Point(0, 19);
            this.tableLayoutPanel.Margin = new System.Windows.Forms.Padding(0);
            this.tableLayoutPanel.Name = "tableLayoutPanel";
            this.tableLayoutPanel.RowCount = 1;
            this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel.Size = new System.Drawing.Size(736, 469);
            this.tableLayoutPanel.TabIndex = 5;
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.strikeGrid);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel2.Location = new System.Drawing.Point(260, 0);
            this.panel2.Margin = new System.Windows.Forms.Padding(0);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(80, 519);
            this.panel2.TabIndex = 2;
            // 
            // strikeGrid
            // 
            this.strikeGrid.Dock = System.Windows.Forms.DockStyle.Top;
            this.strikeGrid.Location = new System.Drawing.Point(0, 0);
            this.strikeGrid.MinimumSize = new System.Drawing.Size(15, 0);
            this.strikeGrid.Name = "strikeGrid";
            this.strikeGrid.Size = new System.Drawing.Size(this.panel2.Width, this.panel2.Height-12);
            this.strikeGrid.TabIndex = 1;
            this.strikeGrid.RowHeadersVisible = false;
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.tableLayoutPanelHeader);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(736, 19);
            this.panel1.TabIndex = 6;
            // 
            // contractPanel
            // 
            this.contractPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.contractPanel.Location = new System.Drawing.Point(0, 488);
            this.contractPanel.Name = "contractPanel";
            this.contractPanel.Size = new System.Drawing.Size(736, 50);
            this.contractPanel.TabIndex = 0;
            // 
            // tableLayoutPanelHeader
            // 
            this.tableLayoutPanelHeader.ColumnCount = 2;
            this.tableLayoutPanelHeader.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanelHeader.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanelHeader.Controls.Add(this.callLabel, 0, 0);
            this.tableLayoutPanelHeader.Controls.Add(this.putLabel, 1, 0);
            this.tableLayoutPanelHeader.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanelHeader.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanelHeader.Name = "tableLayoutPanelHeader";
            this.tableLayoutPanelHeader.RowCount = 1;
            this.tableLayoutPanelHeader.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanelHeader.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanelHeader.Size = new System.Drawing.Size(736, 19);
            this.tableLayoutPanelHeader.TabIndex = 0;
            // 
            // callLabel
            // 
            this.callLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.callLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 177);
            this.callLabel.Location = new System.Drawing.Point(0, 0);
            this.callLabel.Margin = new System.Windows.Forms.Padding(0);
            this.callLabel.Name = "callLabel";
            this.callLabel.Size = new System.Drawing.Size(300, 19);
            this.callLabel.TabIndex = 0;
            this.callLabel.Text = "CALL";
            this.callLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // putLabel
            // 
            this.putLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.putLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 177);
            this.putLabel.Location = new System.Drawing.Point(300, 0);
            this.putLabel.Margin = new System.Windows.Forms.Padding(0);
            this.putLabel.Name = "putLabel";
            this.putLabel.Size = new System.Drawing.Size(300, 19);
            this.putLabel.TabIndex = 1;
            this.putLabel.Text = "PUT";
            this.putLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // OptMaofGrid
            // 
            this.Controls.Add(this.tableLayoutPanel);
            this.Controls.Add(this.contractPanel);
            this.Controls.Add(this.panel1);
            this.Name = "OptMaofGrid";
            this.Size = new System.Drawing.Size(736, 538);
            this.tableLayoutPanel.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.strikeGrid)).EndInit();
            this.panel1.ResumeLayout(false);
            this.tableLayoutPanelHeader.ResumeLayout(false);
            this.ResumeLayout(false);

        }



		public override void OnHierarchyChanged()
		{
			// Clears the cache for every chain and records the current hierarchy time, so the GUI
			// timer does not see the same update as new and clear the cache again.
			base.OnHierarchyChanged();
			m_Expirations.Clear();
			var hierTime = CoreClient.GetInfoLastUpdate("hier");
			if (hierTime != DateTime.MinValue)
				m_HierTime = hierTime;
			Logger.WriteVerbose("OptMaofGrid.OnHierarchyChanged called - cleared expirations dictionary");
		}


	}
}
