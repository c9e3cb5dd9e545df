/*
 * Builds a chart skin from named draw styles, registers and applies it, and restyles the toolbars
 * and the drawing panel. The same code also lays out the two top toolbars, switches the data
 * cycle, period option and percent view, and replaces the list of charted items. These steps share
 * m_Chart, m_ChartPeriodManager, m_FormulaSkin and m_ItemList. SetPeriodOption and SetItemList
 * call SetDataCycle and SetShowAsPercent, so both of those can run several times during one user
 * action. SetDataCycle and SetPeriodOption suspend view refresh while they change settings, then
 * resume it and call RefreshChartPeriod once.
 */
#pragma warning disable CS0108
namespace Solvelin.Ace.UI{using System;using System.Xml;using System.Drawing;using System.Drawing.Design;using System.Windows.Forms;using System.ComponentModel;using System.ComponentModel.Design;using System.Collections;using System.Collections.Generic;using System.IO;using System.Reflection;using System.Globalization;using System.Threading;using Lanralin.CoreClient;using Lanralin.Core;using Easychart.Finance;using Easychart.Finance.Objects;using Easychart.Finance.DataProvider;
using DataCycle=Easychart.Finance.DataCycle;public
partial class Chart:AceRTControlBase, ILanralinHistUpdatee{private
void UpdateAceToolSkin(AceToolBar toolbar,DrawStyle ds,DrawStyle dtds,DrawStyle dtbds){toolbar.Font=ds.
Font;toolbar.BackColor=ds.BackColor;toolbar.ForeColor=ds.ForeColor;for(int i=0;i<toolbar.Items.Count;
i++){ToolStripItem item=toolbar.Items[i];ToolStripDateTime dt=item as ToolStripDateTime;if(dt!=null)
{dt.Font=dtds.Font;dt.ForeColor=dtds.ForeColor;dt.BackColor=dtds.BackColor;dt.BorderColor=dtbds.ForeColor;
}else{item.Font=ds.Font;item.BackColor=ds.BackColor;item.ForeColor=ds.ForeColor;}}}private
void UpdateChartSkin(DrawStyle dsMain){DrawStyle dsBorder=GetDrawStyle("Border");DrawStyle
dsCursor=GetDrawStyle("Cursor");DrawStyle dsGridlines=GetDrawStyle("GridLines");
// Up, NoChange and Down feed the bar pens and brushes in that order (index 0 up, 1 no change, 2
// down): each ForeColor becomes a pen and each BackColor becomes a brush.
DrawStyle dsUp=GetDrawStyle("Up");DrawStyle dsDown=GetDrawStyle("Down");DrawStyle
dsNonChange=GetDrawStyle("NoChange");DrawStyle dsAxisX=GetDrawStyle("AxisX");DrawStyle
dsAxisY=GetDrawStyle("AxisY");DrawStyle dsStatic=GetDrawStyle(
"StaticColors");DrawStyle dsStaticFrame=GetDrawStyle("StaticFrameColor");DrawStyle
dsCursorLabel=GetDrawStyle("CursorLabel");DrawStyle dsMlabel=GetDrawStyle("AxisYMultiplyLabel");
// AreaSelectedColor's ForeColor becomes a pen of width 2, and BackgroundTextColor supplies both
// the colour and the font of the background text.
DrawStyle dsAreaSelectedColor=GetDrawStyle("AreaSelectedColor");DrawStyle dsBackgroundTextColor=
GetDrawStyle("BackgroundTextColor");DrawStyle dsTransparent=GetDrawStyle("StaticTransparentColor");
// The gradient pens take the BackColor of Gradient1 and Gradient2, not the ForeColor.
DrawStyle dsGraph1=GetDrawStyle("Gradient1");DrawStyle dsGraph2=GetDrawStyle("Gradient2");
m_FormulaSkin=new FormulaSkin(SkinName);m_FormulaSkin.NameBrush=new BrushMapper(dsMain.ForeColor);
// All four frame pens of the skin, and of both axes below, use the Border style's BackColor.
m_FormulaSkin.Back.BackGround=new BrushMapper(dsMain.BackColor);m_FormulaSkin.Back.FrameWidth=1;m_FormulaSkin.Back.BottomPen=new PenMapper(dsBorder.BackColor);
m_FormulaSkin.Back.TopPen=new PenMapper(dsBorder.BackColor);m_FormulaSkin.Back.RightPen=new PenMapper(dsBorder.BackColor);
m_FormulaSkin.Back.LeftPen=new PenMapper(dsBorder.BackColor);m_FormulaSkin.NameFont=dsMain.Font;m_FormulaSkin.
Colors=new Color[]{Color.Blue,Color.Red,Color.Fuchsia,Color.DarkGray,Color.Maroon,Color.DarkGreen,Color.
Plum,Color.Orange,Color.Olive,Color.Black};for(int j=0;j<m_FormulaSkin.Colors.Length;j++){string dsName=
string.Format("graph{0}",j+1);DrawStyle ds=GetDrawStyle(dsName);m_FormulaSkin.Colors[j]=ds.BackColor;
}m_FormulaSkin.BarPens=new PenMapper[]{new PenMapper(dsUp.ForeColor),new PenMapper(dsNonChange.ForeColor),
new PenMapper(dsDown.ForeColor)};m_FormulaSkin.BarBrushes=new BrushMapper[]{new BrushMapper(dsUp.BackColor),
new BrushMapper(dsNonChange.BackColor),new BrushMapper(dsDown.BackColor)};m_FormulaSkin.AreaSelectedPen=
new PenMapper(dsAreaSelectedColor.ForeColor,2);m_FormulaSkin.Gradient1=new PenMapper(dsGraph1.BackColor);
// Gridlines on both axes use the GridLines style's BackColor drawn dotted. The CursorLabel style
// passes its ForeColor twice to the label, and the Y axis gets a Clone of the X axis label.
m_FormulaSkin.Gradient2=new PenMapper(dsGraph2.BackColor);m_FormulaSkin.AxisX.Back.BackGround=new BrushMapper(
dsAxisX.BackColor);m_FormulaSkin.AxisX.LabelBrush=new BrushMapper(dsAxisX.ForeColor);m_FormulaSkin.AxisX.
Back.LeftPen.Width=1;m_FormulaSkin.AxisX.MajorTick.LinePen=new PenMapper(dsGridlines.BackColor);m_FormulaSkin.AxisX.MajorTick.LinePen.DashStyle=System.
Drawing.Drawing2D.DashStyle.Dot;m_FormulaSkin.AxisX.Back.BottomPen=new PenMapper(dsBorder.BackColor);
// Further down, three statistic row brushes are created only when the new skin has none. Either
// way, every entry is then replaced by the BackColor of StaticRowColorN, with N counting from 1,
// so a longer array reads more styles.
m_FormulaSkin.AxisX.Back.TopPen=new PenMapper(dsBorder.BackColor);m_FormulaSkin.AxisX.Back.RightPen=new
PenMapper(dsBorder.BackColor);m_FormulaSkin.AxisX.Back.LeftPen=new PenMapper(dsBorder.BackColor);m_FormulaSkin.AxisX.LabelFont=
dsAxisX.Font;m_FormulaSkin.AllXFormats=XFormatCollection.Default;FormulaLabel flab=new FormulaLabel(dsCursorLabel.
ForeColor,dsCursorLabel.BackColor,dsCursorLabel.ForeColor);m_FormulaSkin.AxisX.CursorLabel=flab;m_FormulaSkin.AxisY.Back.BackGround=new
BrushMapper(dsAxisY.BackColor);m_FormulaSkin.AxisY.LabelBrush=new BrushMapper(dsAxisY.ForeColor);m_FormulaSkin.AxisY.
Back.BottomPen=new PenMapper(dsBorder.BackColor);m_FormulaSkin.AxisY.Back.TopPen=new PenMapper(dsBorder.
BackColor);m_FormulaSkin.AxisY.Back.RightPen=new PenMapper(dsBorder.BackColor);m_FormulaSkin.AxisY.Back.
LeftPen=new PenMapper(dsBorder.BackColor);m_FormulaSkin.AxisY.MajorTick.LinePen=new PenMapper(dsGridlines.
BackColor);m_FormulaSkin.AxisY.MajorTick.LinePen.DashStyle=System.Drawing.Drawing2D.DashStyle.Dot;m_FormulaSkin.AxisY.
MultiplylabelBrush=new BrushMapper(dsMlabel.ForeColor);m_FormulaSkin.AxisY.MultiplyBack.FrameColor=dsMlabel.
ForeColor;m_FormulaSkin.AxisY.MultiplyBack.BackGround=new BrushMapper(dsMlabel.BackColor);m_FormulaSkin.
AxisY.MultiplylabelFont=dsMlabel.Font;m_FormulaSkin.AxisY.Back.RightPen.Width=1;m_FormulaSkin.AxisY.Back.
TopPen.Width=1;m_FormulaSkin.AxisY.LabelFont=dsAxisY.Font;m_FormulaSkin.AxisY.CursorLabel=(FormulaLabel)
flab.Clone();m_FormulaSkin.CursorPen=new PenMapper(dsCursor.BackColor);m_FormulaSkin.StatisticForeColor=
new PenMapper(dsStatic.ForeColor);m_FormulaSkin.StatisticFrameColor=new PenMapper(
dsStaticFrame.ForeColor);if(m_FormulaSkin.StatisticRowBrushes==null)m_FormulaSkin.StatisticRowBrushes=
new BrushMapper[]{new BrushMapper(dsStatic.BackColor),new BrushMapper(dsStatic.BackColor),new BrushMapper(dsStatic.BackColor)};for(int
 i=0;i<m_FormulaSkin.StatisticRowBrushes.Length;i++){string cName=string.Format("StaticRowColor{0}",i+
1);DrawStyle ds=GetDrawStyle(cName);m_FormulaSkin.StatisticRowBrushes[i]=new BrushMapper(ds.BackColor);
}m_FormulaSkin.StatisticTransparentColor=new PenMapper(dsTransparent.ForeColor);m_FormulaSkin.StatisticTransparentBackColor=
new PenMapper(dsTransparent.BackColor);DrawStyle dsTitle=GetDrawStyle("StatisticTitle");m_FormulaSkin.
StatisticTitleBrush=new BrushMapper(dsTitle.BackColor);m_FormulaSkin.BackgroundTextColor=new BrushMapper(
dsBackgroundTextColor.ForeColor);m_FormulaSkin.BackgroundTextFont=dsBackgroundTextColor.Font;FormulaSkin.
AddSkin(m_FormulaSkin);ApplaySkin();}private
void ApplaySkin(){FormulaSkin skin=FormulaSkin.GetSkinByName(SkinName);m_Chart.Skin=SkinName;m_FormulaSkin.
FormulaColors=m_SpecialFormulaColors.ToEasyChartColorDictionary();m_Chart.Chart.ShowXAxisInLastArea=ShowOneAxisX;
// The skin is looked up by SkinName in the registry that UpdateChartSkin fills. RemovePrivSkinFile
// does nothing when the skin file is absent, and it logs removal failures instead of throwing
// them.
m_Chart.ApplySkin(skin);}private void RemovePrivSkinFile(string skinName){string fullSkinPath=FormulaSkin.
GetSkinFile(skinName);if(!System.IO.File.Exists(fullSkinPath))return;try{FormulaSkin.RemoveSkin(skinName);
}catch(Exception re){Lanralin.Logger.WriteInfo("Can't delete {0} File since {1}",fullSkinPath,re.Message);}}private
void UpdateDrawPanelSkin(){DrawStyle ds=GetDrawStyle("DrawPanel");SetToolPanelDrawToolFromChart();
// The default line width, dash and colour are reset only when their dirty flags show the user has
// not changed them. After that, every drawn object gets the panel's default pen while m_Manager is
// locked.
if(!ToolDrawWidthDirty)m_ToolPanel.DefaultLineWidth=1;if(!ToolDrawDashStyleDirty)m_ToolPanel.DefaultLineDashStyle=System.
Drawing.Drawing2D.DashStyle.Solid;if(!ToolDrawColorDirty)m_ToolPanel.DefaultLineColor=ds.BackColor;m_ToolPanel.
ForeColor=ds.ForeColor;m_ToolPanel.Font=ds.Font;m_ToolPanel.BackColor=ds.BackColor;PenMapper defaultPen=
m_ToolPanel.DefaultPen;if(m_Manager.Objects!=null){lock(m_Manager){for(int i=0;i<m_Manager.Objects.Count;
i++){BaseObject o=m_Manager.Objects[i];m_Manager.SetBaseObjecDraw(o,defaultPen);}}}}private
void OnBeforeItemListChanged(){ErrorHistData=false;m_Chart.BackgroundText=m_GetDataBackGroundString;
// Resizing is ignored in the designer and while inactive. There are three cases: with no main item
// only the label shows; when the control is at least the minimum size the chart fills it;
// otherwise the chart is hidden and held at the minimum size.
m_Chart.DisplayBackgroundText=true;}private void HandleOnSizeChanged(){if(DesignMode||!ActiveStatus)return;
// The first message is shown whenever the size meets the minimum, even with no item; the second is
// shown when the control is smaller.
string msg1="גרור נייר הנה כדי להציג גרף";string msg2="הגדל חלון להצגת גרף";if(MainItem==null){m_Chart.Visible=
false;m_NoChartLabel.Visible=true;}else if(Width>=ChartMinWidth&&Height>=ChartMinHeight){m_Chart.Visible=
true;m_NoChartLabel.Visible=false;m_Chart.Dock=DockStyle.Fill;}else{m_Chart.Visible=false;m_NoChartLabel.
Visible=true;m_Chart.Dock=DockStyle.None;m_Chart.Width=ChartMinWidth;m_Chart.Height=ChartMinHeight;}if(
Width>=ChartMinWidth&&Height>=ChartMinHeight){m_NoChartLabel.Text=msg1;}else{m_NoChartLabel.Text=msg2;
}m_NoChartLabel.TextAlign=ContentAlignment.MiddleCenter;m_NoChartLabel.Dock=DockStyle.Fill;if(this.ShowStatisticWindowType==
ShowStatisticType.Show)NeedUpdateStatisticWindowShow();UpdateTopToolbarsLocation();}private void HandleToolBarVisibleChanged(object
 sender,EventArgs e){UpdateTopToolbarsLocation();}private
void UpdateTopToolbarsLocation(){if(!m_PeriodToolBar.ToolBarVisible||!m_DatesToolBar.ToolBarVisible)return;
// Acts only when both toolbars are visible and docked on the top edge. If either one is narrower
// than its preferred width, they are stacked: period at (3,0) and dates at y = 4 + the period
// height. Otherwise, if the preferred widths fit, they go side by side; for example, 200 + 250 ≤
// 500 puts dates at x = 3 + the period width.
if(m_PeriodToolBar.Edge!=Edge.Top||m_DatesToolBar.Edge!=Edge.Top)return;if(m_PeriodToolBar.Width<m_PeriodToolBar.
PreferredSize.Width||m_DatesToolBar.Width<m_DatesToolBar.PreferredSize.Width){m_PeriodToolBar.Location=
new Point(3,0);m_DatesToolBar.Location=new Point(3,4+m_PeriodToolBar.Height);return;}if(m_PeriodToolBar.
PreferredSize.Width+m_DatesToolBar.PreferredSize.Width<=Width){if(m_PeriodToolBar.Location.Y!=m_DatesToolBar.
Location.Y){m_PeriodToolBar.Location=new Point(3,0);m_DatesToolBar.Location=new Point(3+m_PeriodToolBar.
Width,0);}}}private void SetDataCycle(ChartDataCycle dataCycle){SetDataCycle(dataCycle,false);
}private void SetShowAsPercent(){SetShowAsPercent(this.ShowAsPercent);}private
void SetShowAsPercent(bool b){bool wasShowAsPercent=m_ShowAsPercent;m_ShowAsPercent=b;
// Percent scaling is on when the flag is set or a compare study exists. In intraday view with the
// flag set, a base rate view is requested. In historical view, an Auto data kind is resolved
// first; Yields, Sigma, Duration and HistSpread turn percent off, and with a compare study so do
// MarketValue, PBVRatio and PERatio.
bool histview=IsHistCycle;bool isComparedShowAsPercent=m_StudiesManager.HasCompareStudy(
0);if(m_StudiesManager!=null)m_StudiesManager.SetPercentView((m_ShowAsPercent||
isComparedShowAsPercent),histview);if((!histview)&&(m_ShowAsPercent))NeedSetBaseRateView();bool
 b2=m_ShowAsPercent;if(histview){HistDataKindDisplay kind=this.HistDataKind;if(kind==HistDataKindDisplay.
Auto)kind=this.HistSqlDataKindToDisplay(this.DisplayedDataKind);bool condition=kind!=HistDataKindDisplay.
Yields&&kind!=HistDataKindDisplay.Sigma&&kind!=HistDataKindDisplay.Duration&&kind!=HistDataKindDisplay.
HistSpread;if(isComparedShowAsPercent)condition&=kind!=HistDataKindDisplay.MarketValue&&kind!=HistDataKindDisplay.
PBVRatio&&kind!=HistDataKindDisplay.PERatio;b2&=condition;isComparedShowAsPercent&=condition;}m_Chart.ShowAsPercent=
isComparedShowAsPercent;m_Chart.ShowAsPercent2=(b2||isComparedShowAsPercent);m_Chart.IsMainAxisY2=(m_ShowAsPercent||isComparedShowAsPercent);
// The chart is rebound after all three flags are set. The tool strip check and the property-change
// event fire only when the flag actually changed.
m_Chart.NeedRebind();if(wasShowAsPercent!=m_ShowAsPercent){ShowAsPercentToolStrip.Checked=m_ShowAsPercent;
OnPropertyChanged();}}private
void UpdateDisplayingMultiIntradayPoints(Easychart.Finance.DataCycle dc){var ido=m_IntradayManager as ChartIntradayDataManager;
// Applies only to a ChartIntradayDataManager. The data is rebound immediately only when the
// multi-point support for the new cycle differs from its current setting.
if(ido!=null){bool b=ido.SupportMultiIntradayPoints;bool b2=ChartPeriodManager.CycleSupportMultiIntraday(dc);
// Does nothing while Locked. A Custom cycle is parsed from CustomDataCycle rather than the enum
// name. With fixed bars, the current total bar count is read before the cycle changes and restored
// through SetCycleFixedBarsView afterwards.
if(b!=b2){ido.SupportMultiIntradayPoints=b2;m_Chart.TryImmediateBindData();}}}private
void SetDataCycle(ChartDataCycle dataCycle,bool changeFixedBars){if(Locked)return;Easychart.Finance.DataCycle
 old=m_Chart.CurrentDataCycle;m_ChartDataCycle=dataCycle;string
 ds=m_ChartDataCycle.ToString();if(m_ChartDataCycle==ChartDataCycle.Custom){ds=CustomDataCycle;
}Easychart.Finance.DataCycle cycle=Easychart.Finance.DataCycle.Parse(ds);bool fixedbars=changeFixedBars
 && FixedBarsNumber && m_Chart.Chart.DataProvider!=null;if(fixedbars){m_ChartPeriodManager.TotalBars=m_ChartPeriodManager.GetCurrentViewTotalBars();
}m_Chart.CurrentDataCycle=cycle;bool histview=IsHistCycle;SetComparedDataTransform();m_Chart.FixedTime=
m_ShowFixedTime;bool onstart=false;if(!histview){UpdateDisplayingMultiIntradayPoints(m_Chart.CurrentDataCycle);
// onstart is true when the first intraday point falls on a later date than the chart's end date.
// In that case, with an Auto period, the view end jumps to the last point. The historical
// statistic window has no time column.
onstart|=(m_IntradayManager.DataManager.FirstPointTime.Date>m_Chart.EndTime.Date);}m_Chart.PriceLabelFormat=
this.GetPriceLabelFormat();if(histview){m_Chart.StatisticWindowItems="CODE:נייר;DATE:תאריך;OPEN:פתיחה;"+
"HIGH:גבוה;LOW:נמוך;CLOSE:סגירה;PERCENT:שינוי%";}else{m_Chart.StatisticWindowItems="CODE:נייר;DATE:תאריך;Time:זמן;OPEN:פתיחה;"+
"HIGH:גבוה;LOW:נמוך;CLOSE:סגירה;PERCENT:שינוי%";}m_ChartPeriodManager.SuspendViewRefresh=true;if(fixedbars){m_ChartPeriodManager.
SetCycleFixedBarsView();}if(onstart&&m_ChartPeriodManager.ChartPeriodOption==Solvelin.Ace.UI.ChartPeriodOption.
Auto)m_ChartPeriodManager.ViewEndTime=m_IntradayManager.DataManager.LastPointTime;m_ChartPeriodManager.SuspendViewRefresh=
false;m_ChartPeriodManager.RefreshChartPeriod();UpdateStockRenderType();if(histview!=ChartPeriodManager.
IsHistCycle(old))NeedSetBaseRateView();SetShowAsPercent();UpdateDataCycleToolStrip();DataKindToolStrip.
Enabled=histview;OnCaptionChanged();OnPropertyChanged();}private
void SetItemList(ItemInfoList newList){SetItemList(newList,false);}private
ItemInfoList CloneItemInfoList(ItemInfoList src){ItemInfoList clon=new ItemInfoList();if(src==null ||
 src.Count==0)return clon;clon.AddRange(src.ToArray());return clon;}private
void SetItemList(ItemInfoList newList,bool force_set){if(this.m_ItemList==null){Lanralin.Logger.WriteWarning("Chart.SetItemList() - itemlist is null!! isinit={0}",
this.IsInitialized);}if(!force_set){if(Locked||IsEqualItemListContent(m_ItemList,newList)||newList==
null){m_ReplaceGraphTool.Enabled=(m_ItemList!=null)&&(m_ItemList.Count==1);return;}}OnBeforeItemListChanged();
// Unless forced, the method returns when Locked, when the content is equal, or when the list is
// null, updating only the replace tool. Past that point: if AddItems fails, the current list is
// copied and cleared, and the copy goes to SetDecreasedItemListToCluster. When the main item
// changes, drawn objects are cleared only if no layout XML is pending, and that XML is discarded
// either way.
m_WaitingforFirstDataToRebind=true;ItemInfo oldmain=MainItem;bool
 ifsavedfile=(oldmain!=null)&&IsAutoSaveFile();RemoveItemsStudies();if(ShowDividends)RemoveDividendStudies();m_Chart.Visible=
true;m_NoChartLabel.Visible=false;if(m_OnSetDecreasedItemListToCluster){m_ItemList=CloneItemInfoList(newList);
}else if(!AddItems(newList,false)){ItemInfoList
 itemlist=CloneItemInfoList(m_ItemList);m_ItemList.Clear();SetDecreasedItemListToCluster(itemlist);
}CoreClient.ForceHistUpdatesNow();Item main=MainItem;if(main!=null){BursaTradePeriod.ItemExchangeType oldtype=
BursaTradePeriod.GetExchangeType(main);if(ShowDividends)InsertMainItemDividendStudy();if(!main.Equals(
oldmain)){lock(m_Manager){if(m_LayoutObjectsXmlElements==null)m_Manager.Objects.Clear();m_LayoutObjectsXmlElements=
null;}var mainitemtype=BursaTradePeriod.GetExchangeType(oldmain);if(oldtype==mainitemtype&&ChartPeriodOption==
Solvelin.Ace.UI.ChartPeriodOption.Auto){m_Chart.StartTime=m_ChartPeriodManager.ViewStartTime;m_Chart.EndTime=
m_ChartPeriodManager.ViewEndTime;}else{m_Chart.EndTime=DateTime.MinValue;}m_Chart.ResetStatisticWindow();
// The view period is kept only when the exchange types of the new and old main items match and the
// period is Auto; otherwise EndTime is reset to DateTime.MinValue. Items after the first are added
// to the view, and the studies manager receives its own list copy.
m_StudiesManager.ResetItemPens();}for(int
 i=1;i<m_ItemList.Count;i++){AddItemToView(m_ItemList[i]);}if(m_StudiesManager!=null){m_StudiesManager.
ItemList=CloneItemInfoList(m_ItemList);}m_Chart.Symbol=main.Symbol;m_Chart.PriceLabelFormat=GetPriceLabelFormat();
// An unknown displayed kind is resolved through the historical manager, and the result selects the
// axis rate format, which is computed with a NaN value.
HistSqlDataKind histkind=this.DisplayedDataKind;if(histkind==HistSqlDataKind.CurrentlyUnknown){var m_HistManagerAsObj
=m_HistManager as ChartHistoricalDataManager;if(m_HistManagerAsObj!=null && main!=null)histkind=m_HistManagerAsObj.GetItemRealDataKind(this.MainItem);
}AxisYFormat=BursaTradePeriod.GetRecommendRateFormat(main,histkind,double.NaN);AxisYPercentFormat=BursaTradePeriod.
GetRecommendPercentFormat(main);ExchangeIntraday intraday=ChartPeriodManager.UnknownExchangeIntraday;
// Unknown exchange intraday and holiday rules are the defaults. The new main item's exchange type,
// ISR or US, selects specific rules.
IExchangeHoliday holiday=ChartPeriodManager.UnknownExchangeHolidy;if(oldtype==BursaTradePeriod.ItemExchangeType.
ISR){intraday=ChartPeriodManager.IsraelExchangeIntraday;holiday=ChartPeriodManager.IsraelExchangeHolidy;
}else if(oldtype==BursaTradePeriod.ItemExchangeType.US){intraday=ChartPeriodManager.IntlExchangeIntraday;
// In symmetrical compare mode the intraday rules are built from all items, not just the main one.
holiday=ChartPeriodManager.IntlExchangeHolidy;}if(SymmetricalCompare)intraday=ChartPeriodManager.CreateExchangeIntraday(
intraday,this.ItemList);m_Chart.IntradayInfo=intraday;m_Chart.ExchangeHoliday=holiday;}UpdateSelectStudyToolControls();
// Template auto-load and auto-delete are enabled only when an auto-save file exists. Replacing the
// graph is allowed only with exactly one item.
m_TemplateAutoLoadToolStrip.Enabled=m_TemplateAutoDelToolStrip.Enabled=IsAutoSaveFile();m_ReplaceGraphTool.
Enabled=ItemList.Count==1;SetShowAsPercent();SetComparedDataTransform();NeedSetBaseRateView();OnCaptionChanged();
// The current bars view is saved first. If the current cycle does not fit the new period, the
// period's recommended cycle is set.
OnPropertyChanged();}private void SetPeriodOption(ChartPeriodOption opt){if(Locked)return;m_ChartPeriodManager.
SaveCurrentBarsView();SetDataCycleToolStripList(opt);m_ChartPeriodManager.SuspendViewRefresh=true;if(!ChartPeriodManager.
IsCycleMatchPeriod(opt,this.DataCycle))SetDataCycle(ChartPeriodManager.GetPeriodRecommendedCycle(opt));
// Any period other than Auto resets the chart drag mode.
if(opt!=Solvelin.Ace.UI.ChartPeriodOption.Auto)m_Chart.ResetChartDragMode();SetManagerTheoreticPointsProperty(
ShowTheoreticPoints);UpdateDisplayingMultiIntradayPoints(m_Chart.CurrentDataCycle);m_ChartPeriodManager.
ChartPeriodOption=opt;ChartDataCycle
 newcycle=DataCycle;if(DataCycle==ChartDataCycle.Custom)newcycle=ChartDataCycle.Custom;if(m_ChartPeriodManager.
ShowFixedBarsNumber&&opt!=Solvelin.Ace.UI.ChartPeriodOption.Auto){ChartDataCycle toselect=GetPeriodFixedBarsMatchCycle();
// In fixed-bars mode with a manual period, the cycle chosen by GetPeriodFixedBarsMatchCycle
// replaces the current one when it differs.
if(toselect!=m_ChartDataCycle)newcycle=toselect;}SetDataCycle(newcycle);m_ChartPeriodManager.SuspendViewRefresh=
false;m_ChartPeriodManager.RefreshChartPeriod();OnCaptionChanged();NeedSetBaseRateView();}public ChartDataCycle GetPeriodFixedBarsMatchCycle(){
// Cycles are tried in enum declaration order, skipping Custom and any that do not match the
// period. The first whose TotalBars, counted forward from the view start, reach the last point's
// time wins. For example, if 100 bars of a short cycle fall short of that time and 100 bars of a
// longer cycle pass it, the longer one is chosen. If none qualify, YEAR is used for historical
// periods and HOUR otherwise.
if(!FixedBarsNumber||m_Chart.Chart.DataProvider==null)return m_ChartDataCycle;ChartPointInfo p1=m_IntradayManager.
DataManager.GetLastPoint(MainItem);if(p1==null)return m_ChartDataCycle;DateTime end=p1.Time;DateTime
 start=m_ChartPeriodManager.ViewStartTime;var
 arr=System.Enum.GetValues(typeof(ChartDataCycle));foreach(ChartDataCycle cur in arr){if(cur==ChartDataCycle.Custom)continue;
// AddBarsToDate measures how far TotalBars bars of this cycle reach from the view start.
if(!ChartPeriodManager.IsCycleMatchPeriod(ChartPeriodOption,cur))continue;Easychart.Finance.DataCycle
 dc=Easychart.Finance.DataCycle.Parse(cur.ToString());DateTime dt=m_Chart.Chart.AddBarsToDate(start,m_ChartPeriodManager.
TotalBars,dc);if(dt>=end)return cur;}if(ChartPeriodManager.IsHistPeriod(ChartPeriodOption))return ChartDataCycle.
YEAR;else return ChartDataCycle.HOUR;}private void SetManagerTheoreticPointsProperty(TheoreticPointDisplay
 tpd){if(IsHistCycle)tpd=TheoreticPointDisplay.NoTheoretic;ChartIntradayDataManager
 ctdm=m_IntradayManager as ChartIntradayDataManager;if(ctdm==null)return;ctdm.ShowTheoreticPoints=tpd;
// Historical cycles force NoTheoretic points. TICK data always renders as Line. GetCycleKind
// depends on enum order: DAY and later cycles count as historical, an Auto period or one before
// ManualIntraday15Minutes counts as intraday, and anything else counts as multi-intraday.
OnPropertyChanged();}private
void UpdateStockRenderType(){SetStockRenderType(GraphType);}private void SetStockRenderType(Easychart.Finance.StockRenderType
 srt){Easychart.Finance.StockRenderType newType=srt;if(DataCycle==ChartDataCycle.TICK)newType=Easychart.Finance.StockRenderType.
Line;m_Chart.StockRenderType=newType;UpdateGraphTypeToolStrip();OnPropertyChanged();}public static ChartCycleKind GetCycleKind(ChartDataCycle chdc,ChartPeriodOption
 period){if
(chdc>=ChartDataCycle.DAY)return ChartCycleKind.
Historical;if(period==Solvelin.Ace.UI.ChartPeriodOption.Auto || period<ChartPeriodOption.ManualIntraday15Minutes
)return ChartCycleKind.Intraday;return ChartCycleKind.MultiIntraday;}public event EventHandler ChartObjectsInitialized;}}
