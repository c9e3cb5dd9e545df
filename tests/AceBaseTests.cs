using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Lanralin;
using Lanralin.Core;
using Lanralin.Core.Curve;
using Lanralin.CoreClient;
using Lanralin.Http;
using Lanralin.Message;
using Moq;
using Solvelin.Ace.UI;
using Xunit;

namespace Tests
{
    public class AceBaseTests
    {
        [Fact]
        public void YieldCurveIsTheVolumeWeightedLeastSquaresLine()
        {
            // Weights 1/v^2 = 1, 1, 1/4: weighted mean x = 1.5/2.25, slope 5/3, intercept (2 - 1.5*5/3)/2.25 = -2/9.
            double a, b;
            // The third list holds the volumes the weights are taken from; passing null instead,
            // as below, weighs every point the same.
            TradeCurveMath.CalcCurvElements(out a, out b, new List<double> { 0, 1, 2 }, new List<double> { 0, 1, 4 }, new List<double> { 1, 1, 2 });
            Assert.Equal(5.0 / 3, b, 10);
            Assert.Equal(-2.0 / 9, a, 10);

            // Without volumes every point weighs the same: y = 1 + 2x.
            TradeCurveMath.CalcCurvElements(out a, out b, new List<double> { 1, 2, 3 }, new List<double> { 3, 5, 7 }, null);
            Assert.Equal(2, b, 10);
            Assert.Equal(1, a, 10);

            // One point, or points all at one x, define no line.
            TradeCurveMath.CalcCurvElements(out a, out b, new List<double> { 1 }, new List<double> { 3 }, null);
            Assert.Equal(0, a + b);
            TradeCurveMath.CalcCurvElements(out a, out b, new List<double> { 2, 2 }, new List<double> { 3, 5 }, null);
            Assert.Equal(0, a + b);
        }

        [Fact]
        public void RssClientReadsTheSourcesOfTheMessageService()
        {
            // A free port is found by binding to port 0 and releasing it, and the HttpListener
            // then takes that same port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            string asked = null;
            // The server answers one request only and records its path and query so the request
            // the client built can be checked.
            var serve = Task.Run(() =>
            {
                var ctx = listener.GetContext();
                asked = ctx.Request.Url.PathAndQuery;
                // Two sources are served: the first has a URL-encoded caption, which the client
                // must decode, and the second has no Id, which the client must leave out, as the
                // single-item assertion below requires.
                byte[] body = Encoding.UTF8.GetBytes("{\"GetSourcesResult\":[{\"Id\":7,\"Caption\":\"Daily%20news\",\"Url\":\"http://feeds/7\",\"MessageType\":\"RSS\",\"IsDefault\":true},{\"Caption\":\"no id\"}]}");
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            });
            try
            {
                List<LanralinMessageSource> sources = new RssHttpServiceClient("http://127.0.0.1:" + port).GetSources("7,8");
                // The wait is bounded to five seconds; on a timeout it returns false rather than
                // throwing, and the assertions below then fail instead.
                serve.Wait(5000);
                // Only the start of the query is checked, so how the rest of "7,8" is sent is left
                // open.
                Assert.StartsWith("/Mesg/GetSourcesInfo?s=7", asked);
                var src = Assert.Single(sources);
                Assert.Equal(7, src.Id);
                Assert.Equal("Daily news", src.Caption);
                Assert.Equal("http://feeds/7", src.Url);
                Assert.Equal(LanralinMessageType.RSS, src.MessageType);
                Assert.True(src.IsDefault);
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void AMessagesRequestGivesItsMessagesWithBodyAndSourceKeepsTheirReadMarksAndTellsOfOnesGone()
        {
            // Fixture: two sources, a group holding both feeds, message 7 from source 1 about
            // security 142, and message 8 from source 2 about 143.
            string data = Path.Combine(TempDir.Make(), "messages.xml");
            File.WriteAllText(data, "<Messages><Source Id='1' Caption='Exchange' /><Source Id='2' Caption='Reports' />"
                + "<Rss><Group Name='All'><RssFeed Id='1' /><RssFeed Id='2' /></Group></Rss>"
                + "<Message Id='7' Source='1' Time='00:01' Securities='142'><Title>Halt</Title><Body>Trading halted</Body></Message>"
                + "<Message Id='8' Source='2' Time='00:02' Securities='143'><Title>Report</Title><Body>Profit up</Body></Message></Messages>");
            int port = BaseHttpServiceClientTests.FreePort();
            var host = RssServer.MessageService.Start(new RssServer.MessageService(data), port);
            try
            {
                // as AceMessagesManager asks: the user (added at first), his sources tree, a view's request
                var rss = new RssHttpServiceClient("http://127.0.0.1:" + port + "/Lanralin/Rss");
                // A user the service does not know yet has an id of zero or below.
                Assert.True(rss.GetUserId("trader") <= 0);
                int user = rss.AddUser("trader");
                Assert.Contains("<RssFeed Id=\"2\" />", rss.GetUserSourcesTree(user));
                // The last argument limits the request to security 142, so only message 7 comes
                // back.
                string id = rss.GetMessagesRequestId(user, "1,2", 1, int.MaxValue, LanralinReadState.All, "142");
                var message = Assert.Single(rss.GetMessagesRequestUpdates(id, null, null).Messages);
                Assert.Equal(new object[] { 7, 1, "Trading halted", false, LanralinMessageTextType.Text }, new object[] { message.Id, message.SourceId, message.MessageBody, message.Read, message.TextType });

                // a read mark goes with the next updates and is kept for the user's later requests
                Assert.True(Assert.Single(rss.GetMessagesRequestUpdates(id, "7", null).Messages).Read);
                rss.CloseMessagesRequest(id);
                // Once the request is closed, its id gives an error that starts with
                // ErrorRequestId instead of messages.
                Assert.StartsWith(LanralinMessagesResult.ErrorRequestId, rss.GetMessagesRequestUpdates(id, null, null).Error);
                // A new request asking for read messages still finds 7, so the mark outlives the
                // request that set it.
                id = rss.GetMessagesRequestId(user, "1,2", 1, int.MaxValue, LanralinReadState.Read);
                Assert.Equal(7, Assert.Single(rss.GetMessagesRequestUpdates(id, null, null).Messages).Id);

                // a message gone from the service comes as a Terminate, which the view removes
                var doc = System.Xml.Linq.XDocument.Load(data);
                doc.Root.Elements("Message").First(e => (string)e.Attribute("Id") == "7").Remove();
                doc.Save(data);
                // The write time is moved five seconds ahead so the saved file reads as changed to
                // the service.
                File.SetLastWriteTimeUtc(data, System.DateTime.UtcNow.AddSeconds(5));
                message = Assert.Single(rss.GetMessagesRequestUpdates(id, null, null).Messages);
                Assert.Equal(7, message.Id);
                Assert.Equal(LanralinMessageType.Terminate, message.MessageType);
            }
            finally
            {
                host.Close();
            }
        }

        [Fact]
        public void OptionsSavedInTheUserFolderAreLoadedBack()
        {
            string run = TempDir.Make(), user = TempDir.Make();
            try
            {
                // Options are saved to and loaded from these temporary folders; options.ace lands
                // in the user folder.
                AceFile.Instance.Init(user, run);
                // the account last used is saved as the default one; none here
                AceBase.LastAccountUsed = "";
                // OverrideServices is a comma-separated list of name:url pairs; "core" becomes
                // CoreUrl and the others go into OverridSecvicesList by name.
                var saved = new AceApplicationOptions { SkinFileName = "dark.skin", BrowserOptions = BrowserOptions.Chrome, ShowLoader = false, OverrideServices = "core:net.tcp://127.0.0.1:4070, news:http://127.0.0.1:81" };
                Assert.True(saved.SaveOptions());
                Assert.True(File.Exists(Path.Combine(user, "options.ace")));

                var loaded = new AceApplicationOptions();
                Assert.True(loaded.LoadOptions());
                Assert.Equal("dark.skin", loaded.SkinFileName);
                Assert.Equal(BrowserOptions.Chrome, loaded.BrowserOptions);
                Assert.False(loaded.ShowLoader);
                // the core named in the overrides is the core the client connects to
                Assert.Equal("net.tcp://127.0.0.1:4070", loaded.CoreUrl);
                Assert.Equal("http://127.0.0.1:81", loaded.OverridSecvicesList["news"]);
            }
            finally
            {
                // Both shared settings are reset so later tests start with no account and no
                // folders.
                AceBase.LastAccountUsed = null;
                AceFile.Instance.Init(null);
            }
        }

        [Fact]
        public void LoadedOptionsDropABadOverrideListAndTheOldDefaultSkin()
        {
            string run = TempDir.Make(), user = TempDir.Make();
            try
            {
                AceFile.Instance.Init(user, run);
                // the account last used is saved as the default one; none here
                AceBase.LastAccountUsed = "";
                // An entry with no service name makes the loaded options drop the whole override
                // list, as the empty list and empty CoreUrl below show.
                var saved = new AceApplicationOptions { OverrideServices = "http://127.0.0.1:4070" };
                // Saved through SetSkinFileName; on load "default.skin" comes back as "2020.skin".
                saved.SetSkinFileName("default.skin");
                Assert.True(saved.SaveOptions());

                var loaded = new AceApplicationOptions();
                Assert.True(loaded.LoadOptions());
                Assert.Equal("", loaded.OverrideServices);
                Assert.Empty(loaded.OverridSecvicesList);
                Assert.Equal("", loaded.CoreUrl);
                Assert.Equal("2020.skin", loaded.SkinFileName);
            }
            finally
            {
                AceBase.LastAccountUsed = null;
                AceFile.Instance.Init(null);
            }
        }

        [Fact]
        public void ItemChooserTreeOpensAChainWithItsContentAndFindsItsItems()
        {
            // The mocked core answers only for "tase", so any other chain it were asked for would
            // come back empty.
            var core = new Mock<ICoreClient>();
            var chain = new ChainNode("tase", "Tel Aviv") { Content = new ItemInfo[] { new ChainNode("banks", "Banks"), new ItemInfo("TEVA", "Teva", ItemType.Stock) } };
            core.Setup(c => c.GetChain("tase")).Returns(chain);
            // The root is built from a chain node without content, so its children must come from
            // the core.
            var root = new ItemTreeNode(new ChainNode("tase", "Tel Aviv"), core.Object);

            // a chain shows it can be opened before its content is asked for
            Assert.False(root.ChildrenQueried);
            // Before the query the root holds one node, so it shows it can be opened.
            Assert.Single(root.Nodes);
            // Nothing can be found before the content is read.
            Assert.Null(root.FindItem("teva"));

            root.QueryChildren();
            // Children keep the order of the chain's content, and the image key follows the kind
            // of item: a chain or a stock.
            Assert.Equal(new[] { "Banks", "Teva" }, root.Nodes.Cast<System.Windows.Forms.TreeNode>().Select(n => n.Text));
            Assert.Equal(new[] { "Chain", "Stock" }, root.Nodes.Cast<System.Windows.Forms.TreeNode>().Select(n => n.ImageKey));
            Assert.Equal("Teva", root.FindItem("TEVA").Item.Name);
            // the sub chain's own content is read only when it is opened
            core.Verify(c => c.GetChain("banks"), Times.Never());
        }

        [Fact]
        public void ItemChooserSearchResultsTakeTheRatesOfTheirItems()
        {
            // ClientApp is set up first and disposed last, around the chooser, because the rates
            // cluster below is built on CoreClient.Instance.
            using (new ClientApp())
            using (var chooser = new ItemChooser())
            {
                var rates = new RatesCluster(CoreClient.Instance, chooser, RatesCluster.RatesType.Last);
                try
                {
                    var found = new ItemInfoList { new ChainNode("banks", "Banks"), new ItemInfo("TEVA", "Teva", ItemType.Stock), new ItemInfo("NICE", "Nice", ItemType.Stock) };
                    // The flags are combined, so both fields become columns, in the order checked
                    // below.
                    rates.Set(found, RatesCluster.RatesType.Last | RatesCluster.RatesType.PercentChange);
                    // the found items, not the chains, with the fields of the rates asked for
                    Assert.Equal(new[] { "teva", "nice" }, rates.Cluster.Elements.Where(e => e.Kind == ClusterElementKind.Symbol).Select(e => e.Symbol.ToLower()));
                    Assert.Equal(new[] { "last_known", "percentchange" }, rates.Cluster.Columns.Select(f => f.FullSymbol));

                    // Row 0 carries the field names of columns 1 and 2, and column 0 carries the
                    // symbols of rows 1 and 2; the other cells are values.
                    rates.Cluster.OnUpdate(new CellArrayResponse
                    {
                        RowsCount = 2,
                        Cells = new[]
                        {
                            new RTCell { Row = 0, Column = 1, Value = "last_known" }, new RTCell { Row = 0, Column = 2, Value = "percentchange" },
                            new RTCell { Row = 1, Column = 0, Value = "TEVA" }, new RTCell { Row = 2, Column = 0, Value = "NICE" },
                            new RTCell { Row = 1, Column = 1, Value = "100" }, new RTCell { Row = 2, Column = 2, Value = "-1.5" },
                        }
                    });
                    Assert.Equal("100", rates.GetCell("teva", "last_known").Value);
                    Assert.Equal("-1.5", rates.GetCell("nice", "percentchange").Value);
                    // No cell was sent for Nice's last rate, so none is found.
                    Assert.Null(rates.GetCell("nice", "last_known"));
                }
                finally
                {
                    // The cluster is taken off the shared core client so it gets no updates after
                    // the test.
                    CoreClient.Instance.UnRegisterCluster(rates.Cluster);
                }
            }
        }

        // Pausing all alerts asks the core for its alerts; offline it gets none, and the pauses already set stay.
        [Fact]
        public void PausingAllAlertsOfflineKeepsThePausesAlreadySet()
        {
            AlertActionPerformer performer = AlertActionPerformer.Instance;
            // Alert 7 is paused for ten minutes before everything else is paused.
            performer.ResetPauseDisplay(10, new AlertBase[] { new Alert { Id = 7 } });
            try
            {
                // Pausing everything for twenty minutes with no alerts given asks the core for its
                // alerts, and offline it gets none.
                performer.ResetPauseDisplay(20, null);
                // Alert 7 still shows its ten-minute pause, less the time the test took, not
                // twenty minutes.
                Assert.InRange(performer.GetTimeToDisplay(7), System.TimeSpan.FromMinutes(9), System.TimeSpan.FromMinutes(10));
            }
            finally
            {
                // The pauses are cleared so the shared performer holds none for other tests.
                performer.ClearPauseDisplay(null);
            }
        }
    }
}
