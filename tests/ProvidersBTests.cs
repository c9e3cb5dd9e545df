/*
 * Drives the data providers against local servers and sample files. M2k talks over MGM to a
 * terminal; TBuf reads a journal written by TbcBufWriter, from a file or through a buffer server;
 * XData reads a folder; and quotes come over HTTP through a proxy. GetData returns null while a
 * value is still being fetched, CoreResult.NotFound for an unknown item or field, and the value
 * otherwise, so tests poll with Wait.For where reading runs on another thread. Answering builds
 * interface implementations on RealProxy for the core server and a loaded provider. Several tests
 * switch Environment.CurrentDirectory so a provider finds its .ace files, and put it back
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using System.Xml;
using Lanralin;
using Lanralin.Core;
using Lanralin.Core.TBufProvider;
using Solvelin.Ace.Daily;
using Solvelin.Ace.M2k;
using Solvelin.CSL;
using Xunit;

namespace Tests
{
    /// <summary>
    /// An interface whose calls answer what the test names by method, and their type's default otherwise.
    /// </summary>
    class Answering<T> : RealProxy
    {
        /// <summary>
        /// Answers are keyed by method name alone, so overloads share one answer, and each answer
        /// receives the call's argument array.
        /// </summary>
        readonly Dictionary<string, Func<object[], object>> m_Answers;

        Answering(Dictionary<string, Func<object[], object>> answers) : base(typeof(T))
        {
            m_Answers = answers;
        }

        public static T Create(Dictionary<string, Func<object[], object>> answers = null)
        {
            // A null dictionary becomes an empty one, so every call then returns its default.
            // GetTransparentProxy turns calls on T into Invoke calls.
            return (T)new Answering<T>(answers ?? new Dictionary<string, Func<object[], object>>()).GetTransparentProxy();
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            // The return type picks the default used when no answer is set.
            Type type = ((MethodInfo)call.MethodBase).ReturnType;
            Func<object[], object> answer;
            object ret = m_Answers.TryGetValue(call.MethodName, out answer) ? answer(call.Args) : Default(type);
            object[] args = call.Args;
            ParameterInfo[] ps = call.MethodBase.GetParameters();
            // ref and out parameters left null receive their element type's default, so an out int
            // comes back as 0 rather than null.
            for (int i = 0; i < ps.Length; i++)
                if (ps[i].ParameterType.IsByRef && args[i] == null)
                    args[i] = Default(ps[i].ParameterType.GetElementType());
            // ReturnMessage carries the return value back, along with every argument as an out
            // argument.
            return new ReturnMessage(ret, args, args.Length, call.LogicalCallContext, call);
        }

        static object Default(Type type)
        {
            // Reflection reports void as a value type, but it cannot be instantiated, hence the
            // exclusion; other value types get their zero value, reference types null.
            return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }
    }

    static class Wait
    {
        /// <summary>
        /// The first value that passes, read again every 50 ms for up to 15 seconds; the last one read otherwise.
        /// </summary>
        public static object For(Func<object> read, Func<object, bool> done)
        {
            // The first read comes before any sleep, so a value that already passes returns at
            // once. The 15 s counts only the sleeps, not the time the reads take.
            object v = read();
            for (int i = 0; i < 300 && !done(v); i++)
            {
                Thread.Sleep(50);
                v = read();
            }
            return v;
        }
    }

    /// <summary>
    /// The M2k provider reads the terminal (its stand-in, on a copy of the stand-in's sample data) over MGM.
    /// </summary>
    public class M2kProviderTests : IDisposable
    {
        /// <summary>
        /// xunit builds a new instance per test, so each test appends to its own copy of the data.
        /// </summary>
        readonly string m_Dir = TempDir.Make();
        readonly string m_Data;
        readonly M2k.M2kTerminal m_Terminal;
        // One provider, as in the core: the fields it loads are the terminal's, shared by every provider.
        static readonly M2kRTProvider m_Provider = new M2kRTProvider();

        public M2kProviderTests()
        {
            // The terminal's files are copied from beside its assembly, so tests can append to the
            // copy.
            string stub = Path.GetDirectoryName(typeof(M2k.M2kTerminal).Assembly.Location);
            foreach (string f in new[] { "m2kbursa.anf", "m2kdata.txt" })
                File.Copy(Path.Combine(stub, f), Path.Combine(m_Dir, f));
            m_Data = Path.Combine(m_Dir, "m2kdata.txt");
            // Port 0 lets the terminal take a free port, which Connect reads back through Port.
            m_Terminal = new M2k.M2kTerminal(0, m_Data, "3.50");
            m_Terminal.Start();
            // A core server whose every call returns its type's default.
            CoreBase.CoreServer = Answering<ICoreServer>.Create();
            Mgm.Instance.Provider = m_Provider;
            // The provider is static and shared by every test, so its table is cleared for each
            // test to start empty.
            m_Provider.SolvelinTable.Clear();
            Assert.True(Mgm.Instance.Connect("localhost", m_Terminal.Port));
        }

        public void Dispose()
        {
            // Disconnects before the terminal stops.
            Mgm.Instance.Disconnect();
            m_Terminal.Stop();
        }

        void LoadFieldsAndItems()
        {
            // Initialize finds its field file through the current directory, so the directory is
            // switched to the provider assembly's folder and restored even if the assertion fails.
            string cwd = Environment.CurrentDirectory;
            Environment.CurrentDirectory = Path.GetDirectoryName(typeof(M2kRTProvider).Assembly.Location);
            try
            {
                Assert.True(m_Provider.FieldsManager.Initialize());   // M2kFieldsRT.ace beside Lanralin.dll
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
            var doc = new XmlDocument();
            // One chain holding the single item the tests ask for.
            doc.LoadXml("<Solvelin.Ace.Finance.Chain Symbol='M2k'><Solvelin.Ace.Finance.Item Symbol='1081124' Name='Elbit Systems' ItemType='Stock'/></Solvelin.Ace.Finance.Chain>");
            M2kItemsManager.Instance.Init(doc);
        }

        [Fact]
        public void AFieldIsFetchedFromTheTerminalWhenFirstAskedFor()
        {
            LoadFieldsAndItems();
            var item = new Item("1081124");
            Assert.Null(m_Provider.GetData("", item, new Field("last")));   // asked of the terminal
            // DoWork processes the terminal's answers; after it, the value is in the provider's
            // table.
            Mgm.Instance.DoWork();
            Assert.Equal(544.30, m_Provider.GetData("", item, new Field("last")));
            Assert.True(m_Provider.IsDataConnected);   // the terminal's version message
            // An item outside the chain answers NotFound at once, with no fetch pending.
            Assert.Equal(CoreResult.NotFound, m_Provider.GetData("", new Item("999999"), new Field("last")));
        }

        [Fact]
        public void AValueTheTerminalChangesReachesTheItem()
        {
            LoadFieldsAndItems();
            var item = new Item("1081124");
            m_Provider.GetData("", item, new Field("last"));
            Mgm.Instance.DoWork();
            // Appends two lines of symbol, field code and value; the asserts show that codes 4 and
            // 5 reach last and bid, and the next DoWork brings them in.
            File.AppendAllText(m_Data, "1081124|4|546.10\n1081124|5|546.00\n");
            Mgm.Instance.DoWork();
            Assert.Equal(546.10, m_Provider.GetData("", item, new Field("last")));
            Assert.Equal(546.00, m_Provider.GetData("", item, new Field("bid")));
        }

        [Fact]
        public void TheHierarchyPutsEachBranchsSecuritiesUnderItsChainWithTheirTerminalNames()
        {
            string work = TempDir.Make();
            string plan = Path.Combine(Path.GetDirectoryName(typeof(M2kRTProvider).Assembly.Location), "DailyData", "misc", "acehier.ace");
            // The generator gets a separate work folder holding a copy of the hierarchy plan, and
            // reads the terminal files from m_Dir.
            File.Copy(plan, Path.Combine(work, "acehier.ace"));
            var doc = new XmlDocument();
            XmlElement root = new SolvelinBranchGenerator(m_Dir, work).FetchXmlElement(doc);
            var shares = (XmlElement)root.SelectSingleNode("Solvelin.Ace.Finance.Chain[@Symbol='M2k.Shares']");
            XmlNodeList items = shares.SelectNodes("Solvelin.Ace.Finance.Item");
            // Two securities fall under the shares branch, the first in file order being 1081124.
            Assert.Equal(2, items.Count);
            Assert.Equal("1081124", ((XmlElement)items[0]).GetAttribute("Symbol"));
            Assert.Equal("Elbit Systems", ((XmlElement)items[0]).GetAttribute("Name"));
            Assert.Equal(ItemType.Stock, (ItemType)Enum.Parse(typeof(ItemType), ((XmlElement)items[0]).GetAttribute("ItemType")));   // security type 21
            Assert.Equal("1135912", ((XmlElement)root.SelectSingleNode("Solvelin.Ace.Finance.Chain[@Symbol='M2k.Bonds']/Solvelin.Ace.Finance.Item")).GetAttribute("Symbol"));
            Assert.Empty(root.SelectNodes("Solvelin.Ace.Finance.Chain[@Symbol='^OTHER_']/*"));   // every security has its branch
        }

        [Fact]
        public void TheSalaryFilesCsvIsReadInTheWesternCodePage()
        {
            string csv = TempDir.Make();
            File.WriteAllText(Path.Combine(m_Dir, "m2kSal.fld"), "5,Name,22,String\n");
            File.WriteAllBytes(Path.Combine(m_Dir, "m2kSal.val"), new byte[] { 0x31, 0x2C, 0x22, 0x43, 0x61, 0x66, 0xE9, 0x22, 0x0A });   // 1,"Café" in code page 1252
            // SolvelinDaily is made without running its constructor and is given only the two
            // folders this test sets, through its private fields.
            var daily = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(SolvelinDaily));
            var flags = BindingFlags.Instance | BindingFlags.NonPublic;
            typeof(SolvelinDaily).GetField("m_M2kDir", flags).SetValue(daily, m_Dir);
            typeof(SolvelinDaily).GetField("m_M2kCsvDir", flags).SetValue(daily, csv);
            typeof(SolvelinDaily).GetMethod("MakeCsvFile", flags).Invoke(daily, new object[] { "m2kSal.val", false, null, null });
            // The record is checked at index 1 of the written csv, so the line before it is not
            // the record.
            Assert.Equal("1,\"Café\"", File.ReadAllLines(Path.Combine(csv, "m2kSal.csv"))[1]);
        }
    }

    /// <summary>
    /// A TBuf provider reads a journal that TbcBufWriter wrote, from the file or from the TBuf server.
    /// </summary>
    public class TBufProviderTests : IDisposable
    {
        readonly string m_Dir = TempDir.Make();
        readonly string m_Journal;
        readonly string m_Cwd = Environment.CurrentDirectory;
        readonly ICoreServer m_Core = Answering<ICoreServer>.Create();
        SGBufProvider m_Provider;

        public TBufProviderTests()
        {
            m_Journal = Path.Combine(m_Dir, "sg.tbuf");
            // EndFile sits in finally so the journal is closed even if a record fails to send.
            TbcBufWriter.InitFile(DateTime.Now.AddHours(2), m_Journal, true);
            try
            {
                // Two trade records for one security: the first sets last 544.3 and bid 544.2, the
                // second only last 545.1. After both, last is 545.1 and bid is still 544.2.
                var rec = new TbcRec { secCode = 1081124, TransKind = TbcTransKind.CBT_TVSE_DATA };
                rec.Values.Add(new KeyValuePair<BrValKind, int>(BrValKind.BVK_LRATE, BrUtil.dtosv(544.3)));
                rec.Values.Add(new KeyValuePair<BrValKind, int>(BrValKind.BVK_BID, BrUtil.dtosv(544.2)));
                TbcBufWriter.SendBrec(rec);
                rec = new TbcRec { secCode = 1081124, TransKind = TbcTransKind.CBT_TVSE_DATA };
                rec.Values.Add(new KeyValuePair<BrValKind, int>(BrValKind.BVK_LRATE, BrUtil.dtosv(545.1)));
                TbcBufWriter.SendBrec(rec);
            }
            finally
            {
                TbcBufWriter.EndFile();
            }
            // AceFile points at an empty temp folder for the test; Dispose resets it.
            AceFile.Instance.Init(TempDir.Make());
            CoreBase.CoreServer = m_Core;
            CoreBase.SetProviderLoaded(Answering<ILanralinDataProvider>.Create(new Dictionary<string, Func<object[], object>> { ["GetName"] = a => "aocdb" }));
        }

        public void Dispose()
        {
            // m_Provider stays null in a test that never read or that closed the provider itself.
            if (m_Provider != null)
                m_Provider.Close();
            Environment.CurrentDirectory = m_Cwd;
            AceFile.Instance.Init(null);
        }

        object ReadLast(string buffer, string auto = "", string rows = "")
        {
            // The auto argument appends attributes to the Buffer element, and rows appends extra
            // BvkTable mappings to the two fixed ones for last and bid.
            File.WriteAllText(Path.Combine(m_Dir, "sgbuf.config.ace"),
                "<TBuf><Buffer File='" + buffer + "' Days='Sunday,Monday,Tuesday,Wednesday,Thursday,Friday,Saturday' Times='00:00-00:00' IdleSleep='20'" + auto + "/>" +
                "<BvkTable><Row Seccode='0' Bvk='BVK_LRATE' Field='last'/><Row Seccode='0' Bvk='BVK_BID' Field='bid'/>" + rows + "</BvkTable></TBuf>");
            // The provider reads sgbuf.config.ace from the current directory, so it must be m_Dir
            // when Initialize runs.
            Environment.CurrentDirectory = m_Dir;
            m_Provider = new SGBufProvider();
            Assert.True(m_Provider.Initialize(m_Core));
            Assert.True(m_Provider.Enabled);
            var item = new Item("1081124");
            // Reading runs on the provider's thread, so last is polled until it passes 545, which
            // only the second record sets; bid is read afterwards, once both records are in.
            object last = Wait.For(() => m_Provider.GetData("", item, new Field("last")), v => v is double && (double)v > 545);
            Assert.Equal(544.2, (double)m_Provider.GetData("", item, new Field("bid")), 6);
            // ask has no mapping in the config, so it is NotFound.
            Assert.Equal(CoreResult.NotFound, m_Provider.GetData("", item, new Field("ask")));
            return last;
        }

        [Fact]
        public void AJournalFileIsReadIntoTheItemsFields()
        {
            Assert.Equal(545.1, (double)ReadLast(m_Journal), 6);
            // Both journal records have been read, so the position is 2.
            Assert.Equal(2, m_Provider.BufPosition);
            var item = new Item("1081124");
            Assert.True(m_Provider.SetData(Constants.PRX_NULL, "", item, new Field("bid")));   // the null mark clears the value
            Assert.Equal(CoreResult.NotFound, m_Provider.GetData("", item, new Field("bid")));
        }

        [Fact]
        public void TheReadingThreadEndsWhenTheProviderCloses()
        {
            ReadLast(m_Journal);
            // The reading thread is reached through two private fields so the test can wait on it.
            var manager = (TBufManager)typeof(TbcBufProvider).GetField("m_Manager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m_Provider);
            var thread = (Thread)typeof(TBufManager).GetField("m_Thread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);
            m_Provider.Close();
            m_Provider = null;
            // Join returns false if the thread is still running after 5 s.
            Assert.True(thread.Join(5000));
        }

        [Fact]
        public void TheAutoOpenAndLowOfOneReadAreItsFirstAndLowestTrades()
        {
            // Both trades of the journal (544.3, then 545.1) come in one read.
            ReadLast(m_Journal, " AutoHilo='true' AutoOpen='true'",
                "<Row Seccode='0' Bvk='BVK_LO_RATE' Field='low'/><Row Seccode='0' Bvk='BVK_ORATE' Field='open'/>");
            var item = new Item("1081124");
            // low is the lower of 544.3 and 545.1, and open is the first trade, so both are 544.3.
            Assert.Equal(544.3, (double)m_Provider.GetData("", item, new Field("low")), 6);
            Assert.Equal(544.3, (double)m_Provider.GetData("", item, new Field("open")), 6);
        }

        [Fact]
        public void AJournalIsReadFromTheTBufServer()
        {
            // The server serves the journal on a free port; ReadLast then gets its address and
            // login instead of a file path.
            var server = new BufServ.BufServer(0, m_Journal, "sg", "secret");
            server.Start();
            try
            {
                Assert.Equal(545.1, (double)ReadLast("127.0.0.1:" + server.Port + " 1.0 sg secret"), 6);
            }
            finally
            {
                server.Stop();
            }
        }
    }

    /// <summary>
    /// The XData provider loads the items and fields of the XData files (the sample that ships with it).
    /// </summary>
    public class XDataProviderTests
    {
        [Fact]
        public void AnXDataFileIsLoadedIntoItemsWithTypedValues()
        {
            var p = new Solvelin.Ace.XDataProvider.XDataProvider();
            p.Initialize(Answering<ICoreServer>.Create());
            string folder = Path.Combine(Path.GetDirectoryName(typeof(M2kRTProvider).Assembly.Location), "XData");
            // The reload is a notification carrying the folder after the command name.
            p.OnNotification("XData:Reload " + folder);
            var item = new Item("x.fund1");
            // The item is asked for as x.fund1 and as X.FUND1, and both find the same item.
            Assert.Equal("Sample fund", p.GetItemInfo("", "X.FUND1").Name);
            // Values come back typed: a double for target and strings for rating and currency,
            // while a field the file lacks is NotFound.
            Assert.Equal(112.5, p.GetData("", item, new Field("target")));
            Assert.Equal("AA", p.GetData("", item, new Field("rating")));
            Assert.Equal("USD", p.GetData("", item, new Field("currency")));
            Assert.Equal(CoreResult.NotFound, p.GetData("", item, new Field("last")));
        }
    }

    /// <summary>
    /// The Yahoo provider downloads the quotes of the items asked for from the quote service (its stand-in,
    /// reached as the web proxy that the core's settings name).
    /// </summary>
    public class YahooProviderTests
    {
        [Fact]
        public void AQuoteIsReadFromTheQuoteService()
        {
            string quotes = Path.Combine(TempDir.Make(), "quotes.csv");
            // Quote rows as CSV: a header of column codes, then one row per symbol with a quoted
            // name.
            File.WriteAllText(quotes, "s,n,l1,b\nIBM,\"International Business Machines\",182.35,182.30\n");
            var server = new YahooQuotes.QuoteServer(0, quotes);
            server.Start();
            // The provider reaches the server by using it as the HTTP proxy.
            Lanralin.Web.Http.ProxyUrl = "127.0.0.1:" + server.Port;
            string cwd = Environment.CurrentDirectory;
            var p = new Solvelin.Ace.YahooProvider.YahooProvider(true, 100, "AllItems");
            try
            {
                Environment.CurrentDirectory = Path.GetDirectoryName(typeof(M2kRTProvider).Assembly.Location);
                Assert.True(p.Initialize(Answering<ICoreServer>.Create()));   // YahooItems.ace, YahooFields.ace
                var item = new Item("IBM");
                Assert.Null(p.GetData("", item, new Field("last")));   // asked for: downloaded from now on
                // Downloads run in the background, so last is polled until it is a double.
                Assert.Equal(182.35, Wait.For(() => p.GetData("", item, new Field("last")), v => v is double));
                Assert.Equal(182.30, p.GetData("", item, new Field("bid")));
                Assert.Equal("International Business Machines", p.GetData("", item, new Field("name")));
                Assert.Equal(CoreResult.NotFound, p.GetData("", item, new Field("ask")));   // N/A
            }
            finally
            {
                // Disabling stops further downloads before the proxy is cleared and the server
                // stops.
                p.Enabled = false;
                Environment.CurrentDirectory = cwd;
                Lanralin.Web.Http.ProxyUrl = null;
                server.Stop();
            }
        }

        [Fact]
        public void NoSymbolIsFetchedOnceNoneWasAskedForInTheLastMinute()
        {
            var p = new Solvelin.Ace.YahooProvider.YahooProvider(false, 100, "AllItems");
            p.AddItem("ibm", "IBM");
            // m_ActiveSymbols holds each symbol pair with the time it was last asked for.
            var active = (List<Tuple<string, string, DateTime>>)typeof(Solvelin.Ace.YahooProvider.YahooProvider)
                .GetField("m_ActiveSymbols", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(p);
            active[0] = Tuple.Create("ibm", "IBM", DateTime.Now.AddMinutes(-2));   // asked for two minutes ago
            List<string> symbols = null;
            // The call runs on a background thread joined for 5 s, so the test fails instead of
            // hanging if the call blocks.
            var fetch = new Thread(() => { int index = 0; symbols = p.GetActiveSymbolsList(ref index, 50); }) { IsBackground = true };
            fetch.Start();
            Assert.True(fetch.Join(5000));
            // The only symbol was last asked for more than a minute ago, so no symbol is returned.
            Assert.Empty(symbols);
        }
    }
}
