/*
 * Tests the client side of the core: an HTTP service client that builds addresses from an
 * operation's WebGet template and reads wrapped JSON replies, a cluster that merges cell updates
 * into named rows and columns, and a file user that copies listed files into the client's folder.
 * The HTTP tests use FreePort to get a port with nothing listening on it. The file test points
 * AceFile.Instance at a temporary folder and resets it in a finally block, so later tests see no
 * folder set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Lanralin;
using Lanralin.Core;
using Lanralin.CoreClient;
using Lanralin.CoreClient.Http;
using Xunit;

namespace Tests
{
    public class BaseHttpServiceClientTests
    {
        // Calls the trade service's WebGet operations the way the session, spread and messages HTTP clients do.
        class TradeHttpClient : BaseHttpServiceClient
        {
            public TradeHttpClient(string url) : base(url, "aoctrade", typeof(ILanralinTradeService)) { }
            public Uri Uri(string fname, bool post, out string postData, params object[] args) { return GetUri(fname, post, out postData, args); }
            public JackTradeResponse GetJackTrades(params object[] args) { return GetRestFuncResult<JackTradeResponse>("GetJackTrades", args); }
        }

        /// <summary>
        /// Binding to port 0 lets the system choose an unused port; once the listener stops,
        /// nothing listens there until a test starts its own listener.
        /// </summary>
        internal static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void WebGetTemplateGivesTheQueryInTemplateOrder()
        {
            var client = new TradeHttpClient("http://127.0.0.1:4071");
            string post;
            // getjacktrades?s={seccode}&page={page}&pageItems={pageItems}&session={sid}&top={top}
            Uri uri = client.Uri("GetJackTrades", false, out post, "TEVA", 2, 50, "s 1", 10);
            // Arguments fill the template's names by position: "TEVA" is s, 2 is page, 50 is
            // pageItems, "s 1" is session and 10 is top. The space in "s 1" is encoded as "+".
            Assert.Equal("http://127.0.0.1:4071/aoctrade/GetJackTrades?s=TEVA&page=2&pageItems=50&session=s+1&top=10", uri.AbsoluteUri);
            Assert.Null(post);

            // For a post, the address carries no query. The arguments go into a JSON body as a
            // Params object keyed by the template's names, with numbers left unquoted.
            uri = client.Uri("GetJackTopTrades", true, out post, "TEVA", 5);
            Assert.Equal("http://127.0.0.1:4071/aoctrade/GetJackTopTrades", uri.AbsoluteUri);
            Assert.Equal("{\"Params\":{\"s\":\"TEVA\",\"top\":5}}", post);

            // more arguments than the template names, or an operation without WebGet: no address
            Assert.Null(client.Uri("GetJackTopTrades", false, out post, "TEVA", 5, 0, "sid", "extra"));
            Assert.Null(client.Uri("NoSuchFunc", false, out post));
        }

        [Fact]
        public void WrappedJsonReplyIsReadIntoTheContractType()
        {
            int port = FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            string asked = null;
            // The task serves exactly one request. It records the path and query asked for and
            // answers with the result wrapped in an object named after the operation plus
            // "Result".
            var serve = Task.Run(() =>
            {
                var ctx = listener.GetContext();
                asked = ctx.Request.Url.PathAndQuery;
                byte[] body = Encoding.UTF8.GetBytes("{\"GetJackTradesResult\":{\"Values\":[[\"10:01\",\"101.5\"],[\"10:02\",\"102\"]],\"Error\":\"\",\"Total\":7}}");
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            });
            try
            {
                var res = new TradeHttpClient("http://127.0.0.1:" + port).GetJackTrades("TEVA", 1, 2, "sid", 2);
                // The wait is capped at five seconds so that a request that never arrives fails
                // the asserts instead of hanging the test. The value of asked is only read after
                // the wait.
                serve.Wait(5000);
                Assert.Equal("/aoctrade/GetJackTrades?s=TEVA&page=1&pageItems=2&session=sid&top=2", asked);
                Assert.Equal(7, res.Total);
                Assert.Equal(2, res.Values.Count);
                Assert.Equal("102", res.Values[1][1]);
            }
            finally
            {
                // Closing the listener in finally frees the port even when an assert fails.
                listener.Close();
            }
        }

        [Fact]
        public void UnreachableServiceRaisesAceHttpServiceException()
        {
            // With nothing listening on the fresh port, the connection fails. The client is
            // expected to wrap the resulting WebException in AceHttpServiceException.
            var client = new TradeHttpClient("http://127.0.0.1:" + FreePort());
            var e = Assert.Throws<AceHttpServiceException>(() => client.GetJackTrades("TEVA", 1, 2, "sid", 2));
            Assert.IsType<WebException>(e.InnerException);
        }
    }

    public class ClientClusterTests
    {
        class Owner : IClusterUser
        {
            /// <summary>
            /// Records every update and counts item-change callbacks, so the test can check how
            /// many times the cluster reported each.
            /// </summary>
            public List<ClusterUpdates> Updates = new List<ClusterUpdates>();
            public int ItemsChanged;
            public ClientCluster Cluster { get; set; }
            public void OnClusterUpdate(ClusterUpdates updates) { Updates.Add(updates); }
            public void OnClusterItemsChanged() { ItemsChanged++; }
            public void OnClusterError(string err) { }
            public void OnHierarchyChanged() { }
            public void OnClusterId(string clusterId) { }
            public void OnAccountName(string context) { }
        }

        static RTCell Cell(int row, int col, string value) { return new RTCell { Row = row, Column = col, Value = value }; }

        [Fact]
        public void UpdateIsMergedIntoTheRowsItNames()
        {
            var owner = new Owner();
            var cluster = new ClientCluster("c1", null, owner);
            // row 0 names the columns' fields, column 0 the rows' items; the value cells may come first
            cluster.OnUpdate(new CellArrayResponse
            {
                RowsCount = 2,
                Cells = new[] { Cell(1, 1, "100"), Cell(2, 1, "200"), Cell(0, 1, "last"), Cell(1, 0, "TEVA"), Cell(2, 0, "NICE") }
            });
            // The item comes from column 0 of the cell's row and the field from row 0 of its
            // column. "TEVA" is held as "teva". A cell's first value has no previous value.
            var first = owner.Updates.Single().Cells.Single(c => c.RowIndex == 1 && c.ColumnIndex == 1);
            Assert.Equal("teva", first.Item.Symbol);
            Assert.Equal("last", first.Field.FullSymbol);
            Assert.Null(first.PrevValue);
            // The first update adds both rows but raises a single items-changed callback.
            Assert.Equal(1, owner.ItemsChanged);
            Assert.Equal(new[] { "teva", "nice" }, cluster.GetItems().Select(i => i.Symbol));

            // the next update names only the changed cell; the row above the new count is dropped
            cluster.OnUpdate(new CellArrayResponse { RowsCount = 1, Cells = new[] { Cell(1, 1, "101") } });
            // The lone cell at row 1, column 1 is resolved to teva through the names kept from the
            // first update. RowsCount 1 drops row 2 (NICE), which raises the second items-changed
            // callback.
            var second = owner.Updates[1].Cells.Single();
            Assert.Equal("teva", second.Item.Symbol);
            Assert.Equal("100", second.PrevValue);
            Assert.Equal("101", cluster.GetLastUpdatedValue(new Item("TEVA"), new Field("last")));
            Assert.Equal(new[] { "teva" }, cluster.GetItems().Select(i => i.Symbol));
            Assert.Equal(2, owner.ItemsChanged);
        }
    }

    /// <summary>
    /// A file that the core lists in its info is copied into the client's folder when the core reports a new time.
    /// </summary>
    public class FileInfoUserTests
    {
        [Fact]
        public void AFileWhoseCopyFailedIsCopiedAtTheNextReport()
        {
            // Separate temporary folders stand for the core's folder and the client's folder.
            string core = TempDir.Make(), client = TempDir.Make();
            string src = Path.Combine(core, "m20daily.zip"), trgt = Path.Combine(client, "m20daily.zip");
            File.WriteAllText(src, "daily");
            // The info mirrors a core report: the folder, then a file with its name, its length
            // (5, the bytes of "daily") and its write time in dd-MM-yy HH:mm:ss format.
            var info = new XElement("CoreInfo", new XElement("FilesInfo", new XAttribute("Dir", core),
                new XElement("File", new XAttribute("Name", "m20daily.zip"), new XAttribute("Length", "5"),
                    new XAttribute("Time", File.GetLastWriteTime(src).ToString("dd-MM-yy HH:mm:ss")))));
            AceFile.Instance.Init(TempDir.Make());
            try
            {
                var user = new FileInfoUser(null, "m20daily.zip", client);
                // A folder with the file's name at the target makes the copy fail without raising
                // out of ProcessResult.
                Directory.CreateDirectory(trgt);   // a folder in the file's place: the copy fails
                user.ProcessResult(info);
                Assert.False(File.Exists(trgt));
                Directory.Delete(trgt);
                // The second report carries the same time as the first. The file appearing here
                // shows that the failed copy was not recorded as done.
                user.ProcessResult(info);   // the same time again
                Assert.Equal("daily", File.ReadAllText(trgt));
            }
            finally
            {
                AceFile.Instance.Init(null);
            }
        }
    }
}
