using System;
using System.Collections.Generic;
using System.IO;

namespace Lanralin.Core
{
    /// <summary>
    /// A provider's trades lists by item symbol, with the binary form that goes to the trades file
    /// and to the hub "trades" table: a list is the item, the record count and the records; an
    /// update is one item and one record.
    /// </summary>
    public class ProviderTrades
    {
        private const byte BaseRecord = 0;
        private const byte TradeRecord = 1;

        private readonly ExternalProvider m_Provider;
        private readonly Dictionary<string, Trades> m_Trades = new Dictionary<string, Trades>();

        public ProviderTrades(ExternalProvider provider)
        {
            m_Provider = provider;
        }

        /// <summary>
        /// The item's Trades, or NotAvailable when no trade of it has come.
        /// </summary>
        public object GetTrades(string item)
        {
            lock (m_Trades)
            {
                Trades t;
                if (item != null && m_Trades.TryGetValue(item, out t))
                    return t;
            }
            return CoreResult.NotAvailable;
        }

        /// <summary>
        /// Number of items with a trades list.
        /// </summary>
        public int Count
        {
            get
            {
                lock (m_Trades)
                {
                    return m_Trades.Count;
                }
            }
        }

        /// <summary>
        /// Number of records in all the lists.
        /// </summary>
        public int TotalCount
        {
            get
            {
                int n = 0;
                lock (m_Trades)
                {
                    foreach (Trades t in m_Trades.Values)
                        n += t.Count;
                }
                return n;
            }
        }

        public void SetTrades(string item, Trades trades)
        {
            lock (m_Trades)
            {
                m_Trades[item] = trades;
            }
        }

        /// <summary>
        /// A new trading day: every list is emptied and kept.
        /// </summary>
        public void ResetAllTrades()
        {
            lock (m_Trades)
            {
                foreach (Trades t in m_Trades.Values)
                    t.Clear();
            }
        }

        public void ClearAllTrades()
        {
            lock (m_Trades)
            {
                m_Trades.Clear();
            }
        }

        private Trades GetOrCreate(Item item)
        {
            lock (m_Trades)
            {
                Trades t;
                if (!m_Trades.TryGetValue(item.Symbol, out t))
                {
                    t = new Trades(item);
                    m_Trades.Add(item.Symbol, t);
                }
                return t;
            }
        }

        public void AddTradeInfo(Item item, CoreBaseTradeInfo ti)
        {
            if (item == null || ti == null)
                return;
            GetOrCreate(item).Add(ti);
        }

        /// <summary>
        /// Adds the record unless it repeats the item's last one (same rate, volume, bid and ask);
        /// returns the added record, or null when nothing was added.
        /// </summary>
        public CoreBaseTradeInfo AddTradeIfChanged(ItemInfo item, CoreBaseTradeInfo ti)
        {
            if (item == null || ti == null)
                return null;
            Trades t = GetOrCreate(item);
            lock (t)
            {
                CoreBaseTradeInfo last = t.GetLastTrade();
                if (last != null && last.Rate == ti.Rate && last.AvgVolume == ti.AvgVolume && last.Bid == ti.Bid && last.Ask == ti.Ask)
                    return null;
                t.Add(ti);
            }
            return ti;
        }

        #region binary form
        public void WriteItem(BinaryWriter bw, Item item)
        {
            bw.Write(item == null ? string.Empty : item.Symbol);
        }

        /// <summary>
        /// Null for an empty symbol.
        /// </summary>
        public Item ReadItem(BinaryReader br)
        {
            string symbol = br.ReadString();
            return string.IsNullOrEmpty(symbol) ? null : new Item(symbol);
        }

        public void WriteTradeInfo(BinaryWriter bw, CoreBaseTradeInfo ti)
        {
            CoreTradeInfo cti = ti as CoreTradeInfo;
            bw.Write(cti == null ? BaseRecord : TradeRecord);
            bw.Write(ti.Time.ToBinary());
            bw.Write(ti.Rate);
            bw.Write(ti.AvgVolume);
            bw.Write(ti.Bid);
            bw.Write(ti.Ask);
            if (cti != null)
            {
                bw.Write(cti.AvgExVolume);
                bw.Write(cti.Trades);
                bw.Write(cti.Jumbo);
                bw.Write(cti.Block);
                bw.Write((byte)cti.TradeStage);
            }
        }

        /// <summary>
        /// Reads a record written by WriteTradeInfo; it has no owner until a list adds it. An
        /// unknown record kind is logged and gives null.
        /// </summary>
        public CoreBaseTradeInfo ReadTradeInfo(ExternalProvider provider, BinaryReader br)
        {
            byte kind = br.ReadByte();
            if (kind != BaseRecord && kind != TradeRecord)
            {
                AceLogger.WriteError("{0} ProviderTrades.ReadTradeInfo - unknown record kind {1}", provider == null ? "" : provider.GetName(), kind);
                return null;
            }
            DateTime time = DateTime.FromBinary(br.ReadInt64());
            double rate = br.ReadDouble();
            double volume = br.ReadDouble();
            double bid = br.ReadDouble();
            double ask = br.ReadDouble();
            if (kind == BaseRecord)
                return new CoreBaseTradeInfo(null, -1, time, rate, volume, bid, ask);
            double exVolume = br.ReadDouble();
            int count = br.ReadInt32();
            bool jumbo = br.ReadBoolean();
            bool block = br.ReadBoolean();
            TradeStage stage = (TradeStage)br.ReadByte();
            return new CoreTradeInfo(null, -1, time, rate, volume, exVolume, count, jumbo, block, stage, bid, ask);
        }

        /// <summary>
        /// All the lists: their count, then each item with its record count and records.
        /// </summary>
        public void Write(BinaryWriter bw)
        {
            List<Trades> all;
            lock (m_Trades)
            {
                all = new List<Trades>(m_Trades.Values);
            }
            bw.Write(all.Count);
            foreach (Trades t in all)
            {
                CoreTradeInfoList list = t.GetTradesList();
                WriteItem(bw, t.CoreItem);
                bw.Write(list.Count);
                foreach (CoreBaseTradeInfo ti in list)
                    WriteTradeInfo(bw, ti);
            }
            bw.Flush();
        }

        /// <summary>
        /// Replaces all the lists with those read.
        /// </summary>
        public void Load(BinaryReader br)
        {
            var loaded = new Dictionary<string, Trades>();
            int items = br.ReadInt32();
            for (int i = 0; i < items; i++)
            {
                Item item = ReadItem(br);
                int count = br.ReadInt32();
                Trades t = item == null ? null : new Trades(item);
                for (int j = 0; j < count; j++)
                {
                    CoreBaseTradeInfo ti = ReadTradeInfo(m_Provider, br);
                    if (ti == null)
                        throw new AceException("ProviderTrades.Load - bad trade record");
                    if (t != null)
                        t.Add(ti);
                }
                if (t != null)
                    loaded[item.Symbol] = t;
            }
            lock (m_Trades)
            {
                m_Trades.Clear();
                foreach (var kv in loaded)
                    m_Trades.Add(kv.Key, kv.Value);
            }
        }

        public void SaveToMemory(MemoryStream ms)
        {
            Write(new BinaryWriter(ms, System.Text.Encoding.UTF8));
        }

        public void LoadFromMemory(MemoryStream ms)
        {
            Load(new BinaryReader(ms, System.Text.Encoding.UTF8));
        }
        #endregion
    }
}
