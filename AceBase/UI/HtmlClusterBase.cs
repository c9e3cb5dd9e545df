/*
 * Cluster cell updates are sent to an HTML page as JSON messages. ClusterUpdatesHolder keys cell
 * updates by column and row, so a later update to a cell replaces the earlier one, and hands them
 * out as one batch. HtmlClusterBase reads clusters.xml once into static tables of cluster fields
 * and database queries. When the cluster id changes, OnClusterUpdate sends "cluster.new",
 * "cluster.columns" and then "cluster.newdata". Later batches go out as "cluster.updates", either
 * at once or, with SendClusterUpdatesInTimer set, buffered in the holder and flushed by
 * HandleGuiTimer. StringifyMessageData then turns each message into the JSON text the page
 * receives.
 */
using System;
using System.Windows.Forms;
using System.Web;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;
using fastJSON;
using Lanralin;
using Lanralin.CoreClient;
using System.Xml.Linq;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Has no locking of its own; HtmlClusterBase locks it on every use.
    /// </summary>
    public class ClusterUpdatesHolder
    {
        public Dictionary<String, ClusterCellUpdate> Updates = new Dictionary<string, ClusterCellUpdate>();
        public int RowsCount;

        public void Reset()
        {
            Updates.Clear();
            RowsCount = 0;
        }
        public void ClearUpdates()
        {
            Updates.Clear();
        }
        /// <summary>
        /// Column 3, row 7 gives "[3,7]"; a null update gives "".
        /// </summary>
        public static String getUpdateKey(ClusterCellUpdate upd)
        {
            if (upd != null)
                return String.Format("[{0},{1}]", upd.ColumnIndex, upd.RowIndex);

            return "";
        }
        /// <summary>
        /// RowsCount survives the clear, because ClearUpdates only empties Updates.
        /// </summary>
        public ClusterUpdates GetUpdatesAndClear()
        {
            List<ClusterCellUpdate> updList = new List<ClusterCellUpdate>();
            // Returns null rather than an empty batch, which HandleGuiTimer checks for.
            if (Updates.Count == 0)
                return null;

            foreach (ClusterCellUpdate itm in Updates.Values)
                updList.Add(itm);

            ClearUpdates();
            return new ClusterUpdates()
            {
                RowsCount = RowsCount,
                Cells = updList
            };
        }

        /// <summary>
        /// RowsCount takes the latest batch's value. If two batches both update [2,5], only the
        /// second value is sent.
        /// </summary>
        public void AddToHoldUpdates(ClusterUpdates updates)
        {
            if (updates == null)
                return;

            RowsCount = updates.RowsCount;
            for (int i = 0; i < updates.Cells.Count; i++)
            {
                String key = getUpdateKey(updates.Cells[i]);
                Updates[key] = updates.Cells[i];
            }
        }
    }


    public abstract class HtmlClusterBase : HtmlCtrlBase
    {
        /// <summary>
        /// Runs on first use of the type; an exception thrown here surfaces as a
        /// TypeInitializationException.
        /// </summary>
        static HtmlClusterBase()
        {
            LoadCachedHtmlClusters();
        }

        static XElement m_xmlcluster;
        static Lanralin.Collections.DSi<string> m_htmlClusters;
        static Lanralin.Collections.DSi<Tuple<string, string>> m_DbQueries;
        /// <summary>
        /// can be accessed as read only
        /// </summary>
        protected static XElement XmlCluster { get { return m_xmlcluster; } }
        protected static Lanralin.Collections.DSi<string> ClustersFields { get { return m_htmlClusters; } }
        /// <summary>
        /// update cluster management
        /// </summary>
        protected ClusterUpdatesHolder m_ClusterUpdatesHolder = new ClusterUpdatesHolder();

        protected string m_lastClusterId;
        protected Lanralin.Core.Context m_LastContext;
        protected int m_RowsCount;

        /// <summary>
        /// Clearing the cached document defeats the guard in LoadCachedHtmlClusters, so both tables
        /// are rebuilt from the file.
        /// </summary>
        public static void ReloadHtmlClusters()
        {
            m_xmlcluster = null;
            LoadCachedHtmlClusters();
        }
        /// <summary>
        /// read the clusters.xml file
        /// </summary>
        private static void LoadCachedHtmlClusters()
        {
            if (m_xmlcluster != null)
                return;

            m_htmlClusters = new Lanralin.Collections.DSi<string>();
            m_DbQueries = new Lanralin.Collections.DSi<Tuple<string, string>>();
            string file = AceFile.Instance.GetFile(null, "web", "clusters.xml");
            if (file == null)
                throw (Lanralin.E)"oops..missing clusters.xml";

            XElement clusters = XElement.Parse(System.IO.File.ReadAllText(file).Trim());

            // Descendants covers elements at any depth. A repeated name must carry the same text,
            // or loading throws; an equal repeat is ignored.
            foreach (XElement xun in clusters.Element("clusters").Descendants())
            {
                string key = xun.Name.LocalName;
                string val = xun.Value;
                string v1 = string.Empty;
                if (m_htmlClusters.TryGetValue(key, out v1))
                {
                    if (val != v1)
                        throw (Lanralin.E)"oops..cql constraint violation";
                }
                else
                    m_htmlClusters.Add(key, val);
            }
            foreach (XElement xun in clusters.Element("dbqueries").Descendants())
            {
                string key = xun.Name.LocalName;
                // The Db attribute is optional; a missing one is stored as null.
                XAttribute attr = xun.Attribute("Db");
                string db = attr != null ? attr.Value : null;
                string query = xun.Value;
                m_DbQueries.Add(key, Tuple.Create(db, query));
            }

            //cache the document
            m_xmlcluster = clusters;
        }

        /// <summary>
        /// Returns false for an unknown id. A missing or empty db becomes "day".
        /// </summary>
        public static bool GetDbQuery(string id, out string db, out string query)
        {
            query = null;
            db = null;
            Tuple<string, string> res;
            if (m_DbQueries.TryGetValue(id, out res) == false)
                return false;

            db = res.Item1;
            query = res.Item2;
            if (String.IsNullOrEmpty(db))
                db = "day";
            return true;
        }

        public HtmlClusterBase(string htmlPage) : base(htmlPage) { }

        /// <summary>
        /// The current cluster's context is read before the cluster is replaced and copied onto the
        /// new one, so the switch keeps it; Cluster must already be set.
        /// </summary>
        protected virtual void SetHtmlCluster(Object param)
        {
            m_LastContext = Cluster.Context;
            string clusterId = param as String;
            Cluster = CoreClient.CreateCluster(clusterId, this);
            Cluster.Context = m_LastContext;
            Cluster.Enabled = ActiveStatus;
            OnClusterChanged();
        }
        protected override void DoSend(JSMessage msg)
        {
            // Messages whose kind matches "^cluster" but carry another cluster id are dropped, so
            // data from a replaced cluster never reaches the page.
            if (msg.Kind == (rx)"^cluster" && m_lastClusterId != msg.Info)
                return;

            base.DoSend(msg);

            // After the first data for the current cluster, and only with an options toolbar, base
            // assets are fetched on a background thread.
            if (msg.Kind == "cluster.newdata" && m_lastClusterId == msg.Info && HasOptionToolbar)
            {
                string clusterId = m_lastClusterId;
                new Thread(delegate ()
                {
                    var assets = Lanralin.CoreClient.CoreClient.Instance.GetAvailableBaseAssets();
                    // The captured id is compared again after the fetch, so assets are not sent if
                    // the cluster changed meanwhile.
                    if (assets != null && clusterId == m_lastClusterId)
                    {
                        base.Send("optsassets", m_lastClusterId, assets);
                    }
                })
                { IsBackground = true }.Start();
            }
        }


        /// <summary>
        /// These three helpers do nothing outside timer mode and take the holder's lock.
        /// </summary>
        protected virtual void AddToHoldUpdates(ClusterUpdates updates)
        {
            if (SendClusterUpdatesInTimer == false)
                return;
            lock (m_ClusterUpdatesHolder)
                m_ClusterUpdatesHolder.AddToHoldUpdates(updates);

        }
        protected virtual void ClearHoldUpdates()
        {
            if (SendClusterUpdatesInTimer == false)
                return;
            lock (m_ClusterUpdatesHolder)
                m_ClusterUpdatesHolder.Reset();
        }
        protected virtual ClusterUpdates GetHoldUpdates()
        {
            if (SendClusterUpdatesInTimer == false)
                return null;
            lock (m_ClusterUpdatesHolder)
                return m_ClusterUpdatesHolder.GetUpdatesAndClear();

        }
        /// <summary>
        /// Runs under m_SyncObj. A new cluster id clears the buffer, then sends the new-cluster and
        /// columns messages before any data.
        /// </summary>
        public override void OnClusterUpdate(ClusterUpdates updates)
        {
            lock (m_SyncObj)
            {
                bool isNewCluster = m_lastClusterId != Cluster.ClusterId;

                if (isNewCluster)
                {
                    ClearHoldUpdates();
                    m_lastClusterId = Cluster.ClusterId;
                    Send("cluster.new", m_lastClusterId, AppendContext());
                    Send("cluster.columns", m_lastClusterId, Cluster.Columns);
                }

                // A non-empty check stops only empty batches; a null batch, as from OnHtmlReady,
                // goes on.
                if (updates != null && updates.Cells.Count == 0)
                    return;

                // The first batch of a cluster is always sent directly as newdata; only later ones
                // are buffered in timer mode.
                if (!isNewCluster && SendClusterUpdatesInTimer)
                {
                    AddToHoldUpdates(updates);
                    return;
                }

                var msg = "cluster." + (isNewCluster ? "newdata" : "updates");
                Send(msg, m_lastClusterId, updates);

            }
        }
        /// <summary>
        /// Flushes buffered cells as one "cluster.updates" message on each GUI tick.
        /// </summary>
        protected override void HandleGuiTimer(object sender, EventArgs e)
        {
            base.HandleGuiTimer(sender, e);
            if (SendClusterUpdatesInTimer == false)
                return;
            ClusterUpdates updates = GetHoldUpdates();

            if (updates == null || updates.Cells.Count == 0)
                return;

            var msg = "cluster.updates";
            Send(msg, m_lastClusterId, updates);
        }
        protected override void OnReplaceCluster(ItemList itemList)
        {
            base.OnReplaceCluster(itemList);
            OnClusterItemsChanged();
        }
        protected override void OnReplaceCluster(Lanralin.Core.Item item)
        {
            base.OnReplaceCluster(item);
            OnClusterItemsChanged();
        }
        protected override string StringifyMessageData(JSMessage msg)
        {
            switch (msg.Kind)
            {
                case "cluster.new":
                    return ClusterNew2JSON(msg);

                case "cluster.columns":
                    return ClusterColumns2JSON(msg.Data as Lanralin.Core.FieldInfoList);

                case "cluster.highlights-off":
                    // forceEmpty makes an empty cell list still produce JSON.
                    return ClusterUpdates2JSON(msg.Data as ClusterUpdates, true/*force a query*/);

                case "cluster.newdata":
                case "cluster.updates":
                    return ClusterUpdates2JSON(msg.Data as ClusterUpdates);

                case "optsassets":
                    // Any payload other than a list of string pairs is logged and sent as "{}".
                    if (!(msg.Data is List<Tuple<string, string>>))
                    {
                        Logger.WriteError("null base assets response {0}", msg.Data ?? "");
                        return "{}";
                    }
                    var assets = fastJSON.JSON.ToJSON(msg.Data, jsonParams);
                    // The object is escaped for embedding in a JavaScript string literal.
                    return HttpUtility.JavaScriptStringEncode(String.Format("{{ \"BaseAssetsResult\": {0} }}", assets));
            }

            return base.StringifyMessageData(msg);
        }
        /// <summary>
        /// Builds a flat object from context keys to their values, converted with Convert.ToString.
        /// It is escaped again unless BrowserType is 0.
        /// </summary>
        private string ClusterNew2JSON(JSMessage msg)
        {
            Lanralin.Collections.DSi<object> m_str = (Lanralin.Collections.DSi<object>)msg.Data;
            StringBuilder str = new StringBuilder();
            str.Append("{");
            bool first = true;
            foreach (KeyValuePair<string, object> p in m_str)
            {
                if (!first)
                    str.Append(",");
                str.Append(ToJsonString(p.Key ?? ""));
                str.Append(":");
                str.Append(ToJsonString(Convert.ToString(p.Value) ?? ""));
                str.Append(" ");
                first = false;
            }
            str.Append("}");
            if (browser_.BrowserType != 0)
                return HttpUtility.JavaScriptStringEncode(str.ToString());
            return str.ToString();
        }
        private static string ToJsonString(string s)
        {
            StringBuilder sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            foreach (char c in s)
            {
                if (c == '"' || c == '\\')
                    sb.Append('\\').Append(c);
                else if (c < ' ' || c == '<' || c == '>' || c == '\u2028' || c == '\u2029')
                    sb.AppendFormat("\\u{0:x4}", (int)c);
                else
                    sb.Append(c);
            }
            sb.Append('"');
            return sb.ToString();
        }
        /// <summary>
        /// Formatter is written only when set. Width comes last, with no trailing comma, so each
        /// object closes correctly.
        /// </summary>
        private string ClusterColumns2JSON(Lanralin.Core.FieldInfoList fields)
        {
            if (fields == null || fields.Count == 0)
            {
                AceLogger.WriteError("ClusterColumns2JSON(): Unknown cluster fields ({0})", fields == null ? "null" : "length=0");
                return "{}";
            }

            StringBuilder str = new StringBuilder();
            str.Append("{\"GetClusterColumnsResult\":[");
            for (int i = 0; i < fields.Count; i++)
            {
                Lanralin.Core.FieldInfo fld = fields[i];
                str.Append("{");
                str.AppendFormat(@"""Symbol"":{0},", NormalizeJson(fld.Symbol));
                str.AppendFormat(@"""FullSymbol"":{0},", NormalizeJson(fld.FullSymbol));
                str.AppendFormat(@"""Align"":{0},", NormalizeJson(fld.Align));
                str.AppendFormat(@"""DataTypeString"":{0},", NormalizeJson(fld.DataTypeString));
                str.AppendFormat(@"""Header"":{0},", NormalizeJson(fld.Header));
                str.AppendFormat(@"""InternalId"":{0},", NormalizeJson(fld.InternalId));
                str.AppendFormat(@"""IsChain"":{0},", NormalizeJson(fld.IsChain));
                str.AppendFormat(@"""IsEditable"":{0},", NormalizeJson(fld.IsEditable));
                str.AppendFormat(@"""IsInternal"":{0},", NormalizeJson(fld.IsInternal));
                str.AppendFormat(@"""Name"":{0},", NormalizeJson(fld.Name));
                str.AppendFormat(@"""RightToLeft"":{0},", NormalizeJson(fld.RightToLeft));
                if (fld.Formatter != null)
                    str.AppendFormat(@"""Formatter"":{0},", NormalizeJson(fld.Formatter));
                str.AppendFormat(@"""Width"":{0}", fld.Width);
                str.Append("}");
                if (i < fields.Count - 1)
                    str.Append(",");
            }

            str.Append("]}");

            return str.ToString();
        }
        /// <summary>
        /// Returns a fragment without outer braces: the Cells array, Error and RowsCount. Quote
        /// marks and apostrophes are removed from each Value in place, so 5"3' becomes 53, and all
        /// CR and LF characters are removed from the result.
        /// </summary>
        protected virtual string ClusterUpdates2JSON(ClusterUpdates updates, bool forceEmpty = false)
        {
            if (updates == null || (!forceEmpty && updates.Cells.Count == 0)) return null;
            StringBuilder str = new StringBuilder();
            str.Append("\"Cells\":[");
            for (int i = 0; i < updates.Cells.Count; i++)
            {
                ClusterCellUpdate t = updates.Cells[i];
                str.Append("{");
                t.Value = t.Value.Replace(@"""", "");//remove '  and " from the value.
                t.Value = t.Value.Replace(@"'", "");
                str.AppendFormat(@"""Column"":{0}, ""Row"":{1},""Stance"":{2},""Value"":""{3}""", t.ColumnIndex, t.RowIndex, (int)t.Stance, t.Value);
                str.Append("}");
                if (i < updates.Cells.Count - 1)
                    str.Append(",");
            }
            str.Append("],");
            m_RowsCount = updates.RowsCount;
            str.AppendFormat(@"""Error"":"""", ""RowsCount"":{0}", updates.RowsCount);

            str = str.Replace("\r", "");
            str = str.Replace("\n", "");
            return str.ToString();

        }
        /// <summary>
        /// Copies the cluster context's values into d, overwriting any equal keys, and returns d.
        /// </summary>
        protected Lanralin.Collections.DSi<object> AppendContext(Lanralin.Collections.DSi<object> d = null)
        {
            if (d == null)
                d = new Lanralin.Collections.DSi<object>();

            var iter = Cluster.Context;
            if (iter != null)
            {
                foreach (var kv in iter.Values)
                {
                    d[kv.Key] = kv.Value;

                }
            }

            return d;
        }

        [DefaultValue(false)]
        protected bool IsAccountable { get; set; }

        /// <summary>
        /// Sending a null batch first pushes the new-cluster and columns messages to the freshly
        /// loaded page; an active control then asks the core for an immediate update.
        /// </summary>
        protected override void OnHtmlReady()
        {
            OnClusterUpdate(null /* send all of it asap*/);
            if (ActiveStatus)
            {
                if(Lanralin.CoreClient.CoreClient.Instance.DEBUG)
                    Lanralin.Logger.WriteVerbose("HtmlClusterBase.OnHtmlReady() - forcing cluster updates");

                CoreClient.ForceClustersUpdatesNow(true);
            }
        }

    }
}
