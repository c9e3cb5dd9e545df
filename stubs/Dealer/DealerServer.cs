// Stand-in for the dealer, the vendor's sign-in service (a sign-in service is not rebuilt): the client (and its
// password dialogs) reach it at <dealer>/ext/<topic> (Lanralin.Web.LanralinDealerHelper). It listens on 127.0.0.1
// and signs in the users of a text file (user|password|phone a line), giving a core token that names the core to
// connect to:
//   HEAD|GET /               200 (the client's check that the address answers)
//   GET  ext/version         {"version":...}
//   POST ext/login           username, password, program ("<software> v<version>"), machine (form fields):
//                            {"token":"dealer!user!software!version!core!machine!expiry!0000","services":{"core":..}}
//                            or {"error":"usernotexist"|"badpassword"}
//   POST ext/renewtoken      oldToken: the same token with a new expiry
//   POST ext/logout          token: {}
//   POST ext/findme          {"username","phonenumber"}: the user's phone? a verification code is "sent" (written
//                            to the console, there is no SMS here)
//   POST ext/changepass      {"username","password","newpassword","verificationcode"}: the password or the code
//                            must match; the new password is written to the file
// Tokens last an hour. Usage: Dealer.exe [port (4080)] [users file (users.txt beside it)] [core url].
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

namespace Dealer
{
    /// <summary>
    /// Main starts an HttpListener on the loopback address and passes each request to the thread
    /// pool. There, Serve reads the body and lets Answer build a JSON reply; a thrown exception
    /// becomes an error reply, an unknown path (a null reply) a 404 with an empty body, and HEAD
    /// gets no body. Login and renewal read form fields, while findme and changepass pull string
    /// fields out of flat JSON with a regular expression. Users are read from the file on every
    /// check and rewritten on a password change, all under the lock on the verification-code table
    /// that the pool threads share.
    /// </summary>
    public class DealerServer
    {
        readonly HttpListener m_Listener = new HttpListener();
        readonly string m_UsersFile;
        readonly string m_CoreUrl;
        readonly Dictionary<string, string> m_Codes = new Dictionary<string, string>();
        readonly Random m_Random = new Random();

        public DealerServer(int port, string usersFile, string coreUrl)
        {
            m_UsersFile = usersFile;
            m_CoreUrl = coreUrl;
            m_Listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 4080;
            string users = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.txt");
            string core = args.Length > 2 ? args[2] : "net.tcp://localhost:4070";
            var server = new DealerServer(port, users, core);
            server.m_Listener.Start();
            Console.WriteLine("Dealer: listening on 127.0.0.1:{0}, users {1}, core {2}", port, users, core);
            while (true)
            {
                HttpListenerContext ctx = server.m_Listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => server.Serve(ctx));
            }
        }

        void Serve(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath.TrimEnd('/').ToLowerInvariant();
            string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string reply;
            try
            {
                reply = Answer(path, body);
            }
            catch (Exception e)
            {
                reply = Json("error", e.Message);
            }
            if (reply == null)
                ctx.Response.StatusCode = 404;
            byte[] bytes = Encoding.UTF8.GetBytes(reply ?? "");
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            if (ctx.Request.HttpMethod != "HEAD")
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        string Answer(string path, string body)
        {
            var form = HttpUtility.ParseQueryString(body);
            switch (path)
            {
                case "":
                    return "dealer";
                case "/ext/version":
                    return Json("version", "8.1.0");
                case "/ext/login":
                    {
                        string err = CheckUser(form["username"], form["password"]);
                        if (err != null)
                            return Json("error", err);
                        string program = form["program"] ?? "";
                        Match m = Regex.Match(program, @"^(.*) v(.*)$");
                        return TokenReply(form["username"], m.Success ? m.Groups[1].Value : program, m.Success ? m.Groups[2].Value : "", form["machine"]);
                    }
                case "/ext/renewtoken":
                    {
                        string[] t = (form["oldToken"] ?? "").Split('!');
                        if (t.Length < 8 || !ReadUsers().ContainsKey(t[1]))
                            return Json("error", "token!Invalid");
                        return TokenReply(t[1], t[2], t[3], t[5]);
                    }
                case "/ext/logout":
                    return "{}";
                case "/ext/findme":
                    {
                        string user = Field(body, "username");
                        string[] u;
                        if (!ReadUsers().TryGetValue(user ?? "", out u) || u.Length < 3 || u[2] != Field(body, "phonenumber"))
                            return Json("error", "phone number does not match");
                        string code = m_Random.Next(100000, 1000000).ToString();
                        lock (m_Codes)
                            m_Codes[user] = code;
                        Console.WriteLine("Dealer: SMS to {0}: verification code {1}", u[2], code);
                        return "{}";
                    }
                case "/ext/changepass":
                    {
                        string user = Field(body, "username"), code = Field(body, "verificationcode"), stored;
                        string err;
                        if (!string.IsNullOrEmpty(code))
                        {
                            lock (m_Codes)
                                err = m_Codes.TryGetValue(user ?? "", out stored) && stored == code ? null : "BadConfirmCode";
                        }
                        else
                            err = CheckUser(user, Field(body, "password"));
                        string newPassword = Field(body, "newpassword");
                        if (err == null && string.IsNullOrEmpty(newPassword))
                            err = "empty password";
                        if (err != null)
                            return Json("error", err);
                        SetPassword(user, newPassword);
                        return "{}";
                    }
            }
            return null;
        }

        string TokenReply(string user, string software, string version, string machine)
        {
            string expiry = DateTime.Now.AddHours(1).ToString("o", CultureInfo.InvariantCulture);
            string token = string.Join("!", "dealer", user, software, version, m_CoreUrl, machine ?? "", expiry, "0000");
            return string.Format("{{\"token\":{0},\"expire\":{1},\"services\":{{\"core\":{{\"id\":\"core\",\"url\":{2}}}}}}}",
                Quote(token), Quote(expiry), Quote(m_CoreUrl));
        }

        /// <summary>null when the user's password matches, else the dealer's error.</summary>
        string CheckUser(string user, string password)
        {
            string[] u;
            if (!ReadUsers().TryGetValue(user ?? "", out u))
                return "usernotexist";
            return u.Length > 1 && u[1] == password ? null : "badpassword";
        }

        Dictionary<string, string[]> ReadUsers()
        {
            lock (m_Codes)
                return File.ReadAllLines(m_UsersFile).Where(l => l.Trim() != "" && !l.StartsWith("#"))
                    .Select(l => l.Split('|')).GroupBy(u => u[0]).ToDictionary(g => g.Key, g => g.First());
        }

        void SetPassword(string user, string password)
        {
            lock (m_Codes)
            {
                string[] lines = File.ReadAllLines(m_UsersFile);
                for (int i = 0; i < lines.Length; i++)
                {
                    string[] u = lines[i].Split('|');
                    if (!lines[i].StartsWith("#") && u[0] == user && u.Length > 1)
                    {
                        u[1] = password;
                        lines[i] = string.Join("|", u);
                    }
                }
                File.WriteAllLines(m_UsersFile, lines);
                m_Codes.Remove(user);
            }
        }

        /// <summary>A string field of a flat JSON object.</summary>
        static string Field(string json, string name)
        {
            Match m = Regex.Match(json, "\"" + name + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            return m.Success ? Regex.Unescape(m.Groups[1].Value) : null;
        }

        static string Json(string name, string value)
        {
            return "{" + Quote(name) + ":" + Quote(value) + "}";
        }

        static string Quote(string s)
        {
            return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
