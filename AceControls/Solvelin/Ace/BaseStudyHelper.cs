/*
 * Keeps a reference-counted registry of the historic data kinds each symbol needs, built from the
 * studies shown on charts, and raises events when a symbol and kind pair first appears,
 * disappears, or the whole registry is rebuilt. A study counts only when IsStudyReqItemData
 * accepts it. Its first parameter's value becomes the symbol, and its name, mapped through
 * IdToHistoricDataKind, becomes the data kind. Adds and removes of the same pair balance each
 * other through a per-entry count, so AddStudy fires only for a new pair and RemoveStudy only when
 * the count drops below one. Every read and write of the dictionary happens inside a TimedLock on
 * it, and add events are raised after that lock section has ended.
 */
using System;
using System.Collections.Generic;
using Lanralin;

using Lanralin.Core;

using Solvelin.Ace.UI;

namespace Solvelin.Ace
{
    /// <summary>
    /// Handler signature shared by AddStudy and RemoveStudy; the args carry the symbol and data
    /// kind whose registration appeared or disappeared.
    /// </summary>
    public delegate void StudyHelperEventHandler(Object sender, StudyHelperArgs e);

    /// <summary>
    /// This class manages studies against items. It helps ACE know when to
    /// request additional data for charts.
    /// </summary>
    public class BaseStudyHelper
    {
        /// <summary>
        /// One data kind wanted for a symbol, paired with the number of registrations not yet
        /// balanced by a removal.
        /// </summary>
        private class SqlDataKindInf
        {
            public HistSqlDataKind DataKind;
            /// <summary>
            /// Starts at 1 when the entry is created, and the entry is dropped from its list once
            /// this falls below 1.
            /// </summary>
            public int Ref;

            public SqlDataKindInf(int ref0, HistSqlDataKind dk)
            {
                Ref = ref0;
                DataKind = dk;
            }
        }

        /// <summary>
        /// An event that AceControl items can subscribe to
        /// </summary>
        public event StudyHelperEventHandler AddStudy;

        /// <summary>
        /// An event that AceControl items can subscribe to
        /// </summary>
        public event StudyHelperEventHandler RemoveStudy;

        /// <summary>
        /// An event that AceControl items can subscribe to
        /// </summary>
        public event EventHandler TotalRefresh;

        /// <summary>
        /// Historic data requests
        /// </summary>
        private Dictionary<string, List<SqlDataKindInf>> m_RequiredTypes;

        public BaseStudyHelper()
        {
            // Keyed by symbol. A key is present only while its list holds at least one entry,
            // because removal deletes the key as soon as the list empties.
            m_RequiredTypes = new Dictionary<string, List<SqlDataKindInf>>();
        }

        /// <summary>
        /// Builds a new list of the symbol's kinds, in the order they were first registered, so
        /// callers can change it without touching the registry. It returns null, not an empty list,
        /// for an unregistered symbol, and a null symbol makes the dictionary lookup throw.
        /// </summary>
        public List<HistSqlDataKind> GetSymbolRequiredTypes(string symbol)
        {
            using (TimedLock.Lock(m_RequiredTypes))
            {
                List<SqlDataKindInf> l = null;
                if (m_RequiredTypes.TryGetValue(symbol, out l))
                {
                    List<HistSqlDataKind> r = new List<HistSqlDataKind>();
                    for (int i = 0; i < l.Count; i++)
                        r.Add(l[i].DataKind);
                    return r;
                }
                else
                    return null;
            }
        }

        public List<HistSqlDataKind> GetItemRequiredTypes(Item item)
        {
            // A null item gives the same null result as an unregistered symbol.
            if (item == null)
                return null;
            else
                return GetSymbolRequiredTypes(item.Symbol);
        }

        /// <summary>
        /// Copies the keys while holding the lock, so callers can iterate the result after the lock
        /// is released.
        /// </summary>
        public List<string> GetRequiredSymbols()
        {
            List<string> l = new List<string>();
            using (TimedLock.Lock(m_RequiredTypes))
            {
                foreach (string s in m_RequiredTypes.Keys)
                    l.Add(s);
            }
            return l;
        }

        /// <summary>
        /// Does the given study require item data?
        /// </summary>
        public static bool IsStudyReqItemData(BaseStudy bs)
        {
            // A null study is treated as needing no item data, so every add and remove path that
            // starts with this check ignores it.
            if (bs == null)
                return false;
            else
                return bs.IsAceStudy;
        }

        /// <summary>
        /// A change in study value has been signalled
        /// </summary>
        public void ChangeRequiredTypeValue(StudyParamEventArgs e)
        {
            BaseStudy bs = e.Study;
            if (!IsStudyReqItemData(bs)) return;
            // Only a change to the first parameter matters, because that parameter's value is the
            // symbol key.
            if (bs.Params.Count <= 0 || bs.Params[0].Name != e.Param.Name)
                return;
            // When the name maps to Unknown, the remove and add calls below both return without
            // doing anything.
            HistSqlDataKind dk = IdToHistoricDataKind(bs.Name);
            string oldVal = e.OldValue;
            // Moves one registration from the old symbol to the new one. The old symbol comes from
            // the event and the new one is read from the parameter itself. For example, changing a
            // rate study from "A" to "B" decrements ("A", Rate) and then adds ("B", Rate).
            RemoveFromRequiredTypes(oldVal, dk);
            AddToRequiredTypes(bs.Params[0].Value, dk);
        }

        /// <summary>
        /// Adds the study's data kind so that in case new data is necessary a request can be sent out
        /// </summary>
        public void AddToRequiredTypes(BaseStudy bs)
        {
            if (!IsStudyReqItemData(bs)) return;

            // A study without parameters has no symbol, so it is not registered.
            if (bs.Params.Count <= 0)
                return;
            string symbol = bs.Params[0].Value;
            HistSqlDataKind dk = IdToHistoricDataKind(bs.Name);
            AddToRequiredTypes(symbol, dk);
        }

        /// <summary>
        /// Try adding a study.
        /// </summary>
        /// <returns>Whether the call resulted in a state change (i.e. study added)</returns>
        private bool TryAddToRequiredTypes(BaseStudy bs)
        {
            // Uses the same extraction as the public overload but raises no AddStudy event, which
            // suits a bulk rebuild.
            if (!IsStudyReqItemData(bs)) return false;

            if (bs.Params.Count <= 0)
                return false;
            string symbol = bs.Params[0].Value;
            HistSqlDataKind dk = IdToHistoricDataKind(bs.Name);
            return TryAddToRequiredTypes(symbol, dk);
        }
        
        /// <summary>
        /// A repeated add of an existing pair only raises its count, so subscribers hear about each
        /// pair once.
        /// </summary>
        public void AddToRequiredTypes(string symbol, HistSqlDataKind dk)
        {
            if (TryAddToRequiredTypes(symbol, dk))
                OnAddStudy(symbol, dk);
        }

        /// <returns>Whether this call added study</returns>
        private bool TryAddToRequiredTypes(string symbol, HistSqlDataKind dk)
        {
            // An empty symbol or Unknown kind is never stored and reports no change.
            if (string.IsNullOrEmpty(symbol) || dk == HistSqlDataKind.Unknown)
                return false;

            using (TimedLock.Lock(m_RequiredTypes))
            {
                List<SqlDataKindInf> l = null;
                // The first kind registered for a symbol creates its list with a count of 1.
                if (!m_RequiredTypes.TryGetValue(symbol, out l))
                {
                    l = new List<SqlDataKindInf>();
                    l.Add(new SqlDataKindInf(1, dk));
                    m_RequiredTypes.Add(symbol, l);
                    return true;
                }
                else
                {
                    bool added = false;
                    // Entries are appended only when no entry matches, so at most one entry per
                    // kind exists. Here "added" means an existing entry was incremented. For
                    // example, two charts adding ("X", Yield) leave one entry with count 2, and
                    // only the first call returns true.
                    for (int i = 0; i < l.Count; i++)
                    {
                        if (l[i].DataKind == dk)
                        {
                            l[i].Ref++;
                            added = true;
                        }
                    }
                    if (!added)
                    {
                        l.Add(new SqlDataKindInf(1, dk));
                        return true;
                    }
                }
            }
            // Reached when an existing entry was incremented rather than created, so no event
            // follows.
            return false;
        }

        public void RemoveFromRequiredTypes(BaseStudy bs)
        {
            if (!IsStudyReqItemData(bs)) return;

            if (bs.Params.Count <= 0)
                return;
            string symbol = bs.Params[0].Value;
            HistSqlDataKind dk = IdToHistoricDataKind(bs.Name);
            RemoveFromRequiredTypes(symbol, dk);
        }

        public void RemoveFromRequiredTypes(string symbol, HistSqlDataKind dk)
        {
            // Uses the same guard as the add path, so values that could never have been stored are
            // ignored.
            if (string.IsNullOrEmpty(symbol) || dk == HistSqlDataKind.Unknown)
                return;

            List<SqlDataKindInf> l = null;
            bool removed = false;
            using (TimedLock.Lock(m_RequiredTypes))
            {
                // An unregistered symbol has nothing to decrement, and no event is raised.
                if (!m_RequiredTypes.TryGetValue(symbol, out l))
                    return;
                // Only the first matching entry is decremented, and the event is raised, outside
                // the lock, only when its count drops below 1.
                for (int i = 0; i < l.Count; i++)
                {
                    SqlDataKindInf sdki = l[i];
                    if (sdki.DataKind == dk)
                    {
                        // A count of 2 becomes 1, and the entry stays with no event. A count of 1
                        // becomes 0, and the entry is removed.
                        sdki.Ref--;
                        if (sdki.Ref < 1)
                        {
                            l.RemoveAt(i);
                            // Dropping the empty list keeps the key set equal to the symbols that
                            // still need data, so GetRequiredSymbols no longer reports this one.
                            if (l.Count == 0)
                                m_RequiredTypes.Remove(symbol);
                            removed = true;
                        }
                        break;
                    }
                }
            }
            if (removed)
                OnRemoveStudy(symbol, dk);
        }

        /// <summary>
        /// Rebuilds the registry from scratch. It clears under the lock, then re-registers each
        /// study without per-pair events, then raises a single TotalRefresh. Subscribers are
        /// expected to re-read the registry after that. Studies sharing a symbol and kind end up
        /// with counts above 1.
        /// </summary>
        public void TotalRefreshStudies(List<BaseStudy> studies)
        {
            using (TimedLock.Lock(m_RequiredTypes))
            {
                m_RequiredTypes.Clear();
            }
            // A null list leaves the registry empty, and TotalRefresh is still raised.
            if (studies != null)
            {
                for (int i = 0; i < studies.Count; i++)
                    TryAddToRequiredTypes(studies[i]);
            }
            OnTotalRefresh();
        }

        /// <summary>
        /// Compares the id against the StudiesManager name constants in order and returns the first
        /// match. An empty or unmatched id yields Unknown, which every add and remove path treats
        /// as "do not register". Note that ExtraDataStudyName maps to YTM.
        /// </summary>
        public static HistSqlDataKind IdToHistoricDataKind(string id)
        {
            if (string.IsNullOrEmpty(id))
                return HistSqlDataKind.Unknown;
            if (id == StudiesManager.ExtraDataStudyName)
                return HistSqlDataKind.YTM;
            if (id == StudiesManager.RateStudyName)
                return HistSqlDataKind.Rate;
            if (id == StudiesManager.YieldStudyName)
                return HistSqlDataKind.Yield;
            if (id == StudiesManager.IVStudyName)
                return HistSqlDataKind.IV;
            if (id == StudiesManager.DividendStudyName)
                return HistSqlDataKind.Dividends;
            if (id == StudiesManager.OrgRateStudyName)
                return HistSqlDataKind.OrgRate;
            if (id == StudiesManager.DurationStudyName)
                return HistSqlDataKind.Duration;
            if (id == StudiesManager.HistSpreadStudyName)
                return HistSqlDataKind.HistSpread;
            if (id == StudiesManager.SmartMonyTStudyName)
                return HistSqlDataKind.SmartMonyT;
            if (id == StudiesManager.SmartMonyMStudyName)
                return HistSqlDataKind.SmartMonyM;
            if (id == StudiesManager.SmartMonyFStudyName)
                return HistSqlDataKind.SmartMonyF;
            if (id == StudiesManager.SmartMonyPStudyName)
                return HistSqlDataKind.SmartMonyP;
            if (id == StudiesManager.SmartMonyEStudyName)
                return HistSqlDataKind.SmartMonyE;
            if (id == StudiesManager.SmartMonyNStudyName)
                return HistSqlDataKind.SmartMonyN;
            if (id == StudiesManager.ValueStudyName)
                return HistSqlDataKind.Value;
            if (id == StudiesManager.MarketValueStudyName)
                return HistSqlDataKind.MarketValue;
            if (id == StudiesManager.PERatioStudyName)
                return HistSqlDataKind.PERatio;
            if (id == StudiesManager.PBVRatioStudyName)
                return HistSqlDataKind.PBVRatio;
            if (id == StudiesManager.NavRateStudyName)
                return HistSqlDataKind.NavRate;
            if (id == StudiesManager.RedempRateStudyName)
                return HistSqlDataKind.RedempRate;
            if (id == StudiesManager.ShortWeekBalanceNisKStudyName)
                return HistSqlDataKind.ShortWeekBalanceNisK;
            return HistSqlDataKind.Unknown;
        }

        public static string HistoricDataKindToId(HistSqlDataKind dk)
        {
            // Reverses IdToHistoricDataKind. Unknown and any kind not listed fall through to an
            // empty string.
            switch(dk)
            {
                case HistSqlDataKind.Rate:
                    return StudiesManager.RateStudyName;
                case HistSqlDataKind.Yield:
                    return StudiesManager.YieldStudyName;
                case HistSqlDataKind.IV:
                    return StudiesManager.IVStudyName;
                case HistSqlDataKind.Dividends:
                    return StudiesManager.DividendStudyName;
                case HistSqlDataKind.YTM:
                    return StudiesManager.ExtraDataStudyName;
                case HistSqlDataKind.OrgRate:
                    return StudiesManager.OrgRateStudyName;
                case HistSqlDataKind.Duration:
                    return StudiesManager.DurationStudyName;
                case HistSqlDataKind.HistSpread:
                    return StudiesManager.HistSpreadStudyName;
                case HistSqlDataKind.SmartMonyT:
                    return StudiesManager.SmartMonyTStudyName;
                case HistSqlDataKind.SmartMonyM:
                    return StudiesManager.SmartMonyMStudyName;
                case HistSqlDataKind.SmartMonyF:
                    return StudiesManager.SmartMonyFStudyName;
                case HistSqlDataKind.SmartMonyP:
                    return StudiesManager.SmartMonyPStudyName;
                case HistSqlDataKind.SmartMonyE:
                    return StudiesManager.SmartMonyEStudyName;
                case HistSqlDataKind.SmartMonyN:
                    return StudiesManager.SmartMonyNStudyName;
                case HistSqlDataKind.Value:
                    return StudiesManager.ValueStudyName;
                case HistSqlDataKind.MarketValue:
                    return StudiesManager.MarketValueStudyName;
                case HistSqlDataKind.PERatio:
                    return StudiesManager.PERatioStudyName;
                case HistSqlDataKind.PBVRatio:
                    return StudiesManager.PBVRatioStudyName;
                case HistSqlDataKind.NavRate:
                    return StudiesManager.NavRateStudyName;
                case HistSqlDataKind.RedempRate:
                    return StudiesManager.RedempRateStudyName;
                case HistSqlDataKind.ShortWeekBalanceNisK:
                    return StudiesManager.ShortWeekBalanceNisKStudyName;
                default:
                    return string.Empty;
            }
        }

        #region Events

        private void OnAddStudy(string symbol, HistSqlDataKind dk)
        {
            // Rechecks Unknown here, so no path can announce a pair that was never stored, and the
            // event is skipped when nobody has subscribed.
            if (AddStudy != null && dk != HistSqlDataKind.Unknown)
                AddStudy(this, new StudyHelperArgs(symbol, dk));
        }

        private void OnRemoveStudy(string symbol, HistSqlDataKind dk)
        {
            // Uses the same subscriber and Unknown checks as the add event.
            if (RemoveStudy != null && dk != HistSqlDataKind.Unknown)
                RemoveStudy(this, new StudyHelperArgs(symbol, dk));
        }

        private void OnTotalRefresh()
        {
            // Carries no data. Handlers must query GetRequiredSymbols and GetSymbolRequiredTypes
            // to learn the new state.
            if (TotalRefresh != null)
                TotalRefresh(this, EventArgs.Empty);
        }

        #endregion
    }

    /// <summary>
    /// Payload for AddStudy and RemoveStudy. Both properties are set only in the constructor.
    /// </summary>
    public class StudyHelperArgs
    {
        public StudyHelperArgs(string symbol, HistSqlDataKind dk)
        {
            Symbol = symbol;
            DataKind = dk;
        }

        public string Symbol { get; private set; }

        public HistSqlDataKind DataKind { get; private set; }
    }
}
