/*
 * Keeps the master trade list for one Item and fans it out to registered LanralinTradeClient
 * instances. OnDataUpdate replaces or appends to the master list, then gives each active client
 * only the trades it lacks, judged by the client's LastUpdatesCount and LastTradeTime, with a full
 * resend when those no longer match. Access to the client dictionary is guarded by locking it, and
 * Actives counts registered clients whose Active flag is set, kept by register, unregister and the
 * clients' Active setter. GetRequest builds the next incremental request from the master list's
 * count and last time.
 */
namespace Lanralin.CoreClient
{
    using System;
    using System.Collections.Generic;
    using Lanralin.Core;
    using FensaVio;
    using System.Linq;

    public class LanralinItemTradesClient : ILanralinItemTradesClient
    {
        public Item Item { get; private set; }
        
        public DateTime LastUpdateTime { get; set; }

        public TradeInfoEx TotalTrade { get; private set; }

        public int LastUpdatesCount { get; private set; }
        public DateTime LastTradeTime { get; private set; }

        static int m_CoreUpdateInterval = 500;
        public static int CoreUpdateInterval
        {
            get { return m_CoreUpdateInterval; }
            set
            {
                m_CoreUpdateInterval = Math.Max(100, value);
            }
        }

        public int Actives { get; private set; }
 
        TradeInfoExList m_Values = new TradeInfoExList();

        public int Refs
        {
            get
            {
                lock (m_TradeClients)
                {
                    return m_TradeClients.Count;
                }
            }
        }

        /// <summary>
        /// Key and value are the same instance, so this serves as a set of registered clients.
        /// </summary>
        Dictionary<LanralinTradeClient, LanralinTradeClient> m_TradeClients = new Dictionary<LanralinTradeClient, LanralinTradeClient>();

        public LanralinItemTradesClient(Item item)
        {
            Item = item;
            Actives = 0;
        }

        public void RegisterLanralinTradeClient(LanralinTradeClient client)
        {
            lock (m_TradeClients)
            {
                if (!m_TradeClients.ContainsKey(client))
                {
                    // Registration links the client back here, so its Active setter reports
                    // changes to this feeder.
                    client.TradesFeeder = this;
                    m_TradeClients.Add(client, client);
                }
                if (client.Active)
                { Actives++; }
            }
        }

        public void UnRegisterLanralinTradeClient(LanralinTradeClient client)
        {
            lock (m_TradeClients)
            {
                if (!m_TradeClients.ContainsKey( client))
                { return; }

                m_TradeClients.Remove(client);
                client.TradesFeeder = null;
                if (client.Active)
                {
                    Actives--;
                    // Keeps the count from going below zero.
                    if (Actives < 0)
                    { Actives = 0; }
                }
            }
        }

        /// <summary>
        /// Called by the client's Active setter after the flag has changed, so the current flag
        /// tells which way to move the count.
        /// </summary>
        public void OnClientActiveChanged(LanralinTradeClient client)
        {
            lock (m_TradeClients)
            {
                if (!m_TradeClients.ContainsKey(client))
                { return; }

                if (client.Active)
                {
                    Actives++;
                }
                else
                {
                    Actives--;
                }
            }
        }
        
        public void OnDataUpdate(TradeInfoExList updates, bool totalRefresh, TradeInfoEx totaInfo)
        {
            TotalTrade = totaInfo;
            if (totalRefresh)
            {
                m_Values.Clear();
                m_Values.AddRange(updates.ToArray());
            }
            else if (updates.Count > 0)
            {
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

            LanralinTradeClient[] tcs = null;
            lock (m_TradeClients)
            {
                // With no clients or none active the master list is still updated, but nothing is
                // forwarded.
                if (m_TradeClients.Count == 0 || Actives == 0)
                {
                    return;
                }

                // Clients are copied so their callbacks run outside the lock.
                tcs = m_TradeClients.Values.ToArray();
            }

            foreach (LanralinTradeClient tc in tcs)
            {
                OnItemDataUpdate(tc, totalRefresh, TotalTrade);
            }
        }

        void OnItemDataUpdate(LanralinTradeClient client, bool totalRefresh, TradeInfoEx totaInfo)
        {
            if ( !client.Active)
            {   // not active, do nothing
                return;
            }

            TradeInfoExList updates = new TradeInfoExList();
            // A full resend happens when the client holds more trades than the master, or the
            // trade at its last position has another time. E.g. client has 10 trades ending at
            // time T, master has 12 and master[9] is at T: only master[10] and master[11] are
            // sent.
            if (   totalRefresh
                || m_Values.Count < client.LastUpdatesCount
                || (    m_Values.Count > 0
                     && client.LastUpdatesCount > 0 && m_Values.Count >= client.LastUpdatesCount
                     && client.LastTradeTime != m_Values[client.LastUpdatesCount - 1].Time))
            {   // to guarantee the data to the latest
                totalRefresh = true;
                updates.AddRange(m_Values.ToArray());
            }
            else if (m_Values.Count > client.LastUpdatesCount)
            {
                updates.AddRange(m_Values.GetRange(client.LastUpdatesCount, m_Values.Count - client.LastUpdatesCount));
            }
            
            client.OnDataUpdate(updates, totalRefresh, totaInfo);
        }

        public LanralinTradeRequest GetRequest()
        {
            LanralinTradeRequest req = new LanralinTradeRequest();
            // Symbol stays empty when there is no Item.
            req.Symbol = "";
            if (Item != null)
            { req.Symbol = Item.Symbol; }
            req.LastCount = LastUpdatesCount;
            req.LastTime = LastTradeTime;
            return req;
        }
    }
}
