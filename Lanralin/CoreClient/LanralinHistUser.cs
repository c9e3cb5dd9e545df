/*
 * Holds one chart history series for an Item, merges incoming batches into it and then notifies an
 * ILanralinHistUpdatee listener. StartDate works as a cursor: after each change it holds the time
 * of the last stored point, and resetting it to DateTime.MinValue makes the next batch a full
 * replacement. OnDataUpdate changes the list under lock(this), and the List getter clones under
 * the same lock, so readers get a copy taken between merges. The listener is called after the lock
 * is released.
 */
namespace Lanralin.CoreClient
{
    using System;
    using Lanralin.Core;
    using System.Collections.Generic;

    public class LanralinHistUser : ILanralinHistUser
    {
        static int m_CoreUpdateInterval = 500;
        public static int CoreUpdateInterval
        {
            get { return m_CoreUpdateInterval; }
            set
            {
                // Values below 100 are raised to 100, e.g. setting 50 stores 100.
                m_CoreUpdateInterval = Math.Max(100, value);
            }
        }

        static int m_ForceUpdateInterval = 100;
        public static int ForceUpdateInterval
        {
            get { return m_ForceUpdateInterval; }
            set
            {
                m_ForceUpdateInterval = Math.Max(100, value);
            }
        }

        /// <summary>
        /// A quarterly batch ending on this date is treated as invalid.
        /// </summary>
        public static DateTime Date1970 = new DateTime(1970, 1, 1);
        
        string m_Id = "";
        public string Id { get { return m_Id; } }
        
        public bool Active { get; set; }
        public ILanralinHistUpdatee m_Listener { get; set; }
        
        Item m_Item;
        public Item Item { get { return m_Item; } }
        
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        
        public DateTime LastUpdate { get; set; }
        public TimeSpan TimeOut { get; set; }
        public DateTime LastTimeOut { get; set; }
        
        public HistSqlDataKind DataKind { get; set; }
        public HistSqlDataKind RealDataKind { get; set; }
        public string Cycle { get; set; }
        
        public TradeStage TradeStage { get; set; }
        
        ChartPointInfoList m_List;
        public ChartPointInfoList List
        {
            get
            {
                lock (this)
                {
                    return m_List.Clone();
                }
            }
            private set
            {
                m_List = value;
                if (m_List == null)
                {
                    m_List = new ChartPointInfoList();
                }
            }
        }

        public LanralinHistUser(Item item)
        {
            Active = false;
            LastUpdate = DateTime.MinValue;
            TimeOut = new TimeSpan(0, 0, 5);
            LastTimeOut = DateTime.MinValue;

            DataKind = HistSqlDataKind.None;
            RealDataKind = HistSqlDataKind.None;
            Cycle = "";
            TradeStage = TradeStage.FullSession;

            m_List = new ChartPointInfoList();

            m_Item = item;
            // Joins the time of day to milliseconds with the hash code, e.g. at 09:30:15.123 the
            // id starts "h093015123" followed by the hash digits.
            m_Id = string.Format("h{0}{1}", DateTime.Now.ToString("HHmmssfff"), GetHashCode());
        }

        public void OnDataUpdate(ChartPointInfoList updates)
        {
            if (updates == null || updates.Count == 0)
            { return; }

            // No cursor means the whole batch replaces the list, and the listener is told it
            // received full data.
            bool bFullData = StartDate == DateTime.MinValue;
            bool updated = false;

            lock (this)
            {
                if (m_List == null)
                {
                    m_List = new ChartPointInfoList();
                }

                if (bFullData || m_List.Count == 0)
                {
                    m_List = updates;
                    updated = true;
                }
                else
                {
                    ChartPointInfo first = updates[0];
                    int myLast = m_List.Count - 1;

                    // Rejects the batch and resets the cursor so the next batch replaces
                    // everything; the listener is not called.
                    if (DataKind == HistSqlDataKind.Quarterly && updates[updates.Count - 1].Time == Date1970)
                    {   // invalid 
                        StartDate = DateTime.MinValue;
                        return;
                    }

                    // A single point overwrites the last stored point, as for a bar still forming,
                    // unless it is equal to it.
                    if (updates.Count == 1)
                    {  
                        // update latest data
                        if (first.Equals(m_List[myLast]))
                        { return; }

                        m_List[myLast] = first;
                        updated = true;
                    }
                    else if (first.Time > m_List[myLast].Time)
                    {   // additional type
                        m_List.AddRange(updates.ToArray());
                        updated = true;
                    }
                    else
                    {
                        // Searches backward for a stored point with the batch's first time and
                        // replaces everything from there, e.g. stored times 1 to 5 and a batch of
                        // 4, 5, 6: indices 3 and 4 are removed, giving 1, 2, 3, 4, 5, 6.
                        int foundIndex = -1;
                        for (int i = m_List.Count - 1; i >= 0; i--)
                        {
                            if (first.Time == m_List[i].Time)
                            {
                                foundIndex = i;
                                updated = !first.Equals(m_List[i]);
                                break;
                            }
                        }

                        // No stored point shares that time, so the batch does not line up; the
                        // cursor reset forces a full reload and nothing is reported.
                        if (foundIndex == -1)
                        {   // overlapping, re-download
                            StartDate = DateTime.MinValue;
                            return;
                        }

						// Single-point batches took the earlier branch, so here updates.Count is
						// above one and the merge is always reported.
						updated = updated || updates.Count > 1;
                        m_List.RemoveRange(foundIndex, m_List.Count - foundIndex);
                        m_List.AddRange(updates.ToArray());
                    }
                }

                if (updated && m_List.Count > 0)
                {   // to save the last point time;
                    StartDate = m_List[m_List.Count - 1].Time;
                }
            }

            if (updated && m_Listener != null)
            {
                m_Listener.OnDataUpdate(this, bFullData);
            }
        }

        /// <summary>
        /// Only logs and forwards to the listener; the list and StartDate stay unchanged.
        /// </summary>
        public void OnDataTimeOut()
        {
            Logger.WriteInfo("Getting Hist data timeout for {0}", Item.Symbol);
            if (m_Listener != null)
            {   
                 m_Listener.OnDataTimeOut(this);
            }
        }
    }
}
