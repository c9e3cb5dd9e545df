/*
 * Keeps a process-wide list of service statuses ordered by ascending Priority and guarded by
 * locking the list itself. Services add entries, look them up by service and sub-service, and
 * remove them by source. GetSystemStatus reduces the list to one status using a fixed order of
 * severity.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanralin
{
    public static class LanralinSystemStatus
    {
        static public List<LanralinServiceStatus> ServiceStatuses { get { return m_ServiceStatuses; } }
        static List<LanralinServiceStatus> m_ServiceStatuses = new List<LanralinServiceStatus>();

        public static void AddServiceStatus(LanralinServiceStatus status)
        {
            lock(m_ServiceStatuses)
            {
                m_ServiceStatuses.Add(status);
                // The list is re-sorted in place after each add, so callers holding ServiceStatuses
                // keep the same list and the lock object it shares.
                var sorted = m_ServiceStatuses.OrderBy(x => x.Priority).ToList();
                // OrderBy is a stable sort, so entries with equal Priority keep their insertion
                // order and a new entry lands after existing ones of the same Priority.
                m_ServiceStatuses.Clear();
                m_ServiceStatuses.AddRange(sorted);
            }
        }

        public static LanralinServiceStatus GetServiceStatus(string service, string subService)
        {
            lock (m_ServiceStatuses)
            {
                // Returns the first match in Priority order; names are compared with ==, which is
                // ordinal and case-sensitive.
                foreach (var ss in m_ServiceStatuses)
                {
                    if (ss.Service == service && ss.SubService == subService)
                        return ss;
                }
            }
            return null;
        }

        public static void RemoveServiceStatusBySource(string source)
        {
            lock(m_ServiceStatuses)
            {
                for (int i = 0; i < m_ServiceStatuses.Count; i++)
                {
                    if (m_ServiceStatuses[i].Source != source)
                        continue;
                    m_ServiceStatuses.RemoveAt(i);
                    // Steps back so the element shifted into position i by RemoveAt is not
                    // skipped.
                    i--;
                }
            }
        }

        /// <summary>
        /// An error with Priority below 10 wins at once; since the list is ascending, that is the
        /// first error met. Otherwise warning beats maintain, maintain beats unknown, and unknown
        /// beats ok. The first entry of each of these kinds is kept, but for errors the last one
        /// seen is kept.
        /// </summary>
        public static LanralinServiceStatus GetSystemStatus()
        {

            LanralinServiceStatus sswarning = null;
            LanralinServiceStatus ssok = null;
            LanralinServiceStatus ssunknown = null;
            LanralinServiceStatus sserror = null;
            LanralinServiceStatus ssmaintain = null;

            lock(m_ServiceStatuses)
            {
                foreach(var ss in m_ServiceStatuses)
                {
                    // Status text is matched case-insensitively.
                    switch(ss.Status.ToLower())
                    {
                        case "error":
                            if (ss.Priority < 10) return ss;
                            sserror = ss;
                            break;

                        case "warning":
                            if (sswarning == null)
                            {
                                sswarning = ss;
                            }
                            break;

                        case "unknown":
                            if (ssunknown == null)
                                ssunknown = ss;
                            break;

                        case "maintain":
                            if (ssmaintain == null)
                                ssmaintain = ss;
                            break;

                        case "ok":
                            if (ssok == null)
                                ssok = ss;
                            break;

                        default:
                            // Unrecognised status values are logged and play no part in the
                            // result.
                            AceLogger.WriteError("Unkown System Service Status {0}", ss.Status);
                            break;
                    }
                }
            }
            if (sswarning != null)
                return sswarning;

            if (ssmaintain != null)
                return ssmaintain;

            if (ssunknown != null)
                return ssunknown;

            if (ssok != null)
            {
                // An ok entry and an error of Priority 10 or more merge into "OK*": ok "Db"/"Main"
                // with error "Mail"/"Smtp" gives Service "Db:Mail" and SubService "Main:Smtp".
                if (sserror != null)
                {
                    LanralinServiceStatus res = new LanralinServiceStatus();
                    res.Service = ssok.Service + ":" + sserror.Service;
                    res.SubService = ssok.SubService + ":" + sserror.SubService;
                    res.Priority = ssok.Priority;
                    res.Status = "OK*";
                    res.Display = ssok.Display + Environment.NewLine + sserror.Display;
                    res.FullStatus = ssok.FullStatus + Environment.NewLine + sserror.FullStatus;
                    return res;
                }
                return ssok;
            }
            // Null when the list is empty or holds only errors of Priority 10 or more and
            // unrecognised statuses.
            return null;
        }
    }
}
