using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using AddinExpress.MSO;
using JalnoVan;
using Microsoft.Office.Interop.Excel;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The core's spreadsheet service over HTTP, on this machine: answers RtdListEx from a table of
    /// "FuncName|arg|arg..." values ("#VALUE!" for what it doesn't know), and keeps the calls it got.
    /// The add-in finds it through the registry keys the client program writes (CoreClient).
    /// </summary>
    public class AddInCore : IDisposable
    {
        const string Key = @"SOFTWARE\Solvelin\CoreClient";
        readonly HttpListener m_Listener = new HttpListener();
        public readonly Dictionary<string, string> Values = new Dictionary<string, string>();
        public readonly List<string[]> Calls = new List<string[]>();   // one "FuncName|args" a function, a call

        public AddInCore()
        {
            // Binding port 0 makes the system choose a free loopback port. It is read and released
            // here so that HttpListener can take it.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port;
            port.Stop();
            m_Listener.Prefixes.Add(url + "/");
            m_Listener.Start();
            // A background thread does not keep the test process alive after the tests end.
            new Thread(Serve) { IsBackground = true }.Start();
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Key))
            {
                key.SetValue("CoreUrl", url);
                key.SetValue("UseHttp", "True");
                key.SetValue("User", "tester");
            }
        }

        void Serve()
        {
            while (m_Listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContext throws once Dispose stops the listener, and returning ends this
                // thread.
                try { ctx = m_Listener.GetContext(); } catch (Exception) { return; }
                string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                // Paths other than RtdListEx get an empty JSON object.
                string reply = "{}";
                if (ctx.Request.Url.AbsolutePath == "/aocspread/RtdListEx")
                {
                    // Each function becomes its name and arguments joined by "|". For example,
                    // {FuncName:"Ace", Args:["TA25","Last"]} becomes "Ace|TA25|Last", the key
                    // AddInTests seeds with "123.45".
                    string[] funcs = JObject.Parse(body)["Params"]["f"]["Functions"]
                        .Select(f => string.Join("|", new[] { (string)f["FuncName"] }.Concat(f["Args"].Select(a => (string)a))))
                        .ToArray();
                    string[] values;
                    // Tests read and clear Calls and set Values on their own thread, so both are
                    // touched only under this lock.
                    lock (Calls)
                    {
                        Calls.Add(funcs);
                        // Values stay in request order, and any unknown key answers "#VALUE!",
                        // which the add-in must turn into an Excel error value.
                        values = funcs.Select(f => Values.TryGetValue(f, out string v) ? v : "#VALUE!").ToArray();
                    }
                    reply = JsonConvert.SerializeObject(new { RtdListExResult = values });
                }
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(reply);
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        public string[] LastCall()
        {
            lock (Calls)
                return Calls.LastOrDefault() ?? new string[0];
        }

        public void Dispose()
        {
            m_Listener.Stop();
            // The false argument keeps this from throwing when the key is already gone.
            Registry.CurrentUser.DeleteSubKeyTree(Key, false);
        }
    }

    public class AddInNetTcpTests
    {
        /// <summary>Over net.tcp the add-in's clients are made at its start, before any call to the core.</summary>
        [Fact]
        public void InitializeOverNetTcpSucceeds()
        {
            const string Key = @"SOFTWARE\Solvelin\CoreClient";
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Key))
            {
                key.SetValue("CoreUrl", "net.tcp://127.0.0.1:1");
                key.SetValue("UseHttp", "False");
                key.SetValue("User", "tester");
            }
            var functions = new AceFunctions();
            try
            {
                Assert.True(functions.Initialize());
            }
            finally
            {
                functions.Close();
                // The add-in leaves the process's log open, as AddInTests.Dispose notes, so it is
                // closed here too.
                Lanralin.Logger.CloseLogFile();
                Registry.CurrentUser.DeleteSubKeyTree(Key, false);
            }
        }
    }

    public class AddInTests : IClassFixture<AddInCore>, IDisposable
    {
        readonly AddInCore m_Core;
        readonly XLLModule m_Module = new XLLModule();   // the add-in, as Excel loads it

        public AddInTests(AddInCore core)
        {
            m_Core = core;
            // xUnit makes a new AddInTests for each test but shares one AddInCore, so each test
            // starts from this seed and an empty call list.
            lock (core.Calls)
            {
                core.Values["Ace|TA25|Last"] = "123.45";
                core.Calls.Clear();
            }
        }

        public void Dispose()
        {
            m_Module.Dispose();
            // the add-in opened the process's log (Logger.InitShare) and leaves it open: closed, so another test's Init takes
            Lanralin.Logger.CloseLogFile();
        }

        /// <summary>A worksheet function, as Excel calls it by its name.</summary>
        static object Call(string function, params object[] args)
        {
            // The worksheet functions are static methods of the nested XLLContainer type, so
            // Invoke gets a null target and the function name must match the method name exactly.
            return typeof(XLLModule).GetNestedType("XLLContainer", BindingFlags.NonPublic)
                .GetMethod(function).Invoke(null, args);
        }

        /// <summary>Excel calculates the cell again until its value is not #N/A.</summary>
        static object Recalc(string function, params object[] args)
        {
            // Polls every 100 ms for up to 20 s. On timeout it returns the last value, still #N/A,
            // so the test's assertion reports it.
            var sw = Stopwatch.StartNew();
            object value;
            do
            {
                value = Call(function, args);
                if (!ADXExcelError.xlErrorNA.Equals(value))
                    return value;
                Thread.Sleep(100);
            } while (sw.Elapsed.TotalSeconds < 20);
            return value;
        }

        [Fact]
        public void WorksheetFunctionGetsTheCoreValueThroughTheRtdServer()
        {
            // The first call comes before the RTD server has any value and answers #N/A.
            Assert.Equal(ADXExcelError.xlErrorNA, Call("ACE", "TA25", "Last"));   // not arrived yet
            Assert.Equal(123.45, Recalc("ACE", "TA25", "Last"));
            Assert.Contains("Ace|TA25|Last", m_Core.LastCall());
        }

        [Fact]
        public void CoreErrorTextBecomesAnExcelErrorValue()
        {
            Assert.Equal(ADXExcelError.xlErrorValue, Recalc("ACE", "TA25", "NoSuchField"));
        }

        [Fact]
        public void LongClusterStringReachesTheCoreWhole()
        {
            // Excel takes no topic longer than 255 characters: the function cuts it, AceFunctions joins it
            string cluster = "type=stock&" + new string('x', 600);
            // The cluster is 11 + 600 = 611 characters. That is past 255, so this key only matches
            // if the core gets the cluster whole.
            m_Core.Values["ACELIST|" + cluster + "|2|10|Last"] = "LUMI";
            Assert.Equal("LUMI", Recalc("ACELIST", cluster, 2, 10, "Last"));
        }

        [Fact]
        public void LocalFunctionIsAnsweredWithoutTheCore()
        {
            // Type.Missing stands in for an omitted optional argument.
            Assert.True(DateTime.TryParse(Call("AceXLL", Type.Missing) as string, out _));
            // The pause gives any core request time to arrive before the test checks that none
            // did.
            Thread.Sleep(1000);
            Assert.DoesNotContain(m_Core.Calls.SelectMany(c => c), f => f.StartsWith("ACEXLL"));
        }

        class UpdateEvent : IRTDUpdateEvent
        {
            /// <summary>
            /// UpdateNotify comes from the server's own thread, hence the Interlocked increment.
            /// </summary>
            public int Notified;
            public int HeartbeatInterval { get; set; }
            public void UpdateNotify() { Interlocked.Increment(ref Notified); }
            public void Disconnect() { }
        }

        [Fact]
        public void RtdServerHandsChangedValuesOnceAndStopsAskingForDisconnectedTopics()
        {
            var server = new AceRTDServer();
            var excel = new UpdateEvent();
            server.ServerStart(excel);
            try
            {
                Array last = new object[] { "AceFunction", "Ace", "TA25", "Last" };
                Array other = new object[] { "AceFunction", "Ace", "TA25", "High" };
                bool getNew = false;
                // A topic with no value yet answers "#NA".
                Assert.Equal("#NA", server.ConnectData(1, ref last, ref getNew));
                server.ConnectData(2, ref other, ref getNew);
                var sw = Stopwatch.StartNew();
                while (excel.Notified == 0 && sw.Elapsed.TotalSeconds < 20)
                    Thread.Sleep(100);
                int count = 0;
                // RefreshData returns a 2 by count array: row 0 holds topic IDs and row 1 their
                // values. The next line picks topic 1's value.
                var values = (object[,])server.RefreshData(ref count);
                Assert.Equal(2, count);
                Assert.Equal(123.45, Enumerable.Range(0, count).Where(i => (int)values[0, i] == 1).Select(i => values[1, i]).Single());
                // A second refresh with nothing new reports a count of 0, so each changed value is
                // handed over only once.
                server.RefreshData(ref count);
                Assert.Equal(0, count);

                server.DisconnectData(1);
                lock (m_Core.Calls)
                    m_Core.Calls.Clear();
                // Calls were cleared above. After 1.5 s the newest request must ask only for the
                // topic still connected.
                Thread.Sleep(1500);
                Assert.Equal(new[] { "Ace|TA25|High" }, m_Core.LastCall());
            }
            finally
            {
                server.ServerTerminate();
            }
        }
    }
}
