/*
 * A single-instance, multi-threaded WCF service answers spreadsheet real-time-data requests. Each
 * call turns the sid into a token, gets or creates a per-user SpreadFuncsExecuter keyed by the
 * token id, and evaluates one or many functions through GetData, which blanks unsupported errors.
 * It also keeps per-operation call counters for IHaveCounters, plus call, row and time totals that
 * a timer clears every minute and GetStatus(XmlDocument) reports as per-second averages.
 * RemoveUser drops a user's cached executer.
 */
using Lanralin;
using Lanralin.Core.SpreadSheet;
using LorroRix;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Xml;

namespace Lanralin.Core
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple), ErrorHandlerBehavior(typeof(ServiceErrorHandler))]
    public class SpreadService : ISpreadService, IHaveCounters
    {
        public const string Name = "Lanralin/Core/LanralinSpread";
        public static readonly SpreadService Instance;

        /// <summary>
        /// Keyed by token id rather than the raw sid; GetFuncExec and RemoveUser lock the
        /// dictionary object itself.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, SpreadFuncsExecuter> m_Spreads; // sid -> spread

        private DateTime m_StatsStartTime = DateTime.Now;
        private int m_TotalCalls;
        private int m_TotalRows;
        private int m_TotalAceStatRows;
        private int m_TotalTimeMs;

        private System.Threading.Timer m_Timer;

        enum Cnt
        {
            Rtd,
            RtdList,
            GetStatus
        }

        /// <summary>
        /// Indexed by the Cnt value, so this array and m_CntNames line up position by position.
        /// </summary>
        private int[] m_Cnt = new int[Enum.GetValues(typeof(Cnt)).Length]; // initial values are zero
        private string[] m_CntNames = Enum.GetNames(typeof(Cnt));

        static SpreadService()
        {
            Instance = new SpreadService();
        }

        private SpreadService()
        {
            m_Spreads = new Dictionary<string, SpreadFuncsExecuter>();
            int intervalMs = 60000; // 60s
            // The first clearing fires 60 s after construction and then every 60 s on a
            // thread-pool thread, so the averages cover at most about the last minute.
            m_Timer = new System.Threading.Timer(ClearStatsTimer, null, intervalMs, intervalMs);
            ResetCounters();
        }

        private void ClearStatsTimer(object state)
        {
            m_TotalCalls = 0;
            m_TotalRows = 0;
            m_TotalAceStatRows = 0;
            m_TotalTimeMs = 0;
            m_StatsStartTime = DateTime.Now;
        }

        private Token GetSecuredToken(string sid, out string err)
        {
            // An empty sid from a local client gets the internal core token instead: null if none
            // exists (err stays null), or null with the expired-token error string.
            if(sid == "" && SecurityManager.IsLocalClient())
            {
                err = null;
                var token = NorvaNoServer.Instance.SecurityManager.InternalCoreToken;
                if(token != null)
                {
                    if(token.Expired)
                    {
                        err = "!error!tkn!token expired";
                        return null;
                    }
                }
                return token;
            }
            return NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out err);
        }
        private SpreadSheet.SpreadFuncsExecuter GetFuncExec(string sid)
        {
            try
            {
                lock(m_Spreads)
                {
                    SpreadFuncsExecuter spread = null;
                    // Created lazily on the first request for an id and reused afterwards; the
                    // lock keeps two concurrent first calls from adding the same key twice.
                    if(!m_Spreads.TryGetValue(sid, out spread))
                    {
                        spread = new SpreadFuncsExecuter(NorvaNoServer.Instance, sid);
                        m_Spreads.Add(sid, spread);
                    }
                    return spread;
                }
            }            
            catch(Exception e)
            {
                Logger.WriteCritical(e.Message);
                throw e;
            }
        }

        public string Rtd(string sid, string topic, string cellContext, string[] args)
        {
            IncrementCounter(Cnt.Rtd);

            string err;
            var token = GetSecuredToken(sid, out err);
            // On failure the error text is returned as the cell value; with a null token and no
            // error that value is null.
            if(token == null || !string.IsNullOrEmpty(err))
                return err;

            var spread = GetFuncExec(token.Id);
            if(spread == null)
                return null;

            return GetData(spread, topic, cellContext, args);
        }

        public string[] RtdList(string sid, SpreadFuncInfo[] funcs)
        {
            IncrementCounter(Cnt.RtdList);

            if(funcs == null || funcs.Length == 0)
                return null;

            string err = null;
            var token = GetSecuredToken(sid, out err);
            // The error comes back as a one-element array, not as one entry per requested
            // function.
            if(token == null || !string.IsNullOrEmpty(err))
                return new string[] { err };

            var stopwatch = new ExecutionStopwatch();
            stopwatch.Start();
            // m_TotalCalls and the elapsed time count only RtdList calls that passed
            // authentication; Rtd calls are not included.
            m_TotalCalls++;
            var spread = GetFuncExec(token.Id);
            if(spread == null)
                return null;

            var res = new string[funcs.Length];
            for(int i = 0; i < funcs.Length; i++)
            {
                var f = funcs[i];
                m_TotalRows++;
                if(f != null && f.FuncName != null && f.FuncName == (rx_i)"^acestat$")
                    m_TotalAceStatRows++;
                // A null entry yields null at the same index, so the results stay aligned with
                // funcs.
                res[i] = f != null ? GetData(spread, f.FuncName, f.CellContext, f.Args) : null;
            }
            stopwatch.Stop();
            m_TotalTimeMs += stopwatch.RealElapsed.Milliseconds;

            return res;
        }
        /// <summary>
        /// RtdList of the request's functions (the form of the call the HTTP clients use).
        /// </summary>
        public string[] RtdListEx(string sid, SpreadFuncRequest req)
        {
            // A null request becomes null functions, which RtdList answers with null.
            return RtdList(sid, req == null ? null : req.Functions);
        }
        public string GetStatus(string sid)
        {
            IncrementCounter(Cnt.GetStatus);

            string err;
            var token = GetSecuredToken(sid, out err);
            if(token == null || !string.IsNullOrEmpty(err))
                return err;
            // An empty string means the sid is valid.
            return "";
        }

        private string GetData(SpreadSheet.SpreadFuncsExecuter spread, string funcName, string cellContext, string[] args)
        {
            if(String.IsNullOrEmpty(funcName))
                return null;

            var data = spread.GetFuncData(funcName, cellContext, args);
            if(data == null)
                return null;

            if(data is FarPoint.CalcEngine.CalcError) // Does not supoprt this error type
                return "";

            // Core error strings are blanked unless CoreResult.IsNic accepts them, so only that
            // kind of error reaches the client.
            var s = data.ToString();
            if(CoreResult.IsCoreError(s) && !CoreResult.IsNic(s))
                return ""; // did not support this error

            return s;
        }

        public void RemoveUser(string userId)
        {
            lock(m_Spreads)
            {
                if(m_Spreads.ContainsKey(userId))
                    m_Spreads.Remove(userId);
            }
        }

        public System.Xml.XmlElement GetStatus(System.Xml.XmlDocument doc)
        {
            var root = doc.CreateElement("Spread");
            if(m_Spreads == null)
                return root;

            root.SetAttribute("TotalSpreads", m_Spreads.Count.ToString());

            // Integer division: 50 calls over 60 s gives 0, and 120 calls over 60 s gives 2;
            // returning early at 0 s avoids dividing by zero.
            int sec = (int) (DateTime.Now - m_StatsStartTime).TotalSeconds;
            if(sec == 0)
                return root;

            root.SetAttribute("AvgCallsPerSec", (m_TotalCalls / sec).ToString());
            root.SetAttribute("AvgRowsPerSec", (m_TotalRows / sec).ToString());
            root.SetAttribute("AvgAceStatPerSec", (m_TotalAceStatRows / sec).ToString());

            return root;
        }
        private void IncrementCounter(Cnt c)
        {
            // Interlocked keeps increments from concurrent calls from being lost.
            System.Threading.Interlocked.Increment(ref m_Cnt[(int)c]);
        }

        public List<Tuple<string, int>> GetCounters()
        {
            var list = new List<Tuple<string, int>>();
            // Pairs each Cnt name with its current count, for example ("Rtd", 3).
            for(int i = 0; i < m_Cnt.Length; i++)
                list.Add(new Tuple<string, int>(m_CntNames[i], m_Cnt[i]));
            return list;
        }
        public void ResetCounters()
        {
            for(int i = 0; i < m_Cnt.Length; i++)
                m_Cnt[i] = 0;
        }
    }
}
