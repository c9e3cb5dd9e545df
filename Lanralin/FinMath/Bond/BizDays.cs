/*
 * Decides whether a date is a business day from two maps: a per-weekday flag map, in which every
 * weekday starts as a business day, and a sorted map of holiday dates with descriptions.
 * LoadFromXml clears the flags of the listed weekend days and adds holidays. IsBizDay combines
 * both maps, and GetPrevBizDay walks backward using it. The copy constructor copies both maps
 * entry by entry.
 */
using System.Collections.Generic;
using System.Xml;

namespace Lanralin.FinMath.Bond
{
    public class BizDays
    {
        #region Data Members
        private Dictionary<System.DayOfWeek, bool> m_WeekBDays =
        new Dictionary<System.DayOfWeek, bool>();
        private SortedDictionary<System.DateTime, string> m_Holidays = new SortedDictionary<System.DateTime, string>();
        #endregion Data Members

        #region Properties
        public string Name { get; set; }
        #endregion Properties


        #region Construction
        public BizDays()
        {
            foreach (System.DayOfWeek day in System.Enum.GetValues(typeof(System.DayOfWeek)))
            {
                m_WeekBDays.Add(day, true);
            }
        }

        /// <summary>
        /// A null source leaves both maps empty, after which IsBizDay throws for every date.
        /// </summary>
        public BizDays(BizDays bz)
        {
            if (bz == null)
            {
                return;
            }
            foreach (System.DayOfWeek day in bz.m_WeekBDays.Keys)
            {
                m_WeekBDays.Add(day, bz.m_WeekBDays[day]);
            }
            foreach (System.DateTime date in bz.m_Holidays.Keys)
            {
                m_Holidays.Add(date, bz.m_Holidays[date]);
            }
        }
        #endregion Construction

        #region Functions
        public bool IsBizDay(System.DateTime dt)
        {
            bool day_isbiz;
            if (!m_WeekBDays.TryGetValue(dt.DayOfWeek, out day_isbiz))
            {
                throw new CoupException($"Bizday: day was not found ({dt.DayOfWeek})");
            }

            //before 2026, when Sunday is marked as weekend, Sunday counts as a business day and Friday does not
            if (dt.Year < 2026 && m_WeekBDays.ContainsKey(System.DayOfWeek.Sunday) && !m_WeekBDays[System.DayOfWeek.Sunday])
            {
                if (dt.DayOfWeek == System.DayOfWeek.Sunday)
                    day_isbiz = true;

                if (dt.DayOfWeek == System.DayOfWeek.Friday)
                    day_isbiz = false;
            }

            if (!day_isbiz)
            {
                return false;
            }

            // Holidays are matched on dt.Date, so the time of day is ignored and a key matches
            // only if it has no time part.
            return !m_Holidays.ContainsKey(dt.Date);
        }

        /// <summary>
        /// Returns the nearest business day strictly before dt, keeping dt's time of day; if no
        /// weekday is a business day, the loop never ends.
        /// </summary>
        public System.DateTime GetPrevBizDay(System.DateTime dt)
        {
            System.DateTime prev = dt.AddDays(-1);
            while (!IsBizDay(prev))
            {
                prev = prev.AddDays(-1);
            }
            return prev;
        }

        public void LoadFromXml(XmlElement xmlElement)
        {
            if (xmlElement == null)
            {
                throw new CoupException("BizDays: LoadFromXml");
            }
            // Day names are parsed case-insensitively; an unknown name makes Enum.Parse throw, and
            // a missing day child gives a null reference.
            foreach (XmlElement weekend in xmlElement.SelectNodes("weekend"))
            {
                System.DayOfWeek day =
                    (System.DayOfWeek)System.Enum.Parse(typeof(System.DayOfWeek), weekend["day"].InnerText, true);

                if (!m_WeekBDays.ContainsKey(day))
                {
                    throw new CoupException("BizDays: LoadFromXml");
                }

                m_WeekBDays[day] = false;
            }
            foreach (XmlNode node in xmlElement.SelectNodes("rec"))
            {
                if (node.NodeType == XmlNodeType.Element)
                {
                    XmlElement rec = (XmlElement)node;
                    // Records whose date fails to parse are skipped; a date already present makes
                    // Add throw.
                    if (DateTimeParser.TryParseExact(rec["date"].InnerText, out System.DateTime date))
                    {
                        string desc = rec["desc"].InnerText;
                        m_Holidays.Add(date, desc);
                    }
                }

            }
        }
        #endregion Functions
    }
}
