/*
 * A single shared instance runs every registered item on one background thread. The first
 * AddThreadItem starts the thread, and later adds only extend the list. RemoveThreadItem only
 * takes an item out of the list, and the thread keeps looping even when the list is empty.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Lanralin;

namespace JalnoVan
{
    /// <summary>
    /// One background thread that performs its clock items in turn; each item keeps its own
    /// interval (at least 50 ms), so the thread ticks every 50 ms.
    /// </summary>
    public class ClockThread
    {
        static readonly ClockThread m_Instance = new ClockThread();
        readonly List<ClockItem> m_Items = new List<ClockItem>();
        Thread m_Thread;

        public static ClockThread Instance
        {
            get { return m_Instance; }
        }

        public void AddThreadItem(ClockItem item)
        {
            lock (m_Items)
            {
                m_Items.Add(item);
                // The check and the start happen inside the lock, so two concurrent first adds
                // cannot start two threads.
                if (m_Thread != null)
                    return;
                m_Thread = new Thread(Run) { IsBackground = true, Name = "ClockThread" };
                m_Thread.Start();
            }
        }

        public void RemoveThreadItem(ClockItem item)
        {
            lock (m_Items)
                m_Items.Remove(item);
        }

        void Run()
        {
            while (true)
            {
                ClockItem[] items;
                // Items are copied under the lock and performed outside it, so an item may add or
                // remove items from Perform. An item removed during a pass still runs in that
                // pass.
                lock (m_Items)
                    items = m_Items.ToArray();
                foreach (ClockItem item in items)
                {
                    try
                    {
                        item.Perform();
                    }
                    catch (Exception ex)
                    {
                        // The failure is logged and the loop goes on, so one failing item does not
                        // end the thread for the others.
                        Logger.WriteException(ex, "ClockThread item " + item.ToInfoString());
                    }
                }
                // The sleep follows the whole pass, so each pass takes 50 ms plus the time of
                // every Perform.
                Thread.Sleep(50);
            }
        }
    }
}
