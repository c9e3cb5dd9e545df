// Stand-in for the exchange's real-time feed server (the "spider" that K300Provider's SpiderComm
// connects to), which cannot be had here. It listens on 127.0.0.1 and speaks the feed's protocol as
// SpiderComm reads it, from the messages in a data file:
//   login (95 bytes from the client): user name (30), password XORed with "XORTASEXORXORTASEXOR" (20),
//     start message number (4, big-endian), compression request (1);
//   a refused login: the error byte 127, then the connection closes;
//   each message: a byte (0), its sequence number (4, big-endian), the body's length (4, big-endian)
//     and the body, deflated (zlib, one stream per connection) when the client asked for compression.
// The data file holds one message body per line as the parser reads it ("VA...", "VH...", "95...");
// blank lines and lines starting with '#' are skipped. The n-th message has sequence number n, a client
// gets the messages from its start number on, and lines appended to the file later are sent as they come.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip.Compression;

namespace K300Feed
{
    public class K300FeedServer
    {
        public const byte LoginErrorByte = 127;
        const int LoginLength = 95;
        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        readonly string m_DataFile;
        readonly string m_User;
        readonly string m_Password;
        TcpListener m_Listener;
        volatile bool m_Stopped;

        public K300FeedServer(int port, string dataFile, string user, string password)
        {
            m_DataFile = dataFile;
            m_User = user;
            m_Password = password;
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
            var t = new Thread(AcceptLoop) { IsBackground = true, Name = "K300Feed accept" };
            t.Start();
        }

        public void Stop()
        {
            m_Stopped = true;
            m_Listener.Stop();
        }

        void AcceptLoop()
        {
            while (!m_Stopped)
            {
                TcpClient client;
                try
                {
                    client = m_Listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                var t = new Thread(() => Serve(client)) { IsBackground = true, Name = "K300Feed client" };
                t.Start();
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream ns = client.GetStream();
                    byte[] login = ReadExactly(ns, LoginLength);
                    string user = Latin1.GetString(login, 0, 30).TrimEnd('\0');
                    byte[] key = Encoding.ASCII.GetBytes("XORTASEXORXORTASEXOR");
                    byte[] pass = new byte[20];
                    for (int i = 0; i < 20; i++)
                        pass[i] = (byte)(login[30 + i] ^ key[i]);
                    string password = Latin1.GetString(pass).TrimEnd('\0');
                    int start = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(login, 50));
                    bool compress = login[54] == 1;

                    if (user != m_User || password != m_Password)
                    {
                        Console.WriteLine("K300Feed: login refused for user {0}", user);
                        ns.WriteByte(LoginErrorByte);
                        return;
                    }
                    Console.WriteLine("K300Feed: {0} logged in, from message {1}{2}", user, start, compress ? ", compressed" : "");
                    SendMessages(ns, start, compress);
                }
                catch (IOException)
                {
                    // the client went away
                }
                catch (SocketException)
                {
                }
            }
        }

        /// <summary>
        /// Sends the file's messages from the start number on, then the lines appended to it, until
        /// the client goes away or the server stops.
        /// </summary>
        void SendMessages(NetworkStream ns, int start, bool compress)
        {
            Deflater deflater = compress ? new Deflater() : null;
            int seq = 0;
            long pos = 0;
            var pending = new StringBuilder();
            while (!m_Stopped)
            {
                List<string> lines = ReadNewLines(ref pos, pending);
                foreach (string line in lines)
                {
                    if (line.Trim().Length == 0 || line.StartsWith("#"))
                        continue;
                    seq++;
                    if (seq < start)
                        continue;
                    byte[] body = Latin1.GetBytes(line);
                    if (deflater != null)
                        body = Deflate(deflater, body);
                    var frame = new MemoryStream();
                    frame.WriteByte(0);
                    frame.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(seq)), 0, 4);
                    frame.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(body.Length)), 0, 4);
                    frame.Write(body, 0, body.Length);
                    ns.Write(frame.ToArray(), 0, (int)frame.Length);
                }
                if (lines.Count == 0)
                    Thread.Sleep(200);
            }
        }

        /// <summary>
        /// The complete lines written to the data file since position pos; a last line without its
        /// line end waits in pending for the rest.
        /// </summary>
        List<string> ReadNewLines(ref long pos, StringBuilder pending)
        {
            var lines = new List<string>();
            if (!File.Exists(m_DataFile))
                return lines;
            using (var fs = new FileStream(m_DataFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                if (fs.Length <= pos)
                    return lines;
                fs.Seek(pos, SeekOrigin.Begin);
                byte[] b = new byte[fs.Length - pos];
                int n = fs.Read(b, 0, b.Length);
                pos += n;
                pending.Append(Latin1.GetString(b, 0, n));
            }
            string text = pending.ToString();
            int end = text.LastIndexOf('\n');
            if (end < 0)
                return lines;
            pending.Remove(0, end + 1);
            foreach (string l in text.Substring(0, end).Split('\n'))
                lines.Add(l.TrimEnd('\r'));
            return lines;
        }

        static byte[] Deflate(Deflater deflater, byte[] body)
        {
            // a sync flush ends each message on a byte boundary, so the client inflates it whole
            deflater.SetInput(body);
            deflater.Flush();
            var ms = new MemoryStream();
            byte[] buf = new byte[4096];
            int n;
            while ((n = deflater.Deflate(buf)) > 0)
                ms.Write(buf, 0, n);
            return ms.ToArray();
        }

        static byte[] ReadExactly(Stream s, int count)
        {
            byte[] b = new byte[count];
            int got = 0;
            while (got < count)
            {
                int n = s.Read(b, got, count - got);
                if (n <= 0)
                    throw new IOException("connection closed during login");
                got += n;
            }
            return b;
        }
    }

    public static class Program
    {
        /// <summary>
        /// K300Feed.exe port datafile user password
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: K300Feed.exe <port> <data file> <user> <password>");
                return 2;
            }
            var server = new K300FeedServer(int.Parse(args[0]), args[1], args[2], args[3]);
            server.Start();
            Console.WriteLine("K300Feed: listening on 127.0.0.1:{0}, messages from {1}", server.Port, args[1]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
