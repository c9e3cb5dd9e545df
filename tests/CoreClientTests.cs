using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Lanralin.Core;
using Lanralin.CoreClient.Http;
using Xunit;

namespace Tests
{
    public class BaseHttpServiceClientTests
    {
        // Calls the trade service's WebGet operations the way the HTTP clients of 006 and 002 do.
        class TradeHttpClient : BaseHttpServiceClient
        {
            public TradeHttpClient(string url) : base(url, "aoctrade", typeof(ILanralinTradeService)) { }
            public Uri Uri(string fname, bool post, out string postData, params object[] args) { return GetUri(fname, post, out postData, args); }
            public JackTradeResponse GetJackTrades(params object[] args) { return GetRestFuncResult<JackTradeResponse>("GetJackTrades", args); }
        }

        static int FreePort()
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
            Assert.Equal("http://127.0.0.1:4071/aoctrade/GetJackTrades?s=TEVA&page=2&pageItems=50&session=s+1&top=10", uri.AbsoluteUri);
            Assert.Null(post);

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
                serve.Wait(5000);
                Assert.Equal("/aoctrade/GetJackTrades?s=TEVA&page=1&pageItems=2&session=sid&top=2", asked);
                Assert.Equal(7, res.Total);
                Assert.Equal(2, res.Values.Count);
                Assert.Equal("102", res.Values[1][1]);
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void UnreachableServiceRaisesAceHttpServiceException()
        {
            var client = new TradeHttpClient("http://127.0.0.1:" + FreePort());
            var e = Assert.Throws<AceHttpServiceException>(() => client.GetJackTrades("TEVA", 1, 2, "sid", 2));
            Assert.IsType<WebException>(e.InnerException);
        }
    }
}
