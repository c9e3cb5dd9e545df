using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using IndexFeed;
using Lanralin.Core;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The core server (core.exe) run as a process from a copy of its folder, its ports free ones and its index
    /// provider reading the index feed's stand-in; the tests talk to it over its WCF endpoints as the client does.
    /// </summary>
    public class CoreProcess : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "core-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        public readonly IndexFeedServer Feed;
        readonly Process m_Core;
        readonly string m_FeedFile = Path.Combine(Path.GetTempPath(), "indices-" + Guid.NewGuid().ToString("N") + ".json");

        /// <summary>The core's folder as the build leaves it, beside the tests' own.</summary>
        public static string CoreDir
        {
            get { return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(CoreProcess).Assembly.Location), "..", "core")); }
        }

        /// <summary>The HTTP JSON server's address ("http://127.0.0.1:port/"), when the core was given one.</summary>
        public readonly string HttpUrl;

        public CoreProcess() : this(false)
        {
        }

        protected CoreProcess(bool httpServer)
        {
            File.WriteAllText(m_FeedFile, "{\"report_type\": \"indices\", \"rows\": [{\"IndexID\": \"142\", \"lastIndexRate\": \"1234.5\", \"Change\": \"0.5\"}]}");
            Feed = new IndexFeedServer(FreePort(), m_FeedFile);
            Feed.Start();

            string bin = CoreDir;
            foreach (string file in Directory.GetFiles(bin, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(Dir, file.Substring(bin.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            int port = FreePort();
            Url = "net.tcp://localhost:" + port;
            var config = new XmlDocument();
            config.Load(Path.Combine(Dir, "core.exe.config"));
            Set(config, "WCFService", "tcpPort", port.ToString());
            Set(config, "WCFService", "httpPort", FreePort().ToString());
            Set(config, "Indx", "Url", Feed.Url);
            Set(config, "Indx", "FetchTimer", "1000");
            Set(config, "Settings", "AppDataFolder", Path.Combine(Dir, "AppData"));
            Set(config, "Settings", "TbcBufEnable", "True");   // the TBuf providers, none of them configured
            if (httpServer)
            {
                HttpUrl = "http://127.0.0.1:" + FreePort() + "/";
                Set(config, "Settings", "HttpServerAddress", HttpUrl);
            }
            config.Save(Path.Combine(Dir, "core.exe.config"));

            var psi = new ProcessStartInfo("mono", "core.exe") { WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            m_Core = Process.Start(psi);
            m_Core.OutputDataReceived += (s, e) => { };
            m_Core.BeginOutputReadLine();
            try
            {
                WaitReady();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        void WaitReady()
        {
            for (DateTime end = DateTime.Now.AddSeconds(90); ; Thread.Sleep(1000))
            {
                try
                {
                    if (Channel<ILanralinInfo>("LanralinInfo").GetStatus() == LanralinCoreStatus.Ready)
                        return;
                }
                catch (Exception) when (DateTime.Now < end && !m_Core.HasExited)
                {
                }
                if (DateTime.Now > end)
                    throw new TimeoutException("the core is not ready");
            }
        }

        static void Set(XmlDocument config, string section, string name, string value)
        {
            var el = config.SelectSingleNode("//Lanralin.Core.Properties." + section + "/setting[@name='" + name + "']/value");
            el.InnerText = value;
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>A client of the core's service (LanralinInfo, LanralinSession, LanralinRT...), bound as the client binds.</summary>
        public T Channel<T>(string service)
        {
            var binding = new NetTcpBinding(SecurityMode.None, false) { SendTimeout = TimeSpan.FromSeconds(15) };
            // Mono's net.tcp leaves an ambient transaction on the thread that makes the channel; the tests
            // after these would open their databases in it
            var ambient = System.Transactions.Transaction.Current;
            try
            {
                return new ChannelFactory<T>(binding, Url + "/Lanralin/Core/" + service).CreateChannel();
            }
            finally
            {
                System.Transactions.Transaction.Current = ambient;
            }
        }

        /// <summary>
        /// A session as a local client without a dealer opens it: its own token, logged in. The first login can
        /// meet the services reopening (the core opens its HTTP endpoints once the API permission comes), so it
        /// is tried again.
        /// </summary>
        public string Login(string user)
        {
            string token = new CoreToken("internal", user, Url, "ace", "5.0", FensaVio.Misc.GetUserMachineInfo(), DateTime.Now.AddMinutes(10)).ToString(false);
            for (int i = 0; ; i++)
            {
                try
                {
                    Assert.Equal("ok", Channel<ILanralinSession>("LanralinSession").Login(user, token));
                    return token;
                }
                catch (Exception e) when (i < 5 && (e is CommunicationException || e is TimeoutException))
                {
                    Thread.Sleep(2000);
                }
            }
        }

        public void Dispose()
        {
            if (m_Core != null && !m_Core.HasExited)
            {
                m_Core.Kill();
                m_Core.WaitForExit(10000);
            }
            Feed.Stop();
            try
            {
                Directory.Delete(Dir, true);
                File.Delete(m_FeedFile);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    public class CoreServerTests : IClassFixture<CoreProcess>
    {
        readonly CoreProcess m_Core;

        public CoreServerTests(CoreProcess core)
        {
            m_Core = core;
        }

        [Fact]
        public void RTGetDataAnswersTheRateTheIndexFeedGives()
        {
            string token = m_Core.Login("user1");
            var rt = m_Core.Channel<IRTService>("LanralinRT");

            Assert.Equal("1234.5", rt.GetData(token, "142", "last", null));
            Assert.Equal("TA-35", rt.GetData(token, "142", "name", null));
            Assert.Equal("0.5", rt.GetData(token, "142", "change", null));   // the feed's own change
        }

        /// <summary>What the core's window shows as CoreInfo: TBuf providers without configuration are left out.</summary>
        [Fact]
        public void CoreInfoTellsOfTheRunningProviders()
        {
            string token = m_Core.Login("user1");

            XElement info = m_Core.Channel<ILanralinInfo>("LanralinInfo").GetCoreInfo(token);

            Assert.NotNull(info.Descendants("Provider").FirstOrDefault(p => (string)p.Attribute("Name") == "indx"));
            Assert.Empty(info.Descendants().Where(e => e.Name.LocalName.StartsWith("BufProvider.")));
        }

        [Fact]
        public void RTGetDataWithABadSessionAnswersTheSessionErrorNotData()
        {
            var rt = m_Core.Channel<IRTService>("LanralinRT");

            Assert.Equal("bad token id. NaN", rt.GetData("no-such-session", "142", "last", null));
        }
    }

    /// <summary>The core process with its HTTP JSON server (htqp) on a free port of 127.0.0.1.</summary>
    public sealed class CoreHttpProcess : CoreProcess
    {
        public CoreHttpProcess() : base(true)
        {
        }
    }

    public class CoreHttpTests : IClassFixture<CoreHttpProcess>
    {
        readonly CoreHttpProcess m_Core;

        public CoreHttpTests(CoreHttpProcess core)
        {
            m_Core = core;
        }

        [Fact]
        public void HttpApiAnswersThePermissionErrorUntilASessionBringsTheApiPermission()
        {
            var http = new WebClient();
            string getData = m_Core.HttpUrl + "Lanralin/Core/LanralinRT/getdata?s=142&f=last&session=";

            Assert.Contains("'error': 'permission'", http.DownloadString(getData + "none"));

            string token = m_Core.Login("user2");
            string answer = null;
            for (var sw = Stopwatch.StartNew(); sw.Elapsed.TotalSeconds < 30; Thread.Sleep(500))
            {
                answer = http.DownloadString(getData + Uri.EscapeDataString(token));
                if (!answer.Contains("'error': 'permission'"))
                    break;
            }
            Assert.Equal("{\"GetDataResult\":\"1234.5\"}", answer);
        }
    }

    /// <summary>
    /// Closes the message box of the given caption a program shows in this application domain, keeping its text,
    /// as a user would.
    /// </summary>
    public class BoxCloser : MarshalByRefObject
    {
        volatile string m_Text;
        volatile bool m_Stop;

        public string Text { get { return m_Text; } }

        public void Stop() { m_Stop = true; }

        public void Start(string caption)
        {
            new Thread(() =>
            {
                var sw = Stopwatch.StartNew();
                while (m_Text == null && !m_Stop && sw.Elapsed.TotalSeconds < 60)
                {
                    Thread.Sleep(100);
                    Form box = null;
                    try { box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.IsHandleCreated && f.Text == caption); }
                    catch (InvalidOperationException) { }   // the list changed while read
                    if (box == null)
                        continue;
                    // the box draws its message itself (Mono's MessageBoxForm keeps it in a field of its own)
                    string message = string.Join(" ", box.GetType()
                        .GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly)
                        .Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(box) as string));
                    string text = box.Text + ": " + message;
                    box.Invoke((Action)box.Close);
                    m_Text = text;
                }
            }) { IsBackground = true }.Start();
        }
    }

    public class CoreProgramTests
    {
        static MethodInfo Main()
        {
            return Assembly.LoadFrom(Path.Combine(CoreProcess.CoreDir, "core.exe")).EntryPoint;
        }

        [Fact]
        public void RunCheckAnswersOneWithoutABoxWhileACoreRuns()
        {
            using (new Mutex(false, "NorvaNoZRun"))
            {
                Assert.Equal(1, Main().Invoke(null, new object[] { new[] { "-runcheck" } }));
            }
        }

        [Fact]
        public void ASecondCoreOfTheSameNameSaysSoAndAnswersOne()
        {
            string name = "CoreTest" + Guid.NewGuid().ToString("N");
            var closer = new BoxCloser();
            closer.Start("NorvaNoServer");
            try
            {
                using (new Mutex(false, name))
                    Assert.Equal(1, Main().Invoke(null, new object[] { new[] { "-name", name } }));
            }
            finally
            {
                closer.Stop();
            }
            Assert.Contains("already running", closer.Text);
        }

        [Fact]
        public void ACoreWithoutItsConfigFileSaysSoAndAnswersTwo()
        {
            string dir = Path.Combine(Path.GetTempPath(), "core-noconfig-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (string f in Directory.GetFiles(CoreProcess.CoreDir, "*.dll").Concat(new[] { Path.Combine(CoreProcess.CoreDir, "core.exe") }))
                File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
            File.Copy(typeof(CoreProgramTests).Assembly.Location, Path.Combine(dir, "Tests.dll"), true);
            AppDomain domain = AppDomain.CreateDomain("core-noconfig", null, new AppDomainSetup { ApplicationBase = dir, ConfigurationFile = Path.Combine(dir, "core.exe.config") });
            try
            {
                var closer = (BoxCloser)domain.CreateInstanceAndUnwrap(typeof(BoxCloser).Assembly.FullName, typeof(BoxCloser).FullName);
                closer.Start("NorvaNoServer");
                // a core that finds a config starts for good: it gets a minute, then the domain goes
                int rc = -1;
                var run = new Thread(() => rc = domain.ExecuteAssembly(Path.Combine(dir, "core.exe"), new[] { "-name", "CoreTest" + Guid.NewGuid().ToString("N") }));
                run.Start();
                Assert.True(run.Join(TimeSpan.FromSeconds(60)), "the core did not end");
                Assert.Equal(2, rc);
                Assert.Contains("Config file is missing", closer.Text);
            }
            finally
            {
                AppDomain.Unload(domain);
                try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }
}
