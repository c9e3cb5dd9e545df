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

        /// <summary>The address of the services' WebGet endpoints (httpPort), open once a session brings "ht".</summary>
        public readonly string WebUrl = "http://127.0.0.1:" + FreePort() + "/";

        public CoreProcess() : this(false)
        {
        }

        /// <summary>A core with its HTTP JSON server when asked, and this SQL run on its main database first.</summary>
        protected CoreProcess(bool httpServer, string mainSql = null)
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
            if (mainSql != null)
                Sqlite.Make(Path.Combine(Dir, "db", "aocmain"), "aocmain.db", mainSql);
            int port = FreePort();
            Url = "net.tcp://localhost:" + port;
            var config = new XmlDocument();
            config.Load(Path.Combine(Dir, "core.exe.config"));
            Set(config, "WCFService", "tcpPort", port.ToString());
            Set(config, "WCFService", "httpPort", new Uri(WebUrl).Port.ToString());
            Set(config, "Indx", "Url", Feed.Url);
            Set(config, "Indx", "FetchTimer", "1000");
            Set(config, "Settings", "AppDataFolder", Path.Combine(Dir, "AppData"));
            Set(config, "Settings", "TbcBufEnable", "True");   // the TBuf providers, none of them configured
            if (httpServer)
            {
                HttpUrl = "http://127.0.0.1:" + FreePort() + "/";
                Set(config, "Settings", "HttpServerAddress", HttpUrl);
            }
            Configure(config);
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
                    Drop("LanralinInfo");
                }
                if (DateTime.Now > end)
                    throw new TimeoutException("the core is not ready");
            }
        }

        /// <summary>The settings of a core of its own (its stand-ins'), before it starts.</summary>
        protected virtual void Configure(XmlDocument config)
        {
        }

        /// <summary>Sets a setting of core.exe.config; one its section does not hold is added to it.</summary>
        protected static void Set(XmlDocument config, string section, string name, string value)
        {
            var el = config.SelectSingleNode("//Lanralin.Core.Properties." + section + "/setting[@name='" + name + "']/value");
            if (el == null)
            {
                var setting = config.CreateElement("setting");
                setting.SetAttribute("name", name);
                config.SelectSingleNode("//Lanralin.Core.Properties." + section).AppendChild(setting);
                el = setting.AppendChild(config.CreateElement("value"));
            }
            el.InnerText = value;
        }

        protected static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>The client that Channel made for each service, kept while it serves.</summary>
        readonly System.Collections.Generic.Dictionary<string, ICommunicationObject> m_Channels = new System.Collections.Generic.Dictionary<string, ICommunicationObject>();

        /// <summary>
        /// A client of the core's service (LanralinInfo, LanralinSession, LanralinRT...), bound as the client binds.
        /// One client a service is made and kept: a client that ends can leave its session on Mono's listener after
        /// its socket is gone, and while it is there the listener drops each new connection to the service.
        /// </summary>
        public T Channel<T>(string service)
        {
            var binding = new NetTcpBinding(SecurityMode.None, false) { SendTimeout = TimeSpan.FromSeconds(15) };
            // Mono's net.tcp leaves an ambient transaction on the thread that makes the channel; the tests
            // after these would open their databases in it
            var ambient = System.Transactions.Transaction.Current;
            try
            {
                lock (m_Channels)
                {
                    ICommunicationObject kept;
                    if (!m_Channels.TryGetValue(service, out kept) || kept.State > CommunicationState.Opened)
                        m_Channels[service] = kept = (ICommunicationObject)new ChannelFactory<T>(binding, Url + "/Lanralin/Core/" + service).CreateChannel();
                    return (T)kept;
                }
            }
            finally
            {
                System.Transactions.Transaction.Current = ambient;
            }
        }

        /// <summary>Lets the service's client go once a call on it failed (the core not up yet, or its services reopened).</summary>
        void Drop(string service)
        {
            lock (m_Channels)
            {
                ICommunicationObject kept;
                if (m_Channels.TryGetValue(service, out kept))
                {
                    kept.Abort();
                    m_Channels.Remove(service);
                }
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
                    Drop("LanralinSession");
                    Thread.Sleep(2000);
                }
            }
        }

        /// <summary>The core's answer once it is the expected one (the feeds come some seconds after the start, more on a busy machine).</summary>
        public string WaitData(string token, string item, string field, string expected)
        {
            string answer = null;
            for (var sw = Stopwatch.StartNew(); sw.Elapsed.TotalSeconds < 90 && answer != expected; Thread.Sleep(500))
            {
                try
                {
                    answer = Channel<IRTService>("LanralinRT").GetData(token, item, field, null);
                }
                catch (Exception e) when (e is CommunicationException || e is TimeoutException)
                {
                    // the services reopen when the first session brings its permissions
                    Drop("LanralinRT");
                }
            }
            return answer;
        }

        public virtual void Dispose()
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
            Assert.Equal("1234.5", rt.GetData(token, "142", "lasttrade", null));   // the name the item details ask it by
        }

        /// <summary>The client's threads call at once over one client of a service (Mono's net.tcp session).</summary>
        [Fact]
        public void CallsAtOnceOverOneClientOfTheCoreClientGetTheirOwnAnswers()
        {
            string token = m_Core.Login("user1");
            System.ServiceModel.NetTcpBinding binding;
            EndpointAddress address;
            Lanralin.CoreClient.CoreClient.Instance.GetServiceInfo(m_Core.Url + "/Lanralin/Core/LanralinRT", out binding, out address);
            using (var rt = new Lanralin.CoreClient.Services.RTServiceClient(binding, address))
            {
                var ambient = System.Transactions.Transaction.Current;   // Mono's net.tcp leaves one (see Channel)
                rt.Open();
                System.Transactions.Transaction.Current = ambient;
                var expected = new[] { Tuple.Create("last", "1234.5"), Tuple.Create("name", "TA-35"), Tuple.Create("change", "0.5") };
                var answers = new System.Collections.Concurrent.ConcurrentBag<Tuple<string, string>>();
                var threads = Enumerable.Range(0, 6).Select(t => new Thread(() =>
                {
                    for (int i = 0; i < 10; i++)
                    {
                        var f = expected[(t + i) % expected.Length];
                        answers.Add(Tuple.Create(f.Item2, rt.GetData(token, "142", f.Item1, null)));
                    }
                })).ToList();
                threads.ForEach(t => t.Start());
                threads.ForEach(t => t.Join());
                Assert.Equal(60, answers.Count);
                Assert.All(answers, a => Assert.Equal(a.Item1, a.Item2));
            }
        }

        /// <summary>
        /// A new quote grid asks the field chain of its first item's kind (AceBase.GetDefaultFields), an index's
        /// (view type n) being funds4grid, and takes its sub-chains as tabs: fields the core serves for the item.
        /// </summary>
        [Fact]
        public void TheFieldChainOfANewGridsFirstItemHoldsTabsOfFieldsTheCoreServesForIt()
        {
            string token = m_Core.Login("user1");
            var rt = m_Core.Channel<IRTService>("LanralinRT");

            Assert.Equal("n", rt.GetItemInfo(token, "142").ViewType);
            Assert.All(new[] { "Stocks", "Bonds", "Maof", "Warrant", "ProvidentFund" }, c => Assert.Contains(rt.GetFieldChain(token, c).Content, f => f.IsChain));
            var tab = rt.GetFieldChain(token, rt.GetFieldChain(token, "funds4grid").Content.Single(f => f.IsChain).Symbol);
            Assert.Equal(new[] { "last", "change" }, tab.Content.Select(f => f.Symbol));
            Assert.Equal("1234.5", rt.GetData(token, "142", tab.Content[0].Symbol, null));
        }

        /// <summary>The chart asks an item's history as RealTime: the item's own kind, the daily bars of the history database.</summary>
        [Fact]
        public void TheChartsHistoryRequestAnswersTheItemsDailyBars()
        {
            string token = m_Core.Login("user1");
            int day = (int)(new DateTime(2026, 12, 10) - new DateTime(1970, 1, 1)).TotalDays;
            Sqlite.Make(Path.Combine(m_Core.Dir, "db", "aochist"), "aochist.db",
                "delete from HistTrade; insert into HistTrade values ('143', " + (day - 1) + ", 10, 12, 9, 11, 500, 0), ('143', " + day + ", 11, 13, 10, 12, 600, 0)");
            var request = new HistDataRequest { ID = "1", Seccode = "143", DataKind = HistSqlDataKind.RealTime.ToString(), TradeStage = "Normal" };

            var answer = m_Core.Channel<ILanralinHistService>("LanralinHist").MultiGetHistData(token, new MultiHistDataRequest(new System.Collections.Generic.List<HistDataRequest> { request })).Responses.Single();

            Assert.Equal(new[] { 11.0, 12.0 }, answer.Values.Select(v => v.Close));
            Assert.Equal(new DateTime(2026, 12, 10), answer.Values[1].Time);
            Assert.NotEqual(HistSqlDataKind.RealTime.ToString(), answer.DataKind);
        }

        /// <summary>The chart's intraday modes ask the IntraDay kind: the bars of the history database's IntraDay table,
        /// their times in seconds since 1970, the rate column the bar's open.</summary>
        [Fact]
        public void TheChartsIntradayRequestAnswersTheItemsIntradayBars()
        {
            string token = m_Core.Login("user1");
            long ten = (long)(new DateTime(2026, 12, 10, 10, 0, 0) - new DateTime(1970, 1, 1)).TotalSeconds;
            Sqlite.Make(Path.Combine(m_Core.Dir, "db", "aochist"), "aochist.db", "delete from IntraDay; insert into IntraDay values " +
                "('143', '" + (ten + 900) + "', 11, 13, 10, 12, 600, 0), ('143', '" + ten + "', 10, 12, 9, 11, 500, 0)");
            var request = new HistDataRequest { ID = "1", Seccode = "143", DataKind = HistSqlDataKind.Intraday.ToString(), Cycle = "", TradeStage = "PreOpening, Session" };

            var answer = m_Core.Channel<ILanralinHistService>("LanralinHist").MultiGetHistData(token, new MultiHistDataRequest(new System.Collections.Generic.List<HistDataRequest> { request })).Responses.Single();

            Assert.Equal(new[] { 11.0, 12.0 }, answer.Values.Select(v => v.Close));
            Assert.Equal(new[] { 10.0, 11.0 }, answer.Values.Select(v => v.Open));
            Assert.Equal(new DateTime(2026, 12, 10, 10, 15, 0), answer.Values[1].Time);
            Assert.Equal(HistSqlDataKind.Intraday, (HistSqlDataKind)Enum.Parse(typeof(HistSqlDataKind), answer.DataKind));
        }

        /// <summary>The chart asks its main item's dividends (the Dividend kind): the rows of the history database's vDividends,
        /// in date order whatever order they were inserted in.</summary>
        [Fact]
        public void TheChartsDividendRequestAnswersTheItemsDividendsInDateOrder()
        {
            string token = m_Core.Login("user1");
            int day = (int)(new DateTime(2026, 12, 10) - new DateTime(1970, 1, 1)).TotalDays;
            Sqlite.Make(Path.Combine(m_Core.Dir, "db", "aochist"), "aochist.db",
                "delete from vDividends; insert into vDividends values ('143', " + day + ", 1, 2.5); insert into vDividends values ('143', " + (day - 7) + ", 1, 1.5)");
            var request = new HistDataRequest { ID = "1", Seccode = "143", DataKind = HistSqlDataKind.Dividend.ToString(), Cycle = "", TradeStage = "Normal" };

            var answer = m_Core.Channel<ILanralinHistService>("LanralinHist").MultiGetHistData(token, new MultiHistDataRequest(new System.Collections.Generic.List<HistDataRequest> { request })).Responses.Single();

            Assert.Equal(new[] { new DateTime(2026, 12, 3), new DateTime(2026, 12, 10) }, answer.Values.Select(v => v.Time));
            Assert.Equal(new[] { 1.5, 2.5 }, answer.Values.Select(v => v.Close));
        }

        /// <summary>An item of a provider beside the main database (the shipped XData sample): its details' type is
        /// its own item type's, the database having the security type's field but not the item.</summary>
        [Fact]
        public void RTGetItemInfoOfAnXDataItemNamesIt()
        {
            string token = m_Core.Login("user1");
            var rt = m_Core.Channel<IRTService>("LanralinRT");

            Assert.Equal("Sample fund", rt.GetItemInfo(token, "X.FUND1").Name);
        }

        /// <summary>The day database's status is Ok from the updater's first pass over its shipped copy, not its next one five minutes on.</summary>
        [Fact]
        public void TheDayDatabaseIsOkFromTheUpdatersFirstPass()
        {
            var info = m_Core.Channel<ILanralinInfo>("LanralinInfo");
            Func<string> day = () => info.GetStatusExt(false).Services.Single(s => s.Service == "db" && s.SubService == "aocday").Status;
            for (DateTime end = DateTime.Now.AddSeconds(30); day() != "Ok" && DateTime.Now < end; Thread.Sleep(1000))
            {
            }
            Assert.Equal("Ok", day());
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

        /// <summary>The search's replacement of the shipped itemsearchhelper.ace (ta35 for TA-35) is found whatever the case typed.</summary>
        [Fact]
        public void ASearchTypedInCapitalsTakesItsReplacement()
        {
            string token = m_Core.Login("user1");
            var rt = m_Core.Channel<IRTService>("LanralinRT");

            Assert.Contains(rt.SearchItem(token, "TA35", 10), i => i.Symbol == "142");
        }

        [Fact]
        public void RTGetDataWithABadSessionAnswersTheSessionErrorNotData()
        {
            var rt = m_Core.Channel<IRTService>("LanralinRT");

            Assert.Equal("bad token id. NaN", rt.GetData("no-such-session", "142", "last", null));
        }
    }

    /// <summary>The core process with the user's translations file (ns2heb.ace) naming one value twice, in two cases.</summary>
    public sealed class CoreTranslationsProcess : CoreProcess
    {
        protected override void Configure(XmlDocument config)
        {
            Directory.CreateDirectory(Path.Combine(Dir, "AppData"));
            File.WriteAllText(Path.Combine(Dir, "AppData", "ns2heb.ace"),
                "<Namespaces><Namespace value=\"Stocks\" hebrew=\"מניות\" /><Namespace value=\"stocks\" hebrew=\"מניות\" /></Namespaces>");
        }
    }

    public class CoreTranslationsTests : IClassFixture<CoreTranslationsProcess>
    {
        readonly CoreTranslationsProcess m_Core;

        public CoreTranslationsTests(CoreTranslationsProcess core)
        {
            m_Core = core;
        }

        [Fact]
        public void ATranslationNamedTwiceLeavesTheCoreStartingWithItsFieldChains()
        {
            string token = m_Core.Login("user1");

            Assert.Contains(m_Core.Channel<IRTService>("LanralinRT").GetFieldChain(token, "Stocks").Content, f => f.IsChain);
        }
    }

    /// <summary>
    /// The core process with its feeds' providers enabled as a user enables them in core.exe.config, each reading its
    /// stand-in on a free port of 127.0.0.1: K300 (K300Feed, from a data file of its own), Yahoo (YahooQuotes, as the
    /// web proxy of Connection's ProxyUrl, a user-scoped setting), M2k (the terminal's stand-in m2k.exe, which the
    /// provider starts from its folder); and a core hub (HubMode Server, Save: a full hub, not a proxy alone) on HubListenPort.
    /// </summary>
    public sealed class CoreFeedsProcess : CoreProcess
    {
        public readonly string K300Data = TempFile("VA 0001X00629014      TEVA      TEVA           TEVA           TEVA00100201001000000123IL0000629014\n"
            + "VAE0002X01081124     ELBIT     ELBIT          ELBIT          ELBIT00100201001000000123IL0001081124\n"
            + "VHX00629014  1015009:45   +1.50   +0.00000000250000000250000025375000001  00\n"
            + "VHX01081124  5250009:46   +1.50   +0.00000000010000000010000005250000001  00\n");
        public K300Feed.K300FeedServer K300;
        public int HubPort, HubPrefixPort;
        public readonly string M2kFolder = Path.Combine(Path.GetTempPath(), "m2k-" + Guid.NewGuid().ToString("N"));
        public readonly YahooQuotes.QuoteServer Yahoo = new YahooQuotes.QuoteServer(0, TempFile("s,n,l1\nIBM,\"IBM\",182.35\n"));

        static string TempFile(string text)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, text);
            return file;
        }

        protected override void Configure(XmlDocument config)
        {
            K300 = new K300Feed.K300FeedServer(0, K300Data, "k300user", "secret");
            K300.Start();
            Yahoo.Start();
            Set(config, "Settings", "K300Enabled", "True");
            Set(config, "K300Provider", "TaseIPAndPort", "127.0.0.1:" + K300.Port);
            Set(config, "K300Provider", "TaseUser", "k300user");
            Set(config, "K300Provider", "TasePassword", "secret");
            Set(config, "K300Provider", "TradingDays", "Sunday,Monday,Tuesday,Wednesday,Thursday,Friday,Saturday");
            Set(config, "K300Provider", "TradingHours", "00:00-23:59");
            Set(config, "Yahoo", "Enabled", "True");
            Set(config, "Yahoo", "MinimalTimer", "500");
            Set(config, "Connection", "ProxyUrl", "127.0.0.1:" + Yahoo.Port);
            Directory.CreateDirectory(M2kFolder);
            string stub = Path.GetDirectoryName(typeof(M2k.M2kTerminal).Assembly.Location);
            foreach (string f in new[] { "m2k.exe", "m2kbursa.anf", "m2kdata.txt" })
                File.Copy(Path.Combine(stub, f), Path.Combine(M2kFolder, f));
            int m2kPort = FreePort();
            File.WriteAllText(Path.Combine(M2kFolder, "m2k.cfg"), "[comm]\nmode=tcp\n[ace]\nport=" + m2kPort + "\nversion=3.50\ndata=m2kdata.txt\n");
            Set(config, "Settings", "M2kEnabled", "True");
            Set(config, "M2kProvider", "M2Kport", m2kPort.ToString());
            Set(config, "M2kProvider", "MgmConfigurationPath", M2kFolder);
            HubPort = FreePort();
            Set(config, "Settings", "HubMode", "Server, Save");
            Set(config, "HubServer", "HubListenPort", HubPort.ToString());
            HubPrefixPort = FreePort();
            Set(config, "HubServer", "HubListenerPrefix", "http://127.0.0.1:" + HubPrefixPort + "/");
        }

        public override void Dispose()
        {
            base.Dispose();
            K300?.Stop();
            Yahoo.Stop();
            try
            {
                Directory.Delete(M2kFolder, true);
            }
            catch (IOException) { }
        }
    }

    public class CoreFeedsTests : IClassFixture<CoreFeedsProcess>
    {
        readonly CoreFeedsProcess m_Core;

        public CoreFeedsTests(CoreFeedsProcess core)
        {
            m_Core = core;
        }

        [Fact]
        public void TheK300ProviderReadsTheFeedOnceTheMainDatabaseIsLoaded()
        {
            string token = m_Core.Login("user1");

            Assert.Equal("10150", m_Core.WaitData(token, "629014", "last", "10150"));
            File.AppendAllText(m_Core.K300Data, "VHX00629014  1017509:55   +1.50   +0.00000000100000000350000035375000002  00\n");
            Assert.Equal("10175", m_Core.WaitData(token, "629014", "last", "10175"));
        }

        [Fact]
        public void TheM2kProviderJoinedToTheCoreGivesTheTerminalsValues()
        {
            string token = m_Core.Login("user1");

            Assert.Equal("101.31", m_Core.WaitData(token, "1135912", "last", "101.31"));
            File.AppendAllText(Path.Combine(m_Core.M2kFolder, "m2kdata.txt"), "1135912|4|101.5\n");
            Assert.Equal("101.5", m_Core.WaitData(token, "1135912", "last", "101.5"));
        }

        [Fact]
        public void AClientCoreReadsTheK300TableOfItsCoreHub()
        {
            HubClientCoreProcess.HubPort = m_Core.HubPort;
            using (var client = new HubClientCoreProcess())
            {
                // the client core's hub client brings the token of its first session to the hub
                string token = client.Login("user1");

                Assert.Equal("52500", client.WaitData(token, "1081124", "last", "52500"));
                // two trades at once: the hub's updates after its image, each in its turn
                File.AppendAllText(m_Core.K300Data, "VHX01081124  5260009:50   +1.50   +0.00000000010000000020000010510000002  00\n"
                    + "VHX01081124  5270009:51   +1.50   +0.00000000010000000030000015780000003  00\n");
                Assert.Equal("52700", client.WaitData(token, "1081124", "last", "52700"));
            }
        }

        [Fact]
        public void TheCoreHubServesKeptAliveConnectionsWhileItStreamsTheTablesOnOne()
        {
            string token = m_Core.Login("user1");
            using (var stream = HubConnection())
            using (var other = HubConnection())
            {
                // a client core asks its tables on a connection that its earlier request kept alive
                Assert.Contains("\"hub\":\"NorvaNoServer\"", HubAsk(stream, "/"));
                HubSend(stream, "/hubtables?version=1&token=" + Uri.EscapeDataString(token));
                string tables = HubReceive(stream);
                while (!tables.Contains("<Config"))
                    tables += HubReceive(stream);   // the stream has begun: its configurations first
                Assert.StartsWith("HTTP/1.1 200", tables);
                // the hub's root (its basic info) asked twice on one connection: the second on the kept-alive one
                Assert.Contains("\"status\"", HubAsk(other, "/"));
                Assert.Contains("\"status\"", HubAsk(other, "/"));
            }
        }

        [Fact]
        public void TheCoreHubReadsAPostedBodyThatComesInSegments()
        {
            string token = m_Core.Login("user1");
            string body = "token=" + Uri.EscapeDataString(token) + "&info=" + Uri.EscapeDataString("{\"Tables\":[]}");
            using (var socket = HubConnection())
            {
                // a client core's alive command, its body sent in two parts
                socket.Send(System.Text.Encoding.ASCII.GetBytes("POST /hubcmd?cmd=alive HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: " + body.Length + "\r\n\r\n" + body.Substring(0, 10)));
                Thread.Sleep(500);
                socket.Send(System.Text.Encoding.ASCII.GetBytes(body.Substring(10)));

                Assert.StartsWith("HTTP/1.1 200", HubReceive(socket));
            }
        }

        [Fact]
        public void TheCoreHubKeepsRunningWhenItsClientsDropTheirConnections()
        {
            for (int i = 0; i < 400; i++)
            {
                // a peer gone (reset) before the hub's listener of HubListenerPrefix reads its request
                using (var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { LingerState = new LingerOption(true, 0) })
                {
                    socket.Connect(IPAddress.Loopback, m_Core.HubPrefixPort);
                    HubSend(socket, "/hubcmd?cmd=stats");
                }
            }
            Thread.Sleep(2000);

            Assert.Contains("\"status\"", new WebClient().DownloadString("http://127.0.0.1:" + m_Core.HubPrefixPort + "/"));
        }

        Socket HubConnection()
        {
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 15000 };
            socket.Connect(IPAddress.Loopback, m_Core.HubPort);
            return socket;
        }

        static void HubSend(Socket socket, string path)
        {
            socket.Send(System.Text.Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n"));
        }

        static string HubReceive(Socket socket)
        {
            var buffer = new byte[65536];
            int n = socket.Receive(buffer);
            Assert.True(n > 0, "the hub closed the connection");
            return System.Text.Encoding.UTF8.GetString(buffer, 0, n);
        }

        /// <summary>A GET on the connection and its whole reply (headers and the body of its Content-Length).</summary>
        static string HubAsk(Socket socket, string path)
        {
            HubSend(socket, path);
            for (string reply = HubReceive(socket); ; reply += HubReceive(socket))
            {
                int head = reply.IndexOf("\r\n\r\n");
                var length = System.Text.RegularExpressions.Regex.Match(reply, "Content-Length: (\\d+)");
                if (head > 0 && length.Success && System.Text.Encoding.UTF8.GetByteCount(reply.Substring(head + 4)) >= int.Parse(length.Groups[1].Value))
                    return reply;
            }
        }

        [Fact]
        public void TheYahooProviderDownloadsThroughTheProxyOfTheUserSettings()
        {
            string token = m_Core.Login("user1");

            Assert.Equal("182.35", m_Core.WaitData(token, "IBM", "last", "182.35"));
        }
    }

    /// <summary>A core of HubMode Client whose core hub (appSettings CoreHubDns) is on HubPort of this machine.</summary>
    public sealed class HubClientCoreProcess : CoreProcess
    {
        public static int HubPort;

        protected override void Configure(XmlDocument config)
        {
            Set(config, "Settings", "HubMode", "Client");
            Set(config, "Settings", "K300Enabled", "True");
            var appSettings = config.CreateElement("appSettings");
            var add = (XmlElement)appSettings.AppendChild(config.CreateElement("add"));
            add.SetAttribute("key", "CoreHubDns");
            add.SetAttribute("value", "127.0.0.1:" + HubPort);
            config.DocumentElement.InsertAfter(appSettings, config.SelectSingleNode("//configSections"));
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

    public class CoreWebGetTests : IClassFixture<CoreHttpProcess>
    {
        readonly CoreHttpProcess m_Core;

        public CoreWebGetTests(CoreHttpProcess core)
        {
            m_Core = core;
        }

        static string Get(string url)
        {
            try
            {
                return new WebClient().DownloadString(url);
            }
            catch (WebException e)
            {
                return e.Message;
            }
        }

        [Fact]
        public void BothHttpEndpointsReadOneTokenAndTheTemplatesQueryNamesAndNoRequestEndsTheCore()
        {
            // the token's machine part holds "ip=..."
            string token = Uri.EscapeDataString(m_Core.Login("user3"));
            foreach (string url in new[] { m_Core.WebUrl, m_Core.HttpUrl })
            {
                string answer = null;
                for (var sw = Stopwatch.StartNew(); sw.Elapsed.TotalSeconds < 30; Thread.Sleep(500))
                    if ((answer = Get(url + "Lanralin/Core/LanralinRT/getdata?s=142&f=last&session=" + token)).Contains("Result"))
                        break;
                Assert.Equal("{\"GetDataResult\":\"1234.5\"}", answer);
                string info = url + "Lanralin/Core/LanralinInfo/";
                Assert.Equal("{\"GetCorePropertyResult\":\"CoreRoot\"}", Get(info + "getcoreproperty?p=CoreRoot&session=" + token));
                Assert.Contains("user3", Get(info + "getuserproperty?p=UserAppDataFolder&session=" + token));
                Assert.Contains("GetStatusExtResult", Get(info + "getstatusext?includeUsers=true"));
            }
            // a query value of another type is answered with a fault, and the core goes on
            Assert.Contains("500", Get(m_Core.WebUrl + "Lanralin/Core/LanralinAlert/DeleteAlert?s=x&i=abc"));
            Assert.Equal(LanralinCoreStatus.Ready, m_Core.Channel<ILanralinInfo>("LanralinInfo").GetStatus());
        }
    }

    /// <summary>
    /// The core process with data of the user's own in its main database: a bond (its row, its flow and the known CPI
    /// that the parameters take from CoreZParams) and a call on TA-35 (142) whose row gives its type (db_type 32, an
    /// option), underlying, strike 1200, expiry in 365 days and multiplier 1.
    /// </summary>
    public sealed class CoreUserDataProcess : CoreProcess
    {
        public CoreUserDataProcess() : base(false,
            "insert into BondsCooked (Code, Name, Redumption_date, Principal_pct_last_year, Linked_asset, Coupon_pct_per_year, Bond_issue_date, X_days, Kind, Bonds_amount, First_payment_date_after_issue) " +
            "values (5001, 'Test 0430', '11/01/2030', 100, 'nominal', 4, '11/01/2020', '1', 1, 100, '11/01/2021');" +
            "insert into BondsFlowCooked values (5001, '11/01/2027', 0, 4), (5001, '11/01/2028', 0, 4), (5001, '11/01/2029', 0, 4), (5001, '11/01/2030', 100, 4);" +
            "insert into CoreZParams values ('general', '', 'cpi', '105.3', '/tree/calc[@id=''general'']/param[@id=''cpi'']/combo/item[@id=''bursa'']', '');" +
            "insert into CoreZParams values ('general', '', 'CpiDate', '15/11/2026', '/tree/calc[@id=''general'']/param[@id=''cpidate'']/combo/item[@id=''bursa'']', '');" +
            "insert into items (symbol, name, db_type, sec_type_code, commodity_code, internal_exercise_price, internal_expiration_date_bursa, internal_underlyine_mult) " +
            "values ('8001', 'C 1200 TA35', '32', 46, '142', 1200, '" + DateTime.Today.AddDays(365).ToString("yyyy-MM-dd") + "', 1);")
        {
        }
    }

    public class CoreCalculatorsTests : IClassFixture<CoreUserDataProcess>
    {
        readonly CoreUserDataProcess m_Core;

        public CoreCalculatorsTests(CoreUserDataProcess core)
        {
            m_Core = core;
        }

        // calculated on 10/01/2027, one ex-day before the coupon: the flow is 4, 4 and 104 in one, two and three
        // years; 4 / 1.06 + 4 / 1.06^2 + 104 / 1.06^3 = 94.654076 yields 6%
        [Fact]
        public void ABondOfTheMainDatabaseGetsItsYieldFromItsFlow()
        {
            string token = m_Core.Login("bonds");
            var rt = m_Core.Channel<IRTService>("LanralinRT");

            string yield = rt.GetBondCalcData(token, "5001", "yield_bruto", 94.654076, new DateTime(2027, 1, 10), double.NaN, double.NaN, double.NaN);

            Assert.Equal(0.06, double.Parse(yield), 3);
            Assert.Equal(CoreResult.NotFound.ToString(), rt.GetBondCalcData(token, "5002", "yield_bruto", 94.654076, new DateTime(2027, 1, 10), double.NaN, double.NaN, double.NaN));
        }

        [Fact]
        public void AParameterIsSetByItsCalcsPathAndTheExchangesValueComesBack()
        {
            string token = m_Core.Login("params");
            var rt = m_Core.Channel<IRTService>("LanralinRT");

            Assert.Equal("105.3", rt.GetParamValue(token, "", "cpi").ToString());
            Assert.Equal("", rt.SetParamValue(token, "general/cpi", "user", "106.1"));
            Assert.Equal("106.1", rt.GetParamValue(token, "", "cpi").ToString());
            Assert.Equal("!error!PRM!fail to find unique item", rt.SetParamValue(token, "cpi", "user", "107"));
            Assert.Equal("", rt.SetParamValue(token, "general/cpi", "bursa", ""));
            Assert.Equal("105.3", rt.GetParamValue(token, "", "cpi").ToString());
            Assert.Contains("<calc id=\"bs\"", rt.GetParams(token));
        }

        // the call at 1234.5 (the feed's TA-35), strike 1200, a year to expiry, 4% yearly rate, flat 20% sigma:
        // d1 = (ln(1234.5 / 1200) + ln 1.04 + 0.2^2 / 2) / 0.2, price = 1234.5 N(d1) - 1200 / 1.04 N(d1 - 0.2) = 140.806103
        [Fact]
        public void AnOptionOfTheMainDatabaseGetsItsTheoreticalPriceFromTheUsersParameters()
        {
            string token = m_Core.Login("options");
            var rt = m_Core.Channel<IRTService>("LanralinRT");
            Assert.Equal("142", rt.GetData(token, "8001", "internal_symbol", null));

            Assert.Equal("||", rt.SetParamValue(token, "bs/Sigma|bs/IRate|bs/CmdIRate", "user", "20|4|0"));

            Assert.Equal(140.806103, double.Parse(rt.GetData(token, "8001", "bs_price", null)), 4);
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
                    // the text is kept before the box closes: the caller reads it once the box is gone
                    m_Text = box.Text + ": " + message;
                    box.Invoke(box.Close);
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
