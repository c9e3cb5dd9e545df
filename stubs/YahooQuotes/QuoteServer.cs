// Stand-in for Yahoo's HTTP quote service (finance.yahoo.com/d/quotes.csv), which cannot be had here. The core's
// Yahoo provider (YahooFetcher) downloads its quotes from it through the web proxy that the core's settings
// name (Connection's ProxyUrl, "127.0.0.1:<port>"): it listens on 127.0.0.1 and answers
//   GET http://<host>/d/quotes.csv?f=<tags>&s=<symbols>   (or GET /d/quotes.csv?... when asked directly)
// with one CSV line a symbol: the values of the tags in f (a letter, or a letter and a digit: s symbol, n name,
// l1 last, ...), text quoted, "N/A" where there is none. The quotes come from a CSV file whose first line names
// the tags of its columns, the first being s; it is read again for every request, so a changed file gives new
// quotes. Any other request gets 404.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace YahooQuotes
{
    public class QuoteServer
    {
        readonly string m_QuotesFile;
        readonly TcpListener m_Listener;

        public QuoteServer(int port, string quotesFile)
        {
            m_QuotesFile = quotesFile;
            m_Listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>
        /// The port listened on (a free one when the server was made with port 0).
        /// </summary>
        public int Port
        {
            get { return ((IPEndPoint)m_Listener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            m_Listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "quotes accept" }.Start();
        }

        public void Stop()
        {
            m_Listener.Stop();
        }

        void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = m_Listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                new Thread(() => Serve(client)) { IsBackground = true, Name = "quotes client" }.Start();
            }
        }

        void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    string request = reader.ReadLine();
                    // the headers, up to the empty line
                    for (string h = reader.ReadLine(); !string.IsNullOrEmpty(h); h = reader.ReadLine()) { }
                    Match m = Regex.Match(request ?? "", @"^GET (?:https?://[^/]+)?/d/quotes\.csv\?(\S*) HTTP/");
                    string status = "200 OK", body = "";
                    if (m.Success)
                        body = Quotes(m.Groups[1].Value);
                    else
                        status = "404 Not Found";
                    byte[] b = Encoding.ASCII.GetBytes(body);
                    byte[] head = Encoding.ASCII.GetBytes(string.Format(
                        "HTTP/1.1 {0}\r\nContent-Type: text/csv\r\nContent-Length: {1}\r\nConnection: close\r\n\r\n", status, b.Length));
                    stream.Write(head, 0, head.Length);
                    stream.Write(b, 0, b.Length);
                }
            }
            catch (IOException)
            {
            }
        }

        string Quotes(string query)
        {
            string tags = "", symbols = "";
            foreach (string part in query.Split('&'))
            {
                int eq = part.IndexOf('=');
                if (eq < 0)
                    continue;
                string value = Uri.UnescapeDataString(part.Substring(eq + 1).Replace('+', ' '));
                if (part.StartsWith("f="))
                    tags = value;
                else if (part.StartsWith("s="))
                    symbols = value;
            }
            Dictionary<string, Dictionary<string, string>> quotes = ReadQuotes();
            var sb = new StringBuilder();
            foreach (string symbol in symbols.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Dictionary<string, string> q;
                quotes.TryGetValue(symbol.Trim(), out q);
                var cells = new List<string>();
                foreach (Match t in Regex.Matches(tags, @"[a-z]\d?"))
                {
                    string v;
                    if (t.Value == "s")
                        v = symbol.Trim();
                    else if (q == null || !q.TryGetValue(t.Value, out v) || v.Length == 0)
                        v = "N/A";
                    double d;
                    bool number = v == "N/A" || double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
                    cells.Add(number ? v : "\"" + v.Replace("\"", "\"\"") + "\"");
                }
                sb.Append(string.Join(",", cells)).Append("\r\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// The quotes file: symbol (any case) -> tag -> value.
        /// </summary>
        Dictionary<string, Dictionary<string, string>> ReadQuotes()
        {
            var quotes = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            string[] lines = File.ReadAllLines(m_QuotesFile, Encoding.UTF8);
            if (lines.Length == 0)
                return quotes;
            List<string> tags = SplitCsv(lines[0]);
            for (int i = 1; i < lines.Length; i++)
            {
                List<string> cells = SplitCsv(lines[i]);
                if (cells.Count == 0 || cells[0].Length == 0)
                    continue;
                var q = new Dictionary<string, string>();
                for (int c = 0; c < cells.Count && c < tags.Count; c++)
                    q[tags[c].Trim()] = cells[c];
                quotes[cells[0]] = q;
            }
            return quotes;
        }

        static List<string> SplitCsv(string line)
        {
            var cells = new List<string>();
            foreach (Match m in Regex.Matches(line, "(?:^|,)(\"(?:[^\"]|\"\")*\"|[^,]*)"))
            {
                string v = m.Groups[1].Value;
                if (v.StartsWith("\"") && v.EndsWith("\"") && v.Length > 1)
                    v = v.Substring(1, v.Length - 2).Replace("\"\"", "\"");
                cells.Add(v);
            }
            return cells;
        }
    }

    static class Program
    {
        /// <summary>
        /// YahooQuotes.exe port quotes.csv
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: YahooQuotes.exe <port> <quotes.csv>");
                return 2;
            }
            var server = new QuoteServer(int.Parse(args[0]), Path.GetFullPath(args[1]));
            server.Start();
            Console.WriteLine("YahooQuotes: listening on 127.0.0.1:{0}, quotes {1}", server.Port, args[1]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
