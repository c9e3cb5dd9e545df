/*
 * Shows a company's financial report in a grid, with toolbar selectors for report section, column
 * view and period, and keeps linked controls in step through the financial-report sync. A change
 * to section or period on an active control with a company starts a background load. GetData asks
 * the data provider for the report kind, the available sections and the section table, and may
 * reset the chosen section. OnDataReceived and BindData then move the result to the UI thread,
 * bind it, and raise AvailableReportSectionsChanged if the section set changed. The grid's
 * contents can also be exported to a CSV file and opened, and skin changes restyle the grid and
 * toolbar.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Windows.Forms;
using System.Collections.Generic;

using Lanralin;
using Lanralin.Core;
using Solvelin.Ace;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// A company-linked report control whose data is held in an SaGrid placed in the content panel
    /// of a tool-strip container, with selectors in the bottom tool strip.
    /// </summary>
    [TypeConverter(typeof(MziControlTypeConverter))]
    [MziControlAttribute("דוח כספי", "דוח כספי", "__Portfolio.png", MziControlUsage.Normal, null, true)]
	[ToolBarLayout("קישורים", true, Edge.Left)]
	[DiscoveryLevel(-1)]
	[CorporationLinkControl]
    [NeededTool("Solvelin.Ace.UI.ItemChooser")]
    [AceBridge(AceBridgeType.Companies)]
	public class FinancialReportControl : CorporationCompanyControl
    {
        /// <summary>
        /// Raised from OnAvailableReportSectionsChanged, only after OnDataReceived finds that
        /// GetData loaded a section set that differs from the previous one.
        /// </summary>
        public event EventHandler AvailableReportSectionsChanged;

        #region Fields

        /// <summary>
        /// Created on the first GetCurrentCommands call for an active control, then reused; only
        /// its image is refreshed on later calls.
        /// </summary>
        private Solvelin.Ace.AceSimpleCommand m_ExportCommand;
        /// <summary>
        /// Name of the grid column whose cell holds the row's DPField; GetSyncValue reads it to
        /// fill the sync item's field name.
        /// </summary>
        private string m_FieldPropsColumnName = "FieldProperties";

        #endregion

        #region Constructors

        /// <summary>
        /// The order matters: InitializeComponent creates toolStripContainer1 and toolStrip1, and
        /// the grid and toolbar items are added to them afterwards.
        /// </summary>
        public FinancialReportControl()
            : base()
        {
            ControlType = CorpControlType.FinancialReport;

            InitializeComponent();

            // Grid defaults: gross amortization, report-coin display and accumulated periods;
            // PeriodMode reads and writes the period on the grid itself.
            m_Grid = new SaGrid();
            m_Grid.AmortMethod = AmortMethod.Gross;
            m_Grid.DisplayMode = DisplayMode.ReportCoin;
            m_Grid.PeriodMode = PeriodKind.Accumulated;
            m_Grid.SelectionChanged += M_Grid_SelectionChanged;

            toolStripContainer1.ContentPanel.Controls.Add(m_Grid);

            // The selectors find their target properties by name through reflection, so renaming
            // ReportSection or ColumnViewMode means updating these strings too.
            toolStrip1.Items.Add(new AceToolStripReportSectionSelector(this, this.GetType().GetProperty("ReportSection")));
            toolStrip1.Items.Add(new ToolStripSeparator());
            toolStrip1.Items.Add(new AceToolStripEnumComboBox(this, this.GetType().GetProperty("ColumnViewMode")));
        }

        #endregion


        #region Events


        /// <summary>
        /// Each user selection pushes a new ReportDragItem, built by GetSyncValue, to the controls
        /// linked under the financial-report sync name.
        /// </summary>
        private void M_Grid_SelectionChanged(object sender, EventArgs e)
        {
            // Selection changes that occur while the grid is binding are ignored, so linked
            // controls are not synced to a row in between states.
            if (m_Grid.InBind)
                return;

            Sync(AceBase.FinReportSyncName);
        }

        #region SA methods

        /// <summary>
        /// Null until GetData first loads a list; while it is null the ReportSection setter accepts
        /// any value.
        /// </summary>
        private List<ReportSection> m_AvailableReportSections;
        /// <summary>
        /// Set by GetData on the background worker and cleared by OnDataReceived, which then raises
        /// AvailableReportSectionsChanged on the UI thread.
        /// </summary>
        bool m_AvailableReportSectionsChanged;
        
        /// <summary>
        /// The report kind of the company loaded last; GetData compares it with a fresh query to
        /// decide whether to reload the section list.
        /// </summary>
        ReportKind m_ReportKind;

        /// <summary>
        /// Returns null when no row is selected or the named cell cannot be read.
        /// </summary>
        private object GetSelectedRowCellValue(string cellName)
        {
            // Only the first selected row is read, even when several are selected.
            DataGridViewSelectedRowCollection rows = m_Grid.SelectedRows;
            if (rows == null || rows.Count == 0)
                return null;
            try
            {
                return rows[0].Cells[cellName].Value;
            }
            catch
            {
                return null;                
            }
        }

        /// <summary>
        /// For the financial-report sync this builds a ReportDragItem from the selected row and the
        /// current period, section and column view; every other kind goes to the base class.
        /// </summary>
        public override object GetSyncValue(string kind)
        {
            if (kind == AceBase.FinReportSyncName)
            {
                ReportDragItem ri = new ReportDragItem();

                // The cast is outside the helper's try block, so the cell is expected to hold a
                // DPField or nothing.
                DPField field = (DPField)GetSelectedRowCellValue(m_FieldPropsColumnName); 
                if (field != null)
                {
                    ri.FieldName = field.Symbol;
                    object tmp = GetSelectedRowCellValue("title");
                    // The row title is used as the caption when present; otherwise the field
                    // symbol is used.
                    ri.FieldCaption = (tmp == null || String.IsNullOrEmpty(tmp.ToString())) ? field.Symbol : tmp.ToString();
                }
                else
                {
                    // With no row selected, the sync value still carries period, section and view,
                    // with empty field names.
                    ri.FieldName = ri.FieldCaption = string.Empty;
                }
                ri.PeriodKind = PeriodMode;
                ri.ReportSection = ReportSection;
                ri.ColumnView	= ColumnViewMode;


                return ri;
            }

            else
                return base.GetSyncValue(kind);
        }

        /// <summary>
        /// Raises the event with this control as sender and empty arguments; it does nothing when
        /// no handler is attached.
        /// </summary>
        protected void OnAvailableReportSectionsChanged()
        {
            if (AvailableReportSectionsChanged != null)
                AvailableReportSectionsChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Reads the EnumDisplayNameAttribute from the enum field that matches val, so val has to
        /// be a named member of an enum type.
        /// </summary>
        private string GetEnumValueDisplayName(Object val)
        {
            Type t = val.GetType();
            // Returns an empty string for enum values that have no display-name attribute.
            object[] values = t.GetField(Enum.GetName(t, val)).GetCustomAttributes(typeof(EnumDisplayNameAttribute), false);
            if (values.GetLength(0) == 0) return "";

            return ((EnumDisplayNameAttribute)values[0]).EnumDisplayName;
        }


        /// <summary>
        /// Returns the stored list itself, which GetData replaces whenever a different section set
        /// arrives.
        /// </summary>
        public List<ReportSection> AvailableReportSections
        {
            get
            {
                return m_AvailableReportSections;
            }
        }

        /// <summary>
        /// The getter returns Quarterly while there is no grid. The setter writes the grid
        /// directly, then syncs and notifies; it does not reload data.
        /// </summary>
        [DependsOn("Company")]
        [Saveable]
        public SaGridCollumnViewMode ColumnViewMode
        {
            get
            {
                if (m_Grid == null)
                    return SaGridCollumnViewMode.Quarterly;
                return m_Grid.ColumnViewMode;
            }
            set
            {
                m_Grid.ColumnViewMode = value;
                Sync(AceBase.FinReportSyncName);
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The getter returns Undefined while there is no grid; otherwise it returns the backing
        /// field, which GetData may also change during a load.
        /// </summary>
        [DependsOn("Company")]
        [Saveable]
        public ReportSection ReportSection
        {
            get
            {
                if (m_Grid == null)
                    return ReportSection.Undefined;
                return m_ReportSection;
            }
            set
            {
                // A section outside the available list is silently rejected. Before any list has
                // been loaded, every value is accepted.
                if ((AvailableReportSections != null) && (!AvailableReportSections.Contains(value)))
                    return;
                m_ReportSection = value;
                
                // Data is fetched only for an active control that has a company; otherwise the
                // value is just stored for the next load.
                if ((Company != null) && (m_Grid != null) && (ActiveStatus))
                {
                    // The new section is picked up when GetData reads this.ReportSection on the
                    // worker.
                    BeginGettingData(Company);
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Read-only; its value changes only in GetData.
        /// </summary>
        public ReportKind ReportKind
        {
            get
            {
                return m_ReportKind;
            }
        }

        /// <summary>
        /// The value lives on the grid, not in a field, so the getter's Accumulated default applies
        /// only before the grid exists.
        /// </summary>
        [DisplayName("בחר תקופה")]
        [GlobalizedCategory("מאפיינים")]
        [MziPropertyAttribute(typeof(AceToolStripPeriodKindDropDownButton))]
        [Saveable]
        public PeriodKind PeriodMode
        {
            get
            {
                if (m_Grid == null)
                    return PeriodKind.Accumulated;
                return m_Grid.PeriodMode;
            }
            set
            {
                if (m_Grid == null)
                    return;

                PeriodKind period = value;

                // CalcYearly falls back to Accumulated when four-quarter calculation is not
                // supported.
                if (!SupportSA4Qtrs && period == PeriodKind.CalcYearly)
                    period = PeriodKind.Accumulated;

                m_Grid.PeriodMode = period;
                // The period is stored on the grid even when the control is inactive. Syncing
                // comes before the load starts, so linked controls get the new period before the
                // table arrives.
                if ((Company != null) && ActiveStatus)
                {
                    Sync(AceBase.FinReportSyncName);
                    BeginGettingData(Company);
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Returns true. PeriodMode and AceToolStripPeriodKindDropDownButton check it before
        /// accepting or offering CalcYearly.
        /// </summary>
        public bool SupportSA4Qtrs
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Ignored when there is no grid. Setting the current value again returns early and raises
        /// no PropertyChanged.
        /// </summary>
        [MziPropertyAttribute(null, "כללי", "collapse.png")]
        [DisplayName("אפשר כיווץ")]
        [GlobalizedCategory("מאפיינים")]
        [Saveable]
        public bool AllowCollapse
        {
            get
            {
                if (m_Grid == null)
                    return false;
                return m_Grid.AllowCollapse;
            }
            set
            {
                if (m_Grid != null)
                {
                    if (m_Grid.AllowCollapse == value)
                        return;
                    m_Grid.AllowCollapse = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// The period's display name is put in front of the base caption: with display name P and
        /// base caption C the result is " P - C", leading space included. Without a display name
        /// only C is returned.
        /// </summary>
        public override string Caption
        {
            get
            {
                string val = GetEnumValueDisplayName(PeriodMode);
                if (!string.IsNullOrEmpty(val))
                    return " " + val + " - " + base.Caption;
                return base.Caption;
            }
        }

        /// <summary>
        /// Runs as the background worker's job and returns the DataTable to bind, or null when the
        /// argument is not a Company or no section list is available. It also updates m_ReportKind,
        /// m_ReportSection and the section list from the worker thread.
        /// </summary>
        protected override object GetData(object argument, System.ComponentModel.BackgroundWorker worker, System.ComponentModel.DoWorkEventArgs e)
        {
            Company company = argument as Company;
            if (company == null)
                return null;

            // The report kind is queried on every load, and only a change in it, or a missing
            // list, triggers the section reload below.
            ReportKind rk = SADataProvider.Instance.GetReportKind(company.CompanyId);

            // The section list is reloaded only when the company's report kind changes or no list
            // has been loaded yet, so a change of period alone does not query it again.
            if ((m_ReportKind != rk) || (m_AvailableReportSections == null))
            {
                // got new ReportKind
                m_ReportKind = rk;
                List<ReportSection> res = SADataProvider.Instance.GetAvailableReportSections(company.CompanyId);

                // The changed flag is raised only when the set of sections is different, ignoring
                // order; it is cleared and the event is raised later in OnDataReceived, on the UI
                // thread.
                if (!EqualReportSectionLists(res, m_AvailableReportSections))
                {
                    m_AvailableReportSectionsChanged = true;
                    m_AvailableReportSections = res;
                }

                // If the company has no sections the selection falls back to Undefined; if the
                // current section is not offered, the first available one is chosen instead.
                if ((m_AvailableReportSections == null) || (m_AvailableReportSections.Count < 1))
                    m_ReportSection = ReportSection.Undefined;

                else if (!m_AvailableReportSections.Contains(m_ReportSection))
                    m_ReportSection = m_AvailableReportSections[0];
            }

            if (m_AvailableReportSections == null)
                return null;

            // The table is requested with the section chosen above, so a section fallback and its
            // data arrive in the same load.
            System.Data.DataTable table = SADataProvider.Instance.GetReportSection(company.CompanyId, this.ReportSection, PeriodMode);
            // the report builder's table leads with the field's symbol, which the grid (title,
            // depth and formatters, then the values) does not take
            if (table != null && table.Columns.Contains("fieldSymbol"))
                table.Columns.Remove("fieldSymbol");
            return table;
        }

        /// <summary>
        /// Compares counts and membership only, so [A, B] equals [B, A], and [A, A, B] also equals
        /// [A, B, B].
        /// </summary>
        bool EqualReportSectionLists(List<ReportSection> rsList1, List<ReportSection> rsList2)
        {
            if (rsList1 == null && rsList2 == null)
                return true;

            if (rsList1 == null || rsList2 == null)
                return false;
            if (rsList1.Count != rsList2.Count)
                return false;
            foreach (ReportSection rs in rsList1)
                if (!rsList2.Contains(rs))
                    return false;
            return true;
        }

        /// <summary>
        /// Returns at once for a disposed control. When it is called from a worker it re-posts
        /// itself through the main bar's BeginInvoke and returns, so the steps below run on the UI
        /// thread.
        /// </summary>
        protected override void OnDataReceived(object data)
        {
            if (IsDisposed)
                return;

            try
            {
                XMziBar bar = MziGui.Application.AceBar;
                // This call can arrive from the background worker, so it is posted back to the UI
                // thread through the main bar. If the bar cannot be reached yet, the data is
                // dropped.
                if (bar != null && bar.InvokeRequired)
                {
                    Action act = () => OnDataReceived(data);
                    bar.BeginInvoke(act);
                    return;
                }
            }
            catch
            {
                return; // Unregistered yet
            }
      
            // The grid's CompanyId is set before the base handling runs; 0 stands for no company.
            if (Company != null)
                m_Grid.CompanyId = Company.CompanyId;
            else
                m_Grid.CompanyId = 0;


            // The sections-changed event is raised only after the base handling of the new data.
            base.OnDataReceived(data);
            if (m_AvailableReportSectionsChanged)
            {
                m_AvailableReportSectionsChanged = false;
                OnAvailableReportSectionsChanged();
            }
        }

        /// <summary>
        /// A value that is not a DataTable, null included, becomes a null DataSource and empties
        /// the grid.
        /// </summary>
        protected override void BindData(object data)
        {
            if (IsDisposed)
                return;
            
            try
            {
                XMziBar bar = MziGui.Application.AceBar;
                // Binding uses the same marshalling as OnDataReceived, because the grid has to be
                // changed on the thread that owns it.
                if (bar != null && bar.InvokeRequired)
                {
                    Action act = () => BindData(data);
                    bar.BeginInvoke(act);
                    return;
                }
           }
            catch
            {
                return; // Unregistered yet
            }

            m_Grid.DataSource = data as System.Data.DataTable;
        }

        /// <summary>
        /// Set when OnConnectToCore runs while the control is inactive; cleared by
        /// SAProviderDataChanged.
        /// </summary>
        bool m_NeedRefresh;

        /// <summary>
        /// The base activation runs first, then any refresh that was postponed.
        /// </summary>
        protected override void OnControlActivate(bool firstTime)
        {
            base.OnControlActivate(firstTime);
            // A refresh that was postponed while the control was inactive is carried out on
            // activation.
            if (m_NeedRefresh)
                SAProviderDataChanged();
        }

        /// <summary>
        /// Returns false without reloading when the base connection fails.
        /// </summary>
        protected override bool OnConnectToCore()
        {
            if (!base.OnConnectToCore())
                return false;
            // The data is reloaded immediately only when the control is active; otherwise the
            // reload is deferred to the next activation.
            if (ActiveStatus)
                SAProviderDataChanged();
            else
                m_NeedRefresh = true;
            return true;
        }

        /// <summary>
        /// Base handling comes first, then the pending-refresh flag is cleared, and linked controls
        /// are synced only when the control is active.
        /// </summary>
        public override void SAProviderDataChanged()
        {
            base.SAProviderDataChanged();
            m_NeedRefresh = false;
            if (ActiveStatus)
                Sync(AceBase.FinReportSyncName);
        }

        /// <summary>
        /// Besides the base bridges, links this control to the layout control under the
        /// financial-report sync name.
        /// </summary>
        protected override void OnSetBridgesfromLayout(IMziControl control)
        {
            base.OnSetBridgesfromLayout(control);
            SyncManager.AddSync(AceBase.FinReportSyncName, this, control, false);
        }

        #endregion

        #endregion

        #region Styles

        /// <summary>
        /// Copies this control's colours and font to the grid, then applies the named draw styles.
        /// The toolbar is restyled only when the grid exists.
        /// </summary>
        protected override void OnSkinChanged()
        {
            base.OnSkinChanged();

            if (m_Grid != null)
            {
                m_Grid.ForeColor = this.ForeColor;
                m_Grid.BackColor = this.BackColor;
                m_Grid.BackgroundColor = this.BackColor;
                m_Grid.Font = this.Font;
                DrawStyle drawStyle = GetDrawStyle("Tabs");
                // Every toolbar item, the selectors added in the constructor included, takes the
                // colours of the "Tabs" style.
                for (int i = 0; i < toolStrip1.Items.Count; i++)
                {
                    toolStrip1.Items[i].BackColor = drawStyle.BackColor;
                    toolStrip1.Items[i].ForeColor = drawStyle.ForeColor;
                }

                // Only the foreground colour of the "Down" and "Up" styles is used, as the grid's
                // colours for down and up values.
                DrawStyle ds = GetDrawStyle("Down");
                m_Grid.DownColor = ds.ForeColor;

                ds = GetDrawStyle("Up");
                m_Grid.UpColor = ds.ForeColor;

                ds = GetDrawStyle("SelectedCell");
                m_Grid.DefaultCellStyle.SelectionBackColor = ds.BackColor;
                m_Grid.DefaultCellStyle.SelectionForeColor = ds.ForeColor;

                ds = GetDrawStyle("ColumnHeader");
                m_Grid.ColumnHeadersDefaultCellStyle.BackColor = ds.BackColor;
                m_Grid.ColumnHeadersDefaultCellStyle.ForeColor = ds.ForeColor;

                ds = GetDrawStyle("TreeButton");
                // Tree-button and grid-line colours are taken from the styles' background colour.
                m_Grid.TreeButtonPen = new Pen(ds.BackColor);

                ds = GetDrawStyle("TreeButtonHighlighted");
                m_Grid.TreeButtonPenHighlighted = new Pen(ds.BackColor);

                ds = GetDrawStyle("GridLines");
                m_Grid.GridColor = ds.BackColor;

                // Hierarchy levels 1 to 7 each take their colour from the matching "HierarchyN"
                // style.
                for (int i = 1; i <= 7; i++)
                    setLevelColor(i, GetDrawStyle("Hierarchy" + i.ToString()));

                // Repaints so the new colours show without waiting for another change.
                m_Grid.Refresh();
            }

        }

        /// <summary>
        /// Passes only the style's background colour to the grid for that hierarchy level.
        /// </summary>
        private void setLevelColor(int level, DrawStyle ds)
        {
            if (m_Grid == null)
                return;

            m_Grid.SetLevelColor(level, ds.BackColor);
        }

        #endregion

        #region Commands

        /// <summary>
        /// Handles export, collapse toggling and the field chart here; all other commands,
        /// including unknown ones, go to the base control.
        /// </summary>
        public override void MenuClick(string component, string cmd, string parm)
        {
            switch (cmd)
            {
                case "ExportToExcel":
                    ExportToExcel();
                    break;
                case "AllowCollapse":
                    // Toggling goes through the property, so it is skipped when there is no grid
                    // and otherwise raises PropertyChanged.
                    AllowCollapse = !AllowCollapse;
                    break;
                case "ShowReportFieldChart":
                    ShowReportFieldChart();
                    break;
                default:
                    base.MenuClick(component, cmd, parm);
                    break;
            }
        }

        /// <summary>
        /// The default name is built from the section name, or "fiprep" when the section is
        /// Undefined, plus the selected item's symbol, which is null when no item is set, and the
        /// .csv extension.
        /// </summary>
        public string ExcelFileName
        {
            get
            {
                string symbol = null;
                if (m_Item != null)
                    symbol = m_Item.Symbol;
                return FieldGraphHelper.GetDefaultFileName(this.ReportSection == ReportSection.Undefined ? "fiprep" : ReportSection.ToString(), symbol, ".csv");
            }
        }

        /// <summary>
        /// Shows a save dialog that defaults to ExcelFileName and does nothing on cancel. It then
        /// checks the path, builds the CSV text, writes it with the system default encoding and
        /// opens the written file.
        /// </summary>
        public void ExportToExcel()
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();

            saveFileDialog.DefaultExt = "csv";
            saveFileDialog.Filter = "Object File(*.csv)|*.csv";
            saveFileDialog.FileName = ExcelFileName;

            if (saveFileDialog.ShowDialog() != DialogResult.OK)
                return;

            string fileName = saveFileDialog.FileName;
            // Writing into the system folder is refused before any data is built.
            if (AceFile.Instance.IsSysPath(fileName))
            {
                string message = "לא ניתן לשמור קבצים למחיצת " + AceFile.Instance.RunDir;
                AceMessageBox.Show(MziGui.Application.Caption, message);
                return;
            }

            string data = DataToCSV();
            // On a failed write a message is shown and an error is logged, and the file is not
            // opened.
            if (!AceFile.Instance.TryWriteUserFile(null, fileName, data, System.Text.Encoding.Default))
            {
                AceMessageBox.Show("עסקאות", "לא ניתן לכתוב לקובץ " + fileName);
                AceLogger.WriteError("Trades: fail to write file {0}", fileName);
                return;
            }

            FensaVio.Misc.RunProcess(fileName, false);
        }

        /// <summary>
        /// Line one describes the selected item, followed by one header line and one line per grid
        /// row. Every field is followed by a comma, so each header and row line ends with a
        /// trailing comma.
        /// </summary>
        private string DataToCSV()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            if (m_Item == null)
                sb.Append("לא נבחר נייר");
            else
                sb.Append(string.Format("נתונים עבור {0}", m_Item));

            sb.Append("\r\n");
            if (m_Grid == null)
            {
                sb.AppendLine("No data");
                return sb.ToString();
            }

            var columns = m_Grid.Columns;
            // Column indexes left out of the header, so the row loop leaves out the same cells and
            // rows stay aligned with their headers.
            HashSet<int> ignor = new HashSet<int>();
            for (int i = 0; i < columns.Count; i++)
            {
                // Headers are normalized before matching: "Field\nProperties " becomes
                // "field|properties".
                string s = columns[i].HeaderText.Replace("\n", "|").ToLower().Trim();
                // Columns whose header matches any of these internal names are left out of the
                // export, and their indexes are recorded so that the row loop skips the same
                // cells.
                if (s == (rx)"fieldproperties|valformatter|percformatter|depth")
                    ignor.Add(i);
                else
                {
                    if (s == (rx)@"^(\d+)/(\d+)$")
                    {
                        string d1 = rx.D1;
                        string d2 = rx.D2;

                        // The two-digit year is widened to four digits, so 3/24 becomes 3/2024 and
                        // 12/85 becomes 12/1985; a second part above 1900 is taken as already
                        // being a full year, and the matched text is kept as it is.
                        int n = int.Parse(d2);
                        if (n > 1900)
                            s = rx.D0;
                        else
                            s = string.Format("{0}/{1}{2}", d1, n >= 70 ? "19" : "20",d2);
                    }


                    sb.Append(s);
                    sb.Append(",");
                }
            }
            sb.Append("\r\n");

            var rows = m_Grid.Rows;
            // Every grid row is written, in display order, each cell value through ToString.
            for (int i = 0; i < rows.Count; i++)
            {
                var cells = rows[i].Cells;
                for (int j = 0; j < cells.Count; j++)
                {
                    if (!ignor.Contains(j))
                    {
                        // Commas are removed and line breaks are turned into "|" so that each cell
                        // stays a single CSV field on a single line; the value is never quoted.
                        string s = cells[j].Value.ToString();
                        if (s != string.Empty)
                        {
                            s = s.Replace("\r\n", "|");
                            s = s.Replace("\n", "|");
                            s = s.Replace(",", "");
                        }
                        sb.Append(s);
                        sb.Append(",");
                    }
                }
                sb.Append("\r\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Adds the export command only for an active control called with a null caller. Otherwise
        /// it returns the base commands unchanged, which may be null.
        /// </summary>
        public override List<ICommand> GetCurrentCommands(object caller)
        {
            List<ICommand> commands = base.GetCurrentCommands(caller);
            if (!ActiveStatus)
                return commands;

            // The export command is added only for an active control when no caller is given.
            if (caller != null)
                return commands;
            // The icon is loaded again on every qualifying call and assigned to the reused
            // command.
            System.Drawing.Image img = Util.ImageLoader.Load("Solvelin.Ace.UI.Resources.excel.png;Mzi");
            if (m_ExportCommand == null)
                m_ExportCommand = new AceSimpleCommand("ייצוא לאקסל", img, this, "ExportToExcel");
            else
                m_ExportCommand.Image = img;
            m_ExportCommand.ToolbarName = "כללי";

            // The base list may be null, so a new list is created to hold the export command.
            if (commands == null)
                commands = new List<ICommand>();
            commands.Add(m_ExportCommand);

            return commands;
        }

        #endregion

        #region Report Fields

        /// <summary>
        /// The row title of the first selected row, or an empty string when nothing is selected or
        /// the title is missing.
        /// </summary>
        public string SelectedFieldCaption
        {
            get
            {
                try
                {
                    object o = GetSelectedRowCellValue("title");
                    return o == null ? string.Empty : o.ToString();
                }
                catch
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// True only when a row is selected and its title is not empty.
        /// </summary>
        public bool IsShowSelectedFieldChart
        {
            get
            {
                try
                {
                    object o = GetSelectedRowCellValue("title");
                    return (o != null && !string.IsNullOrEmpty(o.ToString()));
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Opens a new RepFieldChartControl through the splitter panel's menu path. When one opens,
        /// it is given a DragBridgeData built from this control's article.
        /// </summary>
        private void ShowReportFieldChart()
        {

            object o = GetSelectedRowCellValue("title");
            DPField field = (DPField)GetSelectedRowCellValue(m_FieldPropsColumnName);

            RepFieldChartControl ctrl = MziSplitterPanel.OpenNewControlFromMenu(null, "Solvelin.Ace.UI.RepFieldChartControl", null, false, true) as RepFieldChartControl;

            if (ctrl != null)
            {
                DragBridgeData bridgeData = new DragBridgeData(MziArticle.GetArticle(this));
                ctrl.SetBridge(bridgeData);
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Designer components are disposed only when disposing is true. The grid's selection
        /// handler is removed in both cases, before the base dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // Unhooks the grid so that a disposed control does not receive selection events.
            if (m_Grid != null)
                m_Grid.SelectionChanged -= M_Grid_SelectionChanged;

            base.Dispose(disposing);
        }

        #endregion

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        ToolStrip toolStrip1;
        ToolStripContainer toolStripContainer1;
        /// <summary>
        /// The tool strip sits in the container's bottom panel; the top, left and right panels are
        /// hidden, and the container fills the control.
        /// </summary>
        private void InitializeComponent()
        {
            this.toolStripContainer1 = new System.Windows.Forms.ToolStripContainer();
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.toolStripContainer1.BottomToolStripPanel.SuspendLayout();
            this.toolStripContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // toolStripContainer1
            // 
            this.toolStripContainer1.BottomToolStripPanel.Controls.Add(this.toolStrip1);
            // 
            // toolStripContainer1.ContentPanel
            // 
            this.toolStripContainer1.ContentPanel.Size = new System.Drawing.Size(150, 125);
            this.toolStripContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.toolStripContainer1.LeftToolStripPanelVisible = false;
            this.toolStripContainer1.Location = new System.Drawing.Point(0, 0);
            this.toolStripContainer1.Name = "toolStripContainer1";
            this.toolStripContainer1.RightToolStripPanelVisible = false;
            this.toolStripContainer1.Size = new System.Drawing.Size(150, 150);
            this.toolStripContainer1.TabIndex = 0;
            this.toolStripContainer1.Text = "toolStripContainer1";
            this.toolStripContainer1.TopToolStripPanelVisible = false;
            // 
            // toolStrip1
            // 
            this.toolStrip1.Dock = System.Windows.Forms.DockStyle.None;
            this.toolStrip1.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolStrip1.Location = new System.Drawing.Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new System.Drawing.Size(150, 25);
            this.toolStrip1.Stretch = true;
            this.toolStrip1.TabIndex = 0;
            // 
            // FinancialReportControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.toolStripContainer1);
            this.Name = "FinancialReportControl";
            this.Size = new System.Drawing.Size(800, 600);
            this.toolStripContainer1.BottomToolStripPanel.ResumeLayout(false);
            this.toolStripContainer1.BottomToolStripPanel.PerformLayout();
            this.toolStripContainer1.ResumeLayout(false);
            this.toolStripContainer1.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Created in the constructor after InitializeComponent and placed in the container's
        /// content panel; all data display and export go through it.
        /// </summary>
        private SaGrid m_Grid;
        /// <summary>
        /// Backing field for ReportSection. The setter writes it on the UI thread, and GetData
        /// overwrites it on the worker when the section list changes.
        /// </summary>
        private ReportSection m_ReportSection;
    }

    /// <summary>
    /// Period drop-down named by PeriodMode's MziPropertyAttribute. It lists the PeriodKind values
    /// through the base enum button, except CalcYearly when the control does not support it.
    /// </summary>
    public class AceToolStripPeriodKindDropDownButton : AceToolStripEnumDropDownButton
    {
        public AceToolStripPeriodKindDropDownButton(IMziControl c, System.Reflection.PropertyInfo pi)
            : base(c, pi)
        {
            // For any control other than FinancialReportControl the base item list is kept as
            // built.
            FinancialReportControl fin = c as FinancialReportControl;
            if (fin == null)
                return;

            if (!fin.SupportSA4Qtrs)
            {
                // Removes the CalcYearly entry when four-quarter calculation is not supported.
                for (int i = 0; i < DropDownItems.Count; i++)
                    if (DropDownItems[i].Name == PeriodKind.CalcYearly.ToString())
                    {
                        // Items are matched by Name against the enum member's text, and only the
                        // first match is removed.
                        DropDownItems.RemoveAt(i);
                        break;
                    }
            }

        }
    }
}
