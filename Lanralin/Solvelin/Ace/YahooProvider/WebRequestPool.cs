/*
 * Caps how many HTTP requests are open at once with a fixed array of slots, where a null slot is
 * free. GetNewRequest fills the first free slot with a new request, or returns null when every
 * slot is taken. CloseWebRequest frees the slot holding a given request so it can be reused, so
 * each obtained request must be closed. All slot access locks on the slot array through Monitor,
 * releasing it on each return path.
 */
using System.Net;
using System.Threading;
using Lanralin;
using Lanralin.Web;
using Solvelin.Ace;

namespace Solvelin.Ace.YahooProvider
{
    public class WebRequestPool
    {
        private const int DefaultPoolSize = 2;
        private const int DefaultPoolSizeSingle = 20;

        private int m_PoolSize;

        private HttpWebRequest[] m_Requests;

        public static int GetDefaultPoolSize(YahooProvider.DownloadMode dmode)
        {
            // AllItems mode gets 2 slots; every other mode gets 20.
            if (dmode == YahooProvider.DownloadMode.AllItems)
            {
                return DefaultPoolSize;
            }
            else
            {
                return DefaultPoolSizeSingle;
            }
        }

        public WebRequestPool(int poolSize)
        {
            m_PoolSize = poolSize;
            m_Requests = new HttpWebRequest[m_PoolSize];
        }

        /// <summary>
        /// Uses the AllItems size of 2.
        /// </summary>
        public WebRequestPool()
            : this(DefaultPoolSize)
        {
        }

        public int PoolSize
        {
            get
            {
                return m_PoolSize;
            }
        }

        /// <summary>
        /// True only when no slot is free, meaning GetNewRequest would return null.
        /// </summary>
        public bool PoolBusy
        {
            get
            {
                Monitor.Enter(m_Requests);

                for (int i = 0; i < m_PoolSize; i++)
                {
                    if (m_Requests[i] == null)
                    {
                        Monitor.Exit(m_Requests);
                        return false;
                    }
                }

                Monitor.Exit(m_Requests);
                return true;
            }
        }

        public HttpWebRequest GetNewRequest(string url)
        {
            Monitor.Enter(m_Requests);

            for (int i = 0; i < m_PoolSize; i++)
            {
                if (m_Requests[i] == null)
                {
                    HttpWebRequest r = Http.GetHttpWebRequest(url, null);
                    m_Requests[i] = r;

                    Monitor.Exit(m_Requests);

                    return r;
                }
            }

            Monitor.Exit(m_Requests);

            return null;
        }

        public void CloseWebRequest(HttpWebRequest wr)
        {
            Monitor.Enter(m_Requests);
            for (int i = 0; i < m_PoolSize; i++)
            {
                // Matches by reference, so only the exact instance returned by GetNewRequest frees
                // its slot.
                if (m_Requests[i] == wr)
                {
                    m_Requests[i] = null;

                    Monitor.Exit(m_Requests);
                    return;
                }
            }
            Monitor.Exit(m_Requests);

            // Reached when the request is in no slot, including a second close of the same
            // request; the pool is left unchanged.
            AceLogger.WriteError("Yahoo WebReq pool: closing request failed because it is not part of the pool");
        }
    }
}
