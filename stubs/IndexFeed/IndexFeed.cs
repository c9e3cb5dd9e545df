// Stand-in for the exchange's report of the indices' rates, which cannot be had here. The core's index provider
// (IndexProvider) reads it over HTTP from its Indx Url setting and takes a row per index (IndexResponseJs).
// It listens on 127.0.0.1 and answers every GET with the report: the content of a JSON file
//   {"report_type": "...", "rows": [{"IndexID": "142", "TradeDate": "...", "time": "...", "lastIndexRate": "...",
//    "Change": "...", "IndexTradingRateType": "..."}, ...]}
// read again for every request, so a changed file gives new rates.
//   IndexFeed.exe [port [file]]     (port 17400, file indices.json beside the program by default)
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace IndexFeed
{
    public class IndexFeedServer
    {
        readonly string m_File;
        readonly HttpListener m_Listener = new HttpListener();

        public IndexFeedServer(int port, string file)
        {
            m_File = file;
            Url = string.Format("http://127.0.0.1:{0}/", port);
            m_Listener.Prefixes.Add(Url);
        }

        /// <summary>The address the report is served at.</summary>
        public string Url { get; private set; }

        public void Start()
        {
            m_Listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "index feed" }.Start();
        }

        public void Stop()
        {
            m_Listener.Close();
        }

        void Serve()
        {
            while (m_Listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = m_Listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                byte[] body = Encoding.UTF8.GetBytes(File.ReadAllText(m_File));
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        }

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 17400;
            string file = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "indices.json");
            var server = new IndexFeedServer(port, file);
            server.Start();
            Console.WriteLine("index feed at {0} from {1}", server.Url, file);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
