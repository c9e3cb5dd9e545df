using System.Text;
using System.Net;
using System.IO;

using Solvelin.Ace;

namespace Solvelin.Ace.YahooProvider
{
    /// <summary>
    /// Holds everything one asynchronous download needs between callbacks: the bytes just read, the
    /// text gathered so far, the request and response, and the fetcher and caller data to hand back
    /// when done.
    /// </summary>
    public class RequestState
    {
        /// <summary>
        /// Size of each chunk read from the response: 10 * 1024 = 10240 bytes. The buffer is
        /// allocated once per state and reused for every read.
        /// </summary>
        public const int BufferSize = 10 * 1024;

        /// <summary>
        /// The repsonse string fetched from the server.
        /// </summary>
        private StringBuilder m_Data;

        /// <summary>
        /// The buffer memory.
        /// </summary>
        private byte[] m_ReadBuffer;

        private HttpWebRequest m_Request;

        private HttpWebResponse m_Response;

        private YahooFetcher m_Owner;

        private object m_UserData;

        /// <summary>
        /// Create the request state object.
        /// </summary>
        public RequestState(YahooFetcher owner, object userData)
        {
            m_Data = new StringBuilder();
            m_ReadBuffer = new byte[BufferSize];
            // Request starts null and is set once the web request is created; Response likewise
            // stays null until a response arrives.
            m_Request = null;
            m_Owner = owner;
            m_UserData = userData;
        }

        /// <summary>
        /// The repsonse string.
        /// </summary>
        public StringBuilder Data
        {
            get
            {
                return m_Data;
            }
        }

        /// <summary>
        /// The read buffer (i.e. the destination of information).
        /// </summary>
        public byte[] ReadBuffer
        {
            get
            {
                return m_ReadBuffer;
            }
        }

        /// <summary>
        /// The web request created for this stream
        /// </summary>
        public HttpWebRequest Request
        {
            get
            {
                return m_Request;
            }
            set
            {
                m_Request = value;
            }
        }

        /// <summary>
        /// The web response recieved
        /// </summary>
        public HttpWebResponse Response
        {
            get
            {
                return m_Response;
            }
            set
            {
                m_Response = value;
            }
        }

        /// <summary>
        /// The response stream created from the web response
        /// </summary>
        public Stream ResponseStream
        {
            get
            {
                // Before a response has been received there is no stream to read, so callers get
                // null instead of an exception.
                if (m_Response == null)
                {
                    return null;
                }
                else
                {
                    return m_Response.GetResponseStream();
                }
            }
        }

        public YahooFetcher Owner
        {
            get
            {
                return m_Owner;
            }
        }

        public object UserData
        {
            get
            {
                return m_UserData;
            }
        }
    }
}
