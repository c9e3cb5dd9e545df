/*
 * Loads yield-curve groups from two XML files and serves them, with column descriptors and period
 * labels, to the rest of the client. GetCurveGroupsInfo first reads the curve info file into
 * m_GroupCodeToInfo. ReadHistCurveFile then reads the curve file and keeps only the groups whose
 * code appears in that map, storing them in a dictionary and in a sorted code list. The group
 * collections and the info map are accessed under TimedLock on this instance. DataUpdated tells
 * subscribers when data was reloaded or refreshed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Lanralin;
using Lanralin.CoreClient;
using Solvelin.Ace;
using Solvelin.Ace.Util;

namespace Lanralin.Core.Curve
{
    public class CurveDataManager : ICoreClientBase
    {
        /// <summary>
        /// Full path resolved by AceFile from the bare curve file name under the "Curve" key; it is
        /// evaluated again on every access.
        /// </summary>
        public string FileName { get { return AceFile.Instance.GetFile(null, "Curve", m_FileName); } }

        public string CurveInfFileName { get { return AceFile.Instance.GetFile(null, "Curve", m_CurveInfFileName); } }

        /// <summary>
        /// Filled lazily by PeriodToHebrew on its first call, then only read.
        /// </summary>
        Dictionary<string, string> m_PeriodToHebrew = new Dictionary<string, string>();
        /// <summary>
        /// Groups from the last successful read of the curve file, keyed by group code;
        /// ReadHistCurveFile replaces the whole content under the lock.
        /// </summary>
        Dictionary<long, CurveGroup> m_CurveGroupDictionary;

        /// <summary>
        /// Holds the same codes as m_CurveGroupDictionary, sorted ascending after each read.
        /// </summary>
        List<long> m_CurveGroupArrange;

        public List<long> CurveGroupArrange
        {
            get
            {
                // Returns a copy made under the lock, so callers can iterate it while a reload
                // clears and refills the original.
                List<long> arrange = new List<long>();
                using (TimedLock.Lock(this))
                {
                    for (int i = 0; i < m_CurveGroupArrange.Count; i++)
                        arrange.Add(m_CurveGroupArrange[i]);
                }
                return arrange;
            }
        }

        /// <summary>
        /// time of last file read
        /// </summary>
        private DateTime m_FileTime = DateTime.MinValue;
        /// <summary>
        /// size of last file read
        /// </summary>
        private long m_FileSize;
        /// <summary>
        /// Returns null for a code that was not in the last read, or that was dropped because the
        /// info file did not list it.
        /// </summary>
        public CurveGroup GetCurveGroup(long gcode)
        {
            using (TimedLock.Lock(this))
            {
                if (!m_CurveGroupDictionary.ContainsKey(gcode))
                    return null;
                return m_CurveGroupDictionary[gcode];
            }
        }

        #region Columns

        /// <summary>
        /// These column descriptors stay null until UpdateFields runs with a connected core client;
        /// each one is then given a width of 80.
        /// </summary>
        public FieldInfo RedemptionDateField;
        public FieldInfo RateDateField;
        public FieldInfo GrossYieldField;
        public FieldInfo NetYieldField;
        public FieldInfo GrossDurField;
        public FieldInfo NetDurField;
        public FieldInfo VolumeTodayField;
        public FieldInfo VolumeYesterdayField;
        public FieldInfo VolumeWeekField;
        public FieldInfo VolumeMonthField;

        ICoreClient m_CoreClient;
        public ICoreClient CoreClient
        {
            get { return m_CoreClient; }
            // Moves the registration from the old client to the new one, then resolves the fields,
            // which only happens if the new client is already connected.
            set
            {
                if (m_CoreClient != null)
                    m_CoreClient.UnRegisterCoreClientUser(this);

                m_CoreClient = value;
                if (m_CoreClient != null)
                    m_CoreClient.RegisterCoreClientUser(this);
                UpdateFields();
                UpdateHierarchyItems();
            }
        }

        #endregion

        private static CurveDataManager m_Instance;
        public static CurveDataManager Instance
        {
            get
            {
                // Created on first access without a core client and loaded from the curve file at
                // once; a failed read is logged and the instance is still returned, possibly with
                // no groups.
                if (m_Instance != null)
                    return m_Instance;
                m_Instance = new CurveDataManager(null);
                try { m_Instance.ReadHistCurveFile(); } catch (Exception exc) { AceLogger.WriteException(exc, "CurveDataManager.Instance"); }
                return m_Instance;
            }
        }

        #region ICoreClientBase Members

        public event EventHandler DataUpdated;

        #endregion

        /// <summary>
        /// Calls UpdateOnlineData, which with a null client only raises DataUpdated; no file is
        /// read here.
        /// </summary>
        public CurveDataManager(ICoreClient coreClient)
        {
            m_CoreClient = coreClient;
            m_CurveGroupDictionary = new Dictionary<long, CurveGroup>();
            m_CurveGroupArrange = new List<long>();
            UpdateOnlineData();
        }

        #region ICoreClientBase Members

        /// <summary>
        /// The refresh runs on a separate thread, so this callback returns without waiting out the
        /// delay.
        /// </summary>
        public void OnConnected()
        {
            StartUpdateOnlineData();
        }

        public void OnPermissions()
        {
        }

        #endregion

        /// <summary>
        /// Waits ten seconds on the background thread started by StartUpdateOnlineData, then
        /// resolves the fields and raises DataUpdated.
        /// </summary>
        void DelayUpdateOnlineData()
        {
            Thread.Sleep(new TimeSpan(0, 0, 10));
            UpdateFields();
            UpdateOnlineData();
        }

        void StartUpdateOnlineData()
        {
            new Thread(DelayUpdateOnlineData) { Name = "CurveDataUpdate" }.Start();
        }

        /// <summary>
        /// Resolves each column once. It returns early when there is no client, while the client is
        /// not connected, or when RedemptionDateField already has a symbol, so calls after the
        /// first success do nothing.
        /// </summary>
        public void UpdateFields()
        {
            if (m_CoreClient == null)
                return;
            if (m_CoreClient.GetConnectionStatus() != ConnectionStatus.Connected)
                return;
            if (RedemptionDateField != null && !string.IsNullOrEmpty(RedemptionDateField.Symbol))
                return;

            RedemptionDateField = CoreClient.GetFieldInfo("redemptiondate", "");
            RedemptionDateField.Width = 80;
            RateDateField = CoreClient.GetFieldInfo("last_rate_date", "");
            RateDateField.Width = 80;
            GrossYieldField = CoreClient.GetFieldInfo("yield_bruto", "");
            GrossYieldField.Width = 80;
            NetYieldField = CoreClient.GetFieldInfo("yield_neto", "");
            NetYieldField.Width = 80;
            GrossDurField = CoreClient.GetFieldInfo("duration_bruto", "");
            GrossDurField.Width = 80;
            NetDurField = CoreClient.GetFieldInfo("duration_neto", "");
            NetDurField.Width = 80;
            VolumeTodayField = CoreClient.GetFieldInfo("value", "");
            VolumeTodayField.Width = 80;
            VolumeYesterdayField = CoreClient.GetFieldInfo("prev_trade_turnover_nis", "");
            VolumeYesterdayField.Width = 80;
            VolumeWeekField = CoreClient.GetFieldInfo("average_turnover_nis_week", "");
            VolumeWeekField.Width = 80;
            VolumeMonthField = CoreClient.GetFieldInfo("average_turnover_nis_30", "");
            VolumeMonthField.Width = 80;
        }
        /// <summary>
        /// This key is used both as a period name and as an entry in the PeriodToHebrew table.
        /// </summary>
        public static string YieldCurveGraph { get { return "curve trade"; } }


        /// <summary>
        /// Unknown periods come back unchanged, such as a date string. The labels for the two
        /// three-unit periods start with U+200F, the right-to-left mark, so the leading digit is
        /// placed correctly in right-to-left text.
        /// </summary>
        public string PeriodToHebrew(string period)
        {
            if (m_PeriodToHebrew.Count == 0)
            {
                m_PeriodToHebrew.Add("yesterday", "אתמול");
                m_PeriodToHebrew.Add("week", "שבוע");
                m_PeriodToHebrew.Add("month", "חודש");
                m_PeriodToHebrew.Add("3month", "\u200F3 חודשים");
                m_PeriodToHebrew.Add("year", "שנה");
                m_PeriodToHebrew.Add("3year", "\u200F3 שנים");
                m_PeriodToHebrew.Add(YieldCurveGraph, "עקום זמן אמת");
            }
            if (m_PeriodToHebrew.ContainsKey(period))
                return m_PeriodToHebrew[period];
            return period;
        }

        /// <summary>
        /// The band is open at both ends: 1e-15 counts as zero, but 1e-14 and -1e-14 do not.
        /// </summary>
        public static bool IsZero(double v) { return v < 1e-14 && v > -1e-14; }

        #region Most public functions

        void ResetData()
        {
            m_CurveGroupDictionary.Clear();
            m_CurveGroupArrange.Clear();
        }

        /// <summary>
        /// m2kbndyc.sec is the yield curve file
        /// </summary>
        string m_FileName = "m2kbndyc.sec";
        string m_CurveInfFileName = "curveinf.ace";

        void OnDataUpdated()
        {
            if (DataUpdated != null)
                DataUpdated(this, EventArgs.Empty);
        }

        #region read file

        /// <summary>
        /// Accepts only an element named prop with at least two attributes, matching attribute
        /// names case-insensitively. The name value is lower-cased into Id, and a value that does
        /// not parse as a double rejects the whole node. For example, name="YC_A_NETO" value="1.5"
        /// gives Id "yc_a_neto" and Value 1.5. A node without a name gives null.
        /// </summary>
        CurveProp ParseCurvePropNode(XmlNode node)
        {
            if (node.Name != "prop" || node.Attributes.Count < 2)
                return null;
            CurveProp res = new CurveProp();
            for (int i = 0; i < node.Attributes.Count; i++)
            {
                string attribName = node.Attributes[i].Name.ToLower();
                if (attribName == "name")
                    res.Id = node.Attributes[i].Value.ToLower();
                else if (attribName == "value")
                    if (!Double.TryParse(node.Attributes[i].Value, out res.Value))
                        return null;
            }
            if (string.IsNullOrEmpty(res.Id))
                return null;
            return res;
        }

        /// <summary>
        /// A code is valid only if the curve info file, or the default table seeded by
        /// GetGroupInfo, listed it.
        /// </summary>
        bool IsValidCode(long code) { using (TimedLock.Lock(this)) return m_GroupCodeToInfo.ContainsKey(code); }

        /// <summary>
        /// Turns one xsec element into a CurveGroup. The code attribute must parse as a long,
        /// otherwise the result is null; a missing code stays -1 and then fails IsValidCode. The
        /// name attribute is required even when the info file supplies a caption, which then
        /// replaces it. Child props with a repeated Id keep the first one.
        /// </summary>
        CurveGroup ParseCurveGroupNode(XmlNode cNode)
        {
            if (cNode.Name != "xsec" || cNode.ChildNodes == null)
                return null;
            long gcode = -1;
            string cap = "";
            for (int i = 0; i < cNode.Attributes.Count; i++)
            {
                XmlAttribute att = cNode.Attributes[i];
                string attribName = att.Name.ToLower();

                if (attribName == "code")
                {
                    if (!Int64.TryParse(att.Value, out gcode))
                        return null;
                }
                else if (attribName == "name")
                    cap = att.Value;
            }
            if (!IsValidCode(gcode))
                return null;
            if (string.IsNullOrEmpty(cap))
                return null;

            using (TimedLock.Lock(this))
            {
                if (!string.IsNullOrEmpty(m_GroupCodeToInfo[gcode].Caption))
                    cap = m_GroupCodeToInfo[gcode].Caption;
            }

            Dictionary<string, CurveProp> pDic = new Dictionary<string, CurveProp>();
            for (int i = 0; i < cNode.ChildNodes.Count; i++)
            {
                CurveProp cp = ParseCurvePropNode(cNode.ChildNodes[i]);
                if (cp != null)
                    if (!pDic.ContainsKey(cp.Id))
                        pDic.Add(cp.Id, cp);
            }
            return new CurveGroup(gcode, cap, pDic);
        }

        /// <summary>
        /// Forces a read while nothing has been recorded yet. After that, a read is needed only if
        /// the last write time or the size changed. If the file cannot be inspected, the current
        /// data is kept.
        /// </summary>
        bool NeedReadFile()
        {
            if (m_FileTime == DateTime.MinValue || m_FileSize == 0)
                return true;
            try
            {
                FileInfo f = new FileInfo(FileName);
                DateTime dt = f.LastWriteTime;
                long fsize = f.Length;
                return m_FileTime != dt || m_FileSize != fsize;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Records the time and size that NeedReadFile compares against; on an error the previous
        /// values stay.
        /// </summary>
        void SetFileInfo()
        {
            try
            {
                FileInfo f = new FileInfo(FileName);
                m_FileTime = f.LastWriteTime;
                m_FileSize = f.Length;
            }
            catch
            {
            }
        }
        /// <summary>
        /// Returns true if groups were loaded, or if the file is unchanged and groups are already
        /// held. The info file is read first because ParseCurveGroupNode checks codes against it.
        /// The curve file is read before ResetData, so a failed read leaves the old groups in
        /// place. SetFileInfo runs after ReadCurveFile, which may rewrite the file, so that rewrite
        /// does not cause another read.
        /// </summary>
        public bool ReadHistCurveFile()
        {
            Logger.WriteVerbose("CurveDataManager.ReadHistCurveFile - start");
            using (TimedLock.Lock(this))
            {
                if (Lanralin.CoreClient.CoreClient.Instance.DEBUG)
                    Logger.WriteVerbose("CurveDataManager.ReadHistCurveFile - checking need read");
                if (!NeedReadFile())
                    return m_CurveGroupDictionary.Count > 0;

                if (Lanralin.CoreClient.CoreClient.Instance.DEBUG)
                    Logger.WriteVerbose("CurveDataManager.ReadHistCurveFile - before GetCurveGroupsInfo()");
                GetCurveGroupsInfo();

                if (Lanralin.CoreClient.CoreClient.Instance.DEBUG)
                    Logger.WriteVerbose("CurveDataManager.ReadHistCurveFile - before ReadCurveFile()");
                XmlNode cfile = ReadCurveFile(FileName);
                if (cfile == null)
                    return false;

                if (Lanralin.CoreClient.CoreClient.Instance.DEBUG)
                    Logger.WriteVerbose("CurveDataManager.ReadHistCurveFile - before SetFileInfo()");
                SetFileInfo();

                if (Lanralin.CoreClient.CoreClient.Instance.DEBUG)
                    Logger.WriteVerbose("CurveDataManager.ReadHistCurveFile - before ResetData()");
                ResetData();

                if (Lanralin.CoreClient.CoreClient.Instance.DEBUG)
                    Logger.WriteVerbose("CurveDataManager.ReadHistCurveFile - adding {0} groups", cfile.ChildNodes.Count);
                for (int i = 0; i < cfile.ChildNodes.Count; i++)
                {
                    CurveGroup cg = ParseCurveGroupNode(cfile.ChildNodes[i]);
                    // When a group code repeats, the first occurrence is kept.
                    if (cg != null)
                        if (!m_CurveGroupDictionary.ContainsKey(cg.Code))
                        {
                            if (Lanralin.CoreClient.CoreClient.Instance.DEBUG)
                                Logger.WriteVerbose("CurveDataManager.ReadHistCurveFile - adding group {0}", cg.Code);
                            m_CurveGroupDictionary.Add(cg.Code, cg);
                            m_CurveGroupArrange.Add(cg.Code);
                        }
                }

                if (Lanralin.CoreClient.CoreClient.Instance.DEBUG)
                    Logger.WriteVerbose("CurveDataManager.ReadHistCurveFile - before sorting");
                m_CurveGroupArrange.Sort();
            }
            // Raised after the lock is released, so handlers do not run while it is held.
            OnDataUpdated();
            Logger.WriteVerbose("CurveDataManager.ReadHistCurveFile - end");
            return true;
        }

        /// <summary>
        /// Rewrites the curve file in code page 1255 when its XML declaration has whitespace after
        /// "&lt;?". For example, "&lt;? xml version" becomes "&lt;?xml version". The file is
        /// written only if the text actually changed.
        /// </summary>
        static void FixM2kBndyc(string file)
        {
            if (!File.Exists(file))
                return;
            Encoding encoding = Encoding.GetEncoding(1255); // Windows-1255
            string ss = File.ReadAllText(file, encoding);
            Logger.WriteVerbose("CurveDataManager.FixM2kBndyc length={0} ({1})", ss.Length, FileLength(file));
            var originalSS = ss;
            ss = Regex.Replace(ss, @"\<\?\s+xml", "<?xml");
            if (ss == originalSS)
            {
                Logger.WriteVerbose("CurveDataManager.FixM2kBndyc no need to fix");
                return;
            }
            File.WriteAllText(file, ss, encoding);
            Logger.WriteVerbose("CurveDataManager.FixM2kBndyc after fix length={0} ({1})", ss.Length, FileLength(file));
        }

        /// <summary>
        /// Used only for log messages; returns -1 when the length cannot be read.
        /// </summary>
        private static long FileLength(string fileName)
        {
            long fileLength = 0;
            try
            {
                fileLength = new FileInfo(fileName).Length;
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, "failed to get length of file " + fileName);
                fileLength = -1;
            }
            return fileLength;
        }

        /// <summary>
        /// Repairs the declaration first, then returns the top-level xsecs_file element; the result
        /// is null if there is no such element or if loading throws.
        /// </summary>
        XmlNode ReadCurveFile(string fname)
        {
            try
            {
                Logger.WriteVerbose("CurveDataManager.ReadCurveFile before fixing file");
                FixM2kBndyc(fname);
                Logger.WriteVerbose("CurveDataManager.ReadCurveFile after fixing file");
                XmlDocument doc = XmlFileLoader.Load(fname);
                if (doc.ChildNodes == null)
                    return null;
                for (int i = 0; i < doc.ChildNodes.Count; i++)
                    if (doc.ChildNodes[i].Name == "xsecs_file")
                        return doc.ChildNodes[i];
                return null;
            }
            catch (Exception e)
            {
                Logger.WriteVerbose("HistoricalCurveReader: Can't read file " + fname + ". " + e.Message);
                return null;
            }
        }
        /// <summary>
        /// Returns the top-level curv element of the info file; the result is null if there is none
        /// or if loading throws.
        /// </summary>
        XmlNode ReadCurveInfoFile(string fname)
        {
            try
            {
                XmlDocument doc = XmlFileLoader.Load(fname);
                if (doc.ChildNodes == null)
                    return null;
                for (int i = 0; i < doc.ChildNodes.Count; i++)
                    if (doc.ChildNodes[i].Name == "curv")
                        return doc.ChildNodes[i];
                return null;
            }
            catch (Exception e)
            {
                Logger.WriteVerbose("HistoricalCurveReader: Can't read file " + fname + ". " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Rebuilds m_GroupCodeToInfo from the info file. If the file cannot be read, the map is
        /// left as it was, because the return comes before Clear.
        /// </summary>
        void GetCurveGroupsInfo()
        {
            using (TimedLock.Lock(this))
            {
                XmlNode n = null;
                try
                {
                    Logger.WriteVerbose("before read curve file");
                    n = ReadCurveInfoFile(CurveInfFileName);
                    Logger.WriteVerbose("after read curve file");
                }
                catch (Exception x)
                {
                    AceLogger.WriteException(x);
                    n = null;
                }
                if (n == null)
                    return;
                m_GroupCodeToInfo.Clear();
                for (int i = 0; i < n.ChildNodes.Count; i++)
                {
                    // Only group elements count, and their names are matched case-insensitively.
                    if (n.ChildNodes[i].Name.ToLower() != "group")
                        continue;
                    XmlNode node = n.ChildNodes[i];

                    string s = "none";
                    int expD = 0;
                    for (int j = 0; j < node.Attributes.Count; j++)
                    {
                        string attName = node.Attributes[j].Name.ToLower();
                        if (attName == "min_expire_days")
                        {
                            // A missing or non-numeric min_expire_days leaves the value at 0.
                            int.TryParse(node.Attributes[j].Value, out expD);
                            continue;
                        }
                        if (attName == "vol_kind")
                            s = node.Attributes[j].Value.ToLower();
                    }

                    string scode = "";
                    string desc = "";
                    string anaf = "";
                    for (int j = 0; j < node.ChildNodes.Count; j++)
                    {
                        if (node.ChildNodes[j].Name.ToLower() == "desc")
                            desc = node.ChildNodes[j].InnerText;
                        else if (node.ChildNodes[j].Name.ToLower() == "code")
                            scode = node.ChildNodes[j].InnerText;
                        else if (node.ChildNodes[j].Name.ToLower() == "anaf")
                            anaf = node.ChildNodes[j].InnerText;
                    }

                    long code = 0;
                    // A group whose code text is missing or is not a long is skipped. The anaf
                    // text becomes the cluster string, and desc, when present, becomes the
                    // caption.
                    if (Int64.TryParse(scode, out code))
                    {
                        CurveGroupCluster fc = new CurveGroupCluster(code, anaf, null);
                        if (!string.IsNullOrEmpty(desc))
                            fc.Caption = desc;
                        fc.ExpireDays = expD;
                        fc.VolumeKind = StringToVolKind(s);

                        m_GroupCodeToInfo.Add(code, fc);
                    }
                }
            }
        }

        /// <summary>
        /// Expects lower-case input; anything else, including the default "none", maps to None.
        /// </summary>
        CurveVolumeKind StringToVolKind(string svk)
        {
            if (svk == "today")
                return CurveVolumeKind.Today;
            if (svk == "yesterday")
                return CurveVolumeKind.Yesterday;
            if (svk == "week")
                return CurveVolumeKind.Week;
            if (svk == "month")
                return CurveVolumeKind.Month;
            return CurveVolumeKind.None;
        }

        #endregion

        #endregion

        #region internal groups

        /// <summary>
        /// Keyed by group code; filled by GetCurveGroupsInfo, or seeded by GetGroupInfo when it is
        /// empty.
        /// </summary>
        Dictionary<long, CurveGroupCluster> m_GroupCodeToInfo = new Dictionary<long, CurveGroupCluster>();

        /// <summary>
        /// Resolves the fields if connected, then always raises DataUpdated, even when nothing
        /// changed.
        /// </summary>
        public void UpdateOnlineData()
        {
            UpdateFields();
            UpdateHierarchyItems();
            OnDataUpdated();
        }
        private void UpdateHierarchyItems()
        {
        }

        /// <summary>
        /// Builds a caption from the first element only. With a core client set it uses that
        /// element's item name, otherwise its raw symbol, and appends " ..." when there are more
        /// elements; three elements give "Name ...". An empty cluster gives a fixed Hebrew label,
        /// and a symbol the client does not know gives an empty string.
        /// </summary>
        public string GetClusterCaption(Cluster fc)
        {
            if (fc == null)
                return string.Empty;
            string res = string.Empty;
            List<ClusterElement> members = fc.Elements;
            if (members.Count == 0)
                return " ללא ניירות";
            ClusterElement member = members[0];

            if (this.CoreClient != null)
            {
                ItemInfo info = CoreClient.GetItemInfo(member.Symbol, "");
                if (string.IsNullOrEmpty(info.Symbol))
                    return string.Empty;
                res = info.Name;
            }
            else
                res = member.Symbol;
            if (members.Count > 1)
                res += " ...";
            return res;
        }
        /// <summary>
        /// Returns an empty string for a null cluster.
        /// </summary>
        public string GetClusterId(ClientCluster fc)
        {
            string res = string.Empty;
            if (fc != null)
                res = fc.ClusterId;
            return res;
        }

        /// <summary>
        /// When the map is empty, seeds it with seven built-in codes, 600000101 to 600000107, each
        /// with a cluster string but no caption. An unknown code returns null.
        /// </summary>
        public CurveGroupCluster GetGroupInfo(long gcode)
        {
            using (TimedLock.Lock(this))
            {
                if (m_GroupCodeToInfo.Count == 0)
                {
                    m_GroupCodeToInfo.Add(600000101, new CurveGroupCluster(600000101, "galil", null));
                    m_GroupCodeToInfo.Add(600000102, new CurveGroupCluster(600000102, "shahar+makam", null));
                    m_GroupCodeToInfo.Add(600000103, new CurveGroupCluster(600000103, "shahar", null));
                    m_GroupCodeToInfo.Add(600000104, new CurveGroupCluster(600000104, "gilon", null));
                    m_GroupCodeToInfo.Add(600000105, new CurveGroupCluster(600000105, "makam", null));
                    m_GroupCodeToInfo.Add(600000106, new CurveGroupCluster(600000106, "telbond20", null));
                    m_GroupCodeToInfo.Add(600000107, new CurveGroupCluster(600000107, "telbond40", null));
                    UpdateHierarchyItems();
                }
                if (m_GroupCodeToInfo.TryGetValue(gcode, out var ci))
                    return ci;
            }
            return null;
        }
        public string GroupCodeToClusterString(long gcode)
        {
            CurveGroupCluster ci = GetGroupInfo(gcode);
            if (ci != null)
                return ci.ClusterString;
            return null;
        }
        /// <summary>
        /// Lower-cases only the input, compares it exactly with each group's cluster string, and
        /// returns the first matching code, or 0 when none match. An empty map is seeded first
        /// through GroupCodeToClusterString(0), which reaches GetGroupInfo.
        /// </summary>
        public long ClusterStringToGroupCode(string clusterStr)
        {
            using (TimedLock.Lock(this))
            {
                if (m_GroupCodeToInfo.Count == 0 ||
                    string.IsNullOrEmpty(clusterStr))
                    GroupCodeToClusterString(0);
                clusterStr = clusterStr.ToLower();
                clusterStr -= (rx)"from " / "";
                foreach (long gcode in m_GroupCodeToInfo.Keys)
                {
                    if (clusterStr == m_GroupCodeToInfo[gcode].ClusterString)
                        return gcode;
                }
            }
            return 0;
        }

        #endregion

        #region YieldKind enum

        /// <summary>
        /// Yield basis: Bruto for gross, Neto for net, matching the yield_bruto and yield_neto
        /// fields.
        /// </summary>
        public enum YieldKind
        {
            Bruto = 0,
            Neto = 1,
        }

        #endregion
    }
}
