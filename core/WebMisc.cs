using Lanralin;
using System;
using System.Collections.Generic;
using System.Net.Cache;
using System.ServiceModel;
using LorroRix;

namespace Lanralin.Core
{
    // this is wrapped in the interface for bwtter separation
    // normally multiple concurrency should fit ot note that the ItemUrl conbstructs new shit on the fly and dont access internal shit! 
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, MaxItemsInObjectGraph = 1048576), ErrorHandlerBehavior(typeof(ServiceErrorHandler))]
    public class WebMisc : IWebMisc, IHaveCounters
    {
        public const string Name = "Lanralin/Core/LanralinWebMisc";
        /// <summary>
        /// One shared instance serves concurrent calls, so counters are updated with Interlocked.
        /// </summary>
        public static readonly WebMisc Instance;

        enum Cnt
        {
            ItemUrl
        }

        // Init to zero
        private int[] m_Cnt = new int[Enum.GetValues(typeof(Cnt)).Length];
        private string[] m_CntNames = Enum.GetNames(typeof(Cnt));

        static WebMisc()
        {
            Instance = new WebMisc();
        }

        private WebMisc()
        {
            ResetCounters();
        }

        public string ItemUrl(string sid, string itemid, string srvkind, string context)
        {
            // Counted before the token check, so rejected calls are counted too.
            IncrementCounter(Cnt.ItemUrl);

            // Security check could move to server class but not for now... the server does not factor sid
            string err;
            // There is no empty-sid local path here; every caller needs a valid session token.
            var token = NorvaNoServer.Instance.SecurityManager.GetSecuredToken(sid, out err);
            // On failure the error text is returned in place of a URL.
            if(token == null || !string.IsNullOrEmpty(err))
                return err;

            // The token Id, not the raw sid, is passed on.
            return NorvaNoServer.Instance.GetItemUrl(token.Id, itemid, srvkind, context);
        }

        private void IncrementCounter(Cnt c)
        {
            System.Threading.Interlocked.Increment(ref m_Cnt[(int) c]);
        }

        public List<Tuple<string, int>> GetCounters()
        {
            var list = new List<Tuple<string, int>>();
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
