/*
 * Keeps a virtual-mode DataGridView's rows in step with cluster updates, upgrades saved tab
 * properties on load, sends quick buy and sell orders typed into the grid, and handles
 * drag-and-drop. OnClusterUpdate moves each update onto the AceBar UI thread and resizes the rows
 * through SetRowsCount. It stores a CellData in each cell's Tag, and column 0 of an update carries
 * the row's item. When an update outruns the grid, a rebuild flag is set, and RebuildRows later
 * recreates TotalRowsCount rows and reapplies pending scroll, row-to-show and column selection.
 * TransmitOrder reads the Tags back, groups entered values by item symbol and sends orders through
 * the shared FastOrder instance.
 */
using System;
using System.Windows.Forms;
using System.Xml;
using Rectangle = System.Drawing.Rectangle;
using Point = System.Drawing.Point;
using Timer = System.Threading.Timer;
using Color = System.Drawing.Color;

using System.Drawing;
using System.Diagnostics;
using System.Collections.Generic;
using Lanralin.CoreClient;
using Lanralin.Core;
using Lanralin;
using System.Windows.Threading;
namespace Solvelin.Ace.UI
{
	public partial class FastGrid : AceRTControlBase, IFieldObjPropertiesControl, IAutoSaveControl
	{
		protected override bool SetItemChooserData(Item previousItem, Item newItem)
		{
			// Batch mode is ended on every return path.
			this.StartBatchMode();

			// Emptiness is captured before the base call, because only a change from empty to
			// non-empty may install the default tabs.
			bool wasEmpty = this.IsItemClusterEmpty();

			if (!base.SetItemChooserData(previousItem, newItem))
			{
				this.EndBatchMode();
				return false;
			}

			// Default tabs are added only when all three hold: the cluster was empty, it is now
			// filled, and the tabs are still the defaults.
			if (wasEmpty && !this.IsItemClusterEmpty() && this.ContainsOnlyDefaultTabsAndFields())
			{
				// If before we set the item the cluster was empty and now its not, we can change the tabs cluster to be
				// the default. The only check is that the user haven't changed anything. this is a way to put default
				// fields ('כללי' in ItemChooser) in the control.
				AddTabs(GetDefaultFields());
			}

			this.EndBatchMode();

			return true;
		}

		protected override bool InternalLoadFromElement()
		{
			// The element is read before base loading, and a null element still lets the tab
			// migration below run.
			var xmlElement = this.XmlElement;

			if (!base.InternalLoadFromElement())
				return false;

			if (TabsData == null)
				throw new AceException("TabsData is null. FastGrid must contain tabs");

			// migrate all tabs to support selected column index & column widths
			var selectedColumnIndexStr = nameof(SelectedColumnIndex);
			var tabColumnsStr = "TabColumns";
			var tabColumnsAsString = "TabColumnsAsString";
			var columnWidths = "ColumnWidths";
			var columnWidthsAdjust = "ColumnWidthAdjust";

			// Each tab gains any missing SelectedColumnIndex (-1), ColumnWidths ("") and
			// ColumnWidthAdjust ("") property. A list-valued TabColumns property is turned into
			// the string-valued TabColumnsAsString form.
			foreach (var tabData in TabsData)
			{
				var selectedColumnExist = false;
				var tabColumnFound = default(NamedProperty);
				var tabColumnsAsStringExists = false;
				var columnWidthsExists = false;
				var columnWidthAdjustExists = false;

				// One pass records which of the five property names are present. For TabColumns it
				// keeps the property object itself, so it can later be removed or renamed in
				// place.
				foreach (var prop in tabData.Properties)
				{
					if (prop.Name == selectedColumnIndexStr)
					{
						selectedColumnExist = true;
					}
					else if (prop.Name == tabColumnsStr)
					{
						tabColumnFound = prop;
					}
					else if (prop.Name == tabColumnsAsString)
					{
						tabColumnsAsStringExists = true;
					}
					else if (prop.Name == columnWidths)
					{
						columnWidthsExists = true;
					}
					else if (prop.Name == columnWidthsAdjust)
					{
						columnWidthAdjustExists = true;
					}
				}

				if (!selectedColumnExist)
					tabData.Properties.Add(new NamedProperty(selectedColumnIndexStr, SelectedColumnIndex.GetType(), -1));

				if (!columnWidthsExists)
					tabData.Properties.Add(new NamedProperty(columnWidths, typeof(string), ""));

				if (!columnWidthAdjustExists)
					tabData.Properties.Add(new NamedProperty(columnWidthsAdjust, typeof(string), ""));

				// When both forms exist, the string form wins and the old TabColumns entry is
				// dropped, so a tab never carries both.
				if (tabColumnsAsStringExists)
				{
					if (tabColumnFound != null)
						tabData.Properties.Remove(tabColumnFound);
				}
				else
				{
					// With only the old form present, the same NamedProperty is renamed and
					// retyped, so its position in the collection is kept.
					if (tabColumnFound != null)
					{
						tabColumnFound.Name = tabColumnsAsString;
						tabColumnFound.Type = typeof(string);

						// The value is turned into a string only when it is a FieldInfoList; any
						// other value stays as it was.
						if (tabColumnFound.Value is FieldInfoList tabColumns)
							(tabColumnFound.Value) = Lanralin.Core.Cluster.FieldInfoListTostring(tabColumns, CoreClient);
					}
				}
			}

			if (xmlElement == null)
				return true;

			// Column lists stored per tab in the older XML layout are applied after the migration,
			// so the properties they target already exist.
			LoadTabsDataFromOldLayout(xmlElement);

			// A control-level TabColumns node in the old layout replaces the cluster's columns.
			// The cluster id is refreshed to match; without the node, loading ends here.
			var columns = base.GetColumnsFromOldLayout(xmlElement.SelectSingleNode("TabColumns") as XmlElement);

			if (columns == null)
				return true;

			this.Cluster.SetColumns(columns);
			RefreshClusterId();

			return true;
		}

		private void LoadTabsDataFromOldLayout(XmlElement xmlElement)
		{
			// get per tab columns
			var tabDatas = xmlElement.SelectNodes("TabsData/Solvelin.Ace.UI.MziControlTabDataCollection/Solvelin.Ace.UI.MziControlTabData");

			if (tabDatas == null)
				return;

			// XML tabs are matched to loaded tabs by Caption. Tabs with no caption match, or with
			// no readable column list, are skipped.
			foreach (var oTabData in tabDatas)
			{
				var tabData = oTabData as XmlNode;

				if (!(tabData is XmlElement tabElement))
					continue;

				var tad = GetTabData(tabElement.GetAttribute("Caption"));

				if (tad == null)
					continue;

				var columns = base.GetColumnsFromOldLayout(tabElement.SelectSingleNode("Properties/Solvelin.Ace.NamedPropertyCollection/Solvelin.Ace.NamedProperty[@Name='TabColumns']/Value") as XmlElement);

				if (columns == null)
					continue;

				// A matching TabColumns property receives the list and its type, and a
				// TabColumnsAsString property receives the string form of the same list.
				foreach (var prop in tad.Properties)
				{
					if (prop.Name == "TabColumns")
					{
						prop.Type = columns.GetType();
						prop.Value = columns;
					}
					else if (prop.Name == "TabColumnsAsString")
						prop.Value = Lanralin.Core.Cluster.FieldInfoListTostring(columns, CoreClient);
				}
			}
		}

		/// <summary>
		/// Linear search over TabsData. It returns the first tab whose Caption equals cap, or null
		/// if none does.
		/// </summary>
		private MziControlTabData GetTabData(string cap)
		{
			foreach (var tabData in this.TabsData)
			{
				if (tabData.Caption == cap)
					return tabData;
			}

			return null;
		}

		public int StartRowIndex
		{
			get
			{
				return this.m_DataGridView.FirstDisplayedScrollingRowIndex;
			}
			// Out-of-range values, including any value when the grid has no rows, are ignored
			// silently rather than passed to the grid.
			set
			{
				using (TimedLock.Lock(this))
				{
					if (value < 0 || value >= this.m_DataGridView.Rows.Count)
						return;
					this.m_DataGridView.FirstDisplayedScrollingRowIndex = value;
				}
			}
		}

		/// <summary>
		/// Row count last reported by a cluster update; RebuildRows recreates exactly this many
		/// rows.
		/// </summary>
		public int TotalRowsCount { get; set; }

		void HandleRowHeightChanged(object sender, DataGridViewRowEventArgs e)
		{
			// m_InternalRowHeightChange marks height changes made by the control itself, so only
			// other height changes are stored into RowsHeight.
			if (!this.m_InternalRowHeightChange)
				this.RowsHeight = e.Row.Height;
		}

		/// <summary>
		/// Rows are recreated from scratch: cleared, then re-added in one call. The first visible
		/// row and the selected column are restored afterwards.
		/// </summary>
		private void RebuildRows()
		{
			if (this.m_DataGridView == null)
				return;

			if (this.m_DataGridView.Columns.Count == 0)
				return;

			var selectedColumn = this.SelectedColumn;
			// Selection-changed handling stays off while rows are cleared and re-added, and is
			// switched back on by both exit paths.
			this.m_EnableSelectionChangedEvent = false;

			lock (this)
			{
				int firstRow = this.m_DataGridView.FirstDisplayedScrollingRowIndex;
				this.m_DataGridView.Rows.Clear();

				var rowCount = this.TotalRowsCount;

				// With no rows, only the selected column is restored and the rebuild flag cleared.
				// The pending row-to-show and scroll position stay queued for a later rebuild.
				if (rowCount <= 0)
				{
					if (selectedColumn != null)
						this.SelectedColumn = selectedColumn;

					this.m_EnableSelectionChangedEvent = true;
					this.m_NeedRebuildRows = false;

					return;
				}

				int h = this.m_DataGridView.RowTemplate.Height;

				this.m_DataGridView.Rows.Add(rowCount);

				// The old scroll position is reapplied only if it still fits. For example, first
				// row 80 is dropped when only 50 rows are re-added.
				if (firstRow >= 0 && firstRow < this.m_DataGridView.RowCount)
					this.m_DataGridView.FirstDisplayedScrollingRowIndex = firstRow;

				// Int32.MinValue means no row is waiting to be shown, and -1 means the last row.
				// The request is consumed after use.
				if (this.m_RowToMakeVisible != Int32.MinValue)
				{
					var r = this.m_RowToMakeVisible;

					if (r == -1)
						r = this.m_DataGridView.Rows.Count - 1;

					this.MakeRowVisible(r);

					this.m_RowToMakeVisible = Int32.MinValue;
				}
			}

			if (selectedColumn != null)
				this.SelectedColumn = selectedColumn;

			this.m_EnableSelectionChangedEvent = true;
			this.m_NeedRebuildRows = false;

			// A saved scroll position is applied only after rows exist, because SetVertScrollPos
			// checks it against the current RowCount.
			if (m_PendingVertPos != null)
			{
				this.SetVertScrollPos(m_PendingVertPos);
				this.m_PendingVertPos = null;
			}

			OnPropertyChanged();
		}

		/// <summary>
		/// Expects "pos:rowCount". Each malformed part is logged as a warning and otherwise
		/// ignored.
		/// </summary>
		private void SetVertScrollPos(string vertPos)
		{
			if (vertPos == null)
				return;

			var parts = vertPos.Split(':');

			if (parts.Length != 2)
			{
				Logger.WriteWarning("Cant set vertical scroll position of grid {0} to '{1}'", base.Id, vertPos);
				return;
			}

			int pos = 0, rowCount = 0;

			if (!Int32.TryParse(parts[0], out pos) || !Int32.TryParse(parts[1], out rowCount))
			{
				Logger.WriteWarning("Cant set vertical scroll position of grid {0} to '{1}' - bad values", base.Id, vertPos);
				return;
			}

			// When the saved row count equals the current one, pos is used as is. Otherwise it is
			// scaled to the new count further down.
			if (rowCount == this.m_DataGridView.RowCount)
			{
				if (pos >= 0 && pos < rowCount)
					this.m_DataGridView.FirstDisplayedScrollingRowIndex = pos;
				else
					Logger.WriteWarning("Cant set vertical scroll position of grid {0} to '{1}' - bad pos {2}", base.Id, vertPos, pos);
				return;
			}

			// A saved count of zero or less would divide by zero in the scaling, so it is ignored.
			if (rowCount <= 0)
				return;

			// Keeps the same relative position with integer division. For example, "50:200" with
			// 400 current rows gives 50 * 400 / 200 = 100.
			var newPos = pos * this.m_DataGridView.RowCount / rowCount;

			if (newPos >= 0 && newPos < this.m_DataGridView.RowCount)
				this.m_DataGridView.FirstDisplayedScrollingRowIndex = newPos;
			else
				Logger.WriteWarning("Cant set vertical scroll position of grid {0} to '{1}' - bad new pos {2} of {3}", base.Id, vertPos, newPos, this.m_DataGridView.RowCount);
		}

		/// <summary>
		/// Static accessor to the shared FastOrder.Instance. Every grid sets its Context on the
		/// same object before sending orders.
		/// </summary>
		static FastOrder FastOrder
		{
			get
			{
				return FastOrder.Instance;
			}
		}

		[AceCommand("שדר הוראה", "Solvelin.Ace.UI.Portfolio.Resources.transmit.png;AceControls", "כללי")]
		protected void TransmitOrder()
		{
			// Moves selection to the first cell before any cell values are read.
			if (DataGrid.RowCount > 0)
				DataGrid.Rows[0].Cells[0].Selected = true;

			Dictionary<string, Dictionary<string, double>> fastOrders = new Dictionary<string, Dictionary<string, double>>();

			// Walks every cell, skipping header and footer rows and cells without item or column.
			// For each item symbol it collects the six order and balance columns, and text that
			// does not parse becomes 0.
			for (int i = 0; i < DataGrid.RowCount; i++)
			{
				DataGridViewRow row = DataGrid.Rows[i];

				for (int j = 0; j < row.Cells.Count; j++)
				{
					CellData cd = row.Cells[j].Tag as CellData;
					if (cd == null || cd.Item == null || cd.Column == null || cd.Item is ItemHeader || cd.Item is ItemFooter)
						continue;

					Dictionary<string, double> columnChange;
					if (!fastOrders.TryGetValue(cd.Item.Symbol, out columnChange))
					{
						columnChange = new Dictionary<string, double>();
						fastOrders.Add(cd.Item.Symbol, columnChange);
					}

					double val;
					var colname = cd.Column.SymbolWithNamSpace;
					if (colname == buyAmountField || colname == buyLimitField ||
						colname == sellAmountField || colname == sellLimitField ||
						colname == balanceFreeField || colname == balanceField)
					{
						if (!double.TryParse(cd.Value, out val))
							val = 0;

						columnChange[cd.Column.SymbolWithNamSpace] = val;
					}
				}
			}

			var article = MziArticle.GetArticle(this);
			FastOrder.Context = this.Context;

			int ok = 0;
			int total = 0;

			// ok and total count across all symbols. An exception stops only the current symbol,
			// which keeps whatever it added to the counts before failing.
			foreach (var s in fastOrders.Keys)
			{
				Dictionary<string, double> changed = fastOrders[s];

				try
				{
					double buyAmount;
					if (!changed.TryGetValue(buyAmountField, out buyAmount))
						buyAmount = 0;

					double buyLimit;
					if (!changed.TryGetValue(buyLimitField, out buyLimit))
						buyLimit = 0;

					double sellAmount;
					if (!changed.TryGetValue(sellAmountField, out sellAmount))
						sellAmount = 0;

					double sellLimit;
					if (!changed.TryGetValue(sellLimitField, out sellLimit))
						sellLimit = 0;

					double currentBalance;
					// The free balance is used when present, and the plain balance only when it is
					// missing.
					if (!changed.TryGetValue(balanceFreeField, out currentBalance) &&
						!changed.TryGetValue(balanceField, out currentBalance))
						currentBalance = 0;

					// A buy is sent only when both amount and limit are non-zero. It becomes
					// "coverbuy" when it would not lift the balance above zero, for example
					// balance -100 and buy 50 gives -50.
					if (buyAmount != 0 && buyLimit != 0)
					{
						var op = "buy";
						if (buyAmount + currentBalance <= 0)
							op = "coverbuy";

						// Convert.ToInt32 rounds a fractional amount to the nearest integer, with
						// ties going to even.
						if (TransmitSingleOrder(new ClientItem(s), op, Convert.ToInt32(buyAmount), Convert.ToDecimal(buyLimit)))
							ok++;

						total++;
					}

					// A sell becomes "sellshort" when it would leave the balance negative, for
					// example balance 30 and sell 50 gives -20.
					if (sellAmount != 0 && sellLimit != 0)
					{
						var op = "sell";

						if (currentBalance - sellAmount < 0)
							op = "sellshort";

						if (TransmitSingleOrder(new ClientItem(s), op, Convert.ToInt32(sellAmount), Convert.ToDecimal(sellLimit)))
							ok++;

						total++;
					}

					if (ok > 0)
						article.UseOkBusyIndicator = true;
				}
				catch (Exception ex)
				{
					AceLogger.WriteException(ex, "error transmitting fast order from grid");
				}
			}

			// Clearing the busy indicator is queued on the AceBar's thread with BeginInvoke. It is
			// skipped when there is no AceBar.
			Action a = new Action(() =>
			{
				ClearBusyIndicator(article);
			});

			var xbar = MziGui.Application.AceBar;

			if (xbar != null)
				xbar.BeginInvoke(a);

			DisplayFastOrderSendMessage(ok, total);
		}

		private void ClearBusyIndicator(MziArticle article)
		{
			article.UseOkBusyIndicator = false;
			article.BusyIndicator = false;
		}

		/// <summary>
		/// Nothing is shown when no order was attempted. Otherwise the message covers all failed,
		/// all sent, or a partial count followed by the total, with singular wording for one order.
		/// </summary>
		private void DisplayFastOrderSendMessage(int ok, int total)
		{
			if (total == 0)
				return;

			string s;

			if (ok == 0)
			{
				if (total == 1)
					s = "הפקודה נכשלה";
				else
					s = String.Format("{0} פקודות נכשלו", total);
			}
			else if (ok == total)
			{
				if (ok == 1)
					s = "הפקודה נשלחה בהצלחה";
				else
					s = String.Format("{0} פקודות נשלחו בהצלחה", ok);
			}
			else
			{
				if (ok == 1)
					s = "פקודה אחת נשלחה בהצלחה";
				else
					s = String.Format("{0} פקודות נשלחו בהצלחה", ok);

				s += String.Format(" מתוך {0} פקודות", total);
			}

			AceMessageBox.Show("שליחת פקודות מהירות", s);
		}

		/// <summary>
		/// When FastOrder rejects the order, false is returned and the entry fields are left as
		/// typed. On success, the amount and limit fields of that side are written as null for the
		/// item in this grid's context.
		/// </summary>
		private bool TransmitSingleOrder(Item item, string op, int quantity, decimal limit)
		{
			if (!FastOrder.ApplyOrder(item, quantity, limit, op, false))
				return false;

			if (op == "buy" || op == "coverbuy")
			{
				base.CoreClient.UpdateData(item.Symbol, buyAmountField, this.Context.Symbol, null);
				base.CoreClient.UpdateData(item.Symbol, buyLimitField, this.Context.Symbol, null);
			}
			else if (op == "sell" || op == "sellshort")
			{
				base.CoreClient.UpdateData(item.Symbol, sellAmountField, this.Context.Symbol, null);
				base.CoreClient.UpdateData(item.Symbol, sellLimitField, this.Context.Symbol, null);
			}

			return true;
		}

		/// <summary>
		/// Finds the transmit command by the same caption given in TransmitOrder's attribute. It is
		/// shown only with a context and a trading mode other than NoTrading, and enabled per
		/// CanTransmitOrder.
		/// </summary>
		protected void SetToolStripItems()
		{
			var c1 = MziControlHelper.GetCommandByCaption(this, "שדר הוראה");

			if (c1 == null)
				return;

			var tsi1 = MziControlHelper.GetToolStripItem(this, c1);

			if (tsi1 == null)
				return;

			tsi1.Visible = Context != null && AceBase.ApplicationOptions.TradingMode != TradingModeOptions.NoTrading;
			tsi1.Enabled = CanTransmitOrder;
		}

		public override object Clone()
		{
			// The base clone is cast and then given this grid's display settings. The row-height
			// backing fields are copied directly rather than through their properties.
			FastGrid control = base.Clone() as FastGrid;

			control.AllowSort = AllowSort;
			control.FrozenColumnsCount = FrozenColumnsCount;
			control.GrandTotal = GrandTotal;
			control.Grouping = Grouping;
			control.MinimumColumnWidth = MinimumColumnWidth;
			control.Orientation = this.Orientation;
			control.m_RowsHeight = this.m_RowsHeight;
			control.m_ActualRowsHeight = this.m_ActualRowsHeight;
			control.SelectedColumnIndex = this.SelectedColumnIndex;
			control.ShowRowNumbers = this.ShowRowNumbers;
			control.ShowTotals = ShowTotals;
			control.ContextClusterType = this.ContextClusterType;

			return control;
		}

		protected override void OnClusterChanged()
		{
			base.OnClusterChanged();
			// Runs after the base handler so the context cluster type is applied to the cluster
			// the base has just set.
			FixClusterFromContextType(m_ContextClusterType);
		}

		override public void OnClusterUpdate(ClusterUpdates updates)
		{
			base.OnClusterUpdate(updates);

			if (m_DataGridView == null || m_DataGridView.IsDisposed)
				return;

			// A negative row count or missing cell list carries nothing for the grid, though the
			// base handler has already seen it.
			if (updates.RowsCount < 0 || updates.Cells == null)
				return;

			XMziBar bar = MziGui.Application.AceBar;

			// Updates from other threads are re-posted to the AceBar thread, where this method
			// runs again from the start.
			if (bar.InvokeRequired)
			{
				Action a = new Action(() =>
				{
					this.OnClusterUpdate(updates);
				});

				bar.BeginInvoke(a);
				return;
			}

			using (TimedLock.Lock(this))
			{
				// Row and column indexes in updates are 1-based; grid index = update index - 1.
				// Row 0 has no grid row and is skipped.
				TotalRowsCount = updates.RowsCount;

				this.SetRowsCount(updates.RowsCount);

				if (updates.RowsCount == 0)
					return;

				foreach (ClusterCellUpdate cell in updates.Cells)
				{
					if (cell.RowIndex == 0)
						continue;

					var row = cell.RowIndex;

					// A row past the grid, for example row 11 when RowCount is 10, sets the
					// rebuild flag and drops the rest of this update.
					if (row > m_DataGridView.RowCount)
					{
						m_NeedRebuildRows = true;
						return;
					}

					var col = cell.ColumnIndex;

					// Column 0 carries the row's item rather than a value, so it goes to
					// SetRowData.
					if (col == 0)
					{
						SetRowData(row - 1, cell);
					}
					else
					{
						if (col <= 0)
							throw new AceException("bad column index: {0}", cell.ColumnIndex);

						// Likewise, a column past the grid sets the column rebuild flag and stops
						// processing.
						if (col > m_DataGridView.Columns.Count)
						{
							m_NeedRebuildColumns = true;
							return;
						}

						var grdCell = m_DataGridView.Rows[row - 1].Cells[col - 1];
						CellData prevCellData = grdCell.Tag as CellData;

						CellData cellData = new CellData();
						cellData.Value = cell.Value;
						cellData.Item = cell.Item;
						cellData.Column = cell.Field as Lanralin.Core.FieldInfo;
						// A field that is not a FieldInfo is wrapped in a new FieldInfo built from
						// its symbol and namespace, and SetMissingProps fills the rest.
						if (cell.Field != null && cellData.Column == null)
						{
							cellData.Column = new FieldInfo(cell.Field.Symbol, cell.Field.NameSpace, cell.Field.Symbol, null, null, null, null);
							cellData.Column.SetMissingProps();
						}
						cellData.Stance = cell.Stance;

						// LastUpdate is stamped now only for a real change between two non-error
						// values. It is kept from the previous CellData when the item is the same,
						// and otherwise reset to MinValue.
						if (cell.PrevValue != null && cell.Value != cell.PrevValue &&
							!CoreResult.IsCoreError(cell.PrevValue) && !CoreResult.IsCoreError(cell.Value))
						{
							cellData.LastUpdate = DateTime.UtcNow;
						}
						else if (prevCellData != null && prevCellData.Item != null && prevCellData.Item.Equals(cellData.Item))
						{
							cellData.LastUpdate = prevCellData.LastUpdate;
						}
						else
						{
							cellData.LastUpdate = DateTime.MinValue;
						}

						String text;
						String url;

						// Link columns whose value parses as a link are stored as LinkCellData
						// with separate text and URL. Other values keep plain CellData.
						if (cellData.Column != null && IsLink(cellData.Column))
							if (LinkCellData.TryParseLink(cell.Value, out text, out url))
								cellData = new LinkCellData(cellData) { Text = text, Url = url };

						grdCell.Tag = cellData;

						if (cell.ColumnIndex != 0)
							m_DataGridView.InvalidateCell(cell.ColumnIndex - 1, cell.RowIndex - 1);
					}
				}
			}
		}

		private bool IsLink(FieldInfo field)
		{
			// && binds before ||, so a link is either a field whose formatter reports IsLink or
			// the messages field.
			return field.Formatter != null && field.Formatter.IsLink ||
				field.Symbol == m_MesgsField;
		}

		private void SetRowData(int row, ClusterCellUpdate cell)
		{
			DataGridViewRow gridRow = m_DataGridView.Rows[row];
			bool changed = false;

			// Every cell whose Tag lacks this item, or holds another item, gets a copied or new
			// CellData with the item set. The row is repainted only if some cell changed.
			for (int i = 0; i < m_DataGridView.Columns.Count; i++)
			{
				DataGridViewCell gridCell = gridRow.Cells[i];
				CellData cellData = gridCell.Tag as CellData;

				if (cellData == null || cellData.Item == null || !cellData.Item.Equals(cell.Item))
				{
					changed = true;
					if (cellData != null)
						cellData = new CellData(cellData);
					else
						cellData = new CellData();
					cellData.Item = cell.Item;
					gridCell.Tag = cellData;
				}
			}

			if (changed)
				m_DataGridView.InvalidateRow(row);

			// m_RowToSelect is -1 when nothing waits. The wanted item is selected once its row
			// receives its item.
			if (m_RowToSelect != -1 && m_RowToSelect == row)
			{
				m_RowToSelect = -1;
				SelectFoundItem(row, m_ItemToSelect);
			}
		}

		private void SetRowsCount(int newCount)
		{
			Trace.Assert(newCount >= 0, "FastGrid SetRowsCount() bad rows count " + newCount);
			int currCount = m_DataGridView.RowCount;

			if (newCount == currCount)
				return;

			// Off the grid's thread the rows are not touched. Both rebuild flags are set instead
			// and the cluster id is refreshed.
			if (m_DataGridView.InvokeRequired)
			{
				this.RefreshClusterId();
				this.m_NeedRebuildColumns = this.m_NeedRebuildRows = true;
				return;
			}

			if (newCount > currCount)
			{
				m_DataGridView.Rows.Add(newCount - currCount);

				// A pending selection is tried as soon as rows are added, and cleared before the
				// call.
				if (m_RowToSelect != -1)
				{
					int r = m_RowToSelect;
					m_RowToSelect = -1;
					SelectFoundItem(r, m_ItemToSelect);
				}
			}
			else
			{
				// Surplus rows are removed from the end, one at a time, until newCount is reached.
				while (m_DataGridView.RowCount > newCount)
				{
					m_DataGridView.Rows.RemoveAt(m_DataGridView.RowCount - 1);
				}
			}

			if (m_PendingVertPos != null)
			{
				this.SetVertScrollPos(m_PendingVertPos);
				this.m_PendingVertPos = null;
			}
		}

		/// <summary>
		/// Returns null for an out-of-range row or a grid with no columns. When cell 0 has no Tag,
		/// its CellData is fetched with GetCelldata and stored there for later calls.
		/// </summary>
		public Item GetItemByRow(int row)
		{
			if (row < 0 || row >= m_DataGridView.RowCount)
				return null;

			if (m_DataGridView.Columns.Count == 0)
				return null;

			CellData cellData = m_DataGridView.Rows[row].Cells[0].Tag as CellData;
			if (cellData == null)
			{
				cellData = GetCelldata(row, 0);
				m_DataGridView.Rows[row].Cells[0].Tag = cellData;
			}

			if (cellData == null)
				return null;

			return cellData.Item;
		}

		/// <summary>
		/// Finds the first row whose column-0 Tag has an item with the same Symbol, or -1. Rows
		/// without a Tag are skipped, not fetched.
		/// </summary>
		private int GetRowByItem(Item item)
		{
			if (item == null)
				return -1;

			for (int i = 0; i < m_DataGridView.RowCount; i++)
			{
				CellData cd = m_DataGridView.Rows[i].Cells[0].Tag as CellData;
				if (cd != null && cd.Item != null && cd.Item.Symbol == item.Symbol)
					return i;
			}

			return -1;
		}

		List<int> GetVisibleRowsByItem(Item item)
		{
			var ret = new List<int>();

			if (item == null)
				return ret;

			int visiblfeFirstRow = m_DataGridView.FirstDisplayedScrollingRowIndex;
			// DisplayedRowCount(true) counts partly shown rows too. When no row is displayed the
			// sum is negative, and an end is estimated from heights, for example (415 - 23) / 20 =
			// 19.
			int visibleLastRow = m_DataGridView.FirstDisplayedScrollingRowIndex + m_DataGridView.DisplayedRowCount(true);

			if (visibleLastRow < 0)
				visibleLastRow = (m_DataGridView.Height - m_DataGridView.ColumnHeadersHeight) / m_ActualRowsHeight;

			for (int i = Math.Max(0, visiblfeFirstRow); i < visibleLastRow && i < m_DataGridView.RowCount; i++)
			{
				CellData cd = m_DataGridView.Rows[i].Cells[0].Tag as CellData;
				if (cd != null && cd.Item != null && cd.Item.Symbol == item.Symbol)
					ret.Add(i);
			}

			return ret;
		}

		private void InitializeComponent() {
						this.m_DataGridView = new AceDataGridView();
						((System.ComponentModel.ISupportInitialize)(this.m_DataGridView)).BeginInit();
						this.SuspendLayout();
						// 
						// m_DataGridView
						// 
						this.m_DataGridView.AllowUserToAddRows = false;
						this.m_DataGridView.AllowUserToDeleteRows = false;
						this.m_DataGridView.AllowUserToOrderColumns = true;
						this.m_DataGridView.Dock = System.Windows.Forms.DockStyle.Fill;
						this.m_DataGridView.Location = new System.Drawing.Point(0, 0);
						this.m_DataGridView.MultiSelect = false;
						this.m_DataGridView.Name = "m_DataGridView";
						this.m_DataGridView.ReadOnly = false;
						this.m_DataGridView.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
						this.m_DataGridView.ShowCellToolTips = false;
						this.m_DataGridView.ShowEditingIcon = false;
						this.m_DataGridView.Size = new System.Drawing.Size(622, 415);
						this.m_DataGridView.TabIndex = 0;
						this.m_DataGridView.VirtualMode = true;
						// 
						// FastGrid
						// 
						this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
						this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
						this.Controls.Add(this.m_DataGridView);
						this.Name = "FastGrid";
						this.Size = new System.Drawing.Size(622, 415);
						((System.ComponentModel.ISupportInitialize)(this.m_DataGridView)).EndInit();
						this.ResumeLayout(false);
		}
#region Drag&Drop

		protected override void HandleDragOver(object sender, DragEventArgs e)
		{
			// A locked grid refuses every drop.
			if (this.Locked)
			{
				e.Effect = DragDropEffects.None;
				return;
			}

			base.HandleDragOver(sender, e);

			IDataObject objects = e.Data;

			// The row checks below apply only when this same grid instance started the drag and
			// recorded a HitTestInfo for the source row.
			if (!objects.GetDataPresent(this.GetType()))
				return;

			if (objects.GetData(this.GetType()) as AceRTControlBase != this)
				return;

			if (!objects.GetDataPresent(typeof(DataGridView.HitTestInfo)))
				return;

			DataGridView.HitTestInfo hit = objects.GetData(typeof(DataGridView.HitTestInfo)) as DataGridView.HitTestInfo;

			if (hit == null)
				return;

			int rowIndex = hit.RowIndex;

			// Get the item that is being dragged.
			Item draggedItem = objects.GetData(typeof(Item)) as Item;
			ItemInfo draggedItemInfo = objects.GetData(typeof(ItemInfo)) as ItemInfo;

			// The richer ItemInfo and FieldInfo formats are preferred when present.
			if (draggedItemInfo != null)
				draggedItem = draggedItemInfo;

			// Get the field that is being dragged.
			Field draggedField = objects.GetData(typeof(Field)) as Field;
			FieldInfo draggedFieldInfo = objects.GetData(typeof(FieldInfo)) as FieldInfo;

			if (draggedFieldInfo != null)
				draggedField = draggedFieldInfo;

			Point p = m_DataGridView.PointToClient(new Point(e.X, e.Y));
			DataGridView.HitTestInfo ht = m_DataGridView.HitTest(p.X, p.Y);

			FieldInfo destinationField = null;
			int columnIndex = ht.ColumnIndex;

			// The grid column index is used directly as the index into TabColumns.
			if (columnIndex >= 0)
				destinationField = TabColumns[columnIndex];

			int dropRowIndex = ht.RowIndex;
			Item destinationItem = GetItemByRow(dropRowIndex);

			if (destinationItem == null)
				return;

			if (destinationItem is ItemHeader)
				return;

			if (draggedItem is ItemHeader)
				return;

			// An editable destination column accepts the drop at once, before any reorder rule is
			// checked.
			if (IsEditableField(destinationField))
			{
				e.Effect = DefaultDragDropEffect;
				return;
			}

			// Reordering needs a dragged item and a different target row. Both the dragged field
			// and the target column must be "name", and the grid may hold at most 300 rows.
			if (rowIndex < 0 || draggedItem == null ||
				dropRowIndex < 0 || destinationItem == null ||
				rowIndex == dropRowIndex)
			{
				return;
			}

			if (draggedField == null ||
				draggedField.Symbol != "name" ||
				destinationField == null ||
				destinationField.Symbol != "name")
			{
				return;
			}

			if (m_DataGridView.RowCount > 300)
				return;

			// No header may lie strictly between source and target. For example, dragging row 3 to
			// row 6 checks rows 4 and 5.
			for (int i = Math.Min(rowIndex, dropRowIndex) + 1; i < Math.Max(rowIndex, dropRowIndex); i++)
			{
				Item item = GetItemByRow(i);
				if (item != null && item is ItemHeader)
					return;
			}

			// Dropping onto the row just below the source, such as 3 onto 4, is refused.
			if (
				rowIndex == (dropRowIndex - 1)
				)
			{
				return;
			}

			e.Effect = DefaultDragDropEffect;
		}

		protected override void HandleDragDrop(object sender, DragEventArgs e)
		{
			// Checks run in order: field chains add tabs, then field values dropped on an editable
			// column, then drags of this control type, then the base handler.
			IDataObject objects = e.Data;

			FieldChainList draggedFieldChains = objects.GetData(typeof(FieldChainList)) as FieldChainList;

			if (draggedFieldChains != null && draggedFieldChains.Count > 0)
			{
				AddTabs(draggedFieldChains);
				return;
			}

			Point p = m_DataGridView.PointToClient(new Point(e.X, e.Y));
			DataGridView.HitTestInfo ht = m_DataGridView.HitTest(p.X, p.Y);

			if (ht != null && ht.ColumnIndex >= 0)
			{
				FieldInfo destinationField = TabColumns[ht.ColumnIndex];
				if (this.IsEditableField(destinationField) && objects.GetDataPresent(typeof(Item)) && objects.GetDataPresent(typeof(Field)))
				{
					Field draggedField = objects.GetData(typeof(Field)) as Field;
					Item draggedItem = objects.GetData(typeof(Item)) as Item;
					// The value is read from CoreClient for the dragged item and field, then
					// written into the target row's item under this grid's context.
					Object newValue = base.CoreClient.GetData(draggedItem, draggedField, null);

					Item item = GetItemByRow(ht.RowIndex);

					if (item == null)
						return;

					this.UpdateEditableField(item, destinationField, this.Context, newValue);

					return;
				}
			}

			#region dragging control

			if (objects.GetDataPresent(this.GetType()))
			{
				// A drag from another grid of this type goes to the base handler; a drag from this
				// grid reorders its items.
				if (objects.GetData(this.GetType()) as AceRTControlBase != this)
				{
					base.HandleDragDrop(sender, e);
					return;
				}

				ReorderItems(e);
				return;
			}

			#endregion

			// The grid is hidden while the base handler runs, and its visibility is restored even
			// when the handler throws and the error is logged.
			bool tempVisible = m_DataGridView.Visible;
			m_DataGridView.Visible = false;

			try
			{
				base.HandleDragDrop(sender, e);
			}
			catch (Exception ex)
			{
				AceLogger.WriteError("Exception in FastGrid HandleDragDrop", ex.Message);
			}

			m_DataGridView.Visible = tempVisible;
		}


		protected override void DropItems(IDataObject data, bool replace, BridgeAction bridgeAction)
		{
			base.DropItems(data, replace, bridgeAction);
			// The control is marked dirty after every item drop so the new contents are saved.
			this.Dirty = true;
		}

		#endregion


	}
}
