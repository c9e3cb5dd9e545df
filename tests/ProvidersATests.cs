using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Lanralin;
using Lanralin.Core;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The core server as the providers see it: the members a test names answer from its table,
    /// every other member gives its type's default.
    /// </summary>
    class FakeCore : RealProxy
    {
        readonly Dictionary<string, Func<object[], object>> m_Answers;

        FakeCore(Dictionary<string, Func<object[], object>> answers) : base(typeof(ICoreServer))
        {
            m_Answers = answers;
        }

        public static ICoreServer Create(Dictionary<string, Func<object[], object>> answers = null)
        {
            return (ICoreServer)new FakeCore(answers ?? new Dictionary<string, Func<object[], object>>()).GetTransparentProxy();
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var method = (System.Reflection.MethodInfo)call.MethodBase;
            object ret = null;
            Func<object[], object> answer;
            if (m_Answers.TryGetValue(method.Name, out answer))
                ret = answer(call.Args);
            else if (method.ReturnType.IsValueType && method.ReturnType != typeof(void))
                ret = Activator.CreateInstance(method.ReturnType);
            return new ReturnMessage(ret, null, 0, call.LogicalCallContext, call);
        }
    }

    public class StoragesProviderTests
    {
        const string Storage = "<Storage><Metadata Symbol=\"notes\"><Fields><Field Symbol=\"note\" Name=\"Note\"/></Fields></Metadata></Storage>";

        [Fact]
        public void AValueSavedInAUserStorageIsReadBackAfterARestart()
        {
            string run = TempDir.Make(), user = TempDir.Make();
            AceFile.Instance.Init(user, run);
            var item = new Item("1234");
            var field = new Field("note");
            var first = new StoragesProvider(null);
            try
            {
                first.Initialize(FakeCore.Create());
                Assert.Null(first.SetUserMetadata("bob", UserActionType.CreateUserStorage, Storage));
                Assert.Null(first.UpdateData("bob", item, field, null, "buy at 95"));
                first.Close();

                var second = new StoragesProvider(null);
                second.Initialize(FakeCore.Create());
                second.LoadUserStorage("bob");
                Assert.Equal("buy at 95", second.GetData("bob", item, field));
                Assert.Equal(CoreResult.NotFound, second.GetData("ann", item, field));
                second.Close();
            }
            finally
            {
                AceFile.Instance.Init(null);
            }
        }
    }
}

namespace Tests
{
    public class ItemMessagesProviderTests
    {
        [Fact]
        public void ASecurityGetsTheCountAndIdsOfItsMessagesFromTheMessageService()
        {
            var listener = new System.Net.HttpListener();
            int port = new Random().Next(20000, 40000);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            var asked = new List<string>();
            var server = new System.Threading.Thread(() =>
            {
                try
                {
                    while (listener.IsListening)
                    {
                        var ctx = listener.GetContext();
                        string path = ctx.Request.Url.PathAndQuery;
                        lock (asked) asked.Add(path);
                        string body = path.Contains("/GetUserId?")
                            ? "{\"GetUserIdResult\":5}"
                            : "{\"GetSecuritiesWithMessagesResult\":{\"Error\":null,\"SecuritysInfo\":[{\"Key\":\"1234\",\"Value\":{\"Count\":2,\"Symbol\":\"1234\",\"MessageIds\":[7,9]}}]}}";
                        byte[] b = System.Text.Encoding.UTF8.GetBytes(body);
                        ctx.Response.ContentType = "application/json";
                        ctx.Response.OutputStream.Write(b, 0, b.Length);
                        ctx.Response.Close();
                    }
                }
                catch (System.Net.HttpListenerException) { }
            }) { IsBackground = true };
            server.Start();
            var core = FakeCore.Create(new Dictionary<string, Func<object[], object>>
            {
                ["GetCoreProperty"] = a => (string)a[0] == "AllowRss" ? "True" : null,
                ["GetRssProxyService"] = a => "127.0.0.1:" + port,
            });
            var provider = new ItemMessagesProvider();
            try
            {
                provider.Initialize(core);
                var item = new Item("1234");
                object count = null;
                for (int i = 0; i < 100 && !(count is int); i++)
                {
                    System.Threading.Thread.Sleep(100);
                    count = provider.GetData("", item, new Field("ItemMesgsCount"));
                }
                Assert.Equal(2, count);
                Assert.Equal(new[] { 7, 9 }, (int[])provider.GetData("", item, new Field("itemmesgsids")));
                Assert.Equal(CoreResult.NotAvailable, provider.GetData("", new Item("5678"), new Field("itemmesgscount")));
                Assert.Contains("/Lanralin/Rss/GetSecuritiesWithMessages?u=5&d=0", asked);
            }
            finally
            {
                provider.Close();
                listener.Stop();
            }
        }
    }
}
