/*
 * Runs a callback no more often than a fixed interval, for a caller that polls Perform repeatedly.
 * The interval is raised to at least 50 ms. The last-run time advances only after the callback
 * returns, so a callback that throws is tried again on the next Perform.
 */
using System;

namespace JalnoVan
{
    public class ClockItem
    {
        public delegate void ClockItemDelegate();
        ClockItemDelegate Callback;
        
        public string Name { get; set; }
        private int m_Interval = -1;
        /// <summary>
        /// MinValue makes the first due check pass, so the first Perform runs the callback at once.
        /// </summary>
        private DateTime m_LastAccess = DateTime.MinValue;
 
        public ClockItem(ClockItemDelegate callback, string name, int interval)
        {
            Callback = callback;
            Name = name ?? "";
            m_Interval = Math.Max(50, interval);
        }

        private bool IsValid()
        {
            return Callback != null && m_Interval >= 0 ;
        }

        private bool IsToPerform()
        {
            if (!IsValid()) return false;
            return DateTime.Now >= m_LastAccess.AddMilliseconds(m_Interval);
        }

        /// <summary>
        /// Set while Perform runs, so a call to Perform from inside the callback returns at once
        /// instead of running the callback again.
        /// </summary>
        private volatile bool m_InPerform;
        public void Perform()
        {
            if (m_InPerform) return;
            try
            {
                m_InPerform = true;
                if (!IsToPerform()) return;
                Callback();
                m_LastAccess = DateTime.Now;
            }
            finally { m_InPerform = false; }
        }
            
        public string ToInfoString()
        {
            return string.Format("{0}: {1}", Name ?? "none", m_Interval);
        }
    }
}
