// Stand-in for the M2k terminal (m2k.exe), a market-data terminal program that cannot be had here. The core's
// M2k provider (Mgm) starts it from its configuration folder with "-ace" and reads it over TCP. It listens on
// 127.0.0.1 and answers the MGM requests as Mgm reads them, from the terminal data in a text file:
//   a request: the magic 0xACE3 and the command (two 16-bit numbers, little-endian), then its parameters;
//   a reply: the magic and a result code that tells the layout of what follows (0 keep-alive, 1 a double,
//   2 a string, 3 a list of codes, 4 a list of trades, 5 a list of typed values, 6 a list of strings, 8 a string);
//   strings are a 16-bit byte length and the bytes in the system's default encoding.
// The data file holds one line a fact ('#' lines and blank lines are skipped):
//   <code>|<field number>|<value>              the value of a field of a security (a number, or else text)
//   trade|<code>|<dd/MM/yyyy HH:mm:ss>|<rate>|<volume>[|<bid>|<ask>]   a trade
//   news|<code>|<text>                         an item of the security's info page
//   msg|<text>                                 a message of the terminal ("m2k: daily", "m2k: newtaseday", ...)
// A client gets the data of the file when it connects; lines appended later are its updates: the securities whose
// values changed, the new trades, the info pages that changed, and the new messages. The first message of a
// connection gives the terminal's version.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace M2k
{
    public class M2kTerminal
    {
        const ushort Magic = 0xACE3;
        static readonly DateTime Epoch = new DateTime(1970, 1, 1);

        readonly string m_DataFile;
        readonly string m_Version;
        readonly TcpListener m_Listener;

        public M2kTerminal(int port, string dataFile, string version)
        {
            m_DataFile = dataFile;
            m_Version = version;
            m_Listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>
        /// The port listened on (a free one when the terminal was made with port 0).
        /// </summary>
        public int Port
        {
            get { return ((IPEndPoint)m_Listener.LocalEndpoint).Port; }
        }

        /// <summary>
        /// Raised when a client's connection ends.
        /// </summary>
        public event Action ClientGone;

        public void Start()
        {
            m_Listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "m2k accept" }.Start();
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
                new Thread(() => Serve(client)) { IsBackground = true, Name = "m2k client" }.Start();
            }
        }

        void Serve(TcpClient client)
        {
            var view = new TerminalView(m_DataFile);
            view.Messages.Add(string.Format("m2k: version={0} date={1:dd/MM/yyyy}", m_Version, DateTime.Now));
            try
            {
                using (client)
                {
                    var stream = client.GetStream();
                    var reader = new BinaryReader(stream);
                    while (true)
                    {
                        ushort magic = reader.ReadUInt16();
                        ushort command = reader.ReadUInt16();
                        if (magic != Magic)
                            return;
                        view.Refresh();
                        var reply = new MemoryStream();
                        var w = new BinaryWriter(reply, Encoding.Default);
                        if (!Answer(command, reader, w, view))
                            return;
                        if (reply.Length > 0)
                            stream.Write(reply.GetBuffer(), 0, (int)reply.Length);
                    }
                }
            }
            catch (IOException)   // the client disconnected (EndOfStreamException too)
            {
            }
            finally
            {
                ClientGone?.Invoke();
            }
        }

        /// <summary>
        /// Writes the reply to one request; false for a request this terminal does not know.
        /// </summary>
        static bool Answer(ushort command, BinaryReader r, BinaryWriter w, TerminalView view)
        {
            switch (command)
            {
                case 1: // keep alive
                    Head(w, 0);
                    return true;
                case 2: // a field's value
                    {
                        string v = view.Value((int)r.ReadUInt32(), (int)r.ReadUInt32());
                        double d;
                        if (IsNumber(v, out d))
                        {
                            Head(w, 1);
                            w.Write(d);
                        }
                        else
                        {
                            Head(w, 2);
                            WriteString(w, v);
                        }
                        return true;
                    }
                case 3: // the securities updated since the last request
                    Head(w, 3);
                    WriteCodes(w, view.TakeUpdatedCodes());
                    return true;
                case 4: // a security's trades
                    Head(w, 4);
                    WriteTrades(w, view.Trades((int)r.ReadUInt32()));
                    return true;
                case 5: // the trades since the last request
                    Head(w, 4);
                    WriteTrades(w, view.TakeNewTrades());
                    return true;
                case 6: // a dialog for the user: nothing is answered
                    {
                        string text = Encoding.Default.GetString(r.ReadBytes(r.ReadUInt16()));
                        Console.WriteLine("m2k: dialog " + text);
                        return true;
                    }
                case 7: // many fields of a security
                    {
                        int code = (int)r.ReadUInt32();
                        int count = r.ReadUInt16();
                        var fields = new List<int>();
                        for (int i = 0; i < count; i++)
                            fields.Add((int)r.ReadUInt32());
                        Head(w, 5);
                        w.Write((ushort)count);
                        foreach (int f in fields)
                        {
                            string v = view.Value(code, f);
                            double d;
                            if (IsNumber(v, out d))
                            {
                                w.Write((ushort)1);
                                w.Write(d);
                            }
                            else
                            {
                                w.Write((ushort)2);
                                WriteString(w, v);
                            }
                        }
                        return true;
                    }
                case 8: // the terminal's messages
                    Head(w, 6);
                    WriteStrings(w, view.TakeMessages());
                    return true;
                case 9: // a security's info page
                    Head(w, 6);
                    WriteStrings(w, view.News((int)r.ReadUInt32()));
                    return true;
                case 10: // the info pages changed since the last request
                    Head(w, 3);
                    WriteCodes(w, view.TakeUpdatedNewsCodes());
                    return true;
                case 14: // the exchange's time and the international time
                    Head(w, 8);
                    string now = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                    WriteString(w, now + ";" + now);
                    return true;
            }
            return false;
        }

        static bool IsNumber(string v, out double d)
        {
            return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
        }

        static void Head(BinaryWriter w, ushort result)
        {
            w.Write(Magic);
            w.Write(result);
        }

        static void WriteString(BinaryWriter w, string s)
        {
            byte[] b = Encoding.Default.GetBytes(s ?? "");
            w.Write((ushort)b.Length);
            w.Write(b);
        }

        static void WriteStrings(BinaryWriter w, List<string> list)
        {
            w.Write((ushort)list.Count);
            foreach (string s in list)
                WriteString(w, s);
        }

        static void WriteCodes(BinaryWriter w, List<int> codes)
        {
            w.Write((ushort)codes.Count);
            foreach (int c in codes)
                w.Write((uint)c);
        }

        static void WriteTrades(BinaryWriter w, List<Trade> trades)
        {
            w.Write((uint)trades.Count);
            foreach (Trade t in trades)
            {
                w.Write((uint)(t.Time - Epoch).TotalSeconds);
                w.Write((uint)t.Code);
                w.Write(t.Rate);
                w.Write(t.Bid);
                w.Write(t.Ask);
                w.Write((uint)t.Deals);
                w.Write(t.Volume);
                w.Write(t.Rate * t.Volume);   // the deal's value
                w.Write(0.0);                 // rate changes: not kept
                w.Write(0.0);
                w.Write((uint)0);             // not a jumbo deal
                w.Write((uint)0);             // no trading stage
            }
        }

        internal class Trade
        {
            public int Code, Deals;
            public DateTime Time;
            public double Rate, Volume, Bid, Ask;
        }

        /// <summary>
        /// What one client has seen of the data file, and what is new to it.
        /// </summary>
        class TerminalView
        {
            readonly string m_File;
            int m_Lines;
            bool m_Connected;
            readonly Dictionary<int, Dictionary<int, string>> m_Values = new Dictionary<int, Dictionary<int, string>>();
            readonly Dictionary<int, List<Trade>> m_Trades = new Dictionary<int, List<Trade>>();
            readonly Dictionary<int, List<string>> m_News = new Dictionary<int, List<string>>();
            readonly List<int> m_UpdatedCodes = new List<int>();
            readonly List<int> m_UpdatedNews = new List<int>();
            readonly List<Trade> m_NewTrades = new List<Trade>();
            public readonly List<string> Messages = new List<string>();

            public TerminalView(string file)
            {
                m_File = file;
            }

            /// <summary>
            /// Applies the lines added to the data file since the last call.
            /// </summary>
            public void Refresh()
            {
                string[] lines;
                try
                {
                    using (var fs = new FileStream(m_File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        lines = new StreamReader(fs, Encoding.UTF8).ReadToEnd().Split('\n');
                }
                catch (IOException e)
                {
                    Console.WriteLine("m2k: cannot read {0}: {1}", m_File, e.Message);
                    return;
                }
                // The last piece is a line still being written unless the file ends with a line break.
                for (; m_Lines < lines.Length - 1; m_Lines++)
                    Apply(lines[m_Lines].TrimEnd('\r'), m_Connected);
                m_Connected = true;
            }

            void Apply(string line, bool isUpdate)
            {
                if (line.Trim().Length == 0 || line.StartsWith("#"))
                    return;
                string[] p = line.Split('|');
                int code;
                if (p[0] == "msg" && p.Length > 1)
                    Messages.Add(line.Substring(4));
                else if (p[0] == "news" && p.Length > 2 && int.TryParse(p[1], out code))
                {
                    Get(m_News, code).Add(line.Substring(p[0].Length + p[1].Length + 2));
                    if (isUpdate && !m_UpdatedNews.Contains(code))
                        m_UpdatedNews.Add(code);
                }
                else if (p[0] == "trade" && p.Length > 4 && int.TryParse(p[1], out code))
                {
                    var list = Get(m_Trades, code);
                    var t = new Trade
                    {
                        Code = code,
                        Deals = list.Count + 1,
                        Time = DateTime.ParseExact(p[2], "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture),
                        Rate = Number(p[3]),
                        Volume = Number(p[4]),
                        Bid = p.Length > 5 ? Number(p[5]) : 0,
                        Ask = p.Length > 6 ? Number(p[6]) : 0
                    };
                    list.Add(t);
                    if (isUpdate)
                        m_NewTrades.Add(t);
                }
                else if (p.Length > 2 && int.TryParse(p[0], out code))
                {
                    int field;
                    if (!int.TryParse(p[1], out field))
                        return;
                    Get(m_Values, code)[field] = line.Substring(p[0].Length + p[1].Length + 2);
                    if (isUpdate && !m_UpdatedCodes.Contains(code))
                        m_UpdatedCodes.Add(code);
                }
                else
                    Console.WriteLine("m2k: line not understood: " + line);
            }

            static double Number(string s)
            {
                return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
            }

            static T Get<T>(Dictionary<int, T> d, int code) where T : new()
            {
                T v;
                if (!d.TryGetValue(code, out v))
                    d[code] = v = new T();
                return v;
            }

            /// <summary>
            /// A field's value; empty when the terminal has none.
            /// </summary>
            public string Value(int code, int field)
            {
                Dictionary<int, string> row;
                string v;
                return m_Values.TryGetValue(code, out row) && row.TryGetValue(field, out v) ? v : "";
            }

            public List<Trade> Trades(int code)
            {
                List<Trade> list;
                return m_Trades.TryGetValue(code, out list) ? new List<Trade>(list) : new List<Trade>();
            }

            public List<string> News(int code)
            {
                List<string> list;
                return m_News.TryGetValue(code, out list) ? new List<string>(list) : new List<string>();
            }

            public List<int> TakeUpdatedCodes() { return Take(m_UpdatedCodes); }
            public List<int> TakeUpdatedNewsCodes() { return Take(m_UpdatedNews); }
            public List<Trade> TakeNewTrades() { return Take(m_NewTrades); }
            public List<string> TakeMessages() { return Take(Messages); }

            static List<T> Take<T>(List<T> list)
            {
                var taken = new List<T>(list);
                list.Clear();
                return taken;
            }
        }
    }
}
