using System;
using System.Collections.Generic;

namespace Lanralin.Core
{
    public class CoreTradeInfoList : List<CoreBaseTradeInfo>
    {
        public CoreTradeInfoList()
        { }

        public CoreTradeInfoList(IEnumerable<CoreBaseTradeInfo> collection) : base(collection)
        { }
    }

    /// <summary>
    /// The day's trades of one item, in the order they arrived. Every record added is owned by
    /// this list and knows its index in it.
    /// </summary>
    public class Trades : ITrades
    {
        private readonly CoreTradeInfoList m_List = new CoreTradeInfoList();
        private double m_BaseRate = double.NaN;
        private double m_OpenRate = double.NaN;

        public Trades(Item item)
        {
            CoreItem = item;
        }

        /// <summary>
        /// A copy of the given records under the given item; the records keep their owner.
        /// </summary>
        public Trades(Item item, CoreTradeInfoList list) : this(item)
        {
            if (list != null)
            {
                foreach (CoreBaseTradeInfo ti in list)
                    Append(ti);
            }
        }

        public Item CoreItem { get; private set; }

        /// <summary>
        /// The rate of the day's base record, or the open rate when the list has no base record.
        /// </summary>
        public double BaseRate
        {
            get { return double.IsNaN(m_BaseRate) ? m_OpenRate : m_BaseRate; }
        }

        public void SetOpenRate(double rate)
        {
            m_OpenRate = rate;
        }

        public int Count
        {
            get
            {
                lock (m_List)
                {
                    return m_List.Count;
                }
            }
        }

        public CoreBaseTradeInfo this[int index]
        {
            get { return Trade(index); }
        }

        public CoreBaseTradeInfo Trade(int index)
        {
            lock (m_List)
            {
                if (index < 0 || index >= m_List.Count)
                    return null;
                return m_List[index];
            }
        }

        public CoreBaseTradeInfo GetLastTrade()
        {
            return Trade(Count - 1);
        }

        /// <summary>
        /// A snapshot of the records, so the caller may walk it while trades keep arriving.
        /// </summary>
        public CoreTradeInfoList GetTradesList()
        {
            lock (m_List)
            {
                return new CoreTradeInfoList(m_List);
            }
        }

        /// <summary>
        /// Takes the record into this list: it becomes its owner and the record gets the next index.
        /// </summary>
        public void Add(CoreBaseTradeInfo ti)
        {
            if (ti == null)
                return;
            ti.SetOwner(this);
            AddInternal(ti);
        }

        /// <summary>
        /// Appends a record whose owner is already set.
        /// </summary>
        public void AddInternal(CoreBaseTradeInfo ti)
        {
            if (ti == null)
                return;
            lock (m_List)
            {
                ti.Index = m_List.Count;
                Append(ti);
            }
        }

        private void Append(CoreBaseTradeInfo ti)
        {
            CoreTradeInfo cti = ti as CoreTradeInfo;
            if (double.IsNaN(m_BaseRate) && cti != null && cti.TradeStage == TradeStage.BASE)
                m_BaseRate = cti.Rate;
            m_List.Add(ti);
        }

        public void Clear()
        {
            lock (m_List)
            {
                m_List.Clear();
                m_BaseRate = double.NaN;
            }
            m_OpenRate = double.NaN;
        }
    }
}
