/*
 * Runs a small HTTP/1.1 server on raw TCP sockets. Initialize binds the port and starts a
 * background thread, and then ListenLoop accepts connections, answering each one's first request
 * on a thread of its own. A socket whose request handler returns true is put in m_ActiveSockets.
 * The background thread waits on that shared list for readable sockets, serves their next
 * requests, and closes any socket idle for 5000 ms. Requests go to the proxied services first,
 * then to the hub command, the hub tables stream or the info page. The IHubListener callbacks let
 * the tables stream write chunks to its socket and close it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Lanralin.Core
{
  internal class HubServerListener : IDisposable, IHubListener
  {
    /// <summary>
    /// Set only by Initialize; ListenLoop throws while it is still null.
    /// </summary>
    private Socket m_ListenSocket;
    private HubHttpServer Server;
    /// <summary>
    /// When true, any request that no proxied service handles gets a 400 answer and its connection
    /// is closed.
    /// </summary>
    private bool m_ProxyOnly;

    /// <summary>
    /// The 10 is only a default: the constructor always replaces it with the configured backlog.
    /// </summary>
    private int m_ListenBacklog = 10;
    /// <summary>
    /// Idle limit in milliseconds for kept-alive sockets; the same number is also sent in the
    /// Keep-Alive header.
    /// </summary>
    private const int SocketTimeout = 5000;

    /// <summary>
    /// Kept-alive sockets waiting for their next request; every access locks the list itself,
    /// because the accept threads add to it while the sockets thread reads and removes.
    /// </summary>
    private List<SocketInfo> m_ActiveSockets = new List<SocketInfo>();

    /// <summary>
    /// Pairs a kept-alive socket with the time it was last used; the timeout sweep compares against
    /// that time.
    /// </summary>
    private class SocketInfo
    {
      public Socket Socket;
      public DateTime LastUse = DateTime.Now;
      public SocketInfo(Socket socket)
      {
        Socket = socket;
        LastUse = DateTime.Now;
      }
    }
    public HubServerListener(HubHttpServer server, bool proxyOnly)
    {
      Server = server;
      m_ListenBacklog = Properties.HubServer.Default.HubListenBacklog;
      m_ProxyOnly = proxyOnly;
    }
    /// <summary>
    /// Must run before ListenLoop. It binds on all interfaces and starts the background thread that
    /// serves kept-alive sockets, so that thread is running before any socket is added.
    /// </summary>
    public void Initialize(int port)
    {
      m_ListenSocket = new Socket(SocketType.Stream, ProtocolType.Tcp);
      Logger.WriteInfo("HubServerListener Awaiting connect on {0}", port);
      m_ListenSocket.Bind(new IPEndPoint(IPAddress.Any, port));
      m_ListenSocket.Listen(m_ListenBacklog);

      // sockets receive handler
      var t = new Thread(HandleActiveSocketsThread);
      t.Name = "HubServerListener.Sockets";
      t.IsBackground = true;
      t.Start();
    }
    /// <summary>
    /// Gives "address:port" for logging and for the request handlers, or an empty string when the
    /// endpoint is not an IP endpoint.
    /// </summary>
    private string RemoteAddress(Socket socket)
    {
      var ep = socket.RemoteEndPoint as IPEndPoint;
      if (ep == null) return string.Empty;
      return string.Format("{0}:{1}", ep.Address, ep.Port);
    }
    private string LocalAddress(Socket socket)
    {
      var ep = socket.LocalEndPoint as IPEndPoint;
      if (ep == null) return string.Empty;
      return string.Format("{0}:{1}", ep.Address, ep.Port);
    }

    private void AddSocket(Socket socket)
    {
      lock (m_ActiveSockets)
      {
        m_ActiveSockets.Add(new SocketInfo(socket));
      }
    }
    /// <summary>
    /// Refreshes LastUse for the matching socket so the timeout sweep counts idle time from its
    /// latest request; a socket not in the list is ignored.
    /// </summary>
    private void UpdateSocket(Socket socket)
    {
      lock (m_ActiveSockets)
      {
        for (var i = 0; i < m_ActiveSockets.Count; ++i)
        {
          if (m_ActiveSockets[i].Socket != socket) continue;
          m_ActiveSockets[i].LastUse = DateTime.Now;
          break;
        }
      }
    }
    /// <summary>
    /// Returns false when the socket is no longer in the list, for example after the timeout sweep
    /// has already dropped it; the socket is closed only when close is true.
    /// </summary>
    private bool RemoveSocket(Socket socket, bool close)
    {
      lock (m_ActiveSockets)
      {
        for (var i = 0; i < m_ActiveSockets.Count; ++i)
        {
          if (m_ActiveSockets[i].Socket != socket) continue;
          if (close) socket.Close();
          m_ActiveSockets.RemoveAt(i);
          return true;
        }
        return false;
      }
    }
    /// <summary>
    /// A socket is dropped once LastUse plus 5000 ms is no later than now. For example, LastUse
    /// 10:00:00.000 and now 10:00:05.000 gives equal times, so it is closed. Close errors are
    /// swallowed, and --i makes up for RemoveAt shifting the next item into index i.
    /// </summary>
    private void RemoveTimeoutSockets()
    {
      lock (m_ActiveSockets)
      {
        for (var i = 0; i < m_ActiveSockets.Count; ++i)
        {
          var now = DateTime.Now;
          var lastTime = m_ActiveSockets[i].LastUse.AddMilliseconds(SocketTimeout);
          if (lastTime > now) continue;
          try
          {
            m_ActiveSockets[i].Socket.Close();
          }
          catch { }
          m_ActiveSockets.RemoveAt(i);
          --i;
        }
      }
    }

    /// <summary>
    /// Runs for the life of the process. When HandleActiveSockets returns false it has already
    /// slept 100 or 10 ms, so the 1 ms sleep comes only after a pass that had sockets.
    /// </summary>
    private void HandleActiveSocketsThread()
    {
      while (true)
      {
        try
        {
          var didFind = HandleActiveSockets();
          if (!didFind) continue;
          Thread.Sleep(1);
        }
        catch (Exception ex)
        {
          Logger.WriteException(ex, "HandleActiveSocketsThread general exception");
        }
      }
    }
    /// <summary>
    /// Works on a copy of the list so the lock is not held during Select or request handling.
    /// Socket.Select's timeout is in microseconds, so 1000 waits 1 ms, and it trims the copy down
    /// to the sockets that are readable.
    /// </summary>
    private bool HandleActiveSockets()
    {
      RemoveTimeoutSockets();
      List<Socket> sockets;
      lock (m_ActiveSockets) // copy to handle simutaneously
        sockets = new List<Socket>(m_ActiveSockets.Select(x=>x.Socket));

      if (sockets.Count == 0)
      {
        Thread.Sleep(100);
        return false;
      }

      try
      {
        Socket.Select(sockets, null, null, 1000);
      }
      catch (Exception ex)
      {
        Logger.WriteException(ex, "HandleActiveSockets failed to select sockets");
        Thread.Sleep(10);
        return false;
      }
      for (var i = 0; i < sockets.Count; ++i)
      {
        try
        {
          var socket = sockets[i];
          // A readable socket with no data means the peer has closed it; it stays in the list
          // until the timeout sweep removes it.
          if (SocketDisconnected(socket)) continue;
          UpdateSocket(socket);
          var remoteAddress = RemoteAddress(socket);

          // A true result means the socket stays kept alive. A false result means it was closed or
          // passed to a stream thread, so it leaves the list without being closed here.
          var removed = HandleRequest(socket, remoteAddress);
          if (removed) continue;
          var removedSocket = RemoveSocket(socket, false);
          if (!removedSocket) continue;

          // socket already removed and changed
          break;
        }
        catch (HubListenerException hex)
        {
          Logger.WriteVerboseException(hex, "HubServerListener HubServerListenerException (bad request) in Handling Active Socket Request");
        }
        catch (Exception ex)
        {
          Logger.WriteException(ex, "HubServerListener Exception in Handling Active Socket Request");
        }
      }
      return true;
    }

    // i have issues with polling, let's just do the safe way
    private bool SocketDisconnected(Socket s)
    {
      return s.Poll(1, SelectMode.SelectRead) && s.Available == 0;
    }

    /// <summary>
    /// Blocks for good on Accept. An accept error is logged and the loop carries on, so one failure
    /// does not stop the listener.
    /// </summary>
    public void ListenLoop()
    {
      if (m_ListenSocket == null) throw new Exception("HubServerListener ListenLoop called before initialize");
      while (true)
      {
        Socket socket = null;
        try
        {
          // client blocking sync version
          socket = m_ListenSocket.Accept();
        }
        catch (Exception ex)
        {
          Logger.WriteException(ex, "HubServerListener ListenLoop Socket Accept Exception");
          continue; // socket ex, keep it up
        }

        // processing request in serial once permanent connection is deprecated
        new Thread(o =>
        {
          try
          {
            var remoteAddress = RemoteAddress(socket);
            Logger.WriteVerbose("HubServerListener Connection established from {0}", remoteAddress);
            var noRemove = HandleRequest(socket, remoteAddress);
            if (!noRemove) return;
            AddSocket(socket);
          }
          catch (HubListenerException hex)
          {
            Logger.WriteVerboseException(hex, "HubServerListener HubServerListenerException (bad request) in Request Handling");
            try { socket.Close(); } catch { }
          }
          catch (Exception ex)
          {
            Logger.WriteException(ex, "HubServerListener Exception in Request Handling");
            try { socket.Close(); } catch { }
          }
        }).Start();
      }
    }
    /// <summary>
    /// Reads one request and answers it. The result tells the caller whether to keep the socket for
    /// more requests: true keeps it, and false means it was closed or handed to a stream thread. A
    /// bad request line throws HubListenerException.
    /// </summary>
    private bool HandleRequest(Socket socket, string remoteAddress)
    {
      var reqLine = ReceiveLine(socket);
      // A null line, meaning no complete line has arrived yet, counts as a bad request just like a
      // line that does not fit.
      if (reqLine == null || !(reqLine == (rx)"^(GET|POST|HEAD) +(.*) HTTP/1\\.1$"))
        throw new HubListenerException("bad request: " + reqLine);
      var method = rx.D1;
      var url = rx.D2;
      if (Properties.Settings.Default.ExtraLogVerbosity)
        Logger.WriteVerbose("HubServerListener {0} Request: {1} => {2}", method, url, remoteAddress);
      var contentLength = 0;
      string contentType = null;
      // Reads header lines until the blank line that ReceiveLine returns as "". Only
      // Content-Length and Content-Type are kept and all other headers are dropped. A null
      // (incomplete) line simply loops and peeks again.
      while (true)
      {
        var contentLenLine = ReceiveLine(socket);
        if (contentLenLine != null && contentLenLine == (rx_i)"^content-length: +(\\d+)\\s*$")
          contentLength = int.Parse(rx.D1);
        if (contentLenLine != null && contentLenLine == (rx_i)"^content-type: +(.+)\\s*$")
          contentType = rx.D1;
        if (contentLenLine == "") break;
      }

      // head = pretend to accept, always close
      if (method == "HEAD")
      {
        try
        {
          SendStatus(socket, HttpStatusCode.OK, "", remoteAddress, false);
        }
        catch { }
        // The reply is sent without Connection: close and the method returns true, so the socket
        // stays kept alive.
        return true;
      }

      string postData = null;
      if (method == "POST" && contentLength > 0)
      {
        // The buffer is never larger than the body. For example, a 100000 byte body with 0
        // available and a 65536 receive buffer gives a 65536 byte buffer: the first read takes up
        // to 65536 bytes and the next takes the remaining 34464. A zero-byte receive (peer closed)
        // ends the loop early, and whatever arrived is decoded as UTF-8.
        var bufferLength = Math.Min(contentLength, Math.Max(socket.Available, socket.ReceiveBufferSize));
        var bytes = new byte[bufferLength];
        var body = new MemoryStream();
        // the body may come in several segments, and be longer than the buffer: read up to its length
        for (int form; body.Length < contentLength && (form = socket.Receive(bytes, (int)Math.Min(bufferLength, contentLength - body.Length), SocketFlags.None)) > 0; )
          body.Write(bytes, 0, form);
        postData = Encoding.UTF8.GetString(body.ToArray());
      }

      NameValueCollection query = null;
      string service = null, q;
      if (method == "POST")
        q = HubHttpServer.ParsePostValues(url, postData, out query, out service);
      else
        q = HubHttpServer.ParseUrlValues(url, out query, out service);
      // A path that could not be parsed gets 400, but the connection is still kept.
      if (q == null)
      {
        SendError(socket, HttpStatusCode.BadRequest, "bad request", remoteAddress);
        return true;
      }
      q = q.FastToLower();

      var didHandle = HandleProxyRequest(socket, q, method, url, service, postData, contentType, remoteAddress);
      if (didHandle) return socket.Connected; // a download closes its connection: it is not kept

      if (m_ProxyOnly) {
        // Proxy-only mode closes the socket here, which is why false is returned and the caller
        // does not keep it.
        SendStatus(socket, HttpStatusCode.BadRequest, "bad non-proxy req", remoteAddress, true);
        return false;
      }

      switch (q)
      {
        case "/hubcmd":
          var cmd = query.Get("cmd");
          string outStr;
          // The command's status and output go straight back to the client; a failed send is
          // ignored and the connection is kept.
          var stat = Server.ProcessCommand(cmd, query, null, remoteAddress, out outStr);
          try
          {
            SendStatus(socket, stat, outStr, remoteAddress, false);
          }
          catch
          {}
          break; // keepalive open
        case "/hubtables":
          var token = query.Get("token");
          var version = query.Get("version");
          Logger.WriteVerbose("HubServerListener Starting Reply to {0}@{1}", token, remoteAddress);
          // Only the chunked response headers are written here. The chunks themselves arrive later
          // through OnFlush, because this listener is passed to the stream.
          SendReply(socket, "HTTP/1.1 200 OK");
          SendReply(socket, string.Format("Content-Type: {0}", "application/octet-stream"));
          SendReply(socket, "Transfer-Encoding: chunked");
          SendReply(socket, "");

          // the stream runs on a thread of its own until the client goes: a kept-alive connection is asked on the
          // sockets' thread, which serves every other kept-alive connection
          new Thread(() => Server.StartSendNewProtocol(token, version, socket, remoteAddress, this)) { Name = "HubServerListener.Stream", IsBackground = true }.Start();
          return false;
        case "":  // '/' empty string
          var msgl = Server.GetBasicHubInfo(remoteAddress, LocalAddress(socket));
          SendStatus(socket, HttpStatusCode.OK, msgl, remoteAddress, false);
          return true;
        default:
          SendError(socket, HttpStatusCode.BadRequest, "bad service", remoteAddress);
          return true;
      }
      return true;
    }

    // return true if has handled the request, return false if it is not a proxied service (the hub's own follow)
    private bool HandleProxyRequest(Socket socket, string service, string method, string url, string query, string postData, string contentType, string remoteAddress)
    {
      switch (service)
      {
// ReSharper disable once StringLiteralTypo
        case "/downloads":
        case "/packages":
          var handled = HubDownloadsServ.Instance.HandleDownloadService(service, socket, url, query, remoteAddress);
          if (handled) return true;
          return false;
        case "/ext":
          var inStatus1 = HttpStatusCode.InternalServerError;
          string outStr;
          // Without an initialized dealer proxy the client gets 500 with a fixed message.
          if (HubDealerProxy.Instance.IsInit) {
            outStr = HubDealerProxy.Instance.ProcessRequest(method, url, postData, contentType, remoteAddress, out inStatus1);
          }
          else {
            outStr = "bad service /ext";
          }
          SendStatus(socket, inStatus1, outStr, remoteAddress, false);
          return true;
        case "/speed":
          var status = HttpStatusCode.InternalServerError; // to proxy
          // ReSharper disable StringLiteralTypo
          const string heStr = ("בדיקת מהירות לא זמינה בקור האב");
          const string enStr = ("Speed Test Unavailable in CoreHub");
          const string htmlTemplate = "<!DOCTYPE html>\n<html>\n<head><meta charset=\"UTF-8\">{0}<br><br>{1}</head>\n<body></body>\n</html>";
          // ReSharper restore StringLiteralTypo
          var outStrs = string.Format(htmlTemplate, heStr, enStr);
          // The HTML page is sent with status 200 only when the dealer proxy is initialized;
          // otherwise the client gets 500 with a short text. In both cases it goes through the
          // JSON content-type overload.
          if (HubDealerProxy.Instance.IsInit) {
            status = HttpStatusCode.OK;
          }
          else {
            outStrs = "bad service " + service;
          }
          SendStatus(socket, status, outStrs, remoteAddress, false);
          return true;
        case "/uplog":
        case "/upload":
          var uplogStat = HttpStatusCode.InternalServerError; // to proxy
          string outStrl;
          if (HubDealerProxy.Instance.IsInit) {
            outStrl = HubDealerProxy.Instance.ProcessRequest(method, url, postData, contentType, remoteAddress, out uplogStat);
          }
          else {
            outStrl = "bad service " + service;
          }
          SendStatus(socket, uplogStat, outStrl, remoteAddress, false);
          return true;
        case "/lanralin": // rss
          // Only when the value passed as query fits this pattern does the request go to the RSS
          // proxy; anything else is answered 400 and kept open.
          if (query == (rx_i)"^/?rss")
          {
            var rssStat = HttpStatusCode.InternalServerError;
            string outStrr;
            outStrr = HubRssProxy.Instance.ProcessRequest(method, url, postData, contentType, remoteAddress, out rssStat);
            SendStatus(socket, rssStat, outStrr, remoteAddress, false);
            return true;
          }
          SendError(socket, HttpStatusCode.BadRequest, "bad service", remoteAddress);
          return true;
        case "":  // '/' empty string
          var outStr1 = Server.GetBasicHubInfo(remoteAddress, LocalAddress(socket));
          SendStatus(socket, HttpStatusCode.OK, outStr1, remoteAddress, false);
          return true;
        default: // not a proxied service: the hub's own (hubcmd, hubtables) follow
          return false;
      }
    }
    /// <summary>
    /// Content-Length counts UTF-8 bytes, not characters; for example, "é" is 1 character but 2
    /// bytes. The keep-alive headers are sent only when the socket stays open, and it is closed
    /// right after the body when close is true.
    /// </summary>
    public static void SendStatus(Socket socket, HttpStatusCode status, string contentType, string s, string address, bool close)
    {
      if (status != HttpStatusCode.OK || Properties.Settings.Default.ExtraLogVerbosity)
        Logger.WriteVerbose("HubServerListener Sending Http Status {0} {1} to {2} ({3})", (int)status, status, address, s);
      SendReply(socket, string.Format("HTTP/1.1 {0} {1}", (int)status, status));
      SendReply(socket, string.Format("Content-Type: {0}", contentType));
      // Decoding to bytes before the headers are written lets Content-Length match exactly what
      // socket.Send writes.
      var body = Encoding.UTF8.GetBytes(s);
      SendReply(socket, string.Format("Content-Length: {0}", body.Length));

      if (!close)
      {
        SendReply(socket, "Connection: keep-alive");
        SendReply(socket, string.Format("Keep-Alive: timeout={0}", SocketTimeout));
      }
      SendReply(socket, "");
      socket.Send(body);
      if (close) socket.Close();
    }
    internal static void SendStatus(Socket socket, HttpStatusCode status, string s, string address, bool close)
    {
      SendStatus(socket, status, "application/json; charset=utf-8", s, address, close);
    }
    /// <summary>
    /// Errors are sent with keep-alive, so the client may send its next request on the same socket.
    /// </summary>
    private void SendError(Socket socket, HttpStatusCode status, string s, string address)
    {
      SendStatus(socket, status, s, address, false);
    }
    /// <summary>
    /// The whole file is copied into memory before anything is sent. Content-Length comes from the
    /// file's length, and the file stays open until the send ends.
    /// </summary>
    public static void SendFile(Socket socket, string path, string address, bool close)
    {
      using (var file = File.OpenRead(path))
      {
        var fileName = Path.GetFileName(path);
        var inStatus = HttpStatusCode.OK;

        var ms = new MemoryStream();
        var writer = new BinaryWriter(ms);
        var buffer = new byte[65536];
        int read;
        while ((read = file.Read(buffer, 0, buffer.Length)) > 0)
          writer.Write(buffer, 0, read);
        var bytes = ms.ToArray();

        SendReply(socket, string.Format("HTTP/1.1 {0} {1}", (int)inStatus, inStatus));
        SendReply(socket, string.Format("Content-Type: {0}", "application/octet-stream"));
        SendReply(socket, string.Format("Content-Length: {0}", file.Length));
        SendReply(socket, "Content-disposition: attachment; filename=" + fileName);
        SendReply(socket, "");
        socket.Send(bytes);
        if (close) socket.Close();
      }
    }

    // writing a server var len response:
    // http://en.wikipedia.org/wiki/Chunked_transfer_encoding
    private static void SendAsChunk(Socket socket, string s)
    {
      var len = s.Length;
      var lenHex = len.ToString("X");
      SendReply(socket, lenHex);
      SendReply(socket, s);
    }

    /// <summary>
    /// Every line sent gets a CRLF ending and is encoded as UTF-8, which HTTP header lines need.
    /// </summary>
    private static void SendReply(Socket socket, string text)
    {
      var textBytes = Encoding.UTF8.GetBytes(text + "\r\n");
      socket.Send(textBytes);
    }
    /// <summary>
    /// Peeks up to 1024 bytes without taking them, then takes only the bytes up to and including
    /// the first '\n', so later data stays for the next call. For example, "Host: x\r\n" has '\n'
    /// at index 8, so 9 bytes are read and "Host: x" is returned. More than 128 bytes without a
    /// newline throws; fewer returns null. A line must end in CRLF, or the method throws.
    /// </summary>
    private string ReceiveLine(Socket socket)
    {
      var bytes = new byte[1024];
      var chars = new char[1024];
      var available = socket.Receive(bytes, SocketFlags.Peek);
      if (available == 0) return null;
      int i = 0;
      for (i = 0; i < available; ++i)
        if (bytes[i] == '\n') break;
      if (bytes[i] != '\n')
      {
        if (available > 128) throw new HubListenerException("bad recvLine, no newline, too long");
        return null; // some time we'll call recv later
      }
      var read = socket.Receive(bytes, i+1, SocketFlags.None);
      if (read != i + 1) throw new Exception("bad recvLine actual read");
      var numChars = Encoding.ASCII.GetChars(bytes, 0, i + 1, chars, 0);
      if (chars[numChars-1] != '\n') throw new Exception("bad recvLine no newline");
      if (chars[numChars-2] != '\r') throw new Exception("bad recvLine no cr");
      return new string(chars, 0, numChars-2);
    }
    /// <summary>
    /// Dispose and Close act only on the listening socket; the sockets in the kept-alive list are
    /// untouched.
    /// </summary>
    public void Dispose()
    {
      m_ListenSocket?.Dispose();
    }
    public void Close()
    {
      m_ListenSocket?.Close();
    }

    // Begin IHubListener implementation...

    public void OnFlush(BinaryWriter writer, IDisposable obj, bool sendLen)
    {
      var socket = obj as Socket;
      if (socket == null) return; // invalid handle
      var ms = writer.BaseStream as MemoryStream;
      if (ms == null) return; // invalid handle
      var bytes = ms.ToArray();
      ms.SetLength(0);

      // writing a server var len response:
      // http://en.wikipedia.org/wiki/Chunked_transfer_encoding
      var len = bytes.Length;
      if (sendLen)
        len += 4; // chunk len not included in chunk len
      var lenHex = len.ToString("X");

      var respHeader = Encoding.ASCII.GetBytes(lenHex + "\r\n");
      var fullReply = new List<byte>(respHeader);
      if (sendLen)
      {
        var sendLenBytes = BitConverter.GetBytes(bytes.Length);
        if (!BitConverter.IsLittleEndian) Array.Reverse(sendLenBytes);
        fullReply.AddRange(sendLenBytes);
      }
      fullReply.AddRange(bytes);
      fullReply.AddRange(Encoding.ASCII.GetBytes("\r\n"));
      socket.Send(fullReply.ToArray());
    }

    public void OnDispose(IDisposable obj)
    {
      var socket = obj as Socket;
      if (socket == null) return; // invalid handle
      socket.Dispose();
    }

    /// <summary>
    /// Shuts down both directions before Disconnect and Close. Errors are only logged, so the
    /// stream's caller never sees them.
    /// </summary>
    public void OnClose(IDisposable obj)
    {
      var socket = obj as Socket;
      if (socket == null) return; // invalid handle
      try
      {
        socket.Shutdown(SocketShutdown.Both);
        socket.Disconnect(false);
        socket.Close();
      }
      catch (SocketException ex)
      {
        Logger.WriteException(ex, string.Format("HubSender Close Socket Exception {0}", ex.ErrorCode));
      }
      catch (Exception ex)
      {
        Logger.WriteException(ex, "HubSender Close Exception");
      }
    }

  // End IHubListener implementation...

  }

  // usually not logged, on non-critical stuff
  internal class HubListenerException : Exception
  {
    public HubListenerException(string message) : base(message)
    {
    }
  }

}
