/*
 * Provides a right-to-left chooser control that lists accounts and lets the user search them.
 * Accounts are loaded lazily from the AceBase.GetAllAccounts XML into m_AccountsList, whose order
 * matches the list box rows. ProcessResult drops that list when a newer update timestamp arrives,
 * and HandleAccountsRefresh then reloads it on the AceBar thread. Typing two or more characters
 * fills m_SearchResults and shows a suggestion grid under the search box. Double-click, Enter or
 * drag on the list or the grid picks an account; SetAccount either hands it back to the
 * originating control or opens it in a portfolio grid.
 */
using Solvelin.Ace;
using Lanralin.Core;
using Lanralin.CoreClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Lanralin;
using System.ComponentModel;
using System.Xml.Linq;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Drawing.Design;
using System.Xml.XPath;
using System.Globalization;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Derives from ChooserBase, which supplies the inherited m_OriginatingControl, ActiveStatus
    /// and HandleChooserDoubleClick used below; the attributes register the control with the
    /// surrounding framework as a chooser.
    /// </summary>
    [TypeConverter(typeof(MziControlTypeConverter))]
    [MziControl("חשבון", "בחירת חשבון", "AccountChooser.png", MziControlUsage.Chooser)]
    [ObjectBrowserUsage(ObjectBrowserUsage.Chooser)]
    [DrawnPanelOrder(-1)]
    [AceBridge(AceBridgeType.ExternalChooser)]
    public class AccountChooser : ChooserBase
    {
        #region embedded types
        #endregion

        #region members
        /// <summary>
        /// Accounts in the same order as the list box rows, so a list box index is used directly as
        /// an index here. Null means not loaded yet or dropped by ProcessResult.
        /// </summary>
        private List<Account> m_AccountsList;
        private DragSourceHelper m_ListDragSourceHelper;
        private DragSourceHelper m_SearchResultsGridDragSourceHelper;
        /// <summary>
        /// Current suggestions backing the grid. Grid row indices map straight into this list, so
        /// it is replaced only in SetSearchResults, with the DataSource detached first.
        /// </summary>
        private List<Account> m_SearchResults = new List<Account>();
        private Language m_InputLanguage = Language.Hebrew;
        private LanguageManager m_LanguageManager;
        /// <summary>
        /// Cached so that repeated refreshes marshalled through BeginInvoke reuse one delegate
        /// instance.
        /// </summary>
        private VoidDelegateVoid m_PopulateAccountsDelegate;
        /// <summary>
        /// Caps the number of rows used to size the suggestion popup; further results are reached
        /// by scrolling.
        /// </summary>
        private const int MaxSearchSuggestionsRows = 10;
        /// <summary>
        /// Form whose InputLanguageChanged is currently hooked. Non-null means hooked, so the
        /// handler is attached at most once until OnControlActivate resets it.
        /// </summary>
        private Form m_LanguageHookForm;
        /// <summary>
        /// Selection requested through the Account setter before the list was loaded;
        /// PopulateAccounts applies it and then clears it.
        /// </summary>
        private Account m_AccountToSelect;
        /// <summary>
        /// Newest accounts update seen in ProcessResult. It starts at DateTime.MinValue, so the
        /// first parsed timestamp later than that invalidates the list.
        /// </summary>
        private DateTime m_LastAccountsChanged;

        private ListBox m_AccountsListBox;
        private Panel panel1;
        private MyRichTextBox m_SearchBox;
        private DataGridViewWithKeys m_SearchResultsGrid;
        private DataGridViewTextBoxColumn m_AccountName;
        private DataGridViewTextBoxColumn m_AccountId;
        #endregion

        #region constructor and overrides
        /// <summary>
        /// Everything after InitializeComponent is skipped in design mode, so the designer neither
        /// subscribes to application events nor builds drag helpers. The search box starts in
        /// he-IL, matching the Hebrew default of m_InputLanguage.
        /// </summary>
        public AccountChooser()
        {
            InitializeComponent();
            if (InDesignMode)
                return;
            // Removed again in Dispose(true), so the application stops calling into a disposed
            // control.
            MziGui.Application.AceApplicationEvent += HandleAceApplicationEvent;

            m_AccountsListBox.DoubleClick += new EventHandler(m_AccountsList_DoubleClick);

            m_ListDragSourceHelper = new DragSourceHelper(m_AccountsListBox);
            m_ListDragSourceHelper.BeforeStartDrag += new DragSourceHelperEventHandler(m_ListDragSourceHelper_BeforeStartDrag);

            m_SearchBox.TextChanged += new EventHandler(HandleSearchBoxTextChanged);
            m_SearchBox.GotFocus += new EventHandler(m_SearchBox_GotFocus);
            m_SearchBox.LostFocus += new EventHandler(m_SearchBox_LostFocus);

            m_SearchResultsGrid.Visible = false;
            m_SearchResultsGrid.AutoGenerateColumns = false;
            m_SearchResultsGrid.MultiSelect = false;
            m_SearchResultsGrid.CellDoubleClick += new DataGridViewCellEventHandler(m_SearchResultsGrid_CellDoubleClick);
            m_SearchResultsGrid.CellMouseDown += new DataGridViewCellMouseEventHandler(m_SearchResultsGrid_CellMouseDown);

            m_SearchResultsGridDragSourceHelper = new DragSourceHelper(m_SearchResultsGrid);
            m_SearchResultsGridDragSourceHelper.BeforeStartDrag += new DragSourceHelperEventHandler(m_SearchResultsGridDragSourceHelper_BeforeStartDrag);

            m_SearchResultsGrid.CellBorderStyle = DataGridViewCellBorderStyle.SingleVertical;

            m_LanguageManager = new LanguageManager();

            m_LanguageManager.SetLanguage(m_SearchBox, new LanguageSelection("he-IL"));
        }

        /// <summary>
        /// Reloads the list on the UI thread. When AceBar needs invoking, PopulateAccounts is
        /// queued there asynchronously; otherwise, including when there is no AceBar, it runs at
        /// once on the calling thread.
        /// </summary>
        private void HandleAccountsRefresh()
        {
            if (m_PopulateAccountsDelegate == null)
                m_PopulateAccountsDelegate = new VoidDelegateVoid(PopulateAccounts);

            var bar = MziGui.Application.AceBar;
            if (bar != null && bar.InvokeRequired)
                bar.BeginInvoke(m_PopulateAccountsDelegate);
            else
                PopulateAccounts();
        }

        void HandleAceApplicationEvent(object sender, AceApplicationEventArgs e)
        {
            // Only a floating article that hosts this control matters. It loads the accounts on
            // first show and puts the cursor in the search box with its text selected, so typing
            // overwrites it.
            if (e.EventType != AceApplicationEventType.FloatingArticleCreated)
                return;

            var panel = e.EventData as DrawnPanel;
            if (DrawnPanel.GetDrawnPanel(this) != panel)
                return;

            // Lazy load: the list is null until the control is first shown or after ProcessResult
            // has invalidated it.
            if (m_AccountsList == null)
                PopulateAccounts();

            m_SearchBox.Focus();
            m_SearchBox.SelectAll();
        }

        /// <summary>
        /// Supplies drag data for the selected list box row. The index is checked against
        /// m_AccountsList because that list may be null after invalidation. The drag is cancelled
        /// when no valid row is selected.
        /// </summary>
        void m_ListDragSourceHelper_BeforeStartDrag(object sender, DragSourceHelperEventArgs e)
        {
            Account item = null;
            int index = m_AccountsListBox.SelectedIndex;
            if (m_AccountsList != null && index >= 0 && index < m_AccountsList.Count)
                item = m_AccountsList[index];

            if (item == null)
            {
                e.Cancel = true;
                return;
            }

            DataObject data = GetDragObject(item);
            e.Data = data;
        }

        /// <summary>
        /// Builds drag data that carries a Context with the account Id and an empty ItemList. The
        /// plain text is the Name, or the Id when the Name is null or empty.
        /// </summary>
        static DataObject GetDragObject(Account acc)
        {
            var context = new Context(acc.Id);
            var data = CommonDragArgs.MakeData(new ItemList(), context);
            if (!string.IsNullOrEmpty(acc.Name))
                data.SetText(acc.Name);
            else
                data.SetText(acc.Id);

            return data;
        }

        /// <summary>
        /// Filters locally on every text change. Fewer than two characters, an unloaded list, no
        /// matches or more than 500 matches all hide the grid. For example, typing "12" tests each
        /// account's Name and Id; if three accounts match, a three-row popup appears.
        /// </summary>
        void HandleSearchBoxTextChanged(object sender, EventArgs e)
        {
            string text = m_SearchBox.Text;
            if (text.Length < 2 || m_AccountsList == null)
            {
                m_SearchResultsGrid.Visible = false;
                return;
            }

            // Regex.Escape turns metacharacters such as '.' or '(' into escaped forms before the
            // text is used in the comparisons below.
            text = Regex.Escape(text);

            var results = new List<Account>();
            foreach (var item in m_AccountsList)
            {
                if (item.Name == (rx)text || item.Id == (rx)text)
                {
                    results.Add(item);
                }
            }

            if (results.Count == 0 || results.Count > 500)
            {
                m_SearchResultsGrid.Visible = false;
                return;
            }

            SetSearchResults(results);

            m_SearchResultsGrid.Visible = true;
        }

        /// <summary>
        /// Binds the new results and places the popup just under the search box, as wide as the
        /// box. Its height is the sum of the heights of the first rows, up to ten, plus 2. With
        /// 20-pixel rows, 3 results give 62 pixels and 40 results give 202 pixels with scrolling.
        /// If the popup would pass the control's bottom, it is shrunk to this.Height minus its Top.
        /// </summary>
        void SetSearchResults(List<Account> accounts)
        {
            // Detaching first makes the grid drop the rows of the old list before m_SearchResults
            // is swapped, because CellFormatting reads m_SearchResults by row index.
            m_SearchResultsGrid.DataSource = null;

            m_SearchResults = accounts;
            // SortSearchResults changes nothing, so results keep the m_AccountsList order.
            SortSearchResults();
            m_SearchResultsGrid.DataSource = m_SearchResults;

            int visible = Math.Min(MaxSearchSuggestionsRows, m_SearchResults.Count);
            m_SearchResultsGrid.Left = panel1.Left + m_SearchBox.Left;
            m_SearchResultsGrid.Top = panel1.Top + m_SearchBox.Bottom + 1;
            m_SearchResultsGrid.Width = m_SearchBox.Width;

            int height = 0;
            for (int i = 0; i < visible; i++)
                height += m_SearchResultsGrid.Rows[i].Height;

            height += 2;

            m_SearchResultsGrid.Height = height;

            if (m_SearchResultsGrid.Bottom > this.Bottom)
                m_SearchResultsGrid.Height = this.Height - m_SearchResultsGrid.Top;
        }

        void SortSearchResults()
        {
            // NOT SORTING
        }

        /// <summary>
        /// On first activation the language hook is rebuilt, so it follows whichever form now hosts
        /// the control. The old form's handler is removed before the field is cleared, so
        /// SetInputLanguageEvent can attach to the current form.
        /// </summary>
        protected override void OnControlActivate(bool firstTime)
        {
            base.OnControlActivate(firstTime);

            if (firstTime)
            {
                if (m_LanguageHookForm != null)
                    m_LanguageHookForm.InputLanguageChanged -= HandleInputLanguageChanged;

                // reset the language hook
                m_LanguageHookForm = null;
                SetInputLanguageEvent();
                m_SearchBox.Focus();
            }
        }

        /// <summary>
        /// Hooks language changes on focus as well, because FindForm can return null before the
        /// control is placed on a form. Selecting all text lets a new search replace the old one.
        /// </summary>
        void m_SearchBox_GotFocus(object sender, EventArgs e)
        {
            SetInputLanguageEvent();
            m_SearchBox.SelectAll();
        }

        void SetInputLanguageEvent()
        {
            // already hooked?
            if (m_LanguageHookForm != null)
                return;

            var form = this.FindForm();
            if (form == null)
            {
                Logger.WriteInfo("AccountChooser: control has no parent form");
                return;
            }

            form.InputLanguageChanged += HandleInputLanguageChanged;
            m_LanguageHookForm = form;
        }

        /// <summary>
        /// Mirrors keyboard layout switches into InputLanguage, but only while the search box has
        /// focus. Cultures other than en-US and he-IL leave the property unchanged, yet still raise
        /// OnPropertyChanged.
        /// </summary>
        void HandleInputLanguageChanged(object sender, InputLanguageChangedEventArgs e)
        {
            if (!m_SearchBox.Focused)
                return;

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

        /// <summary>
        /// Left empty so the base double-click behaviour does not run; double-clicks are handled by
        /// the list box and grid handlers instead.
        /// </summary>
        protected override void HandleDoubleClick(object sender, EventArgs e)
        {
        }

        #endregion

        #region root control stuff
        #endregion

        #region children management
        #endregion

        #region style
        /// <summary>
        /// Applies the skin's draw style to the control and copies it onto the list box and the
        /// search box. The suggestion grid takes its own AutoComplete styles.
        /// </summary>
        protected override void OnSkinChanged()
        {
            DrawStyle ds = AceSkinManager.Instance.CurrentSkin.GetDrawStyle(this);
            this.BackColor = ds.BackColor;
            this.ForeColor = ds.ForeColor;
            this.Font = ds.Font;

            m_AccountsListBox.BackColor = this.BackColor;
            m_AccountsListBox.ForeColor = this.ForeColor;
            m_AccountsListBox.Font = this.Font;

            m_SearchBox.BackColor = this.BackColor;
            m_SearchBox.ForeColor = this.ForeColor;
            m_SearchBox.Font = this.Font;

            SetSearchResultsColors();
        }

        /// <summary>
        /// Normal rows use the AutoComplete/ style and selected rows use AutoComplete/Selected;
        /// gridlines take the normal foreground colour.
        /// </summary>
        void SetSearchResultsColors()
        {
            DrawStyle ds = GetDrawStyle("AutoComplete/");
            m_SearchResultsGrid.BackgroundColor = ds.BackColor;
            m_SearchResultsGrid.ForeColor = ds.ForeColor;
            m_SearchResultsGrid.Font = ds.Font;

            m_SearchResultsGrid.RowTemplate.DefaultCellStyle.BackColor = ds.BackColor;
            m_SearchResultsGrid.RowTemplate.DefaultCellStyle.ForeColor = ds.ForeColor;
            m_SearchResultsGrid.RowTemplate.DefaultCellStyle.Font = ds.Font;
            m_SearchResultsGrid.GridColor = ds.ForeColor;

            ds = GetDrawStyle("AutoComplete/Selected");
            m_SearchResultsGrid.RowTemplate.DefaultCellStyle.SelectionBackColor = ds.BackColor;
            m_SearchResultsGrid.RowTemplate.DefaultCellStyle.SelectionForeColor = ds.ForeColor;
        }
        #endregion

        #region clean up

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                MziGui.Application.AceApplicationEvent -= HandleAceApplicationEvent;
            }

            base.Dispose(disposing);
        }
        #endregion

        #region private methods
        /// <summary>
        /// Rebuilds the list from AceBase.GetAllAccounts. When both parts exist, each row is the
        /// Id, then " - ", the U+200F right-to-left mark and a space, then the Name; otherwise the
        /// row is whichever part is present. For Id 123 and Name Cash, the row reads 123 - Cash
        /// with the mark before Cash. Rows follow m_AccountsList order, which the index-based
        /// lookups elsewhere rely on.
        /// </summary>
        void PopulateAccounts()
        {
            m_AccountsListBox.Items.Clear();

            var elm = AceBase.GetAllAccounts();

            m_AccountsList = GetAccountsFromXml(elm);

            if (m_AccountsList == null)
                return;

            var rows = new string[m_AccountsList.Count];
            for (int i = 0; i < m_AccountsList.Count; i++)
            {
                var acc = m_AccountsList[i];

                string row = acc.Id;
                if (!string.IsNullOrEmpty(acc.Name))
                {
                    if (!string.IsNullOrEmpty(row))
                        row += string.Format(" - \u200f ");

                    row += acc.Name;
                }

                rows[i] = row;
            }

            m_AccountsListBox.Items.AddRange(rows);

            // Applied only after AddRange, because the Account setter checks the index against the
            // list box item count.
            this.Account = m_AccountToSelect;
            m_AccountToSelect = null;
        }

        /// <summary>
        /// Reads the Id and Name attributes of each Account child. Accounts with an empty Id are
        /// logged and skipped, unless their Name is the none marker. Attributes are read with
        /// .Value directly, so an element missing either attribute throws a NullReferenceException.
        /// </summary>
        List<Account> GetAccountsFromXml(XElement xel)
        {
            var retVal = new List<Account>();

            foreach (var child in xel.Elements("Account"))
            {
                var account = new Account();
                account.Id = child.Attribute("Id").Value;
                account.Name = child.Attribute("Name").Value;

                if (string.IsNullOrEmpty(account.Id))
                {
                    // an account with an empty ID is accepted only when it is the "none" account
                    if (account.Id == null || account.Name != "ללא")
                    {
                        AceLogger.WriteError("GetAccounts() - got an empty account");
                        continue;
                    }
                }

                retVal.Add(account);
            }

            return retVal;
        }
        #endregion

        #region event handlers
        /// <summary>
        /// Acts only while the list box rows still match m_AccountsList one to one. A count
        /// mismatch means the selected index may not point at the right account.
        /// </summary>
        void m_AccountsList_DoubleClick(object sender, EventArgs e)
        {
            if (m_AccountsListBox.SelectedIndex < 0 || m_AccountsList == null || m_AccountsListBox.Items.Count != m_AccountsList.Count)
                // not found or the accounts list has to be updated
                return;

            var account = m_AccountsList[m_AccountsListBox.SelectedIndex];

            SetAccount(account);
        }

        /// <summary>
        /// With an originating control set, the account goes back through HandleChooserDoubleClick;
        /// otherwise a portfolio grid is opened for it.
        /// </summary>
        void SetAccount(Account account)
        {
            if (m_OriginatingControl != null)
                HandleChooserDoubleClick(account);
            else
                OpenHoldingsGrid(account);
        }

        /// <summary>
        /// Opens a floating FastGrid article with a single item "#" and the default "portfolios"
        /// fields, then sets its Context to the account Id. A null account or an empty Id, as with
        /// the none account, opens nothing. A result that is not an AceRTControlBase is logged and
        /// left alone.
        /// </summary>
        void OpenHoldingsGrid(Account account)
        {
            if (account == null || string.IsNullOrEmpty(account.Id))
                return;

            var itemList = new ItemList();
            itemList.Add(new Item("#"));

            // get the portfolios default columns from Core and merge them with our requested context
            var fieldList = AceBase.GetDefaultFields("portfolios");

            var res = AceBase.OpenFloatingArticle(MziMesh.GetMesh(this), "Solvelin.Ace.UI.FastGrid", itemList, null, fieldList) as AceRTControlBase;
            if(res == null)
            {
                AceLogger.WriteError("Failed to open portfolio grid from account chooser");
                return;
            }

            res.Context = new Context(account.Id);
        }

        /// <summary>
        /// A click inside the search box closes the suggestion popup.
        /// </summary>
        void m_SearchBox_MouseClick(object sender, MouseEventArgs e)
        {
            m_SearchResultsGrid.Visible = false;
        }

        void m_SearchBox_DoubleClick(object sender, EventArgs e)
        {
            m_SearchResultsGrid.Visible = true;
        }

        /// <summary>
        /// Drives the popup from the search box. Enter with exactly one selected grid row picks
        /// that row and suppresses the key; any other Enter just shows the grid. While the grid is
        /// visible, Escape hides it. Down, Up, PageDown and PageUp are forwarded to the grid, so
        /// the selection moves while focus stays in the text box; only Up and Down also set
        /// SuppressKeyPress.
        /// </summary>
        void m_SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                if (m_SearchResultsGrid.Visible && m_SearchResultsGrid.SelectedRows.Count == 1)
                {
                    int row = m_SearchResultsGrid.SelectedRows[0].Index;
                    if (row < 0 || row >= m_SearchResults.Count)
                        return;

                    var res = m_SearchResults[row];

                    SetAccount(res);
                    m_SearchResultsGrid.Visible = false;

                    e.SuppressKeyPress = true;
                    return;
                }
                else
                    m_SearchResultsGrid.Visible = true;
            }

            if (!m_SearchResultsGrid.Visible)
                return;

            if (e.KeyCode == Keys.Escape)
            {
                m_SearchResultsGrid.Visible = false;
                return;
            }

            if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Up || e.KeyCode == Keys.PageDown || e.KeyCode == Keys.PageUp)
            {
                if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Up)
                    e.SuppressKeyPress = true;

                m_SearchResultsGrid.DispatchKeyPress(e);
            }
        }

        /// <summary>
        /// Hides the popup when focus leaves the search box, unless focus moved into the grid, so a
        /// click on a row can still be handled.
        /// </summary>
        void m_SearchBox_LostFocus(object sender, EventArgs e)
        {
            if (m_SearchResultsGrid.Focused)
                return;

            m_SearchResultsGrid.Hide();
        }

        /// <summary>
        /// Fills cells from m_SearchResults by row index and column name. The column names must
        /// stay m_AccountName and m_AccountId to match these cases.
        /// </summary>
        void m_SearchResultsGrid_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            var acc = m_SearchResults[e.RowIndex];
            switch (m_SearchResultsGrid.Columns[e.ColumnIndex].Name)
            {
                case "m_AccountName":
                    e.Value = acc.Name;
                    break;

                case "m_AccountId":
                    e.Value = acc.Id;
                    break;
            }
        }

        void m_SearchResultsGrid_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= m_SearchResults.Count)
                return;

            var acc = m_SearchResults[e.RowIndex];
            SetAccount(acc);

            m_SearchResultsGrid.Visible = false;
        }

        /// <summary>
        /// A right click selects the row under the mouse, so SelectedRows, which the drag and Enter
        /// handlers read, points at that row.
        /// </summary>
        void m_SearchResultsGrid_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                int row = e.RowIndex;
                if (row < 0 || row >= m_SearchResultsGrid.Rows.Count)
                    return;

                m_SearchResultsGrid.Rows[row].Selected = true;
            }
        }

        /// <summary>
        /// Sets a tooltip only for cells that are not fully visible. The rectangle clipped to the
        /// visible area (cutOverflow true) is compared with the unclipped one. Equal widths mean
        /// the whole cell shows, so the tooltip is cleared; otherwise it shows the full Name or Id.
        /// </summary>
        void m_SearchResultsGrid_CellMouseEnter(object sender, DataGridViewCellEventArgs e)
        {
            var res = m_SearchResults[e.RowIndex];
            var cell = m_SearchResultsGrid.Rows[e.RowIndex].Cells[e.ColumnIndex];
            var rect = m_SearchResultsGrid.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, true);

            if (m_SearchResultsGrid.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, false).Width == rect.Width)
            {
                cell.ToolTipText = null;
                return;
            }

            switch (m_SearchResultsGrid.Columns[e.ColumnIndex].Name)
            {
                case "m_AccountName":
                    cell.ToolTipText = res.Name;
                    break;

                case "m_AccountId":
                    cell.ToolTipText = res.Id;
                    break;

                default:
                    cell.ToolTipText = null;
                    break;
            }
        }

        void m_SearchResultsGrid_CellMouseLeave(object sender, DataGridViewCellEventArgs e)
        {
            m_SearchResultsGrid.Rows[e.RowIndex].Cells[e.ColumnIndex].ToolTipText = null;
        }

        /// <summary>
        /// Supplies drag data for the first selected grid row and names this control as the drag
        /// source. Unlike the list box handler, it leaves e.Cancel untouched when no valid row is
        /// selected.
        /// </summary>
        void m_SearchResultsGridDragSourceHelper_BeforeStartDrag(object sender, DragSourceHelperEventArgs e)
        {
            if (m_SearchResultsGrid == null || m_SearchResultsGrid.SelectedRows == null || m_SearchResultsGrid.SelectedRows.Count == 0)
                return;

            DataGridViewRow row = m_SearchResultsGrid.SelectedRows[0];
            if (row == null)
                return;

            var index = row.Index;
            if (index < 0 || index >= m_SearchResults.Count)
                return;

            var data = GetDragObject(m_SearchResults[index]);
            e.Data = data;
            e.DragSource = this;
        }
        #endregion

        #region properties
        /// <summary>
        /// Saved property holding the search box language. English maps to en-US and Hebrew to
        /// he-IL; that culture is applied to the search box, and the system input language is
        /// switched to match. Any other enum value only changes the stored value. Assigning the
        /// current value does nothing and raises no notification.
        /// </summary>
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
                    return;

                m_InputLanguage = value;

                string cultureString = null;
                switch (m_InputLanguage)
                {
                    case Language.English:
                        cultureString = "en-US";
                        break;
                    case Language.Hebrew:
                        cultureString = "he-IL";
                        break;
                }

                if (!string.IsNullOrEmpty(cultureString))
                {
                    // forward the language to the search box
                    m_LanguageManager.SetLanguage(m_SearchBox, new LanguageSelection(cultureString));

                    // in order for the OS hook to work properly we set the system language too (its not state - we dont save it)
                    System.Windows.Forms.InputLanguage.CurrentInputLanguage = System.Windows.Forms.InputLanguage.FromCulture(new System.Globalization.CultureInfo(cultureString));
                }

                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The getter maps the list box index into m_AccountsList, returning null when no valid row
        /// is selected. Setting before the accounts load stores the value for PopulateAccounts, and
        /// setting null clears the selection. Otherwise IndexOf compares by reference, because
        /// Account does not override Equals. Only an instance from the current m_AccountsList gets
        /// selected; any other value leaves the selection unchanged.
        /// </summary>
        public Account Account
        {
            get
            {
                var row = m_AccountsListBox.SelectedIndex;
                if (row < 0 || m_AccountsList == null || row >= m_AccountsList.Count)
                    return null;

                return m_AccountsList[row];
            }

            set
            {
                if(m_AccountsList == null)
                {
                    // save this to select it later on
                    m_AccountToSelect = value;
                    return;
                }

                if(value == null)
                {
                    m_AccountsListBox.SelectedIndex = -1;
                    return;
                }

                int index = m_AccountsList.IndexOf(value);
                if (index >= 0 && index < m_AccountsListBox.Items.Count)
                    m_AccountsListBox.SelectedIndex = index;
            }
        }
        #endregion

        #region Bridge handling
        /// <summary>
        /// Watches bridge results for a Providers/Account node with an Update timestamp. A
        /// timestamp newer than m_LastAccountsChanged drops the cached list. The list is reloaded
        /// at once if the control is active, otherwise on the next matching floating article event.
        /// Missing nodes, unparsable values and timestamps that are not newer change nothing.
        /// Exceptions are logged, not rethrown.
        /// </summary>
        public override void ProcessResult(XElement elm)
        {
            base.ProcessResult(elm);

            if(elm == null)
                return;

            try
            {
                var accountsProviderNode = elm.XPathSelectElement("Providers/Account");
                if (accountsProviderNode == null)
                    return;

                var updateAttr = accountsProviderNode.Attribute("Update");
                if (updateAttr == null)
                    return;

                DateTime update;
                if (DateTimeParser.TryParseExact(updateAttr.Value, out update))
                {
                    if (update > m_LastAccountsChanged)
                    {
                        // we got an update, set the last update and clear the accounts list
                        m_LastAccountsChanged = update;
                        m_AccountsList = null;
                        if (ActiveStatus)
                            HandleAccountsRefresh();
                    }
                }
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
            }
        }
        #endregion

        #region component designer
        /// <summary>
        /// Builds the layout: the search box fills a bordered panel docked at the top, and the list
        /// box fills the rest. The suggestion grid is added first, so it sits in front of both, and
        /// stays hidden until there are results.
        /// </summary>
        private void InitializeComponent()
        {
            DataGridViewCellStyle gridCellStyle = new DataGridViewCellStyle();
            this.panel1 = new Panel();
            this.m_SearchBox = new MyRichTextBox();
            this.m_AccountsListBox = new ListBox();
            this.m_SearchResultsGrid = new DataGridViewWithKeys();
            this.m_AccountName = new DataGridViewTextBoxColumn();
            this.m_AccountId = new DataGridViewTextBoxColumn();
            this.panel1.SuspendLayout();
            ((ISupportInitialize)(this.m_SearchResultsGrid)).BeginInit();
            this.SuspendLayout();
            // 
            // m_AccountsListBox
            // 
            this.m_AccountsListBox.Dock = DockStyle.Fill;
            this.m_AccountsListBox.FormattingEnabled = true;
            this.m_AccountsListBox.RightToLeft = RightToLeft.Yes;
            this.m_AccountsListBox.Location = new Point(0, 26);
            this.m_AccountsListBox.Name = "m_AccountsList";
            this.m_AccountsListBox.Size = new Size(276, 394);
            this.m_AccountsListBox.TabIndex = 0;
            // 
            // panel1
            // 
            this.panel1.BorderStyle = BorderStyle.FixedSingle;
            this.panel1.Controls.Add(this.m_SearchBox);
            this.panel1.Dock = DockStyle.Top;
            this.panel1.Location = new Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(276, 27);
            this.panel1.TabIndex = 0;
            this.panel1.TabStop = true;
            // 
            // m_SearchBox
            // 
            this.m_SearchBox.Dock = DockStyle.Fill;
            this.m_SearchBox.Location = new Point(0, 0);
            this.m_SearchBox.Multiline = false;
            this.m_SearchBox.Name = "m_SearchBox";
            this.m_SearchBox.Size = new Size(276, 25);
            this.m_SearchBox.TabIndex = 1;
            this.m_SearchBox.Text = "";
            this.m_SearchBox.MouseClick += new MouseEventHandler(this.m_SearchBox_MouseClick);
            this.m_SearchBox.KeyDown += new KeyEventHandler(this.m_SearchBox_KeyDown);
            // 
            // m_SearchResultsGrid
            // 
            this.m_SearchResultsGrid.AllowUserToAddRows = false;
            this.m_SearchResultsGrid.AllowUserToDeleteRows = false;
            this.m_SearchResultsGrid.AllowUserToResizeRows = false;
            this.m_SearchResultsGrid.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.m_SearchResultsGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCellsExceptHeader;
            this.m_SearchResultsGrid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            this.m_SearchResultsGrid.BackgroundColor = SystemColors.Window;
            this.m_SearchResultsGrid.CellBorderStyle = DataGridViewCellBorderStyle.None;
            this.m_SearchResultsGrid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            this.m_SearchResultsGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.m_SearchResultsGrid.ColumnHeadersVisible = false;
            this.m_SearchResultsGrid.Columns.AddRange(new DataGridViewColumn[] {
                this.m_AccountName,
                this.m_AccountId});
            gridCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            gridCellStyle.BackColor = SystemColors.Window;
            gridCellStyle.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 177);
            gridCellStyle.ForeColor = SystemColors.ControlText;
            gridCellStyle.SelectionBackColor = SystemColors.MenuHighlight;
            gridCellStyle.SelectionForeColor = SystemColors.Window;
            gridCellStyle.WrapMode = DataGridViewTriState.False;
            this.m_SearchResultsGrid.DefaultCellStyle = gridCellStyle;
            this.m_SearchResultsGrid.Location = new Point(0, 39);
            this.m_SearchResultsGrid.Name = "m_SearchResultsGrid";
            this.m_SearchResultsGrid.ReadOnly = true;
            this.m_SearchResultsGrid.RowHeadersVisible = false;
            this.m_SearchResultsGrid.ScrollBars = ScrollBars.Vertical;
            this.m_SearchResultsGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.m_SearchResultsGrid.Size = new Size(215, 311);
            this.m_SearchResultsGrid.TabIndex = 0;
            this.m_SearchResultsGrid.TabStop = false;
            this.m_SearchResultsGrid.Visible = false;
            this.m_SearchResultsGrid.CellFormatting += new DataGridViewCellFormattingEventHandler(this.m_SearchResultsGrid_CellFormatting);
            this.m_SearchResultsGrid.CellMouseEnter += new DataGridViewCellEventHandler(this.m_SearchResultsGrid_CellMouseEnter);
            this.m_SearchResultsGrid.CellMouseLeave += new DataGridViewCellEventHandler(this.m_SearchResultsGrid_CellMouseLeave);
            // 
            // m_AccountName
            // 
            this.m_AccountName.HeaderText = " ";
            this.m_AccountName.Name = "m_AccountName";
            this.m_AccountName.ReadOnly = true;
            this.m_AccountName.Resizable = DataGridViewTriState.True;
            this.m_AccountName.SortMode = DataGridViewColumnSortMode.NotSortable;
            this.m_AccountName.Width = 5;
            // 
            // m_AccountId
            // 
            this.m_AccountId.DefaultCellStyle.Alignment = DataGridViewContentAlignment.BottomRight;
            this.m_AccountId.HeaderText = " ";
            this.m_AccountId.Name = "m_AccountId";
            this.m_AccountId.ReadOnly = true;
            this.m_AccountId.Resizable = DataGridViewTriState.True;
            this.m_AccountId.SortMode = DataGridViewColumnSortMode.NotSortable;
            this.m_AccountId.Width = 5;
            // 
            // AccountChooser
            // 
            this.Controls.Add(this.m_SearchResultsGrid);
            this.Controls.Add(this.m_AccountsListBox);
            this.Controls.Add(this.panel1);
            this.Name = "AccountChooser";
            this.RightToLeft = RightToLeft.Yes;
            this.Size = new Size(276, 401);
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        #endregion
    }

    /// <summary>
    /// Holds one account parsed from the accounts XML. It has no Equals override, so list lookups
    /// such as IndexOf match by reference.
    /// </summary>
    public class Account
    {
        public string Id;
        public string Name;
    }
}
