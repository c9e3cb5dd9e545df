/*
 * Runs the chart's study toolbar and its graph-data toolbar. Picking a study from the drop-down
 * sets m_SelectedStudy, and OnSelectedStudyChanged then refreshes the caption, the saved area and
 * formula indexes, and the parameter text boxes. Edits in those boxes are checked in
 * DoUpdateSelectedStudyValues and written back through SetParamValue, while the onParamsFirstSet
 * flag keeps text filled in by code from being taken as a user edit. The graph-data section builds
 * the data-kind, graph-type and data-cycle drop-downs, each item tagged with its enum value;
 * clicking an item assigns the matching property, and the Update methods mark the current value
 * again. m_StockRenderTypeToIndex and DataCycleToIndex map each value to its drop-down index and
 * are rebuilt together with their lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using Easychart.Finance;
using Easychart.Finance.Win;
using Lanralin.Core;
using Lanralin.CoreClient;
using Solvelin.Ace.Util;
using Solvelin.Ace.UI;
using fastJSON;

namespace Solvelin.Ace.UI
{
    public partial class Chart : AceRTControlBase, ILanralinHistUpdatee
    {
        /// <summary>
        /// Lays out up to four parameter boxes from the selected study's parameter count: four
        /// boxes 25 wide, three boxes 34 wide, two boxes 52 wide, otherwise the first box alone at
        /// 104, each keeping TxtParam1's current height. It always ends by writing placeholder text
        /// into TxtParam1, which ShowSelectedStudyValues then replaces when the study has
        /// parameters.
        /// </summary>
        private void SetStudyParamsControlsVisibility()
        {
            // A null study counts as zero parameters, so it falls through to the last branch.
            int count = (m_SelectedStudy == null) ? 0 : m_SelectedStudy.Params.Count;
            int height = TxtParam1.Height;
            if (count == 4)
            {
                TxtParam1.Size = new Size(25, height);
                TxtParam2.Size = new Size(25, height);
                TxtParam3.Size = new Size(25, height);
                TxtParam4.Size = new Size(25, height);
                TxtParam1.Visible = TxtParam2.Visible = TxtParam3.Visible = TxtParam4.Visible = true;
                TxtParam1.Enabled = TxtParam2.Enabled = TxtParam3.Enabled = TxtParam4.Enabled = true;
            }
            else if (count == 3)
            {
                TxtParam1.Size = new Size(34, height);
                TxtParam2.Size = new Size(34, height);
                TxtParam3.Size = new Size(34, height);
                TxtParam1.Visible = TxtParam2.Visible = TxtParam3.Visible = true;
                TxtParam4.Visible = false;
                TxtParam1.Enabled = TxtParam2.Enabled = TxtParam3.Enabled = true;
                TxtParam4.Enabled = false;
            }
            else if (count == 2)
            {
                TxtParam1.Size = new Size(52, height);
                TxtParam2.Size = new Size(52, height);
                TxtParam1.Visible = TxtParam2.Visible = true;
                TxtParam3.Visible = TxtParam4.Visible = false;
                TxtParam1.Enabled = TxtParam2.Enabled = true;
                TxtParam3.Enabled = TxtParam4.Enabled = false;
            }
            else
            {
                // Reached for 0, 1 or more than four parameters; the first box stays visible but
                // is enabled only when the count is above zero, so a study with no parameters
                // shows a disabled box with the placeholder.
                TxtParam1.Size = new Size(104, height);
                TxtParam1.Visible = true;
                TxtParam1.Enabled = (count > 0);
                TxtParam2.Visible = TxtParam3.Visible = TxtParam4.Visible = false;
                TxtParam2.Enabled = TxtParam3.Enabled = TxtParam4.Enabled = false;
            }
            TxtParam1.Text = @"ללא פרמטרים";
        }

        /// <summary>
        /// Lays out the boxes first, because that step overwrites TxtParam1, and only then fills
        /// the boxes from the study's current parameter values.
        /// </summary>
        private void ShowSelectedStudyValues()
        {
            SetStudyParamsControlsVisibility();
            if (m_SelectedStudy == null)
                return;

            string str = m_SelectedStudy.Name;
            bool hasDeltaVolumeParam = m_SelectedStudy.IsEditable && str != StudiesManager.DividendStudyName;
            
            // While this flag is true, DoUpdateSelectedStudyValues returns at once, so the Text
            // assignments below are not treated as edits; it must be cleared again at the end.
            onParamsFirstSet = true;
            if (m_SelectedStudy.Params.Count == 0)
                TxtParam1.Text = @"ללא פרמטרים";
            else if (m_SelectedStudy.Params.Count >= 1)
                TxtParam1.Text = m_SelectedStudy.Params[0].Value;
            // For studies with IsAceStudy set, only the first parameter is written; boxes two to
            // four keep whatever text they already had.
            if (m_SelectedStudy.Params.Count >= 2 && !m_SelectedStudy.IsAceStudy)
                TxtParam2.Text = m_SelectedStudy.Params[1].Value;
            if (m_SelectedStudy.Params.Count >= 3 && !m_SelectedStudy.IsAceStudy)
                TxtParam3.Text = m_SelectedStudy.Params[2].Value;
            if (m_SelectedStudy.Params.Count >= 4 && !m_SelectedStudy.IsAceStudy)
                TxtParam4.Text = m_SelectedStudy.Params[3].Value;
            onParamsFirstSet = false;
        }

        /// <summary>
        /// Each drop-down item carries its BaseStudy in Tag, and an item without a Tag clears the
        /// selection; passing true makes the saved area and formula indexes follow the new study.
        /// </summary>
        private void StudyListControl_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            if (e.ClickedItem.Tag != null)
                m_SelectedStudy = (BaseStudy)e.ClickedItem.Tag;
            else
                m_SelectedStudy = null;
            OnSelectedStudyChanged(true);
        }

        private void StudyListControl_ButtonClick(object sender, EventArgs e)
        {
            StudyListControl.ShowDropDown();
        }
        
        /// <summary>
        /// Updates the drop-down caption and the rest of the toolbar for the current
        /// m_SelectedStudy; resetIndexes decides whether the saved area index, formula name and
        /// formula index are recomputed from that study.
        /// </summary>
        private void OnSelectedStudyChanged(bool resetIndexes)
        {
            if (m_SelectedStudy == null)
            {
                StudyListControl.Text = m_NonSelectStudyString;
                UnSelectControlStudy();
                SetStudyParamsControlsVisibility();
            }
            else
            {
                string str = m_SelectedStudy.Text;
                // The caption is measured in the drop-down's font and cut in proportion when too
                // wide; for example, a 40-character name measuring 200 px in a 100 px control
                // keeps 40 * 0.5 - 3 = 17 characters plus "..", the 3 leaving room for the suffix.
                Size strSize = this.CreateGraphics().MeasureString(str, StudyListControl.Font).ToSize();
                if (strSize.Width > StudyListControl.Size.Width)
                {
                    int strLen = (int)(str.Length * (StudyListControl.Size.Width / (double)strSize.Width) - 3);
                    // On a very narrow control the computed length can be zero or negative, and
                    // then the text is left whole.
                    if (strLen > 0)
                        str = str.Remove(strLen, str.Length - strLen) + "..";
                }
                StudyListControl.Text = str;
                StudyListControl.Image = GetImage("Analize.png");
                if (resetIndexes)
                {
                    // Records where the study lives (its area index and StudyString with formula
                    // index 0) so later code can find the selection again.
                    m_SavedAreaIndex = m_StudiesManager.GetStudyAreaIndex(m_SelectedStudy);
                    m_SavedSelectedFormulaName = m_SelectedStudy.StudyString();
                    m_SavedSelectedFormulaIndex = 0;
                }
                // The control selection is shown first, focus then moves to the chart, and the
                // parameter boxes are filled last.
                ShowControlSelectedStudy();
                m_Chart.Select();
                ShowSelectedStudyValues();
            }
            // Runs in both branches, so the delete button always follows AllowDelSelectedStudy for
            // the current selection.
            DelStudyToolStrip.Enabled = AllowDelSelectedStudy();
        }

        private void TxtParam_TextChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Commits the edit and then redisplays the stored values, so a rejected value in the box
        /// is replaced by what the study actually holds.
        /// </summary>
        private void TxtParam_Leave(object sender, EventArgs e)
        {
            DoUpdateSelectedStudyValues(sender);
            ShowSelectedStudyValues();
        }

        /// <summary>
        /// Enter commits the edit but does not redisplay; a rejected value stays in the box until
        /// focus leaves it.
        /// </summary>
        private void TxtParam_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                DoUpdateSelectedStudyValues(sender);
            }
        }

        /// <summary>
        /// Maps the sender to parameter index 0 to 3 and ignores any other sender and any index
        /// beyond the study's parameter count. For DOUBLE parameters the text must parse, and when
        /// both MinValue and MaxValue parse it must lie within them inclusive; with min 1 and max
        /// 100, an input of 150 shows a range message ending in "1-100". Other parameter types skip
        /// these checks. After an error message the study is left unchanged. Any exception is
        /// swallowed, so a failed update leaves the UI as it was.
        /// </summary>
        private void DoUpdateSelectedStudyValues(object sender)
        {
            try
            {
                if (onParamsFirstSet)
                    return;
                if (m_SelectedStudy == null)
                {
                    SetStudyParamsControlsVisibility();
                    return;
                }
                ToolStripTextBox txtParam = sender as ToolStripTextBox;
                int paramIndex = -1;
                if (txtParam == TxtParam1)
                    paramIndex = 0;
                else if (txtParam == TxtParam2)
                    paramIndex = 1;
                else if (txtParam == TxtParam3)
                    paramIndex = 2;
                else if (txtParam == TxtParam4)
                    paramIndex = 3;
                if (paramIndex < 0 || m_SelectedStudy.Params.Count <= paramIndex)
                    return;
                FormulaParam param = m_SelectedStudy.Params[paramIndex];
                // Text equal to the stored value means there is nothing to validate or write,
                // which also keeps Leave after an unedited box from doing work.
                if (txtParam.Text == param.Value.ToString())
                    return; // no change. nothing to check
                string errMessage = null;
                if (param.ParamType == FormulaParamType.DOUBLE)
                {
                    double d;
                    if (!double.TryParse(txtParam.Text, out d))
                        errMessage = "ערך פרמטר לא חוקי, הכנס ערך מספרי";
                    else
                    {
                        double min, max;
                        if (double.TryParse(param.MinValue, out min) && double.TryParse(param.MaxValue, out max) &&
                            (d < min || d > max))
                            errMessage = "ערך פרמטר מחוץ לתחום: " + min + "-" + max + "\u200E";
                    }
                }
                if (!string.IsNullOrEmpty(errMessage))
                {
                    AceMessageBox.Show("שגיאה", errMessage);
                    return;
                }
                // Only when SetParamValue reports success is the box reloaded from the study, so
                // it shows exactly the stored value, and the matching drop-down caption refreshed.
                if (m_SelectedStudy.SetParamValue(paramIndex, txtParam.Text))
                {
                    txtParam.Text = m_SelectedStudy.Params[paramIndex].Value;
                    // Finds the drop-down item by reference equality between its Tag and the
                    // selected study, renaming only the first match to the new
                    // StudyWithParamString.
                    for (int i = 0; i < StudyListControl.DropDownItems.Count; i++)
                    {
                        ToolStripItem item = StudyListControl.DropDownItems[i];
                        if (item.Tag == m_SelectedStudy)
                        {
                            item.Text = m_SelectedStudy.StudyWithParamString();
                            break;
                        }
                    }
                }
                return;
            }
            catch
            {
            }
        }
        
        /// <summary>
        /// Thin pass-through to GetBaseStudy, kept as the name AddStudyToView calls.
        /// </summary>
        private BaseStudy StudyInfoToBaseStudy(StudyInfo si)
        {
            return GetBaseStudy(si);
        }

        /// <summary>
        /// Builds a BaseStudy from the StudyInfo's type string, returning null when the info or its
        /// type is missing or the new study reports IsError. For Ace studies it picks the item the
        /// study follows: MainItem by default, the ItemList entry at DependOnItemAtIndex when that
        /// index is in range, or else a new Item from the first parameter when that value is
        /// non-empty and differs from the main symbol. The item's name is fetched through
        /// CoreClient, registered with FML.ItemC and written into the ITEM and CAP parameters. Pens
        /// are cloned when the info supplies them.
        /// </summary>
        private BaseStudy GetBaseStudy(StudyInfo si)
        {
            if (si == null || string.IsNullOrEmpty(si.StudyType))
                return null;
            BaseStudy study = new BaseStudy(si.StudyType);
            if (study.IsError)
                return null;

            if (study.IsAceStudy)
            {
                Item item = MainItem;

                int index = study.DependOnItemAtIndex;

                // The dependency index takes precedence; the first parameter is used only when the
                // index is negative or beyond ItemList.
                if (index >= 0 && ItemList.Count > index)
                    item = ItemList[index];
                else if (study.Params.Count > 0 && !string.IsNullOrEmpty(study.Params[0].Value) && (item == null || item.Symbol != study.Params[0].Value))
                    item = new Item(study.Params[0].Value);

                if (item != null)
                {
                   string name = base.CoreClient.GetItemName(item.Symbol);
                   FML.ItemC.AddSymbolName(item.Symbol, name);
                   study.SetParamValue("ITEM", item.Symbol);
                   study.SetParamValue("CAP", name);
                }
            }

            if (si.Pens != null)
                study.Pens = si.Pens.Clone() as PenMapperList;

            return study;
        }

        /// <summary>
        /// Places the study by its OpenMode and then makes it the selection. Nothing happens when
        /// the chart is Locked or the StudyInfo cannot be turned into a study.
        /// </summary>
        public void AddStudyToView(StudyInfo si)
        {
            BaseStudy study = StudyInfoToBaseStudy(si);
            if (Locked)
                return;
            if (study == null)
                return;
            switch (si.OpenMode)
            {
                // Adds to area 0 when any area exists, otherwise creates the first area.
                case StudyOpenMode.MainArea:
                    if (m_StudiesManager.Count > 0)
                        m_StudiesManager[0].AddStudy(study);
                    else
                        m_StudiesManager.AddNewStudyArea(study);
                    break;
                case StudyOpenMode.NewAreaAfterMain:
                    // Always creates a new area at position 1, directly after the main area.
                    m_StudiesManager.AddNewStudyArea(1, study);
                    break;
                case StudyOpenMode.InsertAtAreaAfterMain:
                    // Area 1 is used only when at least two areas exist; otherwise a new area is
                    // added instead.
                    if (m_StudiesManager.Count > 1)
                        m_StudiesManager.AddStudyToArea(1, study);
                    else
                        m_StudiesManager.AddNewStudyArea(study);
                    break;
                case StudyOpenMode.TnsertAtLastArea:
                    // With N areas the study joins area N-1; with none, a new area is created.
                    if (m_StudiesManager.Count > 0)
                        m_StudiesManager.AddStudyToArea(m_StudiesManager.Count - 1, study);
                    else
                        m_StudiesManager.AddNewStudyArea(study);
                    break;
                default:
                    m_StudiesManager.AddNewStudyArea(study);
                    break;
            }
            m_SelectedStudy = study;
            // resetIndexes is true so the saved area index reflects where the study was just
            // placed.
            OnSelectedStudyChanged(true);
        }

        private void InitDelStudyToolStrip()
        {
            // Sets the icons of the delete button and of the graph-colour button beside it.
            DelStudyToolStrip.Image = GetImage("delete.png");
            m_SelectGraphColorToolStrip.Image = GetImage("SelectGraphColor.png");
        }

        private void DelStudyToolStrip_Click(object sender, EventArgs e)
        {
            DeleteSelectedStudy();
        }

        private void AddStudyToolStrip_Click(object sender, EventArgs e)
        {
            OpenStudyChooserPanel();
        }

        private void m_SelectGraphColorToolStrip_Click(object sender, EventArgs e)
        {
            GraphColorEditorCommandClick();
        }

        #region GraphDataToolBar

        /// <summary>
        /// Builds every sub-toolbar of the graph-data strip and then syncs the compare and zoom
        /// buttons; each Init method rebuilds its own list from the current properties.
        /// </summary>
        private void InitGraphDataToolBar()
        {
            InitGraphTypeToolStrip();
            SetDataCycleToolStripList();
            InitChartPeriodOptionToolStrip();
            InitCandleViewToolBar();
            InitStatisticWindowToolStrip();
            InitShowAsPercentToolStrip();
            InitFixedBarsToolStrip();
            InitAutoTemplateToolStrip();
            InitShowStudiesToolBar();
            InitDataKindToolStrip();

            // The compare button's check mirrors SymmetricalCompare here; its click handler only
            // flips the property.
            m_CompareToolStrip.Checked = SymmetricalCompare;
            m_CompareToolStrip.Image = GetImage("symcompare.png");

            m_ZoomInTool.Image = GetImage("zoomin.png");
            m_ZoomOutTool.Image = GetImage("zoomout.png");
        }

        private void m_CompareToolStrip_Click(object sender, EventArgs e)
        {
            SymmetricalCompare = !SymmetricalCompare;
        }

        private void InitCandeWidthSpaceToolStrip()
        {
        }

        private void m_ZoomInTool_Click(object sender, EventArgs e)
        {
            MoveAxisX(true);
        }

        private void m_ZoomOutTool_Click(object sender, EventArgs e)
        {
            MoveAxisX(false);
        }

        /// <summary>
        /// Shifts the left edge of the chart by 10% of the total bars, at least one bar; 250 bars
        /// gives 25, while 5 bars gives 0, which is raised to 1. Zooming out uses the negated
        /// count. Zooming in is refused once the chart has one bar or fewer.
        /// </summary>
        private void MoveAxisX(bool closer)
        {
            int totalBars = m_Chart.Chart.GetTotalBars();

            if (totalBars <= 1 & closer)
                return;

            int deltaBars = (int)(totalBars * 0.10);
            if (deltaBars < 1)
                deltaBars = 1;

            if (!closer)
               deltaBars *= -1;

            m_Chart.MoveChartLeftXBars(deltaBars);
        }

        #region DataKind

        /// <summary>
        /// Builds the data-kind menu in a fixed order. The six SmartMoney kinds T, M, F, P, E and N
        /// are skipped without IsSMPerm, but ShortWeekBalanceNisK is always listed. The item equal
        /// to HistDataKind gets the check image and gives the button its caption and tooltip. The
        /// whole button is enabled only while IsHistCycle is true.
        /// </summary>
        private void InitDataKindToolStrip()
        {
            List<HistDataKindDisplay> displayValues = new List<HistDataKindDisplay>() 
            {
               HistDataKindDisplay.Auto, 
               HistDataKindDisplay.Rates, 
               HistDataKindDisplay.Yields,
               HistDataKindDisplay.HistSpread,
               HistDataKindDisplay.Duration, 
               HistDataKindDisplay.OriginalRates,
               HistDataKindDisplay.Sigma,
               HistDataKindDisplay.MarketValue,
               HistDataKindDisplay.PERatio, 
               HistDataKindDisplay.PBVRatio, 
               HistDataKindDisplay.NavRate,
               HistDataKindDisplay.RedemptionRate,
               HistDataKindDisplay.SmartMoneyT,
               HistDataKindDisplay.SmartMoneyM,
               HistDataKindDisplay.SmartMoneyF,
               HistDataKindDisplay.SmartMoneyP,
               HistDataKindDisplay.SmartMoneyE,
               HistDataKindDisplay.SmartMoneyN,
               HistDataKindDisplay.ShortWeekBalanceNisK
            };

            DataKindToolStrip.DropDownItems.Clear();
            DataKindToolStrip.Image = GetImage("VerticalBaseLine.png");
            Color color = DataKindToolStrip.ForeColor;
            Color color2 = DataKindToolStrip.BackColor;

            foreach (HistDataKindDisplay dt in displayValues)
            {
               HistDataKindDisplay displayValue = dt;
               if (!IsSMPerm &&
                  (displayValue == HistDataKindDisplay.SmartMoneyT || displayValue == HistDataKindDisplay.SmartMoneyM || displayValue == HistDataKindDisplay.SmartMoneyF || displayValue == HistDataKindDisplay.SmartMoneyP || displayValue == HistDataKindDisplay.SmartMoneyE || displayValue == HistDataKindDisplay.SmartMoneyN))
                  continue;

                ToolStripMenuItem menuItem = new ToolStripMenuItem(DataKindToString(displayValue));
                DataKindToolStrip.DropDownItems.Add(menuItem);
                this.DataKindToolStrip.DropDownItems.Count.ToString();
                // The enum value in Tag is what the click handler and UpdateDataKindToolStrip cast
                // back to.
                menuItem.Tag = displayValue;
                if (displayValue == HistDataKind)
                {
                    DataKindToolStrip.ToolTipText = "גרף " + menuItem.Text;
                    DataKindToolStrip.Text = menuItem.Text;
                    menuItem.Image = GetImage("Check.png");
                }
                else
                {
                    menuItem.Image = null;
                }
                menuItem.ForeColor = color;
                menuItem.BackColor = this.BackColor;
            }
            DataKindToolStrip.Enabled = IsHistCycle;
        }

        /// <summary>
        /// Maps each data kind to its menu caption; any value not listed gets the fallback caption.
        /// </summary>
        private string DataKindToString(HistDataKindDisplay val)
        {
            switch (val)
            {
                case HistDataKindDisplay.Auto:
                    return "אוטומטי";
                case HistDataKindDisplay.Rates:
                    return "שער";
                case HistDataKindDisplay.Yields:
                    return "תשואה";
               case HistDataKindDisplay.HistSpread:
                  return "הפרש ממשלתי/ציפיות אינפ";
                case HistDataKindDisplay.Duration:
                    return "מחמ";
                case HistDataKindDisplay.OriginalRates:
                    return "שער מקור";
                case HistDataKindDisplay.Sigma:
                    return "סטיית תקן";
                case HistDataKindDisplay.MarketValue:
                    return "שווי שוק נייר";
                case HistDataKindDisplay.PERatio:
                    return "מכפיל רווח";
                case HistDataKindDisplay.PBVRatio:
                    return "מכפיל הון";
                case HistDataKindDisplay.NavRate:
                    return "שער יחידה NAV";
                case HistDataKindDisplay.RedemptionRate:
                    return "שער פדיון";
                case HistDataKindDisplay.SmartMoneyT:
                    return "SmartMoney מאוחד";
                case HistDataKindDisplay.SmartMoneyM:
                    return "SmartMoney קרנות";
                case HistDataKindDisplay.SmartMoneyF:
                    return "SmartMoney מוסדי";
               case HistDataKindDisplay.SmartMoneyP:
                  return "SmartMoney ניהול תיקים";
               case HistDataKindDisplay.SmartMoneyE:
                  return "SmartMoney ETF";
               case HistDataKindDisplay.SmartMoneyN:
                  return "SmartMoney נוסטרו";
                case HistDataKindDisplay.ShortWeekBalanceNisK:
                    return "יתרות שורט אלפי שח";
                default:
                    return "לא ידוע";
            }
        }

        /// <summary>
        /// Gets called when histPriceKind is changed by one or more parameters, so just update UI
        /// </summary>
        private void UpdateDataKindToolStrip()
        {
            // Builds the menu lazily when it is empty. The cast below holds because
            // InitDataKindToolStrip adds only menu items tagged with a HistDataKindDisplay.
            if (DataKindToolStrip.DropDownItems.Count == 0)
                InitDataKindToolStrip();

            for (int i = 0; i < DataKindToolStrip.DropDownItems.Count; i++)
            {
                ToolStripMenuItem menuItem = (ToolStripMenuItem)DataKindToolStrip.DropDownItems[i];
                if ((HistDataKindDisplay)menuItem.Tag == HistDataKind)
                {
                    DataKindToolStrip.ToolTipText = "גרף " + menuItem.Text;
                    DataKindToolStrip.Text = menuItem.Text;
                    menuItem.Image = GetImage("Check.png");
                }
                else
                {
                    menuItem.Image = null;
                }
            }
        }

        private void DataKindToolStrip_ButtonClick(object sender, EventArgs e)
        {
            DataKindToolStrip.ShowDropDown();
        }

        private void DataKindToolStrip_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            // Only assigns the property; the menu is not re-marked here.
            HistDataKind = (HistDataKindDisplay)e.ClickedItem.Tag;
        }

        #endregion DataKind

        /// <summary>
        /// Builds the two-item graph-type menu, line and candle, recording each render type's index
        /// in m_StockRenderTypeToIndex so UpdateGraphTypeToolStrip can go straight to the item. The
        /// map is cleared together with the items, because Add would throw on a type that is
        /// already present.
        /// </summary>
        private void InitGraphTypeToolStrip()
        {
            List<StockRenderType> displayValues = new List<StockRenderType>() { 
                StockRenderType.ST_LINE, StockRenderType.ST_CANDLE 
            };
            
            GraphTypeToolStrip.DropDownItems.Clear();
            m_StockRenderTypeToIndex.Clear();
            
            Color color = GraphTypeToolStrip.ForeColor;
            
            foreach (StockRenderType sr in displayValues)
            {
                StockRenderType renderType = sr;
                string st = GraphTypeToString(renderType);
                ToolStripMenuItem menuItem = new ToolStripMenuItem(st);
                GraphTypeToolStrip.DropDownItems.Add(menuItem);
                int id = GraphTypeToolStrip.DropDownItems.Count - 1;
                m_StockRenderTypeToIndex.Add(renderType, id);
                ToolStripItem dropItem = GraphTypeToolStrip.DropDownItems[id];
                dropItem.Tag = renderType;
                dropItem.Image = GraphTypeToImage(renderType);
                dropItem.ForeColor = color;
            }
            UpdateGraphTypeToolStrip();
        }

        /// <summary>
        /// Any render type other than candle uses the line image.
        /// </summary>
        private Image GraphTypeToImage(StockRenderType srt)
        {
            string imageFileName = "charttypeline.png";
            if (srt == StockRenderType.ST_CANDLE)
                imageFileName = "charttypecandle.png";
            return GetImage(imageFileName);
        }

        private string GraphTypeToString(StockRenderType srt)
        {
            string st = "סוג גרף: ";
            if (srt == StockRenderType.ST_CANDLE)
                return st + "נר";
            return st + "קו";
        }

        /// <summary>
        /// If GraphType has no entry, the menu is rebuilt once and looked up again; if it is still
        /// missing, or the index is out of range, the button is left as it was.
        /// </summary>
        private void UpdateGraphTypeToolStrip()
        {
            int id;
            if (m_StockRenderTypeToIndex.TryGetValue(GraphType, out id) == false)
            {
                InitGraphTypeToolStrip();
                if (m_StockRenderTypeToIndex.TryGetValue(GraphType, out id) == false)
                    return;
            }
                                    
            if (id >= GraphTypeToolStrip.DropDownItems.Count)
                return;

            ToolStripItem dropItem = GraphTypeToolStrip.DropDownItems[id];
            GraphTypeToolStrip.ToolTipText = dropItem.Text;
            GraphTypeToolStrip.Text = dropItem.Text;
            // The button gets its own Bitmap copy of the item's image.
            GraphTypeToolStrip.Image = new Bitmap(dropItem.Image);
        }

        private void GraphTypeToolStrip_ButtonClick(object sender, EventArgs e)
        {
            GraphTypeToolStrip.ShowDropDown();
        }

        private void GraphTypeToolStrip_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            GraphType = (StockRenderType)e.ClickedItem.Tag;
        }
        
        #region DataCycle

        /// <summary>
        /// Builds the icon file name from the cycle; values not in the switch keep the IntervalTick
        /// default, and a selected cycle adds "_" before the extension, so DAY selected loads
        /// "IntervalDay_.png".
        /// </summary>
        private Image DataCycleToImage(ChartDataCycle cycle, bool selected = false)
        {
            string fname = "IntervalTick";
            switch (cycle)
            {
                case ChartDataCycle.TICK:
                    fname = "IntervalTick";
                    break;
                case ChartDataCycle.MINUTE:
                    fname = "IntervalMin";
                    break;
                case ChartDataCycle.MINUTE5:
                    fname = "Interval5Min";
                    break;
                case ChartDataCycle.MINUTE10:
                    fname = "Interval10Min";
                    break;
                case ChartDataCycle.MINUTE15:
                    fname = "Interval15Min";
                    break;
                case ChartDataCycle.MINUTE30:
                    fname = "Interval30Min";
                    break;
                case ChartDataCycle.HOUR:
                    fname = "IntervalHour";
                    break;
                case ChartDataCycle.DAY:
                    fname = "IntervalDay";
                    break;
                case ChartDataCycle.WEEK:
                    fname = "IntervalWeek";
                    break;
                case ChartDataCycle.WEEK2:
                    fname = "Interval2Weeks";
                    break;
                case ChartDataCycle.MONTH:
                    fname = "IntervalMonth";
                    break;
                case ChartDataCycle.MONTH3:
                    fname = "Interval3Months";
                    break;
                case ChartDataCycle.MONTH6:
                    fname = "Interval6Months";
                    break;
                case ChartDataCycle.YEAR:
                    fname = "IntervalYear";
                    break;
                // T/H/B with secondary
                case ChartDataCycle.Custom:
                    fname = "IntervalHistUser";
                    break;
            }
            if (selected)
                fname += "_";
            fname += ".png";
            return GetImage(fname);
        }

        /// <summary>
        /// Rebuilds the cycle list from every ChartDataCycle value. When ActiveStatus is false, all
        /// values are listed. When it is true and FixedBarsNumber is set, all but Custom are
        /// listed. Otherwise Custom is always kept, and other cycles are filtered by the period
        /// option: under Auto, by whether they count as historical; under any other option, by
        /// ChartPeriodManager.IsCycleMatchPeriod.
        /// </summary>
        private void SetDataCycleToolStripList(ChartPeriodOption op)
        {
            var isHistCycle = IsHistCycle;

            var displayValues = Enum.GetValues(typeof(ChartDataCycle));
            DataCycleToolStrip.DropDownItems.Clear();
            DataCycleToIndex.Clear();
            Color color = DataCycleToolStrip.ForeColor;

            foreach (ChartDataCycle dt in displayValues)
            {
               if (ActiveStatus)
               {
                  if (FixedBarsNumber)
                  {
                     if (dt == ChartDataCycle.Custom)
                        continue;
                  }
                  else
                  {
                     if (dt != ChartDataCycle.Custom)
                     {
                        if (op == ChartPeriodOption.Auto)
                        {
                           // Treats DAY and every value numerically above it as historical,
                           // keeping only cycles whose kind matches IsHistCycle.
                           if (((int)dt >= (int)ChartDataCycle.DAY) != isHistCycle)
                              continue;
                        }
                        else
                        {
                           if (!ChartPeriodManager.IsCycleMatchPeriod(op, dt))
                              continue;
                        }
                     }
                  }
               }

                // Item captions come from the enum value's description, so the list follows the
                // enum's declared order.
                string scycle = Reflection.GetEnumValueDescription(dt);
                DataCycleToolStrip.DropDownItems.Add(scycle);
                int id = DataCycleToolStrip.DropDownItems.Count - 1;
                DataCycleToIndex.Add(dt, id);
                ToolStripItem dropItem = DataCycleToolStrip.DropDownItems[id];
                dropItem.Tag = dt;
                dropItem.Image = DataCycleToImage(dt, dt == DataCycle);
                dropItem.Text = scycle;
                dropItem.ForeColor = color;
                if(dt == ChartDataCycle.Custom)
                {
                  // The Custom caption gets a suffix with the intraday custom cycle by default, or
                  // the historical one when the period is Auto with IsHistCycle true or when
                  // ChartPeriodManager.IsHistPeriod says the period is historical.
                  string s = CustomIntradayDataCycle;
                  if(op == ChartPeriodOption.Auto)
                  {
                     if (isHistCycle)
                       s = CustomHistDataCycle;
                  }
                  else if(ChartPeriodManager.IsHistPeriod(op))
                  {
                     s = CustomHistDataCycle;
                  }
                  dropItem.Text += String.Format("({0})", s);
                }
                dropItem.ImageAlign = DataCycleToolStrip.ImageAlign;
                dropItem.AutoSize = DataCycleToolStrip.AutoSize;
                dropItem.ImageScaling = DataCycleToolStrip.ImageScaling;
            }
            // Marks the current cycle and sets the button caption once the list is complete.
            UpdateDataCycleToolStrip();
        }

        private void SetDataCycleToolStripList()
        {
            SetDataCycleToolStripList(this.ChartPeriodOption);
        }

        private void DataCycleToolStrip_ButtonClick(object sender, EventArgs e)
        {
            DataCycleToolStrip.ShowDropDown();
        }

        private void DataCycleToolStrip_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            DataCycle = (ChartDataCycle) e.ClickedItem.Tag;
        }

        /// <summary>
        /// Refreshes every tagged item's icon so that only the one matching DataCycle shows its
        /// selected variant. If DataCycle was filtered out of the list, it returns after that,
        /// leaving the button caption and image unchanged.
        /// </summary>
        private void UpdateDataCycleToolStrip()
        {
            for (int i = 0; i < DataCycleToolStrip.DropDownItems.Count; i++)
            {
                ToolStripItem dropItem = DataCycleToolStrip.DropDownItems[i];
                if (dropItem.Tag != null)
                {
                    ChartDataCycle dt = (ChartDataCycle)dropItem.Tag;
                    dropItem.Image = DataCycleToImage(dt, DataCycle == dt);
                }
            }
            int id;
            if (DataCycleToIndex.TryGetValue(DataCycle, out id) == false)
                return;
            if (id >= DataCycleToolStrip.DropDownItems.Count)
                return;
            ToolStripItem dropItem2 = DataCycleToolStrip.DropDownItems[id];
            string st = "גודל בר: " + dropItem2.Text;
            DataCycleToolStrip.ToolTipText = st;
            DataCycleToolStrip.Text = dropItem2.Text;

            // Reads the m_ChartDataCycle field rather than the DataCycle property; when it is
            // Custom and CustomDataCycle equals the intraday custom string, a dedicated
            // user-interval icon is shown instead of the cycle's own.
            bool custom = (m_ChartDataCycle == ChartDataCycle.Custom);

            // T/H/B with secondary
            if (custom && CustomDataCycle == CustomIntradayDataCycle)
            {
                DataCycleToolStrip.Image = new Bitmap(GetImage("IntervalDayUser_.png"));
            }
            else
            {
                DataCycleToolStrip.Image = DataCycleToImage(DataCycle, true);
            }
            
        }

        /// <summary>
        /// Rewrites the Custom item's caption as description(scycle), but only when hist matches
        /// IsHistCycle, so a caption meant for the other mode is ignored; nothing happens when
        /// Custom is not in the list.
        /// </summary>
        private void UpdateCustomDataCycleToolStripCaption(string scycle, bool hist)
        {
           if(IsHistCycle != hist)
              return;
            int id = -1;
            if (DataCycleToIndex.TryGetValue(ChartDataCycle.Custom, out id) == false)
                return;

            if (id >= DataCycleToolStrip.DropDownItems.Count)
                return;
            string scap = Reflection.GetEnumValueDescription(ChartDataCycle.Custom);
            ToolStripItem dropItem2 = DataCycleToolStrip.DropDownItems[id];
            dropItem2.Text = String.Format("{0}({1})", scap, scycle);
        }

        #endregion wDataCycle

        #region ChartPeriodOption

        /// <summary>
        /// Maps a period option to its icon name, falling back to PeriodAll; a selected option adds
        /// "_" before the extension, so Month3 selected loads "Period3M_.png".
        /// </summary>
        private Image ChartPeriodOptionToImage(ChartPeriodOption option, bool selected = false)
        {
            string fname = "PeriodAll";
            switch (option)
            {
                case ChartPeriodOption.Hour:
                    fname = "PeriodH";
                    break;
                case ChartPeriodOption.Hour2:
                    fname = "Period2H";
                    break;
                case ChartPeriodOption.Hour4:
                    fname = "Period4H";
                    break;
                case ChartPeriodOption.StartDayToNow:
                    fname = "PeriodNow";
                    break;
                case ChartPeriodOption.StartDayToTradeEnd:
                    fname = "PeriodD";
                    break;
                case ChartPeriodOption.Days3:
                    fname = "Period3Days";
                    break;
                case ChartPeriodOption.Days5:
                    fname = "Period5Days";
                    break;
                case ChartPeriodOption.Month:
                    fname = "PeriodM";
                    break;
                case ChartPeriodOption.Month3:
                    fname = "Period3M";
                    break;
                case ChartPeriodOption.Month6:
                    fname = "Period6M";
                    break;
                case ChartPeriodOption.YearStart:
                    fname = "PeriodSY";
                    break;
                case ChartPeriodOption.Year:
                    fname = "PeriodY";
                    break;
                case ChartPeriodOption.AllYear:
                    fname = "PeriodAll";
                    break;
                case ChartPeriodOption.Auto:
                    fname = "PeriodUser";
                    break;
                default:
                    fname = "PeriodAll";
                    break;
            }

            if (selected)
                fname += "_";

            return GetImage(fname + ".png");
        }

        #endregion ChartPeriodOption
        #endregion GraphDataToolBar

    }
}
