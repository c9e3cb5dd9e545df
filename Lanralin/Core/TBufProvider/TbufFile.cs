/*
 * Reads a stream of fixed-size binary update records, either from a shared file or through a TCP
 * source, and turns them into per-security value updates and trade updates. DoRead is the polling
 * entry point: it checks the scheduled next-read time and trading hours, then reads a batch with
 * Read or ReadTcp. Both pass each record through ProcessRecord, which adds auto-derived values and
 * routes real-time codes to their delayed codes. The batch is then collapsed to one record per
 * code and applied to the data table, hub tables and trade list. Each read method returns a delay
 * in milliseconds that sets the next read time, and records handed in through AddDelayedRecord
 * join the next batch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Lanralin;
using Solvelin.CSL;
using Lanralin.Core.TBufProvider;
using Lanralin.Core.Base;

namespace Lanralin.Core.TBufProvider
{
    public class TBufFile
    {
        /// <summary>
        /// Per-security rules for values derived while reading: whether high, low and open are
        /// filled from the trade price, and whether the trade price is replaced by a bid, ask or
        /// mid quote. A non-zero ResetTime stops Reset from asking the provider to wait for
        /// readiness.
        /// </summary>
        public class TBufAutoValsConfig {
            public bool DailyReset = true;
            public TimeSpan ResetTime = TimeSpan.Zero;
            public bool HiLo;
            public bool Open;
            public MidrateKind Midrate;
            public TBufAutoValsConfig() {}
            public TBufAutoValsConfig(bool dayReset, TimeSpan time, bool hilo, bool open, MidrateKind mid) {
                DailyReset = dayReset;
                ResetTime = time;
                HiLo = hilo;
                Open = open;
                Midrate = mid;
            }
        }
        /// <summary>
        /// Chooses how SetAutoValues rewrites the trade price: None leaves it alone, Bid or Ask
        /// copy that quote, and Mid averages the two and applies only when both quotes are known.
        /// </summary>
        public enum MidrateKind
        {
            None,
            Mid,
            Bid,
            Ask
        }

        /// <summary>
        /// Reason passed to Reset; only EXCEPTION_ERR keeps the current read position, all others
        /// rewind it to the first record.
        /// </summary>
        internal enum TFileStatus
        {
            OK,
            EOF,
            FORMAT_ERR,
            EXCEPTION_ERR
        }

        /// <summary>
        /// Selected once in the constructor and never changed; a field left unset stays at File,
        /// the default enum value.
        /// </summary>
        internal enum TBufMode
        {
            File, Tcp
        }


        string m_FileName;
        TBufMode m_Mode;
        TBufTcp m_Tcp;
        TradingTimes m_TradingTimes = new TradingTimes();
        internal TBufAutoValsConfig m_Auto = new TBufAutoValsConfig();
        /// <summary>
        /// Per-code overrides of m_Auto, filled by SetAutoValsCode and consulted by GetAutoVals.
        /// </summary>
        Dictionary<int, TBufAutoValsConfig> m_AutoSecs = new Dictionary<int, TBufAutoValsConfig>();
        /// <summary>
        /// Codes whose records both read paths drop before ProcessRecord.
        /// </summary>
        HashSet<int> m_IgnoreSecs = new HashSet<int>();

        // FILE:
        internal Solvelin.CSL.ConvertTime CSLConvertTime = new Solvelin.CSL.ConvertTime();
        /// <summary>
        /// Batch size per Read call; the do-while loop there reads up to RecsThreshold + 1 records.
        /// </summary>
        internal int RecsThreshold = 100;
        /// <summary>
        /// Index of the next record slot, not a byte offset; the byte position is m_CurrPos *
        /// TrecReadSize, and -1 makes Read jump to the current end of the file.
        /// </summary>
        int m_CurrPos;
        /// <summary>
        /// Fixed slot size of each file record: a 16-byte header (transNo, time, seccode as Int32,
        /// trans kind and value count as Int16) leaves 110 bytes, room for 22 byte-plus-Int32 value
        /// pairs.
        /// </summary>
        const int TrecReadSize = 126;
        DateTime m_NextReadTime = DateTime.Now;
        /// <summary>
        /// Records gathered during one DoRead cycle; UpdateRecords empties it, so a non-empty list
        /// at the start of a read means the previous cycle never applied them.
        /// </summary>
        List<TBuf> m_Records = new List<TBuf>();
        /// <summary>
        /// Filled from other threads through AddDelayedRecord and drained by AddDelayRecords, both
        /// under this list's lock.
        /// </summary>
        List<TBuf> m_DelayedRecords = new List<TBuf>();
        /// <summary>
        /// Delay in milliseconds returned when no new record is available.
        /// </summary>
        int m_IdleWait;
        TBufDataTable m_DataTable;
        HubTablesManager m_HubTables;
        ProviderTrades m_Trades;
        TbcBufProvider m_Provider;

        Stream m_Stream;
        const System.IO.FileOptions FileFlagNoBuffering = (FileOptions)0x20000000;
        DateTime m_PrevCheckSize = DateTime.MinValue;
        /// <summary>
        /// Next UTC time at which Read compares the open stream's length with the length reported
        /// by FileInfo.
        /// </summary>
        DateTime m_NextCheckSize = DateTime.MinValue;
        /// <summary>
        /// Consecutive checks in which the open stream looked shorter than the file on disk; reset
        /// to zero by a good check.
        /// </summary>
        int m_BadSizeCount = 0;

        /// <summary>
        /// One parsed update: a security code, a time value later converted through CSLConvertTime,
        /// the transaction kind and an ordered list of (value kind, stored integer value) pairs.
        /// </summary>
        internal class TBuf
        {
            int m_Seccode;
            int m_UpdTime;
            List<Tuple<byte, int>> m_Values;
            TbcTransKind m_TransKind;

            internal TBuf(int seccode, int dt, TbcTransKind transKind, List<Tuple<byte, int>> values)
            {
                m_Seccode = seccode;
                m_UpdTime = dt;
                m_TransKind = transKind;
                m_Values = values;
            }

            internal int SecCode { get { return m_Seccode; } }
            internal int UpdTime { get { return m_UpdTime; } set { m_UpdTime = value; } }
            internal List<Tuple<byte, int>> Values { get { return m_Values; } }
        }

        /// <summary>
        /// Wires the file to its provider, time conversion, trading hours and output tables. The
        /// rthresh value is clamped to at least 1 for RecsThreshold, but the TCP reader receives
        /// the value as passed.
        /// </summary>
        public TBufFile(TbcBufProvider provider, string name, int dhours, bool dst, int rthresh, int idleWait, TradingTimes times, TBufAutoValsConfig auto, HubTablesManager hubt, ProviderTrades trades)
        {
            m_FileName = name;
            const string TCPT_URL = @":\d+( |$)";
            // A name matching the colon-and-digits pattern selects TCP mode; any other name is
            // read as a file path.
            if (name != null && name == (rx)TCPT_URL) {
                m_Tcp = new TBufTcp(name, rthresh);
                m_Mode = TBufMode.Tcp;
            }

            CSLConvertTime.UseTimezoneDaylight = dst;
            CSLConvertTime.DeltaHours = dhours;
            if (rthresh <= 0)
                rthresh = 1;
            RecsThreshold = rthresh;
            m_IdleWait = idleWait;
            m_Auto = auto;
            m_TradingTimes = times;
            m_HubTables = hubt;
            m_Trades = trades;
            m_Provider = provider;
            // Each file owns its own data table, so values read from one file do not show up in
            // another file's table.
            m_DataTable = new TBufDataTable(provider);
        }

        /// <summary>
        /// Display name used in log lines; in Tcp mode the stored name is passed through the
        /// colon-and-digits pattern before returning.
        /// </summary>
        public string Name
        {
            get {
                string s = m_FileName;
                if (s != null && m_Mode == TBufMode.Tcp)
                    s += (rx)@":\d+.*$" / "";
                return s;
            }
        }
        internal TBufMode Mode { get { return m_Mode; } }
        internal TBufDataTable DataTable  { get { return m_DataTable; } }

        //------------------------ GETVALUE/SETVALUE

        internal object GetValue(Type type, int seccode, TBufManager.BvkField bvf)
        {
            // Returns CoreResult.NotFound both for a missing field and for a value absent from the
            // data table, so callers test for that marker rather than null.
            if (bvf == null)
                return CoreResult.NotFound;
            object sval = m_DataTable.GetValue(seccode, bvf.Bvk);
            if (sval != CoreResult.NotFound) {
                sval = ConvertToType(type, sval);
                // Multiplier is applied only to doubles and skipped for 0 and 1; for example a
                // stored 0.025 with Mult 100 reads back as 2.5.
                if (type == typeof(double) && sval is double && bvf.Mult != 0 && bvf.Mult != 1)
                    sval = (double)sval * bvf.Mult;
            }
            return sval;
        }
        /// <summary>
        /// Convenience overload that wraps the value kind in a field with no multiplier.
        /// </summary>
        internal object GetValue(Type type, int seccode, BrValKind bvk)
        {
            return GetValue(type, seccode, new TBufManager.BvkField { Bvk = bvk });
        }

        internal bool SetValue(Type type, int seccode, TBufManager.BvkField bvf, object value)
        {
            if (bvf == null)
                return false;
            // Inverse of GetValue's scaling: with Mult 100, writing 2.5 stores 0.025, so a later
            // GetValue returns 2.5 again.
            if (type == typeof(double) && value is double && bvf.Mult != 0 && bvf.Mult != 1)
                value = (double)value / bvf.Mult;
            object sval = ConvertToSval(type, value);
            // A value the data table refuses is not sent to the hub tables.
            if (!m_DataTable.SetValue(seccode, bvf.Bvk, sval))
                return false;

            // Hub update layout: security code, a count of one, the value kind as Int32, then the
            // value written by HubTablesManager.WriteObject. If this step throws, the method
            // returns false even though the data table already holds the new value.
            try {
                MemoryStream ms = new MemoryStream();
                BinaryWriter bw = new BinaryWriter(ms, System.Text.Encoding.UTF8);
                bw.Write(seccode);
                bw.Write(1);
                int bvk = (int)bvf.Bvk;
                bw.Write(bvk);
                HubTablesManager.WriteObject(bw, sval);
                byte[] ptr = ms.ToArray();
                bw.Close();
                if (ptr != null)
                    m_HubTables.AddUpdate(ptr, "data");
            } catch (Exception ex) {
                AceLogger.WriteError("TBufDataTable SetValue write to HubTables exception {0}", ex.Message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Turns a stored value into the requested type, treating a null type as double. If a
        /// conversion throws, the error is logged and the stored value is returned unchanged, so
        /// callers must check the result's type before casting.
        /// </summary>
        private object ConvertToType(Type type, object v)
        {
            if (type == null)
                type = typeof(double);
            if (v == null)
                return null;
            try {
                if (type == typeof(double)) {
                    return BrUtil.svtod(GetInt(v));
                }
                if (type == typeof(int)) {
                    return BrUtil.svtoi(GetInt(v));
                }
                if (type == typeof(DateTime)) {
                    return CSLConvertTime.ToDateTime(GetInt(v));
                }
                if (type == typeof(string)) {
                    return v.ToString();
                }
            } catch (Exception ex) {
                AceLogger.WriteError("TBufManager: ConvertToType {0} of {1} exception {2}", type.Name, v, ex.Message);
            }
            return v;
        }

        /// <summary>
        /// A boxed short or UInt32 cannot be unboxed straight to int, so both are first converted
        /// to an int and reboxed; any other boxed type than int, short or UInt32 throws here.
        /// </summary>
        internal static int GetInt(object v)
        {
            if (v is short) v = (int)(short)v;
            if (v is UInt32) v = (int)(UInt32)v;
            return (int)v;
        }

        /// <summary>
        /// Mirror of ConvertToType for writing: doubles and ints go through BrUtil.dtosv, DateTime
        /// through CSLConvertTime, strings pass through as they are. As in ConvertToType, a failure
        /// is logged and the input is returned unchanged.
        /// </summary>
        private object ConvertToSval(Type type, object v)
        {
            if (type == null)
                type = typeof(double);
            if (v == null)
                return null;
            try {
                if (type == typeof(double)) {
                    return BrUtil.dtosv((double)v);
                }
                if (type == typeof(int)) {
                    return BrUtil.dtosv((int)v);
                }
                if (type == typeof(DateTime)) {
                    return CSLConvertTime.To_time_t((DateTime)v);
                }
                if (type == typeof(string)) {
                    return v;
                }
            } catch (Exception ex) {
                AceLogger.WriteError("TBufManager: ConvertToSval {0} of {1} exception {2}", type.Name, v, ex.Message);
            }
            return v;
        }

        // -------------- READ FILE

        internal int CurrPos { get { return m_CurrPos; } set { m_CurrPos = value; if (m_Mode == TBufMode.Tcp) m_Tcp.Position = value; } }
        /// <summary>
        /// Number of records available: TCP reports its own count, a file gives its length divided
        /// by the slot size (12,600 bytes gives 100). An exception returns -1 and no open stream
        /// returns 0.
        /// </summary>
        internal int BufferSize
        {
            get {
                try {
                    if (m_Mode == TBufMode.Tcp)
                        return m_Tcp.BufferSize;
                    return (int)(m_Stream?.Length ?? 0) / TrecReadSize;
                } catch (Exception) {
                    return -1;
                }
            }
        }
        /// <summary>
        /// Closes the stream so the next Read reopens the file, and tells the provider about it.
        /// The provider is asked to wait for readiness only after an end-of-file reset and only
        /// when no reset time is set.
        /// </summary>
        internal void Reset(TFileStatus stat, string msg)
        {
            Logger.WriteInfo("TbcBufProvider: TbufFile {0} RESET {1}:{2}", Name, stat, msg);
            if (stat != TFileStatus.EXCEPTION_ERR)
                m_CurrPos = 0;
            if (m_Stream != null)
                m_Stream.Close();
            m_Stream = null;
            bool waitReady = (stat == TFileStatus.EOF);
            if (m_Auto.ResetTime != TimeSpan.Zero) waitReady = false;
            m_Provider.OnFileReset(waitReady);
        }

        internal void ResetNewDay()
        {
            m_DataTable.ResetNewDay(this);
        }

        internal DateTime NextReadTime { get { return m_NextReadTime; } }

        /// <summary>
        /// Takes records from other threads; they are applied on the next DoRead together with this
        /// file's own records.
        /// </summary>
        internal void AddDelayedRecord(TBuf record)
        {
            lock (m_DelayedRecords)
                m_DelayedRecords.Add(record);
        }

        /// <summary>
        /// Polling step meant to be called repeatedly: it returns at once before m_NextReadTime,
        /// and outside trading hours it only pushes the next attempt one minute ahead. The order
        /// matters: reading sets the next read time from the returned delay, delayed records are
        /// appended after the read, and merging must run before UpdateRecords so each code is
        /// applied once per cycle.
        /// </summary>
        internal void DoRead()
        {
            DateTime now = DateTime.Now;
            if (now < m_NextReadTime)
                return;
            if (m_TradingTimes != null && !m_TradingTimes.IsTrading(now)) {
                m_NextReadTime = now.AddMinutes(1);
                return;
            }

            int nextms;
            if (m_Mode == TBufMode.Tcp)
                nextms = ReadTcp();
            else
                nextms = Read();
            // The delay is counted from after the read, so a slow read does not shorten the pause
            // that follows.
            m_NextReadTime = DateTime.Now.AddMilliseconds(nextms);

            AddDelayRecords();
            if (m_Records.Count == 0)
                return;

            DiluteRecords();
            UpdateRecords();
        }
        internal void Close()
        {
            if (m_Stream != null)
                m_Stream.Close();
        }

        /// <summary>
        /// Moves queued delayed records into the current batch and clears the queue under its lock.
        /// </summary>
        private void AddDelayRecords()
        {
            if (m_DelayedRecords.Count == 0)
                return;
            lock (m_DelayedRecords) {
                m_Records.AddRange(m_DelayedRecords);
                m_DelayedRecords.Clear();
            }
        }

        /// <summary>
        /// Collapses all pending records to one per security code, keeping the first record's
        /// object and merging later ones into it. Value kinds keep their order of first appearance,
        /// and the last value and last update time win, except that the high, low and open keep
        /// the highest, lowest and first value.
        /// </summary>
        private void DiluteRecords()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            int count = m_Records.Count;
            Dictionary<int, TBuf> dict = new Dictionary<int, TBuf>();
            for (int r = 0; r < m_Records.Count; r ++) {
                var rec = m_Records[r];
                int seccode = rec.SecCode;
                TBuf existing;
                if (!dict.TryGetValue(seccode, out existing)) {
                    existing = rec;
                    dict.Add(seccode, existing);
                } else {
                    MergeRecords(existing, rec);
                }
            }
            m_Records.Clear();
            foreach(var v in dict.Values) {
                m_Records.Add(v);
            }

            sw.Stop();
            Logger.WriteVerbose("MERGED BUF RECS {0} {1}/{2} IN {3}ms", Name, m_Records.Count, count, sw.ElapsedMilliseconds);
        }

        /// <summary>
        /// Folds rec2 into rec1 in place, one value kind at a time. For example, an existing high
        /// of 10.5 and a new high of 10.2 keep 10.5, while a new low of 10.1 against 10.3 replaces
        /// it.
        /// </summary>
        private void MergeRecords(TBuf rec1, TBuf rec2)
        {
            List<Tuple<byte, int>> v1 = rec1.Values;
            List<Tuple<byte, int>> v2 = rec2.Values;
            for(int r2 = 0; r2 < v2.Count; r2 ++) {
                byte bvk = v2[r2].Item1;
                int sval = v2[r2].Item2;
                bool matched = false;
                for (int r1 = 0; r1 < v1.Count; r1 ++) {
                    if (v1[r1].Item1 == bvk) {
                        // Open is always kept from the first record; high and low are kept only
                        // when the earlier value is at least as extreme, including ties.
                        bool keep = bvk == (byte)BrValKind.TrOpenPrice
                            || (bvk == (byte)BrValKind.TrHighPrice && BrUtil.svtod(v1[r1].Item2) >= BrUtil.svtod(sval))
                            || (bvk == (byte)BrValKind.TrLowPrice && BrUtil.svtod(v1[r1].Item2) <= BrUtil.svtod(sval));
                        if (!keep)
                            v1[r1] = v2[r2];
                        matched = true;
                        break;
                    }
                }
                if (!matched)
                    v1.Add(v2[r2]);
            }
            rec1.UpdTime = rec2.UpdTime;
        }

        /// <summary>
        /// Applies each merged record to the data table, forwards any resulting byte update to the
        /// hub tables, then checks for a trade; the trade check reads the table after the update,
        /// so it sees the values just applied.
        /// </summary>
        private void UpdateRecords()
        {
            for (int r = 0; r < m_Records.Count; r++) {
                TBuf rec = m_Records[r];
                byte[] ba = m_DataTable.Update(rec);
                if (ba != null)
                    m_HubTables.AddUpdate(ba, "data");
                AddTrade(rec);
            }
            m_Records.Clear();
        }

        /// <summary>
        /// Reads up to RecsThreshold + 1 records from the current slot and returns the delay before
        /// the next read. It returns 0 to read again at once, m_IdleWait when caught up, and 1000,
        /// 3000 or 5000 after a skipped batch, a bad record, an exception or a bad length. Any
        /// exception triggers an EXCEPTION_ERR reset that keeps the position, so reading resumes at
        /// the same slot.
        /// </summary>
        private int Read()
        {
            try {
                // A batch still pending from the previous cycle is dropped rather than read past,
                // and the next read waits one second.
                if (m_Records.Count > 0) {
                    AceLogger.WriteError("TBuf {0} MISSED {1} records!!", m_FileName, m_Records.Count);
                    m_Records.Clear();
                    return 1000;
                }
                if (m_Stream == null) {
                    // Opened with ReadWrite sharing so the writer can keep appending while this
                    // reader holds the file.
                    m_Stream = new FileStream(m_FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                }
                if (m_NextCheckSize < DateTime.UtcNow) {
                    long fileSize = 0;
                    DateTime writeTime = DateTime.MinValue;
                    try {
                        var fi = new FileInfo(m_FileName);
                        fileSize = fi.Length;
                        writeTime = fi.LastWriteTime;
                    } catch (Exception) {
                        fileSize = 0;
                        writeTime = DateTime.MinValue;
                    }
                    Logger.WriteVerbose("TBuf {0} Read() pos={1} recsize={2} filesize={3} ({4} {5})", m_FileName, m_CurrPos, TrecReadSize, m_Stream.Length, fileSize, writeTime);
                    // At most once a minute, a stream length shorter than the file's on-disk
                    // length means the open handle is behind. Such a check repeats after 10
                    // seconds, and on the fourth bad check in a row the file is reopened without
                    // buffering.
                    if (m_Stream.Length < fileSize) {
                        AceLogger.WriteError("TBuf {0} Read() ERROR bad length pos={1} recsize={2} filesize={3} ({4} {5})", m_FileName, m_CurrPos, TrecReadSize, m_Stream.Length, fileSize, writeTime);
                        m_NextCheckSize = DateTime.UtcNow.AddSeconds(10);
                        if (m_BadSizeCount++ > 2) {
                            ResetStreamBuffering();
                        }
                        return 5000;
                    }
                    m_NextCheckSize = DateTime.UtcNow.AddMinutes(1);
                    m_BadSizeCount = 0;
                }
                BinaryReader br = new BinaryReader(m_Stream, System.Text.Encoding.UTF8);
                int sp = 0;
                do {
                    var length = m_Stream.Length;

                    if (m_CurrPos == -1)
                        m_CurrPos = (int)length / TrecReadSize;
                    int pp = m_CurrPos * TrecReadSize;
                    // The slot position equal to the length means nothing new has been written,
                    // while a length below the position means the file was truncated or replaced,
                    // which rewinds to slot 0 through an EOF reset.
                    if (pp == length) {
                        return m_IdleWait;
                    } else if (length < pp) {
                        Reset(TFileStatus.EOF, "Reset");
                        return 0;
                    }
                    var position = m_Stream.Seek(pp, SeekOrigin.Begin);

                    var transNo = br.ReadInt32();
                    // Each slot starts with a number derived from its own slot index by XOR with a
                    // fixed constant; a mismatch shows the reader is out of step with the file,
                    // and a format reset rewinds to slot 0.
                    var transNoVal = (int)((int)(position / TrecReadSize) ^ 3467427567);
                    if (transNo != transNoVal) {    // Format Err
                        Reset(TFileStatus.FORMAT_ERR, "transNo mismatch");
                        return 1000;
                    }
                    var time = br.ReadInt32();
                    var seccode = br.ReadInt32();
                    var tranKind = (TbcTransKind)br.ReadInt16();
                    List<Tuple<byte, int>> values = new List<Tuple<byte, int>>();
                    Dictionary<BrValKind, int> bvkIndex = new Dictionary<BrValKind, int>();
                    int bvkCount = br.ReadInt16();
                    for (int bv = 0; bv < bvkCount; bv++) {
                        byte bvk = br.ReadByte();
                        int sval = br.ReadInt32();
                        // Maps each value kind to its index in the list, so later lookups skip a
                        // scan; a kind that repeats keeps the index of its last occurrence.
                        bvkIndex[(BrValKind)bvk] = values.Count;
                        values.Add(new Tuple<byte, int>(bvk, sval));
                    }
                    if (!m_IgnoreSecs.Contains(seccode))
                        ProcessRecord(seccode, time, values, bvkIndex, tranKind);
                    m_CurrPos++;
                } while (sp++ < RecsThreshold);
                return 0;
            } catch (Exception ex) {
                Reset(TFileStatus.EXCEPTION_ERR, ex.Message);
                return 3000;
            }
        }

        // reopen file without buffering
        private void ResetStreamBuffering()
        {
            if (m_Stream != null) m_Stream.Close();
            try {
                m_Stream = new FileStream(m_FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, FileFlagNoBuffering);
                m_Stream.Seek(0, SeekOrigin.End);
            } catch (Exception ex) {
                AceLogger.WriteException(ex, "Exception in reopen file w/o buffering");
            } finally {
                if (m_Stream != null) m_Stream.Close();
                m_Stream = null;
            }
        }

        /// <summary>
        /// Same contract as Read for the TCP source: the reader returns ready records and a
        /// suggested delay, an error waits five seconds, and an empty batch or a delay of -1 falls
        /// back to m_IdleWait. The position is copied back after processing so CurrPos tracks the
        /// TCP reader.
        /// </summary>
        private int ReadTcp()
        {
            if (m_Records.Count > 0) {
                AceLogger.WriteError("TBuf {0} MISSED {1} records!!", m_FileName, m_Records.Count);
                m_Records.Clear();
                return 1000;
            }
            List<TBufFile.TBufRecord> recs;
            string errorMessage;
            int nextms = m_Tcp.Read(out recs, out errorMessage);
            if (!string.IsNullOrEmpty(errorMessage)) {
                AceLogger.WriteError("TbufFile.ReadTcp Error {0}", errorMessage);
                return 5000;
            }
            if (recs.Count == 0)
                return m_IdleWait;
            foreach (var rec in recs) {
                int seccode = rec.Seccode;
                if (!m_IgnoreSecs.Contains(seccode))
                    ProcessRecord(seccode, rec.Time, rec.Values, rec.BvkIndex, rec.TransKind);
            }
            m_CurrPos = m_Tcp.Position;
            if (nextms == -1)
                return m_IdleWait;
            return nextms;
        }

        
        /// <summary>
        /// Adds auto-derived values to the record, sends a copy of a real-time update to the
        /// provider under its delayed code, and queues the record unless it is a delayed update
        /// whose real-time item is known to the core server.
        /// </summary>
        private void ProcessRecord(int seccode, int dt, List<Tuple<byte, int>> values, Dictionary<BrValKind, int> bvkIndex, TbcTransKind transKind)
        {
            SetAutoValues(seccode, values, bvkIndex);
            if (IsRealTimeSeccode(seccode)) {
                int tseccode = GetDelaySeccode(seccode);
                if (tseccode != seccode) {
                    m_Provider.AddDelayRecord(tseccode.ToString(), new TBuf(tseccode, dt, transKind, values));
                }
            }
            if (IsDelaySeccode(seccode)) {
                int tseccode = GetRealTimeSeccode(seccode);
                var ii = m_Provider.CoreServer.GetItemInfo(tseccode.ToString(), "");
                if (ii != null) {   // skip delay updates if corresp realtime exist
                    return;
                }
            }
            m_Records.Add(new TBuf(seccode, dt, transKind, values));
        }

        /// <summary>
        /// The first two helpers ask the core server how an item is typed, while the two range
        /// checks only test the number: real-time codes lie from 70,200,000 to 70,299,999 and delay
        /// codes from 70,100,000 to 70,199,999.
        /// </summary>
        bool IsRealTimeSeccode(long seccode) { bool isD, isRt; m_Provider.CoreServer.GetItemIntlType(seccode.ToString(), out isD, out isRt); return isRt; }
        bool IsDelaySeccode(long seccode) { bool isD, isRt; m_Provider.CoreServer.GetItemIntlType(seccode.ToString(), out isD, out isRt); return isD; }
        bool IsRealTimeCodeCheck(long seccode) { return seccode >= 7*10000000+2*100000 && seccode < 7*10000000+3*100000; }
        bool IsDelayCodeCheck(long seccode) { return seccode >= 7 * 10000000 + 1 * 100000 && seccode < 7 * 10000000 + 2 * 100000; }

        /// <summary>
        /// Maps a real-time code to its delayed twin by dropping the check digit, moving the base
        /// down by 10,000 and appending a new check digit. For 70200005: 7020000 minus 10000 gives
        /// 7010000, whose check digit is 3, so the result is 70100003. Codes that fail either test
        /// are returned unchanged.
        /// </summary>
        int GetDelaySeccode(int seccode)
        {
            if (!IsRealTimeCodeCheck(seccode))
                return seccode;
            if (!IsRealTimeSeccode(seccode))
                return seccode;
            int nseccode = seccode / 10 - 10000;
            nseccode = nseccode * 10 + comp_sec_chkdigit(nseccode, false);
            return nseccode;
        }

        /// <summary>
        /// Inverse of GetDelaySeccode: a delay code's base is moved up by 10,000 and given a fresh
        /// check digit, so 70100003 maps back to 70200005.
        /// </summary>
        int GetRealTimeSeccode(int seccode)
        {
            if (!IsDelayCodeCheck(seccode))
                return seccode;
            if (!IsDelaySeccode(seccode))
                return seccode;
            int nseccode = seccode / 10 + 10000;
            nseccode = nseccode * 10 + comp_sec_chkdigit(nseccode, false);
            return nseccode;
        }

        /// <summary>
        /// Check digit over the seven lowest digits, taken from the right. Digits in odd positions
        /// are doubled and their digit sum added (7 gives 1 + 4 = 5), even positions are added as
        /// they are, and the result is the amount that brings the total to a multiple of ten. For
        /// 7010000 the sum is 2 + 5 = 7, giving 3. Codes outside 10,000 to 9,999,999 give 0, and
        /// is_branch turns the digit into 1 when it is 0 and into 0 otherwise.
        /// </summary>
        int comp_sec_chkdigit(long sec_code, bool is_branch = false) // >= 10,000 ~ <= 9,999,999
        {
            if (sec_code < 10000 || sec_code > 9999999)
                return 0;

            int mm = 0;
            for (int l = 1; l <= 7; ++l) {
                int mn = (int)(sec_code % 10); sec_code /= 10;
                mm += (l % 2 == 0) ? mn : mn / 5 + 2 * mn % 10;
            }

            mm = (10 - mm % 10) % 10;
            if (is_branch) {
                if (mm != 0) mm = 0;
                else mm = 1;
            }
            return mm;
        }

        /// <summary>
        /// A per-code setting from SetAutoValsCode takes precedence over the file-wide
        /// configuration.
        /// </summary>
        internal TBufAutoValsConfig GetAutoVals(int seccode)
        {
            TBufAutoValsConfig auto;
            if (m_AutoSecs.TryGetValue(seccode, out auto))
                return auto;
            return m_Auto;
        }
        /// <summary>
        /// Edits the record's value list in place before it is queued. High, low and open entries
        /// are appended only when they improve or fill the stored values. The midrate step runs
        /// last, so the high and low checks use the record's own trade price, not the replaced one.
        /// Appended entries are not added to bvkIndex.
        /// </summary>
        private void SetAutoValues(int seccode, List<Tuple<byte, int>> values, Dictionary<BrValKind, int> bvkIndex)
        {
            TBufAutoValsConfig auto = GetAutoVals(seccode);

            int tradePriceIdx;
            if (bvkIndex.TryGetValue(BrValKind.BasValOrdPrcec, out tradePriceIdx)) {
                int tradePrice = values[tradePriceIdx].Item2;
                if (auto.HiLo) {
                    double dbl = BrUtil.svtod(tradePrice);
                    object hi = GetValue(typeof(double), seccode, BrValKind.TrHighPrice);
                    object lo = GetValue(typeof(double), seccode, BrValKind.TrLowPrice);
                    if (!(hi is double) || (double)hi < dbl)
                        values.Add(new Tuple<byte, int>((byte)BrValKind.TrHighPrice, tradePrice));
                    if (!(lo is double) || (double)lo > dbl)
                        values.Add(new Tuple<byte, int>((byte)BrValKind.TrLowPrice, tradePrice));
                }
                if(auto.Open) {
                    double dbl = BrUtil.svtod(tradePrice);
                    object cur = GetValue(typeof(double), seccode, BrValKind.TrOpenPrice);
                    if (!(cur is double))
                        values.Add(new Tuple<byte, int>((byte)BrValKind.TrOpenPrice, tradePrice));
                }
            }

            // Quotes come from this record when present, otherwise from the data table; for
            // example bid 99.5 and ask 100.5 give a Mid price of 100.0. An existing trade price
            // entry is overwritten in place, or a new one is appended.
            if(auto.Midrate != MidrateKind.None) {
                double bidPrice = GetVal(BrValKind.BidHoga1Price, values, bvkIndex, seccode);
                double askPrice = GetVal(BrValKind.AskHoga1Price, values, bvkIndex, seccode);
                double midPrice = double.NaN;
                switch(auto.Midrate) {
                    case MidrateKind.Bid:
                        if (!double.IsNaN(bidPrice)) midPrice = bidPrice;
                        break;
                    case MidrateKind.Ask:
                        if (!double.IsNaN(askPrice)) midPrice = askPrice;
                        break;
                    case MidrateKind.Mid:
                        if (!double.IsNaN(bidPrice) && !double.IsNaN(askPrice))
                            midPrice = (bidPrice + askPrice) / 2;
                        break;
                }
                if(!double.IsNaN(midPrice)) {
                    Tuple<byte, int> val = new Tuple<byte, int>((byte)BrValKind.BasValOrdPrcec, BrUtil.dtosv(midPrice));
                    for(int v = 0; v < values.Count; v ++) { if (values[v].Item1 == (byte)BrValKind.BasValOrdPrcec) { values[v] = val; return; } }
                    values.Add(val);
                }
            }
        }

        /// <summary>
        /// Prefers the value carried in the current record, falls back to the stored table value,
        /// and returns NaN when neither holds a double.
        /// </summary>
        private double GetVal(BrValKind bvk, List<Tuple<byte, int>> values, Dictionary<BrValKind, int> bvkIndex, int seccode)
        {
            int idx;
            if (!bvkIndex.TryGetValue(bvk, out idx))
                idx = -1;
            if (idx != -1)
                return BrUtil.svtod(values[idx].Item2);
            object v = GetValue(typeof(double), seccode, bvk);
            if (v is double)
                return (double)v;
            return double.NaN;
        }

        /// <summary>
        /// Serialises the item and the trade details and queues them on the hub tables' trades
        /// channel.
        /// </summary>
        internal void AddTradeUpdate(CoreBaseTradeInfo ti)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms, System.Text.Encoding.UTF8);
            m_Trades.WriteItem(bw, ti.Item);
            m_Trades.WriteTradeInfo(bw, ti);
            m_HubTables.AddUpdate(ms.ToArray(), "trades");
            bw.Close();
        }

        /// <summary>
        /// Builds a trade from the table's current price, volume, bid and ask for a known item. It
        /// stops when the item is unknown or the price is missing or zero, and publishes only when
        /// AddTradeIfChanged returns a trade.
        /// </summary>
        private void AddTrade(TBuf tbuf)
        {
            int seccode = tbuf.SecCode;
            int dt = tbuf.UpdTime;
            var ii = m_Provider.GetItemInfo(string.Empty, seccode.ToString());
            if (ii == null)
                return;
            var dtm = (DateTime)ConvertToType(typeof(DateTime), dt);
            double price = 0;
            double volume = 0;
            double h = 0;
            double l = 0;
            int rt = 0;
            double bid = 0;
            double ask = 0;
            object price_ = GetValue(typeof(double), seccode, BrValKind.BasValOrdPrcec);
            if (price_ != null && !CoreResult.IsCoreError(price_))
                price = (double)price_;
            if (price == 0)
                return;
            price_ = GetValue(typeof(double), seccode, BrValKind.TrFilQty);
            if (price_ != null && !CoreResult.IsCoreError(price_))
                volume = (double)price_;
            price_ = GetValue(typeof(double), seccode, BrValKind.BidHoga1Price);
            if (price_ != null && !CoreResult.IsCoreError(price_))
                bid = (double)price_;
            price_ = GetValue(typeof(double), seccode, BrValKind.AskHoga1Price);
            if (price_ != null && !CoreResult.IsCoreError(price_))
                ask = (double)price_;
            var ti = m_Trades.AddTradeIfChanged(ii, new CoreBaseTradeInfo(null, 0, dtm, price, volume, bid, ask));
            if (ti == null)
                return;
            AddTradeUpdate(ti);
        }

        internal void SetAutoValsCode(int seccode, TBufAutoValsConfig auto)
        {
            m_AutoSecs[seccode] = auto;
        }

        /// <summary>
        /// Ignoring is permanent for this file object; nothing here removes a code from the set.
        /// </summary>
        internal void SetIgnoreSec(int seccode)
        {
            m_IgnoreSecs.Add(seccode);
        }

        /// <summary>
        /// Record form handed over by the TCP reader, carrying the same fields and value index that
        /// Read builds from a file slot.
        /// </summary>
        public class TBufRecord
        {
            public int Seccode;
            public int Time;
            public TbcTransKind TransKind;
            public List<Tuple<byte, int>> Values = new List<Tuple<byte, int>>();
            public Dictionary<BrValKind, int> BvkIndex = new Dictionary<BrValKind, int>();
        }
    }
}
