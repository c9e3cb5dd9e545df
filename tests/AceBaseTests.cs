using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Lanralin;
using Lanralin.Core.Curve;
using Lanralin.Http;
using Lanralin.Message;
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
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            string asked = null;
            var serve = Task.Run(() =>
            {
                var ctx = listener.GetContext();
                asked = ctx.Request.Url.PathAndQuery;
                byte[] body = Encoding.UTF8.GetBytes("{\"GetSourcesResult\":[{\"Id\":7,\"Caption\":\"Daily%20news\",\"Url\":\"http://feeds/7\",\"MessageType\":\"RSS\",\"IsDefault\":true},{\"Caption\":\"no id\"}]}");
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            });
            try
            {
                List<LanralinMessageSource> sources = new RssHttpServiceClient("http://127.0.0.1:" + port).GetSources("7,8");
                serve.Wait(5000);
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
        public void OptionsSavedInTheUserFolderAreLoadedBack()
        {
            string run = TempDir.Make(), user = TempDir.Make();
            try
            {
                AceFile.Instance.Init(user, run);
                // the account last used is saved as the default one; none here
                AceBase.LastAccountUsed = "";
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
                var saved = new AceApplicationOptions { OverrideServices = "http://127.0.0.1:4070" };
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
    }
}
