/*
 * Loads and deletes per-symbol chart templates, takes data notices from the historical and
 * intraday managers, keeps the studies manager and the chart's formula string in step, tracks
 * which study is selected, and reapplies skins. Data callbacks may arrive off the UI thread, so
 * they only set flags under a lock on m_StudiesManager. HandleGuiTimer later reads those flags
 * through SetSafeErrorData and RebindChartData, and the rebind is marshalled to the AceBar thread.
 * Studies-manager events go through OnAddRemoveStudy, which pushes pens and the formula string
 * back into m_Chart. Selection is captured by GetSelectedStudyDetails and restored by
 * SelectStudyMakeVisible; ResetSelectedStudyDetails clears all four selection fields together.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Design;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml;

using Solvelin.Ace.Util;

using Lanralin;
using Lanralin.Core;
using Lanralin.CoreClient;
using Easychart.Finance;
using Easychart.Finance.Objects;

namespace Solvelin.Ace.UI
{
	// Chart control
	public partial class Chart : AceRTControlBase, ILanralinHistUpdatee
	{
		#region AutoSave and Template Support

		/// <summary>
		/// Returns full auto save file name.
		/// Empty if no file was saved.
		/// </summary>
		/// <returns></returns>
		private string GetAutoSaveFullFname()
		{
			// An empty name is returned unchanged instead of being resolved under Templates.
			// GetFile may itself return null, as LoadChartTemplate checks.
			string rc = GetAutoSaveFname();
			if (!string.IsNullOrEmpty(rc))
				rc = AceFile.Instance.GetFile(null, "Templates", rc);
			return rc;
		}

		/// <summary>
		/// Returns false with nothing changed when there is no auto-save name or the user cancels.
		/// Once the user confirms, drawing objects are cleared and the menu items refreshed even if
		/// the delete fails, so the return value reports only the file deletion.
		/// </summary>
		private bool DelAutoSaveFile()
		{
			string rc = GetAutoSaveFname();
			if (string.IsNullOrEmpty(rc))
				return false;
			string msg = Locale.GetString("האם למחוק את התבנית לנייר?");
			var result = AceMessageBox.Show(AceMessageBoxButtons.OKCancel, AceMessageBoxResult.Ok, Locale.GetString("שמירת כלי ציור לנייר"), msg);
			if (result != AceMessageBoxResult.Ok)
				return false;
			bool succ = AceFile.Instance.TryDelUserFile(null, "Templates", rc);
			if (!succ)
			{
				string cmsg = Locale.GetString("לא ניתן למחוק תבנית גרף לנייר?");
				AceMessageBox.Show(AceMessageBoxButtons.OK, AceMessageBoxResult.Ok, Locale.GetString("מחיקת תבנית גרף"), cmsg);
			}
			m_Manager.Objects.Clear();
			m_Chart.NeedRedraw();
			OnPropertyChanged();
			// Both menu items follow whether the auto-save file still exists, so a successful
			// delete disables them.
			m_TemplateAutoLoadToolStrip.Enabled = 
			m_TemplateAutoDelToolStrip.Enabled = IsAutoSaveFile();
			return succ;
		}

		/// <summary>
		/// The overwrite prompt appears only when a file already exists. A first save goes ahead
		/// without asking.
		/// </summary>
		private void TemptaleAutoSave()
		{
			if (IsAutoSaveFile())
			{
				string msg = Locale.GetString("האם לדרוס את התבנית הקיימת לנייר?");
				var result = AceMessageBox.Show(AceMessageBoxButtons.OKCancel,
					AceMessageBoxResult.Ok, Locale.GetString("שמירת כלי ציור לנייר"), msg);
				if (result != AceMessageBoxResult.Ok)
					return;
			}
			string fname = GetAutoSaveFname();
			if (string.IsNullOrEmpty(fname))
				return;
			// Makes sure the Templates subfolder named by m_ChartAutoSaveDir exists before the
			// template is saved into it.
			AceFile.Instance.CreateUserFolder(null, Path.Combine("Templates", m_ChartAutoSaveDir));
			AceControlsManager.Instance.SaveAsTemplate(this, fname, true);
			m_TemplateAutoDelToolStrip.Enabled =
			m_TemplateAutoLoadToolStrip.Enabled = IsAutoSaveFile();
		}

		private void LoadChartObjects()
		{
			LoadChartObjects(GetAutoSaveFname());
		}

		/// <summary>
		/// Restores only the drawing objects, taken from the first ObjectsXmlElementsString element
		/// anywhere in the template. If the file or that element is missing, it returns with
		/// nothing changed and the menu items untouched. An empty payload clears all objects. A
		/// parse failure shows a message and also skips the menu refresh.
		/// </summary>
		private void LoadChartObjects(string fname)
		{
			if (string.IsNullOrEmpty(fname))
				return;
			string chartElementsString = null;
			var elem = new XmlDocument();

			// Load (default only) - void if no file exists
			if (!AceFile.Instance.TryReadUserXmlFile("", elem, "Templates", fname))
				return;

			// What Kind of format is it?
			var node = elem.DocumentElement.SelectSingleNode("//ObjectsXmlElementsString");
			if (node == null)
				return;
			// Only a CDATA first child is read. Any other child leaves the string null, which
			// takes the clear-all branch below.
			var cdata = node.FirstChild as XmlCDataSection;
			if (cdata != null)
				chartElementsString = cdata.Value;

			if (string.IsNullOrEmpty(chartElementsString))
			{
				m_Manager.Objects.Clear();
				m_Chart.NeedRedraw();
				OnPropertyChanged();
			}
			else
			{
				try
				{
					var objXmlElem = new XmlDocument();
					if (!string.IsNullOrEmpty(chartElementsString))
						objXmlElem.LoadXml(chartElementsString);
					XmlElement objsElem = objXmlElem.DocumentElement;
					LoadDrawObjectsXmlElements(objsElem);
				}
				catch
				{
					string msg = Locale.GetString("לא ניתן לטעון תבנית");
					AceMessageBox.Show(AceMessageBoxButtons.OK, AceMessageBoxResult.Ok, Locale.GetString("שמירת תבנית גרף לנייר"), msg);
					return;
				}
			}
			m_TemplateAutoDelToolStrip.Enabled =
			m_TemplateAutoLoadToolStrip.Enabled = IsAutoSaveFile();
		}

		/// <summary>
		/// Passes silent through explicitly, so by default the auto-template path prompts, even
		/// though LoadChartTemplate alone defaults to silent.
		/// </summary>
		private bool TryApplyAutoTemplate(bool silent = false)
		{
			return LoadChartTemplate(GetAutoSaveFname(), silent);
		}

		/// <summary>
		/// Applies a whole template and reports success. It returns false for an empty name, a file
		/// not found, a declined confirmation, a load exception (logged, not shown) or a null
		/// template. On success, OnAfterInitialize runs after ApplyTemplate so the control
		/// re-finishes setup with the template's settings.
		/// </summary>
		private bool LoadChartTemplate(string fname, bool silent = true)
		{
			if (string.IsNullOrEmpty(fname))
				return false;
			string fullfname = AceFile.Instance.GetFile(null,
				"Templates", fname);
			if (fullfname == null)
			{
				if(!silent)
					AceMessageBox.Show(AceMessageBoxButtons.OK, AceMessageBoxResult.None,
						Locale.GetString("טעינת תבנית גרף לנייר"), "לא נמצאה תבנית עבור נייר זה");
				return false;	// processing is finish
			}

			// Confirmation Dialog in case of manual load
			if (!silent)
			{
				string msg = Locale.GetString("פעולה זו עשוייה להחליף את תצוגת הגרף, האם להמשיך?");
				var confirm = AceMessageBox.Show(AceMessageBoxButtons.OKCancel, AceMessageBoxResult.Ok,
					Locale.GetString("טעינת תבנית גרף לנייר"), msg);
				 if (confirm != AceMessageBoxResult.Ok)
					return false;
			}

			MziObjectTemplate tmpl = null;
			try
			{
				tmpl = MziObjectTemplate.Load(fullfname);
			}
			catch (Exception ex)
			{
				Logger.WriteInfo("Failed to Auto load Chart template from {0}. {1}", fullfname, ex.Message);
				return false;
			}
			if (tmpl == null)
				return false;
			AceControlsManager.Instance.ApplyTemplate(tmpl, this);
			OnAfterInitialize();
			return true;
		}

		/// <summary>
		/// Tries the auto template silently. On success the built-in layout's objects are dropped
		/// and the item studies in area 0 are removed, so they don't duplicate what the template
		/// brought. On failure, and only if asked, it falls back to the semicolon-separated study
		/// list "MAIN;VOL".
		/// </summary>
		private void LoadAutoTemplate(bool setDefaultOnFail = false)
		{
			if (TryApplyAutoTemplate(true))
			{
				// Make sure to remove Elements from builtin Layout, overwritten by template
				m_LayoutObjectsXmlElements = null;

				// No defaults, but even so, remove Item Studies (deveoprs usage...)
				RemoveItemsStudies();
			}
			else if (setDefaultOnFail)
			{
				m_StudiesManager.SetStudies("MAIN;VOL");
			}
		}

		#endregion

		#region CursorWin Settings

		/// <summary>
		/// Replaces the chart library's statistic-window captions with localized ones and switches
		/// that window to right-to-left.
		/// </summary>
		private void SetCursorWindowHebrewCaptions()
		{
			// Set Window captions in spite of our custom code
			m_Chart.StatisticWindowChangeCaption = "שינוי";	// "Change";
			m_Chart.StatisticWindowCloseCaption = "סגירה";	// "Close";
			m_Chart.StatisticWindowCurrentCaption = "נוכחי";	// "Current";
			m_Chart.StatisticWindowDateCaption = "זמן";	// "Date";
			m_Chart.StatisticWindowHighCaption = "גבוה";	// "High";
			m_Chart.StatisticWindowLastCaption = "אחרון";	// "Last";
			m_Chart.StatisticWindowLowCaption = "נמוך";	// "Low";
			m_Chart.StatisticWindowOpenCaption = "פתיחה";	// "Open";
			m_Chart.StatisticWindowPercentCaption = "אחוז";	// "Percent";
			m_Chart.StatisticWindowSymbolCaption = "נייר";	// "Symbol";
			m_Chart.StatisticWindowVolumeCaption = "מחזור";	// "Volume";
			m_Chart.StatisticWindowNoValueCaption = "ללא ערך";	// "No Value";
			m_Chart.StatisticWindow.RightToLeft = RightToLeft.Yes;
			// Remove dot before thousands
			m_Chart.SetStatisticFormulaFormat("VOLUME", "#,###");

			// Each entry is a KEY:caption pair, and the pairs are separated by semicolons. Keys
			// are used exactly as written, including "Time".
			m_Chart.StatisticWindowItems =
				"CODE:נייר;DATE:תאריך;Time:זמן;OPEN:פתיחה;HIGH:גבוה;LOW:נמוך;CLOSE:סגירה";
		}

		#endregion

		#region LoadPlugins

		/// <summary>
		/// Process-wide and static: it runs once, guarded by IsLoadPlugins. If the plugins folder
		/// is missing it throws before setting the flag, so a later call tries again. The image
		/// root is set before plugins load so that they can resolve images.
		/// </summary>
		public static void LoadPlugins()
		{
			if (IsLoadPlugins)
				return;

			PluginManager.RegExecutingAssembly();
			string pluginsDir = Path.Combine(AceFile.Instance.AceAppData, "Plugins");
			string imageDirBase = Path.Combine(AceFile.Instance.RunDir, "Image\\EasyChart");
			if (!Directory.Exists(pluginsDir))
			{
				 throw new AceException("Studies: Plugins folder is not exist");
			}
			FormulaHelper.ImageRoot = imageDirBase;
			PluginManager.Load(pluginsDir);
			
			IsLoadPlugins = true;
		}

		#endregion

		#region ChartData
		/// <summary>
		/// Both managers are created here, but the historical one starts as the active
		/// ChartDataManager. It gets the studies manager's BaseStudyHelper only if
		/// InitStudiesManager has already run.
		/// </summary>
		private void InitChartDataManager()
		{
			m_IntradayManager = new ChartIntradayDataManager(CoreClient, this);
			m_HistManager = new ChartHistoricalDataManager(CoreClient, this);
			if (m_StudiesManager != null)
				(m_HistManager as ChartHistoricalDataManager).BaseStudyHelper = m_StudiesManager.BaseStudyHelper;
			ChartDataManager = m_HistManager;
		}

		/// <summary>
		/// Only flags are set here, under the studies-manager lock. The real rebind normally
		/// happens on the next GUI timer tick. The exception is the first data after a restart or
		/// reactivation, which is rebound at once; RebindChartData marshals that call to the UI
		/// thread.
		/// </summary>
		public void OnDataUpdate(ILanralinHistUser user, bool totalUpdate)
		{
			bool rebind = false;
			using (TimedLock.Lock(m_StudiesManager))
			{
				m_DataChanged = true;
				m_TimeoutData = false;
				ErrorHistData = false;
				// m_FirstDataChanged copies the waiting flag, so it is true only for the first
				// update after a wait was requested.
				rebind = m_FirstDataChanged = m_WaitingforFirstDataToRebind;
			}
			if(rebind)
			{
				RebindChartData();
			}
		}

		/// <summary>
		/// The flag is consumed and cleared by SetSafeErrorData on the next timer tick.
		/// </summary>
		public void OnDataTimeOut(ILanralinHistUser user)
		{
			using (TimedLock.Lock(m_StudiesManager))
				m_TimeoutData = true;
		}

		/// <summary>
		/// Builds a label template of placeholders filled by the chart. Historical cycles show the
		/// date only; intraday cycles add the time. For example, a main item named X on an intraday
		/// cycle gives "X {CLOSE} {D:yyyy-MM-dd HH:mm:ss}". With no main item and no full format,
		/// the label is empty.
		/// </summary>
		private string GetPriceLabelFormat()
		{
			bool isHistCycle = IsHistCycle;
			if (FullPriceLabelFormat)
			{
				if (isHistCycle)
					return "{OPEN}:פתיחה {HIGH}:גבוה {LOW}:נמוך {CLOSE}:סגירה {D:yyyy-MM-dd}";
				return "{OPEN}:פתיחה {HIGH}:גבוה {LOW}:נמוך {CLOSE}:סגירה {D:yyyy-MM-dd HH:mm:ss}";
			}
			
			ItemInfo item = MainItem;
			if (item == null)
				return string.Empty;
			if (isHistCycle)
				return item.Name + " {CLOSE} {D:yyyy-MM-dd}";
			return item.Name + " {CLOSE} {D:yyyy-MM-dd HH:mm:ss}";
		}

		/// <summary>
		/// Outside the first change after a wait, a rebind is always allowed. On that first change,
		/// the manager for the current cycle must already hold data for MainItem, so an empty first
		/// response does not bind a blank chart. If either manager is not its concrete type, the
		/// answer is false.
		/// </summary>
		private bool IsAllowToRebindDataAfterFirstChange()
		{
			if(m_FirstDataChanged == false)
				return true;

			var histManager = m_HistManager as ChartHistoricalDataManager;
			var intraManager = m_IntradayManager as ChartIntradayDataManager;
			if (histManager == null || intraManager == null)
				return false;

			bool isHistCycle = IsHistCycle;
			return (isHistCycle && !histManager.DataManager.IsEmpty(MainItem)) ||
					(!isHistCycle && !intraManager.DataManager.IsEmpty(MainItem));
		}

		/// <summary>
		/// Must run on the AceBar thread, so it re-posts itself there. Any exception while reaching
		/// AceBar silently aborts the rebind.
		/// </summary>
		private void RebindChartData()
		{
			try
			{
				XMziBar aceBar = MziGui.Application.AceBar;
				if (aceBar != null && aceBar.InvokeRequired)
				{
					aceBar.BeginInvoke(new Action(() => RebindChartData()));
					return;
				}
			}
			catch
			{
				return;
			}

			using (TimedLock.Lock(m_StudiesManager))
			{
				// Nothing is pending or the control is inactive. The flags stay as they are, so a
				// later tick or activation retries.
				if (!m_DataChanged || !ActiveStatus)
					return;
				if (m_WaitingforFirstDataToRebind && !m_FirstDataChanged)
					return;

				if (!IsAllowToRebindDataAfterFirstChange())
				{
					// Drops this change but keeps the waiting flags, so the next OnDataUpdate
					// triggers another attempt.
					m_DataChanged = false;
					return;
				}

				// If had timeout msg - no need now (?)
				HideTimeoutBackGroundText();

				// DataKindToolStrip
				var histManager = m_HistManager as ChartHistoricalDataManager;
				if (histManager != null && MainItem != null)
				{
					DisplayedDataKind = histManager.GetItemRealDataKind(MainItem);
				}

				// Compare related data transformaton
				SetComparedDataTransform();

				// Set IntradayInfo
				UpdateIntraDayExchangeTimes();

				// Binding immediately avoids a visible redraw cycle. Other updates use the
				// deferred NeedRebind.
				if (m_FirstDataChanged)	// After a restart/reactivate
				{						// No blinking - critical for remote sessions
					m_Chart.TryImmediateBindData();
				}
				else
				{
					m_Chart.NeedRebind();
				}

				// On first data with a fixed bar count and a non-Auto period, the view is reset
				// with refresh suspended, then the cycle is switched to match the fixed bars. The
				// final reset then refreshes with the new cycle.
				if (m_FirstDataChanged && FixedBarsNumber)
				{
					if (ChartPeriodOption != ChartPeriodOption.Auto)
					{
						m_ChartPeriodManager.SuspendViewRefresh = true;
						m_ChartPeriodManager.ForceResetCurrentChartView();
						m_ChartPeriodManager.SuspendViewRefresh = false;
						var cycle = GetPeriodFixedBarsMatchCycle();
						if (cycle != DataCycle)
							SetDataCycle(cycle);
					}
					m_ChartPeriodManager.ForceResetCurrentChartView();
				}
				else {m_ChartPeriodManager.RefreshChartPeriod(true);}

				NeedSetBaseRateView();
				
				// Flags are cleared only after all steps finish. Any early return above leaves the
				// change pending for the next tick.
				m_DataChanged = false;
				m_WaitingforFirstDataToRebind = false;
				m_FirstDataChanged = false;
				m_Chart.ShowLastCursor();
			}
		}

		/// <summary>
		/// Intraday only. This widens the first exchange session in IntradayInfo so that the loaded
		/// data fits inside it. The start moves back to the first point's hour and minute when
		/// CompareTimes ranks it later, and the end moves forward likewise; for example, a first
		/// point at 09:15 gives a start of 09:15 on day 1/1/1. A session whose start and end are
		/// both OADate 0 is left alone.
		/// </summary>
		private void UpdateIntraDayExchangeTimes()
		{
			if (IsHistCycle)
				return;
			var manager = m_IntradayManager as ChartIntradayDataManager;
			if (manager == null || manager.DataManager == null)
				return;
			ExchangeIntraday timesIdProp = m_Chart.IntradayInfo;
			if (timesIdProp == null || timesIdProp.Count == 0)
				return;
			DateTime newStartTime = DateTime.FromOADate(timesIdProp[0].Time1);
			DateTime newEndTime = DateTime.FromOADate(timesIdProp[0].Time2);

			if (newStartTime == DateTime.FromOADate(0)   &&   newEndTime == DateTime.FromOADate(0))
				return;
				
			DateTime firstTime, lastTime;
			if (!manager.DataManager.GetMinMaxPointsTime(out firstTime, out lastTime, -5))
				return;

			// Need Update?
			bool changed = false;
			if (ChartItemPoints.CompareTimes(newStartTime, firstTime) > 0)
			{
				newStartTime = new DateTime(1, 1, 1, firstTime.Hour, firstTime.Minute, 0);
				changed = true;
			}
			if (ChartItemPoints.CompareTimes(newEndTime, lastTime) < 0)
			{
				newEndTime = new DateTime(1, 1, 1, lastTime.Hour, lastTime.Minute, 0);
				changed = true;
			}

			// Yep..
			if (changed)
			{
				m_Chart.IntradayInfo = ChartPeriodManager.CreateExchangeIntraday(timesIdProp, newStartTime, newEndTime);
			}
		}

		/// <summary>
		/// Clears the pending timeout flag only when the current background text is the one this
		/// control last produced for a timeout, so unrelated background text does not affect it.
		/// </summary>
		private void HideTimeoutBackGroundText()
		{
			using (TimedLock.Lock(m_StudiesManager))
				if (m_Chart.BackgroundText == m_LastTimeoutBackGroundText)
					m_TimeoutData = false;
		}

		/// <summary>
		/// This getter has a side effect. It records the text it returns in
		/// m_LastTimeoutBackGroundText so that HideTimeoutBackGroundText can recognise it later.
		/// The suffix depends first on a "Net" database type, then on the net-in-update flag, and
		/// otherwise marks a local source.
		/// </summary>
		private string TimeoutBackGroundText
		{
			get
			{
				m_LastTimeoutBackGroundText = m_TimeOutMsg;
				string dbType = CoreClient.LanralinHistDbType;
				bool isNetDb = CoreClient.IsNetLanralinHistDb;
				string netOrLocalMsg = "מקומי";
				if (dbType == "Net")
					netOrLocalMsg = "רשת";
				else if (isNetDb)
					netOrLocalMsg = "רשת בעדכון";
				m_LastTimeoutBackGroundText = string.Format("{0} - {1}", m_TimeOutMsg, netOrLocalMsg);
				return m_LastTimeoutBackGroundText;
			}
		}
		
		/// <summary>
		/// Reads and clears the timeout flag under the lock, then does the UI work outside it. A
		/// timeout is therefore reported once per occurrence, setting the background text and
		/// ErrorHistData.
		/// </summary>
		protected void SetSafeErrorData()
		{
			string backgroundMsg = string.Empty;
			bool timeoutData = false;
			using (TimedLock.Lock(m_StudiesManager))
			{
				timeoutData = m_TimeoutData;
				m_TimeoutData = false;
			}
			
			if (timeoutData)
			{
				if (timeoutData)
					backgroundMsg = TimeoutBackGroundText;
				m_Chart.BackgroundText = backgroundMsg;
				ErrorHistData = true;
			}
		}
		#endregion

		#region Overrides
		/// <summary>
		/// Skipped while disposing, suspended or not yet initialized. The error text is set before
		/// the rebind, so a timeout and fresh data on the same tick are both handled, the timeout
		/// first.
		/// </summary>
		protected override void HandleGuiTimer(object sender, EventArgs e)
		{
			base.HandleGuiTimer(sender, e);
			if (IsDisposed || Disposing || m_SuspendGuiTimer || !IsInitialized)
				return;

			SetSafeErrorData();
			RebindChartData();
			SetBaseRatesView();
			UpdateStatisticWindowShow();
		}

		/// <summary>
		/// On first activation the control is detached from its parent while Initialize and the
		/// saved XML load run, and re-added afterwards; this needs a non-null Parent. Each
		/// activation re-enables both data managers and tries a rebind, which does nothing unless
		/// data changed.
		/// </summary>
		protected override void OnControlActivate(bool firstTime)
		{
			if (firstTime)
			{
				var parent = Parent;
				parent.Controls.Remove(this);
				Initialize();
				if (XmlElement != null)
					InternalLoadFromElement();
				parent.Controls.Add(this);
			}
			base.OnControlActivate(firstTime);

			m_IntradayManager.Active = true;
			m_HistManager.Active = true;
			SetPeriodToolbarButtons();
			RebindChartData();
		}

		protected override void OnControlDeactivated()
		{
			base.OnControlDeactivated();

			// Inactive managers pair with the ActiveStatus check in RebindChartData.
			m_IntradayManager.Active = false;
			m_HistManager.Active = false;
		}

		protected override void OnControlActivateDone()
		{
			base.OnControlActivateDone();
			UpdateTopToolbarsLocation();
		}

		protected override void OnControlDockChanged(object data)
		{
			base.OnControlDockChanged(data);
			UpdateTopToolbarsLocation();
		}
		#endregion

		#region MTM Broker related
		/// <summary>
		/// Marshalled to the AceBar thread like RebindChartData. The data-kind dropdown is emptied
		/// and rebuilt so that it reflects the new permissions.
		/// </summary>
		public override void OnPermissions()
		{
			if (IsDisposed) 
				return;

			try
			{
				XMziBar aceBar = MziGui.Application.AceBar;
				if (aceBar != null && aceBar.InvokeRequired)
				{
					aceBar.BeginInvoke(new Action(() => OnPermissions()));
					return;
				}
			}
			catch
			{
				return;
			}

			base.OnPermissions();

			DataKindToolStrip.DropDownItems.Clear();
			UpdateDataKindToolStrip();
		}
		#endregion

		#region Auxiliary functions

		/// <summary>
		/// Only a nominal or percent view changes the compared-data transform. It becomes
		/// RelativeToStart, or FormulaValues for the listed data kinds. For example, percent view
		/// on Forex gives FormulaValues, while a kind not in the list gives RelativeToStart. Any
		/// other main transform is copied as is.
		/// </summary>
		private void SetComparedDataTransform()
		{
			// Set transformation of same HistSqlDataKind as the main data
			MainTransformType mainTransformType = MainAreaNormalTransform;
			if (MainAreaNormalTransform == MainTransformType.NominalValue ||
				ShowAsPercent)
			{
				mainTransformType = MainTransformType.RelativeToStart;
				if (DisplayedDataKind == HistSqlDataKind.Forex
					|| DisplayedDataKind == HistSqlDataKind.Futures
					|| DisplayedDataKind == HistSqlDataKind.BondFutures
					|| DisplayedDataKind == HistSqlDataKind.BondSpot
					|| DisplayedDataKind == HistSqlDataKind.TERMSBL
					|| DisplayedDataKind == HistSqlDataKind.TERMSHEARUT
					|| DisplayedDataKind == HistSqlDataKind.TERMSKAM
					|| DisplayedDataKind == HistSqlDataKind.TERMSMAKAM
					|| DisplayedDataKind == HistSqlDataKind.TERMSPIXATZUA
					|| DisplayedDataKind == HistSqlDataKind.TERMSPRIVATEATZUA
					|| DisplayedDataKind == HistSqlDataKind.TERMSTANBOWEVA
					|| DisplayedDataKind == HistSqlDataKind.TERMSTANGMIYADAHIT
					|| DisplayedDataKind == HistSqlDataKind.TERMSZMATIPRIVAT)
				{
					mainTransformType = MainTransformType.FormulaValues;
				}
			}
			m_Chart.MainAreaNormalTransformType = mainTransformType;
		}
		#endregion

		#region StudyManager
		/// <summary>
		/// The DataChanged handler is attached before the default period option is applied.
		/// </summary>
		private void InitChartPeriodManager()
		{
			m_ChartPeriodManager = new ChartPeriodManager(m_Chart);
			m_ChartPeriodManager.SymmetricalCompare = SymmetricalCompare;
			m_ChartPeriodManager.DataChanged += m_ChartPeriodManager_DataChanged;
			SetPeriodOption(m_DefaultChartPeriodOption);
		}

		/// <summary>
		/// Built from the chart's current DefaultFormulas string, so that string must already be
		/// set. The percent view depends on both ShowAsPercent and the cycle kind.
		/// </summary>
		private void InitStudiesManager()
		{
			m_StudiesManager = new StudiesManager(m_Chart.DefaultFormulas);
			m_StudiesManager.SetPercentView(ShowAsPercent, IsHistCycle);
			m_StudiesManager.TotalDataChanged += m_StudiesManager_TotalDataChanged;
			m_StudiesManager.StudyRemoved += m_StudiesManager_StudyRemoved;
			m_StudiesManager.NewStudy += m_StudiesManager_NewStudy;
			m_StudiesManager.StudyValueChanged += new StudyParamEventHandler(m_StudiesManager_StudyValueChanged);
		}

		/// <summary>
		/// Pushes the manager's study string back into the chart so that chart formulas follow the
		/// changed parameter. Tool controls are refreshed only for Ace studies.
		/// </summary>
		private void m_StudiesManager_StudyValueChanged(object sender, StudyParamEventArgs e)
		{
			if (m_SelectedStudy != null)
				m_SavedSelectedFormulaName = m_SelectedStudy.StudyString();
			m_Chart.DefaultFormulas = m_StudiesManager.AreaStudiesToString();
			
			if (e != null && e.Study.IsAceStudy)
			{
				UpdateSelectStudyToolControls();
			}
			OnPropertyChanged();
		}
		
		private void m_StudiesManager_NewStudy(object sender, StudyEventArgs e)
		{
			OnAddRemoveStudy(e.Study);
		}

		private void m_StudiesManager_StudyRemoved(object sender, StudyEventArgs e)
		{
			OnAddRemoveStudy(e.Study);
		}

		private void m_StudiesManager_TotalDataChanged(object sender, EventArgs e)
		{
			OnAddRemoveStudy(null);
		}

		/// <summary>
		/// Pens and the formula string are recomputed from the whole manager, whichever study
		/// changed.
		/// </summary>
		private void OnAddRemoveStudy(BaseStudy bs)
		{
			m_Chart.AreasPens = m_StudiesManager.GetPens();
            m_Chart.DefaultFormulas = m_StudiesManager.AreaStudiesToString();
            UpdateSelectStudyToolControls();

            if(ShowStatisticWindowType == ShowStatisticType.Show)
               NeedUpdateStatisticWindowShow();

            OnPropertyChanged();
		}
		#endregion

		#region LoadItemsCluster
		/// <summary>
		/// Compares symbols position by position, so order matters: [A,B] against [B,A] is false.
		/// The same reference, including both null, is equal.
		/// </summary>
		private bool IsEqualItemListContent(ItemInfoList l1, ItemInfoList l2)
		{
			if (l1 == l2)
				return true;
			if (l1 == null || l2 == null)
				return false;
			if (l1.Count != l2.Count)
				return false;
			for (int i = 0; i < l1.Count; i++)
				if (l1[i].Symbol != l2[i].Symbol)
					return false;
			return true;
		}

		private void AddItemToView(Lanralin.Core.Item item)
		{
			m_StudiesManager.AddItemToArea(0, item);
		}
		private void RemoveItemFromView(Lanralin.Core.Item item)
		{
			m_StudiesManager.RemoveItemAtArea(0, item);
		}

		private void RemoveItemsStudies()
		{
			m_StudiesManager.RemoveItemStudies(0);
		}
		#endregion

		#region Toolbar Actions
		/// <summary>
		/// Nothing can be deleted while locked. The main study can be deleted only while more than
		/// one item is shown, and the dividend study never can.
		/// </summary>
		private bool AllowDelStudy(BaseStudy bs)
		{
			if (bs == null || Locked)
				return false;
			if (bs.IsMain)
				return ItemList.Count > 1;
			// All others, even only one
			return bs.Name != StudiesManager.DividendStudyName;

		}

		private bool AllowDelSelectedStudy()
		{
			return AllowDelStudy(m_SelectedStudy);
		}

		/// <summary>
		/// Removes the selected study and, when it stands for an item (an ItemC study, or main with
		/// several items), removes that item too and rebuilds the item cluster. If removal fails,
		/// it returns false and leaves the selection as it was.
		/// </summary>
		private bool DeleteSelectedStudy()
		{
			if (!AllowDelSelectedStudy())
				return false;

			bool itemChooserneeded = false;
			string formulaNameToUpper = m_SelectedStudy.Name.ToUpper();
			bool isMainStudy = m_SelectedStudy.IsMain;
			if(formulaNameToUpper.Contains(StudiesManager.ItemCStudyName) ||
				(ItemList.Count > 1 && isMainStudy ))
			{
				ItemInfo item = GetSelectedItem();
				if(item != null)
				{
					RemoveItem(item);
					itemChooserneeded = true;
				}
			}

			// Selected study must be reselected if exist
			// Otherwise let ChartTemplate choose the last available studey on remove op
			BaseStudy sStudy = null;
			// Picks the study to select next: the previous one in the same area, or the last of
			// the previous area when the removed study was first. For example, index 2 in area 1
			// gives index 1 in area 1, and index 0 in area 1 gives the last study of area 0. In
			// area 0 a dividend pick falls back to index 0.
			int iarea = m_StudiesManager.GetStudyAreaIndex(m_SelectedStudy);
			if (iarea >= 0)
			{
				int istudy = 0;
				istudy = m_StudiesManager[iarea].StudyIndex(m_SelectedStudy);
				istudy--;
				if (istudy < 0)
				{
					iarea--;
					if (iarea < 0)
						iarea = 0;
					istudy = m_StudiesManager[iarea].Count - 1;
				}
				if (m_StudiesManager.Count > iarea && m_StudiesManager[iarea].Count > istudy)
				{
					sStudy = m_StudiesManager[iarea][istudy];
					if (iarea == 0 && sStudy.Name.ToUpper() == StudiesManager.DividendStudyName)
						sStudy = m_StudiesManager[iarea][0];
				}
			}
				
			bool rmStudyRc = false;
			// Removing the main study actually removes the first ItemC study found after index 0
			// of the main area. If there is none, nothing is removed and the call returns false.
			if (isMainStudy && m_StudiesManager.Count > 0)	// If removing main Item chart - remove the ItemCStudy as well
			{	// Multiple Itempcs - possible any occurance - it is the basic element of GUI
				BaseStudyArea mainArea = m_StudiesManager[0];
				BaseStudy cstudy = null;
				for (int i = 1; i < mainArea.Count; ++i)
					if (mainArea[i].Name.ToUpper().Contains(StudiesManager.ItemCStudyName))
					{
						cstudy = mainArea[i];
						break;
					}
				if (cstudy != null)
					rmStudyRc = m_StudiesManager.RemoveStudy(cstudy);
			}
			else
				rmStudyRc = m_StudiesManager.RemoveStudy(m_SelectedStudy);

			if (itemChooserneeded)
			{
				ItemInfoList newList = CloneItemInfoList(ItemList);
				ReplaceItemCluster(newList);	// also changes ItemChanged to true
			}
			if (rmStudyRc == false)
				return false;
			ResetSelectedStudyDetails();
			m_SelectedStudy = sStudy;
			OnSelectedStudyChanged(true);

			return rmStudyRc;
		}

		/// <summary>
		/// With nothing selected, the first study named MainStudyName (case-insensitive), scanning
		/// areas in order, is selected before deleting.
		/// </summary>
		private void DeleteSelectedItem()
		{
			if (!CanDeleteItem)
				return;
			
			if (GetSelectedItem() == null && m_SelectedStudy == null)
			{
				bool stopFlag = false;	// Including stopping routine withou any break or return statements...
				for (int i = 0; !stopFlag && i < m_StudiesManager.Count; ++i)
				{
					BaseStudyArea area = m_StudiesManager[i];
					for (int j = 0; !stopFlag && j < area.Count; ++j)
					{
						if (string.Compare(area[j].Name, StudiesManager.MainStudyName, true) == 0)
						{
							m_SelectedStudy = area[j];
							stopFlag = true;
						}
					}
				}
			}
			DeleteSelectedStudy();
		}

		/// <summary>
		/// Clears the chart's own selection and then reapplies the saved one. The bound check here
		/// allows an index equal to the area count, but SelectStudyMakeVisible checks again before
		/// indexing.
		/// </summary>
		private void ShowControlSelectedStudy()
		{
			// Verify no invalid state
			if (m_SavedSelectedFormulaName == null || m_SavedAreaIndex < 0 || m_SavedAreaIndex > m_Chart.Chart.Areas.Count)
				return;
			if (m_Chart.Chart.SelectedArea != null)
			{
				m_Chart.Chart.SelectedArea.SelectedFormula = null;
				m_Chart.Chart.SelectedArea.SelectedData =  null;
			}
			m_Chart.Chart.SelectedArea = null;
			SelectStudyMakeVisible();
		}

		/// <summary>
		/// If the saved study object no longer exists, selection is reset and the studies are
		/// rebuilt from the chart's formula string. Otherwise the saved area is selected, along
		/// with the N-th data line whose formula has the saved name, N being
		/// m_SavedSelectedFormulaIndex; an index of 1 picks the second line.
		/// </summary>
		private void SelectStudyMakeVisible()
		{
			// Verify no invalid state
			if (string.IsNullOrEmpty(m_SavedSelectedFormulaName) || m_SavedAreaIndex < 0 || m_SavedAreaIndex >= m_Chart.Chart.Areas.Count)
				return;

			if (m_SelectedStudy == null)
			{
				ResetSelectedStudyDetails();
				m_StudiesManager.SetStudies(m_Chart.DefaultFormulas);
				AceLogger.WriteException(new Exception("Error: " + m_SavedSelectedFormulaName +
						"is not exist at StudiesManager"));

				return;
			}

			FormulaArea fArea = m_Chart.Chart.Areas[m_SavedAreaIndex];
			fArea.Selected = true;
			m_Chart.Chart.SelectedArea = fArea;
			int cnt = 0;
			foreach (FormulaData fData in m_Chart.Chart.SelectedArea.FormulaDataArray)
			{
				if (fData.ParentFormula.FormulaName == m_SavedSelectedFormulaName)
				{
					if (cnt == m_SavedSelectedFormulaIndex)
					{
						m_Chart.Chart.SelectedArea.SelectedFormula = fData.ParentFormula;
						m_Chart.Chart.SelectedArea.SelectedData = fData;
						break;
					}
					cnt++;
				}
			}
			m_Chart.NeedRedraw();
		}

		private void ResetSelectedStudyDetails()
		{
			m_SavedSelectedFormulaName = null;
			m_SelectedStudy = null;
			m_SavedSelectedFormulaIndex = 0;
			m_SavedAreaIndex = 0;
		}

		/// <summary>
		/// The inverse of SelectStudyMakeVisible. It records the area index and formula name,
		/// resolves the study, and counts the selected formula's lines that come before the
		/// selected one; picking the second of three lines stores 1. If the study is unknown to the
		/// manager, the manager is resynced from the chart and the error is logged.
		/// </summary>
		private void GetSelectedStudyDetails()
		{
			ResetSelectedStudyDetails();

			// Don't relay Chart to keep track of selections...
			if (m_Chart.Chart.SelectedArea == null)
				return;

			if ((m_Chart.Chart.SelectedArea.SelectedFormula is FormulaBase)
				&& !object.Equals(m_Chart.Chart.SelectedArea.SelectedData, null))
			{
				m_SavedAreaIndex = m_Chart.Chart.Areas.IndexOf(m_Chart.Chart.SelectedArea);
				m_SavedSelectedFormulaName = m_Chart.Chart.SelectedArea.SelectedFormula.FormulaName;
				m_SelectedStudy = m_StudiesManager.GetExistStudy(m_SavedAreaIndex, m_SavedSelectedFormulaName);
				if (m_SelectedStudy == null)
				{
					ResetSelectedStudyDetails();
					m_StudiesManager.SetStudies(m_Chart.DefaultFormulas);
					AceLogger.WriteException(new Exception("Error: " + m_SavedSelectedFormulaName +
							"is not exist at StudiesManager"));
					return;
				}
				foreach (FormulaData fData in m_Chart.Chart.SelectedArea.FormulaDataArray)
				{
					if (fData.ParentFormula
						== m_Chart.Chart.SelectedArea.SelectedFormula)
					{
						if (object.Equals(fData, m_Chart.Chart.SelectedArea.SelectedData))
							break;
						else
							m_SavedSelectedFormulaIndex++;
					}
				}
			}
		}

		/// <summary>
		/// The main study maps to MainItem, and an ItemC study to the item whose symbol is its
		/// first parameter. Any other study yields null, which blocks item removal in
		/// DeleteSelectedStudy.
		/// </summary>
		private ItemInfo GetSelectedItem()
		{
			if (m_SelectedStudy == null)
				return null;

			string name = m_SelectedStudy.Name.ToUpper();
			if (name == StudiesManager.MainStudyName)
				return MainItem;
			else if (name.Contains(StudiesManager.ItemCStudyName))
			{
				string symbol = m_SelectedStudy.GetParamValue(0);
				return CoreClient.GetItemInfo(symbol, "");
			}
			return null;
		}

		#endregion

		#region skin handling
		/// <summary>
		/// Toolbars are rebuilt only after initialization. The top-toolbar location is updated last
		/// because the steps before it can change toolbar visibility.
		/// </summary>
		protected override void OnSkinChanged()
		{
			base.OnSkinChanged();

			DrawStyle style = GetDrawStyle();

			BackColor = style.BackColor;
			ForeColor = style.ForeColor;
			Font = style.Font;
			m_NoChartLabel.Font = style.Font;
			m_Chart.Chart.FollowBarsImag  = GetImage("ShowRight.png");
			if (IsInitialized)
				InitToolBars();
			UpdateToolBarsSkin();
			UpdateChartSkin(style);
			UpdateDrawPanelSkin();

			// Refresh Images
			SetDividendImage();

			// This MAY happens due to UpdateToolBarsSkin (SetVisible + new manual location
			// update for missing toolbars...
			UpdateTopToolbarsLocation();
		}

		/// <summary>
		/// Sets the image on the static FML.DIVIDEND, not per control, so it is reloaded on each
		/// skin change.
		/// </summary>
		private static void SetDividendImage()
		{
			// Reload image
			// SetImagesToFormulaSymbols() is not set as the "hoc" might have been loaded before the reload.
			FML.DIVIDEND.Image = GetImage("flag.png");
		}

		/// <summary>
		/// The same three styles (toolbar, date picker and its border) are applied to each of the
		/// period, dates and studies toolbars.
		/// </summary>
		private void UpdateToolBarsSkin()
		{
			DrawStyle toolBarStyle = GetDrawStyle("ToolBar");
			DrawStyle datepickerStyle = GetDrawStyle("DatePicker");
			DrawStyle datepickerBorderStyle = GetDrawStyle("DatePickerBorder");
			UpdateAceToolSkin(m_PeriodToolBar, toolBarStyle, datepickerStyle,
				datepickerBorderStyle);
			UpdateAceToolSkin(m_DatesToolBar, toolBarStyle, datepickerStyle,
				datepickerBorderStyle);
			UpdateAceToolSkin(m_StudiesToolBar, toolBarStyle, datepickerStyle,
				datepickerBorderStyle);
		}

		#endregion

	}
}
