using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Xml;
using IndexFeed;
using Lanralin.Core;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The core server (core.exe) run as a process from a copy of its folder, its ports free ones and its index
    /// provider reading the index feed's stand-in; the tests talk to it over its WCF endpoints as the client does.
    /// </summary>
    public sealed class CoreProcess : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "core-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        public readonly IndexFeedServer Feed;
        readonly Process m_Core;

        /// <summary>The core's folder as the build leaves it, beside the tests' own.</summary>
        public static string CoreDir
        {
            get { return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(CoreProcess).Assembly.Location), "..", "core")); }
        }

        public CoreProcess()
        {
            string feedFile = Path.Combine(Path.GetTempPath(), "indices-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(feedFile, "{\"report_type\": \"indices\", \"rows\": [{\"IndexID\": \"142\", \"lastIndexRate\": \"1234.5\", \"Change\": \"0.5\"}]}");
            Feed = new IndexFeedServer(FreePort(), feedFile);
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
            if (!m_Core.HasExited)
                m_Core.Kill();
            Feed.Stop();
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
        }

        [Fact]
        public void RTGetDataWithABadSessionAnswersTheSessionErrorNotData()
        {
            var rt = m_Core.Channel<IRTService>("LanralinRT");

            Assert.Equal("bad token id. NaN", rt.GetData("no-such-session", "142", "last", null));
        }
    }

    public class CoreProgramTests
    {
        [Fact]
        public void RunCheckAnswersOneWithoutABoxWhileACoreRuns()
        {
            string exe = Path.Combine(CoreProcess.CoreDir, "core.exe");
            MethodInfo main = Assembly.LoadFrom(exe).EntryPoint;
            using (new Mutex(false, "NorvaNoZRun"))
            {
                Assert.Equal(1, main.Invoke(null, new object[] { new[] { "-runcheck" } }));
            }
        }
    }
}
