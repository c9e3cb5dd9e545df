/*
 * Holds one consumer's copy of the trades for an Item, fed through TradesFeeder, and passes each
 * accepted batch to an ILanralinTradeUser owner. LastUpdatesCount and LastTradeTime record how far
 * this copy reaches, which the feeder compares against its master list to send only newer trades
 * or a full resend. Writes happen under lock(this), and Values returns a clone under the same
 * lock.
 */
namespace Lanralin.CoreClient
{
    using System;
    using System.Collections.Generic;
    using Lanralin.Core;

    public class LanralinTradeClient
    {
        ILanralinTradeUser m_Owner;
        public ILanralinItemTradesClient TradesFeeder { get; set; }

        public Item Item { get; private set; }
        bool m_Active;

        public int LastUpdatesCount { get; private set; }
        public DateTime LastTradeTime { get; private set; }

        public TradeInfoEx TotalTrade { get; private set; }

        TradeInfoExList m_Values = new TradeInfoExList();

        public LanralinTradeClient(Item item, ILanralinTradeUser owner)
        {
            Item = item;
            m_Owner = owner;

            m_Values = new TradeInfoExList();
            LastUpdatesCount = 0;
            LastTradeTime = DateTime.MinValue;
            m_Active = false;
        }

        public bool Active
        {
            get { return m_Active; }
            set
            {
                // Only a real change reaches the feeder, keeping its Actives count in step.
                if (m_Active == value)
                {
                    return;
                }

                m_Active = value; 
                if (TradesFeeder != null)
                {
                    TradesFeeder.OnClientActiveChanged(this);
                }
            }
        }

        public TradeInfoExList Values
        {
            get
            {
                lock (this)
                {
                    return m_Values.Clone();
                }
            }

            private set
            {
                m_Values = value;                
            }
        }

        public void OnDataUpdate(TradeInfoExList updates, bool totalRefresh, TradeInfoEx totaInfo)
        {
            lock (this) 
            {
                TotalTrade = totaInfo;
                if (totalRefresh)
                {
                    // A full refresh keeps the passed list itself as this client's storage.
                    m_Values = updates;
                }
                else
                {
                    // An empty incremental batch still records TotalTrade, but leaves the counters
                    // alone and does not notify the owner.
                    if (updates.Count == 0)
                    { return; }
                    m_Values.AddRange(updates.ToArray()); 
                }
                LastUpdatesCount = m_Values.Count;
                if (LastUpdatesCount > 0)
                {
                    LastTradeTime = m_Values[LastUpdatesCount - 1].Time;
                }
                else
                {
                    LastTradeTime = DateTime.MinValue;
                }
            }
            
            // The owner gets the batch just received, not the whole list, and is called outside
            // the lock.
            if (m_Owner != null)
            {
                m_Owner.OnDataUpdate(updates, totalRefresh);
            }
        }
    }
}
