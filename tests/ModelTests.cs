/*
 * Tests for several parts of the model: cluster queries (parsing, rebuilding the text, filtering,
 * sorting), value formatting, ParamsValues as a dictionary key, the external provider's delay
 * queue, saving and loading trades, reading inflation sets from xlsx sheets, and trading-hour
 * checks. Cluster tests run against ItemsCore, a fake core that serves values from nested
 * dictionaries. The other tests build their inputs in memory or in temporary files. Two tests
 * change shared state and restore it in finally blocks: the formatter helper switches the thread
 * culture, and the xlsx test initializes the InflationSetXlsxManager singleton.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Lanralin;
using Lanralin.Core;
using Lanralin.Core.Base;
using DocumentFormat.OpenXml.Packaging;
using Xl = DocumentFormat.OpenXml.Spreadsheet;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The core as a cluster sees it: items with their field values, every field known.
    /// </summary>
    class ItemsCore : ICoreBase
    {
        /// <summary>
        /// Maps item symbol to field symbol to value. GetData answers CoreResult.NotAvailable when
        /// either level is missing.
        /// </summary>
        readonly Dictionary<string, Dictionary<string, object>> m_Values = new Dictionary<string, Dictionary<string, object>>();

        /// <summary>
        /// Creates the item's inner dictionary on first use, so a repeated field overwrites its
        /// value. Returning this lets tests chain calls such as Add(...).Add(...).
        /// </summary>
        public ItemsCore Add(string item, string field, object value)
        {
            if (!m_Values.ContainsKey(item))
                m_Values[item] = new Dictionary<string, object>();
            m_Values[item][field] = value;
            return this;
        }

        public object GetData(string userId, Item item, Field field, Context context = null)
        {
            Dictionary<string, object> fields;
            object v;
            // Both lookups must hit. For example, with only "last" stored for 1102, asking for its
            // "name" gives NotAvailable.
            if (m_Values.TryGetValue(item.Symbol, out fields) && fields.TryGetValue(field.Symbol, out v))
                return v;
            return CoreResult.NotAvailable;
        }

        public object GetData(string userId, string itemid, string fieldid, string contextid = null)
        {
            // Wraps the ids in Item and Field and forwards them to the typed overload. contextid
            // is ignored.
            return GetData(userId, new Item(itemid), new Field(fieldid));
        }

        /// <summary>
        /// The remaining members are fixed stubs: info echoes the symbol for both values, status is
        /// always Ready, there is no chain, the item lists are empty, and permission is always
        /// granted.
        /// </summary>
        public FieldInfo GetFieldInfo(string field, string user = "") { return new FieldInfo(field, field); }
        public ItemInfo GetItemInfo(string symbol, string user = "") { return new ItemInfo(symbol, symbol); }
        public LanralinCoreStatus CoreStatus() { return LanralinCoreStatus.Ready; }
        public ChainNode GetCoreChain(string symbol) { return null; }
        public List<Item> GetAccountItems(string userId, Context context) { return new List<Item>(); }
        public List<Item> GetContextItems(string sid, Context context, bool headers = true) { return new List<Item>(); }
        public bool ItemHasPermission(string symbol) { return true; }
        public bool ClientOnly { get { return false; } }
        public HashSet<string> Options { get; } = new HashSet<string>();
    }

    public class ClusterTests
    {
        /// <summary>
        /// Two columns, three items joined by "+", a numeric filter, and a descending sort on last.
        /// </summary>
        const string Query = "select last, name from 1101 + 1102 + 1103 where last > 100 sortby last desc";

        [Fact]
        public void ParsesSelectFromWhereSortby()
        {
            var cluster = new Cluster(new ItemsCore());
            cluster.Parse(Query);

            Assert.Equal(new[] { "last", "name" }, cluster.Columns.Select(c => c.Symbol));
            Assert.Equal(new[] { "1101", "+", "1102", "+", "1103" }, cluster.Elements.Select(e => e.Symbol));
            Assert.Equal(ClusterElementKind.Operator, cluster.Elements[1].Kind);
            Assert.Equal("last > 100", cluster.Filter.ToString());
            // A descending sort field is stored with a trailing "-".
            Assert.Equal(new[] { "last-" }, cluster.SortFields);
        }

        [Fact]
        public void TheTextAClusterRebuildsParsesBackToTheSameItemsAndOperators()
        {
            var cluster = new Cluster(new ItemsCore());
            cluster.Parse(Query);
            // the client rebuilds its clusters' text after connecting (AceRTControlBase.ReloadCluster)
            cluster.Query = null;
            // Reading Query after it was nulled is expected to give text built from the parsed
            // state. A fresh cluster must parse that text into the same symbols and element kinds.
            var again = new Cluster(new ItemsCore());
            again.Parse(cluster.Query);

            Assert.Equal(new[] { "1101", "+", "1102", "+", "1103" }, again.Elements.Select(e => e.Symbol));
            Assert.Equal(cluster.Elements.Select(e => e.Kind), again.Elements.Select(e => e.Kind));
        }

        [Fact]
        public void WhereFilterKeepsPassingItemsInSortOrder()
        {
            // 1102 at 90 fails "last > 100". The two that pass are sorted descending: 1103 (210),
            // then 1101 (150).
            var core = new ItemsCore().Add("1101", "last", 150.0).Add("1102", "last", 90.0).Add("1103", "last", 210.0);
            var cluster = new Cluster(core);
            cluster.Parse(Query);

            cluster.DoFilter();

            Assert.Equal(new[] { "1103", "1101" }, cluster.GetResultItems().Select(e => e.Symbol));
        }

        [Fact]
        public void LikeMatchesTheFieldTextAsARegex()
        {
            var core = new ItemsCore().Add("1101", "name", "Alpha").Add("1102", "name", "Beta").Add("1103", "name", "Alder");
            var cluster = new Cluster(core);
            // Beta does not match "^Al". With no sortby, Alpha and Alder stay in listing order.
            cluster.Parse("from 1101 + 1102 + 1103 where name like \"^Al\"");

            cluster.DoFilter();

            Assert.Equal(new[] { "1101", "1103" }, cluster.GetResultItems().Select(e => e.Symbol));
        }

        // AND binds tighter than OR: last > 200 or (last > 100 and last < 120).
        [Fact]
        public void AndBindsTighterThanOr()
        {
            // With AND tighter, only 1103 (250 > 200) passes, since 150 is not below 120. If OR
            // bound tighter, "(last > 200 or last > 100) and last < 120" would fail for all three,
            // so the expected 1103 tells the two readings apart.
            var core = new ItemsCore().Add("1101", "last", 150.0).Add("1102", "last", 90.0).Add("1103", "last", 250.0);
            var cluster = new Cluster(core);
            cluster.Parse("from 1101 + 1102 + 1103 where last > 200 or last > 100 and last < 120");

            cluster.DoFilter();

            Assert.Equal(new[] { "1103" }, cluster.GetResultItems().Select(e => e.Symbol));
        }

        [Fact]
        public void ANegatedConjunctionKeepsItsMeaningWhenTheTextIsRebuilt()
        {
            var core = new ItemsCore().Add("1101", "last", 150.0).Add("1102", "last", 90.0).Add("1103", "last", 250.0);
            var cluster = new Cluster(core);
            // Only 1101 (150) lies inside 100..200, so the negation keeps 1102 and 1103. The
            // rebuilt text must keep the brackets for this result to hold.
            cluster.Parse("from 1101 + 1102 + 1103 where not (last > 100 and last < 200)");
            cluster.Query = null;
            var again = new Cluster(core);
            again.Parse(cluster.Query);

            again.DoFilter();

            Assert.Equal(new[] { "1102", "1103" }, again.GetResultItems().Select(e => e.Symbol));
        }

        [Fact]
        public void AnItemAddedAfterTheItemsWereListedIsListedToo()
        {
            var cluster = new Cluster(new ItemsCore());
            cluster.Parse("from 1101 + 1102");
            // The items are listed once before Add. The second listing checks that an item added
            // after a listing still appears, at the end.
            cluster.GetResultItems();

            cluster.Add(new Item("1103"));

            Assert.Equal(new[] { "1101", "1102", "1103" }, cluster.GetResultItems().Select(e => e.Symbol));
        }
    }

    public class FormatterTests
    {
        /// <summary>
        /// Switches the thread to the invariant culture so "," groups digits and "." marks decimals
        /// whatever the machine's culture is. The finally block restores the culture even if
        /// formatting throws.
        /// </summary>
        static string Format(string fmt, object v, int width)
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                return new Formatter(fmt).ToString(v, v.GetType(), width);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void NumberTakesItsSignSectionAndShrinksToTheWidth()
        {
            // The sign picks the section: positive values use the first, negative ones the second
            // with its own "-".
            Assert.Equal("1,234.57", Format("#,0.##;-#,0.##;#", 1234.567, 0));
            Assert.Equal("-1,234.5", Format("#,0.##;-#,0.##;#", -1234.5, 0));
            // "1,234.57" is 8 characters, so at width 5 the decimals are dropped and the value
            // rounds to "1,235".
            Assert.Equal("1,235", Format("#,0.##;-#,0.##;#", 1234.567, 5));
        }

        [Fact]
        public void DateUsesTheFormatAndAnUnsetDateIsEmpty()
        {
            Assert.Equal("05-03-2024", Format("dd-MM-yyyy", new DateTime(2024, 3, 5, 14, 30, 0), 0));
            // DateTime.MinValue counts as unset and gives an empty string rather than a formatted
            // date.
            Assert.Equal("", Format("dd-MM-yyyy", DateTime.MinValue, 0));
        }
    }

    public class ParamsValuesTests
    {
        [Fact]
        public void SetsWithTheSameValuesAreOneCacheKey()
        {
            // Same pairs added in a different order. They must compare equal and hash alike for b
            // to find a's entry.
            var a = new ParamsValues { { "tax", 25.0 }, { "calcdate", new DateTime(2024, 1, 2) } };
            var b = new ParamsValues { { "calcdate", new DateTime(2024, 1, 2) }, { "tax", 25.0 } };
            var cache = new Dictionary<ParamsValues, string> { { a, "cached" } };

            Assert.Equal("cached", cache[b]);
            // Changing one value breaks the match. The last assert shows that a set with only some
            // of the pairs is not equal either.
            b["tax"] = 15.0;
            Assert.False(cache.ContainsKey(b));
            Assert.False(a.Equals(new ParamsValues { { "tax", 25.0 } }));
        }
    }

    public class ExternalProviderTests
    {
        /// <summary>
        /// Records each symbol the queue releases. The list is locked both here and where the test
        /// reads it, because releases happen while the test thread polls.
        /// </summary>
        class DelayingProvider : ExternalProvider
        {
            public readonly List<string> Released = new List<string>();
            public override string GetName() { return "delays"; }
            public override object GetData(string userId, Item item, Field f, Context context = null) { return null; }
            public override object GetFieldInfo(string userId, Field f) { return null; }
            /// <summary>
            /// Start passes its argument to InitializeDelays, and Delay reads and writes the
            /// queue's current delay.
            /// </summary>
            public void Start(int delay) { InitializeDelays(delay); }
            public long Delay { get { return m_DelayQueue.Delay; } set { m_DelayQueue.Delay = value; } }
            protected override void UpdateDelayRecord(DelayRecord dr)
            {
                lock (Released)
                    Released.Add(dr.Symbol);
            }
        }

        [Fact]
        public void DelayOutsideHalfMinuteToAnHourKeepsTheOldOne()
        {
            var p = new DelayingProvider();
            p.Start(10);
            // 10 is below the range, so the default 900 stays. 60 is accepted, and 7200 is
            // rejected, leaving 60.
            Assert.Equal(900, p.Delay);
            p.Start(60);
            Assert.Equal(60, p.Delay);
            p.Start(7200);
            Assert.Equal(60, p.Delay);
        }

        [Fact]
        public void RecordIsReleasedOnlyOnceItsDelayHasPassed()
        {
            var p = new DelayingProvider();
            // 0 is out of range and only keeps the default. The test then sets Delay directly,
            // relying on each record taking the delay in force when it is added: 0 for "due", 900
            // for "later".
            p.Start(0);
            p.Delay = 0;
            p.AddDelayRecord("due", 1);
            p.Delay = 900;
            p.AddDelayRecord("later", 2);

            // Polls up to 60 × 200 ms = 12 s for the first release. The extra 200 ms sleep
            // afterwards gives a wrong release of "later" a chance to show up.
            for (int i = 0; i < 60 && p.Released.Count == 0; i++)
                Thread.Sleep(200);
            Thread.Sleep(200);

            lock (p.Released)
                Assert.Equal(new[] { "due" }, p.Released);
        }
    }

    public class ProviderTradesTests
    {
        [Fact]
        public void TradesFileGivesBackTheRecordsAndTheirChanges()
        {
            var item = new Item("1101");
            var saved = new ProviderTrades(null);
            var time = new DateTime(2024, 3, 3, 10, 0, 0);
            // Three records for 1101: a BASE record at 100, a jumbo TRADE at 102, and a base trade
            // at 99.96, one minute apart.
            saved.AddTradeInfo(item, new CoreTradeInfo(null, 0, time, 100, 0, 0, 0, false, false, TradeStage.BASE, 0, 0));
            saved.AddTradeInfo(item, new CoreTradeInfo(null, 0, time.AddMinutes(1), 102, 10, 1020, 1, true, false, TradeStage.TRADE, 101, 103));
            saved.AddTradeInfo(item, new CoreBaseTradeInfo(null, 0, time.AddMinutes(2), 99.96, 5, 99, 100));
            var ms = new System.IO.MemoryStream();
            saved.SaveToMemory(ms);
            // Rewinds the stream, because loading reads from the current position.
            ms.Position = 0;

            var loaded = new ProviderTrades(null);
            loaded.LoadFromMemory(ms);
            var trades = (Trades)loaded.GetTrades("1101");
            var jumbo = (CoreTradeInfo)trades[1];

            Assert.Equal(3, loaded.TotalCount);
            Assert.Equal(1020, jumbo.ExVolume);
            Assert.True(jumbo.Jumbo);
            Assert.Equal(TradeStage.TRADE, jumbo.TradeStage);
            // RateChange is (102 − 100) / 100 = 0.02. The third record's PrevRateChange is (99.96
            // − 102) / 102 = −0.02. Both are compared to 10 decimal places.
            Assert.Equal(0.02, jumbo.RateChange, 10);
            Assert.Equal(-0.02, trades[2].PrevRateChange, 10);
            // The BASE-stage record does not count as a real trade.
            Assert.False(trades[0].IsRealTrade());
            Assert.Equal("1101", trades[2].Item.Symbol);
            // An unknown symbol returns the shared NotAvailable instance itself, so Assert.Same
            // applies.
            Assert.Same(CoreResult.NotAvailable, loaded.GetTrades("1102"));
        }
    }

    public class InflationSetXlsxTests
    {
        // One row element a row from 1 down, none for an empty row, as Excel writes them.
        static void WriteSheet(string file, Dictionary<string, string> cells)
        {
            // Builds the smallest workbook the reader needs: one sheet named "infset", an empty
            // shared string table and one default cell format. Values are written as String-typed
            // cell values.
            using (var doc = SpreadsheetDocument.Create(file, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
            {
                var wb = doc.AddWorkbookPart();
                wb.Workbook = new Xl.Workbook();
                var ws = wb.AddNewPart<WorksheetPart>();
                var data = new Xl.SheetData();
                ws.Worksheet = new Xl.Worksheet(data);
                wb.AddNewPart<SharedStringTablePart>().SharedStringTable = new Xl.SharedStringTable();
                wb.AddNewPart<WorkbookStylesPart>().Stylesheet = new Xl.Stylesheet(new Xl.CellFormats(new Xl.CellFormat()));
                wb.Workbook.AppendChild(new Xl.Sheets(new Xl.Sheet { Id = wb.GetIdOfPart(ws), SheetId = 1, Name = "infset" }));
                // The row count is the largest row number among the keys, e.g. "E5" gives 5.
                int rows = cells.Keys.Max(c => int.Parse(new string(c.Where(char.IsDigit).ToArray())));
                for (uint r = 1; r <= rows; r++)
                {
                    var row = new Xl.Row { RowIndex = r };
                    // Matches cells by the text after the first character, so keys must have a
                    // one-letter column. Ordering by key puts columns left to right.
                    foreach (var kv in cells.Where(c => c.Key.Substring(1) == r.ToString()).OrderBy(c => c.Key))
                        row.AppendChild(new Xl.Cell { CellReference = kv.Key, DataType = Xl.CellValues.String, CellValue = new Xl.CellValue(kv.Value) });
                    // Rows without cells are left out entirely. A cell holding "" still counts, so
                    // its row is written.
                    if (row.HasChildren)
                        data.AppendChild(row);
                }
            }
        }

        [Fact]
        public void SetIsReadFromTheCellsThatTheFoldersMapNames()
        {
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "infset-" + Guid.NewGuid());
            System.IO.Directory.CreateDirectory(dir);
            try
            {
                // The map file lists the cells to read. Judging by the assertions, C1 holds the
                // name, C4 the yearly rate, and E3 starts the periods. B1 holds "wrong" to show
                // the default position is not used.
                System.IO.File.WriteAllText(System.IO.Path.Combine(dir, InflationSetXlsxManager.MapFileName), "C1, C2, C3, C4, C5, E3");
                string file = System.IO.Path.Combine(dir, "shared1.xlsx");
                WriteSheet(file, new Dictionary<string, string> {
                    { "B1", "wrong" }, { "C1", "Plan A" }, { "C2", "1 1 1 1 1 1 1 1 1 1 1 1" }, { "C3", "0.3" },
                    { "C4", "2.5" }, { "C5", "01/01/2024" }, { "E3", "1.2;" }, { "E4", "" }, { "E5", "0.8;" } });
                // Points the manager singleton at the temporary folder. The finally block resets
                // it to null so later tests do not see this map.
                InflationSetXlsxManager.Instance.Initialize(null, dir);

                var set = new InflationSetXlsx(file);
                Assert.True(set.Load());
                // The id is the file name without its extension. The name from C1 comes back with
                // a suffix added.
                Assert.Equal("shared1", set.ISetId);
                Assert.Equal("Plan A (משותף)", set.ISetName);
                Assert.Equal("2.5", set.YearlyInf);
                // E3 and E5 are joined with ";" and the empty E4 adds nothing. The trailing ";" of
                // the last value is dropped.
                Assert.Equal("1.2;0.8", set.PeriodInfs);
            }
            finally
            {
                System.IO.Directory.Delete(dir, true);
                InflationSetXlsxManager.Instance.Initialize(null, null);
            }
        }

        // The default positions leave row 6 empty between the values and the periods.
        [Fact]
        public void PeriodsBelowAnEmptyRowAreAllRead()
        {
            string file = System.IO.Path.Combine(TempDir.Make(), "plan.xlsx");
            // These are the default positions: the name in B1, values in B2 to B5, and periods
            // from D7 downward. Since WriteSheet skips empty rows, row 6 has no row element at
            // all.
            WriteSheet(file, new Dictionary<string, string> {
                { "B1", "Plan" }, { "B2", "1 1 1 1 1 1 1 1 1 1 1 1" }, { "B3", "0.3" }, { "B4", "2.5" }, { "B5", "" },
                { "D7", "1.2;" }, { "D8", "0.8;" } });

            var set = new InflationSetXlsx(file);

            Assert.True(set.Load());
            Assert.Equal("1.2;0.8", set.PeriodInfs);
        }
    }

    public class TradingTimesTests
    {
        [Fact]
        public void OpenOnTradingDaysFromStartToEndInclusive()
        {
            // Days are comma-separated names, and the time range may have spaces around the dash.
            var times = new TradingTimes("Sunday,Monday,Tuesday,Wednesday,Thursday", "09:30 - 17:25");
            var sunday = new DateTime(2024, 3, 3);

            // Both ends are inclusive: 09:30 and 17:25 are open, while 09:29 and 17:26 are not.
            // Sunday plus five days is Friday, which is not listed.
            Assert.True(times.IsTrading(sunday.AddHours(9.5)));
            Assert.True(times.IsTrading(sunday.AddHours(17).AddMinutes(25)));
            Assert.False(times.IsTrading(sunday.AddHours(9).AddMinutes(29)));
            Assert.False(times.IsTrading(sunday.AddHours(17).AddMinutes(26)));
            Assert.False(times.IsTrading(sunday.AddDays(5).AddHours(12)));
        }

        [Fact]
        public void BadConfigKeepsTheTimesThereWere()
        {
            var times = new TradingTimes("Monday", "10:00-16:00");

            // An unknown day name, or a range without a dash, makes SetFromConfig return false.
            Assert.False(times.SetFromConfig("Monday,Funday", "09:00-17:00"));
            Assert.False(times.SetFromConfig("Monday", "0900"));
            // The earlier settings survive both failures, and ToString prints the times as
            // hh:mm:ss.
            Assert.Equal("Days=Monday Times=10:00:00-16:00:00", times.ToString());
        }
    }
}
