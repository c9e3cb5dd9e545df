/*
 * Serves history-data endpoints as one concurrently used instance. Each call checks the session,
 * counts the call, and passes the request on to HistRequestManager. Methods without the X suffix
 * call the same manager methods and convert each HistDataResponseX into the older HistDataResponse
 * shape. Multi-request methods keep one running total of returned values, capped at
 * m_MaxRetrievedPoints, and cut values from the end of the response that crosses the cap. The
 * class also keeps HistRequestInfo records per user and per request in a two-level concurrent
 * dictionary. Through IHaveCounters it exposes per-call counters that are updated with interlocked
 * increments.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ServiceModel.Web;
using Lanralin.Collections;

namespace Lanralin.Core
{
    /// <summary>
    /// MaxItemsInObjectGraph sets the WCF limit on how many objects one serialized message may
    /// contain, which bounds how large a returned value list can be.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, MaxItemsInObjectGraph = 1048576)]
    [ErrorHandlerBehavior(typeof(ServiceErrorHandler))]
	public class LanralinHistService : ILanralinHistService, IHaveCounters
	{
		public static readonly LanralinHistService Instance = new LanralinHistService();
		public const string Name = "Lanralin/Core/LanralinHist";

		enum Cnt { GetHistData, GetHistDataTimeout, GetKnownRate, MultiGetHistData, GetHistDataX = 0, GetHistDataTimeoutX = 0, MultiGetHistDataX = 0 };

		/// <summary>
		/// Call counters are indexed by (int)Cnt. They change only through Interlocked.Increment
		/// and ResetCounters.
		/// </summary>
		int[] m_Cnt = new int[Enum.GetValues(typeof(Cnt)).Length];
		string[] m_CntNames = Enum.GetNames(typeof(Cnt));

		internal DSi<WebGetAttribute> m_GetAttributes = new DSi<WebGetAttribute>();
		/// <summary>
		/// Upper bound on the total number of values one multi-request call returns, summed over
		/// all of its responses.
		/// </summary>
		private int m_MaxRetrievedPoints = 15000;
        /// <summary>
        /// The outer key is the user id and the inner key is the request id; see GetHistRequestInfo
        /// and SetHistRequestInfo.
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentDictionary<string, HistRequestInfo>> m_HistRequestInfoDictionary = new ConcurrentDictionary<string, ConcurrentDictionary<string, HistRequestInfo>>();

        #region ClassHistRequestInfo
        
        /// <summary>
        /// Record stored per user and request id, pairing the id with a timestamp that the caller
        /// of SetHistRequestInfo supplies.
        /// </summary>
        public class HistRequestInfo
        {
            public string Id;
            public DateTime SenddAllTime = DateTime.MinValue;

            public HistRequestInfo(string id, DateTime dt)
            {
                Id = id;
                SenddAllTime = dt;
            }
        }

        #endregion

		/// <summary>
		/// The constructor is private, so Instance is the only object. Counters are zeroed once,
		/// here.
		/// </summary>
		private LanralinHistService()
		{
			NorvaNoServer.CollectWebAttributes(typeof (ILanralinHistService),out m_GetAttributes);

            ResetCounters();
		}

        #region Old functions working with old response

        /// <summary>
        /// Copies ID, Error, DataKind and Values into the older response type; a null input gives
        /// null.
        /// </summary>
        private HistDataResponse ConvertToOldHistResponse(HistDataResponseX resp)
        {
            if (resp == null) return null;
            HistDataResponse result = new HistDataResponse();
            result.ID = resp.ID;
            result.Error = resp.Error;
            result.DataKind = resp.DataKind;
            result.Values = resp.Values;
            return result;
        }

        #endregion

        #region Interface implementation

        /// <summary>
        /// A rejected session gets a response that holds only the error. An accepted call is added
        /// to the user's token statistics under the GetHistData counter name before the manager is
        /// asked.
        /// </summary>
        public HistDataResponseX GetHistDataX(string sid,
			string seccode, string datakind, string cycle, string tradeStage,
			DateTime startdt, DateTime enddt)
		{
			HttpSecurity.AllowCrossDomain();
			IncrementCounter(Cnt.GetHistData);

			string error;
			LorroRix.Token token = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out error);
			if (token == null || !string.IsNullOrEmpty(error))
			{
				var resultErr = new HistDataResponseX();
				resultErr.Error = error;
				return resultErr;
			}

			NorvaNoServer.Instance.SecurityManager.AddUserCounterStats(token.Id, m_CntNames[(int)Cnt.GetHistData], 1);

			return HistRequestManager.Instance.GetHistData(
				token.Id, seccode, datakind, cycle, tradeStage, startdt, enddt);
        }

        /// <summary>
        /// Same checks and statistics as GetHistDataX; only the returned shape differs.
        /// </summary>
        public HistDataResponse GetHistData(string sid,
                string seccode, string datakind, string cycle, string tradeStage,
                DateTime startdt, DateTime enddt)
        {
            HttpSecurity.AllowCrossDomain();
            IncrementCounter(Cnt.GetHistData);

            string error;
            LorroRix.Token token = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out error);
            if (token == null || !string.IsNullOrEmpty(error))
            {
                var resultErr = new HistDataResponse();
                resultErr.Error = error;
                return resultErr;
            }

            NorvaNoServer.Instance.SecurityManager.AddUserCounterStats(token.Id, m_CntNames[(int)Cnt.GetHistData], 1);

            var resultX = HistRequestManager.Instance.GetHistData(
                    token.Id, seccode, datakind, cycle, tradeStage, startdt, enddt);
            return ConvertToOldHistResponse(resultX);
        }

        /// <summary>
        /// Unlike GetHistDataX, this calls the manager's timeout variant and records no per-user
        /// statistics.
        /// </summary>
        public HistDataResponseX GetHistDataTimeoutX(string sid,
			string seccode, string datakind, string cycle, string tradeStage,
			DateTime startdt, DateTime enddt)
		{
			HttpSecurity.AllowCrossDomain();
			IncrementCounter(Cnt.GetHistData);

			string error;
			LorroRix.Token token = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out error);
			if (token == null || !string.IsNullOrEmpty(error))
			{
				var resultErr = new HistDataResponseX();
				resultErr.Error = error;
				return resultErr;
			}

			return HistRequestManager.Instance.GetHistDataTimeout(
				token.Id, seccode, datakind, cycle, tradeStage, startdt, enddt);
        }

        public HistDataResponse GetHistDataTimeout(string sid,
                string seccode, string datakind, string cycle, string tradeStage,
                DateTime startdt, DateTime enddt)
        {
            HttpSecurity.AllowCrossDomain();
            IncrementCounter(Cnt.GetHistDataTimeout);

            string error;
            LorroRix.Token token = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out error);
            if (token == null || !string.IsNullOrEmpty(error))
            {
                var resultErr = new HistDataResponse();
                resultErr.Error = error;
                return resultErr;
            }

            var resultX = HistRequestManager.Instance.GetHistDataTimeout(
                    token.Id, seccode, datakind, cycle, tradeStage, startdt, enddt);
            return ConvertToOldHistResponse(resultX);
        }



		/// <summary>
		/// Each request goes to the manager with its own ID. That ID is also set on the response,
		/// so callers can match results to requests.
		/// </summary>
		public MultiHistDataResponseX MultiGetHistDataX(string sid,
			MultiHistDataRequest requests)
		{
			HttpSecurity.AllowCrossDomain();
			IncrementCounter(Cnt.GetHistData);

			var resultCombined = new MultiHistDataResponseX();

			string error;
			LorroRix.Token token = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out error);
			if (token == null || !string.IsNullOrEmpty(error))
			{
				resultCombined.Error = error;
				return resultCombined;
			}

			if (requests == null || requests.Requests == null)
			{
				resultCombined.Error = CoreResult.InvalidParameters.ToString();
				return resultCombined;
			}

			NorvaNoServer.Instance.SecurityManager.AddUserCounterStats(token.Id, m_CntNames[(int)Cnt.GetHistData], 1);

			int cnt = 0;
			var responses = new List<HistDataResponseX>();
			for (int i=0; i<requests.Requests.Length; i++)
			{
				HistDataRequest req = requests.Requests[i];
				var result = HistRequestManager.Instance.GetHistData(
					token.Id, req.Seccode, req.DataKind, req.Cycle, req.TradeStage, req.StartDt, req.EndDt, req.ID);
				result.ID = req.ID;

				// Trimming keeps the batch total at or below m_MaxRetrievedPoints. With 10000
				// values already counted and 8000 returned, 3000 are cut from the end, leaving
				// 5000, and cnt reaches 15000. Every later response is then cut to zero values but
				// still included.
				if (cnt + result.Values.Count > m_MaxRetrievedPoints)
				{
					int toRemoveCnt = cnt + result.Values.Count - m_MaxRetrievedPoints;
					result.Values.RemoveRange(result.Values.Count - toRemoveCnt, toRemoveCnt);
				}

				responses.Add(result);
				cnt += result.Values.Count;
			}

			resultCombined.Error = string.Empty;
			resultCombined.Responses = responses.ToArray();
			return resultCombined;
        }

        /// <summary>
        /// Same capping loop as MultiGetHistDataX, but each response is converted to the older type
        /// after trimming.
        /// </summary>
        public MultiHistDataResponse MultiGetHistData(string sid,
                MultiHistDataRequest requests)
        {
            HttpSecurity.AllowCrossDomain();
            IncrementCounter(Cnt.MultiGetHistData);

            var resultCombined = new MultiHistDataResponse();

            string error;
            LorroRix.Token token = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out error);
            if (token == null || !string.IsNullOrEmpty(error))
            {
                resultCombined.Error = error;
                return resultCombined;
            }

            if (requests == null || requests.Requests == null)
            {
                resultCombined.Error = CoreResult.InvalidParameters.ToString();
                return resultCombined;
            }

            NorvaNoServer.Instance.SecurityManager.AddUserCounterStats(token.Id, m_CntNames[(int)Cnt.MultiGetHistData], 1);

            int cnt = 0;
            var responses = new List<HistDataResponse>();
            for (int i = 0; i < requests.Requests.Length; i++)
            {
                HistDataRequest req = requests.Requests[i];
                var resultX = HistRequestManager.Instance.GetHistData(
                    token.Id, req.Seccode, req.DataKind, req.Cycle, req.TradeStage, req.StartDt, req.EndDt, req.ID);
                resultX.ID = req.ID;

                if (cnt + resultX.Values.Count > m_MaxRetrievedPoints)
                {
                    int toRemoveCnt = cnt + resultX.Values.Count - m_MaxRetrievedPoints;
                    resultX.Values.RemoveRange(resultX.Values.Count - toRemoveCnt, toRemoveCnt);
                }

                responses.Add(ConvertToOldHistResponse(resultX));
                cnt += resultX.Values.Count;
            }

            resultCombined.Error = string.Empty;
            resultCombined.Responses = responses.ToArray();
            return resultCombined;
        }

		/// <summary>
		/// Only seccode, cycle, tradeStage and the date range reach the manager.
		/// </summary>
		public AggTradesResponse GetAggTrades(string sid,
			string seccode, string datakind, string cycle, string tradeStage,
			DateTime startdt, DateTime enddt)
		{
			HttpSecurity.AllowCrossDomain();
			IncrementCounter(Cnt.GetHistData);

			string error;
			LorroRix.Token token = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out error);
			if (token == null || !string.IsNullOrEmpty(error))
			{
				var resultErr = new AggTradesResponse();
				resultErr.Error = error;
				return resultErr;
			}

			NorvaNoServer.Instance.SecurityManager.AddUserCounterStats(token.Id, m_CntNames[(int)Cnt.GetHistData], 1);

			return HistRequestManager.Instance.GetAggTrades(
				token.Id, seccode, cycle, tradeStage, startdt, enddt);
		}

		/// <summary>
		/// A batch with a null request list gets an InvalidParameters error and adds no per-user
		/// statistics.
		/// </summary>
		public MultiAggTradesResponse MultiGetAggTrades(string sid,
			MultiHistDataRequest requests)
		{
			HttpSecurity.AllowCrossDomain();
			IncrementCounter(Cnt.MultiGetHistData);

			var resultCombined = new MultiAggTradesResponse();

			string error;
			LorroRix.Token token = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out error);
			if (token == null || !string.IsNullOrEmpty(error))
			{
				resultCombined.Error = error;
				return resultCombined;
			}

			if (requests == null || requests.Requests == null)
			{
				resultCombined.Error = CoreResult.InvalidParameters.ToString();
				return resultCombined;
			}

			NorvaNoServer.Instance.SecurityManager.AddUserCounterStats(token.Id, m_CntNames[(int)Cnt.MultiGetHistData], 1);

			int cnt = 0;
			var responses = new List<AggTradesResponse>();
			for (int i=0; i<requests.Requests.Length; i++)
			{
				HistDataRequest req = requests.Requests[i];
				var result = HistRequestManager.Instance.GetAggTrades(
					token.Id, req.Seccode, req.Cycle, req.TradeStage, req.StartDt, req.EndDt, req.ID);
				result.ID = req.ID;
				bool isToRemove = false;
				// Uses the same cap as the history batches, but the loop stops once a response is
				// trimmed. Later requests are then neither sent to the manager nor included in the
				// result.
				if (cnt + result.Values.Count > m_MaxRetrievedPoints)
				{
					int toRemoveCnt = cnt + result.Values.Count - m_MaxRetrievedPoints;
					result.Values.RemoveRange(result.Values.Count - toRemoveCnt, toRemoveCnt);
                    isToRemove = true;
				}

                responses.Add(result);
                cnt += result.Values.Count;

                if (isToRemove) break;
			}

			resultCombined.Error = string.Empty;
			resultCombined.Responses = responses.ToArray();
			return resultCombined;
		}

        /// <summary>
        /// Returns the live dictionary itself, so callers share and can change the same state.
        /// </summary>
        public ConcurrentDictionary<string, ConcurrentDictionary<string, HistRequestInfo>> HistRequestInfoDictionary
        {
            get { return m_HistRequestInfoDictionary; }
        }

        /// <summary>
        /// Returns null for an empty request id, an unknown user or an unknown request. A null
        /// userId throws from TryGetValue.
        /// </summary>
        public HistRequestInfo GetHistRequestInfo(string userId, string reqid)
        {
            if (string.IsNullOrEmpty(reqid)) return null;
            ConcurrentDictionary<string, HistRequestInfo> userDict = null;
            if (HistRequestInfoDictionary.TryGetValue(userId, out userDict))
            {
                HistRequestInfo histInfo;
                if (userDict.TryGetValue(reqid, out histInfo))
                {
                    return histInfo;
                }
            }
            return null;
        }

        /// <summary>
        /// Empty request ids are ignored. The user's inner dictionary is created on first use, and
        /// a later call with the same request id replaces the stored record.
        /// </summary>
        public void SetHistRequestInfo(string userId, string reqid, HistRequestInfo reqInfo)
        {
            if (string.IsNullOrEmpty(reqid)) return;
            ConcurrentDictionary<string, HistRequestInfo> userDict = null;
            if (!HistRequestInfoDictionary.TryGetValue(userId, out userDict))
            {
                userDict = new ConcurrentDictionary<string, HistRequestInfo>();
                HistRequestInfoDictionary[userId] = userDict;
            }
            userDict[reqid] = reqInfo;
        }

        /// <summary>
        /// Removes the records of all users at once.
        /// </summary>
        public void ClearHistRequestInfo()
        {
            HistRequestInfoDictionary.Clear();
        }

		/// <summary>
		/// On a failed session the error text itself is returned in place of the rate, so callers
		/// get both through the same string.
		/// </summary>
		public string GetKnownRate(string sid,
			string seccode, DateTime date)
		{
			HttpSecurity.AllowCrossDomain();
			IncrementCounter(Cnt.GetKnownRate);

			string error;
			LorroRix.Token token = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out error);
			if (token == null || !string.IsNullOrEmpty(error))
			{
				return error;
			}

			return HistRequestManager.Instance.GetKnownRate(
				token.Id, seccode, date);
		}

		#region LanralinHist utils

		/// <summary>
		/// Lists the URI templates of the WebGet operations collected from ILanralinHistService at
		/// construction. Returns null when the session is invalid.
		/// </summary>
		public string[] GetLanralinHistHelp(string sid)
		{
			HttpSecurity.AllowCrossDomain();

			string error;
			LorroRix.Token token = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out error);
			if (token == null || !string.IsNullOrEmpty(error))
			{
				return null;
			}

			string[] help = new string[m_GetAttributes.Count];

			int cnt = 0;
			foreach (WebGetAttribute getAttr in m_GetAttributes.Values)
			{
				help[cnt++] = getAttr.UriTemplate;
			}
			return help;
        }

        #endregion

        #endregion Interface implementation

        #region IHaveCounters

        /// <summary>
        /// Interlocked keeps increments from concurrent calls on the shared instance from being
        /// lost.
        /// </summary>
        private void IncrementCounter(Cnt c)
        {
            System.Threading.Interlocked.Increment(ref m_Cnt[(int)c]);
        }

        /// <summary>
        /// Pairs each enum name with the counter at the same index.
        /// </summary>
        public List<Tuple<string, int>> GetCounters()
        {
            var list = new List<Tuple<string, int>>();

            for (var i = 0; i < m_Cnt.Length; i++)
            {
                list.Add(new Tuple<string, int>(m_CntNames[i], m_Cnt[i]));
            }
            return list;
        }

        /// <summary>
        /// Sets every counter back to zero.
        /// </summary>
        public void ResetCounters()
        {
            for (var i = 0; i < m_Cnt.Length; i++)
            {
                m_Cnt[i] = 0;
            }
        }

        #endregion IHaveCounters
    }
}
