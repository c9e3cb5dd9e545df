/*
 * Hosts an item picker made of three parts: a tree of items loaded from the core client, a search
 * box whose matches appear in a popup grid under it, and a cluster control docked at the bottom.
 * Typing in the box starts a background search; results come back on the UI thread through
 * BeginInvoke, are bound to the grid and are subscribed for live rates. Choosing an item hands it
 * to the originating control. Depending on CurrentMode, the item can also open a details window,
 * open a grid of its chain, or be located in an already open grid. The tree is built by Init only
 * while the core is online. ProcessResult watches change markers in core results and either
 * rebuilds the tree at once or sets m_NeedInit so the next activation rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Linq;
using System.Collections;
using System.Drawing;
using System.Globalization;

using Lanralin;
using Lanralin.Core;
using Lanralin.CoreClient;
using Solvelin.Ace.Util;
using Solvelin.Ace;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// Chooser plumbing comes from ChooserBase: m_OriginatingControl and m_OriginatingControlData
	/// name the control that a chosen item is handed to, and menus are shown and dispatched through
	/// the base class.
	/// </summary>
	[TypeConverter(typeof(MziControlTypeConverter))]
	[MziControlAttribute("נייר", "בחירת נייר", "ItemChooser.png", MziControlUsage.Chooser)]
	[ObjectBrowserUsageAttribute(ObjectBrowserUsage.ChildOnly)]
	[DrawnPanelOrder(-10)]
	[AceBridge(AceBridgeType.None)]
	public class ItemChooser : ChooserBase
	{
		/// <summary>
		/// Created on the first SetSearchResults call and reused after that. It supplies the values
		/// for the two rate columns, and CellFormatting leaves those cells blank while it is still
		/// null. ShowHideSearchResults enables its cluster only while the popup is visible.
		/// </summary>
		RatesCluster m_RatesCluster = null;
		DragSourceHelper m_TreeDragSourceHelper;
		DragSourceHelper m_SearchResultsGridDragSourceHelper;
		LanguageManager m_LanguageManager;
		/// <summary>
		/// MouseDown sets this to true on the second press of a double-click. BeforeExpand and
		/// BeforeCollapse read it and always reset it in their finally blocks, so only the expand
		/// or collapse caused by that double-click is offered to the originating control.
		/// </summary>
		bool m_DuringDblClick = false;
		/// <summary>
		/// The node selected before the current one. AfterSelect re-applies style colours to it; it
		/// starts as null, which SetNodeColors ignores.
		/// </summary>
		TreeNode LastSelectedNode;
		/// <summary>
		/// A backslash-separated path of symbols that Init walks down after building the root node.
		/// It is static, so every instance opens at the same folder.
		/// </summary>
		static private string m_OpenTreeAtPath = @"TaseTade\";

		/// <summary>
		/// The ItemInfo resolved from the originating control's data. Its IsChain value decides
		/// which tree nodes SetNodeColors dims. It is null when there is no originating data.
		/// </summary>
		protected ItemInfo m_OriginatingControlItem = null;
		bool m_DoNotHandleTextChanged = false;

		/// <summary>
		/// Both flags are volatile because Init can be reached through BeginInvoke from other
		/// threads. m_NeedInit marks the tree as stale so it is rebuilt on the next activation;
		/// m_OnInit stops a second Init from starting while one is running.
		/// </summary>
		volatile bool m_NeedInit = true;
		volatile bool m_OnInit = false;
		/// <summary>
		/// A cached delegate to Init that InitDelegate passes to BeginInvoke on the application
		/// bar.
		/// </summary>
		Solvelin.Ace.VoidDelegateVoid m_InitDelegate;

		/// <summary>
		/// These markers start at construction time, so only change times later than construction
		/// cause a tree rebuild. The dynamic count starts at zero and triggers a rebuild whenever a
		/// result reports a different count.
		/// </summary>
		DateTime m_LastBranchesChanged = DateTime.Now;
		DateTime m_LastYahooChanged = DateTime.Now;
		int m_LastYahooDynamics = 0;

		/// <summary>
		/// The number of rows the popup is sized to show. The property setter accepts only values
		/// from 3 to 50.
		/// </summary>
		int m_MaxSearchSuggestionsRows = 10; // default
		bool m_SearchFromStart = false;
		bool m_SearchChains = true;
		bool m_SearchSymbols = true;
		Language m_InputLanguage = Language.Hebrew;

		/// <summary>
		/// Enabled only while the search box holds text; HandleSearchBoxTextChanged updates it on
		/// every edit.
		/// </summary>
		AceSimpleCommand m_ClearCommand = null;
		/// <summary>
		/// The form whose InputLanguageChanged event is hooked. A non-null value stops
		/// SetInputLanguageEvent from subscribing a second time.
		/// </summary>
		Form m_LanguageHookForm = null;
		/// <summary>
		/// The item that ExpandItem acts on. It is set by double-click or Return in DetailsMode, by
		/// the ExpandItem menu command, and by right-clicking a non-chain tree node.
		/// </summary>
		Item m_MajorItem = null;
		/// <summary>
		/// Grids are found by reflection through a public method with this name. It is invoked with
		/// a zero-based row index and the item.
		/// </summary>
		const string SelectFoundItemMethodName = "SelectFoundItem";

		/// <summary>
		/// The item under the mouse when a context menu was requested, filled in by
		/// InitBeforeMenuClickValues. It picks the menu name and is the target of the menu
		/// commands.
		/// </summary>
		ItemInfo m_MenuSelectedItem = null;

		private System.ComponentModel.IContainer components;
		private TreeViewMultiSelect m_ItemsTreeView;
		private System.Windows.Forms.Panel panel1;
		private MyRichTextBox m_SearchBox;
		private MyRichTextBox m_HiddenSearchBox;
		private DataGridViewWithKeys m_SearchResultsGrid;
		private System.Windows.Forms.DataGridViewImageColumn m_ItemType;
		private System.Windows.Forms.DataGridViewTextBoxColumn m_ItemRate;
		private System.Windows.Forms.DataGridViewTextBoxColumn m_ItemRateChange;
		private System.Windows.Forms.DataGridViewTextBoxColumn m_ItemName;
		private System.Windows.Forms.DataGridViewTextBoxColumn m_ItemSymbol;
		private ClusterControl m_ClusterControl;
		private System.Windows.Forms.Splitter m_Splitter;
		/// <summary>
		/// The data source of the popup grid. A grid row index is used directly as an index into
		/// this list, so the list and the grid rows must stay in step. SetSearchResults replaces
		/// the whole list rather than changing it.
		/// </summary>
		private ItemInfoList m_SearchResults = new ItemInfoList();

		/// <summary>
		/// Type names offered as single-item entries on the context menu. GetSingleItemControlsType
		/// skips any name for which no control description is registered.
		/// </summary>
		private static string[] singleItemControlTypes = new string[] { "Solvelin.Ace.UI.Chart", "Solvelin.Ace.UI.TradesControl", "Solvelin.Ace.UI.WebBrowserControl" };
		private static string[] multiItemControlTypes = new string[] { "Solvelin.Ace.UI.FastGrid" };

		/// <summary>
		/// InitializeComponent must run first because it creates every child control that the
		/// handlers below are attached to. The constructor then wires the remaining events, sets
		/// Hebrew input on the search box and builds the tree's image list.
		/// </summary>
		public ItemChooser()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			m_ItemsTreeView.BeforeExpand += new TreeViewCancelEventHandler(ItemTree_BeforeExpand);
			m_ItemsTreeView.BeforeCollapse += new TreeViewCancelEventHandler(ItemsTree_BeforeCollapse);
			m_ItemsTreeView.MouseDown += new MouseEventHandler(ItemsTreeView_MouseDown);
			m_ItemsTreeView.AfterSelect += new TreeViewEventHandler(ItemsTreeView_AfterSelect);
			m_InitDelegate = new VoidDelegateVoid(Init);


			// The search box stays disabled until Init has built the tree; Init enables it only
			// after a successful build.
			m_SearchBox.Enabled = false;
			m_SearchBox.TextChanged += new EventHandler(HandleSearchBoxTextChanged);
			m_SearchBox.GotFocus += new EventHandler(m_SearchBox_GotFocus);
			m_SearchBox.LostFocus += new EventHandler(m_SearchBox_LostFocus);

			// AutoGenerateColumns is false because the five columns come from InitializeComponent.
			// Without it, binding an ItemInfoList as DataSource would add a column for each public
			// property.
			m_SearchResultsGrid.Visible = false;
			m_SearchResultsGrid.AutoGenerateColumns = false;
			m_SearchResultsGrid.MultiSelect = false;
			m_SearchResultsGrid.CellDoubleClick += new DataGridViewCellEventHandler(m_SearchResultsGrid_CellDoubleClick);
			m_SearchResultsGrid.CellMouseDown += new DataGridViewCellMouseEventHandler(m_SearchResultsGrid_CellMouseDown);
			m_SearchResultsGrid.CellMouseUp += new DataGridViewCellMouseEventHandler(m_SearchResultsGrid_CellMouseUp);
			m_SearchResultsGrid.KeyUp += new KeyEventHandler(m_SearchResultsGrid_KeyUp);

			// Losing focus hides the popup unless the focus went to the search box.
			// m_SearchBox_LostFocus does the mirror check, so moving focus between the box and the
			// grid keeps the popup open.
			m_SearchResultsGrid.LostFocus += new EventHandler(M_SearchResultsGrid_LostFocus);
			m_SearchResultsGrid.CellPainting += SearchResultsGrid_CellPainting;

			m_SearchResultsGridDragSourceHelper = new DragSourceHelper(m_SearchResultsGrid);
			m_SearchResultsGridDragSourceHelper.BeforeStartDrag += new DragSourceHelperEventHandler(m_SearchResultsGridDragSourceHelper_BeforeStartDrag);
			m_ItemsTreeView.KeyDown += new KeyEventHandler(m_ItemsTreeView_KeyDown);

			m_SearchResultsGrid.CellBorderStyle = DataGridViewCellBorderStyle.SingleVertical;
			m_SearchResultsGrid.BorderStyle = BorderStyle.FixedSingle;
		
			// Subscribed on an application-level source and removed in Dispose, so a disposed
			// chooser no longer receives application events.
			MziGui.Application.AceApplicationEvent += new AceApplicationEventHandler(HandleAceApplicationEvent);

			m_TreeDragSourceHelper = new DragSourceHelper(m_ItemsTreeView);
			m_TreeDragSourceHelper.BeforeStartDrag += new DragSourceHelperEventHandler(m_TreeDragSourceHelper_BeforeStartDrag);
			m_ItemsTreeView.DragOver += new DragEventHandler(HandleItemsTreeViewDragOver);
			m_ItemsTreeView.DragDrop += new DragEventHandler(HandleItemsTreeViewDragDrop);
			m_ItemsTreeView.MouseUp += m_ItemsTreeView_MouseUp;

			m_LanguageManager = new LanguageManager();

			m_LanguageManager.SetLanguage(m_SearchBox, new LanguageSelection("he-IL"));

			m_ClearCommand = new AceSimpleCommand(Locale.GetString("נקה טקסט חיפוש"), "Solvelin.Ace.UI.Resources.delete.png;Mzi", this, "Clear", null);
			// Disabled at start because the search box is empty; HandleSearchBoxTextChanged turns
			// it on once the box has text.
			m_ClearCommand.Enabled = false;

			// The images are keyed Chain, Stock, Bond, Option, Other and Currency. Each is rotated
			// according to the tree's RightToLeftLayout, which InitializeComponent sets to true.
			ImageList iml = new ImageList();

			iml.Images.Add("Chain", ImageLoader.LoadAndRotate("Solvelin.Ace.UI.Choosers.folder.png;AceBase", m_ItemsTreeView.RightToLeftLayout));
			iml.Images.Add("Stock", ImageLoader.LoadAndRotate("Solvelin.Ace.UI.Choosers.stock.png;AceBase", m_ItemsTreeView.RightToLeftLayout));
			iml.Images.Add("Bond", ImageLoader.LoadAndRotate("Solvelin.Ace.UI.Choosers.bond.png;AceBase", m_ItemsTreeView.RightToLeftLayout));
			iml.Images.Add("Option", ImageLoader.LoadAndRotate("Solvelin.Ace.UI.Choosers.option.png;AceBase", m_ItemsTreeView.RightToLeftLayout));
			iml.Images.Add("Other", ImageLoader.LoadAndRotate("Solvelin.Ace.UI.Choosers.file.png;AceBase", m_ItemsTreeView.RightToLeftLayout));
			iml.Images.Add("Currency", ImageLoader.LoadAndRotate("Solvelin.Ace.UI.Choosers.Currency.png;AceBase", m_ItemsTreeView.RightToLeftLayout));

			m_ItemsTreeView.ImageList = iml;
			m_ClusterControl.Initialize();

			SetTreeNodesColors();
			this.VisibleChanged += HandleVisibleChanged;
			m_SearchBox.DoubleClick += m_SearchBox_DoubleClick;
		}

		/// <summary>
		/// Custom painting for columns 1 and 2, which are m_ItemRate and m_ItemRateChange by the
		/// order of Columns.AddRange. The numbers are drawn right-aligned inside a right-to-left
		/// grid. Setting Handled stops the default painting. OnItemRateChanged invalidates the same
		/// two indexes, so reordering the columns means changing both places.
		/// </summary>
		private void SearchResultsGrid_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
		{
			if (e.ColumnIndex != 1 && e.ColumnIndex != 2) { return; }

			e.PaintBackground(e.CellBounds, true);
			Color c = e.CellStyle.ForeColor;
			// The index test keeps header calls (row -1) from indexing Rows. Selected rows take
			// the selection fore colour so the text stays readable on the highlight.
			if (e.RowIndex >= 0 && e.RowIndex < m_SearchResultsGrid.RowCount && m_SearchResultsGrid.Rows[e.RowIndex].Selected)
                c = e.CellStyle.SelectionForeColor;
			TextRenderer.DrawText(e.Graphics,
					e.FormattedValue.ToString(),
					e.CellStyle.Font, e.CellBounds,
					c, TextFormatFlags.Right);
			e.Handled = true;
		}

		private void ItemsTreeView_MouseDown(object sender, MouseEventArgs e)
		{
			// Clicks is 2 only on the second press of a double-click; any other press clears the
			// flag.
			m_DuringDblClick = (e.Clicks == 2);
		}

		private void m_ItemsTreeView_MouseUp(object sender, MouseEventArgs e)
		{
			// A right-button release opens the context menu through a short timer, after the click
			// has finished.
			if (e.Button == MouseButtons.Right)
				TimerShowMenu();
		}
		private void ItemsTreeView_AfterSelect(object sender, TreeViewEventArgs e)
		{
			// Re-applies the active or inactive style colours to the node that was selected
			// before, and to its children, once the selection moves away from it.
			SetNodeColors(LastSelectedNode, GetDrawStyle(ActiveStyleName), GetDrawStyle(InActiveStyleName));
			LastSelectedNode = e.Node;
		}

		/// <summary>
		/// Resolves the originating data to an ItemInfo. An Item is used as it is; a string is
		/// looked up as a symbol first. Clearing SearchText runs the search handler on empty text,
		/// which hides the popup. The tree is then recoloured so that nodes whose chain flag
		/// differs from this item are dimmed.
		/// </summary>
		public override void OriginatingControl(IChoosableControl control, object data)
		{
			base.OriginatingControl(control, data);
			m_OriginatingControlItem = null;
			if (m_OriginatingControlData != null)
			{
				Item i = m_OriginatingControlData as Item;
				if (m_OriginatingControlData is String) { i = CoreClient.GetItem(m_OriginatingControlData as String); }
				m_OriginatingControlItem = CoreClient.GetItemInfo(i.Symbol, "");
			}

			SearchText = string.Empty;

			m_ClusterControl.Initialize();
			SetTreeNodesColors();
		}

		protected override void UnregisterControl()
		{
			// Dropping the item makes OriginatingDataIsChain return false once the control is
			// unregistered.
			m_OriginatingControlItem = null;
			base.UnregisterControl();
		}

		/// <summary>
		/// Grid visibility and the rates cluster's Enabled state change together, so rate updates
		/// are processed only while suggestions are on screen.
		/// </summary>
		private void ShowHideSearchResults(bool show)
		{
			if (m_SearchResultsGrid != null)
				m_SearchResultsGrid.Visible = show;
			if (m_RatesCluster != null && m_RatesCluster.Cluster != null)
				m_RatesCluster.Cluster.Enabled = show;
		}

		private void ShowSearchResults()
		{
			// Column visibility is read from the application options every time the popup opens,
			// so an option change takes effect the next time it is shown.
			m_ItemType.Visible = AceBase.ApplicationOptions.SearchOptions.DisplayTypeColumn;
			m_ItemRate.Visible = AceBase.ApplicationOptions.SearchOptions.DisplayLastColumn;
			m_ItemRateChange.Visible = AceBase.ApplicationOptions.SearchOptions.DisplayPercentColumn;

			ShowHideSearchResults(true);
		}

		private void HideSearchResults()
		{
			ShowHideSearchResults(false);
		}

		private void HandleVisibleChanged(object sender, EventArgs e)
		{
			// Any change in this control's visibility, shown or hidden, closes the popup.
			HideSearchResults();
		}

		private void HandleItemsTreeViewDragOver(object sender, DragEventArgs e)
		{
			// The tree has AllowDrop set, but reporting no effect here means nothing can be
			// dropped on it.
			e.Effect = DragDropEffects.None;
		}

		protected override void HandleChooserDoubleClick(object data)
		{
			// Without an originating control there is nobody to hand the data to. The panel is
			// closed only when that control accepts the data by returning true.
			if (m_OriginatingControl == null) { return; }

			if (m_OriginatingControl.SetChooserData(this, m_OriginatingControlData, data))
			{
				CloseNonPinnedDrawnPanel();
			}
		}

		private void HandleItemsTreeViewDragDrop(object sender, DragEventArgs e)
		{
		}

	
		private void M_SearchResultsGrid_LostFocus(object sender, EventArgs e)
		{
			if (m_SearchBox.Focused)
				return;
			HideSearchResults();
		}

		private void m_SearchBox_LostFocus(object sender, EventArgs e)
		{
			if (m_SearchResultsGrid.Focused)
				return;
			HideSearchResults();
		}

		private void m_SearchResultsGridDragSourceHelper_BeforeStartDrag(object sender, DragSourceHelperEventArgs e)
		{
			// Builds drag data from the first selected popup row only. When there is no selection,
			// or the row index falls outside m_SearchResults, Data is left unset.
			if (m_SearchResultsGrid == null ||
				m_SearchResultsGrid.SelectedRows == null || 
				m_SearchResultsGrid.SelectedRows.Count == 0)
				return;

			DataGridViewRow row = m_SearchResultsGrid.SelectedRows[0];
			if (row == null)
				return;
			int index = row.Index;
			if (index < 0 || 
				index >= m_SearchResults.Count)
				return;

			ItemInfo itemInfo = m_SearchResults[index];
			ItemList itemList = new ItemList();
			itemList.Add(itemInfo);
			DataObject data = CommonDragArgs.MakeData(itemList, null);
			e.Data = data;
			e.DragSource = this;
		}

		private void HandleAceApplicationEvent(object sender, AceApplicationEventArgs e)
		{
			// Only FloatingPanelShown events are acted on. If the panel being shown is this
			// control's own panel, focus goes to the search box with all text selected, and the
			// popup is reopened when earlier results are still bound.
			if (e.EventType != AceApplicationEventType.FloatingPanelShown)
			{
				return;
			}

			// initialize
			DrawnPanel p = e.EventData as DrawnPanel;
			if (DrawnPanel.GetDrawnPanel(this) == p)
			{
				m_SearchBox.Focus();
				m_SearchBox.SelectAll();
				if (m_SearchResultsGrid != null && m_SearchResultsGrid.RowCount > 0)
					ShowSearchResults();
			}
			// EventData1 set to true resets the mode to DetailsMode, whichever panel was shown.
			if (e.EventData1 is bool && ((bool)e.EventData1) == true)
			{
				// close details/grid chain/find modes
				m_CurrentMode = ItemChooserMode.DetailsMode;
			}
		}

		/// <summary>
		/// The drag is cancelled unless the focused node is an item node. The drag data then holds
		/// every selected node of the multi-select tree, skipping nodes that are not item nodes.
		/// </summary>
		private void m_TreeDragSourceHelper_BeforeStartDrag(object sender, DragSourceHelperEventArgs e)
		{
			ItemTreeNode node = null;
			if (m_ItemsTreeView.SelectedNode != null)
				node = m_ItemsTreeView.SelectedNode as ItemTreeNode;
			if (node == null || node.Item == null)
			{
				e.Cancel = true;
				return;
			}
			ItemList itemList = new ItemList();
			foreach (TreeNode tnode in m_ItemsTreeView.SelectedNodes)
			{
				ItemTreeNode inode = tnode as ItemTreeNode;
				if (inode == null)
				{
					continue;
				}
				else
				{
					itemList.Add(inode.Item);
				}
			}
			DataObject data = CommonDragArgs.MakeData(itemList, null);

			e.Data = data;
		}

		/// <summary>
		/// Items in the search box are separated by commas. Only the text after the last comma is
		/// searched.
		/// </summary>
		private static string m_Separator = ",";

		/// <summary>
		/// Runs on every edit and also when a search property or SearchText changes. It narrows the
		/// text to its last comma-separated part, builds the search options, prepares the pattern
		/// and starts the search.
		/// </summary>
		private void HandleSearchBoxTextChanged(object sender, EventArgs e)
		{
			if (m_DoNotHandleTextChanged)
			{
				return;
			}
			m_ClearCommand.Enabled = m_SearchBox.Text.Length > 0;
			OnPropertyChanged();
			string text = m_SearchBox.Text;
			string origText = text;

			// The pattern is a comma, optional spaces, then the run of non-comma characters up to
			// the end. For "abc, de" group 1 is "de". For "abc" there is no match and the whole
			// text is searched. For "abc," group 1 is empty, so the popup is hidden.
			Match m = Regex.Match(text, m_Separator + @"\s*([^" + m_Separator + @"]*)$");

			if (m.Success)
			{
				text = m.Groups[1].Value;
			}

				// Full folder paths, non-tradable items and non-public items are always included.
				// Chains and full symbols are added below according to SearchChains and
				// SearchSymbols.
				ItemSearchOptions opt = ItemSearchOptions.IncludeFullFolderPath | ItemSearchOptions.IncludeNotTradable | ItemSearchOptions.IncludeNotPublic;

			if (SearchChains)
			{
				opt = opt | ItemSearchOptions.IncludeChains;
			}

			if (SearchSymbols)
			{
				opt = opt | ItemSearchOptions.IncludeFullSymbols;
			}

			// Empty text clears the popup and starts no search.
			if (text.Length<1)
			{
				HideSearchResults();
				return;
			}
				

			// A single character is searched exactly as typed. Two or more characters may be
			// escaped and, with SearchFromStart, anchored with "^": "ab" becomes "^ab".
			if (text.Length>1)
			{
				// the text is not Regex text
				if (text != (rx)"^[a-zA-Z0-9א-ת ]*$")
				{
					// Escaping makes characters such as '.' or '(' match literally, so "a.b"
					// becomes "a\.b".
					text = Regex.Escape(text);
				}
				if (m_SearchFromStart)
				{
					text = "^" + text;
				}
			}
				// The search runs on the thread pool so typing is not blocked. Every edit starts
				// its own task. The callback runs on the UI thread through BeginInvoke and drops
				// results whose origText no longer equals the box text, so only the search for the
				// current text is shown.
				Task.Factory.StartNew(() =>
				{
					ItemSearchInfo[] srchInfo = CoreClient.SearchItemEx(text, opt, "");
					ItemInfoList srchList = new ItemInfoList();
					srchList.AddRange(srchInfo);
					Action foo = delegate ()
					{
						if (origText != m_SearchBox.Text)
							return;

						// A search with no matches hides the popup instead of showing an empty
						// grid.
						if (srchList.Count == 0)
						{
							HideSearchResults();
							return;
						}

						SetSearchResults(srchList);
						ShowSearchResults();
					};
					BeginInvoke(foo);
				});

		}

		/// <summary>
		/// Binds new results and then sizes and places the popup. DataSource is set to null first
		/// so the grid lets go of the old rows before rebinding. The name column goes back to
		/// content auto-size because an earlier FixSearchResultsColumnWidth call may have fixed its
		/// width.
		/// </summary>
		private void SetSearchResults(ItemInfoList itemInfoList)
		{
			m_SearchResultsGrid.DataSource = null;   // cleaning the buffer
			m_SearchResults = itemInfoList;
			m_ItemName.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCellsExceptHeader;
			m_SearchResultsGrid.DataSource = m_SearchResults;

			FixSearchResultsColumnWidth();

			// The height covers at most MaxSearchSuggestionsRows rows, plus 3 for the border. With
			// 25 results, a maximum of 10 and 22-pixel rows, the height is 223.
			int visibleRawsCount = Math.Min(MaxSearchSuggestionsRows, m_SearchResults.Count);
			// The grid is a child of this control, while the search box is inside panel1. Adding
			// panel1's offset lines the popup up directly under the box, one pixel below it.
			m_SearchResultsGrid.Left = panel1.Left + m_SearchBox.Left;
			m_SearchResultsGrid.Top = panel1.Top + m_SearchBox.Bottom + 1;
			m_SearchResultsGrid.Width =  m_SearchBox.Width;
			int height = 0;
			for (int r = 0; r < visibleRawsCount; r++)
			{
				height += m_SearchResultsGrid.Rows[r].Height;
			}
			height += 3;  // for border
			m_SearchResultsGrid.Height = height;
			// If the popup would extend past this control's bottom edge, it is cut to the space
			// that is left and the vertical scroll bar covers the rest.
			if (m_SearchResultsGrid.Bottom > this.Bottom)
			{
				m_SearchResultsGrid.Height = this.Height - m_SearchResultsGrid.Top;   //cutting the grid at the bottom 
			}

			SetRatesCluster(itemInfoList);
		}

		/// <summary>
		/// Limits the name column so the row fits the grid. The space left after the type and two
		/// rate columns is shared out: the symbol column's width is counted as at most half of it,
		/// and the name column gets the remainder but never less than 120. Example: client width
		/// 300 with columns of 20, 60 and 64 leaves 156; a symbol width of 90 is counted as 78; the
		/// name's share of 78 is raised to 120; a 200-pixel name column is fixed at 120. The symbol
		/// column itself is not resized.
		/// </summary>
		private void FixSearchResultsColumnWidth()
		{
			int gridWidth = m_SearchResultsGrid.ClientSize.Width;
			int totalFixedWidth= m_ItemType.Width + m_ItemRate.Width + m_ItemRateChange.Width;
			int availableWidth = gridWidth - totalFixedWidth;
			int downWidth = m_ItemSymbol.Width;
			if (downWidth > availableWidth / 2)
			{
				downWidth = availableWidth / 2;
			}
			int minNameWidth = availableWidth - downWidth;
			const int minChainWidth = 120;
			if (minNameWidth < minChainWidth)
			{
				minNameWidth = minChainWidth;
			}


			DataGridViewTextBoxColumn labelColumn = m_ItemName;
			if (labelColumn.Width > minNameWidth )
			{
				labelColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
				labelColumn.Width = minNameWidth;
			}
		}

		/// <summary>
		/// Makes the rates cluster on first use and points it at the current results. Last and
		/// PercentChange are requested only for the columns the options display; with both off the
		/// type stays None.
		/// </summary>
		private void SetRatesCluster(ItemInfoList itemInfoList)
		{
			if (m_RatesCluster == null)
			{
				m_RatesCluster = new RatesCluster(CoreClient, this, RatesCluster.RatesType.All);
			}
			ItemInfoList tempItemInfoList = new ItemInfoList(itemInfoList);
			RatesCluster.RatesType ratesType = RatesCluster.RatesType.None;

			if (AceBase.ApplicationOptions.SearchOptions.DisplayLastColumn)
				ratesType |= RatesCluster.RatesType.Last;
			if (AceBase.ApplicationOptions.SearchOptions.DisplayPercentColumn)
				ratesType |=  RatesCluster.RatesType.PercentChange;

			m_RatesCluster.Set(tempItemInfoList, ratesType);
		}

		#region Tree navigation, opening (and keeping) charts and grids

		/// <summary>
		/// Searches by symbol only under the first root node. Returns null when the item is null or
		/// the tree is still empty.
		/// </summary>
		private ItemTreeNode FindItemInTreeView(Item item)
		{
			if (item == null)
				return null;

			if (m_ItemsTreeView.Nodes.Count == 0)
				return null;

			ItemTreeNode rootNode = m_ItemsTreeView.Nodes[0] as ItemTreeNode;

			ItemTreeNode foundNode = rootNode.FindItem(item.Symbol);
			if (foundNode == null)
				return null;

			return foundNode;
		}

		/// <summary>
		/// A control inside a floating frame window is never treated as hidden. Otherwise the
		/// bounds of its splitter panel are tested against every floating frame window of its mesh,
		/// and any overlap counts as hidden.
		/// </summary>
		private bool IsGridHidden(AceRTControlBase grid)
		{
			//for floating window
			MziFrameWin mziFloatingFrameWin = MziFrameWin.GetAceFrameWin(grid);
			if (mziFloatingFrameWin != null)
				return false;

			MziSplitterPanel foundPanel = MziSplitterPanel.GetMziSplitterPanel(grid);
			Rectangle floatingArticleRec = new Rectangle(foundPanel.Location, foundPanel.Size);
			MziMesh gridMesh = MziMesh.GetMesh(grid);
			foreach (MziFrameWin floatingFrameWin in gridMesh.AceFrameWinCollection)
			{
				Rectangle floatingFrameWinRec = new Rectangle(floatingFrameWin.Location, floatingFrameWin.Size);
				if(floatingArticleRec.IntersectsWith(floatingFrameWinRec))
					return true;
			}
			return false;
		}

		private void FlashControl(Control c, int count=-1)
		{
			// A count of -1 means the application's SearchItemFlashCount option is used. A count
			// of zero or less means no flashing.
			if(count ==-1)
			{
				count = AceBase.ApplicationOptions.SearchItemFlashCount;
			}
			if (count <= 0)
				return;


			Solvelin.Ace.UI.ControlFlasher cf = new Solvelin.Ace.UI.ControlFlasher(c);
			cf.FlashCount = count;
			cf.Flash();
		}
		/// <summary>
		/// On a double-click the originating control decides whether it accepts the node's item,
		/// and its answer cancels the expansion so the node does not toggle. Children are queried
		/// only on the first expansion and then coloured, because new nodes start with default
		/// colours. The finally block clears the double-click flag on every path.
		/// </summary>
		private void ItemTree_BeforeExpand(object sender, TreeViewCancelEventArgs e)
		{

			try
			{

				ItemTreeNode node = e.Node as ItemTreeNode;
				if (node == null)
				{
					return;
				}

				if (m_DuringDblClick && m_OriginatingControl != null)
				{
					// user double clicked on the tree view
					e.Cancel = m_OriginatingControl.ExamineSetChooserData(this, m_OriginatingControlData, node.Item);
				}
				if (node.ChildrenQueried == true)
				{
					return;
				}

				node.QueryChildren();

				DrawStyle inActiveStyle = GetDrawStyle(InActiveStyleName);
				DrawStyle ActiveStyle = GetDrawStyle(ActiveStyleName);
				SetNodeColors(node, ActiveStyle, inActiveStyle);
			}
			finally
			{
				m_DuringDblClick = false;
			}
		}

		private void ItemsTree_BeforeCollapse(object sender, TreeViewCancelEventArgs e)
		{
			try
			{
				ItemTreeNode node = e.Node as ItemTreeNode;
				if (node == null)
				{
					return;
				}

				// Same acceptance test as BeforeExpand. Collapsing queries no children, so only
				// the cancel decision and the flag reset apply.
				if (m_DuringDblClick && m_OriginatingControl != null)
				{
					// user double clicked on the tree view
					e.Cancel = m_OriginatingControl.ExamineSetChooserData(this, m_OriginatingControlData, node.Item);
				}
			}
			finally
			{
				m_DuringDblClick = false;
			}
		}

		#endregion Tree navigation, opening (and keeping) charts and grids

		/// <summary>
		/// Escape first closes the popup and selects the search text; a second Escape hides the
		/// whole panel. F2 and F3 return false so they reach the focused control's key handlers,
		/// which call OperateCurrentMode. In SelectMode every key returns false and the base class
		/// never sees it.
		/// </summary>
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			if (keyData == Keys.Escape)
			{
				if (m_SearchResultsGrid.Visible)
				{
					HideSearchResults();
					m_SearchBox.SelectAll();
				}
				else
				{
					DrawnPanel p = DrawnPanel.GetDrawnPanel(this);
					if (p != null)
					{
						p.Hide();
					}
				}
			}
			if (keyData == Keys.F2 || keyData == Keys.F3)
			{
				return false;
			}

			if (CurrentMode == ItemChooserMode.SelectMode)
			{
				return false;
			}

			return base.ProcessCmdKey(ref msg, keyData);
		}

		/// <summary>
		/// Builds the tree from the core's root item. It does nothing while offline or while
		/// another Init is running. m_NeedInit is cleared before the work, so a failed root lookup
		/// does not set the tree stale again. If the root is not a chain, the existing tree is left
		/// unchanged.
		/// </summary>
		private void Init()
		{
			if (CoreClient.GetConnectionStatus() != ConnectionStatus.Online)
			{
				return;
			}
			if (m_OnInit == true)
			{
				// already init-ing - no dontime
				return;
			}
			m_OnInit = true;
			m_NeedInit = false;
			ItemInfo rootItem = CoreClient.GetItemInfo("", "");
			if (rootItem.IsChain == false)
			{
				m_OnInit = false;
				return;
			}
			ItemTreeNode rootNode = new ItemTreeNode(rootItem, CoreClient);
			// The old tree is discarded completely. Nodes below the root are filled only as they
			// are expanded or walked here.
			m_ItemsTreeView.Nodes.Clear();
			m_ItemsTreeView.Nodes.Add(rootNode);

			ItemTreeNode node = rootNode;

			// go to specified tree path
			for (int pos = 0; pos < OpenTreeAtPath.Length; /* no adition here, will be added by the break[er]s below*/)
			{
				node.Expand();
				if (node.ChildrenQueried == false)
				{
					node.QueryChildren();
				}
				int nextPos = OpenTreeAtPath.IndexOf('\\', pos);
				// When no further backslash exists, IndexOf returns -1, and the remaining text is
				// taken as the last segment.
				if (nextPos <= pos)
				{
					nextPos = OpenTreeAtPath.Length;
				}

				string item = OpenTreeAtPath.Substring(pos, nextPos - pos);
				foreach (TreeNode chNode in node.Nodes)
				{
					ItemTreeNode itemNode = chNode as ItemTreeNode;
					if (itemNode != null)
					{
						if (string.Compare(itemNode.Item.Symbol, item, true) == 0)
						{
							// found
							node = itemNode;
							break;
						}
					}
				}
				pos = nextPos + 1;
			}
			// expand the selected folder after all is synchronized (do not collapase it e.g. in parallel)
			node.Expand();
			if (node.ChildrenQueried == false)
			{
				node.QueryChildren();
			}

			// The search box is enabled only after the tree has been built successfully.
			m_SearchBox.Enabled = true;
			m_SearchBox.Focus();

			m_OnInit = false;
		}

		private void collapseItem()
		{
			// After everything is collapsed, the top visible node is expanded again so its first
			// level stays showing.
			m_ItemsTreeView.CollapseAll();
			m_ItemsTreeView.TopNode.Expand();
		}

		/// <summary>
		/// Takes the item from the highlighted popup row while the popup is visible, otherwise from
		/// the tree selection. A popup result is mapped back to its tree node by symbol, so a
		/// result that is not in the tree finds nothing.
		/// </summary>
		private void FindInGrid()
		{
			ItemTreeNode treeNode;
			if (m_SearchResultsGrid.Visible)
			{
				if (m_SearchResultsGrid.SelectedRows == null)
					return;

				DataGridViewRow row = m_SearchResultsGrid.SelectedRows[0];
				if (row == null)
					return;

				int index = row.Index;
				if (index < 0 || index >= m_SearchResults.Count)
					return;

				treeNode = FindItemInTreeView(m_SearchResults[index]);
			}
			else
			{
				treeNode = m_ItemsTreeView.SelectedNode as ItemTreeNode;
			}

			if (treeNode == null)
				return;

			ItemInfo itemInfo = treeNode.Item;
			FindItemInRTGrid(itemInfo);
		}

		private void OpenSingleControl(string fullTypeName)
		{
			// The parameter is the full type name taken from the context-menu command. Nothing
			// happens when that type has no registered control description or no item is selected.
			MziControlDescription mcd = AceControlsManager.Instance.GetMziControlDescription(fullTypeName);

			if (mcd == null)
				return;

			ItemInfo itemInfo = GetSelectedItem();

			if (itemInfo == null)
				return;

			ItemList itemlist = new ItemList();
			itemlist.Add(itemInfo);

			AceBase.OpenFloatingArticle(MziMesh.GetMesh(this), mcd.Type.FullName, itemlist, itemInfo, null);

			CloseNonPinnedDrawnPanel();
		}

		/// <summary>
		/// Uses the same source as FindInGrid: the highlighted popup row mapped to its tree node,
		/// or the tree selection. Returns null when neither gives a node.
		/// </summary>
		private ItemInfo GetSelectedItem()
		{
			ItemTreeNode treeNode;
			if (m_SearchResultsGrid.Visible)
			{
				if (m_SearchResultsGrid.SelectedRows == null)
					return null;

				DataGridViewRow row = m_SearchResultsGrid.SelectedRows[0];
				if (row == null)
					return null;

				int index = row.Index;
				if (index < 0 || index >= m_SearchResults.Count)
					return null;

				treeNode = FindItemInTreeView(m_SearchResults[index]);
			}
			else
			{
				treeNode = m_ItemsTreeView.SelectedNode as ItemTreeNode;
			}

			if (treeNode == null)
				return null;

			return treeNode.Item;
		}

		/// <summary>
		/// The type name is used only to check that a description exists. The grid that opens is
		/// always the chain grid that OpenRTGridFArticle builds for the selected item.
		/// </summary>
		private void OpenMultiControl(string fullTypeName)
		{
			MziControlDescription mcd = AceControlsManager.Instance.GetMziControlDescription(fullTypeName);

			if (mcd == null)
				return;

			ItemTreeNode item;
			if (m_SearchResultsGrid.Visible)
			{
				if (m_SearchResultsGrid.SelectedRows == null)
					return;

				DataGridViewRow row = m_SearchResultsGrid.SelectedRows[0];
				if (row == null)
					return;

				int index = row.Index;
				if (index < 0 || index >= m_SearchResults.Count)
					return;

				item = FindItemInTreeView(m_SearchResults[index]);
			}
			else
			{
				item = m_ItemsTreeView.SelectedNode as ItemTreeNode;
			}

			if (item == null)
				return;

			OpenRTGridFArticle(item.Item);
		}



		private void CloseNonPinnedDrawnPanel()
		{
			// Only panels that auto-hide are closed; a pinned panel stays open after an action.
			DrawnPanel p = DrawnPanel.GetDrawnPanel(this);
			if (p != null && p.AutoHide == true)
			{
				p.Hide();
			}
		}

		/// <summary>
		/// Runs Init on the application bar's thread. From another thread Init is queued with
		/// BeginInvoke and true is returned before it runs. Returns false, and skips Init, when the
		/// bar is missing or being disposed.
		/// </summary>
		private bool InitDelegate()
		{
			XMziBar mziBar=AceBase.Application.AceBar;
			if (mziBar == null || mziBar.Disposing || mziBar.IsDisposed)
				return false;

			if (mziBar.InvokeRequired) 
				mziBar.BeginInvoke(m_InitDelegate);
			else
				Init();

			return true;
		}


		#region IDataServer Members

		/// <summary>
		/// Called by the core system if the connection to the core has changed
		/// <para>
		///		Notice, you do not need to open connections or register your self.
		/// </para>
		/// </summary>
		protected override bool OnConnectToCore()
		{
			// When the base connection fails, the tree is marked stale so a later activation
			// rebuilds it.
			if (!base.OnConnectToCore())
			{
				m_NeedInit = true;
				return false;
			}

			return InitDelegate();
		}

		/// <summary>
		/// Decides whether a core result means the tree has changed. A change time newer than the
		/// stored one, or a dynamic count different from the stored one, marks the tree for
		/// rebuild. A missing element gives DateTime.MinValue, which is never newer, or a count of
		/// 0, which differs from any stored non-zero count.
		/// </summary>
		public override void ProcessResult(XElement elm)
		{
			base.ProcessResult(elm);
			if (elm == null)
				return;
			try
			{
				bool invalidateTreeView = false;
				DateTime changed = GetLastUpdate(elm, "hier", "HierarchyChanged");
				if (changed > m_LastBranchesChanged)
				{
					m_LastBranchesChanged = changed;
					invalidateTreeView = true;
				}
				changed = GetLastUpdate(elm, "yahoo", "LastItemsChanged");
				if (changed > m_LastYahooChanged)
				{
					m_LastYahooChanged = changed;
					invalidateTreeView = true;
				}
				int yahooDynamics = GetLastCount(elm, "yahoo", "Dynamic");
				if (yahooDynamics != m_LastYahooDynamics)
				{
					m_LastYahooDynamics = yahooDynamics;
					invalidateTreeView = true;
				}
				
				
				// The tree is rebuilt now only while the control is active and online; otherwise
				// m_NeedInit defers the rebuild to the next activation. Exceptions are logged and
				// not rethrown, so a malformed result cannot stop the base processing that has
				// already run.
				if (invalidateTreeView)
				{
					// some tree message has changed
					if (ActiveStatus && CoreClient.GetConnectionStatus() == ConnectionStatus.Online )
					{
						// in page and online manner
						InitDelegate();
					}
					else
					{
						// will init once we become online (and in the page)
						m_NeedInit = true;
					}

				}
			}
			catch (Exception ex)
			{
				AceLogger.WriteException(ex);
			}
		}

		/// <summary>
		/// Returns DateTime.MinValue when the element or attribute is missing or the value does not
		/// parse, so such results never count as newer.
		/// </summary>
		private DateTime GetLastUpdate(XElement elm, string node, string att)
		{
			XElement n = elm.Element(node);
			if (n == null) { return DateTime.MinValue; }
			XAttribute t = n.Attribute(att);
			if (t == null) { return DateTime.MinValue; }
			DateTime time;
			if (DateTimeParser.TryParseExact(t.Value, out time) == false) { return DateTime.MinValue; }
			return time;
		}

		/// <summary>
		/// Returns 0 when the element or attribute is missing or the value is not an integer.
		/// </summary>
		private int GetLastCount(XElement elm, string node, string att)
		{
			XElement n = elm.Element(node);
			if (n == null) { return 0; }
			XAttribute t = n.Attribute(att);
			if (t == null) { return 0; }
			int cnt;
			if (int.TryParse(t.Value, out cnt) == false) { return 0; }
			return cnt;
		}
		#endregion

		#region Properities
		[Saveable]
		public string SearchText
		{
			get { return m_SearchBox.Text; }
			// Setting Text raises TextChanged, and the handler is then called once more directly.
			// The popup is hidden right away and the text is selected so the next keystroke
			// replaces it.
			set
			{
				m_SearchBox.Text = value;
				m_SearchBox.SelectAll();
				HandleSearchBoxTextChanged(this, EventArgs.Empty);
				HideSearchResults();
			}
		}
		[Saveable]
		[GlobalizedDisplayName("מספר הצעות חיפוש")]
		[GlobalizedCategory("Properties")]
		[DefaultValue(10)]
		public int MaxSearchSuggestionsRows
		{
			get { return m_MaxSearchSuggestionsRows; }
			// Values equal to the current one, or outside 3 to 50, are ignored without raising a
			// change event. For example, 2 or 51 leaves the old value in place.
			set
			{
				if (m_MaxSearchSuggestionsRows == value)
				{
					// no change
					return;
				}
				if (value < 3 || value > 50)
				{
					// value out of range
					return;
				}
				m_MaxSearchSuggestionsRows = value;
				OnPropertyChanged();
			}

		}
		private const string m_OpenFolderImage = "folderOpen.png";
		private const string m_CloseFolderImage = "folderClose.png";
		/// <summary>
		/// Shown as a toolbar check box. The two constants name its images for true and for false.
		/// </summary>
		[MziProperty(typeof(AceToolStripCheckBox), null, m_OpenFolderImage, "FalseImage="+ m_CloseFolderImage)]
		[Saveable]
		[GlobalizedDisplayName("חפש גם ענפים")]
		[GlobalizedCategory("Properties")]
		[DefaultValue(true)]
		public bool SearchChains
		{
			get { return m_SearchChains; }
			set
			{
				if (m_SearchChains== value)
				{
					// no change
					return;
				}
				
				// The search is re-run right away so the popup reflects the new option without
				// waiting for another keystroke.
				m_SearchChains = value;
				HandleSearchBoxTextChanged(this, EventArgs.Empty);
				OnPropertyChanged();
			}

		}

		private const string m_SymbolToolStripImage = "symbol.png";
		private const string m_SymbolOffToolStripImage = "symbolOff.png";
		[MziProperty(typeof(AceToolStripCheckBox), null, m_SymbolToolStripImage, "FalseImage=" + m_SymbolOffToolStripImage)]
		[Saveable]
		[GlobalizedDisplayName("חפש גם לפי סמל")]
		[GlobalizedCategory("Properties")]
		[DefaultValue(true)]
		public bool SearchSymbols
		{
			get { return m_SearchSymbols; }
			set
			{
				if (m_SearchSymbols == value)
				{
					// no change
					return;
				}

				// Re-runs the current search so full-symbol matches are added or dropped at once.
				m_SearchSymbols = value;
				HandleSearchBoxTextChanged(this, EventArgs.Empty);
				OnPropertyChanged();
			}

		}

		private const string m_SearchFromStartToolStripImage = "start.png";
		private const string m_SearchFromStartOffToolStripImage = "middle.png";
		[MziProperty(typeof(AceToolStripCheckBox), null, m_SearchFromStartToolStripImage, "FalseImage=" + m_SearchFromStartOffToolStripImage)]
		[Saveable]
		[GlobalizedDisplayName("חפש מתחילת המחרוזת")]
		[GlobalizedCategory("Properties")]
		[DefaultValue(false)]
		public bool SearchFromStart
		{
			get { return m_SearchFromStart; }
			set
			{
				if (m_SearchFromStart == value)
				{
					// no change
					return;
				}

				// Re-running the search applies or removes the "^" anchor that
				// HandleSearchBoxTextChanged adds to texts of two or more characters.
				m_SearchFromStart = value;
				HandleSearchBoxTextChanged(this, EventArgs.Empty);
				OnPropertyChanged();
			}


		}

		[MziProperty(typeof(AceToolStripEnumDropDownButton))]
		[Saveable]
		[GlobalizedDisplayName("שפה")]
		[GlobalizedCategory("Properties")]
		[DefaultValue(typeof(Language), "Hebrew")]
		public Language InputLanguage
		{
			get { return m_InputLanguage; }
			set
			{
				if (m_InputLanguage == value)
				{
					// no change
					return;
				}
				// Only English and Hebrew map to a culture. For those, both the search box's
				// language and the system's current input language are switched; any other value
				// is only stored and reported.
				m_InputLanguage = value;

				string lang = null;
				switch (m_InputLanguage)
				{
					case Language.English: lang = "en-US"; break;
					case Language.Hebrew: lang = "he-IL"; break;
				}
				if (string.IsNullOrEmpty(lang) == false)
				{

					m_LanguageManager.SetLanguage(m_SearchBox, new LanguageSelection(lang));
					System.Windows.Forms.InputLanguage.CurrentInputLanguage = System.Windows.Forms.InputLanguage.FromCulture(new CultureInfo(lang));
				}
				OnPropertyChanged();
			}
		}
		#endregion

		/// <summary>
		/// Static, so a change made through this property affects the start folder of every
		/// instance.
		/// </summary>
		private static string OpenTreeAtPath
		{
			get
			{
				return m_OpenTreeAtPath;
			}
			set
			{
				m_OpenTreeAtPath = value;
			}
		}

		/// <summary>
		/// Style names passed to GetDrawStyle for selectable and dimmed tree nodes.
		/// </summary>
		static  string InActiveStyleName = "Inactive";
		static  string ActiveStyleName = "Active";
		public void Clear()
		{
			// Clearing the box raises TextChanged, which disables the clear command and hides the
			// popup.
			m_SearchBox.Clear();
		}

		public override void NotifyEvent(AceApplicationEventArgs args)
		{
			// The cluster control receives the event before the base class does.
			if (m_ClusterControl != null)
				m_ClusterControl.NotifyEvent(args);

			base.NotifyEvent(args);
		}

		/// <summary>
		/// On the first activation the skin is applied, the tree is built, and the input-language
		/// hook is moved to the form that now holds the control, since it may have changed after
		/// construction. Later activations rebuild only when the tree is marked stale. Every
		/// activation turns the cluster control on and recolours the tree.
		/// </summary>
		protected override void OnControlActivate(bool firstTime)
		{
			base.OnControlActivate(firstTime);

			if (firstTime)
			{
				OnSkinChanged();
				Init();

				if (m_LanguageHookForm != null)
					m_LanguageHookForm.InputLanguageChanged -= new InputLanguageChangedEventHandler(HandleInputLanguageChanged);
				m_LanguageHookForm = null;

				SetInputLanguageEvent();

				m_SearchBox.Focus();
			}
			else if (m_NeedInit)
				Init();

			m_ClusterControl.ActiveStatus = true;
			m_ClusterControl.Initialize();
			SetTreeNodesColors();
       }

		protected override void OnSkinChanged()
		{
			base.OnSkinChanged();
			SetTreeNodesColors();
			SetSearchResultsColors();
		}

		/// <summary>
		/// The row template receives the colours so that rows created by the next binding use them.
		/// The rate cells get further per-cell colours in CellFormatting.
		/// </summary>
		private void SetSearchResultsColors()
		{
			DrawStyle gridStyle = GetDrawStyle(@"AutoComplete/");
			m_SearchResultsGrid.BackgroundColor = gridStyle.BackColor;
			m_SearchResultsGrid.ForeColor = gridStyle.ForeColor;
			m_SearchResultsGrid.Font = gridStyle.Font;
			m_SearchResultsGrid.RowTemplate.DefaultCellStyle.BackColor = gridStyle.BackColor;
			m_SearchResultsGrid.RowTemplate.DefaultCellStyle.ForeColor = gridStyle.ForeColor;
			m_SearchResultsGrid.RowTemplate.DefaultCellStyle.Font = gridStyle.Font;
			m_SearchResultsGrid.GridColor = gridStyle.ForeColor;


			gridStyle = GetDrawStyle(@"AutoComplete/Selected/");

			m_SearchResultsGrid.RowTemplate.DefaultCellStyle.SelectionBackColor = gridStyle.BackColor;
			m_SearchResultsGrid.RowTemplate.DefaultCellStyle.SelectionForeColor = gridStyle.ForeColor;

		}
		/// <summary>
		/// The active style is applied to the whole control first. Each root node is then
		/// recoloured together with all its loaded children.
		/// </summary>
		private void SetTreeNodesColors()
		{
			DrawStyle activeStyle = GetDrawStyle(ActiveStyleName);
			AceSkinManager.SimpleApplyDrawStyle(this, activeStyle);

			DrawStyle inactiveStyle = GetDrawStyle(InActiveStyleName);
			foreach (TreeNode node in m_ItemsTreeView.Nodes)
			{
				SetNodeColors(node, activeStyle, inactiveStyle);
			}

		}
		/// <summary>
		/// False both when there is no originating item and when that item is not a chain.
		/// </summary>
		public bool OriginatingDataIsChain
		{
			get
			{
				if (m_OriginatingControlItem == null)
					return false;

				return m_OriginatingControlItem.IsChain;
			}
		}

		/// <summary>
		/// While an originating control is set, nodes whose chain flag differs from the originating
		/// item are dimmed. For example, when the originating data is a chain, every non-chain item
		/// node gets the inactive colours. Without an originating control every item node is
		/// active. Only children that have already been loaded are visited.
		/// </summary>
		private void SetNodeColors(TreeNode tnode, DrawStyle activeStyle, DrawStyle inactiveStyle)
		{
			ItemTreeNode node = tnode as ItemTreeNode;
			if (node == null)
			{
				// not an item
				return;
			}
			if (m_OriginatingControl != null && node.Item.IsChain != OriginatingDataIsChain)
			{
				// in "Select mode" and this node is not a suitable target, so dim it
				node.ForeColor = inactiveStyle.ForeColor;
				node.BackColor = inactiveStyle.BackColor;
			}
			else
			{
				node.ForeColor = activeStyle.ForeColor;
				node.BackColor = activeStyle.BackColor;
			}
			foreach (TreeNode innerNode in tnode.Nodes)
			{
				SetNodeColors(innerNode, activeStyle, inactiveStyle);
			}
		}

		/// <summary>
		/// Left empty so the base double-click handling does nothing here; tree double-clicks go
		/// through NodeMouseDoubleClick.
		/// </summary>
		protected override void HandleDoubleClick(object sender, EventArgs e)
		{
		}

		private void m_SearchBox_GotFocus(object sender, EventArgs e)
		{
			// The hook is made here as well because FindForm returns null until the control sits
			// on a form. SelectAll lets the next typing replace the old text.
			SetInputLanguageEvent();
			m_SearchBox.SelectAll();
		}

		private void SetInputLanguageEvent()
		{
			// A hook that is already in place is kept, so the handler is never subscribed twice.
			if (m_LanguageHookForm != null) { return; }

			Form f = FindForm();
			if (f == null)
			{
				// in design mode
				Logger.WriteInfo("ItemChooser: control has no parent form");
				return;
			}

			f.InputLanguageChanged += new InputLanguageChangedEventHandler(HandleInputLanguageChanged);
			m_LanguageHookForm = f;
		}

		private void HandleInputLanguageChanged(object sender, InputLanguageChangedEventArgs e)
		{
			// Language switches are followed only while the search box has focus, so switching
			// language in other controls does not change this setting.
			if (m_SearchBox.Focused == false)
			{
				// handle only if focused
				return;
			}
			switch (e.Culture.Name)
			{
				case "en-US":
					InputLanguage = Language.English;
					break;
				case "he-IL":
					InputLanguage = Language.Hebrew;
					break;
			}

			OnPropertyChanged();
		}

		protected override void Dispose(bool disposing)
		{

			if (disposing)
			{
				// A new delegate over the same method and target removes the earlier subscription,
				// because delegates with the same target and method compare equal.
				MziGui.Application.AceApplicationEvent -= new AceApplicationEventHandler(HandleAceApplicationEvent);
			}
			base.Dispose(disposing);
		}

		public override List<ICommand> GetCurrentCommands(Object caller)
		{
			// This chooser supplies no commands of its own.
			return null;
		}


		#region tree contex menu handle, search result contect menu - in ItemChooser.Menu
		private void CopyStringToClipboard(string s)
		{
			// Copies the text as plain text; the Copy menu command passes the item's symbol.
			Clipboard.SetText(s, TextDataFormat.Text);
		}

		private void m_SearchBox_MouseClick(object sender, MouseEventArgs e)
		{
			// Clicking the box reopens the popup when rows from an earlier search are still bound.
			if (m_SearchResultsGrid.RowCount > 0)
				ShowSearchResults();
		}
		private void m_SearchBox_DoubleClick(object sender, EventArgs e)
		{
		}		
	
		/// <summary>
		/// Fills the cells of the bound grid from m_SearchResults by column name. The type column
		/// gets an icon: folder for chains; stock, bond or option by item type; bond also for Trash
		/// and Currency; file for anything else.
		/// </summary>
		private void m_SearchResultsGrid_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
		{
			if (e.RowIndex < 0 || e.RowIndex >= m_SearchResults.Count)
				return;

			ItemInfo itemInfo = m_SearchResults[e.RowIndex];

			string colName = m_SearchResultsGrid.Columns[e.ColumnIndex].Name;

			string imageName;
			switch (colName)
			{
				case "m_ItemType":
					if (itemInfo.IsChain)
					{
						imageName = "folder.png";
					}
					else
					{
						switch (itemInfo.ItemType)
						{
							case ItemType.Stock:
								imageName = "stock.png";
								break;
							case ItemType.Trash:
							case ItemType.Bond:
								imageName = "bond.png";
								break;
							case ItemType.Currency:
								imageName = "bond.png";

								break;
							case ItemType.Option:
								imageName = "option.png";
								break;
							default:
								imageName = "file.png";
								break;
						}
					}
					if (imageName != null)
					{
						e.Value = ImageLoader.Load("Solvelin.Ace.UI.Choosers." + imageName + ";AceBase");
					}
					break;

				case "m_ItemName":
					e.Value = itemInfo.Name;    //in hebrew or english depend on resources
					break;

				case "m_ItemSymbol":
					e.Value = itemInfo.Symbol;
					break;

				case "m_ItemRate":
				case "m_ItemRateChange":

					// Rates are left blank for chains, for items with no symbol, and until the
					// rates cluster exists.
					if (itemInfo.IsChain || string.IsNullOrEmpty(itemInfo.Symbol) || (m_RatesCluster==null))
					{
						e.Value = "";
						break;
					}

					string field;
					if (colName == "m_ItemRate")
                        field = "last_known";
					else
						field = "percentchange";

					// The rate column reads "last_known" and the change column reads
					// "percentchange" from the rates cluster. A missing cell or a core error shows
					// as blank. Otherwise the normal and selected colours come from the
					// "AutoComplete/" styles for that field and the value's stance.
					var result = m_RatesCluster.GetCell(itemInfo.Symbol, field);

					if (result == null || CoreResult.IsCoreError(result.Value))
					{
						e.Value = "";
						break;
					}

					e.Value = result.Value;
					DrawStyle style = GetDrawStyle(@"AutoComplete/",
                        new Field(field), result.Stance.StyleString());
					e.CellStyle.ForeColor = style.ForeColor;
					e.CellStyle.BackColor = style.BackColor;

                    e.CellStyle.Font = style.Font;
					style = GetDrawStyle(@"AutoComplete/Selected/",
						new Field(field), result.Stance.StyleString());
					e.CellStyle.SelectionForeColor = style.ForeColor;
					e.CellStyle.SelectionBackColor = style.BackColor;

					break;
			}
		}

		/// <summary>
		/// Repaints the two rate cells of one row, and only while the popup is visible.
		/// </summary>
		internal void OnItemRateChanged(int rowIndex)
		{
			if (!m_SearchResultsGrid.Visible)
				return;

			m_SearchResultsGrid.InvalidateCell(1, rowIndex);
			m_SearchResultsGrid.InvalidateCell(2, rowIndex);
		}

		private void m_SearchResultsGrid_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
		{
			// Double-clicking the type cell of a chain replaces the popup contents with that
			// chain's members; the type cell of any other item does nothing. Any other cell hands
			// the item to the originating control, puts the caret at the end of the text, closes
			// the popup and then runs the action for the current mode.
			if (e.RowIndex < 0 || e.RowIndex >= m_SearchResults.Count)
				return;

			ItemInfo itemInfo = m_SearchResults[e.RowIndex];
			//chain
			if (m_SearchResultsGrid.Columns[e.ColumnIndex].Name == "m_ItemType")
			{
				if (itemInfo.IsChain)
				{
					ItemInfoList newSearchResult = GetChainItems(itemInfo);
					if (newSearchResult != null)
						ReplaceSearchResults(newSearchResult);
				}
				return;
			}

			AppendToSearch(itemInfo, false);
			m_SearchBox.Focus();
			m_SearchBox.Select(m_SearchBox.Text.Length, 0);
			HideSearchResults();

			//aply mode
			if (CurrentMode == ItemChooserMode.DetailsMode)
			{
				m_MajorItem = itemInfo;
				if (m_MajorItem != null)
				{
					ExpandItem();
				}
			}
			else if (CurrentMode == ItemChooserMode.GridChainMode)
			{
				OpenRTGridFArticle(itemInfo);
			}
			else if (CurrentMode == ItemChooserMode.FindMode)
			{
				FindItemInRTGrid(itemInfo);
			}
		}


		private void m_SearchResultsGrid_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
		{
			// A right press selects the row under the mouse, so the context menu and
			// InitBeforeMenuClickValues use the row that was clicked.
			if (e.Button == MouseButtons.Right)
			{
				int rowIndex = e.RowIndex;
				if (rowIndex < 0 || rowIndex >= m_SearchResultsGrid.Rows.Count)
				{
					return;
				}
				m_SearchResultsGrid.Rows[rowIndex].Selected = true;
			}
		}

		private void m_SearchResultsGrid_CellMouseUp(object sender, DataGridViewCellMouseEventArgs e)
		{
			if (e.Button == MouseButtons.Right)
				TimerShowMenu();
		}

		private void m_SearchResultsGrid_KeyUp(object sender, KeyEventArgs e)
		{
			// Runs the current mode's key action on the first selected popup row.
			if (m_SearchResultsGrid.SelectedRows == null)
				return;

			DataGridViewRow row = m_SearchResultsGrid.SelectedRows[0];
			if (row == null)
				return;

			int index = row.Index;
			if (index < 0 || index >= m_SearchResults.Count)
				return;

			ItemInfo itemInfo = m_SearchResults[index];
			OperateCurrentMode(itemInfo, e.KeyCode);
		}

		/// <summary>
		/// F2, F3 and Return first hand the item to the originating control. Focus then moves to
		/// the tree and back to the search box. Losing focus hides the popup, and the box's
		/// GotFocus selects all text. In SelectMode nothing else happens. Otherwise F2 opens
		/// details, F3 finds the item in a grid, and Return runs the action for the current mode.
		/// </summary>
		private void OperateCurrentMode(ItemInfo item, Keys key)
		{
			if (item == null)
			{
				return;
			}
			if (key == Keys.F2 || key == Keys.F3 || key == Keys.Return)
			{
				AppendToSearch(item, false);
				m_SearchBox.Select(m_SearchBox.Text.Length, 0);
				m_ItemsTreeView.Focus();
				m_SearchBox.Focus();
			}

			if (CurrentMode == ItemChooserMode.SelectMode)
				return;

			if (key == Keys.F2)//open chart
			{
				OpenRTDetails(item);
			}

			else if (key == Keys.F3)//find in grid
			{
				FindItemInRTGrid(item);
			}

			else if (key == Keys.Return)
			{
				//aply mode
				if (CurrentMode == ItemChooserMode.DetailsMode)
				{
					m_MajorItem = item;
					if (m_MajorItem != null)
					{
						ExpandItem();
					}
				}
				else if (CurrentMode == ItemChooserMode.GridChainMode)
				{
					OpenRTGridFArticle(item);
				}
				else if (CurrentMode == ItemChooserMode.FindMode)
				{
					FindItemInRTGrid(item);
				}

			}

		}

		private void ReplaceSearchResults(ItemInfoList items)
		{
			// An empty list is ignored, so drilling into a chain with no members keeps the current
			// results.
			if (items.Count == 0)
			{
				return;
			}
			SetSearchResults(items);
		}

		/// <summary>
		/// m_SelectedItems ends up holding only this item. The item is handed on as a new Item
		/// built from its FullSymbol; without an originating control this has no effect. Every call
		/// in this class passes replaceText as false. When true, the box text would become the name
		/// followed by ", ".
		/// </summary>
		private void AppendToSearch(ItemInfo item, bool replaceText = false)
		{
			if (item == null)
			{
				return;
			}
			m_SelectedItems.Clear();
			m_SelectedItems.Add(item);
			String text = item.Name;

            HandleChooserDoubleClick(new Item(item.FullSymbol));
			if (replaceText)
			{
				string myText = text + m_Separator + " ";
				m_SearchBox.Text = myText;
			}
		}

		private void m_SearchResultsGrid_CellMouseMove(object sender, DataGridViewCellMouseEventArgs e)
		{
			if (e.RowIndex < 0 || e.RowIndex >= m_SearchResults.Count)
				return;

			// Over the type cell the cursor shows whether a double-click will drill in: a hand for
			// chains, No for other items.
			if (m_SearchResultsGrid.Columns[e.ColumnIndex].Name == "m_ItemType")
			{
				if (m_SearchResults[e.RowIndex].IsChain)
					m_SearchResultsGrid.Cursor = System.Windows.Forms.Cursors.Hand;
				else
					m_SearchResultsGrid.Cursor = System.Windows.Forms.Cursors.No;
			}
			else
				m_SearchResultsGrid.Cursor = System.Windows.Forms.Cursors.Default;
		}

		/// <summary>
		/// Compares the cell's visible width with its full width. The two differ only when the cell
		/// is clipped at the grid's edge, and only then does a name or symbol cell show its full
		/// text as a tooltip.
		/// </summary>
		private void m_SearchResultsGrid_CellMouseEnter(object sender, DataGridViewCellEventArgs e)
		{
			ItemInfo itemInfo = m_SearchResults[e.RowIndex];
			DataGridViewCell curCell = m_SearchResultsGrid.Rows[e.RowIndex].Cells[e.ColumnIndex];
			DataGridViewColumn curColumn = m_SearchResultsGrid.Columns[e.ColumnIndex];

			Rectangle displayRectangle = m_SearchResultsGrid.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, true);//not include horizontal scroll bar
			bool isHorizontalBarVisiable = displayRectangle.Width != m_SearchResultsGrid.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, false).Width;//include horizontal scroll bar
			if (!isHorizontalBarVisiable)
			{
				curCell.ToolTipText = null;
				return;
			}
			switch (curColumn.Name)
			{
				case "m_ItemName":
					curCell.ToolTipText = itemInfo.Name;    //in hebrew or english depend on resources
					break;
				case "m_ItemSymbol":
					curCell.ToolTipText = itemInfo.Symbol;
					break;
				default:
					curCell.ToolTipText = null;
					return;
			}
		}

		private void m_SearchResultsGrid_CellMouseLeave(object sender, DataGridViewCellEventArgs e)
		{
			DataGridViewCell curCell = m_SearchResultsGrid.Rows[e.RowIndex].Cells[e.ColumnIndex];
			curCell.ToolTipText = null;
		}

		/// <summary>
		/// While the popup is visible, keys act on its highlighted row, so F2, F3 and Return typed
		/// in the box work on the highlighted suggestion. Return also opens the popup. Escape
		/// closes it.
		/// </summary>
		private void m_SearchBox_KeyDown(object sender, KeyEventArgs e)
		{
			ItemInfo itemInfo = null;
			if (m_SearchResultsGrid.Visible)
			{
				if (m_SearchResultsGrid.SelectedRows == null || m_SearchResultsGrid.SelectedRows.Count == 0)
					return;

				DataGridViewRow row = m_SearchResultsGrid.SelectedRows[0];
				if (row == null)
					return;

				int index = row.Index;
				if (index < 0 || index >= m_SearchResults.Count)
					return;

				itemInfo = m_SearchResults[index];
				OperateCurrentMode(itemInfo, e.KeyCode);
			}

			if (e.KeyCode == Keys.Return) // search
				ShowSearchResults();

			// more keys handle only with visible search result
			if (m_SearchResultsGrid.Visible == false)
				return;
			 if (e.KeyCode == Keys.Escape)
			{
				HideSearchResults();
			}

			else if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Up || e.KeyCode == Keys.Next || e.KeyCode == Keys.Prior)
			{
				if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Up)
					e.SuppressKeyPress = true;    //by defult the top cursor will move to prev\next cell, it should be disable

				m_SearchResultsGrid.DispatchKeyPress(e);
			}
		}

		private void m_ItemsTreeView_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
		{
			ItemTreeNode node = m_ItemsTreeView.SelectedNode as ItemTreeNode;
			if (node == null)
				return;
			ItemInfo itemInfo = node.Item;

			// Without Shift the box is cleared before the item is handed on; with Shift the old
			// text is kept.
			if ((Control.ModifierKeys & Keys.Shift) == 0)
				m_SearchBox.Clear();

			bool withoutChooser = m_OriginatingControl == null;
			AppendToSearch(itemInfo, false);
			m_SearchBox.Focus();
			m_SearchBox.Select(m_SearchBox.Text.Length, 0);
			// The details window opens only when there is no originating control and the item is
			// not a chain. With an originating control, handing the item over is the whole action.
			if (!withoutChooser || itemInfo.IsChain)
				return;

			DetailsWindow.Instance.Show(this, itemInfo, false);
		}

		private void m_ItemsTreeView_NodeMouseHover(object sender, TreeNodeMouseHoverEventArgs e)
		{
			// The tooltip is reset on every hover, and only chain nodes get one, showing their
			// name.
			e.Node.ToolTipText = null;//for no chain items - the node remains with last text from chain items
			ItemTreeNode node = e.Node as ItemTreeNode;
			if (node == null) { return; }
			ItemInfo itemInfo = node.Item;
			if (itemInfo == null)
				return;
			if (itemInfo.IsChain)
				e.Node.ToolTipText = itemInfo.Name; //show the chain name in hebrew or english depend on resources, for item use syle settings
		}
		// relate to
		protected override void ShowRelatedItem(Item item)//chain
		{
			// Opens the related item in an unpinned details window and then closes an auto-hide
			// panel.
			DetailsWindow.Instance.Show(this, item, DetailsWindowType.NotPinned, false);
			CloseNonPinnedDrawnPanel();
		}

		protected override void ShowRelatedItemsRTGrid(ItemInfo[] items, Item item)
		{
			// Opens the related items in a grid with no extra control, then closes an auto-hide
			// panel.
			ShowRelatedItemsGrid(null, items, item);
			CloseNonPinnedDrawnPanel();
		}
		#endregion

		/// <summary>
		/// For a chain, the first member is found on a background task. The grid is then opened on
		/// the UI thread through Invoke: a template for that member if one opens, otherwise a
		/// FastGrid with that member's default fields. Any other item opens an unpinned details
		/// window. The panel is closed right away, before the background work finishes.
		/// </summary>
		private void ExpandItem()
		{
			if (m_MajorItem == null)
			{
				return;
			}
			Lanralin.Core.ItemInfo itemInfo = m_MajorItem as Lanralin.Core.ItemInfo;
			if (itemInfo != null && itemInfo.IsChain)
			{
				ItemList itemInChain = new ItemList(new Item[] { m_MajorItem });

				Task.Factory.StartNew(() =>
				{
					Lanralin.Core.ItemInfo item = GetFirstItemInChain(m_MajorItem.Symbol);
					Invoke(new Action(() =>
					{
						if (AceBase.OpenFloatingTemplate(MziMesh.GetMesh(this), item, itemInChain) != null)
						{
							//ok - we opened an fastgrid template.
							return;
						}

						FieldChainList fields = AceBase.GetDefaultFields(item);
						AceBase.OpenFloatingArticle(MziMesh.GetMesh(this), "Solvelin.Ace.UI.FastGrid", new ItemList(new Item[] { m_MajorItem }), item, fields);

					}));
				});

			}
			else
			{
				DetailsWindow.Instance.Show(this, m_MajorItem, DetailsWindowType.NotPinned, false);
			}

			CloseNonPinnedDrawnPanel();
		}

		/// <summary>
		/// Runs a cluster query for m_MajorItem's symbol and returns the item of the first cell in
		/// column 0 whose row is not 0. For cells (0,0), (1,0) and (2,0) it returns the item of
		/// (1,0). Returns null when the query reports errors, gives no response, or has no such
		/// cell.
		/// </summary>
		private Lanralin.Core.ItemInfo GetFirstItemInChain(string chain)
		{
			string errors;
			CellArrayResponse resArr = AceBase.GetClusterData(string.Format("select symbol from {0} headers none,nototals", m_MajorItem.Symbol), out errors);
			if (string.IsNullOrEmpty(errors) == false || resArr == null)
				return null;

			// find  first row of cells
			foreach (RTCell cell in resArr.Cells)
			{
				if (cell.Row != 0 && cell.Column == 0) //search for item cell at first column (not header row)
				{
					return CoreClient.GetItemInfo(new Lanralin.CoreClient.ClientItem(cell.Value).FullSymbol, "");
				}
			}

			return null;
		}

		/// <summary>
		/// The item is fetched again from the core, and the original is kept when the lookup
		/// returns null. An item that belongs to no chain opens nothing and leaves the panel open.
		/// Otherwise a grid on its first chain opens as a template, or as a FastGrid with default
		/// fields when no template opens.
		/// </summary>
		private void OpenRTGridFArticle(ItemInfo item)
		{
			if (item == null)
			{
				return;
			}
			// The tree's items are the chain's (symbol, name): the template and the fields go by the item's view type.
			item = CoreClient.GetItemInfo(item.FullSymbol, "") ?? item;
			IMziControl control = null;
			Lanralin.Core.ChainNode[] cns = CoreClient.GetItemChains(item.Symbol);
			if (cns == null || cns.Length == 0)
			{
				// no chain or error
				return;
			}

			ItemList list = new ItemList();
			list.Add(new Item(cns[0].Symbol));
			control = AceBase.OpenFloatingTemplate(MziMesh.GetMesh(this), item, list);
			if (control == null)
			{
				FieldChainList fields = AceBase.GetDefaultFields(item);
				control = AceBase.OpenFloatingArticle(MziMesh.GetMesh(this), "Solvelin.Ace.UI.FastGrid", list, item, fields);
			}

			AceRTControlBase rtcontrol = control as AceRTControlBase;

			if (rtcontrol != null)
			{
				// The new grid may not have its cluster yet. The task forces a cluster update and
				// polls every 20 ms, up to 100 times, about 2 seconds, while the cluster id still
				// starts with "nocluster". It then searches that cluster for the item.
				Task.Factory.StartNew(() =>
				{
					// wait for clusters name to be retrieved
					CoreClient.ForceClustersUpdatesNow(true);

					for (int i = 0; i < 100 && rtcontrol.Cluster.ClusterId.StartsWith("nocluster"); i++)
					{
						// wait more
						System.Threading.Thread.Sleep(20);
					}

					List<string> clusters = new List<string>();


					clusters.Add(rtcontrol.Cluster.ClusterId);

					ClusterSearchResponse res = CoreClient.FindItemInClusters(clusters, item.Symbol);
					// RowIndex is one-based, and zero or less means not found. A found row 5 is
					// selected as row 4 through the grid's SelectFoundItem method on the UI
					// thread.
					if (res.RowIndex <= 0)
						return;

					// in UI thread
					BeginInvoke(new MethodInvoker(delegate()
					{
						MethodInfo selectFoundItemMethod = rtcontrol.GetType().GetMethod(SelectFoundItemMethodName);
						if (selectFoundItemMethod == null)
							return;

						object[] foundRowIndex = new object[] { res.RowIndex - 1, item };
						selectFoundItemMethod.Invoke(rtcontrol, foundRowIndex);
					}));
				});
			}

			CloseNonPinnedDrawnPanel();
		}

		/// <summary>
		/// Gathers the clusters of open grids that can select an item and searches them all with
		/// one core call. When a match is found, the owning grid selects the row. If that grid is
		/// not the hot article or is covered by a floating window, it flashes (12 times when
		/// covered) and becomes hot. Its window is then brought forward or the grid is focused.
		/// Returns true only when a row was selected.
		/// </summary>
		private bool FindItemInOpenGrid(Item item)
		{
			// find matching controls
			Dictionary<string, AceRTControlBase> cluster2grid;
			List<string /*clusterId*/> clusters = GetClustersToSearch(out cluster2grid);
			if (clusters.Count == 0)
			{
				return false;
			}

			ClusterSearchResponse res = CoreClient.FindItemInClusters(clusters, item.Symbol);
			if (res.RowIndex <= 0)
			{
				return false;
			}

			AceRTControlBase foundControl;
			if (cluster2grid.TryGetValue(res.ClusterId, out foundControl) == false)
			{
				return false;
			}
			MethodInfo selectFoundItemMethod = foundControl.GetType().GetMethod(SelectFoundItemMethodName);
			if (selectFoundItemMethod == null)
			{
				return false;
			}

			object[] args2 = new object[] { res.RowIndex - 1, item };

			selectFoundItemMethod.Invoke(foundControl, args2);

			// make the grid hot
			MziMesh mesh = MziMesh.GetMesh(this);
			MziArticle article = MziArticle.GetArticle(foundControl);
			bool isHidden = IsGridHidden(foundControl);
			if (article != mesh.HotArticle || (isHidden == true))
			{
				FlashControl(foundControl, (isHidden == true) ? 12 : -1);
				mesh.HotArticle = article;
			}
			// Gets the floating panel, if the control domiciles inside one
			MziFrameWin foundFrameWin = MziFrameWin.GetAceFrameWin(foundControl);
			if (foundFrameWin != null)
			{
				foundFrameWin.BringToFrontGently();
			}
			else if (foundControl != null)
			{
				foundControl.Focus();
			}

			return true;
		}

		/// <summary>
		/// Collects clusters in this order: this control's page; on each other screen, the selected
		/// page of the first notebook; then the selected page of every other notebook on this
		/// screen. cluster2grid maps each cluster id to the grid that shows it.
		/// </summary>
		private List<string /*clusterId*/> GetClustersToSearch(out Dictionary<string, AceRTControlBase> cluster2grid)
		{
			List<string /*clusterId*/> clusters = new List<string>();
			cluster2grid = new Dictionary<string, AceRTControlBase>();

			// in the search control page & top to frame
			MziPage page = MziPage.GetPage(this);
			GetClustersToSearchInPage(cluster2grid, clusters, page);

			// in other screens
			int currScreenId = Window.GetScreenId(Location);
			// i counts screens in the order Screen.AllScreens lists them and is compared with the
			// current screen id to skip this screen.
			int i = 0;
			MziZone currZoneId = MziGui.Application.ZoneCollection.SelectedZone;
			foreach (Screen screen in Screen.AllScreens)
			{
				if (i != currScreenId)
				{
					MziNotebookCollection frames = MziNotebookCollection.GetWindows(i, currZoneId);
					if (frames.Count > 0)
					{
						MziPage nextScreenPage = frames[0].PageViewCollection.SelectedPageView.MziPage;
						GetClustersToSearchInPage(cluster2grid, clusters, nextScreenPage);
					}
				}
				i++;
			}

			// in another top notebook
			foreach (MziNotebook n in MziNotebookCollection.GetWindows(currScreenId, currZoneId))
			{
				if (n != MziNotebook.GetWindow(this))
				{
					MziPage nextPage = n.PageViewCollection.SelectedPageView.MziPage;
					GetClustersToSearchInPage(cluster2grid, clusters, nextPage);
				}
			}



			return clusters;
		}

		/// <summary>
		/// The active panel's grid is added first, without the duplicate check that the floating
		/// panels get, and it replaces any earlier map entry for that id. Grids in floating frame
		/// windows are then added when their cluster id is not yet mapped.
		/// </summary>
		private void GetClustersToSearchInPage(Dictionary<string, AceRTControlBase> cluster2grid, List<string> clusters, MziPage page)
		{
			MziSplitterPanel activePanel = page.MziMesh.ActivePanel;
			if (activePanel != null)
			{
				AceRTControlBase article = GetSearchControl(activePanel) as AceRTControlBase;
				if (article != null)
				{
					clusters.Add(article.Cluster.ClusterId);
					cluster2grid[article.Cluster.ClusterId] = article;
				}
			}
			IEnumerator iter = page.MziMesh.GetEnumerator();
			while (iter.MoveNext())
			{
				MziSplitterPanel mp = iter.Current as MziSplitterPanel;
				if (mp.IsInFrameWin)
				{
					AceRTControlBase article = GetSearchControl(mp) as AceRTControlBase;
					if (article != null && cluster2grid.ContainsKey(article.Cluster.ClusterId) == false)
					{
						clusters.Add(article.Cluster.ClusterId);
						cluster2grid[article.Cluster.ClusterId] = article;
					}
				}
			}
		}

		/// <summary>
		/// Returns the control of the article's selected view, but only if that control has a
		/// public SelectFoundItem method; anything else cannot be searched.
		/// </summary>
		private IMziControl GetSearchControl(MziSplitterPanel splitterPanel)
		{
			MziArticle article = splitterPanel.Control as MziArticle;
			if (article == null)
			{
				return null;
			}
			IMziControl control = article.ControlViewCollection.SelectedView.MziControl;
			if (control == null)
			{
				return null;
			}
			if (control.GetType().GetMethod(SelectFoundItemMethodName) == null)
			{
				return null;
			}
			return control;
		}

		private void FindItemInRTGrid(ItemInfo item)
		{
			if (item == null)
			{
				return;
			}
			// An item already shown in an open grid is selected there. Otherwise a new grid is
			// opened for it.
			if (FindItemInOpenGrid(item) == true)
			{
				//close the drawnPanel
				CloseNonPinnedDrawnPanel();
				return;
			}

			OpenRTGridFArticle(item);
		}

		private void OpenRTDetails(ItemInfo item)
		{
			// Chains have no details window, so they are ignored. The panel is closed before the
			// window is shown.
			if (item == null || item.IsChain)
			{
				return;
			}
			CloseNonPinnedDrawnPanel();
			DetailsWindow.Instance.Show(this, item, false);
		}

		#region TreeView Messages

		private void m_ItemsTreeView_KeyDown(object sender, KeyEventArgs e)
		{
			// Runs the current mode's key action on the tree selection; OperateCurrentMode ignores
			// a null item.
			ItemInfo itemInfo = GetTreeSelectedItem();
			OperateCurrentMode(itemInfo, e.KeyCode);
		}

		private ItemInfo GetTreeSelectedItem()
		{
			ItemTreeNode node = m_ItemsTreeView.SelectedNode as ItemTreeNode;
			if (node == null)
				return null;
			return node.Item;
		}

		/// <summary>
		/// Returns a one-item list holding the parent's item when the parent is a chain. Returns
		/// null for a null node or a parent that is not a chain.
		/// </summary>
		private ItemList GetChainItemList(ItemTreeNode node)
		{
			if (node == null)
				return null;

			ItemTreeNode parentNode = node.Parent as ItemTreeNode;
			if (!parentNode.Item.IsChain)
			{
				return null;
			}
			ItemList list = new ItemList();
			list.Add(parentNode.Item);
			return list;
		}
		/// <summary>
		/// Gives the name of the item's parent in the tree. Returns an empty string when the item
		/// is not in the tree or its parent is not an item node; GetMultiItemControlsType uses that
		/// empty value to disable its menu entries.
		/// </summary>
		private string GetChainCaption(ItemInfo item)
		{
			ItemTreeNode fItemNode = FindItemInTreeView(item);
			if (fItemNode == null)
			{
				return "";
			}
			ItemTreeNode node = fItemNode.Parent as ItemTreeNode;
			if (node == null)
				return string.Empty;

			return node.Item.Name;
		}
		/// <summary>
		/// Returns null for null or non-chain items and when the core has no chain or no contents
		/// for the symbol.
		/// </summary>
		private ItemInfoList GetChainItems(ItemInfo itemi)
		{
			if (itemi == null)
				return null;

			if (!itemi.IsChain)
				return null;

			ItemInfoList items = new ItemInfoList();
			ChainNode cn = CoreClient.GetChain(itemi.Symbol);
			if (cn == null || cn.Content == null)
			{
				return null;
			}
            items.AddRange(cn.Content);
			return items;
		}
        #endregion

        #region Normal Public Methods
		public ItemChooserMode CurrentMode
		{
			get { return m_CurrentMode; }
			// Switching to FindMode or DetailsMode opens the popup when the box holds two or more
			// characters.
			set
			{
				m_CurrentMode = value;
				if (value == ItemChooserMode.FindMode || value == ItemChooserMode.DetailsMode)
				{
					if (m_SearchBox.Text.Length >= 2)
					{
						ShowSearchResults();
					}
				}
			}
		}
		/// <summary>
		/// The mode used for double-click and Return until something changes it. A
		/// FloatingPanelShown event with EventData1 true also sets it back to this value.
		/// </summary>
		private ItemChooserMode m_CurrentMode = ItemChooserMode.DetailsMode;
		private ItemInfoList m_SelectedItems = new ItemInfoList();
		#endregion

		#region ICommandDispatcher Members

		public void SetFocus()
		{
			m_SearchBox.Focus();
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
		}

		/// <summary>
		/// Records the item under the mouse now, and shows the menu from a 10 ms one-shot timer so
		/// the current mouse event finishes first.
		/// </summary>
		private void TimerShowMenu()
		{
			InitBeforeMenuClickValues();
			Timer t = new Timer();
			t.Tick += new EventHandler(Timer_Tick);
			t.Interval = 10;
			t.Start();
		}

		protected override void Timer_Tick(Object sender, EventArgs e)
		{
			// The timer stops and disposes itself on its first tick, so each request shows one
			// menu.
			Timer t = sender as Timer;
			if (t != null)
			{
				t.Stop();
				t.Dispose();
			}

			Point p = Control.MousePosition;
			p = this.PointToClient(p);

			Control child = GetChildAtPoint(p);
			// Over the cluster control, that control's "Main" menu is shown. Anywhere else the
			// menu is "Chain" or "Item" for the recorded item, or "Empty" when no item was under
			// the mouse.
			if (child == m_ClusterControl)
			{
				p = m_ClusterControl.PointToClient(Control.MousePosition);
				m_ClusterControl.ShowMenu("Main", p);
			}
			else
			{
				string menuName = "Empty";
				if (m_MenuSelectedItem != null)
				{
					if (m_MenuSelectedItem.IsChain)
						menuName = "Chain";
					else
						menuName = "Item";
				}

				ShowMenu(menuName, p);
			}
		}

		bool AnySingleItemControl
		{
			// True whenever the static list of single-item control types is non-empty.
			get { return (singleItemControlTypes != null && singleItemControlTypes.Length > 0); }
		}

		bool AnyMultiItemControl
		{
			get { return (multiItemControlTypes != null && multiItemControlTypes.Length > 0); }
		}

		public override bool AnyRelatedItem
		{
			get { return HasRelatedItems(m_MenuSelectedItem); }
		}

		bool AnyTextToSearch
		{
			get { return m_SearchBox.Text.Length > 0; }
		}

		bool IsYahooChain
		{
			get { return m_MenuSelectedItem != null && m_MenuSelectedItem.Symbol == (rx_i)"^#?yahoo"; }
		}

		public override Item GetActiveItem()
		{
			return m_MenuSelectedItem;
		}
		/// <summary>
		/// Over a visible popup, the menu item is the first selected row; CellMouseDown has already
		/// selected the clicked row. Otherwise the tree is hit-tested. The node found is selected
		/// so that OpenSingleControl, OpenMultiControl and FindInGrid act on it, and a non-chain
		/// item also becomes the item ExpandItem uses.
		/// </summary>
		private void InitBeforeMenuClickValues()
		{
			m_MenuSelectedItem = null;

			if (m_ItemsTreeView == null)
			{
				return;
			}

			Point pt = Control.MousePosition;

			if (m_SearchResultsGrid.Visible)
			{
				Point ptSearchResultGrid = m_SearchResultsGrid.PointToClient(pt);
				Rectangle isInSearchResultBox = m_SearchResultsGrid.ClientRectangle;
				if (isInSearchResultBox.Contains(ptSearchResultGrid))
				{
					m_MenuSelectedItem = m_SearchResults[m_SearchResultsGrid.SelectedRows[0].Index];
					return; //remain row is the not in search result grid
				}
			}
			Point pt1 = m_ItemsTreeView.PointToClient(pt);
			ItemTreeNode node = m_ItemsTreeView.HitTest(pt1).Node as ItemTreeNode;

			if (node == null)
			{
				return;
			}

			m_MenuSelectedItem = node.Item;
			// The menu's commands that act on the tree's selection (OpenSingleControl, OpenMultiControl, FindInGrid)
			// act on the node the menu is for.
			m_ItemsTreeView.SelectedNode = node;

			if (m_MenuSelectedItem.IsChain == false)
			{
				m_MajorItem = m_MenuSelectedItem;
			}
		}

		/// <summary>
		/// Makes one menu entry for each registered single-item control type, with a name, the
		/// command "OpenSingleControl(&lt;type&gt;)", and the control's text and image.
		/// </summary>
		private LanralinAttribsList GetSingleItemControlsType()
		{
			LanralinAttribsList mi = new LanralinAttribsList();
			int index = 0;

			foreach (string typeName in singleItemControlTypes)
			{
				MziControlDescription mcd = AceControlsManager.Instance.GetMziControlDescription(typeName);
				if (mcd != null)
				{
					Dictionary<string, object> filler = new Dictionary<string, object>();
					string compName = "OpenSingleControl" + typeName;
					string compCmd = "OpenSingleControl(" + typeName + ")";

					filler.Add("name", compName);
					filler.Add("command", compCmd);
					filler.Add("text", mcd.Name);
					filler.Add("image", mcd.Image);
					mi.Add(filler);

					++index;
				}

			}

			return mi;
		}

		/// <summary>
		/// Returns an empty list when no menu item was recorded. Each entry's text is the control
		/// name, a dash and the caption of the item's parent chain. The entry is enabled only when
		/// that caption is not empty.
		/// </summary>
		private LanralinAttribsList GetMultiItemControlsType()
		{
			LanralinAttribsList mi = new LanralinAttribsList();
			ItemInfo info = m_MenuSelectedItem;
			if (info == null)
				return mi;

			int index = 0;
			foreach (string typeName in multiItemControlTypes)
			{
				MziControlDescription mcd = AceControlsManager.Instance.GetMziControlDescription(typeName);

				if (mcd != null)
				{
					Dictionary<string, object> filler = new Dictionary<string, object>();
					string compName = "OpenMultiControl" + typeName;
					string compCmd = "OpenMultiControl(" + typeName + ")";
					string chainCaption = GetChainCaption(info);     //if it is null no item chooser is closed or item in search, bound only to selected item in tree

					filler.Add("name", compName);
					filler.Add("command", compCmd);
					filler.Add("text", mcd.Name + "-" + chainCaption);
					filler.Add("image", mcd.Image);
					filler.Add("enabled", (chainCaption != ""));
					mi.Add(filler);
					++index;
				}
			}

			return mi;
		}

		public LanralinAttribsList GetRelatedItems()
		{
			// Related items for the item recorded when the menu was opened.
			return GetRelatedItemsForItem(m_MenuSelectedItem);
		}

		/// <summary>
		/// Dispatches context-menu commands by name; unknown commands go to the base class.
		/// </summary>
		public override void MenuClick(string component, string cmd, string parm)
		{
			switch (cmd)
			{
				case "CopyStringToClipboard":
					if (m_MenuSelectedItem != null)
					{
						CopyStringToClipboard(m_MenuSelectedItem.Symbol);
					}
					break;

				case "Clear":
					Clear();

					break;

				case "collapseItem":
					collapseItem();

					break;

				// ExpandItem uses the menu item when there is one, otherwise the last major item.
				// When there is neither, the command goes to the base class.
				case "ExpandItem":
					if (m_MenuSelectedItem != null)
					{
						m_MajorItem = m_MenuSelectedItem;
					}
					if (m_MajorItem != null)
					{
						ExpandItem();
						break;
					}
					base.MenuClick(component, cmd, parm);

					break;

				case "OpenSingleControl":
					OpenSingleControl(parm);

					break;

				case "OpenMultiControl":
					OpenMultiControl(parm);

					break;

                case "FindInGrid":
					FindInGrid();

					break;

				case "ShowRelatedItemsRTGrid":
				case "ShowRelatedItem":
					ItemMenuClick(m_MenuSelectedItem, component, cmd, parm);
					break;
				case "AddYahooItem":
					AddYahooItem();
					break;

				default:
					base.MenuClick(component, cmd, parm);

					break;
			}
		}

		
		private void AddYahooItem()
		{
			// Opens the dialog named by this type name, owned by the notebook window that holds
			// this control.
			MziDialogLoader.Open(MziNotebook.GetWindow(this), "Solvelin.Ace.UI.YahooItemForm");
		}
		#endregion

		#region InitializeComponent

		/// <summary>
		/// InitializeComponent
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources =
				new System.ComponentModel.ComponentResourceManager(typeof(ItemChooser));
			DataGridViewCellStyle dataGridViewCellStyle1 = new DataGridViewCellStyle();
			this.m_ItemsTreeView = new TreeViewMultiSelect();
			this.panel1 = new System.Windows.Forms.Panel();
			this.m_SearchBox = new MyRichTextBox();
			this.m_HiddenSearchBox = new MyRichTextBox();
			this.m_SearchResultsGrid = new DataGridViewWithKeys();
			this.m_ItemType = new System.Windows.Forms.DataGridViewImageColumn();
			this.m_ItemName = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.m_ItemRate = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.m_ItemRateChange = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.m_ItemSymbol = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.m_Splitter = new System.Windows.Forms.Splitter();
			this.m_ClusterControl = new ClusterControl();
			this.panel1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.m_SearchResultsGrid)).BeginInit();
			this.SuspendLayout();
			// 
			// m_ItemsTreeView
			// 
			this.m_ItemsTreeView.AllowDrop = true;
			this.m_ItemsTreeView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.m_ItemsTreeView.HideSelectionOnLeave = false;
			this.m_ItemsTreeView.Indent = 15;
			this.m_ItemsTreeView.Location = new System.Drawing.Point(0, 27);
			this.m_ItemsTreeView.Name = "m_ItemsTreeView";
			this.m_ItemsTreeView.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
			this.m_ItemsTreeView.RightToLeftLayout = true;
			this.m_ItemsTreeView.ShowNodeToolTips = true;
			this.m_ItemsTreeView.ShowRootLines = false;
			this.m_ItemsTreeView.Size = new System.Drawing.Size(218, 190);
			this.m_ItemsTreeView.TabIndex = 1;
			this.m_ItemsTreeView.NodeMouseDoubleClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.m_ItemsTreeView_NodeMouseDoubleClick);
			this.m_ItemsTreeView.NodeMouseHover += new System.Windows.Forms.TreeNodeMouseHoverEventHandler(this.m_ItemsTreeView_NodeMouseHover);
			// 
			// panel1
			// 
			this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.panel1.Controls.Add(this.m_SearchBox);
			this.panel1.Controls.Add(this.m_HiddenSearchBox);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
			this.panel1.Location = new System.Drawing.Point(0, 0);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(218, 27);
			this.panel1.TabIndex = 0;
			this.panel1.TabStop = true;
			// 
			// m_SearchBox
			// 
			this.m_SearchBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this.m_SearchBox.Location = new System.Drawing.Point(0, 0);
			this.m_SearchBox.Multiline = false;
			this.m_SearchBox.Name = "m_SearchBox";
			this.m_SearchBox.Size = new System.Drawing.Size(191, 25);
			this.m_SearchBox.TabIndex = 1;
			this.m_SearchBox.Text = "";
			this.m_SearchBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.m_SearchBox_KeyDown);
			this.m_SearchBox.MouseClick += new System.Windows.Forms.MouseEventHandler(this.m_SearchBox_MouseClick);
			// 
			// m_HiddenSearchBox
			// 
			this.m_HiddenSearchBox.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right);
			this.m_HiddenSearchBox.Location = new System.Drawing.Point(0, 2);
			this.m_HiddenSearchBox.Name = "m_HiddenSearchBox";
			this.m_HiddenSearchBox.Size = new System.Drawing.Size(191, 20);
			this.m_HiddenSearchBox.TabIndex = 3;
			this.m_HiddenSearchBox.TabStop = false;
			this.m_HiddenSearchBox.Text = "";
			this.m_HiddenSearchBox.Visible = false;
			// 
			// m_SearchResultsGrid
			// 
			this.m_SearchResultsGrid.AllowUserToAddRows = false;
			this.m_SearchResultsGrid.AllowUserToDeleteRows = false;
			this.m_SearchResultsGrid.AllowUserToResizeRows = false;
			this.m_SearchResultsGrid.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right);
			this.m_SearchResultsGrid.AutoSizeRowsMode = System.Windows.Forms.DataGridViewAutoSizeRowsMode.AllCells;
			this.m_SearchResultsGrid.BackgroundColor = System.Drawing.SystemColors.Window;
			this.m_SearchResultsGrid.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.None;
			this.m_SearchResultsGrid.ColumnHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.None;
			this.m_SearchResultsGrid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.m_SearchResultsGrid.ColumnHeadersVisible = false;
			this.m_SearchResultsGrid.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.m_ItemType,
            this.m_ItemRate,
            this.m_ItemRateChange,
            this.m_ItemName,
            this.m_ItemSymbol});
			dataGridViewCellStyle1.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
			dataGridViewCellStyle1.BackColor = System.Drawing.SystemColors.Window;
			dataGridViewCellStyle1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 177);
			dataGridViewCellStyle1.ForeColor = System.Drawing.SystemColors.ControlText;
			dataGridViewCellStyle1.SelectionBackColor = System.Drawing.SystemColors.MenuHighlight;
			dataGridViewCellStyle1.SelectionForeColor = System.Drawing.SystemColors.Window;
			dataGridViewCellStyle1.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
			this.m_SearchResultsGrid.DefaultCellStyle = dataGridViewCellStyle1;
			this.m_SearchResultsGrid.Location = new System.Drawing.Point(0, 39);
			this.m_SearchResultsGrid.Name = "m_SearchResultsGrid";
			this.m_SearchResultsGrid.ReadOnly = true;
			this.m_SearchResultsGrid.RowHeadersVisible = false;
			this.m_SearchResultsGrid.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.m_SearchResultsGrid.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
			this.m_SearchResultsGrid.Size = new System.Drawing.Size(215, 311);
			this.m_SearchResultsGrid.TabIndex = 0;
			this.m_SearchResultsGrid.TabStop = false;
			this.m_SearchResultsGrid.Visible = false;
			this.m_SearchResultsGrid.CellMouseLeave += new System.Windows.Forms.DataGridViewCellEventHandler(this.m_SearchResultsGrid_CellMouseLeave);
			this.m_SearchResultsGrid.CellMouseMove += new System.Windows.Forms.DataGridViewCellMouseEventHandler(this.m_SearchResultsGrid_CellMouseMove);
			this.m_SearchResultsGrid.CellFormatting += new System.Windows.Forms.DataGridViewCellFormattingEventHandler(this.m_SearchResultsGrid_CellFormatting);
			this.m_SearchResultsGrid.CellMouseEnter += new System.Windows.Forms.DataGridViewCellEventHandler(this.m_SearchResultsGrid_CellMouseEnter);
			// 
			// m_ItemType
			// 
			this.m_ItemType.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCellsExceptHeader;
			this.m_ItemType.HeaderText = " ";
			this.m_ItemType.Name = "m_ItemType";
			this.m_ItemType.ReadOnly = true;
			this.m_ItemType.Width = 5;
			// 
			// m_ItemName
			// 
			this.m_ItemName.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCellsExceptHeader;
			this.m_ItemName.HeaderText = " ";
			this.m_ItemName.Name = "m_ItemName";
			this.m_ItemName.ReadOnly = true;
			this.m_ItemName.Resizable = System.Windows.Forms.DataGridViewTriState.True;
			this.m_ItemName.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
			this.m_ItemName.Width = 5;
			// 
			// m_ItemRate
			// 
			this.m_ItemRate.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
			this.m_ItemRate.HeaderText = " ";
			this.m_ItemRate.Name = "m_ItemRate";
			this.m_ItemRate.ReadOnly = true;
			this.m_ItemRate.Resizable = System.Windows.Forms.DataGridViewTriState.True;
			this.m_ItemRate.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
			this.m_ItemRate.Width = 60;
			// 
			// m_ItemRateChange
			// 
			this.m_ItemRateChange.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
			this.m_ItemRateChange.HeaderText = " ";
			this.m_ItemRateChange.Name = "m_ItemRateChange";
			this.m_ItemRateChange.ReadOnly = true;
			this.m_ItemRateChange.Resizable = System.Windows.Forms.DataGridViewTriState.True;
			this.m_ItemRateChange.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
			this.m_ItemRateChange.Width = 64;
			// 
			// m_ItemSymbol
			// 
			this.m_ItemSymbol.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCellsExceptHeader;
			this.m_ItemSymbol.HeaderText = " ";
			this.m_ItemSymbol.Name = "m_ItemSymbol";
			this.m_ItemSymbol.ReadOnly = true;
			this.m_ItemSymbol.Resizable = System.Windows.Forms.DataGridViewTriState.True;
			this.m_ItemSymbol.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
			this.m_ItemSymbol.Width = 5;
			// 
			// m_Splitter
			// 
			this.m_Splitter.Dock = System.Windows.Forms.DockStyle.Bottom;
			// 
			// m_ClusterControl
			// 
			this.m_ClusterControl.AllowDrop = true;
			this.m_ClusterControl.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this.m_ClusterControl.BackColor = System.Drawing.Color.Wheat;
			this.m_ClusterControl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.m_ClusterControl.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.m_ClusterControl.Location = new System.Drawing.Point(0, 217);
			this.m_ClusterControl.Name = "m_ClusterControl";
			this.m_ClusterControl.Size = new System.Drawing.Size(218, 150);
			this.m_ClusterControl.TabIndex = 2;
			// 
			// ItemChooser
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.m_SearchResultsGrid);
			this.Controls.Add(this.m_ItemsTreeView);
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.m_Splitter);
			this.Controls.Add(this.m_ClusterControl);
			this.Name = "ItemChooser";
			this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
			this.Size = new System.Drawing.Size(218, 367);
			this.panel1.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.m_SearchResultsGrid)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion
	}
}
