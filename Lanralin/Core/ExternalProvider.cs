/*
 * Serves as a base for external data providers. Most interface members are virtual defaults that
 * return null, false or empty results, so a derived provider supplies real data by overriding
 * them. GetTradesData computes rolling 10-second and 2-second volume figures from the trade list
 * that GetTrades returns. AddDelayRecord queues values with a release time, and a background
 * thread started by InitializeDelays hands each due record to UpdateDelayRecord. Snapshots go
 * through GetSnapshotForSave into the Data, Trades and Info tables of an SQLite file, and
 * LoadSnapshot reads those tables back into LoadFromSnapshot.
 */
using System;
using System.IO;
using System.Xml;
using System.Data;
using System.Xml.Linq;
using System.Threading;
using System.Collections.Generic;

using Lanralin;
using Lanralin.Data;
using System.Data.SQLite;
using FensaVio;
using System.Linq;

namespace Lanralin.Core
{
    public abstract partial class ExternalProvider : ILanralinDataProvider, ICoreNotify
    {
        #region properties
        /// <summary>
        /// Set by Initialize. It must be non-null before IsValidForLoad, a cluster-context
        /// GetTradesData call or DailySnapshotSave runs.
        /// </summary>
        public ICoreServer CoreServer;

        /// <summary>
        /// One delayed update. AddDelayRecord fills Symbol, Values and UpdateTime, which is the UTC
        /// moment the record becomes due.
        /// </summary>
        protected class DelayRecord
        {
            public long TransNum;
            public string Symbol;
            public object Values;
            public DateTime UpdateTime = DateTime.MinValue;
        }

        protected class DelayQueue
        {
            /// <summary>
            /// The delay is in seconds because it is passed to AddSeconds, so the default of 900 is
            /// 15 minutes. InitializeDelays can replace it with a value from 30 to 3600.
            /// </summary>
            public long Delay = 900;
            /// <summary>
            /// Shared between producers and the delays thread. It is guarded by locking
            /// m_DelayQueue itself.
            /// </summary>
            public List<DelayRecord> Records = new List<DelayRecord>();
        };
        protected DelayQueue m_DelayQueue = new DelayQueue();
        /// <summary>
        /// Written into snapshots by ToString(2), so the default is stored as "1.0".
        /// </summary>
        protected Version m_SnapVersion = new Version(1, 0);
        Thread m_DelaysThread;
        #endregion
        /// <summary>
        /// Maximum age, in hours, of a dump file that IsValidForLoad accepts. It comes from the
        /// ProviderDmpValidTime setting with a default of 12, and anything below half an hour is
        /// raised to 0.5. For example, a configured 0 gives 0.5.
        /// </summary>
        internal static double LoadValidTime
        {
            get
            {
                // default is 12 hours
                double vt = FensaVio.Misc.GetAppConfigInt("applicationSettings/Lanralin.Core.Properties.Settings", "ProviderDmpValidTime", 12);
                if (vt < 0.5) // minimum is 30 minutes
                    vt = 0.5;
                return vt;
            }
        }
        /// <summary>
        /// A missing file is always invalid. When the server is not a hub client, any existing file
        /// is valid whatever its age. A hub client also needs the file's last write to be within
        /// LoadValidTime hours: with the default of 12, a file written 13 hours ago fails and info
        /// reports "file too old". Any exception is logged and gives false.
        /// </summary>
        public bool IsValidForLoad(string dumpFname, out string info)
        {
            info = "";
            bool ret = false;

            try
            {
                if (File.Exists(dumpFname) == false)
                {
                    info = string.Format("file not exist {0}", dumpFname);
                    return (false);
                }
                // The age check is skipped here, so non-client servers load old dumps.
                if (CoreServer.HubMode != CoreHubMode.Client)
                {
                    return (true);
                }
                // only under hub check data expiration.
                DateTime lastwritetime;
                lastwritetime = System.IO.File.GetLastWriteTime(dumpFname);
                // Compares local now with the local last-write time, so both sides use the same
                // clock basis.
                ret = (DateTime.Now - lastwritetime).TotalHours <= ExternalProvider.LoadValidTime;
                if (!ret)
                {
                    info = string.Format("file too old {0} - ({1})", dumpFname, lastwritetime);
                }
                return (ret);
            }
            catch (Exception err)
            {
                AceLogger.WriteException(err, "fail to load k300 dump file");
                return (false);
            }
        }

        #region interface ILanralinDataProvider : IDisposable
        public virtual XmlElement GetStatus(string userId, XmlDocument doc)
        {
            return null;
        }

        public virtual bool Initialize(ICoreServer server)
        {
            CoreServer = server;
            return false;
        }

        public virtual bool SupportParmLess
        {
            get { return true; }
        }

        public virtual bool SetData(string value, string userId, Item item, Field field, Context context = null)
        {
            return false;
        }

        public virtual bool RemoveItem(Item item)
        {
            return false;
        }

        /// <summary>
        /// Passes null as the item. The outcome depends entirely on the override, and the base
        /// RemoveItem returns false.
        /// </summary>
        public bool RemoveAllItems()
        {
            return RemoveItem(null);
        }

        public virtual FieldInfoList GetAllFields(string userId)
        {
            return null;
        }

        public virtual ItemInfo GetItemInfo(string userId, string symbol)
        {
            return null;
        }

        public virtual ItemInfoList GetAllItems(string userId)
        {
            return (null);
        }
        #endregion interface ILanralinDataProvider - IDisposable

        #region interface ICoreProvider : IDisposable
        public virtual object GetTrades(string itemid)
        {
            return (null);
        }

        public virtual Trades[] GetAllTrades(string type)
        {
            return (new Trades[0]);
        }

        /// <summary>
        /// Handles only the three 2-second fields and registered_trades. Every other field id
        /// returns CoreResult.InternalError. A NotFound result from GetTrades is passed through. A
        /// null or empty trade list gives NotAvailable.
        /// </summary>
        public virtual object GetTradesData(string itemid, string fieldid, string contextid)
        {
            if (fieldid == "sumjumbovalue2sec" || fieldid == "maxvalue2sec" || fieldid == "sumblockvalue2sec")
            {
                object tmpTrades = GetTrades(itemid);
                if (tmpTrades == CoreResult.NotFound)
                    return CoreResult.NotFound;

                Trades t = tmpTrades as Trades;
                if (t == null || t.Count == 0)
                    return CoreResult.NotAvailable;
                // The value -1 makes the Trades > tradescheck filter accept every trade with a
                // non-negative counter. When the context names a cluster whose last collected
                // registered_trades is an int, only trades with a counter above that value count.
                double tradescheck = -1;
                if (contextid != null && contextid.Length > 0)
                {
                    Context context = new Context(contextid);
                    string clusterstring = context["cluster"];
                    if (string.IsNullOrEmpty(clusterstring) == false)
                    {
                        Cluster cluster = CoreServer.GetClusterFromIdAndTouch(clusterstring);
                        if (cluster != null)
                        {
                            object tmp = cluster.GetLastCollectedValue(itemid, "registered_trades");
                            // Only a boxed int is accepted. A value of any other type leaves the
                            // filter at -1.
                            if (tmp is int) tradescheck = (int)tmp;
                        }
                    }
                }

                TimeSpan tsValue = new TimeSpan(0, 0, 10);

                CoreTradeInfoList list = t.GetTradesList();
                // The window is anchored at the newest entry's time, minus 10 seconds, with the
                // milliseconds then cut off. For example, 10:00:05.700 gives 09:59:55.700, which
                // becomes 09:59:55.000, so the window can be up to one second longer than 10 s.
                DateTime minTime = list[list.Count - 1].Time - tsValue;
                minTime = minTime.AddMilliseconds(-1 * minTime.Millisecond);
                double max = 0, jumbo2 = 0, block2 = 0;
                // Walks from the newest entry backwards. Non-real trades are skipped without
                // ending the loop. The first real trade older than minTime stops the walk, which
                // relies on the list being in time order.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    CoreBaseTradeInfo tmptradeinfo = list[i];
                    if (tmptradeinfo.IsRealTrade() == false) continue;
                    if (tmptradeinfo.Time < minTime) break;

                    CoreTradeInfo tiex = tmptradeinfo as CoreTradeInfo;
                    if (tiex != null)
                    {
                        if (tiex != null && tiex.Trades > tradescheck)
                        {
                            // Jumbo and block volumes are summed separately, so a trade flagged as
                            // both adds its ExVolume to both sums.
                            jumbo2 += (tiex.Jumbo ? 1 : 0) * tiex.ExVolume;
                            block2 += (tiex.Block ? 1 : 0) * tiex.ExVolume;
                        }
                        // Each real trade in the window becomes the end of a 2-second sum. max
                        // keeps the largest such sum, which is returned for maxvalue2sec.
                        double value = GetTrade2SecondsValues(list, i, tradescheck);
                        max = Math.Max(max, value);
                    }
                }
                if (fieldid == "sumjumbovalue2sec")
                {
                    return jumbo2;
                }
                if (fieldid == "sumblockvalue2sec")
                {
                    return block2;
                }
                return max;
            }
            // Returns the Trades counter of the newest real CoreTradeInfo. If no entry is real, it
            // returns the counter of the newest CoreTradeInfo seen.
            if (fieldid == "registered_trades")
            {
                object tmpTrades = GetTrades(itemid);
                if (tmpTrades == CoreResult.NotFound)
                    return CoreResult.NotFound;

                Trades t = tmpTrades as Trades;
                if (t == null) return CoreResult.NotAvailable;
                object ret = null;
                for (int i = t.Count - 1; i >= 0; i--)
                {
                    CoreTradeInfo ti = t.Trade(i) as CoreTradeInfo;
                    if (ti != null && ti.IsRealTrade() == true)
                    {
                        ret = ti.Trades;
                        break;
                    }
                    // Records the newest non-real counter as a fallback while the search for a
                    // real trade continues.
                    if (ti != null && ret == null)
                    {
                        ret = ti.Trades;
                    }
                }
                // Only a list with no CoreTradeInfo entries at all reaches NotAvailable.
                if (ret == null) ret = CoreResult.NotAvailable;
                return ret;
            }
            return CoreResult.InternalError;
        }

        /// <summary>
        /// Sums ExVolume of real trades from idx backwards, stopping at the first real trade that
        /// is older than the window or whose counter is at most ignore_trades. An idx past the end
        /// gives 0. Entries that are not CoreTradeInfo or not real are skipped.
        /// </summary>
        private double GetTrade2SecondsValues(CoreTradeInfoList list, int idx, double ignore_trades)
        {
            if (list.Count <= idx) return 0;
            TimeSpan tsValue = new TimeSpan(0, 0, 2);
            // Like the 10-second window, the start has its milliseconds truncated. For example, an
            // anchor of 10:00:03.999 gives a start of 10:00:01.000, so the span is nearly 3
            // seconds.
            DateTime minTime = list[idx].Time - tsValue;
            minTime = minTime.AddMilliseconds(minTime.Millisecond * -1);

            double sum = 0;
            for (int i = idx; i >= 0; i--)
            {
                CoreTradeInfo tmptradeinfo = list[i] as CoreTradeInfo;
                if (tmptradeinfo == null || tmptradeinfo.IsRealTrade() == false) continue;
                if (tmptradeinfo.Time < minTime || tmptradeinfo.Trades <= ignore_trades)
                    break;
                sum += tmptradeinfo.ExVolume;
            }
            return sum;
        }
        #endregion interface ICoreProvider : IDisposable

        #region ICoreNotify
        // ICoreNotify.OnUserLogin
        public virtual void OnUserLogin(string user, string software, string version)
        {
        }
        // ICoreNotify.OnUserLogoff
        public virtual void OnUserLogoff(string user, string token)
        {
        }
        // ICoreNotify.OnNotification
        public virtual void OnNotification(string msg)
        {
        }
        #endregion ICoreNotify

        //-----------------------------------------------------------
        // hub stuffs
        //-----------------------------------------------------------
        public virtual string GetAttribute()
        {
            return null;
        }

        public virtual HubDataTable GetHubDataTable(string name)
        {
            return null;
        }

        public virtual bool OnHubDataTable(HubDataTable table)
        {
            return (false);
        }

        public virtual HubTablesManager HubTables
        {
            get { return null; }
        }

        public virtual XElement GetConfig4Init(string xname)
        {
            return new XElement(xname);
        }

        public virtual void SetConfig(System.Xml.Linq.XElement config)
        {
        }

        /// <summary>
        /// The viewed table is updated first, through UpdateFromMemory. If the hub table is then
        /// missing, the error is logged and the viewed update is already in place.
        /// </summary>
        public void AddHubUpdate(string tableName, byte[] buf)
        {
            // first update the viewed table
            UpdateFromMemory(tableName, buf);

            // next update the di hub table
            HubDataTable hubTable = GetHubDataTable(tableName);
            if (hubTable == null)
            {
                AceLogger.WriteError("{0}.AddHubUpdate({1}) - HubTable not found!", GetName(), tableName);
                return;
            }
            // The buffer is stored before the event is signalled, so a waiter woken by
            // SetUpdateEvent finds the new update.
            hubTable.AddUpdate(buf);
            hubTable.SetUpdateEvent();
        }

        /// <summary>
        /// Registers an empty hub table with the given time and update count. HubTables must return
        /// a manager here, because the base property returns null and would throw. A refusal from
        /// OnHubDataTable is only logged.
        /// </summary>
        protected void InitializeHubTable(string tname, DateTime time, int updCount)
        {
            HubDataTable ht = new HubDataTable(tname, this, null, time, updCount);
            if (HubTables.OnHubDataTable(ht, false) == false)
            {
                Logger.WriteWarning("provider {0}.InitializeHubTables - Couldn't set empty hub table {1}", GetName(), tname);
                return;
            }
            Logger.WriteVerbose("provider {0}.InitializeHubTables - set hub empty table {1} time={2} counter={3} ", GetName(), tname, time, updCount);
        }

        public virtual void Close()
        {
            //
            // this function should be overloaded in every class that inherit this
            // class, at the end the specific class should call this function...
            //
        }
        //-------------------------------------
        // Delays handling
        //-------------------------------------
        private void AddDelayRecord(DelayRecord dr)
        {
            lock (m_DelayQueue)
            {
                m_DelayQueue.Records.Add(dr);
            }
        }

        /// <summary>
        /// The due time is UTC now plus Delay seconds. With the default of 900, a record added now
        /// is released about 15 minutes later, on the next 5-second poll after that.
        /// </summary>
        public virtual void AddDelayRecord(string symbol, object values)
        {
            DelayRecord dr = new DelayRecord();
            dr.UpdateTime = DateTime.UtcNow.AddSeconds(m_DelayQueue.Delay);
            dr.Symbol = symbol;
            dr.Values = values;
            AddDelayRecord(dr);
        }

        /// <summary>
        /// A delay of 0 keeps the current value silently. A non-zero value outside 30..3600 logs a
        /// warning and keeps the current value. For example, 10 keeps 900 and 120 sets 120. Each
        /// call starts a new background delays thread, which does not keep the process alive on
        /// exit.
        /// </summary>
        protected virtual void InitializeDelays(int delay)
        {
            int mindelay = 30; // 30 seconds
            int maxdelay = 3600; // one hour
            if (delay != 0)
            {
                if (delay < mindelay || delay > maxdelay)
                {
                    Logger.WriteWarning("Provider {0} InitializeDelays - bad delay value {1}. Keeping default {2}", GetName(), delay, m_DelayQueue.Delay);
                }
            }

            if (delay >= mindelay && delay <= maxdelay)
            {
                m_DelayQueue.Delay = delay;
            }
            Logger.WriteVerbose("Provider {0} InitializeDelays {1}", GetName(), m_DelayQueue.Delay);

            m_DelaysThread = new Thread(new ThreadStart(DoDelaysThread));
            m_DelaysThread.Name = "Delays";
            m_DelaysThread.IsBackground = true;
            m_DelaysThread.Start();
        }

        /// <summary>
        /// Polls every 5 seconds and never returns. Because every record gets UtcNow plus the same
        /// Delay, records are appended in due-time order while Delay is unchanged. That is why only
        /// the leading due run is taken.
        /// </summary>
        private void DoDelaysThread()
        {
            while (true)
            {
                Thread.Sleep(5000);

                List<DelayRecord> records = new List<DelayRecord>();
                // prepare list to update
                lock (m_DelayQueue)
                {
                    // The continue leaves the lock block, so the lock is released before the next
                    // sleep.
                    if (m_DelayQueue.Records.Count == 0)
                        continue;

                    DateTime nowUTC = DateTime.UtcNow;

                    int idx = 0;
                    for (; idx < m_DelayQueue.Records.Count; idx++)
                    {
                        if (m_DelayQueue.Records[idx].UpdateTime > nowUTC)
                            break;
                    }

                    if (idx == 0)
                        continue;

                    // The due prefix is copied and removed under the lock. UpdateDelayRecord then
                    // runs outside it, so AddDelayRecord callers are not blocked by slow updates.
                    records = m_DelayQueue.Records.GetRange(0, idx);
                    m_DelayQueue.Records.RemoveRange(0, idx);
                }

                // Update Data - do it in process with no locks
                foreach (var dr in records)
                {
                    UpdateDelayRecord(dr);
                }

            }
        }
        //-------------------------------------
        // Snapshot Support
        //-------------------------------------
        public class SnapshotTradeInfo
        {
            /// <summary>
            /// Symbol of the item the trade belongs to.
            /// </summary>
            public string Item;
            public DateTime Time;
            public double Rate;
            public double Volume;
            public double Value;
            public double Bid;
            public double Ask;
            /// <summary>
            /// The trade counter, stored as a double in the Trades table and converted back to int
            /// on load.
            /// </summary>
            public int Trades;
            public string Special;
            public TradeStage TradeStage;
            /// <summary>
            /// The Extra fields are saved as their ToString text or null, and are read back as
            /// whatever the SQLite column yields.
            /// </summary>
            public object Extra1;
            public object Extra2;
            public object Extra3;
            public object Extra4;
        }
        /// <summary>
        /// Maps each item symbol to its trades in time order.
        /// </summary>
        public class SnapshotTrades : Dictionary<string, List<SnapshotTradeInfo>>
        {
        }

        /// <summary>
        /// Maps each item symbol to its field values, keyed by field name.
        /// </summary>
        public class SnapshotData : Dictionary<string, Dictionary<string, object>>
        {
        }

        /// <summary>
        /// The base has nothing to save and returns false, so WriteSnapshot and DailySnapshotSave
        /// write nothing unless this is overridden.
        /// </summary>
        public virtual bool GetSnapshotForSave(out SnapshotData data, out SnapshotTrades trades, out DateTime date)
        {
            data = null;
            trades = null;
            date = DateTime.MinValue;
            return false;
        }

        public virtual bool LoadFromSnapshot(SnapshotData data, SnapshotTrades trades, DateTime date, string version)
        {
            return false;
        }

        public virtual DateTime GetDateForSnapshot()
        {
            return DateTime.MinValue;
        }

        /// <summary>
        /// Gathers the snapshot from GetSnapshotForSave and writes it under this provider's name.
        /// If nothing is available, it only logs and no file is touched.
        /// </summary>
        public void WriteSnapshot(string filename)
        {
            SnapshotData sdata;
            SnapshotTrades strades;
            DateTime sdate;
            string pName = GetName();

            // Used only when m_SnapVersion is null; otherwise the two-part version string such as
            // "1.0" is used.
            string version = "0.0";
            if (m_SnapVersion != null)
                version = m_SnapVersion.ToString(2);

            if (GetSnapshotForSave(out sdata, out strades, out sdate) == false)
            {
                Logger.WriteVerbose("Provider {0} WriteSnapshot - failed to get data/trades", pName);
                return;
            }

            WriteSnapshot(filename, pName, sdata, strades, sdate, version);
        }

        /// <summary>
        /// Only inserts rows, so the file must already contain Data, Trades and Info tables. data
        /// and trades must be non-null because their counts are logged first. Data and Trades each
        /// commit their own transaction before Info is written, so a failure in a later step leaves
        /// the earlier rows committed. The exception is logged and rethrown, and the connection is
        /// closed in every case.
        /// </summary>
        public void WriteSnapshot(string file, string provider, SnapshotData data, SnapshotTrades trades, DateTime update, string version)
        {
            Logger.WriteVerbose("Provider {0} WriteSnapshot - writing to file {1} - {2} data items {3} trades items for date {4} version {5}",
                provider, file, data.Count, trades.Count, update, version);

            SQLiteConnection sqlconn = new SQLiteConnection("Data Source=" + file, true);
            try
            {
                sqlconn.Open();

                WriteSnapshotData(sqlconn, provider, data);
                WriteSnapshotTrades(sqlconn, provider, trades);
                WriteSnapshotInfo(sqlconn, provider, update, version);
            }
            catch (System.Exception ex)
            {
                AceLogger.WriteException(ex, "Error saving to snapshot");
                throw;
            }
            finally
            {
                sqlconn.Close();
            }
            Logger.WriteVerbose("Provider {0} WriteSnapshot - done saving to {1} - {2} data {3} trades for date {4} version {5}",
                provider, file, data.Values.Count, trades.Values.Count, update, version);
        }

        /// <summary>
        /// Requires the sn permission for an empty user. Instead of writing a file here, it passes
        /// the snapshot to CoreServer.SaveProviderSnapshot.
        /// </summary>
        protected void DailySnapshotSave()
        {
            if (CoreServer.AllowPermission("", "sn", true) == false)
            {
                AceLogger.WriteError("DailySnapshotSave: no permission");
                return;
            }
            //---
            Logger.WriteVerbose("DailySnapshotSave({0})", GetName());
            SnapshotData sdata;
            SnapshotTrades strades;
            DateTime sdate;
            string pName = GetName();

            string version = "0.0";
            if (m_SnapVersion != null)
                version = m_SnapVersion.ToString(2);

            if (GetSnapshotForSave(out sdata, out strades, out sdate) == false)
            {
                Logger.WriteVerbose("Provider {0} DailySnapshoSavet - failed to get data/trades", pName);
                return;
            }

            CoreServer.SaveProviderSnapshot(this, sdata, strades, sdate, version);
        }

        /// <summary>
        /// Writes one row per non-null item/field value, reusing a single command whose parameters
        /// are reset each row, all inside one transaction. Null values are skipped and so are
        /// absent after a load.
        /// </summary>
        private void WriteSnapshotData(SQLiteConnection conn, string provider, SnapshotData data)
        {
            using (var tran = conn.BeginTransaction())
            {
                using (SQLiteCommand cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tran;
                    cmd.CommandText = "insert into Data (Provider,Item,Field,FieldType,Value) Values (@provider,@item,@field,@type,@val)";
                    cmd.Parameters.AddWithValue("@provider", provider);
                    cmd.Parameters.Add("@item", DbType.String);
                    cmd.Parameters.Add("@field", DbType.String);
                    cmd.Parameters.Add("@type", DbType.String);
                    cmd.Parameters.Add("@val", DbType.String);
                    foreach (string item in data.Keys)
                    {
                        cmd.Parameters["@item"].Value = item;
                        foreach (string field in data[item].Keys)
                        {
                            object o = data[item][field];
                            if (o == null)
                            {
                                continue;
                            }
                            cmd.Parameters["@field"].Value = field;
                            // The assembly-qualified name is stored so that Type.GetType in
                            // ConvertToType can resolve types outside the core library on load.
                            // FullName is the fallback when no qualified name exists.
                            string type = o.GetType().AssemblyQualifiedName;
                            if (type == null)
                                type = o.GetType().FullName;
                            cmd.Parameters["@type"].Value = type;
                            string val = o.ToString();
                            // IHubObject values are stored as base64 of their binary Write output,
                            // which GetHubObject reverses. Other values are stored as their
                            // ToString text.
                            if (o is IHubObject)
                            {
                                val = GetHubString(o as IHubObject);
                            }
                            cmd.Parameters["@val"].Value = val;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    tran.Commit();
                }
            }
        }

        /// <summary>
        /// Serializes o with its own Write method into memory and base64-encodes the bytes. A null
        /// object gives an empty string.
        /// </summary>
        public string GetHubString(IHubObject o)
        {
            if (o == null) return ("");
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            o.Write(w);
            return Convert.ToBase64String(ms.ToArray());
        }

        /// <summary>
        /// Rebuilds a hub object from base64 text. The type needs a public parameterless
        /// constructor and must implement IHubObject, otherwise the result is null. Read must
        /// consume data in the same layout that Write produced.
        /// </summary>
        private IHubObject GetHubObject(Type t, string s)
        {
            MemoryStream ms = new MemoryStream(Convert.FromBase64String(s));
            BinaryReader w = new BinaryReader(ms);
            var cons = t.GetConstructor(Type.EmptyTypes);
            if (cons == null) return null;
            var o = cons.Invoke(Type.EmptyTypes);
            if (o == null) return null;
            IHubObject h = o as IHubObject;
            if (h == null) return null;
            h.Read(w);
            return h;
        }
        /// <summary>
        /// Writes every trade of every item in one transaction, reusing one command. The provider
        /// parameter is fixed, and the item parameter changes once per item.
        /// </summary>
        private void WriteSnapshotTrades(SQLiteConnection conn, string provider, SnapshotTrades trades)
        {
            using (var tran = conn.BeginTransaction())
            {
                using (SQLiteCommand cmd = conn.CreateCommand())
                {
                    cmd.Transaction = tran;
                    cmd.CommandText = "insert into Trades (Provider,Item,Time,Rate,Volume,Value,TradesCount,Special,Stage,Bid,Ask,Extra1,Extra2,Extra3,Extra4) " +
                        "Values (@provider,@item,@time,@rate,@volume,@value,@count,@special,@stage,@bid,@ask,@extra1,@extra2,@extra3,@extra4)";
                    cmd.Parameters.AddWithValue("@provider", provider);
                    cmd.Parameters.Add("@item", DbType.String);
                    cmd.Parameters.Add("@time", DbType.String);
                    cmd.Parameters.Add("@rate", DbType.Double);
                    cmd.Parameters.Add("@volume", DbType.Double);
                    cmd.Parameters.Add("@value", DbType.Double);
                    cmd.Parameters.Add("@count", DbType.Double);
                    cmd.Parameters.Add("@special", DbType.String);
                    cmd.Parameters.Add("@stage", DbType.String);
                    cmd.Parameters.Add("@bid", DbType.Double);
                    cmd.Parameters.Add("@ask", DbType.Double);
                    cmd.Parameters.Add("@extra1", DbType.String);
                    cmd.Parameters.Add("@extra2", DbType.String);
                    cmd.Parameters.Add("@extra3", DbType.String);
                    cmd.Parameters.Add("@extra4", DbType.String);
                    foreach (string item in trades.Keys)
                    {
                        cmd.Parameters["@item"].Value = item;
                        foreach (SnapshotTradeInfo ti in trades[item])
                        {
                            // Time is stored as UTC text with seven fractional digits and a Z
                            // suffix. This keeps the full tick precision and makes "order by
                            // item,time" on load sort chronologically.
                            cmd.Parameters["@time"].Value = ti.Time.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffffff'Z'");
                            cmd.Parameters["@rate"].Value = ti.Rate;
                            cmd.Parameters["@volume"].Value = ti.Volume;
                            cmd.Parameters["@value"].Value = ti.Value;
                            cmd.Parameters["@count"].Value = ti.Trades;
                            cmd.Parameters["@special"].Value = ti.Special;
                            // The stage is stored by enum name, which Enum.TryParse reads back. An
                            // unrecognized name becomes Undefined.
                            cmd.Parameters["@stage"].Value = ti.TradeStage.ToString();
                            cmd.Parameters["@bid"].Value = ti.Bid;
                            cmd.Parameters["@ask"].Value = ti.Ask;
                            cmd.Parameters["@extra1"].Value = ti.Extra1 != null ? ti.Extra1.ToString() : null;
                            cmd.Parameters["@extra2"].Value = ti.Extra2 != null ? ti.Extra2.ToString() : null;
                            cmd.Parameters["@extra3"].Value = ti.Extra3 != null ? ti.Extra3.ToString() : null;
                            cmd.Parameters["@extra4"].Value = ti.Extra4 != null ? ti.Extra4.ToString() : null;
                            int n = cmd.ExecuteNonQuery();
                        }
                    }
                    tran.Commit();
                }
            }
        }

        /// <summary>
        /// Writes a single Info row holding the snapshot date, the version and GetStatus XML.
        /// GetStatus must return an element here, because the base returns null and OuterXml would
        /// then throw. The date keeps only the day, in yyyy-MM-dd form.
        /// </summary>
        private void WriteSnapshotInfo(SQLiteConnection conn, string provider, DateTime update, string version)
        {
            using (SQLiteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = "insert into Info (Provider,DataDate,Version,Info) Values (@provider,@date,@ver,@info)";
                XmlDocument doc = new XmlDocument();
                XmlElement el = GetStatus(null, doc);
                cmd.Parameters.AddWithValue("@provider", provider);
                cmd.Parameters.AddWithValue("@date", update.ToString("yyyy-MM-dd"));
                cmd.Parameters.AddWithValue("@ver", version);
                cmd.Parameters.AddWithValue("@info", el.OuterXml);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads only rows whose Provider equals this provider's GetName, so the file must have
        /// been written under the same name. The Data, Trades and Info results are handed to
        /// LoadFromSnapshot even if a reader returned null after a bad row. A false from
        /// LoadFromSnapshot gives false. Exceptions are logged and rethrown, and the connection is
        /// always closed.
        /// </summary>
        public bool LoadSnapshot(string filename)
        {
            SnapshotData data;
            SnapshotTrades trades;
            DateTime update;
            string version;

            string pName = this.GetName();

            SQLiteConnection sqlconn = new SQLiteConnection("Data Source=" + filename, true);
            try
            {
                sqlconn.Open();

                Logger.WriteVerbose("{0}.LoadSnapshot - reading data", pName);
                ReadSnapshotData(sqlconn, pName, out data);
                Logger.WriteVerbose("{0}.LoadSnapshot - reading trades", pName);
                ReadSnapshotTrades(sqlconn, pName, out trades);
                Logger.WriteVerbose("{0}.LoadSnapshot - reading info", pName);
                ReadSnapshotInfo(sqlconn, pName, out update, out version);

                Logger.WriteVerbose("{0}.LoadSnapshot - loading", pName);
                if (LoadFromSnapshot(data, trades, update, version) == false)
                {
                    AceLogger.WriteError("{0}.LoadSnapshot provider failed to load from snapshot file {1}", pName, filename);
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                AceLogger.WriteException(ex, "Error loading from snapshot " + filename);
                throw;
            }
            finally
            {
                sqlconn.Close();
            }
            Logger.WriteVerbose("Provider {0} Loadsnapshot - done loading from {1}", pName, filename);
            return true;
        }

        /// <summary>
        /// Builds item-to-field maps from the Data rows. Column names are lowercased so lookups do
        /// not depend on the schema's casing. A missing item or field column makes data null.
        /// </summary>
        private void ReadSnapshotData(SQLiteConnection conn, string provider, out SnapshotData data)
        {
            string query = "select * from Data where Provider=@provider";
            SQLiteCommand cmd = conn.CreateCommand();
            cmd.CommandText = query;
            cmd.Parameters.AddWithValue("@provider", provider);
            SQLiteDataAdapter adapter = new SQLiteDataAdapter(cmd);
            DataTable table = new DataTable();
            adapter.Fill(table);

            data = new SnapshotData();
            Dictionary<int, string> cols = new Dictionary<int, string>();
            for (int i = 0; i < table.Columns.Count; i++)
            {
                DataColumn col = table.Columns[i];
                cols[i] = col.ColumnName.FastToLower();
            }
            foreach (DataRow r in table.Rows)
            {
                Dictionary<string, string> element = new Dictionary<string, string>();
                for (int i = 0; i < table.Columns.Count; i++)
                {
                    // Each cell is taken as a string, so a cell holding DBNull or any non-string
                    // value becomes null.
                    element[cols[i]] = r[i] as string;
                }
                if (element.ContainsKey("item") == false || element.ContainsKey("field") == false)
                {
                    AceLogger.WriteError("{0}.ReadSnapshotData - bad query result line - missing item/field column(s)", provider);
                    data = null;
                    return;
                }
                string item = element["item"];
                Dictionary<string, object> fields;
                if (data.TryGetValue(item, out fields) == false)
                {
                    fields = new Dictionary<string, object>();
                    data.Add(item, fields);
                }
                string field = element["field"];
                string t;
                // Rows without a type column are treated as strings. Rows without a value column
                // become null before conversion.
                if (element.TryGetValue("fieldtype", out t) == false)
                    t = "System.String";
                string v;
                if (element.TryGetValue("value", out v) == false)
                    v = null;
                // A repeated field for the same item makes Add throw, which aborts the whole load.
                fields.Add(field, ConvertToType(v, t));
            }
        }

        /// <summary>
        /// Rows come ordered by item and time, so each item's list is in chronological order. A
        /// missing item column or an unparsable time makes trades null.
        /// </summary>
        private void ReadSnapshotTrades(SQLiteConnection conn, string provider, out SnapshotTrades trades)
        {
            string query = "select * from Trades where Provider=@provider order by item,time";
            SQLiteCommand cmd = conn.CreateCommand();
            cmd.CommandText = query;
            cmd.Parameters.AddWithValue("@provider", provider);
            SQLiteDataAdapter adapter = new SQLiteDataAdapter(cmd);
            DataTable table = new DataTable();
            adapter.Fill(table);

            trades = new SnapshotTrades();
            Dictionary<int, string> cols = new Dictionary<int, string>();
            for (int i = 0; i < table.Columns.Count; i++)
            {
                DataColumn col = table.Columns[i];
                cols[i] = col.ColumnName.FastToLower();
            }
            Item lastItem = null;
            foreach (DataRow r in table.Rows)
            {
                Dictionary<string, object> element = new Dictionary<string, object>();
                for (int i = 0; i < table.Columns.Count; i++)
                {
                    element[cols[i]] = r[i];
                }
                if (element.ContainsKey("item") == false)
                {
                    AceLogger.WriteError("{0}.ReadSnapshotTrades - bad query result line - missing item column", provider);
                    trades = null;
                    return;
                }
                string item = element["item"] as string;
                List<SnapshotTradeInfo> list;
                if (trades.TryGetValue(item, out list) == false)
                {
                    list = new List<SnapshotTradeInfo>();
                    trades.Add(item, list);
                }
                // One Item object is reused while consecutive rows share the same symbol. This
                // works because of the item ordering.
                if (lastItem == null || lastItem.Symbol != item)
                {
                    lastItem = new Item(item);
                }
                DateTime time;
                // With the stored Z suffix, DateTime.TryParse returns the time converted to local
                // time. This matches the local times that are converted to UTC on save.
                if (DateTime.TryParse(element["time"] as string, out time) == false)
                {
                    AceLogger.WriteError("{0}.ReadSnapshotTrades - bad time {1} for item {2}", provider, element["time"] as string, item);
                    trades = null;
                    return;
                }

                // These direct casts require the columns to come back as double. A null or
                // integer-typed cell would throw InvalidCastException and abort the load.
                double rate = (double)element["rate"];
                double vol = (double)element["volume"];
                double val = (double)element["value"];
                // The counter was stored as a double, so it is unboxed as double before conversion
                // to int.
                int count = Convert.ToInt32((double)element["tradescount"]);
                string special = element["special"] as string;

                TradeStage stage;
                if (Enum.TryParse(element["stage"] as string, out stage) == false)
                {
                    stage = TradeStage.Undefined;
                }
                double bid = (double)element["bid"];
                double ask = (double)element["ask"];
                object extra1, extra2, extra3, extra4;
                if (element.TryGetValue("extra1", out extra1) == false)
                    extra1 = null;
                if (element.TryGetValue("extra2", out extra2) == false)
                    extra2 = null;
                if (element.TryGetValue("extra3", out extra3) == false)
                    extra3 = null;
                if (element.TryGetValue("extra4", out extra4) == false)
                    extra4 = null;

                list.Add(new SnapshotTradeInfo() { Item = lastItem.Symbol, Time = time, Rate = rate, Volume = vol, Value = val, Trades = count, Special = special, TradeStage = stage, Bid = bid, Ask = ask, Extra1 = extra1, Extra2 = extra2, Extra3 = extra3, Extra4 = extra4 });
            }
        }

        /// <summary>
        /// Expects exactly one Info row for this provider. Zero or several rows give
        /// DateTime.MinValue and a null version. If the date cannot be parsed, MinValue is used but
        /// the version is still returned.
        /// </summary>
        private void ReadSnapshotInfo(SQLiteConnection conn, string provider, out DateTime update, out string version)
        {
            string query = "select datadate,version from Info where Provider=@provider";
            SQLiteCommand cmd = conn.CreateCommand();
            cmd.CommandText = query;
            cmd.Parameters.AddWithValue("@provider", provider);
            SQLiteDataAdapter adapter = new SQLiteDataAdapter(cmd);
            DataTable table = new DataTable();
            adapter.Fill(table);
            if (table.Rows.Count != 1)
            {
                AceLogger.WriteError("{0}.ReadSnapshotInfo - no records ({1})", provider, table.Rows.Count);
                update = DateTime.MinValue;
                version = null;
                return;
            }
            DataRow r = table.Rows[0];
            if (DateTimeParser.TryParseExact(r[0] as string, out update) == false)
            {
                update = DateTime.MinValue;
            }
            version = r[1] as string;
        }

        /// <summary>
        /// Resolves a stored type name. If the type cannot be found, the error is logged and the
        /// raw string is returned instead of a converted value.
        /// </summary>
        protected object ConvertToType(string val, string type)
        {
            Type t = Type.GetType(type);
            if (t == null)
            {
                AceLogger.WriteError("{0} ConvertToType - unknown type {1}. will use string", GetName(), type);
                return val;
            }
            return ConvertToType(val, t);
        }

        /// <summary>
        /// A null type returns the text unchanged. Types implementing IHubObject are decoded from
        /// base64 through GetHubObject. All other types go to FensaVio.Misc.ConvertToType.
        /// </summary>
        protected object ConvertToType(string val, Type t)
        {
            if (t == null)
            {
                return val;
            }
            if (typeof(IHubObject).IsAssignableFrom(t))
            {
                return GetHubObject(t, val);
            }
            return (FensaVio.Misc.ConvertToType(t, null, val));
        }

        /// <summary>
        /// Volume is taken from AvgVolume. Only for a CoreTradeInfo are Value (from AvgExVolume),
        /// the trade counter, the special marker and the stage filled in; other trade types leave
        /// them at their defaults.
        /// </summary>
        protected virtual SnapshotTradeInfo ConvertToSnapshotTrade(CoreBaseTradeInfo ti)
        {
            SnapshotTradeInfo sti = new SnapshotTradeInfo();
            sti.Item = ti.Item.Symbol;
            sti.Time = ti.Time;
            sti.Rate = ti.Rate;
            sti.Volume = ti.AvgVolume;
            sti.Bid = ti.Bid;
            sti.Ask = ti.Ask;
            CoreTradeInfo tiex = ti as CoreTradeInfo;
            if (tiex != null)
            {
                sti.Value = tiex.AvgExVolume;
                sti.Trades = tiex.Trades;
                sti.Special = GetSpecialIndicator(tiex);
                sti.TradeStage = tiex.TradeStage;
            }
            return sti;
        }

        /// <summary>
        /// J takes precedence, so a trade that is both jumbo and block is marked J. A trade that is
        /// neither gets an empty string.
        /// </summary>
        private static string GetSpecialIndicator(CoreTradeInfo tiex)
        {
            if (tiex.Jumbo)
                return "J";
            if (tiex.Block)
                return "B";
            return "";
        }

        /// <summary>
        /// Rebuilds a base trade entry from the snapshot's Time, Rate, Volume, Bid and Ask only.
        /// </summary>
        protected virtual CoreBaseTradeInfo ConvertToTradeInfo(SnapshotTradeInfo sti, Item item)
        {
            return new CoreBaseTradeInfo(null, -1, sti.Time, sti.Rate, sti.Volume, sti.Bid, sti.Ask);
        }

    }
}
