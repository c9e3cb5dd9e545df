/*
 * Tracks which alerts depend on which item and field values and on which collect-cluster
 * conditions, and on each poll reports the ids of alerts whose inputs changed. SetListen registers
 * an alert against item/field pairs or against a cluster condition. GetAlertsDataChanged reads
 * current values from the core server, compares them with the last values seen and returns the
 * union of the affected alert ids. For clusters, an alert is reported when its resolved cluster is
 * done and its row count is non-zero and differs from the count seen on the previous poll.
 * Registration, polling and removal all share m_LockObject.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Lanralin.Core.SpreadSheet
{
    public class AlertsRtdListener
    {
        private ICoreServer m_CoreServer;
        private string m_SessionId;
        private bool m_HoldUpdates;
        /// <summary>
        /// Maps each item/field pair to the ids of the alerts that use it. m_ItemFieldVals holds
        /// the last value seen for each pair and is kept with exactly the same keys.
        /// </summary>
        Dictionary<Tuple<Item, Field>, HashSet<int>> m_ItemField2Alerts = new Dictionary<Tuple<Item, Field>, HashSet<int>>();
        Dictionary<Tuple<Item, Field>, object> m_ItemFieldVals = new Dictionary<Tuple<Item, Field>, object>();
        /// <summary>
        /// Maps cluster condition text to alert ids; the next two maps cache, per condition, the
        /// resolved cluster id and a display caption.
        /// </summary>
        Dictionary<string, HashSet<int>> m_ClusterCondition2Alerts = new Dictionary<string, HashSet<int>>();
        Dictionary<string, string> m_ClusterToClusterID = new Dictionary<string, string>();
        Dictionary<string, string> m_ClusterToCaption = new Dictionary<string, string>();
        /// <summary>
        /// Row count of each cluster id at the last poll, used to report a cluster only when its
        /// count changes.
        /// </summary>
        Dictionary<string, int> m_ClusterIdToUpdLastCount = new Dictionary<string, int>();
        private object m_LockObject = new object();

        public AlertsRtdListener(ICoreServer coreServer, string sessionId)
        {
            m_CoreServer = coreServer;
            m_SessionId = sessionId;
        }

        public bool HoldUpdates
        {
            get
            {
                return m_HoldUpdates;
            }
            set
            {
                if (m_HoldUpdates == value)
                    return;
                m_HoldUpdates = value;
            }
        }

        public void SetListen(int alertId, List<Tuple<Item, Field>> itemFieldPairList)
        {
            lock (m_LockObject)
            {
                // A null or empty list registers nothing.
                if (itemFieldPairList == null || itemFieldPairList.Count == 0)
                    return;
                foreach (Tuple<Item, Field> Pair in itemFieldPairList)
                {
                    HashSet<int> alerts;
                    // A new pair starts with a null last value, so the first poll reports its
                    // alerts if the current value is not null. Adding the first pair ever also
                    // sets HoldUpdates to false.
                    if (!m_ItemField2Alerts.TryGetValue(Pair, out alerts))
                    {
                        alerts = new HashSet<int>();
                        alerts.Add(alertId);
                        bool first = m_ItemField2Alerts.Count == 0;
                        m_ItemField2Alerts.Add(Pair, alerts);
                        m_ItemFieldVals.Add(Pair, null);
                        if (first)
                            HoldUpdates = false;
                    }
                    else if (!alerts.Contains(alertId))
                    {
                        alerts.Add(alertId);
                    }
                }
            }
        }

        public void SetListen(int alertId, string collectCluster)
        {
            lock (m_LockObject)
            {
                // Only conditions containing "collect", in any letter case, are tracked; any other
                // condition is ignored.
                if (string.IsNullOrEmpty(collectCluster) || !collectCluster.ToLower().Contains("collect"))
                    return;
                HashSet<int> alerts;
                if (!m_ClusterCondition2Alerts.TryGetValue(collectCluster, out alerts))
                {
                    alerts = new HashSet<int>();
                    alerts.Add(alertId);
                    bool first = m_ClusterCondition2Alerts.Count == 0;
                    m_ClusterCondition2Alerts.Add(collectCluster, alerts);
                    if (first)
                        HoldUpdates = false;
                }
                else if (!alerts.Contains(alertId))
                {
                    alerts.Add(alertId);
                }
            }
        }

       
        public HashSet<int> GetAlertsDataChanged()
        {
            HashSet<int> alertsChanged = new HashSet<int>();
            lock (m_LockObject)
            {
                foreach (var kvp in m_ItemField2Alerts)
                {
                    try
                    {
                        // Each pair is read from the core server on every poll; a failure on one
                        // pair is logged and the remaining pairs are still checked.
                        object curValue = m_CoreServer.GetData(m_SessionId, kvp.Key.Item1, kvp.Key.Item2, null);
                        object prevValue = m_ItemFieldVals[kvp.Key];


                        // Two nulls, or equal values, count as unchanged. For example, last 10 and
                        // now 10 is skipped, while last 10 and now 11 reports the pair's alerts
                        // and stores 11.
                        if ((prevValue == null && curValue == null) || (prevValue != null && prevValue.Equals(curValue)))
                            continue;
                        HashSet<int> alertIds = kvp.Value;
                        alertsChanged.UnionWith(alertIds);
                        m_ItemFieldVals[kvp.Key] = curValue;
                    }
                    catch (Exception x)
                    {
                        AceLogger.WriteException(x, "failed to check alert for " + kvp.Key.Item1.FullSymbol + "," + kvp.Key.Item2.FullSymbol);
                    }
                }

                foreach (var kvp in m_ClusterCondition2Alerts)
                {
                    string clusterId = null;
                    try
                    {
                          
                        Cluster cluster;
                        // The cluster id is resolved from the condition text only on the first
                        // poll that sees the condition; later polls look the cluster up by that
                        // id.
                        if (!m_ClusterToClusterID.TryGetValue(kvp.Key, out clusterId))
                        {
                            cluster = GetCluster(kvp.Key, out clusterId);
                            m_ClusterToClusterID.Add(kvp.Key, clusterId);
                            string caption;
                            // The caption is built when the id is first resolved and is cached
                            // only if it is non-empty; GetAlertItemCaption returns it.
                            if (!m_ClusterToCaption.TryGetValue(kvp.Key, out caption))
                            {
                                caption = GetClusterCaption(cluster);
                            }
                            if (!string.IsNullOrEmpty(caption))
                            {
                                m_ClusterToCaption[kvp.Key] = caption;
                            }
                            

                        }
                        else
                        {
                            cluster = GetClusterById(clusterId);


                        }
                            

                        if (cluster == null)
                        {
                            continue;
                        }

                        // A missing cluster, or one not yet done, reports nothing this poll and is
                        // looked at again on the next one.
                        if (!cluster.Done)
                        {
                            continue;
                        }
                        cluster.SetContextValue("cluster", clusterId);
                        
                        // The condition's alerts are reported only when the cluster's row count
                        // has changed to a non-zero value.
                        if(ClusterContainsValues(clusterId))
                        {
                            HashSet<int> alertIds = kvp.Value;
                            alertsChanged.UnionWith(alertIds);
                        }


                    }
                    catch (Exception x)
                    {
                        AceLogger.WriteException(x, "Failed to check alert cluster " + clusterId);
                    }
                }
                return alertsChanged;
            }

        }

        private Cluster GetCluster(string clusterStr, out string clusterid)
        {
            return SpreadFuncsExecuter.GetCluster(m_CoreServer, m_SessionId, null, clusterStr, out clusterid);
            
        }

        private Cluster GetClusterById(string clusterid)
        {
            return m_CoreServer.GetClusterFromIdAndTouch(clusterid);
        }

        private bool ClusterContainsValues(string clusterId)
        {
            // A result with an error reports nothing and leaves the stored count unchanged.
            var cavRes = m_CoreServer.GetClusterValues(clusterId);
            if (!string.IsNullOrEmpty(cavRes.Error)) return false;
            int prevCountUpdate;
            if (!m_ClusterIdToUpdLastCount.TryGetValue(clusterId, out prevCountUpdate))
            {
                // -1 means no count is stored yet, so the first non-empty result is always a
                // change.
                prevCountUpdate = -1;
            }
            // The count is stored before the checks, so an empty result still becomes the base for
            // the next poll. For example, counts 3, 3, 0, 2 over four polls give true, false,
            // false, true.
            m_ClusterIdToUpdLastCount[clusterId] = cavRes.RowsCount;
            
            if (cavRes.RowsCount == 0) { return false; }
            if (prevCountUpdate == cavRes.RowsCount) return false;

            return true;
        }

        private string GetClusterCaption(Cluster cluster)
        {
            // Builds a short caption from the cluster's elements, using the item name where the
            // core server knows the symbol and the symbol otherwise.
            if (cluster == null || cluster.Elements.Count == 0)
                return string.Empty;
            List<ClusterElement> clElements = new List<ClusterElement>(cluster.Elements);
            bool isMove = false;
            StringBuilder sbCaption = new StringBuilder(string.Empty);
            int cnt = 0;
            // cnt counts the operators and operands written so far; once more than two are
            // written, a fixed suffix is appended and the caption ends. For example, A + B + C
            // gives the name of A, ", ", the name of B, then the suffix.
            foreach (ClusterElement el in clElements)
            {
                if (cnt > 2)
                {
                    sbCaption.Append("...ועוד");
                    return sbCaption.ToString();
                }
               if (el.Kind == ClusterElementKind.Operator)
                {
                    switch (el.Symbol)
                    {
                      
                        case "+":
                            {
                                isMove = false;
                                sbCaption.Append(", ");
                                break;
                            }
                        // A "<" operator is not written. It switches on move mode, in which
                        // operands are skipped and not counted until the next operator switches it
                        // off.
                        case "<":
                            {
                                isMove = true;
                                break;
                            }
                        default:
                            {
                                isMove = false;
                                sbCaption.Append(' ');
                                sbCaption.Append(el.Symbol);
                                sbCaption.Append(' ');
                                break;
                            }

                    }

                }
                else if (!isMove)
                {
                    ItemInfo itm = m_CoreServer.GetItemInfo(el.Symbol);
                    string desc = el.Symbol;
                    if (itm != null)
                    {
                        desc = itm.Name;
                    }
                    sbCaption.AppendFormat(desc);
                }
                if (!isMove)
                {
                    cnt++;
                }
            }
            return sbCaption.ToString();
        }

        public string GetAlertItemCaption(Alert alert)
        {
            if (alert == null || string.IsNullOrEmpty(alert.ClusterCondition))
                return string.Empty;
            string caption;
            // Empty until a poll has resolved the alert's cluster condition and built a non-empty
            // caption for it.
            if(!m_ClusterToCaption.TryGetValue(alert.ClusterCondition,out caption))
            {
                return string.Empty;
            }
            return caption; 
        }


        public void RemoveAlert(int alertId)
        {
            lock (m_LockObject)
            {
                HashSet<Tuple<Item, Field>> toRemoveTuples = new HashSet<Tuple<Item, Field>>();

                // Entries left with no alerts are collected first and removed after the loop,
                // because a dictionary cannot be changed while it is being enumerated.
                foreach (var kvp in m_ItemField2Alerts)
                {
                    if (kvp.Value.Contains(alertId))
                    {
                        kvp.Value.Remove(alertId);
                    }
                    if (kvp.Value.Count == 0)
                        toRemoveTuples.Add(kvp.Key);
                }
                if (toRemoveTuples.Count > 0)
                {
                    foreach (var tuple in toRemoveTuples)
                    {
                        m_ItemField2Alerts.Remove(tuple);
                        m_ItemFieldVals.Remove(tuple);
                    }
                }

                HashSet<string> toRemoveCluster = new HashSet<string>();
                foreach (var kvp in m_ClusterCondition2Alerts)
                {
                    if (kvp.Value.Contains(alertId))
                    {
                        kvp.Value.Remove(alertId);
                    }
                    if (kvp.Value.Count == 0)
                        toRemoveCluster.Add(kvp.Key);
                }
                // Dropping a condition also drops its cached cluster id and caption, so
                // registering it again resolves the cluster anew.
                foreach (string s in toRemoveCluster)
                {
                    m_ClusterCondition2Alerts.Remove(s);
                    m_ClusterToClusterID.Remove(s);
                    m_ClusterToCaption.Remove(s);
                }
            }


        }


        public void ResetClusterAlertsUpdateCount()
        {
            lock (m_LockObject)
            {
                // Forgets every stored row count, so the next poll reports each done, non-empty
                // cluster as changed.
                m_ClusterIdToUpdLastCount.Clear();
            }
        }
    }
}
