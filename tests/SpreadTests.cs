/*
 * Tests for the spreadsheet functions, workbooks, alerts and user-defined fields, run against a
 * fake core server instead of a live one. SpreadCore answers core calls from two dictionaries the
 * tests fill before or between the calls under test, and SheetXml builds one-sheet workbook XML
 * for formulas. The alert and field tests point AceFile at fresh temp folders, write .ace
 * workbooks there, and reset AceFile in Dispose. Alerts and cached fields are worked out on other
 * threads, so those tests poll with sleeps rather than expecting results at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using System.Xml;
using FarPoint.CalcEngine;
using Lanralin;
using Lanralin.Core;
using Lanralin.Core.SpreadSheet;
using Lanralin.SpreadSheet;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The core server as the spreadsheet code sees it: field values by item and field, the items'
    /// trades; any other call gives its type's default.
    /// </summary>
    class SpreadCore : RealProxy
    {
        /// <summary>
        /// Keys are "item|field" and match in any case, so "teva|last" also answers "TEVA|Last"; a
        /// missing key makes GetData return null.
        /// </summary>
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by item symbol; an item with no entry makes GetTrades report NotAvailable.
        /// </summary>
        public readonly Dictionary<string, Trades> Trades = new Dictionary<string, Trades>(StringComparer.OrdinalIgnoreCase);

        public SpreadCore() : base(typeof(ICoreServer))
        {
            // The transparent proxy sends every ICoreServer call into Invoke below.
            Core = (ICoreServer)GetTransparentProxy();
        }

        public ICoreServer Core { get; private set; }

        /// <summary>
        /// Arguments arrive either as CoreStringObject or as plain string; any other type makes the
        /// cast throw.
        /// </summary>
        static string Symbol(object o)
        {
            return o is CoreStringObject ? ((CoreStringObject)o).Symbol : (string)o;
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            object[] args = call.Args;
            Type type = ((MethodInfo)call.MethodBase).ReturnType;
            // Starts as the return type's default: a zeroed instance for value types, null for
            // reference types and void.
            object ret = type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
            switch (call.MethodName)
            {
                case "GetData":
                    // The first argument is not used; the key is built from the second and third,
                    // e.g. "teva" and "last" give "teva|last".
                    Values.TryGetValue(Symbol(args[1]) + "|" + Symbol(args[2]), out ret);
                    break;
                case "GetTrades":
                    Trades t;
                    Trades.TryGetValue((string)args[0], out t);
                    ret = t;
                    // The third argument is the call's result code, passed back through args so
                    // the caller sees it.
                    args[2] = t == null ? (CoreError)CoreResult.NotAvailable : CoreResult.NoError;
                    break;
                case "GetItemInfo":
                    // Alert messages are prefixed with this name, e.g. "name of teva".
                    ret = new ItemInfo((string)args[0], "name of " + args[0]);
                    break;
            }
            // Args go back as the out arguments so by-ref parameters such as GetTrades' result
            // code reach the caller.
            return new ReturnMessage(ret, args, args.Length, call.LogicalCallContext, call);
        }
    }

    static class SheetXml
    {
        /// <summary>A workbook file of one sheet: cells as (row, column, formula).</summary>
        public static string Make(params Tuple<int, int, string>[] cells)
        {
            var doc = new XmlDocument();
            // AppendChild returns the node it appended, so each call nests one level deeper:
            // Spread/Data/Sheets/Sheet/DataArea.
            XmlElement area = (XmlElement)doc.AppendChild(doc.CreateElement("Spread"))
                .AppendChild(doc.CreateElement("Data")).AppendChild(doc.CreateElement("Sheets"))
                .AppendChild(doc.CreateElement("Sheet")).AppendChild(doc.CreateElement("DataArea"));
            foreach (var c in cells)
            {
                XmlElement el = (XmlElement)area.AppendChild(doc.CreateElement("Cell"));
                // Row and column are zero-based: (0, 0) is A1 and (0, 1) is B1.
                el.SetAttribute("Row", c.Item1.ToString());
                el.SetAttribute("Column", c.Item2.ToString());
                el.SetAttribute("Formula", c.Item3);
            }
            // Returns the XML text, not a file; callers load it or write it to disk.
            return doc.OuterXml;
        }

        public static Tuple<int, int, string> Cell(int row, int column, string formula)
        {
            return Tuple.Create(row, column, formula);
        }
    }

    public class SpreadFuncsExecuterTests
    {
        /// <summary>
        /// xUnit builds a new test class object for each test, so each test starts with an empty
        /// fake.
        /// </summary>
        readonly SpreadCore m_Core = new SpreadCore();

        [Fact]
        public void AceGivesTheItemsFieldValue()
        {
            m_Core.Values["teva|last"] = 120.5;
            var spread = new SpreadFuncsExecuter(m_Core.Core, "u1");

            Assert.Equal(120.5, spread.GetFuncData("ACE", "R1C1", new object[] { "teva", "last" }));
            // No "teva|bid" value, so the lookup fails; NANum then counts that one failure.
            Assert.Equal(CalcError.NotAvailable, spread.GetFuncData("ACE", "R1C1", new object[] { "teva", "bid" }));
            Assert.Equal(1, spread.NANum);
        }

        [Fact]
        public void AFunctionIsFoundByNameAndAnUnknownOneIsANameError()
        {
            var spread = new SpreadFuncsExecuter(m_Core.Core, "u1");

            // The null argument is dropped and the others are joined with a comma.
            Assert.Equal("x,y", spread.GetFuncData("DofiOrder", "R1C1", new object[] { "x", null, "y" }));
            Assert.Equal(CalcError.Name, spread.GetFuncData("NoSuchFunction", "R1C1", new object[0]));
        }

        [Fact]
        public void AButtonOfNoKindIsAProgramButtonAndNeedsItsProgram()
        {
            var spread = new SpreadFuncsExecuter(m_Core.Core, "u1");

            // Arguments are caption, kind and program; the kind comes back capitalized.
            Assert.Equal("Run Exe notepad", spread.GetFuncData("ACEBUTTON", "R1C1", new object[] { "Run", "exe", "notepad" }));
            // A program button with no program is a Value error.
            Assert.Equal(CalcError.Value, spread.GetFuncData("ACEBUTTON", "R1C1", new object[] { "Run", "exe", null }));
            // A null kind is treated as a program button, as the test name says.
            Assert.Equal("Run Exe notepad", spread.GetFuncData("ACEBUTTON", "R1C1", new object[] { "Run", null, "notepad" }));
        }

        [Fact]
        public void ADateButtonOfEmptyDateAndFormatShowsToday()
        {
            var spread = new SpreadFuncsExecuter(m_Core.Core, "u1");
            string today = DateTime.Today.ToString("dd-MM-yyyy");

            // An empty caption of the date kind shows today's date as dd-MM-yyyy; both the null
            // and the empty format give the same text, trailing space included.
            Assert.Equal(today + " Date x ", spread.GetFuncData("ACEBUTTON", "R1C1", new object[] { "", "date", "x", null }));
            Assert.Equal(today + " Date x ", spread.GetFuncData("ACEBUTTON", "R1C1", new object[] { "", "date", "x", "", null }));
        }

        [Fact]
        public void TradeStatSumsTheTradesThatPassTheFilter()
        {
            var trades = new Trades(new Item("teva"));
            double[] rates = { 99, 101, 105, 98 };
            for (int i = 0; i < rates.Length; i++)
                trades.Add(new CoreBaseTradeInfo(null, 0, DateTime.Today.AddHours(10 + i), rates[i], 10 * (i + 1), 0, 0));
            m_Core.Trades["teva"] = trades;
            var spread = new SpreadFuncsExecuter(m_Core.Core, "u1");

            // Only rates 101 and 105 pass, so the volume sum is 20 + 30 = 50.
            Assert.Equal(50.0, spread.GetFuncData("ACETRADESTAT", null, new object[] { "teva", "volume", "sum", "rate > 100" }));
            // With no filter all four trades are counted.
            Assert.Equal(4, spread.GetFuncData("ACETRADESTAT", null, new object[] { "teva", "volume", "count" }));
            // the change is taken against the first trade the pre-expression counts
            Assert.Equal(105.0 / 101 - 1, (double)spread.GetFuncData("ACETRADESTAT", null, new object[] { "teva", "change", "max", "", "rate > 100" }), 10);
        }
    }

    public class WorkbookTests
    {
        readonly SpreadCore m_Core = new SpreadCore();

        [Fact]
        public void AFormulaCallsACustomFunctionForItsCell()
        {
            m_Core.Values["teva|last"] = 120.0;
            var book = new Workbook(new SpreadFuncsExecuter(m_Core.Core, "u1"));
            // A1 = 2, A2 = 3, B1 = last × A1 + SUM(A1:A2), C1 = AcePrev(B1).
            Assert.True(book.LoadFromXml(SheetXml.Make(
                SheetXml.Cell(0, 0, "2"),
                SheetXml.Cell(1, 0, "3"),
                SheetXml.Cell(0, 1, "ACE(\"teva\", \"last\") * A1 + SUM(A1:A2)"),
                SheetXml.Cell(0, 2, "AcePrev(B1)"))));
            book.RecalculateSheets();

            IWorksheet sheet = book.ActiveSheetData;
            // 120 × 2 + (2 + 3) = 245.
            Assert.Equal(245.0, sheet.GetCellValue(0, 1));
            // AcePrev gives the value its argument had at the calculation before
            m_Core.Values["teva|last"] = 130.0;
            book.RecalculateSheets();
            // 130 × 2 + 5 = 265, while C1 still gives the 245 of the first calculation.
            Assert.Equal(265.0, sheet.GetCellValue(0, 1));
            Assert.Equal(245.0, sheet.GetCellValue(0, 2));
        }

        [Fact]
        public void SavingIntoAnExistingFileKeepsItsOtherContent()
        {
            string file = Path.GetTempFileName();
            // Adds a Style element inside Data to check that saving keeps XML it does not itself
            // write.
            File.WriteAllText(file, SheetXml.Make(SheetXml.Cell(0, 0, "1+1")).Replace("<Sheets>", "<Style>kept</Style><Sheets>"));
            var book = new Workbook(new EmptySpreadFuncExecuter());
            Assert.True(book.LoadFromFile(file));
            // Row 2, column 1 is B3; with A1 = 2 the reloaded formula gives 6.
            book.ActiveSheetData.SetCellFormula(new CellLocation(2, 1), "A1*3");
            book.SaveToFile(file);

            Assert.Contains("<Style>kept</Style>", File.ReadAllText(file));
            var again = new Workbook(new EmptySpreadFuncExecuter());
            Assert.True(again.LoadFromFile(file));
            again.RecalculateSheets();
            Assert.Equal(6.0, again.ActiveSheetData.GetCellValue(2, 1));
        }

        [Fact]
        public void SavingIntoAMissingFolderReportsTheFailure()
        {
            var book = new Workbook(new EmptySpreadFuncExecuter());
            Assert.True(book.LoadFromXml(SheetXml.Make(SheetXml.Cell(0, 0, "1+1"))));
            string dir = TempDir.Make();

            // The "missing" subfolder is never created, so SaveToFile returns false instead of
            // throwing; the next save into the existing folder succeeds.
            Assert.False(book.SaveToFile(Path.Combine(dir, "missing", "book.ace")));
            Assert.True(book.SaveToFile(Path.Combine(dir, "book.ace")));
        }
    }

    /// <summary>
    /// Alerts of a template that fires when the item's last is above the limit parameter.
    /// </summary>
    public class AlertsTests : IDisposable
    {
        /// <summary>
        /// Static, so every test in this class shares one fake; each test uses its own item and
        /// session (teva and s1, elal and s2).
        /// </summary>
        static readonly SpreadCore Core = new SpreadCore();
        readonly string m_Run = TempDir.Make(), m_User = TempDir.Make();

        public AlertsTests()
        {
            Directory.CreateDirectory(Path.Combine(m_User, "alerts"));
            // The template: A1 holds the operator parameter, B1 the limit (100 by default), C1 the
            // alert item's last, and D1 raises the alert when C1 compares true against B1 with A1.
            File.WriteAllText(Path.Combine(m_User, "alerts", "Above.ace"), SheetXml.Make(
                SheetXml.Cell(0, 0, "AlertParamOperator(\">\", \"op\")"),
                SheetXml.Cell(0, 1, "AlertParamNumber(100, \"limit\")"),
                SheetXml.Cell(0, 2, "ACE(0, \"last\")"),
                SheetXml.Cell(0, 3, "NEWALERT(ALERTCOMPARE(C1, A1, B1), ALERTDISTANCE(C1, A1, B1), \"last > limit\", \"Above the limit\", \"\")")));
            // AceFile is set to the temp user and run folders before the manager is initialized
            // with the fake core.
            AceFile.Instance.Init(m_User, m_Run);
            AlertsManager.Instance.Initialize(Core.Core);
        }

        public void Dispose()
        {
            // Initialize's thread starts the timers once it has loaded: Close stops them after that
            ((Thread)typeof(AlertsManager).GetField("m_Thread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AlertsManager.Instance)).Join();
            AlertsManager.Instance.Close();
            // Clears AceFile's folders.
            AceFile.Instance.Init(null);
        }

        static string AlertXml(string item, double limit)
        {
            // Template 'above' names Above.ace; the Param ids R1C1 and R1C2 are the cells A1 and
            // B1 that hold the parameter formulas, and '&gt;' is the escaped '>'.
            return string.Format("<Alert Id='1' Template='above' Item='{0}' UpdStatus='New'><Params>" +
                "<Param Id='R1C1' Kind='Operator' Value='&gt;'/><Param Id='R1C2' Kind='Number' Value='{1}'/></Params></Alert>", item, limit);
        }

        static AlertToShow[] Occurred(string sid)
        {
            // A short pause lets the manager's own thread handle the latest change before the
            // read.
            Thread.Sleep(20);
            // DateTime.MinValue asks for everything since the earliest time; a null result or a
            // null list becomes an empty array.
            AlertsOccurred occurred = AlertsManager.Instance.GetAlertsOccurred(sid, DateTime.MinValue);
            return occurred == null || occurred.Alerts == null ? new AlertToShow[0] : occurred.Alerts;
        }

        [Fact]
        public void AnAlertWhoseConditionHoldsOccursWhenSaved()
        {
            Core.Values["teva|last"] = 120.0;
            AlertsManager.Instance.LoadSession("s1");

            // ModifyAlert returns null on success; 120 is already above 100, so saving the alert
            // fires it.
            Assert.Null(AlertsManager.Instance.ModifyAlert("s1", AlertXml("teva", 100)));
            AlertToShow alert = Assert.Single(Occurred("s1"));
            // The message is the item's name, a colon, and the text given to NEWALERT.
            Assert.Equal("name of teva: Above the limit", alert.Message);
            // Saving writes the session's alerts under Users/s1/alerts in the user folder.
            Assert.True(File.Exists(Path.Combine(m_User, "Users", "s1", "alerts", "Alerts.Xml")));
        }

        [Fact]
        public void AnAlertOccursOnceWhenADataChangeMakesItsConditionHold()
        {
            // 90 is not above 100, so saving fires nothing.
            Core.Values["elal|last"] = 90.0;
            AlertsManager.Instance.LoadSession("s2");
            Assert.Null(AlertsManager.Instance.ModifyAlert("s2", AlertXml("elal", 100)));
            Assert.Empty(Occurred("s2"));

            Core.Values["elal|last"] = 110.0;
            // Polls for up to 50 × 100 ms, 5 seconds, for 110 to fire the alert.
            for (int i = 0; i < 50 && Occurred("s2").Length == 0; i++)
                Thread.Sleep(100);
            Assert.Single(Occurred("s2"));
            // The stored alert records that its condition now holds.
            Assert.True(AlertsManager.Instance.GetAlert("s2", "1", false).CondVal);

            // 115 is still above the limit; since the condition already held, one second later
            // there is still just one occurrence.
            Core.Values["elal|last"] = 115.0;
            Thread.Sleep(1000);
            Assert.Single(Occurred("s2"));
        }
    }
}

namespace Tests
{
    /// <summary>
    /// User-defined fields of a workbook in the user's userformula folder: double_last@my, twice the
    /// item's last.
    /// </summary>
    public class UDFTests : IDisposable
    {
        readonly SpreadCore m_Core = new SpreadCore();
        readonly string m_Run = TempDir.Make(), m_User = TempDir.Make();

        public UDFTests()
        {
            AceFile.Instance.Init(m_User, m_Run);
        }

        public void Dispose()
        {
            AceFile.Instance.Init(null);
        }

        UDFProvider Provider(string cacheTimeout)
        {
            // A1 sets the suffix "my" and the cache setting; A2 defines Double_Last as twice the
            // item's last, so its field id is double_last@my.
            Directory.CreateDirectory(Path.Combine(m_User, "userformula"));
            File.WriteAllText(Path.Combine(m_User, "userformula", "calc.ace"), SheetXml.Make(
                SheetXml.Cell(0, 0, "ACEENV(\"my\", \"" + cacheTimeout + "\")"),
                SheetXml.Cell(1, 0, "NEWFIELD(\"Double_Last\", ACE(0, \"last\") * 2, \"Double last\")")));
            var provider = new UDFProvider(false, false);
            // Initialize loads the userformula workbooks and returns true on success.
            Assert.True(provider.Initialize(m_Core.Core));
            return provider;
        }

        [Fact]
        public void AFieldIsCalculatedOnItsWorkbookForTheItem()
        {
            m_Core.Values["teva|last"] = 120.0;
            UDFProvider provider = Provider("0");

            // Exactly one field, named by NEWFIELD's third argument.
            Assert.Equal("Double last", Assert.Single(provider.GetAllFields("u1")).Name);
            // With timeout "0" each call recalculates: 2 × 120 = 240, then 2 × 130 = 260.
            Assert.Equal(240.0, provider.GetData("u1", new Item("teva"), new Field("double_last@my")));
            m_Core.Values["teva|last"] = 130.0;
            Assert.Equal(260.0, provider.GetData("u1", new Item("teva"), new Field("double_last@my")));
            // The same field name with another suffix is not found.
            Assert.Equal(CoreResult.NotFound, provider.GetData("u1", new Item("teva"), new Field("double_last@other")));
        }

        [Fact]
        public void WithACacheTimeoutTheFieldIsCalculatedOnTheCalcThread()
        {
            m_Core.Values["elal|last"] = 10.0;
            UDFProvider provider = Provider("cache=60");
            var field = new Field("double_last@my");

            // With a cache timeout the first request is only queued and returns NotInCache.
            Assert.Equal(CoreResult.NotInCache, provider.GetData("u1", new Item("elal"), field));
            object v = null;
            // Polls up to 5 seconds for the calc thread to put 2 × 10 = 20 in the cache.
            for (int i = 0; i < 50 && !(v is double); i++)
            {
                Thread.Sleep(100);
                v = provider.GetData("u1", new Item("elal"), field);
            }
            Assert.Equal(20.0, v);
            // within the timeout the result at hand is given
            m_Core.Values["elal|last"] = 11.0;
            // Last is now 11, which would give 22, but the cached 20 is still returned.
            Assert.Equal(20.0, provider.GetData("u1", new Item("elal"), field));
        }
    }
}
