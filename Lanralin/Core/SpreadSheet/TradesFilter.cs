using System;
using System.Collections;
using System.Collections.Generic;

namespace Lanralin.Core.SpreadSheet
{
    /// <summary>
    /// A trade record together with its position in the item's full trades list.
    /// </summary>
    public class FilterTradeInfo
    {
        public FilterTradeInfo(CoreBaseTradeInfo tradeInfo, int index)
        {
            TradeInfo = tradeInfo;
            Index = index;
        }

        public CoreBaseTradeInfo TradeInfo { get; private set; }
        public int Index { get; private set; }
    }

    public class FilterTradeInfoList : List<FilterTradeInfo>
    {
        public FilterTradeInfoList()
        { }

        /// <summary>
        /// Every record of the list, each with its position in it.
        /// </summary>
        public FilterTradeInfoList(CoreTradeInfoList trades)
        {
            for (int i = 0; i < trades.Count; i++)
                Add(new FilterTradeInfo(trades[i], i));
        }
    }

    /// <summary>
    /// Reads the trade columns (TradeField names, any case) of one trade for the trades formulas
    /// and for filter expressions. Changes are taken against a base trade.
    /// </summary>
    public class ExpNodeTradesDataField : IExpNodeDataField
    {
        private FilterTradeInfo m_Trade;
        private CoreBaseTradeInfo m_BaseTrade;

        public ExpNodeTradesDataField(FilterTradeInfo trade, CoreBaseTradeInfo baseTrade)
        {
            m_Trade = trade;
            m_BaseTrade = baseTrade;
        }

        public object GetData(Field field)
        {
            return GetTradeField(m_Trade, StringToField(field.Symbol), m_BaseTrade);
        }

        public IComparer GetComparer(string field)
        {
            return null;
        }

        /// <summary>
        /// An unknown name gives TradeField.NONE.
        /// </summary>
        public static TradeField StringToField(string field)
        {
            TradeField tf;
            if (string.IsNullOrEmpty(field) || !Enum.TryParse(field.Trim(), true, out tf))
                return TradeField.NONE;
            return tf;
        }

        public static object GetTradeField(CoreBaseTradeInfo baseTrade, FilterTradeInfo trade, string field)
        {
            return GetTradeField(trade, StringToField(field), baseTrade);
        }

        /// <summary>
        /// The column's value, or null when the trade has no such data. Change is the fraction over
        /// the base trade's rate (0.01 for 101 over 100), ChangePoints the difference; PrevChange and
        /// PrevChangePoints compare with the trade before it.
        /// </summary>
        public static object GetTradeField(FilterTradeInfo trade, TradeField field, CoreBaseTradeInfo baseTrade)
        {
            if (trade == null || trade.TradeInfo == null)
                return null;
            CoreBaseTradeInfo ti = trade.TradeInfo;
            CoreTradeInfo cti = ti as CoreTradeInfo;
            CoreBaseTradeInfo prev = ti.Owner == null || ti.Index <= 0 ? null : ti.Owner[ti.Index - 1];
            switch (field)
            {
                case TradeField.RowIndex:
                    return trade.Index;
                case TradeField.Time:
                    return ti.Time;
                case TradeField.Rate:
                    return ti.Rate;
                case TradeField.Volume:
                    return ti.Volume;
                case TradeField.AvgVolume:
                    return ti.AvgVolume;
                case TradeField.ExVolume:
                    return cti == null ? null : cti.ExVolume;
                case TradeField.AvgExVolume:
                    return cti == null ? null : cti.AvgExVolume;
                case TradeField.Change:
                    return baseTrade == null || baseTrade.Rate == 0 ? null : ti.Rate / baseTrade.Rate - 1;
                case TradeField.ChangePoints:
                    return baseTrade == null ? null : ti.Rate - baseTrade.Rate;
                case TradeField.PrevChange:
                    return prev == null || prev.Rate == 0 ? null : ti.Rate / prev.Rate - 1;
                case TradeField.PrevChangePoints:
                    return prev == null ? null : ti.Rate - prev.Rate;
                case TradeField.TotalTrades:
                    return cti == null ? null : cti.Trades;
                case TradeField.TradeStage:
                    return cti == null ? (object)null : cti.TradeStage.ToString();
                case TradeField.Jumbo:
                    return cti == null ? null : cti.Jumbo;
                case TradeField.Block:
                    return cti == null ? null : cti.Block;
                case TradeField.TotalVolume:
                case TradeField.TotalExVolume:
                    return Total(ti, field == TradeField.TotalExVolume);
                default:
                    return null;
            }
        }

        /// <summary>
        /// The volume of the owner's trades up to and including this one.
        /// </summary>
        private static object Total(CoreBaseTradeInfo ti, bool exVolume)
        {
            if (ti.Owner == null)
                return null;
            double sum = 0;
            for (int i = 0; i <= ti.Index; i++)
            {
                CoreBaseTradeInfo t = ti.Owner[i];
                if (t == null)
                    continue;
                if (!exVolume)
                    sum += t.Volume;
                else if (t is CoreTradeInfo)
                    sum += ((CoreTradeInfo)t).ExVolume;
            }
            return sum;
        }
    }

    /// <summary>
    /// The expressions a trades filter applies, in the cluster filter language over trade columns
    /// (e.g. "volume > 100 and rate >= 50"): the pre-expression picks the trades that count (the
    /// first of them is the base of the changes), the expression picks among those. An empty
    /// expression takes every trade.
    /// </summary>
    public class TradeExp
    {
        public TradeExp(string exp)
        {
            Exp = Parse(exp);
        }

        public ExpNode Exp { get; private set; }
        public ExpNode PreExp { get; private set; }

        public void ParsePreExp(string preExp)
        {
            PreExp = Parse(preExp);
        }

        /// <summary>
        /// Throws on a badly formed expression.
        /// </summary>
        private static ExpNode Parse(string exp)
        {
            if (string.IsNullOrWhiteSpace(exp))
                return null;
            return Cluster.ParseWhere(new FCLexer(exp));
        }

        internal static bool Matches(ExpNode exp, FilterTradeInfo trade, CoreBaseTradeInfo baseTrade)
        {
            if (exp == null)
                return true;
            object r = exp.Eval(new ExpNodeTradesDataField(trade, baseTrade));
            return r is bool && (bool)r;
        }
    }

    /// <summary>
    /// The trades of an item that pass a TradeExp.
    /// </summary>
    public class TradesFilter
    {
        private ICoreServer m_CoreServ;
        private Item m_Item;

        public TradesFilter(ICoreServer coreServ, Item item)
        {
            m_CoreServ = coreServ;
            m_Item = item;
        }

        public FilterTradeInfoList Result { get; private set; }

        /// <summary>
        /// The first trade that passed the pre-expression: the base of the changes.
        /// </summary>
        public FilterTradeInfo BaseTrade { get; private set; }

        /// <summary>
        /// Leaves Result null when the item's trades cannot be had.
        /// </summary>
        public void DoFilter(TradeExp exp)
        {
            Result = null;
            BaseTrade = null;
            CoreError err;
            Trades trades = m_CoreServ.GetTrades(m_Item.Symbol, null, out err);
            if (err != CoreResult.NoError || trades == null)
                return;

            var counted = new FilterTradeInfoList();
            foreach (FilterTradeInfo t in new FilterTradeInfoList(trades.GetTradesList()))
            {
                if (TradeExp.Matches(exp.PreExp, t, null))
                    counted.Add(t);
            }
            BaseTrade = counted.Count > 0 ? counted[0] : null;
            CoreBaseTradeInfo baseTrade = BaseTrade == null ? null : BaseTrade.TradeInfo;

            Result = new FilterTradeInfoList();
            foreach (FilterTradeInfo t in counted)
            {
                if (TradeExp.Matches(exp.Exp, t, baseTrade))
                    Result.Add(t);
            }
        }
    }
}
