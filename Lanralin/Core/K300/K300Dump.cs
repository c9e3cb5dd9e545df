/*
 * Saves and loads one binary dump file of a fixed DumpType, holding either a symbol-to-SecRow
 * dictionary or a trades collection. Every saved file starts with a header whose first two bytes
 * are written as zero and overwritten with cFileDoneOK only after the body is complete. The marker
 * is followed by the type, sequence, save time, taseTime and update counter. Dictionary dumps go
 * to a .tmp file that then replaces the target. Trade dumps rewrite the header in place and append
 * trades newer than m_LastSavedSeq, which ResetSave and a stale load set back to -1. Loading
 * checks the provider, the marker and the type before building the result.
 */
using Lanralin.Core.Base;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Lanralin.Core.K300
{
    class K300Dump
    {
        /// <summary>
        /// Stored as an int in each header; LoadFromStream uses it both to reject a file of another
        /// type and to choose the object it builds.
        /// </summary>
        internal enum DumpType
        {
            DATA = 0,
            TRADES = 1,
            TRADES_OTC = 2,
            TRADES_NEW = 3,
            TRADES_OTC_NEW = 4,
        }

        string m_Filename;
        DumpType m_Type;
        ICoreServer m_CoreServer;
        K300Provider m_Provider;
        /// <summary>
        /// Sequence of the save in progress; each Save sets it before writing, and it goes into the
        /// header.
        /// </summary>
        int m_CurrSeq;
        /// <summary>
        /// Sequence of the last marked save; -1 means nothing saved yet, which makes the next
        /// trades save truncate the file and write all trades.
        /// </summary>
        int m_LastSavedSeq = -1;
        DateTime m_LastSave = DateTime.MinValue;
        /// <summary>
        /// Written at offset 0 only after the whole body is written; LoadFromStream rejects any
        /// file whose first two bytes differ.
        /// </summary>
        private const UInt16 cFileDoneOK = 0x71D0;
        internal K300Dump(string filename, DumpType type, ICoreServer server, K300Provider provider)
        {
            m_Filename = filename;
            m_Type = type;
            m_CoreServer = server;
            m_Provider = provider;
        }

        internal DateTime LastSave { get => m_LastSave; }

        internal void Save(int curr_seq, DateTime taseTime, int updCounter, ConcurrentDictionary<int, SecRow> dict)
        {
            Logger.WriteInfo("K300Dump: saving. Records: {0}, CurrSeq: {1} (vs {2}) TaseTime: {3} updCounter: {4}", dict.Keys.Count, curr_seq, m_CurrSeq, taseTime, updCounter);
            if (string.IsNullOrEmpty(m_Filename))
            {
                return;
            }
            Stream s = null;
            m_CurrSeq = curr_seq;
            try
            {
                // Writing to a .tmp file and then moving it over the target means a failure
                // mid-write leaves the previous complete dump in place.
                string tmp = m_Filename + ".tmp";
                s = File.Create(tmp);
                SaveToStream(s, taseTime, updCounter, dict);
                if (s != null)
                {
                    s.Flush();
                    s.Close();
                    s = null;
                }

                // File.Move throws if the target exists, hence the delete; between the delete and
                // the move there is briefly no target file.
                if (File.Exists(m_Filename))
                {
                    File.Delete(m_Filename);
                }
                File.Move(tmp, m_Filename);

            }
            catch (Exception ex)
            {
                Lanralin.AceLogger.WriteException(ex);
            }
            finally
            {
                // Only non-null when an exception came before the normal close above.
                if (s != null)
                {
                    s.Flush();
                    s.Close();
                }
            }
        }


        /// <summary>
        /// Makes the next trades Save recreate the file and pass -1, so all trades are written
        /// again.
        /// </summary>
        internal void ResetSave()
        {
            m_LastSavedSeq = -1;
        }

        internal void Save(int curr_seq, DateTime taseTime, int updCounter, K300TradesBase trades)
        {
            Logger.WriteInfo("K300Dump: saving TRADES. Records: {0}, CurrSeq: {1} (vs {2}) TaseTime: {3} UpdateCounter: {4}", trades.Count, curr_seq, m_CurrSeq, taseTime, updCounter);
            if (string.IsNullOrEmpty(m_Filename))
            {
                return;
            }
            Stream s = null;
            m_CurrSeq = curr_seq;
            try
            {
                // Trade dumps are written straight to the target file; a failure leaves it without
                // the valid marker. The trades after the last save are appended to the file, which
                // starts anew only when nothing was saved yet (or after ResetSave).
                s = File.Open(m_Filename, m_LastSavedSeq < 0 ? FileMode.Create : FileMode.OpenOrCreate);
                SaveToStream(s, m_LastSavedSeq, taseTime, updCounter, trades);
            }
            catch (Exception ex)
            {
                Lanralin.AceLogger.WriteException(ex);
            }
            finally
            {
                if (s != null)
                {
                    s.Flush();
                    s.Close();
                }
            }
        }

        /// <summary>
        /// The header is 30 bytes: marker (2), type (4), sequence (4), save time (8), taseTime (8)
        /// and update counter (4). A 4-byte record count and the symbol/row pairs follow, with the
        /// count taken from dict.Keys at this moment.
        /// </summary>
        internal void SaveToStream(Stream s, DateTime taseTime, int updCounter, ConcurrentDictionary<int, SecRow> dict)
        {
            m_LastSave = DateTime.Now;
            BinaryWriter w = new BinaryWriter(s, System.Text.Encoding.UTF8);

            w.Write((UInt16)0); // write invalid (0x71D0 later)
            w.Write((int)m_Type);
            w.Write(m_CurrSeq);
            w.Write(m_LastSave.ToBinary());
            w.Write(taseTime.ToBinary());
            w.Write(updCounter);
            w.Write(dict.Keys.Count);
            foreach (int symbol in dict.Keys)
            {
                w.Write(symbol);
                SecRow row = dict[symbol];
                row.Write(w);
            }
            // Overwrites the zero placeholder, so the file validates only once every row has been
            // written.
            w.Seek(0, SeekOrigin.Begin);
            w.Write(cFileDoneOK);
            w.Flush();
            m_LastSavedSeq = m_CurrSeq;
            Logger.WriteInfo("K300Dump: Saved OK. Records: {0}, CurrSeq: {1} UpdateCount: {2}", dict.Keys.Count, m_CurrSeq, updCounter);
        }
        /// <summary>
        /// Writes only the count and the symbol/row pairs, with no header or marker, which is the
        /// form LoadFromMemory reads. LoadFromMemory reads from the stream's current position, so
        /// the stream must be rewound before loading.
        /// </summary>
        public static void SaveToMemory(MemoryStream s, ConcurrentDictionary<int, SecRow> dict)
        {
            Stopwatch sw = Stopwatch.StartNew();
            BinaryWriter w = new BinaryWriter(s, System.Text.Encoding.UTF8);
            w.Write(dict.Keys.Count);
            foreach (int symbol in dict.Keys)
            {
                w.Write(symbol);
                SecRow row = dict[symbol];
                row.Write(w);
            }
            sw.Stop();
            Logger.WriteVerbose("K300.SaveToMemory() took {0}ms", sw.ElapsedMilliseconds);
        }

        /// <summary>
        /// A repeated symbol overwrites the earlier row, whereas LoadFromStream keeps the first.
        /// </summary>
        public static ConcurrentDictionary<int, SecRow> LoadFromMemory(MemoryStream s)
        {
            ConcurrentDictionary<int, SecRow> dict = new ConcurrentDictionary<int, SecRow>();
            BinaryReader r = new BinaryReader(s, System.Text.Encoding.UTF8);
            int count = r.ReadInt32();
            for (int p = 0; p < count; p++)
            {
                int symbol = r.ReadInt32();
                SecRow row = new SecRow();
                row.Read(r);
                dict[symbol] = row;
            }
            return dict;
        }



        internal void SaveToStream(Stream s, int last_seqnum, DateTime taseTime, int updCounter, K300TradesBase trades)
        {
            // The header is rewritten at the start of the existing file, then the writer jumps to
            // the end so new trades follow earlier ones; on a fresh file the end is right after
            // the 30-byte header.
            s.Seek(0, SeekOrigin.Begin);
            m_LastSave = DateTime.Now;
            BinaryWriter w = new BinaryWriter(s, System.Text.Encoding.UTF8);

            w.Write((UInt16)0); // write invalid (0x71D0 later)
            w.Write((int)m_Type);
            w.Write(m_CurrSeq);
            w.Write(m_LastSave.ToBinary());
            w.Write(taseTime.ToBinary());
            w.Write(updCounter);
            w.Seek(0, SeekOrigin.End);
            int last_written = 0;
            trades.Write(w, last_seqnum, out last_written); // last_written returned from func will be highest seqnum written
            // A highest written sequence above the one being saved is accepted only when both
            // m_CurrSeq and last_seqnum are -1. E.g. m_CurrSeq 500, last_seqnum 480 and
            // last_written 520 return early, keeping m_LastSavedSeq at its old value.
            if (last_written > m_CurrSeq)
            {
                if (m_CurrSeq != -1 || last_seqnum != -1)
                {
                    Logger.WriteWarning("K300Dump: error saving deals (reset?) ... {0},{1},{2}", last_seqnum, last_written, m_CurrSeq);
                    return; // not expected except after a reset; the file is left unmarked
                }
            }
            w.Seek(0, SeekOrigin.Begin);
            w.Write(cFileDoneOK);
            w.Flush();
            // The next trades save appends only trades after this sequence.
            m_LastSavedSeq = m_CurrSeq;
            Logger.WriteInfo("K300Dump: Trades were saved upto Seq: {0}", m_CurrSeq);
        }

        internal bool IsValidForLoad(out string info)
        {
            return m_Provider.IsValidForLoad(m_Filename, out info);
        }

        /// <summary>
        /// Returns null when the provider rejects the file, on a read error, or when LoadFromStream
        /// rejects the contents. Otherwise it returns a dictionary or trades object that the caller
        /// casts according to this dump's type.
        /// </summary>
        internal object LoadFromFile(out int last_seq, out DateTime taseTime, out int updCounter)
        {
            // LastSave becomes now even if nothing loads; a successful header read replaces it
            // with the file's save time.
            m_LastSave = DateTime.Now;
            Stream s = null;
            last_seq = -1;
            taseTime = DateTime.MinValue;
            updCounter = -1;
            object ret = null;
            string info = "";
            if (!IsValidForLoad(out info))
            {
                Logger.WriteInfo("ignore k300 dump file: {0}", info);
                return ret;
            }
            try
            {
                s = File.OpenRead(m_Filename);
                ret = LoadFromStream(s, out last_seq, out taseTime, out updCounter);
            }
            catch (Exception ex)
            {
                last_seq = -1;
                taseTime = DateTime.MinValue;
                Lanralin.AceLogger.WriteException(ex);
            }
            finally
            {
                if (s != null)
                {
                    s.Close();
                }
            }
            return ret;
        }

        internal object LoadFromStream(Stream s, out int last_seq, out DateTime taseTime, out int updCounter)
        {
            last_seq = -1;
            taseTime = DateTime.MinValue;
            updCounter = -1;

            BinaryReader r = new BinaryReader(s, System.Text.Encoding.UTF8);
            // The marker is checked first, so a file whose save did not finish is refused before
            // anything else is read.
            UInt16 doneOK = r.ReadUInt16();
            if (doneOK != cFileDoneOK)
            {
                Lanralin.AceLogger.WriteError("K300Dump: LoadFromStream() file {0} was not properly saved", m_Filename);
                return null;
            }
            DumpType type = (DumpType)r.ReadInt32();
            if (type != m_Type)
            {
                Lanralin.AceLogger.WriteError("K300Dump: LoadFromStream() file {0} is not of expected type {1},{2}", m_Filename, type, m_Type);
                return null;
            }
            last_seq = r.ReadInt32();
            m_LastSave = DateTime.FromBinary(r.ReadInt64());
            // A dump saved more than 12 hours ago still loads, but last_seq and m_LastSavedSeq
            // become -1. E.g. a file saved 13 hours ago returns last_seq -1, and the next trades
            // save truncates the file.
            if (m_LastSave.AddHours(12) < DateTime.Now)
            {
                Logger.WriteWarning("K300Dump: LoadFromStream() file {0} is old {1} - but we will load from it anyway", m_Filename, m_LastSave);
                last_seq = -1;
                m_LastSavedSeq = -1; // so we will just save new data
            }
            taseTime = DateTime.FromBinary(r.ReadInt64());
            updCounter = r.ReadInt32();
            if (type == DumpType.DATA)
            {
                ConcurrentDictionary<int, SecRow> newDict = new ConcurrentDictionary<int, SecRow>();
                int count = r.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    int sym = r.ReadInt32();
                    SecRow row = new SecRow();
                    row.Read(r);
                    // On a duplicate symbol the first row is kept and the clash logged; the log
                    // line still reports the header count.
                    if (!newDict.TryAdd(sym, row))
                    {
                        Lanralin.AceLogger.WriteError("K300 ReadFromStream ({0}) mult item {1}", type, sym);
                    }
                }
                Logger.WriteInfo("K300Dump: file {0} loaded OK. Contains {1} records. SeqNum: {2}", m_Filename, count, last_seq);
                return newDict;
            }
            else if (type == DumpType.TRADES || type == DumpType.TRADES_NEW)
            {
                // The _NEW variants load through the same classes, with a flag passed to Load.
                K300Trades t = new K300Trades(m_CoreServer, m_Provider);
                t.Load(r, type == DumpType.TRADES_NEW);
                return t;
            }
            else if (type == DumpType.TRADES_OTC || type == DumpType.TRADES_OTC_NEW)
            {
                K300OTCTrades t = new K300OTCTrades(m_CoreServer, m_Provider);
                t.Load(r, type == DumpType.TRADES_OTC_NEW);
                return t;
            }
            // Reached only for a type value outside the five listed that still equals m_Type.
            return null;
        }
    }
}
