using System;

namespace Lanralin.Core
{
    /// <summary>
    /// One trade record of an item's trades list. The owner list gives the item and the base rate;
    /// a record made with no owner gets one when a Trades list adds it.
    /// </summary>
    public class CoreBaseTradeInfo
    {
        private ITrades m_Owner;

        public CoreBaseTradeInfo(ITrades trades, int index, DateTime time, double rate, double volume, double bid, double ask)
        {
            m_Owner = trades;
            Index = index;
            Time = time;
            Rate = rate;
            AvgVolume = volume;
            Bid = bid;
            Ask = ask;
        }

        /// <summary>
        /// Position of the record in its owner's list.
        /// </summary>
        public int Index { get; internal set; }
        public DateTime Time { get; private set; }
        public double Rate { get; private set; }
        public double AvgVolume { get; private set; }
        public double Bid { get; private set; }
        public double Ask { get; private set; }

        /// <summary>
        /// A record holds one deal, so its volume is the volume it was made with.
        /// </summary>
        public double Volume
        {
            get { return AvgVolume; }
        }

        public ITrades Owner
        {
            get { return m_Owner; }
        }

        public Item Item
        {
            get { return m_Owner == null ? null : m_Owner.CoreItem; }
        }

        public void SetOwner(ITrades trades)
        {
            m_Owner = trades;
        }

        /// <summary>
        /// Change from the owner's base rate as a fraction, e.g. 101 over a base of 100 gives 0.01;
        /// NaN without an owner or a base rate.
        /// </summary>
        public double RateChange
        {
            get
            {
                if (m_Owner == null)
                    return double.NaN;
                return Change(Rate, m_Owner.BaseRate);
            }
        }

        /// <summary>
        /// Change from the record before this one in the owner's list, as a fraction; NaN for the
        /// first record.
        /// </summary>
        public double PrevRateChange
        {
            get
            {
                if (m_Owner == null || Index <= 0)
                    return double.NaN;
                CoreBaseTradeInfo prev = m_Owner[Index - 1];
                return prev == null ? double.NaN : Change(Rate, prev.Rate);
            }
        }

        private static double Change(double rate, double baseRate)
        {
            if (double.IsNaN(baseRate) || baseRate == 0)
                return double.NaN;
            return rate / baseRate - 1;
        }

        /// <summary>
        /// A plain record carries no trade stage, so it is always a real trade.
        /// </summary>
        public virtual bool IsRealTrade()
        {
            return true;
        }
    }

    /// <summary>
    /// A trade record with its value, the day's running count of trades, the jumbo and block flags
    /// and the trade stage.
    /// </summary>
    public class CoreTradeInfo : CoreBaseTradeInfo
    {
        public CoreTradeInfo(ITrades trades, int index, DateTime time, double rate, double volume, double exVolume, int tradesCount,
            bool jumbo, bool block, TradeStage stage, double bid, double ask)
            : base(trades, index, time, rate, volume, bid, ask)
        {
            AvgExVolume = exVolume;
            Trades = tradesCount;
            Jumbo = jumbo;
            Block = block;
            TradeStage = stage;
        }

        public double AvgExVolume { get; private set; }
        public int Trades { get; private set; }
        public bool Jumbo { get; private set; }
        public bool Block { get; private set; }
        public TradeStage TradeStage { get; private set; }

        public double ExVolume
        {
            get { return AvgExVolume; }
        }

        /// <summary>
        /// Base, theoretic and volume-close stages are not real trades, the same rule as
        /// TradeInfoEx.
        /// </summary>
        public override bool IsRealTrade()
        {
            return TradeStage != TradeStage.BASE && TradeStage != TradeStage.THEORETIC && TradeStage != TradeStage.VOLCLOSE;
        }
    }
}
