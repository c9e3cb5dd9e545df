/*
 * Draws a yield curve in an embedded HTML page, computing each curve from four Nelson–Siegel
 * parameters (tau, beta0, beta1, beta2) kept per group and date. Today's parameters arrive as live
 * last_known values of parameter items subscribed in the base cluster, while past dates are
 * fetched on background tasks from known rates. The page must first send readyforgroups, after
 * which the control sends the group list, the x range and the chart data; later changes raise a
 * flag that a background thread polls to resend the chart. Real-time groups with a cluster query
 * also get an NsCluster, whose cell updates are held per id and flushed on the GUI timer. Curves
 * can be exported to CSV, sampled along the duration axis.
 */
using System;
using Lanralin;
using Lanralin.Core;
using FensaVio;
using Solvelin.AIEBrowser;
using System.ComponentModel;
using System.Windows.Forms;
using Solvelin.Ace;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Lanralin.CoreClient;
using fastJSON;
using System.Threading;
using System.Data;
using System.Text;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;

namespace Solvelin.Ace.UI
{
	/// <summary>
	/// Chart control whose groups, parameters and live clusters are all keyed by group id; the
	/// parameter-item map and the list of available groups are static and shared by every instance.
	/// </summary>
	[MziControlAttribute("עקום תשואות", "עקום תשואות", "__YieldCurve.png", MziControlUsage.All, "הרחבות אגח", true)]
	[TypeConverter(typeof(MziControlTypeConverter))]
	[NeededToolAttribute("Solvelin.Ace.UI.ItemChooser")]
	[NeededToolAttribute("Solvelin.Ace.UI.ParamChooser")]
	public class HtmlYieldCurveControl : HtmlClusterBase
	{
		/// <summary>
		/// The constructor seeds m_Groups with the default real-time group, so the chart has one
		/// group before the page sends its own selection.
		/// </summary>
		public HtmlYieldCurveControl() : base(AceBase.ApplicationOptions.YieldCurvePage)
		{
			m_Groups.Add(m_DefaultGroup);
		}

        /// <summary>
        /// Static field initializers run before this body even though they appear below it, so
        /// LoadConfig can fill both collections. If loading fails, the fallback groups and
        /// parameter items replace whatever LoadConfig had partly filled.
        /// </summary>
        static HtmlYieldCurveControl()
        {
            const string C_DefaultFileName = "YieldCurveConfig.ace";
            if (!LoadConfig(C_DefaultFileName))
            {
                AceLogger.WriteError("HtmlYieldCurveControl: failed to load from config file {0}. setting defaults", C_DefaultFileName);

                // default values
                m_AvailableGroups.Clear();
                m_AvailableGroups.Add(new NsGroup {
                    id = "gov_cpi",
                    name = "ממשלתי צמוד",
                    cluster = "FROM galil WHERE duration_bruto in (0.5,12) AND last_known > 10"
                });
                m_AvailableGroups.Add(new NsGroup
                {
                    id = "gov_ils_fix",
                    name = "ממשלתי שקלי",
                    cluster = "FROM makam + shahar WHERE duration_bruto in (0.5,12) AND last_known>10"
                });
                m_AvailableGroups.Add(new NsGroup
                {
                    id = "gov_inf",
                    name = "צפיות אינפלציה",
                });

                // today's values
                m_ParamsSecs.Clear();

                // Each (group id, parameter name) maps to an item symbol whose last_known value
                // carries that parameter. Only gov_ils_fix and gov_cpi have entries; gov_inf
                // borrows both in FillGroupsParams.
                string id = "gov_ils_fix";
                m_ParamsSecs.Add(Tuple.Create(id, "tau"), "9996372");
                m_ParamsSecs.Add(Tuple.Create(id, "beta0"), "9996380");
                m_ParamsSecs.Add(Tuple.Create(id, "beta1"), "9996398");
                m_ParamsSecs.Add(Tuple.Create(id, "beta2"), "9996406");

                id = "gov_cpi";
                m_ParamsSecs.Add(Tuple.Create(id, "tau"), "9996414");
                m_ParamsSecs.Add(Tuple.Create(id, "beta0"), "9996422");
                m_ParamsSecs.Add(Tuple.Create(id, "beta1"), "9996430");
                m_ParamsSecs.Add(Tuple.Create(id, "beta2"), "9996448");
            }
        } 

        /// <summary>
        /// The key is (group id, parameter name) and the value is the item symbol; it is read by
        /// SetParamsCluster, OnClusterUpdate and the fetch tasks in BeginGetParams.
        /// </summary>
        private static Dictionary<Tuple<string, string>, string> m_ParamsSecs = new Dictionary<Tuple<string,string>, string>();
        /// <summary>
        /// Groups offered to the page by SendInitGroups, and used by FillGroups to complete groups
        /// that were sent with only an id.
        /// </summary>
        private static List<NsGroup> m_AvailableGroups = new List<NsGroup>();
     
        /// <summary>
        /// Expects YieldCurve/Groups/Group elements with Id, Name and Cluster attributes, and
        /// YieldCurve/ParamSecs/Group elements with an Id that hold ParamSec children with Param
        /// and Item attributes. Returns false if the file can't be read, has no root, or either
        /// section is empty; by the time the params check fails, the groups have already been
        /// replaced. A repeated Id/Param pair makes Dictionary.Add throw.
        /// </summary>
        private static bool LoadConfig(string fileName)
        {
            XmlDocument xdoc = new XmlDocument();
            if (!AceFile.Instance.TryReadUserXmlFile("", xdoc, fileName))
            {
                AceLogger.WriteError("HtmlYieldCurveControl: failed to load from {0}", fileName);
                return false;
            }
            if (xdoc.DocumentElement == null)
                return false;

            // groups
            m_AvailableGroups.Clear();
            var nodes = xdoc.SelectNodes("YieldCurve/Groups/Group");
            if (nodes.Count == 0)
            {
                AceLogger.WriteError("HtmlYieldCurveControl: no groups defined in {0}", fileName);
                return false;
            }
            foreach (XmlElement elem in nodes)
            {
                NsGroup b = new NsGroup
                {
                    id = elem.GetAttribute("Id"),
                    name = elem.GetAttribute("Name"),
                    cluster = elem.GetAttribute("Cluster")
                };
                m_AvailableGroups.Add(b);
            }

            // params
            m_ParamsSecs.Clear();
            nodes = xdoc.SelectNodes("YieldCurve/ParamSecs/Group");
            if (nodes.Count == 0)
            {
                AceLogger.WriteError("HtmlYieldCurveControl: no param secs groups defined in {0}", fileName);
                return false;
            }
            foreach (XmlElement elem in nodes)
            {
                foreach (XmlElement xparam in elem.SelectNodes("ParamSec"))
                    m_ParamsSecs.Add(Tuple.Create(elem.GetAttribute("Id"), xparam.GetAttribute("Param")), xparam.GetAttribute("Item"));
            }

            Logger.WriteVerbose("HtmlYieldCurveControl: loaded groups & param secs from config file {0}", fileName);

            return true;
        }

        /// <summary>
        /// Re-enters itself on AceBar's thread through BeginInvoke when called from elsewhere. When
        /// the cluster has elements, navigation uses the first element's symbol instead of the
        /// given item, and a repeat of the last navigated symbol is dropped, so base navigation
        /// runs only when the symbol changes.
        /// </summary>
        protected override void DoItemNavigate(Item it)
        {
            // run from ace thread
            if (MziGui.Application.AceBar.InvokeRequired)
            {
                MziGui.Application.AceBar.BeginInvoke(() => DoItemNavigate(it));
                return;
            }

            Item usedItem = it;
            if (Cluster != null && Cluster.Elements != null && Cluster.Elements.Count > 0)
            {
                usedItem = new Item(Cluster.Elements[0].Symbol);
            }

            if (m_LastNavigateItem != null && m_LastNavigateItem.Symbol == usedItem.Symbol)
                return;

            m_LastNavigateItem = usedItem;
            base.DoItemNavigate(usedItem);
        }
        Item m_LastNavigateItem = null;

		/// <summary>
		/// The parameter cluster is set up before base.Initialize. The sender thread is a
		/// background thread, so it does not keep the process alive.
		/// </summary>
		public override bool Initialize()
		{
            SetParamsCluster();
            m_SendGroupsThread = new Thread(SendGroupsThread);
            m_SendGroupsThread.IsBackground = true;
            m_SendGroupsThread.Start();

			return base.Initialize();
		}

        Thread m_SendGroupsThread = null;
        /// <summary>
        /// Set by PrepareSendGroups from the UI thread or from fetch tasks, and cleared by the
        /// sender thread; it is volatile so the polling loop sees those writes.
        /// </summary>
        volatile bool m_NeedSendGroups = false;

		/// <summary>
		/// Disposes the live NsClusters and stops the sender thread with Abort, swallowing any
		/// exception that Abort throws.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
            if (disposing)
            {
                foreach (var cl in m_NsClusters.Values)
                    cl.Dispose();

                m_NsClusters.Clear();

                if (m_SendGroupsThread != null)
                {
                    try { m_SendGroupsThread.Abort(); } catch { }
                }
            }

            base.Dispose(disposing);
		}

		protected override string GetTypeName()
		{
			return "YieldCurveControl";
		}

		public override string UserCaption
		{
            get { return "עקום תשואות עפי מודל נלסון סיגל 0.5-12 שנים!"; }
			set { }
		}

		protected override void OnSkinChanged()
		{
			// The caption is refreshed only while the control is active; the draw style is then
			// applied before the HTML skin notification.
			if (ActiveStatus)
				OnCaptionChanged();

			DrawStyle ds = GetDrawStyle();
			AceSkinManager.SimpleApplyDrawStyle(this, ds);

			base.OnHtmlSkinChanged();
		}

		protected override void OnHtmlReady()
		{
			base.OnHtmlReady();
			TrySendTemplate("yieldcurve");
		}

		/// <summary>
		/// On readyforgroups the control opens the channel and runs the full sequence in order:
		/// available groups, x range, completing group names, filling parameters with a chart send,
		/// and rebuilding live clusters. Each of these steps is a no-op while m_ReadyForGroups is
		/// false. Messages that match no case go to the base.
		/// </summary>
		protected override void browser__HTMLNotify(aieBrowserEventArgs e)
		{
			if (e.Url == (rx_i)"readyforgroups")
			{
				m_ReadyForGroups = true;

				SendInitGroups();
				SendDurationRange();
				FillGroups();
				PrepareSendGroups();
                InitializeClusters();

				return;
			}
			else if (e.Url == (rx_i)"setgroups:")
			{
				// The setgroups payload is ChartOptions JSON. An empty list falls back to the
				// default group, and a trailing group with a null id is replaced by it. Parse
				// errors are logged and the message is dropped.
				string s = rx.Post;
				try
				{
                    ChartOptions options = fastJSON.json.ToObject<ChartOptions>(s);
					m_Groups = new List<NsGroup>(options.nsgroups);
                    m_ShowRates = options.showrates;

					if (m_Groups.Count == 0)
					{
						m_Groups.Add(m_DefaultGroup);
					}
					else
					{
						if (m_Groups[m_Groups.Count - 1].id == null)
							m_Groups[m_Groups.Count - 1] = m_DefaultGroup;
					}

					FillGroups();
					PrepareSendGroups();
                    InitializeClusters();
				}
				catch (Exception ex)
				{
					AceLogger.WriteException(ex, "Yield Curve bad html message 'setgroups': " + e.Url);
				}

				return;
			}

			else if (e.Url == (rx_i)@"opendetails\((.*)\)")
			{
				// The text captured inside opendetails(...) is used as the item symbol.
				OpenDetailsCmd(rx.D1);
				return; 
			}
            else if (e.Url == (rx_i)"exportexcel")
            {
                ExportToExcel();
                return;
            }

			base.browser__HTMLNotify(e);
		}

        #region handle holding updates

        /// <summary>
        /// Per cluster id buffers of cell updates, filled by OnNsClusterUpdates and drained on each
        /// GUI timer tick, so a burst of updates reaches the page as one message per id per tick.
        /// </summary>
        protected Dictionary<string, ClusterUpdatesHolder> m_ClusterUpdatesHolderDic = new Dictionary<string, ClusterUpdatesHolder>();

        /// <summary>
        /// Returns null for a null or unknown id. The lock is reentrant, so the callers below can
        /// call this while they already hold it.
        /// </summary>
        ClusterUpdatesHolder GetIdUpdatesHolder(string id)
        {
            if (id == null)
                return null;

            lock (m_ClusterUpdatesHolderDic)
            {
                ClusterUpdatesHolder holder;
                if (!m_ClusterUpdatesHolderDic.TryGetValue(id, out holder))
                    return null;
                else
                    return holder;
            }
        }

        /// <summary>
        /// Creates the holder on the first update for an id.
        /// </summary>
        protected virtual void AddToHoldUpdates(string id, ClusterUpdates updates)
        {
            lock (m_ClusterUpdatesHolderDic)
            {
                ClusterUpdatesHolder holder = GetIdUpdatesHolder(id);
                if (holder == null)
                {
                    holder = new ClusterUpdatesHolder();
                    m_ClusterUpdatesHolderDic.Add(id, holder);
                }

                holder.AddToHoldUpdates(updates);
            }
        }

        /// <summary>
        /// Resets the holder's content but keeps the holder in the dictionary; an unknown id does
        /// nothing.
        /// </summary>
        protected virtual void ClearHoldUpdates(string id)
        {
            lock (m_ClusterUpdatesHolderDic)
            {
                ClusterUpdatesHolder holder = GetIdUpdatesHolder(id);
                if (holder == null)
                    return;

                holder.Reset();
            }
        }

        /// <summary>
        /// Takes and clears the pending updates; returns null when the id has no holder.
        /// </summary>
        protected virtual ClusterUpdates GetHoldUpdates(string id)
        {
            lock (m_ClusterUpdatesHolderDic)
            {
                ClusterUpdatesHolder holder = GetIdUpdatesHolder(id);
                if (holder == null)
                    return null;

                return holder.GetUpdatesAndClear();
            }
        }

        /// <summary>
        /// For each id, takes and clears the pending updates, serializes them and sends
        /// nscluster.updates tagged with that id. Ids with nothing pending, or whose serialization
        /// yields null, send nothing. Holding the lock keeps updates from being added while the
        /// buffers are drained.
        /// </summary>
        protected override void HandleGuiTimer(object sender, EventArgs e)
        {
            base.HandleGuiTimer(sender, e);

            lock (m_ClusterUpdatesHolderDic)
            {
                foreach (var key in m_ClusterUpdatesHolderDic.Keys)
                {
                    ClusterUpdatesHolder holder = GetIdUpdatesHolder(key);
                    if (holder != null)
                    {
                        ClusterUpdates updates = holder.GetUpdatesAndClear();
                        if (updates != null)
                        {
                            string sUpdates = ClusterUpdates2JSON(updates, false);
                            if (sUpdates != null)
                                Send("nscluster.updates", key, sUpdates);
                        }
                    }
                }
            }
        }

        #endregion

        #region exporting

        /// <summary>
        /// Sampling step, in duration units, between exported CSV rows.
        /// </summary>
        decimal m_ExportDurationSteps = 0.1m;

        [Saveable]
        [DefaultValue(0.1)]
        public decimal ExportDurationSteps
        {
            get { return m_ExportDurationSteps; }
            set
            {
                // Values outside 0.01 to 1 are ignored without notice, keeping the old step.
                if (value == m_ExportDurationSteps || value < 0.01m || value > 1m)
                    return;

                m_ExportDurationSteps = value;
            }
        }

        /// <summary>
        /// Builds and fills the table, asks for a path, refuses system paths, writes the CSV in the
        /// system default encoding and then opens the file. The header is the duration column
        /// followed by "name date" for each group, and DBNull cells become empty fields.
        /// </summary>
        void ExportToExcel()
        {
            DataTable dt = CreateTableForExport();
            if (!FillTableForExport(dt))
            {
                AceLogger.WriteError("failed to fill data for export");
                return;
            }

            string filename = FieldGraphHelper.GetDefaultFileName("curv", null, ".csv");
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.DefaultExt = "csv";
            dlg.Filter = "Object File(*.csv)|*.csv";
            dlg.FileName = filename; // Default file name
            if (dlg.ShowDialog() != DialogResult.OK)
                return;
            filename = dlg.FileName;

            if (AceFile.Instance.IsSysPath(filename))
            {
                string msg = "לא ניתן לשמור קבצים למחיצת " + AceFile.Instance.RunDir;
                AceMessageBox.Show(MziGui.Application.Caption, msg);
                return;
            }

            // build csv text
            StringBuilder sb = new StringBuilder();
            string sep = ","; // excel's default list separator is locale specific, so ';' is not used
            for (int i = 0; i < dt.Columns.Count; ++i)
            {
                if (i > 0)
                    sb.Append(sep);
                string col = dt.Columns[i].ColumnName;
                sb.Append(col);
            }
            sb.Append(Environment.NewLine);

            for (int i = 0; i < dt.Rows.Count; ++i)
            {
                for (int j = 0; j < dt.Columns.Count; ++j)
                {
                    if (j > 0)
                        sb.Append(sep);

                    DataRow r = dt.Rows[i];
                    string val = "";
                    if (r[j] != DBNull.Value)
                        val = r[j].ToString();
                    sb.Append(val);
                }
                sb.Append(Environment.NewLine);
            }

            string csv = sb.ToString();
            if (!AceFile.Instance.TryWriteUserFile(null, filename, csv, Encoding.Default))
            {
                AceMessageBox.Show("גרף", "לא ניתן לכתוב לקובץ " + filename);
                AceLogger.WriteError("Chart: fail to write file {0}", filename);
                return;
            }

            FensaVio.Misc.RunProcess(filename, false);
        }

        /// <summary>
        /// One double column for duration, then one per group in m_Groups order, so column i+1
        /// matches group i in FillTableForExport.
        /// </summary>
        DataTable CreateTableForExport()
        {
            DataTable dt = new DataTable("yieldcurve");

            dt.Columns.Add("מחמ", typeof(double));

            for (int i = 0; i < m_Groups.Count; ++i)
            {
                var g = m_Groups[i];
                dt.Columns.Add(g.name + " " + g.date, typeof(double));
            }

            return dt;
        }

        /// <summary>
        /// Steps from min to max in decimal, so repeated additions of the step stay exact, and
        /// duration 0 is skipped. With min 0, max 13 and step 0.1 this gives rows 0.1, 0.2 … 13.0,
        /// which is 130 rows. Returns false for a negative min, an empty range or a step that is
        /// not positive.
        /// </summary>
        bool FillTableForExport(DataTable dt)
        {
            decimal minDuration = m_MinDuration;
            decimal maxDuration = m_MaxDuration;
            decimal steps = m_ExportDurationSteps;

            if (m_MinDuration < 0m || 
                maxDuration <= minDuration ||
                steps <= 0.0m)
                return false;

            for (decimal m = minDuration; m <= maxDuration; m += steps)
            {
                if (m == 0m) continue;

                DataRow row = dt.NewRow();
                row[0] = m;

                for (int i = 0; i < m_Groups.Count; ++i)
                {
                    // A NaN value leaves the cell as DBNull, which the CSV writes as an empty
                    // field.
                    double gval = m_Groups[i].NsValue(Convert.ToDouble(m));
                    if (!double.IsNaN(gval))
                        row[i + 1] = gval / 100.0; // export percentage values as numbers, i.e. 3.25% -> 0.0325
                }

                dt.Rows.Add(row);
            }

            return true;
        }
        #endregion

		/// <summary>
		/// An empty symbol or an item the core doesn't know opens nothing.
		/// </summary>
		private void OpenDetailsCmd(string symbol)
		{
			symbol = symbol.Trim();
			if (symbol == "")
				return;

			ItemInfo ii = CoreClient.GetItemInfo(symbol, "");
			if (ii == null)
				return;

			ShowItemDialog(ii, false);
		}

        /// <summary>
        /// Sends every configured group, not only the selected ones. Each message sent by the
        /// control takes the next m_MsgId.
        /// </summary>
        private void SendInitGroups()
        {
            if (!m_ReadyForGroups)
                return;

            string s = JSON.ToJSON(new ChartOptions { nsgroups = m_AvailableGroups.ToArray() }, HtmlCtrlBase.jsonParams);
            Send("initgroups", m_MsgId++.ToString(), s);
        }

        /// <summary>
        /// Parameters are filled at once, but the send is left to the sender thread, so several
        /// calls close together collapse into one setchart.
        /// </summary>
        private void PrepareSendGroups()
        {
            if (!m_ReadyForGroups)
                return;

            FillGroupsParams();
            m_NeedSendGroups = true;
        }

        /// <summary>
        /// Groups with an empty name take both name and cluster from the available group with the
        /// same id. Duplicate available ids make ToDictionary throw.
        /// </summary>
        private void FillGroups()
        {
            // fill missing names in groups from sent ids (from node UI)
            var dic = m_AvailableGroups.ToDictionary(x => x.id, x => x);
            foreach (var g in m_Groups)
            {
                string id = g.id;
                NsGroup availGrp;
                if (string.IsNullOrEmpty(g.name) && dic.TryGetValue(id, out availGrp))
                {
                    g.name = availGrp.name;
                    g.cluster = availGrp.cluster;
                }
            }
        }

        /// <summary>
        /// A group dated with today's dd/MM/yyyy string is switched to RealTime, so it uses live
        /// parameters. gov_inf takes gov_ils_fix as p and gov_cpi as p2, which NsGroup.NsValue
        /// combines. Missing parameters for a past date start an asynchronous fetch; RealTime
        /// parameters come only from OnClusterUpdate and are never fetched.
        /// </summary>
        private void FillGroupsParams()
        {
            foreach (var g in m_Groups)
            {
                string id = g.id;

                string date = g.date;

                if (date == DateTime.Now.Date.ToString("dd/MM/yyyy"))
                    g.date = date = RealTime;

                string optId = null;
                if (id == "gov_inf")
                {
                    id = "gov_ils_fix";
                    optId = "gov_cpi";
                }

                NsParams pp;
                if (m_NsParams.TryGetValue(Tuple.Create(id, date), out pp))
                {
                    g.p = pp;
                }
                else if (date != RealTime)
                {
                    BeginGetParams(id, date);
                }

                if (optId != null && m_NsParams.TryGetValue(Tuple.Create(optId, date), out pp))
                {
                    g.p2 = pp;
                }
                else if (optId != null && date != RealTime)
                {
                    BeginGetParams(optId, date);
                }
            }
        }

        /// <summary>
        /// A date that doesn't parse is logged and nothing is fetched. The task fetches the known
        /// rate at that date for each parameter item of the id and subtracts 100 (103.25 becomes
        /// 3.25); a core error or an unparsable reply stores NaN. Values are stored under (id,
        /// dateStr), and a chart resend is then flagged, at which point FillGroupsParams finds
        /// them.
        /// </summary>
        private void BeginGetParams(string id, string dateStr)
        {
            // to dt
            DateTime dt;
            if (!DateTimeParser.TryParseExact(dateStr, out dt))
            {
                AceLogger.WriteError("HtmlYieldCurveControl.BeginGetParams - bad date {0}", dateStr);
                return;
            }

            // using system to get known history
            Task.Factory.StartNew(() =>
            {
                var secs = m_ParamsSecs.Where(x => x.Key.Item1 == id).ToDictionary(x => x.Value, x => x.Key.Item2);
                if (secs.Count == 0)
                    return;
                foreach (var symbol in secs.Keys)
                {
                    string resp = Lanralin.CoreClient.CoreClient.Instance.GetKnownRate(symbol, dt);
                    double res;
                    if (CoreResult.IsCoreError(resp) || !double.TryParse(resp, out res))
                        res = double.NaN;
                    else
                        res = res - 100.0;

                    SetNsParam(id, dateStr, secs[symbol], res);
                }

                PrepareSendGroups();
            });
        }

        /// <summary>
        /// Polls every 100 ms and has no exit of its own; it ends only through the Abort in
        /// Dispose.
        /// </summary>
        private void SendGroupsThread()
        {
            while (true)
            {
                Thread.Sleep(100);
                if (m_NeedSendGroups)
                {
                    // Clearing the flag before serializing means a request raised during
                    // serialization sets it again and is sent on the next pass instead of being
                    // lost.
                    m_NeedSendGroups = false; // must be here
                    string s = GetOptions();
                    Send("setchart", m_MsgId++.ToString(), s);
                }
            }
        }

        #region properties

        /// <summary>
        /// Persisted chart state, in the same JSON form that is sent as setchart.
        /// </summary>
        [Saveable]
        public string Options
        {
            get { return GetOptions(); }
            set { SetOptions(value); }
        }

		[Saveable]
		[DefaultValue(0)]
		[GlobalizedCategory("Properties")]
		[GlobalizedDisplayName("מחמ מינימום")]
		[GlobalizedDescription("מחמ מינימלי בציר X")]
		public decimal MinDuration
		{
			get { return m_MinDuration; }
			set
			{
				if (value == m_MinDuration)
					return;

				// The minimum must be non-negative and at least 0.5 below the maximum: with a
				// maximum of 13, the highest allowed minimum is 12.5. Rejected values are dropped
				// without notice.
				if (value < 0m || value > m_MaxDuration - (0.5m))
					return;

				m_MinDuration = value;
				SendDurationRange();
			}
		}
        decimal m_MinDuration = 0m;

		[Saveable]
		[DefaultValue(13)]
		[GlobalizedCategory("Properties")]
		[GlobalizedDisplayName("מחמ מקסימום")]
		[GlobalizedDescription("מחמ מקסימלי בציר X")]
		public decimal MaxDuration
		{
			get { return m_MaxDuration; }
			set
			{
				if (value == m_MaxDuration) 
					return;

                // The maximum must be at most 99 and more than 0.5 above the minimum.
                if (value > 99 || m_MinDuration >= value - (0.5m))
					return;

				m_MaxDuration = value;
				SendDurationRange();
			}
		}
        decimal m_MaxDuration = 13m;

		private void SendDurationRange()
		{
			if (!m_ReadyForGroups)
				return;

            // A minimum of 0 is sent as 0.001; with 0 and 13 the page receives
            // {"minvalue":0.001,"maxvalue":13}.
            decimal minVal = m_MinDuration;
            if (minVal <= 0m)
                minVal = 0.001m;

            string range = string.Format("{{\"minvalue\":{0},\"maxvalue\":{1}}}", minVal, m_MaxDuration);
            Send("setxrange", m_MsgId++.ToString(), range);
		}

		private string GetOptions()
		{
			return JSON.ToJSON(new ChartOptions { nsgroups = m_Groups.ToArray(), showrates = m_ShowRates }, HtmlCtrlBase.jsonParams);
		}

		/// <summary>
		/// Replaces the groups and the rates flag, and when the page is ready forwards the raw
		/// string as setchart without completing names or filling parameters.
		/// </summary>
		private void SetOptions(string s)
		{
			try
			{
                ChartOptions options = fastJSON.json.ToObject<ChartOptions>(s);
				m_Groups = new List<NsGroup>(options.nsgroups);
				m_ShowRates = options.showrates;

				if (m_ReadyForGroups)
                    Send("setchart", m_MsgId++.ToString(), s);
			}
			catch (Exception ex)
			{
				AceLogger.WriteException(ex, "Yield Curve failed to set properties from " + s);
			}
		}
        #endregion

        /// <summary>
        /// Tells the page to reset the data of the existing clusters, disposes them, then creates
        /// one NsCluster per RealTime group that has a non-empty cluster query, prefixed with fixed
        /// SELECT columns and suffixed with HEADERS none,nototal. Clusters are keyed by group id,
        /// so when ids repeat the last group wins.
        /// </summary>
        private void InitializeClusters()
        {
            if (!m_ReadyForGroups)
                return;

            if (m_NsClusters.Count > 0)
            {
                // reset all the clusters
                Send("resetclusterdata", m_MsgId++.ToString(), JSON.ToJSON(m_NsClusters.Keys.ToArray(), HtmlCtrlBase.jsonParams));
            }

            foreach (var c in m_NsClusters.Values)
            {
                c.Dispose();
            }

            m_NsClusters.Clear();

            for (int i = 0; i < m_Groups.Count; i++)
            {
                if (m_Groups[i].date != RealTime)
                    continue;

                string cluster = m_Groups[i].cluster;
                if (string.IsNullOrEmpty(cluster))
                    continue;

                // "SELECT symbol, name, duration_bruto, yield_bruto FROM galil WHERE duration_bruto in (0.5,12) AND last_known > 10 HEADERS none"
                cluster = "SELECT symbol, name, duration_bruto, yield_bruto " + cluster + " HEADERS none,nototal";

                string id = m_Groups[i].id;
                string name = m_Groups[i].name;

                m_NsClusters[id] = new NsCluster(id, name, cluster, this);
            }
        }

        /// <summary>
        /// NsCluster receives this control in its constructor. A new cluster clears held updates
        /// before it is announced to the page.
        /// </summary>
        public void OnNewNsCluster(string id, string name)
        {
            if (!m_ReadyForGroups)
                return;

            ClearHoldUpdates();
            Send("nscluster.new", id, name);
        }

        /// <summary>
        /// Updates are buffered here and reach the page only on the next GUI timer tick.
        /// </summary>
        public void OnNsClusterUpdates(string id, ClusterUpdates updates)
        {
            if (!m_ReadyForGroups)
                return;

            AddToHoldUpdates(id, updates);
        }

        /// <summary>
        /// Parameters per (group id, date string); live values are stored under the RealTime date.
        /// </summary>
        private ConcurrentDictionary<Tuple<string, string>, NsParams> m_NsParams = new ConcurrentDictionary<Tuple<string, string>, NsParams>();
        private List<NsGroup> m_Groups = new List<NsGroup>();
        private NsGroup m_DefaultGroup = new NsGroup { id = "gov_cpi", date = RealTime };

        private ConcurrentDictionary<string, NsCluster> m_NsClusters = new ConcurrentDictionary<string, NsCluster>();
        private bool m_ReadyForGroups;
        private const string RealTime = "זמן אמת";

		private bool m_ShowRates = false;
		/// <summary>
		/// Incremented from the UI thread, the sender thread and fetch tasks.
		/// </summary>
		private int m_MsgId = 0;

		protected override bool OnConnectToCore()
		{
			bool b = base.OnConnectToCore();
			// Reconnecting rebuilds the parameter subscription.
			SetParamsCluster();

			return b;
		}

		/// <summary>
		/// Subscribes the base cluster to the last_known field of every parameter item;
		/// OnClusterUpdate maps the incoming values back to (id, parameter).
		/// </summary>
		private void SetParamsCluster()
		{
			Cluster.Clear();
			Cluster.AddRange(m_ParamsSecs.Values.Select(x => new Item(x)));

			Cluster.Columns.Clear();
			Cluster.AddField(CoreClient.GetFieldInfo("last_known", ""));
		}

		/// <summary>
		/// Skips row 0, column 0 and any field other than last_known. It scans the map to find the
		/// first (id, parameter) whose symbol matches, subtracts 100 and stores the value under
		/// RealTime, then sends each changed id once.
		/// </summary>
		public override void OnClusterUpdate(ClusterUpdates updates)
		{
			if (updates == null || updates.Cells == null)
				return;

			HashSet<string> updIds = new HashSet<string>();

			foreach (ClusterCellUpdate cu in updates.Cells)
			{
				if (cu.RowIndex == 0 || cu.ColumnIndex == 0 || cu.Field == null || cu.Field.Symbol != "last_known")
					continue;

				Item item = cu.Item;
				if (item == null)
					continue;

				string id = null, param = null;
				foreach (var key in m_ParamsSecs.Keys)
				{
					if (m_ParamsSecs[key] == item.Symbol)
					{
						id = key.Item1;
						param = key.Item2;
						break;
					}
				}

				double val;
				if (id != null && param != null && double.TryParse(cu.Value, out val))
				{
					val -= 100; // *to percentage
					SetNsParam(id, RealTime, param, val);
					updIds.Add(id);
				}
			}

			if (updIds.Count > 0)
				SendUpdatedGroups(updIds);
		}

		/// <summary>
		/// Refreshes parameters and sends, as updategroups, only the RealTime groups whose id is in
		/// updIds.
		/// </summary>
		private void SendUpdatedGroups(IEnumerable<string> updIds)
		{
			if (!m_ReadyForGroups)
				return;

			FillGroupsParams();

			string s = JSON.ToJSON(new ChartOptions { nsgroups = m_Groups.Where(x => updIds.Contains(x.id) && x.date == RealTime).ToArray() }, HtmlCtrlBase.jsonParams);
			Send("updategroups", m_MsgId++.ToString(), s);
		}

		/// <summary>
		/// The NsParams object for (id, date) is created on its first parameter. An unknown
		/// parameter name is logged and its value is dropped.
		/// </summary>
		private void SetNsParam(string id, string date, string param, double val)
		{
			NsParams pp;
			if (!m_NsParams.TryGetValue(Tuple.Create(id, date), out pp))
			{
				pp = new NsParams();
				m_NsParams.TryAdd(Tuple.Create(id, date), pp);
			}

			switch (param)
			{
			case "tau":
				pp.tau = val;
				break;
			case "beta0":
				pp.beta0 = val;
				break;
			case "beta1":
				pp.beta1 = val;
				break;
			case "beta2":
				pp.beta2 = val;
				break;
			default:
				AceLogger.WriteError("YieldCurve bad Ns param {0} from cluster", param);
				break;
			}
		}

	}

	/// <summary>
	/// tau starts as NaN and the betas start as 0 until SetNsParam sets them.
	/// </summary>
	public class NsParams
	{
		/// <summary>
		/// Computes beta0 + beta1·(1−e^−a)/a + beta2·((1−e^−a)/a − e^−a) with a = time/tau. A tau
		/// that is not positive, NaN included, leaves a = time, and time ≤ 0 returns 1. Example
		/// with tau 2 and time 1: a is 0.5, e^−a ≈ 0.6065, and the loadings are ≈ 0.787 and ≈
		/// 0.180.
		/// </summary>
		public double zcYield(double time)
		{
			if (time <= 0)
				return 1;

			double a = time;

			if (tau > 0)
				a = a / tau;

			double exp = Math.Exp(-a);

			return beta0 + beta1 * (1 - exp) / (a) + beta2 * ((1 - exp) / (a) - exp);
		}

		public double zcDiscount(double time)
		{
			// Returns exp(yield/100 · time).
			double yieldZc = zcYield(time) / 100.0;
			return Math.Exp(yieldZc * time);
		}

		/// <summary>
		/// For nonzero time, d^(1/time) − 1 turns exp(y·t) into (e^y − 1)·100, so a yield of 3
		/// gives about 3.045. NaN or 0 returns NaN, and time 0 returns d unchanged.
		/// </summary>
		public double NsValue(double time)
		{
			double d = zcDiscount(time);
			if (double.IsNaN(d) || d == 0)
				return double.NaN;

			if (time != 0)
				d = (Math.Pow(d, 1 / time) - 1) * 100;

			return d;
		}

		public double tau = double.NaN, beta0, beta1, beta2;
	}
	 
	public class NsGroup
	{
		/// <summary>
		/// A null p, or a p1 that is NaN or zero, gives NaN. With p2, "/" gives the ratio rate, so
		/// p1 5 and p2 3 give (1.05/1.03 − 1)·100 ≈ 1.94, while "-" gives p1 − p2. Any other op, or
		/// a p2 value below −99, gives NaN.
		/// </summary>
		public double NsValue(double time)
		{
			if (p == null)
				return double.NaN;

			double p1 = p.NsValue(time);
			if (double.IsNaN(p1) || p1 == 0)
				return double.NaN;

			if (p2 != null)
			{
				double p2a = p2.NsValue(time);
				if (double.IsNaN(p2a) || p2a < -99)
					return double.NaN;

				if (op == "/")
					return ((p1 / 100.0 + 1) / (p2a / 100.0 + 1) - 1) * 100;
				else if (op == "-")
					return p1 - p2a;
				else
					return double.NaN;
			}

			return p1;
		} 

		public string id, name, cluster, date;
		public string op = "/";
		public NsParams p; 
		public NsParams p2;
	}

	/// <summary>
	/// JSON payload exchanged with the page for initgroups, setchart and updategroups, and stored
	/// through Options.
	/// </summary>
	public class ChartOptions
	{
		public NsGroup[] nsgroups;
		public bool showrates;
	}
}
