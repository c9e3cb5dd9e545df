/*
 * Serves the HttpAccess RPC table over an HttpListener: the constructor binds and starts the
 * listener, Run starts a background thread that accepts requests, and each request is handed to a
 * thread-pool worker. The worker stores its context in a thread-static field, parses URL and POST
 * body, checks permission unless the route opted out, invokes the handler, serializes the result
 * to JSON and writes it with WriteResponse. WriteResponse reads that thread-static context, so it
 * works only on the worker thread handling the request, and it closes the response after one
 * write. CORS headers come from an extension method on the response.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Lanralin;
using Lanralin.Core;
using Lanralin.Core.Properties;
using Lanralin.Collections;
using fastJSON;
using System.Diagnostics;

namespace htqp {
  public class HttpRPCServer {

    private readonly HttpListener listener;
    private Thread listenThread;

    /// <summary>
    /// Thread-static so concurrent pool workers each see their own request; WriteResponse depends
    /// on DoClientRequest having set it on the same thread.
    /// </summary>
    [ThreadStatic]
    public static HttpListenerContext Context;

    //---------------------------------------

    public HttpRPCServer(params string[] prefixes)
    {
      if (!HttpListener.IsSupported) {
        throw (E)"HttpListener not supported";
      }
      listener = new HttpListener();

      if (prefixes == null || prefixes.Length == 0) {
        throw (E)"missing prefixes";
      }
      foreach (string prefix in prefixes) {
        listener.Prefixes.Add(prefix);
      }
      // The listener accepts connections from here on, but requests are only taken from its queue
      // once Run starts the loop.
      listener.Start();

      Logger.WriteInfo("HttpListener listen on: " + String.Join(",", prefixes));
    }

    //---------------------------------------------

    internal HttpAccess access = new HttpAccess();

    //---------------------------------------

    public void Listen(string id, Delegate del, string resName, DSi<string> mapping = null, bool needPerms = true) {
      // Unlike the typed overloads below, this one passes a result name, aliases and the
      // permission flag through.
      access.Listen(id, del, resName, mapping, needPerms);
    }

    //---------------------------------------
    private void _listen(string id, Delegate del) {
      // Registers with no result name, no aliases and permissions required.
      access.Listen(id, del);
    }

    //---------------------------------------

    public void Listen<X>(string id, f<X> d) {
      // Each typed overload only forwards to _listen; the concrete delegate type lets callers pass
      // a lambda or method group, which cannot convert to plain Delegate.
      _listen(id, d);
    }
    public void Listen<X, A>(string id, f1<X, A> d) {
      _listen(id, d);
    }
    public void Listen<X, A, B>(string id, f2<X, A, B> d) {
      _listen(id, d);
    }
    public void Listen<X, A, B, C>(string id, f3<X, A, B, C> d) {
      _listen(id, d);
    }
    public void Listen<X, A, B, C, D>(string id, f4<X, A, B, C, D> d) {
      _listen(id, d);
    }

    public void Listen<X, A, B, C, D, E>(string id, f5<X, A, B, C, D, E> d) {
      _listen(id, d);
    }
    public void Listen<X, A, B, C, D, E, F>(string id, f6<X, A, B, C, D, E, F> d) {
      _listen(id, d);
    }
    public void Listen<X, A, B, C, D, E, F, G>(string id, f7<X, A, B, C, D, E, F, G> d) {
      _listen(id, d);
    }
    public void Listen<X, A, B, C, D, E, F, G, H>(string id, f8<X, A, B, C, D, E, F, G, H> d) {
      _listen(id, d);
    }
    public void Listen<X, A, B, C, D, E, F, G, H, I>(string id, f9<X, A, B, C, D, E, F, G, H, I> d) {
      _listen(id, d);
    }

    public void Listen<X, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, Y, A1, A2>(string id, f26<X, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, Y, A1, A2> d) {
      _listen(id, d);
    }

    //---------------------------------------

    public void Run() {
      // Run may be called once; a second call throws because the thread field is already set.
      if (listenThread != null) {
        throw (E)"server already started";
      }
      listenThread = new Thread(ListenerThreadLoop);
      listenThread.Name = "httpsrv_listener_from_" + DateTime.Now.ToString("ddMMyyhhmmss");
      // Background, so this loop does not keep the process alive on shutdown.
      listenThread.IsBackground = true;
      listenThread.Start();
    }

    //---------------------------------------

    private void ListenerThreadLoop() {
            
      Logger.WriteInfo("Http Server started");
      while (listener.IsListening) {
        try {
          // GetContext blocks until a request arrives; the loop ends once the listener stops, and
          // other exceptions are logged before the loop continues.
          ThreadPool.QueueUserWorkItem(DoClientRequest, listener.GetContext());
        } catch (Exception exc) {
          AceLogger.WriteException(exc, "Exception in Http Server");
        }
      }
      Logger.WriteInfo("Http Server stoped");
    }

    //---------------------------------------
    private static long qid = 0;

    private void DoClientRequest(Object stateInfo) {

      Context = (HttpListenerContext)stateInfo;

      HttpListenerRequest request = Context.Request;
      // Interlocked gives each request a distinct number, stored as a request header so
      // WriteResponse can tag its log lines with it.
      long id = Interlocked.Increment(ref qid);
      request.Headers.Add("qid", id.ToString());

      object[] args = null;

      string url = request.RawUrl;
      Logger.WriteVerbose("[HTQP:{0}] << {1} << {2}", id, url, request.RemoteEndPoint.Address);

      string postData = null;

      if (request.HttpMethod == "POST") {
        postData = GetPostData(request);
        Logger.WriteVerbose("[HTQP:{0}] POST data = {1}", id, postData ?? "null");
      }
      HttpListenerResponse response = Context.Response;
      response.StatusCode = 200;
      response.KeepAlive = true;

      // Runs before the try block, so CORS headers are set for favicon and error responses too.
      response.AllowAccessControl(request, request.HttpMethod == "OPTIONS");

      try {
        if (url == (rx)@"\/?favicon") {
          return;
        }

        string user;
        // Lookup comes before the permission check so routes registered with needPerms false can
        // skip it; an unknown route still goes through the check, so a caller without permission
        // gets the permission error instead of unknown rpc.
        HttpAccess.HttpRPC m = access.FindRpcAndParseArgs(url, postData, out args, out user);

        bool doesntNeedPerm = m != null && !m.NeedPerms;

        if (!doesntNeedPerm && !NorvaNoServer.Instance.AllowPermission("", "ht")) {
          Logger.WriteWarning("HTQP: no permission");
          WriteResponse("{'error': 'permission', 'msg': 'You have no permission to use the API. Please contact support'}");
          return;
        }

        if (m == null) {
          throw (E)("unknown rpc " + url);
        }
        object rs = m.DoInvoke(args);

        // An XElement is turned into its XML text first, so it is serialized as a JSON string.
        if (rs is System.Xml.Linq.XElement) {
          rs = rs?.ToString();
        }

        string result = json.stringify(rs);
              
        result = m.WrapWcf(result);

        // Usage is counted in characters of the wrapped result, and only when a sid resolved to a
        // user.
        if (user != null) {
          NorvaNoServer.Instance.SecurityManager.AddUsageStats(user, result.Length);
        }
        Context.Response.ContentType = "application/json; charset=utf-8";

        WriteResponse(result);

      } catch (Exception exc) {
        Logger.WriteError("http rpc fail: " + exc.Message);
        Logger.WriteException(exc);
        try {
          // A failure while sending the error message is only logged.
          WriteResponse("{'error': 'exception', 'msg': '" + exc.Message + "'}");
        } catch (Exception) {
          AceLogger.WriteError("failed sending error to {0}", request.RemoteEndPoint.Address);
        }
      }
    }
		
    //---------------------------------------

    private static string GetPostData(HttpListenerRequest req) {
      try {
        // Disposing the reader also closes the request stream; a read failure returns null, which
        // FindRpcAndParseArgs treats as no body, falling back to the query string.
        using (var sr = new System.IO.StreamReader(req.InputStream))
          return sr.ReadToEnd();
      } catch (Exception exc) {
        Logger.WriteException(exc);
        return null;
      }
    }

    //---------------------------------------
        
    public static void WriteResponse(string s, bool error = false) {

      // Needs Context set on this thread by DoClientRequest.
      var qid = Context.Request.Headers["qid"];
      if (error) {
        Logger.WriteError("[HTQP:{0}] [E] << {1}", qid, s);
      }

      HttpListenerContext context = Context;
      HttpListenerResponse response = context.Response;
      System.IO.Stream output = response.OutputStream;
      byte[] buffer = Encoding.UTF8.GetBytes(s);

      // The body is written as UTF-8, matching the charset in the content type set for successful
      // results.
      output.Write(buffer, 0, buffer.Length);
      output.Flush();

      // Close ends the response, so each request can take only one WriteResponse call.
      response.Close();
    }

    //---------------------------------------

    public static string RemoteAddress(HttpListenerContext context) {
      var address = context.Request.RemoteEndPoint;
      // Formats the remote end point as Address:Port.
      return string.Format("{0}:{1}", address.Address, address.Port);
    }
        
  }

  //-----------------------------------------------

  //-----------------------------------------------

  public static class HttpExtension {
    
    //-----------------------------------------------

    public static void AllowAccessControl(this HttpListenerResponse response, HttpListenerRequest request, bool isOptions) {
      // Requests without an Origin header get no CORS headers.
      string origin = request.Headers["Origin"];
      if (origin == null) {
        // means its not Ajax (or no browser, prob C#), not really important though..
        return;
      }
      // Unless the origin compares equal to the HttpCORS setting through rx_i, the wildcard * is
      // sent instead of the caller's origin.
      if (origin != (rx_i)Settings.Default.HttpCORS) {
        origin = "*";
      }

      // Preflight OPTIONS requests also list the allowed request headers and methods.
      if (isOptions) {
        response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Accept, X-Requested-With");
        response.Headers.Add("Access-Control-Allow-Methods", "GET, POST");
      }

      response.Headers.Add("Access-Control-Allow-Credentials", "true");
      response.Headers.Add("Access-Control-Allow-Origin", origin);
      response.Headers.Add("Access-Control-Origin", "*");

    }

  }

}
