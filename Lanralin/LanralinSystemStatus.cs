/*
 * Keeps a process-wide list of service status entries sorted by priority and reduces it to one
 * overall system status. Services register entries with AddServiceStatus, update them in place
 * with SetStatus, and can be removed as a group by their Source tag. Every method that reads or
 * changes the list locks on the list object itself.
 */
namespace Lanralin
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
    using FensaVio;

    public static class LanralinSystemStatus
    {
        /// <summary>
        /// Returns the shared list itself, not a copy. The methods here guard every access with a
        /// lock on this same object.
        /// </summary>
        public static List<LanralinServiceStatus> ServiceStatuses => m_ServiceStatuses;

        public static void AddServiceStatus(LanralinServiceStatus status)
        {
            lock (m_ServiceStatuses)
            {
                // Duplicates of a service and sub-service pair are not checked, so
                // GetServiceStatus returns whichever of them sorts first. OrderBy is stable, so
                // entries with equal priority keep their insertion order.
                m_ServiceStatuses.Add(status);
                // Refills the same list in sorted order, so the lock object stays the same.
                List<LanralinServiceStatus> sorted = m_ServiceStatuses.OrderBy(x => x.Priority).ToList();
                m_ServiceStatuses.Clear();
                m_ServiceStatuses.AddRange(sorted);
            }
        }

        public static LanralinServiceStatus GetServiceStatus(string service, string subService)
        {
            lock (m_ServiceStatuses)
            {
                foreach (LanralinServiceStatus t in m_ServiceStatuses)
                {
                    if ((t.Service == service) && (t.SubService == subService))
                    {
                        return t;
                    }
                }
            }
            return null;
        }

        public static void RemoveServiceStatusBySource(string source)
        {
            lock (m_ServiceStatuses)
            {
                for (int i = 0; i < m_ServiceStatuses.Count; i++)
                {
                    LanralinServiceStatus t = m_ServiceStatuses[i];
                    if (t.Source == source)
                    {
                        m_ServiceStatuses.RemoveAt(i);
                        // Stepping back rechecks this slot, because the next entry has shifted
                        // into it. Without this, the second of two adjacent entries from the same
                        // source would be skipped.
                        i--;
                    }
                }
            }
        }

        /// <summary>
        /// Entries are visited in ascending priority, so for warning, ok, unknown and maintain, the
        /// first entry of each kind is kept. An error with priority below 10 is returned at once
        /// and outranks everything. For errors with priority 10 or more, only the last one seen is
        /// kept. After the walk, the precedence is warning, then maintain, then unknown, then ok;
        /// if there are only such errors and no ok entry, the result is null.
        /// </summary>
        public static LanralinServiceStatus GetSystemStatus()
        {
            LanralinServiceStatus warning = null;
            LanralinServiceStatus ok = null;
            LanralinServiceStatus unknown = null;
            LanralinServiceStatus error = null;
            LanralinServiceStatus maintain = null;
            lock (m_ServiceStatuses)
            {
                foreach (LanralinServiceStatus t in m_ServiceStatuses)
                {
                    string str = t.Status.ToLower();
                    if (str != null)
                    {
                        switch (str)
                        {
                            case "warning":
                                if (warning == null)
                                {
                                    warning = t;
                                }
                                break;

                            case "ok":
                                if (ok == null)
                                    ok = t;
                                break;

                            case "error":
                                if (t.Priority < 10)
                                    return t;
                                error = t;
                                break;

                            case "unknown":
                                if (unknown == null)
                                {
                                    unknown = t;
                                }
                                break;

                            case "maintain":
                                if (maintain == null)
                                {
                                    maintain = t;
                                }
                                break;

                            default:
                                // WriteError also raises AceLogger's error count on every call.
                                AceLogger.WriteError("Unkown System Service Status {0}", t.Status);
                                break;
                        }
                    }
                }
            }
            if (warning != null)
                return warning;
            if (maintain != null)
                return maintain;
            if (unknown != null)
                return unknown;
            if (ok != null)
            {
                if (error == null)
                    return ok;
                // An ok entry together with a low-urgency error yields a new combined entry marked
                // "OK*". It joins both names with a colon and both texts with a line break, and it
                // is not added to the list.
                return new LanralinServiceStatus()
                {
                    Service = ok.Service + ":" + error.Service,
                    SubService = ok.SubService + ":" + error.SubService,
                    Priority = ok.Priority,
                    Status = "OK*",
                    Display = ok.Display + Environment.NewLine + error.Display,
                    FullStatus = ok.FullStatus + Environment.NewLine + error.FullStatus
                };
            }
            return null;
        }

        private static List<LanralinServiceStatus> m_ServiceStatuses = new List<LanralinServiceStatus>();
    }

    /// <summary>
    /// Only the DataMember fields are serialized. Source is left out and serves only to group
    /// entries for removal.
    /// </summary>
    [DataContract(Namespace = "")]
    public class LanralinServiceStatus
    {
        public LanralinServiceStatus()
        {
        }

        public LanralinServiceStatus(string service, string subService, int priority)
        {
            Service = service;
            SubService = subService;
            Priority = priority;
        }

        /// <summary>
        /// A null status keeps the current one, but Display and FullStatus are still overwritten,
        /// even with null. A real change of status is logged with the old and new values.
        /// </summary>
        public void SetStatus(string status, string display, string full)
        {
            if (status != null)
            {
                if (status != Status)
                {
                    Logger.WriteInfo("AceServiceStatus {0}:{1} changed status from {2} to {3}", new object[] { Service, SubService, Status, status });
                    m_StatusChangeLogTime = DateTime.UtcNow;
                }
                Status = status;
            }
            Display = display;
            FullStatus = full;
        }

        public string Source;

        [DataMember]
        public string Service;

        [DataMember]
        public string SubService;

        [DataMember]
        public int Priority;

        [DataMember]
        public string Status = "Unknown";

        [DataMember]
        public string Display;

        [DataMember]
        public string FullStatus;

        private DateTime m_StatusChangeLogTime = DateTime.MinValue;
    }
}
