/*
 * Serves trade-history queries as a single-instance WCF service that handles calls concurrently.
 * Each trade query validates the session id through the security manager, directly or via the
 * method it calls, and returns the error text in the response when that fails. Otherwise it
 * delegates to the history request manager or to the server's trade data. Call counts per method
 * are kept in an array indexed by the private Cnt enum and bumped with Interlocked. The Jack
 * methods page and format the latest trades as string rows, labelling trade stages from a lookup
 * table.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel.Web;
using Lanralin;
using Lanralin.Collections;
using System.ServiceModel;
using System.Threading;
using LorroRix;
using System.Linq;
using System.ServiceProcess;

namespace Lanralin.Core
{
    /// <summary>
    /// One instance serves all calls in parallel, so shared state such as the counters must
    /// tolerate concurrent access.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single,
         ConcurrencyMode = ConcurrencyMode.Multiple, MaxItemsInObjectGraph = 1048576)]
    [ErrorHandlerBehavior(typeof(ServiceErrorHandler))]	
    public class LanralinTradeService : ILanralinTradeService, IHaveCounters
    {
        public static readonly LanralinTradeService Instance = new LanralinTradeService();
        public const string Name = "Lanralin/Core/LanralinTrade";

        internal DSi<WebGetAttribute> m_GetAttributes = new DSi<WebGetAttribute>();
        /// <summary>
        /// Stages missing here, such as REGULAR, are shown by their enum name through
        /// GetTradeStageDesc, and N_A shows as an empty string.
        /// </summary>
        protected Dictionary< TradeStage, string > DictTradeStage = new Dictionary<TradeStage, string>()
        {
            { TradeStage.N_A, "" },
            { TradeStage.THEORITICAL, "תאורטי" },
            { TradeStage.OPENING, "פתיחה" },
            { TradeStage.OPEN, "מסחר" },
            { TradeStage.SUBMISSION, "מכרז נעילה" },
            { TradeStage.CLOSE_TRADE, "נעילה" },
            { TradeStage.BASE, "בסיס" },
            { TradeStage.END_OF_DAY, "סוף יום" },
        };

        private LanralinTradeService()
        {
            NorvaNoServer.CollectWebAttributes(typeof(ILanralinTradeService), out m_GetAttributes);

            ResetCounters();
        }

        /// <summary>
        ///  Get trades
        /// </summary>
        public LanralinTradeExResponse GetTradesEx(string sid, string seccode, int lastcount, string type)
        {
            return GetTradesEx(sid, seccode, lastcount, type, DateTime.MinValue);
        }

        /// <summary>
        /// Caps the total number of trade values one MultiGetTradesEx call returns, summed over all
        /// its requests.
        /// </summary>
        private int m_MaxRetrievedPoints = 5000;

        /// <summary>
        ///  Get trades
        /// </summary>
        public LanralinTradeExResponse GetTradesEx(string sid, string seccode, int lastcount, string type, DateTime lastTradeTime)
        {
            IncrementCounter(Cnt.GetTrades);

            string errorString;
            Token token = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out errorString);
            if (token == null || !string.IsNullOrEmpty(errorString))
            {
                return new LanralinTradeExResponse() { Error = errorString };
            }
            // Per-user usage is recorded only once the token is valid, under the same name as the
            // global counter.
            NorvaNoServer.Instance.SecurityManager.AddUserCounterStats(token.Id, m_CntNames[(int)Cnt.GetTrades], 1);

            return HistRequestManager.Instance.GetTrades(seccode, lastcount, type, lastTradeTime);
        }

        public MultiLanralinTradeExResponse MultiGetTradesEx(string sid, MultiLanralinTradeRequest requests)
        {
            IncrementCounter(Cnt.MultiGetTrades);

            string errorString;
            MultiLanralinTradeExResponse ret = new MultiLanralinTradeExResponse();
            Token token = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out errorString);
            if (token == null || !string.IsNullOrEmpty(errorString))
            {
                ret.Error = errorString;
                return ret;
            }

            if (requests == null || requests.Requests == null)
            {
                ret.Error = CoreResult.InvalidParameters.ToString();
                return ret;
            }

            NorvaNoServer.Instance.SecurityManager.AddUserCounterStats(token.Id, m_CntNames[(int)Cnt.MultiGetTrades], 1);

            int pointsCount = 0;
            List<LanralinTradeExResponse> lstResponses = new List<LanralinTradeExResponse>();
            for (int i = 0; i < requests.Requests.Length; i++)
            {
                var request = requests.Requests[i];

                // Every request is served with a null trade type, and its symbol is copied onto
                // the response so results can be matched to requests.
                var resp = HistRequestManager.Instance.GetTrades(request.Symbol, request.LastCount, null, request.LastTime);
                resp.Symbol = request.Symbol;

                // Excess values are cut from the end of the response. Example: with 4,800 already
                // collected and 300 returned, countToRemove is 100, leaving 200; every later
                // response then comes back empty but is still included.
                if (pointsCount + resp.Values.Count > m_MaxRetrievedPoints)
                {
                    var countToRemove = pointsCount + resp.Values.Count - m_MaxRetrievedPoints;
                    resp.Values.RemoveRange(resp.Values.Count - countToRemove, countToRemove);
                }

                lstResponses.Add(resp);

                pointsCount += resp.Values.Count;
            }

            ret.Error = string.Empty;
            ret.Responses = lstResponses.ToArray();
            
            return ret;
        }

        public OtcTradeResponse GetOtcTrades(string sid, string seccode, int lastcount)
        {
            IncrementCounter(Cnt.GetOtcTrades);

            string errorString;
            OtcTradeResponse ret = new OtcTradeResponse();
            Token token = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out errorString);
            if (token == null || !string.IsNullOrEmpty(errorString))
            {
                ret.Error = errorString;
                return ret;
            }

            try
            {
                CoreError error;
                var trades = NorvaNoServer.Instance.GetOtcTrades(seccode, out error);
                // Both a null error and NoError count as success.
                if (error != null && error != CoreResult.NoError)
                {
                    ret.Error = error.ToString();
                    return ret;
                }

                ret.Error = string.Empty;

                List<OtcTradeInfo> lstInfos = new List<OtcTradeInfo>();
                // Flattens all trade lists into one array; Maxed takes Jumbo from CoreTradeInfo
                // entries and is false for any other kind.
                foreach (var trd in trades)
                    lstInfos.AddRange(trd.GetTradesList().Select(x => new OtcTradeInfo()
                    {
                        Item = x.Item,
                        Time = x.Time,
                        Rate = x.Rate,
                        Volume = x.Volume,
                        Maxed = x as CoreTradeInfo == null ? false : (x as CoreTradeInfo).Jumbo,
                    }));

                ret.Values = lstInfos.ToArray();
                return ret;
            }
            catch (Exception e)
            {
                AceLogger.WriteException(e);
                // Failures are logged and returned in the response with a fixed prefix instead of
                // propagating.
                ret.Error = "!error!OTC!" + e.Message;
                return ret;
            }
        }

        #region Performance counters

        private enum Cnt
        {
            GetTrades,
            MultiGetTrades,
            GetOtcTrades
        }

        /// <summary>
        /// m_CntNames comes from the same enum in the same order, so index i names and counts the
        /// same counter in both arrays.
        /// </summary>
        private int[] m_Cnt = new int[Enum.GetValues(typeof(Cnt)).Length];
        private string[] m_CntNames = Enum.GetNames(typeof(Cnt));

        private void IncrementCounter(Cnt c)
        {
            Interlocked.Increment(ref m_Cnt[(int)c]);
        }

        public List<Tuple<string, int>> GetCounters()
        {
            List<Tuple<string, int>> ret = new List<Tuple<string, int>>();

            for (int i = 0; i < m_Cnt.Length; i++)
            {
                ret.Add(new Tuple<string, int>(m_CntNames[i], m_Cnt[i]));
            }
            return ret;
        }

        public void ResetCounters()
        {
            for (int i = 0; i < m_Cnt.Length; i++)
            {
                m_Cnt[i] = 0;
            }
        }

        #endregion

        #region JsonMethods

        /// <summary>
        /// Returns the newest trades a client has not seen yet. It fetches the last top trades,
        /// newest first, then keeps Total minus lastidx of them, clamped to 0..top. Example: Total
        /// 50, lastidx 47 and top 10 give toKeep 3, the three newest; a lastidx of 50 or more gives
        /// none.
        /// </summary>
        public JackTradeResponse GetJackTopTrades(string sid, string seccode, int top, int lastidx)
        {
            JackTradeResponse ret = GetJackTrades(sid, seccode, 1, top, top);
            var toKeep = ret.Total - lastidx;
            if( toKeep > top )
            {
                toKeep = top;
            }
            if( toKeep < 0 )
            {
                toKeep = 0;
            }
            if( ret.Values.Count > toKeep )
            {
                ret.Values.RemoveRange(toKeep, ret.Values.Count - toKeep);
            }
            return ret;
        }

        public JackTradeResponse GetJackTrades(string sid, string seccode, int page, int pageItems, int top)
        {
            // Runs before the token check, so it applies to error responses too.
            HttpSecurity.AllowCrossDomain();

            JackTradeResponse ret = new JackTradeResponse();
            string errorString;
            Token token = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out errorString);
            if (token == null || !string.IsNullOrEmpty(errorString))
            {
                ret.Error = errorString;
                return ret;
            }

            CoreError error;
            var trades = NorvaNoServer.Instance.GetTrades(seccode, null, out error);
            // Only a null trade container counts as failure; the error is then returned as text.
            if (trades == null)
            {
                ret.Error = error.ToString();
                return ret;
            }

            CoreTradeInfoList list = trades.GetTradesList();

            // Pages count back from the end of the list. Example: 100 trades, page 1, 20 per page
            // and top 0 skip 80 and take 20, the last twenty; a positive top replaces the page
            // size as the take count. A page reaching past the start takes Count modulo pageItems
            // from index 0, so 105 trades on page 6 give the first 5 and 100 trades give none.
            var page_from_last = (list.Count - page * pageItems);
            var res_from = page_from_last;
            var res_to = top > 0 ? top : pageItems;
            if (page_from_last < 0)
            {
                res_from = 0;
                res_to = list.Count % pageItems;
            }

            // Only the selected slice is sorted, newest first. Non-CoreTradeInfo entries show zero
            // trades and the REGULAR stage label.
            var values = from ti in list.Skip(res_from).Take(res_to) orderby ti.Time descending
                         select new string[]
                                    {
                            string.Format( "{0:HH:mm:ss}", ti.Time),
                            string.Format("{0:#,#.00}", ti.Rate),
                            string.Format("{0:0.##}", ti.Volume),
                            string.Format("{0:0.00%}", ti.RateChange),
                            string.Format("{0:0.00%}", ti.PrevRateChange),
                            string.Format("{0:#,#}", ti as CoreTradeInfo == null ? 0: (ti as CoreTradeInfo).Trades),
                            GetTradeStageDesc( (ti is CoreTradeInfo) ? (ti as CoreTradeInfo).TradeStage : TradeStage.REGULAR),
                                    };
            
            ret.Values.AddRange(values);
            // Total is the full trade count, not the number of rows returned; GetJackTopTrades
            // relies on this.
            ret.Total = list.Count;
            return ret;
        }

        private string GetTradeStageDesc( TradeStage ts )
        {
            string desc;
            if (DictTradeStage.TryGetValue(ts, out desc))
                return desc;
            return ts.ToString();
        }

        #endregion
    }
}
