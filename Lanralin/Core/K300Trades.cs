using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lanralin.Core.K300;

namespace Lanralin.Core
{
    /// <summary>
    /// A K300 trade record: a trade of the day with the feed's sequence number of the message that
    /// made it (-1 for the record that only tells that an item's trades were cleared).
    /// </summary>
    public class K300TradeInfo : CoreTradeInfo
    {
        public K300TradeInfo(ITrades trades, int messageNum, int index, DateTime time, double rate, double volume, double value,
            int tradesCount, bool jumbo, bool block, TradeStage stage, double bid, double ask)
            : base(trades, index, time, rate, volume, value, tradesCount, jumbo, block, stage, bid, ask)
        {
            MessageNum = messageNum;
        }

        public int MessageNum { get; private set; }
    }

    /// <summary>
    /// A trade off the exchange's book (VT). Maxed tells that the reported volume is capped, which the
    /// feed marks with a special code; the record keeps it as its jumbo flag.
    /// </summary>
    public class K300OTCTradeInfo : K300TradeInfo
    {
        public K300OTCTradeInfo(ITrades trades, int messageNum, int index, DateTime time, double rate, double volume, double value,
            int tradesCount, bool maxed, TradeStage stage, double bid, double ask)
            : base(trades, messageNum, index, time, rate, volume, value, tradesCount, maxed, false, stage, bid, ask)
        {
        }

        public bool Maxed
        {
            get { return Jumbo; }
        }
    }

    /// <summary>
    /// The day's trades of the K300 items by symbol. A trade is made from the item's row right after
    /// the feed message updated it, published to the hub's trades table and kept in the dump file.
    /// The binary form of a record (file, hub table and update alike): the item, the message number,
    /// time, rate, volume, value, trades count, jumbo, block, stage, and in the new form bid and ask.
    /// </summary>
    internal abstract class K300TradesBase
    {
        protected ICoreServer m_CoreServer;
        protected K300Provider m_Provider;
        ConcurrentDictionary<string, Trades> m_Trades = new ConcurrentDictionary<string, Trades>();

        protected K300TradesBase(ICoreServer server, K300Provider provider)
        {
            m_CoreServer = server;
            m_Provider = provider;
        }

        /// <summary>
        /// Number of items with trades.
        /// </summary>
        public int Count
        {
            get { return m_Trades.Count; }
        }

        /// <summary>
        /// Number of trades of all the items.
        /// </summary>
        public int TotalCount
        {
            get { return m_Trades.Values.Sum(t => t.Count); }
        }

        public object GetTrades(string itemid)
        {
            Trades t;
            if (itemid != null && m_Trades.TryGetValue(itemid, out t))
            {
                return t;
            }
            return CoreResult.NotAvailable;
        }

        public List<string> GetAllItems()
        {
            return m_Trades.Keys.ToList();
        }

        public void SetTrades(Item item, Trades trades)
        {
            m_Trades[item.Symbol] = trades;
        }

        /// <summary>
        /// A new trading day: every item's list is emptied.
        /// </summary>
        public void ResetAllTrades()
        {
            foreach (var t in m_Trades.Values)
            {
                t.Clear();
            }
        }

        public void ClearAllTrades()
        {
            m_Trades.Clear();
        }

        public void ClearTrades(string itemid)
        {
            Trades t;
            if (m_Trades.TryGetValue(itemid, out t))
            {
                t.Clear();
            }
        }

        /// <summary>
        /// Makes the trade of a feed message from the row it updated and adds it (after the
        /// provider's delay, when it has one).
        /// </summary>
        internal void AddTrade(uint seccode, SecRow row, string type, int seqNum, object extra = null)
        {
            K300TradeInfo ti = MakeTrade(row, type, seqNum, false, null);
            if (ti != null)
            {
                AddOrDelay(seccode.ToString(), ti);
            }
        }

        /// <summary>
        /// A coordinated block trade at the given price; the row's last price stays the last
        /// ordinary trade's.
        /// </summary>
        internal void AddBlockTrade(uint seccode, SecRow row, string type, int seqNum, object price)
        {
            K300TradeInfo ti = MakeTrade(row, type, seqNum, true, price);
            if (ti != null)
            {
                AddOrDelay(seccode.ToString(), ti);
            }
        }

        protected abstract K300TradeInfo MakeTrade(SecRow row, string type, int seqNum, bool block, object price);

        void AddOrDelay(string itemid, K300TradeInfo ti)
        {
            if (m_Provider.Delay > 0)
            {
                m_Provider.AddDelayRecord(itemid, ti);
                return;
            }
            Add(itemid, ti, true);
        }

        /// <summary>
        /// Adds the trade to the item's list; with publish, it also goes to the hub's trades table.
        /// The record of a cleared item (message number -1) clears the list instead.
        /// </summary>
        internal void Add(string itemid, K300TradeInfo ti, bool publish)
        {
            if (ti.MessageNum == -1)
            {
                ClearTrades(itemid);
            }
            else
            {
                m_Trades.GetOrAdd(itemid, s => new Trades(new Item(s))).Add(ti);
            }
            if (publish)
            {
                m_Provider.AddUpdate(itemid, ti);
            }
        }

        protected static double ToDouble(object o)
        {
            try
            {
                return K300Provider.GetDoubleOr0(o);
            }
            catch
            {
                return 0;
            }
        }

        protected static DateTime ToTime(object o, SecRow row)
        {
            if (o is DateTime && (DateTime)o != DateTime.MinValue && (DateTime)o != DateTime.MaxValue)
            {
                return (DateTime)o;
            }
            object u = row.GetValue(TAFeedField.UpdateTime);
            return u is DateTime ? (DateTime)u : DateTime.Now;
        }

        #region binary form
        protected abstract K300TradeInfo NewTrade(int messageNum, DateTime time, double rate, double volume, double value,
            int trades, bool jumbo, bool block, TradeStage stage, double bid, double ask);

        internal static void WriteTrade(BinaryWriter w, string itemid, K300TradeInfo ti)
        {
            w.Write(itemid);
            w.Write(ti.MessageNum);
            w.Write(ti.Time.ToBinary());
            w.Write(ti.Rate);
            w.Write(ti.AvgVolume);
            w.Write(ti.AvgExVolume);
            w.Write(ti.Trades);
            w.Write(ti.Jumbo);
            w.Write(ti.Block);
            w.Write((byte)ti.TradeStage);
            w.Write(ti.Bid);
            w.Write(ti.Ask);
        }

        internal K300TradeInfo ReadTrade(BinaryReader r, bool isNew, out string itemid)
        {
            itemid = r.ReadString();
            int num = r.ReadInt32();
            DateTime time = DateTime.FromBinary(r.ReadInt64());
            double rate = r.ReadDouble();
            double volume = r.ReadDouble();
            double value = r.ReadDouble();
            int trades = r.ReadInt32();
            bool jumbo = r.ReadBoolean();
            bool block = r.ReadBoolean();
            TradeStage stage = (TradeStage)r.ReadByte();
            double bid = isNew ? r.ReadDouble() : 0;
            double ask = isNew ? r.ReadDouble() : 0;
            return NewTrade(num, time, rate, volume, value, trades, jumbo, block, stage, bid, ask);
        }

        /// <summary>
        /// Writes the trades of messages after last_seqnum; last_written is the highest message
        /// number written (-1 when none).
        /// </summary>
        internal void Write(BinaryWriter w, int last_seqnum, out int last_written)
        {
            last_written = -1;
            foreach (var kv in m_Trades.ToArray())
            {
                foreach (var ti in kv.Value.GetTradesList().OfType<K300TradeInfo>())
                {
                    if (ti.MessageNum <= last_seqnum)
                    {
                        continue;
                    }
                    WriteTrade(w, kv.Key, ti);
                    last_written = Math.Max(last_written, ti.MessageNum);
                }
            }
            w.Flush();
        }

        /// <summary>
        /// Adds the records read up to the stream's end.
        /// </summary>
        internal void Load(BinaryReader r, bool isNew)
        {
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string itemid;
                K300TradeInfo ti = ReadTrade(r, isNew, out itemid);
                Add(itemid, ti, false);
            }
        }

        internal void SaveToMemory(MemoryStream ms)
        {
            int last;
            Write(new BinaryWriter(ms), -1, out last);
        }

        internal void LoadFromMemory(MemoryStream ms)
        {
            ClearAllTrades();
            Load(new BinaryReader(ms), true);
        }
        #endregion
    }

    /// <summary>
    /// The exchange's trades: last trades (VH, FH), coordinated block trades, base prices (VB, FB),
    /// continuous-trading prices (VG) and index values (VK, by index type).
    /// </summary>
    internal class K300Trades : K300TradesBase
    {
        public K300Trades(ICoreServer server, K300Provider provider) : base(server, provider)
        {
        }

        protected override K300TradeInfo MakeTrade(SecRow row, string type, int seqNum, bool block, object price)
        {
            TradeStage stage = TradeStage.TRADE;
            object rate = row.GetValue(TAFeedField.LastTradeRate);
            if (type == "VB" || type == "FB" || type == "VKB")
            {
                stage = TradeStage.BASE;
                rate = row.GetValue(TAFeedField.Base);
            }
            else if (type == "VKO")
            {
                stage = TradeStage.OPEN;
                rate = row.GetValue(TAFeedField.Open);
            }
            else if (type == "VG" || type.StartsWith("VK"))
            {
                rate = row.GetValue(TAFeedField.Last);
            }
            if (block)
            {
                rate = price;
            }
            bool index = type.StartsWith("VK");
            double r = ToDouble(rate);
            double volume = (stage != TradeStage.TRADE || index) ? 0 : ToDouble(row.GetValue(TAFeedField.LastVolume));
            object count = row.GetValue(TAFeedField.TradesNumber);
            bool jumbo = !block && (row.GetValue(TAFeedField.JumboCode) as string) == "J";
            return new K300TradeInfo(null, seqNum, -1, ToTime(row.GetValue(TAFeedField.UpdateTime), row), r, volume, volume * r / 100,
                count is int ? (int)count : 0, jumbo, block, stage,
                ToDouble(row.GetValue(TAFeedField.Bid1)), ToDouble(row.GetValue(TAFeedField.Ask1)));
        }

        protected override K300TradeInfo NewTrade(int messageNum, DateTime time, double rate, double volume, double value,
            int trades, bool jumbo, bool block, TradeStage stage, double bid, double ask)
        {
            return new K300TradeInfo(null, messageNum, -1, time, rate, volume, value, trades, jumbo, block, stage, bid, ask);
        }
    }

    /// <summary>
    /// The trades off the exchange's book (VT); a cancelled one is kept with rate and volume 0.
    /// </summary>
    internal class K300OTCTrades : K300TradesBase
    {
        public K300OTCTrades(ICoreServer server, K300Provider provider) : base(server, provider)
        {
        }

        protected override K300TradeInfo MakeTrade(SecRow row, string type, int seqNum, bool block, object price)
        {
            double rate = ToDouble(row.GetValue(TAFeedField.LastOTCRate));
            double volume = ToDouble(row.GetValue(TAFeedField.LastOTCVolume));
            object count = row.GetValue(TAFeedField.OTCTradesNumber);
            string special = row.GetValue(TAFeedField.OTCSpecialCode) as string;
            return new K300OTCTradeInfo(null, seqNum, -1, ToTime(row.GetValue(TAFeedField.LastOTCTime), row), rate, volume, volume * rate / 100,
                count is int ? (int)count : 0, !String.IsNullOrWhiteSpace(special), TradeStage.TRADE, 0, 0);
        }

        protected override K300TradeInfo NewTrade(int messageNum, DateTime time, double rate, double volume, double value,
            int trades, bool jumbo, bool block, TradeStage stage, double bid, double ask)
        {
            return new K300OTCTradeInfo(null, messageNum, -1, time, rate, volume, value, trades, jumbo, stage, bid, ask);
        }
    }
}
