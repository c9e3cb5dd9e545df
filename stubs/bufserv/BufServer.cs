// Stand-in for the TBuf server ("bufserv"), which serves a day's TBuf journal over TCP and cannot be had here. The
// core's TBuf providers (TBufTcpClient) read it. It listens on 127.0.0.1 and speaks the protocol as
// TBufTcpClient reads it, from a journal file in the form the providers read from disk (records of 126 bytes:
// counter, time_t, security, kind, value count, then a byte and an int per value):
//   the server greets with "hello ..."; the client sends "login <user> <version> <password>" and gets "ok"
//   (a wrong user or password gets "denied" and the connection closes);
//   the client asks "req b <position> <yyyy-MM-dd> <max>": the server answers
//     "newday <total> <date>" when the journal is of another day (or holds fewer records than the position), or
//     "take <total> from <position + 1> <sent> size <bytes>" followed by the records from the position on, at most
//     max: each a length byte, the magic 11258, time, security, kind and value count, then the values.
// The journal's day is the day of its last write; records appended to it later are sent as they come.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace BufServ
{
    public class BufServer
    {
        const int RecordSize = 126;
        const int Magic = 11258;

        readonly string m_Journal;
        readonly string m_User;
        readonly string m_Password;
        readonly TcpListener m_Listener;

        public BufServer(int port, string journal, string user, string password)
        {
            m_Journal = journal;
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
            new Thread(AcceptLoop) { IsBackground = true, Name = "bufserv accept" }.Start();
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
                new Thread(() => Serve(client)) { IsBackground = true, Name = "bufserv client" }.Start();
            }
        }

        void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    var stream = client.GetStream();
                    Send(stream, "hello bufserv\n", null);
                    Match m = Regex.Match(ReadLine(stream) ?? "", @"^login (\S+) (\S+) (.*)$");
                    if (!m.Success || m.Groups[1].Value != m_User || m.Groups[3].Value != m_Password)
                    {
                        Send(stream, "denied\n", null);
                        return;
                    }
                    Send(stream, "ok\n", null);
                    string line;
                    while ((line = ReadLine(stream)) != null)
                    {
                        m = Regex.Match(line, @"^req [bj] (\d+) (\S+) (\d+)$");
                        if (!m.Success)
                            return;
                        Answer(stream, int.Parse(m.Groups[1].Value), m.Groups[2].Value, int.Parse(m.Groups[3].Value));
                    }
                }
            }
            catch (IOException)
            {
            }
        }

        void Answer(Stream stream, int position, string date, int max)
        {
            byte[] journal;
            using (var fs = new FileStream(m_Journal, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                journal = new byte[fs.Length];
                int read = 0;
                while (read < journal.Length)
                    read += fs.Read(journal, read, journal.Length - read);
            }
            string day = File.GetLastWriteTime(m_Journal).ToString("yyyy'-'MM'-'dd");
            int total = journal.Length / RecordSize;
            if (date != day || position > total)
            {
                Send(stream, string.Format("newday {0} {1}\n", total, day), null);
                return;
            }
            int sent = Math.Min(max, total - position);
            var payload = new MemoryStream();
            for (int i = position; i < position + sent; i++)
            {
                int at = i * RecordSize;
                int count = BitConverter.ToInt16(journal, at + 14);
                payload.WriteByte((byte)(15 + count * 5));
                payload.Write(BitConverter.GetBytes((short)Magic), 0, 2);
                payload.Write(journal, at + 4, 10);     // time, security, kind
                payload.Write(journal, at + 14, 2 + count * 5);   // value count and values
            }
            Send(stream, string.Format("take {0} from {1} {2} size {3}\n", total, position + 1, sent, payload.Length), payload.ToArray());
        }

        /// <summary>
        /// The line and what follows it in one write, so the client finds the whole line at once.
        /// </summary>
        static void Send(Stream stream, string line, byte[] data)
        {
            var buf = new MemoryStream();
            byte[] b = Encoding.ASCII.GetBytes(line);
            buf.Write(b, 0, b.Length);
            if (data != null)
                buf.Write(data, 0, data.Length);
            stream.Write(buf.GetBuffer(), 0, (int)buf.Length);
        }

        static string ReadLine(Stream stream)
        {
            var sb = new StringBuilder();
            int c;
            while ((c = stream.ReadByte()) != -1)
            {
                if (c == '\n')
                    return sb.ToString();
                sb.Append((char)c);
            }
            return sb.Length > 0 ? sb.ToString() : null;
        }
    }

    static class Program
    {
        /// <summary>
        /// bufserv.exe port journal user password
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: bufserv.exe <port> <journal> <user> <password>");
                return 2;
            }
            var server = new BufServer(int.Parse(args[0]), Path.GetFullPath(args[1]), args[2], args[3]);
            server.Start();
            Console.WriteLine("bufserv: listening on 127.0.0.1:{0}, journal {1}", server.Port, args[1]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
