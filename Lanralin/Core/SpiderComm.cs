/*
 * Receives a sequenced TCP message feed and hands each message to OnSpiderMessage as a
 * SpiderRecord. BeginReceiverThread starts a thread that works only within the configured trading
 * days and hours. There it raises OnSpiderBeforeConnect, connects and sends the login buffer from
 * GenerateLoginBuffer. It then reads frames of a status byte, a big-endian sequence number, a
 * big-endian length and a payload, inflated when compression was requested. After an attempt ends,
 * the socket is closed and the thread waits 15 seconds before trying again. Pause, Resume and
 * ForceReconnect set flags the read loop checks between frames.
 */
using Lanralin.Core.Base;
using FensaVio;
using ICSharpCode.SharpZipLib.Zip.Compression;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;

namespace Lanralin.Core
{
    public class SpiderComm
    {
        private Socket m_Socket;
        private IPEndPoint m_SpiderEndPoint;
        /// <summary>
        /// UTC time of the last complete payload; reset to MinValue on each connect, so it stays
        /// MinValue until the first message arrives.
        /// </summary>
        internal DateTime LastReadTime { get; private set; } = DateTime.MinValue;
        internal DateTime ConnectTime { get; private set; } = DateTime.MinValue;
        private Thread m_ReaderThread;
        private string m_UserName;
        private string m_UserPassword;
        private bool m_IsComperssed;
        /// <summary>
        /// Last sequence received; -1 before the first message of a connection so the order check
        /// cannot fail on it.
        /// </summary>
        private int m_SequenceNumber = -1;
        /// <summary>
        /// Start message requested at login. The StartMessageNumber config value, when zero or
        /// more, replaces it on every connect, and a logon error in Restart mode sets it to 0.
        /// </summary>
        private int m_StartMessage = -1;
        public int SequenceNumber
        {
            get { return m_SequenceNumber; }
        }
        public int StartMessage { get => m_StartMessage; set => m_StartMessage = value; }

        /// <summary>
        /// Set by Pause, Resume and ForceReconnect and polled by the read loop between frames.
        /// </summary>
        private bool m_Paused = false;
        private bool m_Reconnect = false;
        private bool m_Connected;

        public delegate void SpiderMessageHandler(SpiderComm s, SpiderRecord sr);
        public event SpiderMessageHandler OnSpiderMessage;

        public delegate void SpiderFatalErrorHandler(SpiderComm s, string err_msg);
        public event SpiderFatalErrorHandler OnSpiderFatalError;

        public delegate void BeforeSpiderConnetHandler(SpiderComm s);
        public event BeforeSpiderConnetHandler OnSpiderBeforeConnect;

        public delegate void SpiderResetHandler(SpiderComm s, int start);
        public event SpiderResetHandler OnSpiderResetStartMessage;

        /// <summary>
        /// Created once per connection and reused for every message of that connection.
        /// </summary>
        private ICSharpCode.SharpZipLib.Zip.Compression.Inflater m_inflater;
        private string m_IpAndPort;

        private const byte MessageErrorType = 127; // errors api_tase_login_error_code_table!

        /// <summary>
        /// Default trading window; the constructor tries to replace it from its days and hours
        /// arguments and logs a warning if that fails.
        /// </summary>
        TradingTimes m_TradingTimes = new TradingTimes("Sunday,Monday,Tuesday,Wednesday,Thursday", "07:00-19:00");

        public SpiderComm(string ip_and_port, string UserName, string Password, bool Compressed,
            string days, string hours)
        {
            m_IpAndPort = ip_and_port;
            m_SpiderEndPoint = GetIPEndPoint(m_IpAndPort);
            m_UserName = UserName;
            m_UserPassword = Password;
            m_IsComperssed = Compressed;
            if (!m_TradingTimes.SetFromConfig(days, hours))
            {
                Logger.WriteWarning("SpiderComm: failed to set trading times from {0} and {1}", days, hours);
            }
        }
        public bool IsCompressed { get { return m_IsComperssed; } }



        /// <summary>
        /// Expects exactly one ':', as in name:9000, so IPv6 literals, which contain colons, throw
        /// ArgumentException. An IP literal is used directly; otherwise the host is resolved by DNS
        /// and the first returned address is used.
        /// </summary>
        public static IPEndPoint GetIPEndPoint(string ip_and_port)
        {
            IPEndPoint ep = null;
            string err = string.Empty;

            string[] parts = ip_and_port.Split(new char[] { ':' });
            if (parts.Length != 2)
            {
                err = string.Format("TASE server address {0} malformed, should be addr:port", ip_and_port);
                throw new ArgumentException(err);
            }

            try
            {
                ep = new IPEndPoint(IPAddress.Parse(parts[0]), Int32.Parse(parts[1]));
            }
            catch (Exception ex)
            {
                err = ex.Message;
            }
            // Only reached when the literal parse failed; a resolution error replaces the parse
            // error in the final message.
            if (ep == null)
            {
                try
                {
                    IPAddress[] ips = Dns.GetHostAddresses(parts[0]);
                    if (ips == null || ips.Length == 0)
                    {
                        throw new ArgumentException("GetHostAddress {0} not valid", parts[0]);
                    }
                    Logger.WriteWarning("There are {0} IP's for {1}", ips.Length, parts[0]);
                    for (int p = 0; p < ips.Length; p++)
                    {
                        Logger.WriteWarning($"ip[{p}]={ips[p]}");
                    }
                    IPAddress ip = ips[0]; // take first one always
                    Logger.WriteInfo("Will use {0} for the server IP", ip);
                    int port = Int32.Parse(parts[1]);
                    ep = new IPEndPoint(ip, port);
                }
                catch (Exception ex)
                {
                    err = ex.Message;
                }
            }
            if (ep == null)
            {
                throw new Exception(err + " " + ip_and_port);
            }
            return ep;
        }

        public static byte[] GenerateLoginBuffer(string user, string password, bool compression, int startmessage)
        {

            //     * _ Login Request Message (Version 2.0.0) -_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_
            //     *  Byte position  |  Data Size     | Data Type & content
            //     * ---------------+----------------+------------------
            //     *       0000     |    30 bytes    |     Text   ( User Name )
            //     *       0030     |    20 bytes    |     Text   ( Password  ) XORed with "XORTASEXORXORTASEXOR"
            //     *       0050     |    4 bytes     |     Number ( Start Message Request Number, example: 0 )
            //     *       0054     |    1 bytes     |     Number ( Message Compression Request. Only 0 ( Not compressed ) or 1 ( Allow compression ) are allowed. )
            //     * -_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_-_

            byte compressioninout = (byte)(compression == true ? 1 : 0);

            byte[] key = Encoding.ASCII.GetBytes("XORTASEXORXORTASEXOR");
            // Only bytes 0 to 54 are filled; bytes 55 to 94 stay zero. A user name is cut to 30
            // characters and a password to 20, and non-ASCII characters become '?'.
            byte[] b = new byte[95];
            Encoding.ASCII.GetBytes(user, 0, Math.Min(30, user.Length), b, 0);
            Encoding.ASCII.GetBytes(password, 0, Math.Min(20, password.Length), b, 30);

            // All 20 password bytes are XORed, so the zero padding of a short password is sent as
            // the matching key bytes.
            for (int i = 0; i < 20; i++)
            {
                b[30 + i] ^= key[i];
            }

            // HostToNetworkOrder followed by copying the int's in-memory bytes yields big-endian
            // order on any host; e.g. startmessage 1 puts 00 00 00 01 in bytes 50 to 53.
            int[] arr = { IPAddress.HostToNetworkOrder(startmessage) };
            Buffer.BlockCopy(arr, 0, b, 50, 4);

            b[54] = compressioninout;
            return b;
        }



        /// <summary>
        /// The thread is not a background thread, so once started it keeps the process alive until
        /// EndReceiverThread aborts it.
        /// </summary>
        public void BeginReceiverThread()
        {
            ThreadStart th = new ThreadStart(ReceiverThreadProc);
            m_ReaderThread = new Thread(th);
            m_ReaderThread.Name = "K300 Reader thread";
            m_ReaderThread.Start();
        }

        /// <summary>
        /// Clears m_Connected first so Connected reports false at once; a second call finds no
        /// thread and only clears the flag.
        /// </summary>
        internal void EndReceiverThread()
        {
            m_Connected = false;
            if (m_ReaderThread == null)
            {
                return;
            }
            m_ReaderThread.Abort();
            m_ReaderThread = null;
        }

        /// <summary>
        /// While paused, the loop sleeps without reading, so incoming data waits in the socket;
        /// ForceReconnect still works because its flag is checked first.
        /// </summary>
        public void Pause()
        {
            m_Paused = true;
        }

        public void Resume()
        {
            m_Paused = false;
        }

        /// <summary>
        /// Takes effect at the read loop's next pass, which may be waiting in a blocking read for
        /// up to the 5-minute receive timeout.
        /// </summary>
        public void ForceReconnect()
        {
            m_Reconnect = true;
        }
        internal bool IsWorkingHours()
        {
            return m_TradingTimes.IsTrading(DateTime.Now);
        }

        private void ReceiverThreadProc()
        {
            // read messages from socket, and dispose of them
            bool firstTime = true;

            while (true)
            {
                try
                {
                    // Outside trading hours the thread sleeps in 15-second steps and logs the wait
                    // once, since firstTime is set true again only after a connection attempt.
                    if (!IsWorkingHours())
                    {
                        if (firstTime)
                        {
                            Logger.WriteInfo("SpiderComm: waiting for trading hours");
                        }
                        firstTime = false;
                        Thread.Sleep(15000); // 15 secs
                        continue;
                    }
                    else
                    {
                        if (OnSpiderBeforeConnect != null)
                        {
                            OnSpiderBeforeConnect(this);
                        }
                        // Returns on connect failure, logon failure, a Restart-mode logon error or
                        // ForceReconnect; socket and read errors throw instead. Every one of these
                        // paths leads to the 15-second pause below.
                        ConnectAndListen();
                    }
                }
                catch (SocketException se)
                {
                    AceLogger.WriteError("SpiderComm: Disconnected from {0} (SocketException), with reason {1}", m_SpiderEndPoint, se.Message);
                }
                catch (IOException ioe)
                {
                    AceLogger.WriteError("SpiderComm: Disconnected from {0} (IOException), with reason {1}", m_SpiderEndPoint, ioe.Message);
                }
                catch (Exception ex)
                {
                    // Any other exception, including the failed sequence and length checks, is
                    // also passed to OnSpiderFatalError before the retry.
                    AceLogger.WriteError("The listener has throw an exception {0}", ex);
                    if (OnSpiderFatalError != null)
                    {
                        OnSpiderFatalError(this, ex.Message);
                    }
                }
                finally
                {
                    // Runs after a normal return as well, so every attempt closes its socket.
                    if (m_Socket != null)
                    {
                        m_Socket.Close();
                    }
                }
                firstTime = true;
                m_Connected = false;
                Thread.Sleep(15000); // 15 secs
            }
        }

        /// <summary>
        /// Feeds a copy to the connection's inflater and accepts up to 30 times the compressed size
        /// as output; zero output gives null, which ConnectAndListen logs before skipping the
        /// message.
        /// </summary>
        private byte[] InflateZip(byte[] compressed)
        {
            if (compressed == null || compressed.Length == 0)
            {
                return null;
            }
            byte[] inflatable = new byte[compressed.Length];
            Buffer.BlockCopy(compressed, 0, inflatable, 0, compressed.Length);
            m_inflater.SetInput(inflatable);
            byte[] inflatebytes = new byte[compressed.Length * 30];
            int iLen = m_inflater.Inflate(inflatebytes);
            if (iLen <= 0)
            {
                return null;
            }
            byte[] retVal = new byte[iLen];
            Buffer.BlockCopy(inflatebytes, 0, retVal, 0, iLen);
            return retVal;
        }

        public bool Connected
        {
            get
            {
                // True only from the login send until the attempt ends, and only while the socket
                // itself reports connected.
                return m_Socket != null && m_Socket.Connected && m_Connected;
            }
        }

        public string ConnectedIP
        {
            get
            {
                if (!Connected || m_IpAndPort == null)
                {
                    return "N/A";
                }
                // Returns the configured address string, not the resolved endpoint.
                return m_IpAndPort.ToString();
            }
        }
        private void ConnectAndListen()
        {
            // read from socket via my NetworkStream wrapper.
            ConnectTime = DateTime.UtcNow;
            LastReadTime = DateTime.MinValue;
            if (m_IsComperssed)
            {
                m_inflater = new ICSharpCode.SharpZipLib.Zip.Compression.Inflater();
            }
            m_SequenceNumber = -1;
            try
            {
                // Resolving again on each connect picks up DNS changes between attempts.
                m_SpiderEndPoint = GetIPEndPoint(m_IpAndPort);
                m_Socket = new Socket(m_SpiderEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                // A connection silent for 5 minutes fails its next read, which ends the attempt
                // and leads to a reconnect.
                m_Socket.ReceiveTimeout = 300000; // 5 min
                m_Socket.Connect(m_SpiderEndPoint);
                Logger.WriteInfo("SpiderComm: Connected successfully to {0}", m_SpiderEndPoint);
            }
            catch (Exception ex)
            {
                // A connect failure returns normally; ReceiverThreadProc then waits 15 seconds and
                // tries again.
                AceLogger.WriteError("Failed connect to {0}: {1}", m_SpiderEndPoint, ex.Message);
                return;
            }
            int fileStart = FensaVio.Misc.GetAppConfigInt(@"applicationSettings/Lanralin.Core.Properties.K300Provider", "StartMessageNumber", -1);
            if (fileStart >= 0)
            {
                m_StartMessage = fileStart;
            }
            // With no config value and no value set from outside, login asks for message 0.
            if (m_StartMessage < 0)
            {
                m_StartMessage = 0;
            }

            m_Socket.Send(GenerateLoginBuffer(m_UserName, m_UserPassword, m_IsComperssed, m_StartMessage));
            m_Connected = true;
            bool firstTime = true;
            int currentMsgLength = 0;
            NetworkStream ns = new NetworkStream(m_Socket);
            BinaryReader r = new BinaryReader(ns);
            while (true)
            {
                if (m_Reconnect)
                {
                    Logger.WriteVerbose("K300Provider Spider Reconnecting");
                    m_Reconnect = false;
                    return;
                }
                if (m_Paused)
                {
                    Thread.Sleep(1);
                    continue;
                }
                try
                {
                    // Each frame starts with a status byte; 127 signals a logon error, and any
                    // other value is passed over.
                    byte msgErr = r.ReadByte();
                    if (msgErr == MessageErrorType)
                    {
                        AceLogger.WriteError("SpiderComm: Error on logon");
                        string onError = FensaVio.Misc.GetAppConfigString(@"applicationSettings/Lanralin.Core.Properties.K300Provider", "OnError", "Exit");
                        // Restart mode asks again from message 0 and notifies listeners; any other
                        // setting, including the default Exit, ends the process with code -3.
                        if (onError == "Restart")
                        {
                            m_StartMessage = 0;
                            if (OnSpiderResetStartMessage != null)
                            {
                                OnSpiderResetStartMessage(this, 0);
                            }
                            break; // reset and restart connection
                        }
                        else
                        {
                            System.Environment.Exit(-3);
                        }
                    }
                    else
                    {
                        if (firstTime)
                        {
                            firstTime = false;
                            Logger.WriteInfo("SpiderComm: Logged on successfully with username {0} and given password", m_UserName);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A read failure before any good frame counts as a failed logon and ends the
                    // attempt without an exception; later failures propagate to
                    // ReceiverThreadProc.
                    if (firstTime)
                    {
                        AceLogger.WriteError("SpiderComm: Failed to logon with username {0}", m_UserName);
                        break;
                    }
                    else
                    {
                        throw ex;
                    }
                }

                int prevSeq = m_SequenceNumber;
                m_SequenceNumber = r.ReadInt32(); ;
                m_SequenceNumber = IPAddress.NetworkToHostOrder(m_SequenceNumber);

                // Gaps are allowed, but a repeat or step back above 1 is not; e.g. 41 after 41
                // throws, while 50 after 41 and 1 after 41 pass.
                if ((prevSeq >= m_SequenceNumber) && (m_SequenceNumber > 1))
                {
                    throw new Exception(string.Format("TASP: Recievied sequence is broken! Jumps form {0} to {1}", prevSeq, m_SequenceNumber));
                }

                // The length is big-endian like the sequence; zero or negative ends the
                // connection.
                currentMsgLength = r.ReadInt32();
                currentMsgLength = IPAddress.NetworkToHostOrder(currentMsgLength);
                if (currentMsgLength <= 0)
                {
                    throw new Exception("TASP: Message lenngth is negative or zero");
                }

                byte[] buffer = null;
                buffer = r.ReadBytes(currentMsgLength);
                // ReadBytes returns a shorter array only at end of stream, when the peer closed
                // mid-message.
                if (buffer.Length < currentMsgLength)
                {
                    throw new EndOfStreamException("TASP: Connection closed in the middle of a message");
                }

                LastReadTime = DateTime.UtcNow;
                if (m_IsComperssed)
                {
                    // A failed inflate skips the message, but the sequence number has already
                    // advanced, so the next frame's order check still passes.
                    buffer = InflateZip(buffer);
                    if (buffer == null)
                    {
                        Lanralin.AceLogger.WriteError("SpiderComm: Error decompressing messge {0}", m_SequenceNumber);
                        continue;
                    }
                }
                string msg = Encoding.ASCII.GetString(buffer);
                // The first two characters are the message type; a payload shorter than two
                // characters throws here and ends the connection.
                HandleSpiderMessage(m_SequenceNumber, msg.Substring(0, 2), msg);
            }
        }

        /// <summary>
        /// Handlers run on the reader thread, so a slow handler delays reading the next frame.
        /// </summary>
        private void HandleSpiderMessage(int msgOrd, string msgType, string message)
        {
            if (OnSpiderMessage != null)
            {
                OnSpiderMessage(this, new SpiderRecord(msgOrd, msgType, message));
            }

        }
    }

    public class SpiderRecord
    {
        public int f_seq;
        public string f_type;
        public string f_data;
        public DateTime f_time;

        /// <summary>
        /// f_time starts at DateTime.MinValue.
        /// </summary>
        public SpiderRecord(int i, string typ, string d)
        {
            f_seq = i;
            f_type = typ;
            f_data = d;
            f_time = DateTime.MinValue;
        }
    }

    public class TaseTables
    {
        // Stocks table:
        Dictionary<int, Dictionary<string, string>> m_StocksTable = new Dictionary<int, Dictionary<string, string>>();


        public TaseTables()
        {
        }

        /// <summary>
        /// A document without a root element, or without a StocksTable child under it, is accepted
        /// and loads nothing.
        /// </summary>
        public void Load(XmlDocument doc)
        {
            XmlElement root = doc.DocumentElement;

            XmlElement stocksTable;

            if (root == null)
                return;

            stocksTable = root.SelectSingleNode("StocksTable") as XmlElement;

            LoadStocksTable(stocksTable);
        }

        private void LoadStocksTable(XmlElement root)
        {
            if (root == null)
                return;

            foreach (XmlNode xn in root.ChildNodes)
            {
                XmlElement el = xn as XmlElement;
                if (el == null)
                    continue;

                string elem = el.Name.ToLower();
                if (elem != "row")
                    continue;

                string maintype = el.GetAttribute("MainType");

                string subtype = el.GetAttribute("SubType");
            }
        }
    }
}
