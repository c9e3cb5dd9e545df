/*
 * Builds, for every item, a list of other items that share its issuer, and serves those lists to
 * callers. A load asks the core server for each item's issuer number. An item with no issuer joins
 * its arbitrage primary's issuer group. Each group of two or more then links every member to all
 * the others. The finished dictionary is published under m_Lock, and listeners get a "relitems"
 * notification. Loads run at Init and again on certain core notifications, serialized by
 * m_LoadLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanralin;
using Solvelin.Ace.M2k;

namespace Lanralin.Core
{
    public class RelatedItemsManager : ICoreNotify
    {

        ICoreServer m_Core;
        M2kItemsManager m_M2kItemsManager;
        /// <summary>
        /// m_SysRelatedItems is the table being built, and m_PublishedRelatedItems is the one
        /// readers see. They are swapped only under m_Lock.
        /// </summary>
        Dictionary<string, List<string>> m_SysRelatedItems = new Dictionary<string, List<string>>();
        Dictionary<string, List<string>> m_PublishedRelatedItems = new Dictionary<string, List<string>>();
        readonly object m_Lock = new object();
        readonly object m_LoadLock = new object();
        
        public RelatedItemsManager(ICoreServer core, M2kItemsManager m2kim)
        {
            m_Core = core;
            core.RegisterNotificationListener(this);
            m_M2kItemsManager = m2kim;
        }


        /// <summary>
        /// Exceptions are logged, not thrown. Listeners are notified only when a load found at
        /// least one issuer.
        /// </summary>
        public void SafeLoadSystemRelatedItems()
        {
            try
            {
                lock(m_LoadLock)
                {
                    if(LoadSystemRelatedItems())
                        OnCollectionChanged();
                }
            }
            catch(Exception e)
            {
                AceLogger.WriteException(e, "Failed to load LoadSystemRelatedItems");
            }
        }

        /// <summary>
        /// Reloads on CSV file, hierarchy, main database or prefetch notifications; other messages
        /// are ignored.
        /// </summary>
        public void OnNotification(string msg)
        {
            
            if(msg == CoreResult.csvFilesChangedNotify.ToString() ||
                msg == CoreResult.hierChangedNotify.ToString() ||
                msg == CoreResult.lanralinDbNotify.ToString("main") ||
                msg == CoreResult.dbPrefetchNotify.ToString())
            {
                SafeLoadSystemRelatedItems();
            }
        }


        internal void Init()
        {
            SafeLoadSystemRelatedItems();
        }

        private bool LoadSystemRelatedItems()
        {
            Logger.WriteVerbose("Starting setting/creating related items");
            // A new dictionary is built and handed to readers only after the build. Loads are
            // serialized by the caller.
            m_SysRelatedItems = new Dictionary<string, List<string>>();
            Field fIssuerId = new Field("issuer_num");
            Field fArbitrageValue = new Field("arbitrage_sec_code");
            List<string> all = new List<string>(from x in m_Core.GetAllItems() select x.Symbol).Distinct().ToList();
            Dictionary<int, HashSet<string>> issuerIdLookup = new Dictionary<int, HashSet<string>>();
            Dictionary<string, int> symbolIssuerIdLookup = new Dictionary<string, int>();
            Dictionary<string, string> arbitrageSymbolLookup = new Dictionary<string, string>();
            
            int added = 0;
            foreach(var t in all)
            {
                try
                {
                    var item = new Item(t);
                    if (item == null || string.IsNullOrEmpty(item.Symbol))
                        continue;
                    object x = m_Core.GetData("", item, fIssuerId, null);
                    int issuerId = 0;
                    // An empty, error, DBNull or zero value means no issuer. A value Convert
                    // cannot parse throws, and the item-level catch skips that item.
                    if(x != null && (x as string) != "" && !CoreResult.IsCoreError(x) && x != DBNull.Value)
                        issuerId = Convert.ToInt32(x);
                    if(issuerId > 0)
                    {
                        symbolIssuerIdLookup[t] = issuerId;
                        HashSet<string> hashSet;
                        if(issuerIdLookup.TryGetValue(issuerId, out hashSet))
                            hashSet.Add(t);
                        else
                        {
                            hashSet = new HashSet<string>();
                            hashSet.Add(t);
                            issuerIdLookup.Add(issuerId, hashSet);
                        }

                        ++added;
                    }
                    else
                    {
                        // Items without an issuer are recorded with their arbitrage primary's
                        // symbol so that they can join its group later.
                        x = m_Core.GetData("", item, fArbitrageValue, null);
                        string arbitragePrimarySymbol = null;
                        if(x != null && (x as string) != "" && !CoreResult.IsCoreError(x))
                            arbitragePrimarySymbol = x.ToString();
                        if(arbitragePrimarySymbol != null)
                            arbitrageSymbolLookup.Add(item.Symbol, arbitragePrimarySymbol);
                    }
                }
                catch(Exception e)
                {
                    AceLogger.WriteException(e, string.Format("While processing related items for {0}", t));
                    continue;
                }
            }

            // When no issuer was found, an empty table is published so readers see no stale
            // relations, and false suppresses the notification.
            if(added == 0)
            {
                lock(m_Lock)
                    m_PublishedRelatedItems = m_SysRelatedItems;
                return false;
            }

            // An arbitrage item joins its primary's group only if the primary itself has an
            // issuer. Example: B with primary A, where A has issuer 7, joins group 7.
            foreach(var x in arbitrageSymbolLookup)
            {
                int issuerId = 0;
                if(symbolIssuerIdLookup.TryGetValue(x.Value, out issuerId))
                    issuerIdLookup[issuerId].Add(x.Key);
            }

            foreach(var items in issuerIdLookup.Values)
                AddItems(items);
            Logger.WriteInfo("RelatedItemsManager read {0} items", m_SysRelatedItems.Count);
            lock(m_Lock)
                m_PublishedRelatedItems = m_SysRelatedItems;
            return true;
        }
        /// <summary>
        /// Groups with fewer than two members add nothing. Existing entries are extended without
        /// duplicates, and an item never lists itself.
        /// </summary>
        private void AddItems(IEnumerable<string> items)
        {
            if(items.Count() < 2)
                return;

            lock(m_SysRelatedItems)
            {
                foreach(string itemId in items) 
                {
                    if(!m_SysRelatedItems.ContainsKey(itemId)) 
                        m_SysRelatedItems.Add(itemId, new List<string>());
                    var hashSet = new HashSet<string>(m_SysRelatedItems[itemId]);
                    foreach(string otherItem in items) 
                    {
                        if(otherItem == itemId || hashSet.Contains(otherItem))
                            continue;
                        m_SysRelatedItems[itemId].Add(otherItem);
                        hashSet.Add(otherItem);
                    }
                }
            }
        }

        /// <summary>
        /// Returns a new list, so callers cannot change the published data. An unknown item gives
        /// an empty list.
        /// </summary>
        public List<string> GetRelatedItems(string item)
        {
            lock(m_Lock)
            {
                if(!m_PublishedRelatedItems.ContainsKey(item))
                    return new List<string>();
                return m_PublishedRelatedItems[item].ToList();
            }
        }

        protected void OnCollectionChanged()
        {
            m_Core.NotifyListeners(null, "relitems");
        }
    }
}
