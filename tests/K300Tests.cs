/*
 * Tests K300Provider on feed records built as fixed-width text by VA and VH. NewProvider makes
 * each provider against a Moq ICoreServer with a chosen hub mode, also set as the static
 * CoreBase.CoreServer, and Get reads one field of one item. Most tests write records into a new
 * temporary folder and read them with ReadFromFile. The hub tests run one provider as server and
 * one as client and pass tables and updates between them. The last two tests run code in a new
 * AppDomain whose settings come from a file built by Config, and read the answer back from the
 * domain's "result" slot.
 */
using System;
using System.IO;
using System.Threading;
using K300Feed;
using Lanralin.Core;
using Moq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// K300Provider, the exchange's feed: records as the feed sends them, read from a file (the core's
    /// "Read From IN") or from the feed's stand-in over TCP.
    /// </summary>
    public class K300Tests
    {
        // a security definition (VA) in market X: ordinal 1, by default the last record of the day's list ("E")
        static string VA(uint code, string name, string last = "E") =>
            "VA" + last + "0001X" + code.ToString("D8") + name.PadLeft(10) + name.PadLeft(10) + name.PadLeft(15) + name.PadLeft(15)
            + "001002010010" + "00" + "000123" + "IL0001234567";

        // a last trade (VH) of item 1234: 105.00 at 10:15, 100 units, day's volume 5000, value 525000, 12 trades
        static string VH(uint code) =>
            "VHX" + code.ToString("D8") + " 105.00" + "10:15" + "   +1.00" + "   +0.00" + "000000100" + "000005000" + "000525000"
            + "000012" + "  00";

        static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "k300-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// The static CoreBase.CoreServer is set before the provider is built and initialized; each
        /// call replaces it, so in the hub tests the provider made last leaves its server there.
        /// </summary>
        static K300Provider NewProvider(CoreHubMode mode = CoreHubMode.None)
        {
            var server = new Mock<ICoreServer>();
            server.Setup(s => s.HubMode).Returns(mode);
            CoreBase.CoreServer = server.Object;
            var p = new K300Provider();
            p.Initialize(server.Object);
            return p;
        }

        /// <summary>
        /// The result is a boxed object, so the tests compare it with values of the exact expected
        /// type.
        /// </summary>
        static object Get(K300Provider p, string item, string field)
        {
            return p.GetData("", new Item(item), new Field(field));
        }

        [Fact]
        public void FeedMessagesFillTheItemsFields()
        {
            string file = Path.Combine(NewDir(), "k300.dat");
            File.WriteAllLines(file, new[] { VA(1234, "TEVA"), VH(1234) });
            var p = NewProvider();

            Assert.True(p.ReadFromFile(file, 0));

            Assert.Equal("TEVA", Get(p, "1234", "name_eng"));
            Assert.Equal("X", Get(p, "1234", "marketid"));
            Assert.Equal(105.0, Get(p, "1234", "last"));
            // Assert.Equal on objects goes through Equals, which tells the types apart: the trade
            // size is expected as an int and the volume as a long, so 5000 as an int would not
            // match 5000L.
            Assert.Equal(100, Get(p, "1234", "last_trans_size"));
            Assert.Equal(5000L, Get(p, "1234", "volume"));
            Assert.Equal(12, Get(p, "1234", "tradescount"));
            // If GetTrades returns something other than Trades, the cast gives null and the next
            // line fails with a NullReferenceException.
            var trades = p.GetTrades("1234") as Trades;
            Assert.Equal(1, trades.Count);
            Assert.Equal(105.0, trades[0].Rate);
        }

        [Fact]
        public void ClosingPriceShiftsTheTradeHistoryOnlyWhenItDiffersFromTheLastTrade()
        {
            // a closing price (VG, price code "E") of item 1234
            Func<string, string> close = price => "VGX00001234" + price + "E" + "000000100" + " " + "   +1.00" + "       ";
            string file = Path.Combine(NewDir(), "k300.dat");
            // The records come in this order: the trade at 105, a close at 105, then a close at
            // 106.
            File.WriteAllLines(file, new[] { VA(1234, "TEVA"), VH(1234), close(" 105.00"), close(" 106.00") });
            var p = NewProvider();

            // the close at the last trade's 105 keeps the history, the close at 106 shifts it once
            Assert.True(p.ReadFromFile(file, 0));
            // NotAvailable here, set against NotFound for an unknown item later on, shows the item
            // exists and its history was shifted only once.
            Assert.Equal(CoreResult.NotAvailable, Get(p, "1234", "prevprevtrade"));
            Assert.Equal(105.0, Get(p, "1234", "prevtrade"));
        }

        [Fact]
        public void SecurityListIsIgnoredOnceTheSequenceWentBack()
        {
            string dir = NewDir();
            string day = Path.Combine(dir, "day.dat"), again = Path.Combine(dir, "again.dat");
            File.WriteAllLines(day, new[] { VA(1111, "AAA"), VH(1111) });
            // This file starts again from its first message, with a list that holds only 2222.
            File.WriteAllLines(again, new[] { VA(2222, "BBB") });
            var p = NewProvider();
            p.ReadFromFile(day, 0);

            // read from message 1 again: the repeated list neither adds 2222 nor removes 1111
            p.ReadFromFile(again, 0);

            Assert.Equal("AAA", Get(p, "1111", "name_eng"));
            Assert.Equal(CoreResult.NotFound, Get(p, "2222", "name_eng"));
        }

        [Fact]
        public void HubClientFollowsTheImageAndUpdatesOfTheFeedsCore()
        {
            string dir = NewDir();
            string list = Path.Combine(dir, "list.dat"), trade = Path.Combine(dir, "trade.dat");
            File.WriteAllLines(list, new[] { VA(1234, "TEVA", " ") });
            File.WriteAllLines(trade, new[] { VH(1234) });
            var client = NewProvider(CoreHubMode.Client);
            var core = NewProvider(CoreHubMode.Server);
            core.ReadFromFile(list, 0);

            // the client takes the data table's image, then the updates after it (the core's next message),
            // and the trades table's image
            HubDataTable data = core.GetHubDataTable("data");
            // The image is taken before the trade is read, so the trade reaches the client only as
            // an update after ImageUpdateCounter.
            Assert.True(client.OnHubDataTable(data));
            core.ReadFromFile(trade, 0);
            foreach (var u in data.GetUpdates(data.ImageUpdateCounter))
            {
                client.UpdateFromMemory("data", u.Update);
            }
            // The trades table's image is taken after the trade was read, so it already holds the
            // trade.
            Assert.True(client.OnHubDataTable(core.GetHubDataTable("trades")));

            Assert.Equal("TEVA", Get(client, "1234", "name_eng"));
            Assert.Equal(105.0, Get(client, "1234", "last"));
            Assert.Equal(105.0, ((Trades)client.GetTrades("1234"))[0].Rate);
        }

        [Fact]
        public void HubTableTellsNothingLeftToAClientThatHasEveryUpdate()
        {
            string dir = NewDir();
            string list = Path.Combine(dir, "list.dat"), trades = Path.Combine(dir, "trades.dat");
            File.WriteAllLines(list, new[] { VA(1234, "TEVA", " ") });
            // Two trades give the table more than one update after the image was taken.
            File.WriteAllLines(trades, new[] { VH(1234), VH(1234) });
            var core = NewProvider(CoreHubMode.Server);
            core.ReadFromFile(list, 0);
            HubDataTable data = core.GetHubDataTable("data");
            core.ReadFromFile(trades, 0);

            // the hub's send stats after it sent the last update (the Cores popup's Send Updates and Send Delay)
            Assert.True(data.GetUpdatesStatus(data.LastUpdate, out int left, out DateTime counterTime, out DateTime lastTime));
            Assert.Equal(0, left);
            Assert.Equal(lastTime, counterTime);
            Assert.NotEqual(DateTime.MinValue, lastTime);
        }

        [Fact]
        public void ProviderReadsTheFeedFromTheStandIn()
        {
            string dir = NewDir();
            string bin = Path.GetDirectoryName(typeof(K300Tests).Assembly.Location);
            // the stand-in's sample: the day's list of two items, their base prices, TEVA's book and three trades
            string feed = Path.Combine(bin, "sample-feed.txt");
            // The server's port is read back after Start and written into the generated
            // configuration.
            var server = new K300FeedServer(0, feed, "k300user", "secret");
            server.Start();
            string config = Path.Combine(dir, "k300.config");
            File.WriteAllText(config, Config(server.Port, dir));
            // The new domain loads assemblies from the test folder and reads its settings from the
            // generated file, not from the test runner's configuration.
            var setup = new AppDomainSetup { ApplicationBase = bin, ConfigurationFile = config };
            AppDomain domain = AppDomain.CreateDomain("k300", null, setup);
            try
            {
                // the provider's settings are those of the program's .config: it runs in a domain of its own
                domain.DoCallBack(RunProviderOnFeed);
                // The fields come in the order they are joined in RunProviderOnFeed.
                Assert.Equal("10160|TEVA|160|10140|10160|3|52500|10", domain.GetData("result") as string);
            }
            finally
            {
                // The domain is unloaded and the server stopped even when the assertion fails.
                AppDomain.Unload(domain);
                server.Stop();
            }
        }

        /// <summary>
        /// Runs inside the new domain through DoCallBack, so the static CoreServer and the settings
        /// it reads belong to that domain; only the joined string crosses back.
        /// </summary>
        static void RunProviderOnFeed()
        {
            var p = NewProvider();
            p.OnNotification(CoreResult.dbPrefetchNotify.ToString());
            string teva = "629014";
            // the last message is TEVA's third trade
            for (int i = 0; i < 200 && (p.GetTrades(teva) as Trades)?.Count != 3; i++)
            {
                Thread.Sleep(100);
            }
            // A string can cross the domain boundary through SetData, so the whole result travels
            // as one joined string.
            AppDomain.CurrentDomain.SetData("result", string.Join("|", Get(p, teva, "last"), Get(p, teva, "name_eng"), Get(p, teva, "change"),
                Get(p, teva, "bid"), Get(p, teva, "ask"), ((Trades)p.GetTrades(teva)).Count, Get(p, "1081124", "last"), p.SpiderSequenceNumber));
            p.Close();
        }

        [Fact]
        public void StatusReadsTheSettingsAfterTheCoreUsedSystemWeb()
        {
            string dir = NewDir();
            string config = Path.Combine(dir, "k300.config");
            // No server is started here: port 1 only fills the setting, and the test only reads
            // the provider's status.
            File.WriteAllText(config, Config(1, dir));
            var setup = new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(typeof(K300Tests).Assembly.Location), ConfigurationFile = config };
            AppDomain domain = AppDomain.CreateDomain("k300status", null, setup);
            try
            {
                domain.DoCallBack(StatusAfterSystemWeb);
                Assert.Equal("k300user", domain.GetData("result") as string);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        static void StatusAfterSystemWeb()
        {
            // the core's hub and HTTP servers encode with HttpUtility: Mono's System.Web then takes over the configuration
            System.Web.HttpUtility.UrlEncode("a b");
            var p = NewProvider();
            // GetStatus is expected to report the user name from the TaseUser setting even after
            // System.Web was loaded.
            AppDomain.CurrentDomain.SetData("result", p.GetStatus(null, new System.Xml.XmlDocument()).GetAttribute("UserName"));
            p.Close();
        }

        static string Config(int port, string dir)
        {
            string s = "";
            foreach (var kv in new[] { "TaseIPAndPort=127.0.0.1:" + port, "TaseUser=k300user", "TasePassword=secret", "Compressed=True",
                "TradingDays=Sunday,Monday,Tuesday,Wednesday,Thursday,Friday,Saturday", "TradingHours=00:00-00:00", "DumpDir=" + dir, "NamesDir=" + dir })
            {
                string[] a = kv.Split(new[] { '=' }, 2);
                s += "<setting name=\"" + a[0] + "\" serializeAs=\"String\"><value>" + a[1] + "</value></setting>";
            }
            const string type = "System.Configuration.{0}, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089";
            return "<?xml version=\"1.0\"?><configuration><configSections><sectionGroup name=\"applicationSettings\" type=\""
                + string.Format(type, "ApplicationSettingsGroup") + "\"><section name=\"Lanralin.Core.Properties.K300Provider\" type=\""
                + string.Format(type, "ClientSettingsSection") + "\"/></sectionGroup></configSections><applicationSettings>"
                + "<Lanralin.Core.Properties.K300Provider>" + s + "</Lanralin.Core.Properties.K300Provider></applicationSettings></configuration>";
        }
    }
}
