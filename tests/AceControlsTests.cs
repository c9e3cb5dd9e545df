/*
 * Runs the client's UI controls (grids, charts, details, article titles, dialogs) in-process with
 * no core behind them. ClientApp puts a Moq IApplication into MziGui.Application and
 * AceBase.Application and places an offline RT proxy in CoreClient.Instance; Dispose puts back
 * what it replaced. Each test hands a control the answers its cluster would get, as
 * CellArrayResponse cells made by Cell, and often calls private members through reflection.
 * Assertions check the resulting rows, queries or state. Tests that need shipped files point
 * AceFile.Instance at the test assembly's folder and reset it in finally; those that change
 * singletons or caches undo the change there too.
 */
using System;
using System.Linq;
using BindingFlags = System.Reflection.BindingFlags;
using Lanralin;
using Lanralin.Core;
using Lanralin.Core.Curve;
using Lanralin.CoreClient;
using Moq;
using Solvelin.Ace;
using Solvelin.Ace.UI;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The client's application as the controls see it (MziGui.Application, AceBase.Application),
    /// with its options and an application bar on this thread; the program's AceApplication
    /// stands here.
    /// </summary>
    sealed class ClientApp : IDisposable
    {
        /// <summary>
        /// An empty concrete subclass gives the mock an application bar to return from AceBar.
        /// ClientApp owns the instance and disposes it in Dispose.
        /// </summary>
        class Bar : XMziBar
        {
        }

        readonly Bar m_Bar = new Bar();
        /// <summary>
        /// The application MziGui held before construction. Dispose writes this one value back into
        /// both MziGui.Application and AceBase.Application.
        /// </summary>
        readonly IApplication m_Old;
        /// <summary>
        /// Built lazily by the ZoneCollection setup and then returned on every later read. A view a
        /// test adds to zone 0 is therefore still there when the code reads the collection again.
        /// </summary>
        MziZoneCollection m_Zones;
        /// <summary>
        /// The core client's private RT field, looked up once for the type. The constructor fills
        /// it on the shared CoreClient.Instance and Dispose sets it back to null.
        /// </summary>
        static readonly System.Reflection.FieldInfo s_RT = typeof(CoreClient).GetField("m_LanralinRT", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// The RT proxy is planted and the mock built before the mock goes into the two statics.
        /// Controls created later in the same using chain see this application, and they are
        /// disposed before it, because using blocks end in reverse order.
        /// </summary>
        public ClientApp()
        {
            // The core client holds the proxy of its core's RT service, as after its initialization;
            // it stays offline (nothing listens at the address), so no call goes out.
            s_RT.SetValue(CoreClient.Instance, new Lanralin.CoreClient.Services.RTServiceClient(
                new System.ServiceModel.NetTcpBinding(), new System.ServiceModel.EndpointAddress("net.tcp://127.0.0.1:9/Lanralin/Core/LanralinRT")));
            // Members not set up below return Moq's defaults. Tests later reach this same mock
            // through Mock.Get(MziGui.Application) to add setups or verify calls, because the
            // statics hold app.Object.
            var app = new Mock<IApplication>();
            app.Setup(a => a.Options).Returns(new AceApplicationOptions());
            app.Setup(a => a.AceBar).Returns(m_Bar);
            // A factory lambda, so each call gets a fresh DrawStyle and a control that changes its
            // style cannot affect another's. Both the string and object overloads are covered.
            app.Setup(a => a.GetDrawStyle(It.IsAny<string>())).Returns(() => new DrawStyle());
            app.Setup(a => a.GetDrawStyle(It.IsAny<object>())).Returns(() => new DrawStyle());
            app.Setup(a => a.GetMenuDrawStyle(It.IsAny<string>())).Returns(() => new DrawStyle());
            // Returns with a value hands back the same empty collection on every read for this
            // ClientApp's lifetime.
            app.Setup(a => a.WindowCollection).Returns(new MziNotebookCollection());
            // The real singleton is passed through, so controls registered with LoadFrom in a test
            // are what the application reports as available.
            app.Setup(a => a.AceControlsManager).Returns(AceControlsManager.Instance);
            app.Setup(a => a.PageCollection).Returns(new MziPageCollection());
            // one zone, the selected one, made when first asked for
            app.Setup(a => a.ZoneCollection).Returns(() =>
            {
                // Lazily created on the first read, so a ClientApp that never asks for zones never
                // builds one.
                if (m_Zones == null)
                {
                    m_Zones = new MziZoneCollection { new MziZone() };
                    // The single zone is also the selected one, so code that asks for the selected
                    // zone gets the same object as index 0.
                    m_Zones.SelectedZone = m_Zones[0];
                }
                return m_Zones;
            });
            // As<> must run before app.Object is first read, because Moq cannot add an interface
            // to a mock object already created.
            app.As<IMziObject>().Setup(a => a.Caption).Returns("Ace");   // a window's title begins with it
            // Captured before the overwrite below so Dispose can restore it.
            m_Old = MziGui.Application;
            MziGui.Application = app.Object;
            AceBase.Application = app.Object;
        }

        /// <summary>A tick of a control's GUI timer.</summary>
        public static void Tick(AceControlBase control)
        {
            // Invokes the private timer handler with a null sender and EventArgs.Empty,
            // synchronously on the calling thread. Tests use it to flush cluster updates into a
            // control; for example, a FastGrid's rows appear only after a tick. An exception
            // inside the handler surfaces wrapped in a TargetInvocationException.
            typeof(AceControlBase).GetMethod("HandleGuiTimer", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(control, new object[] { null, EventArgs.Empty });
        }

        /// <summary>
        /// Restores the statics first, then disposes the bar, then clears the RT field, so any
        /// teardown that still reads MziGui.Application sees the previous application.
        /// </summary>
        public void Dispose()
        {
            MziGui.Application = m_Old;
            AceBase.Application = m_Old;
            m_Bar.Dispose();
            s_RT.SetValue(CoreClient.Instance, null);
        }
    }

    public class AceControlsTests
    {
        /// <summary>
        /// One cell of a core answer. Row 0 names the field at each column, column 0 names the item
        /// of each row, and the rest are values. For example, Cell(2, 1, "200") is the value of the
        /// column-1 field for the item in row 2.
        /// </summary>
        static RTCell Cell(int row, int col, string value) { return new RTCell { Row = row, Column = col, Value = value }; }

        /// <summary>
        /// Lists only the cluster elements of Symbol kind, in cluster order and lower-cased, so
        /// "C1500" becomes "c1500". Placeholder rows count as well.
        /// </summary>
        static string[] Symbols(ClientCluster cluster)
        {
            return cluster.Elements.Where(e => e.Kind == ClusterElementKind.Symbol).Select(e => e.Symbol.ToLower()).ToArray();
        }

        [Fact]
        public void FastGridShowsARowAnItemAndUpdatesACellOnADataChange()
        {
            using (new ClientApp())
            using (var grid = new FastGrid())
            {
                // The column the header row below names at index 1, so the update's column 1 maps
                // to this field.
                grid.Cluster.Columns.Add(new FieldInfo("last", "Last"));
                // the core's answer: row 0 names the fields, column 0 the rows' items
                grid.Cluster.OnUpdate(new CellArrayResponse
                {
                    RowsCount = 2,
                    Cells = new[] { Cell(0, 1, "last"), Cell(1, 0, "TEVA"), Cell(2, 0, "NICE"), Cell(1, 1, "100"), Cell(2, 1, "200") }
                });
                // Rows reach the DataGridView only on a timer tick. Cluster rows 1 and 2 become
                // grid rows 0 and 1, so Rows[1] holds NICE. Its first cell is a CellData whose
                // item symbol reads lower-case and whose value is 200.
                ClientApp.Tick(grid);
                Assert.Equal(2, grid.DataGrid.RowCount);
                var cell = (CellData)grid.DataGrid.Rows[1].Cells[0].Value;
                Assert.Equal("nice", cell.Item.Symbol);
                Assert.Equal("200", cell.Value);

                // Only the changed cell is sent and no tick follows. The assertion shows the new
                // value reaches the CellData already in the row.
                grid.Cluster.OnUpdate(new CellArrayResponse { RowsCount = 2, Cells = new[] { Cell(2, 1, "201") } });
                Assert.Equal("201", ((CellData)grid.DataGrid.Rows[1].Cells[0].Value).Value);
            }
        }
    
        /// <summary>
        /// The grid has to sit in a shown form, because FirstDisplayedScrollingRowIndex can be set
        /// only on a laid-out grid. The form then scrolls it to row 2 of 3.
        /// </summary>
        [Fact]
        public void FastGridsTimerTickAfterItsRowsShrinkBelowTheFirstShownRow()
        {
            using (new ClientApp())
            using (var form = new System.Windows.Forms.Form())
            using (var grid = new FastGrid { Dock = System.Windows.Forms.DockStyle.Fill })
            {
                form.Controls.Add(grid);
                form.Show();
                grid.Cluster.Columns.Add(new FieldInfo("last", "Last"));
                grid.Cluster.OnUpdate(new CellArrayResponse { RowsCount = 3, Cells = new[] { Cell(0, 1, "last"), Cell(1, 0, "A"), Cell(2, 0, "B"), Cell(3, 0, "C") } });
                ClientApp.Tick(grid);
                // The scroll index now points past the one row the next update leaves. The
                // following tick must cope with that stale index.
                grid.DataGrid.FirstDisplayedScrollingRowIndex = 2;
                // the chain's grid takes fewer rows: its highlights are cleared on the rows it has
                grid.Cluster.OnUpdate(new CellArrayResponse { RowsCount = 1, Cells = new[] { Cell(0, 1, "last"), Cell(1, 0, "A") } });
                // After this tick, the single remaining row is what the grid shows.
                ClientApp.Tick(grid);
                Assert.Equal(1, grid.DataGrid.RowCount);
            }
        }

        /// <summary>
        /// Records the component name that ShowMenu receives instead of showing a menu. The test
        /// can then count menu requests per part clicked.
        /// </summary>
        class RightClickedGrid : FastGrid
        {
            public readonly System.Collections.Generic.List<string> Shown = new System.Collections.Generic.List<string>();

            public override void ShowMenu(string component, System.Drawing.Point at)
            {
                Shown.Add(component);
            }
        }

        /// <summary>
        /// Calls the protected OnMouseDown and then OnMouseUp with the same right-button arguments,
        /// as a real click would. The parameter types pin the MouseEventArgs overload. DoEvents
        /// then runs any messages the handlers posted, so deferred work completes before the caller
        /// asserts.
        /// </summary>
        static void RightClick(System.Windows.Forms.Control part, System.Drawing.Point at)
        {
            var e = new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Right, 1, at.X, at.Y, 0);
            foreach (var on in new[] { "OnMouseDown", "OnMouseUp" })
                part.GetType().GetMethod(on, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(System.Windows.Forms.MouseEventArgs) }, null).Invoke(part, new object[] { e });
            System.Windows.Forms.Application.DoEvents();
        }

        [Fact]
        public void AShiftClickOnTheFirstSortedColumnTurnsItsSortInPlace()
        {
            using (new ClientApp())
            using (var grid = new FastGrid())
            {
                var last = new FieldInfo("last", "Last");
                grid.Cluster.Columns.Add(last);
                // The field's full symbol with a trailing "-" marks this column as sorted first,
                // descending.
                grid.Cluster.SortFields.Add(last.FullSymbol + "-");
                // a header click with Shift held on the column sorted first, descending: it turns ascending
                typeof(FastGrid).GetMethod("SetColumnSorting", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(grid, new object[] { true, last });
                Assert.Equal(new[] { last.FullSymbol }, grid.Cluster.SortFields.ToArray());
            }
        }

        /// <summary>A right click on the grid inside a control reaches the control's menu of the part clicked, once.</summary>
        [Fact]
        public void ARightClickOnAGridsHeaderOrRowShowsTheMenuOfThatPartOnce()
        {
            using (new ClientApp())
            using (var form = new System.Windows.Forms.Form())
            using (var grid = new RightClickedGrid { Dock = System.Windows.Forms.DockStyle.Fill })
            {
                form.Controls.Add(grid);
                form.Show();
                grid.Cluster.Columns.Add(new FieldInfo("last", "Last"));
                grid.Cluster.OnUpdate(new CellArrayResponse { RowsCount = 1, Cells = new[] { Cell(0, 1, "last"), Cell(1, 0, "A"), Cell(1, 1, "10") } });
                ClientApp.Tick(grid);
                // The display rectangle of the first data cell. Five pixels above its top lands in
                // the column header, and five below lands inside the cell.
                var cell = grid.DataGrid.GetCellDisplayRectangle(0, 0, false);
                RightClick(grid.DataGrid, new System.Drawing.Point(cell.X + 5, cell.Y - 5));
                RightClick(grid.DataGrid, new System.Drawing.Point(cell.X + 5, cell.Y + 5));
                // Exactly two entries, one per click and in click order, show each part's menu was
                // asked for once.
                Assert.Equal(new[] { "ColumnHeader", "Main" }, grid.Shown.ToArray());
            }
        }

        /// <summary>
        /// Depth-first flattening of a ToolStrip tree: each item first, then everything in its
        /// drop-down. A lookup by name therefore finds a command at any nesting level.
        /// </summary>
        static System.Collections.Generic.IEnumerable<System.Windows.Forms.ToolStripItem> Items(System.Windows.Forms.ToolStripItemCollection items)
        {
            foreach (System.Windows.Forms.ToolStripItem i in items)
            {
                yield return i;
                var m = i as System.Windows.Forms.ToolStripMenuItem;
                if (m != null)
                    foreach (var sub in Items(m.DropDownItems))
                        yield return sub;
            }
        }

        /// <summary>
        /// The controls' menus of the shipped menu file: a grid's header menu deletes and sorts the column clicked, its
        /// row menu adds an item and holds the item commands every real-time control shares, and a chart's menu
        /// changes its period; each command as the menu hands it to the control.
        /// </summary>
        [Fact]
        public void TheShippedMenusOfAGridAndAChartRunTheirCommandsOnThePartClicked()
        {
            // Shipped files are read from the test assembly's folder, including the menu file
            // named below.
            AceFile.Instance.Init(null, System.IO.Path.GetDirectoryName(typeof(AceControlsTests).Assembly.Location));
            var menus = LanralinMenuManager.Instance;
            // The manager is a shared singleton, so the finally block restores the default file
            // name for later tests.
            menus.MenuFileName = "LanralinMenu2.xml";
            try
            {
                Assert.True(menus.LoadMenus());
                // Returns the Tag of the one item with this name in the control's menu for that
                // component. The Tag is the command text PerformMenuClick hands to the control.
                // Single throws if the name is missing or repeated.
                Func<object, string, string, string> tag = (control, component, name) =>
                    (string)Items(menus.GetObjectMenus(control, component).Items).Single(i => i.Name == name).Tag;
                using (new ClientApp())
                using (var grid = new FastGrid())
                using (var chart = new Chart())
                {
                    grid.Cluster.Columns.Add(new FieldInfo("last", "Last"));
                    grid.Cluster.Columns.Add(new FieldInfo("change", "Change"));
                    // Counted from the tab because it may hold columns beyond the two added. With
                    // four columns, for instance, the index is 3 and the expected tag reads
                    // SortColumn(3,desc,1).
                    int change = grid.TabColumns.Count - 1;
                    grid.SelectedColumnIndex = change;
                    Assert.Equal("SortColumn(" + change + ",desc,1)", tag(grid, "ColumnHeader", "SortDesc"));
                    // Deleting acts on the selected column, so change goes and last becomes the
                    // tab's final column.
                    menus.PerformMenuClick("ColumnHeader", System.Drawing.Point.Empty, tag(grid, "ColumnHeader", "DeleteColumn"), grid.MenuClick);
                    Assert.Equal("last", grid.TabColumns.Cast<FieldInfo>().Last().Symbol);
                    // Only top-level names are read here. The row menu must open with AddItem and
                    // contain the shared item commands.
                    var main = menus.GetObjectMenus(grid, "Main").Items.Cast<System.Windows.Forms.ToolStripItem>().Select(i => i.Name).ToArray();
                    Assert.Equal("AddItem", main[0]);
                    Assert.Contains("CopyItemToClipboard", main);
                    Assert.Contains("SaveAsTemplate", main);

                    // The chart must be initialized before its period command can take effect.
                    Assert.True(chart.Initialize());
                    menus.PerformMenuClick("Main", System.Drawing.Point.Empty, tag(chart, "Main", "YearPeriod"), chart.MenuClick);
                    Assert.True(chart.IsYearPeriod);
                }
            }
            finally
            {
                menus.MenuFileName = "LanralinMenu.xml";
                AceFile.Instance.Init(null);
            }
        }

        /// <summary>
        /// A grid from the panel's tools (no layout to load) starts with one tab of its default columns, which
        /// the field chain of its first item's kind then takes the place of (FastGrid.SetItemChooserData).
        /// </summary>
        [Fact]
        public void ANewFastGridsTabOfDefaultColumnsGivesWayToTheTabsOfItsItemsFieldChain()
        {
            using (new ClientApp())
            using (var grid = new FastGrid())
            {
                // Activation with no layout gives the new grid one tab of default columns.
                grid.ActiveStatus = true;
                Assert.Equal(1, grid.TabCount);

                // The first chain replaces the default tab, leaving one tab captioned by the
                // chain. Its columns are updatetime and name followed by the chain's own fields.
                grid.AddTabs(new FieldChainList { new FieldChain("funds4grid_trade", "Trade") { Content = new[] { new FieldInfo("last", "Last"), new FieldInfo("change", "Change") } } });
                Assert.Equal("Trade", grid.TabsData.Single().Caption);
                Assert.Equal(new[] { "updatetime", "name", "last", "change" }, grid.TabColumns.Select(f => f.Symbol));
            }
        }

        /// <summary>
        /// A chain's grid from the chain chooser (AceBase.OpenFloatingArticle) takes the default fields it is given
        /// through the tab strip of the panel it is shown in, beside its update time and name.
        /// </summary>
        [Fact]
        public void AFloatingGridTakesTheFieldsItIsGivenOnItsPanelsTabStrip()
        {
            // The grid is wrapped in a content panel because the private AceBase helper passes the
            // fields through that panel's tab strip.
            using (new ClientApp())
            using (var grid = new FastGrid())
            using (new MTContentPanel(grid))
            {
                var fields = new FieldChainList { new FieldChain("funds4grid_trade", "Trade") { Content = new[] { new FieldInfo("last", "Last"), new FieldInfo("change", "Change") } } };
                typeof(AceBase).GetMethod("SimulateFieldDropOnTab", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { grid, fields });
                Assert.Equal("Trade", grid.TabsData.Single().Caption);
                Assert.Equal(new[] { "updatetime", "name", "last", "change" }, grid.TabColumns.Select(f => f.Symbol));
            }
        }

        [Fact]
        public void ChartBuildsTheSeriesOfItsItemFromTheHistoryDataTheCoreSends()
        {
            var item = new ItemInfo("teva", "Teva");
            var users = new System.Collections.Generic.List<ILanralinHistUser>();
            // Each created history subscription is a real LanralinHistUser of the requested kind.
            // Registration appends it to users, so the list shows what the manager subscribed to.
            var core = new Mock<ICoreClient>();
            core.Setup(c => c.GetItemInfo(It.IsAny<string>(), It.IsAny<string>())).Returns(item);
            core.Setup(c => c.CreateLanralinHistUser(It.IsAny<Item>(), It.IsAny<HistSqlDataKind>(), It.IsAny<string>(), It.IsAny<TradeStage>(), It.IsAny<DateTime>(), It.IsAny<DateTime>()))
                .Returns<Item, HistSqlDataKind, string, TradeStage, DateTime, DateTime>((i, k, cycle, stage, from, to) => new LanralinHistUser(i) { DataKind = k });
            core.Setup(c => c.RegisterLanralinHistUser(It.IsAny<ILanralinHistUser>())).Callback<ILanralinHistUser>(users.Add);
            var listener = new Mock<ILanralinHistUpdatee>();

            var manager = new ChartHistoricalDataManager(core.Object, listener.Object);
            // Adding the item registers its subscriptions, and the test then picks the one
            // non-dividend user. Single fails if there is none or more than one.
            manager.AddItem(item);
            // the core answers the item's rates (not its dividends): three days, the second one missing
            ILanralinHistUser rates = users.Single(u => u.DataKind != HistSqlDataKind.Dividend);
            // The MAIN series asserted below takes the first value of each point (101, then 104),
            // and the volume area takes the last (1000, then 3000).
            var days = new ChartPointInfoList
            {
                new ChartPointInfo(new DateTime(2024, 3, 3), 101, 100, 102, 99, 1000),
                new ChartPointInfo(new DateTime(2024, 3, 5), 104, 101, 105, 100, 3000),
            };
            rates.OnDataUpdate(days);
            // The manager must pass the update on to its listener with the user that received it.
            listener.Verify(l => l.OnDataUpdate(rates, It.IsAny<bool>()));

            using (var chart = new Easychart.Finance.Win.ChartWinControl())
            {
                chart.HistoryDataManager = manager.DataManager;
                // With formulas MAIN;VOL, Areas[0] holds the price series and Areas[1] the volume.
                // Index 1 maps to the second point's date, so the missing day makes no bar.
                chart.CurrentDataCycle = Easychart.Finance.DataCycle.Parse("DAY");
                chart.DefaultFormulas = "MAIN;VOL";
                chart.Symbol = "teva";
                chart.TryImmediateBindData();
                var main = chart.Chart.Areas[0].FormulaDataArray.Single();
                Assert.Equal(new double[] { 101, 104 }, main.Data);
                Assert.Equal(new DateTime(2024, 3, 5), chart.Chart.IndexToDate(1));
                Assert.Equal(new double[] { 1000, 3000 }, chart.Chart.Areas[1].FormulaDataArray.Single().Data);
            }
            // Disposed after the chart that read from it.
            manager.Dispose();
        }

        /// <summary>The chart data of "teva" from a core whose history subscriptions are the list's.</summary>
        static ChartHistoricalDataManager TevaChartData(System.Collections.Generic.List<ILanralinHistUser> users)
        {
            var item = new ItemInfo("teva", "Teva");
            var core = new Mock<ICoreClient>();
            core.Setup(c => c.GetItemInfo(It.IsAny<string>(), It.IsAny<string>())).Returns(item);
            core.Setup(c => c.CreateLanralinHistUser(It.IsAny<Item>(), It.IsAny<HistSqlDataKind>(), It.IsAny<string>(), It.IsAny<TradeStage>(), It.IsAny<DateTime>(), It.IsAny<DateTime>()))
                .Returns<Item, HistSqlDataKind, string, TradeStage, DateTime, DateTime>((i, k, cycle, stage, from, to) => new LanralinHistUser(i) { DataKind = k });
            core.Setup(c => c.RegisterLanralinHistUser(It.IsAny<ILanralinHistUser>())).Callback<ILanralinHistUser>(users.Add);
            core.Setup(c => c.UnRegisterLanralinHistUser(It.IsAny<ILanralinHistUser>())).Callback<ILanralinHistUser>(u => users.Remove(u));
            var manager = new ChartHistoricalDataManager(core.Object, new Mock<ILanralinHistUpdatee>().Object);
            manager.AddItem(item);
            return manager;
        }

        /// <summary>The chart's data for Excel: minute bars have a time column beside their date, days have none.</summary>
        [Fact]
        public void AChartsDataForExcelHasATimeColumnForMinuteBarsOnly()
        {
            var users = new System.Collections.Generic.List<ILanralinHistUser>();
            var manager = TevaChartData(users);
            // Two points a minute apart on one day, sent to the single non-dividend subscription.
            users.Single(u => u.DataKind != HistSqlDataKind.Dividend).OnDataUpdate(new ChartPointInfoList
            {
                new ChartPointInfo(new DateTime(2024, 3, 3, 10, 0, 0), 101, 100, 102, 99, 1000),
                new ChartPointInfo(new DateTime(2024, 3, 3, 10, 1, 0), 104, 101, 105, 100, 3000),
            });
            foreach (var cycle in new[] { "MINUTE", "DAY" })
                using (var chart = new Easychart.Finance.Win.ChartWinControl())
                {
                    // Both the history and intraday managers point at the same data, so the MINUTE
                    // and DAY cycles each find the two points.
                    chart.HistoryDataManager = chart.IntraDataManager = manager.DataManager;
                    chart.CurrentDataCycle = Easychart.Finance.DataCycle.Parse(cycle);
                    chart.DefaultFormulas = "MAIN";
                    chart.Symbol = "teva";
                    chart.TryImmediateBindData();
                    string[] lines = new ChartExcelExportManager(chart).GetChartDataText().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    Assert.Equal(cycle == "MINUTE", lines[0].StartsWith("Date,Time,Open,"));
                    Assert.Equal(lines[0].Split(',').Length, lines[1].Split(',').Length);
                }
            manager.Dispose();
        }

        /// <summary>A study that asks for the chart item's own kind of data gets a subscription of its own; removing the
        /// study ends that one, and the chart's, which the same update feeds, goes on.</summary>
        [Fact]
        public void RemovingAStudyOfTheChartsOwnDataEndsItsSubscriptionAndNotTheCharts()
        {
            var users = new System.Collections.Generic.List<ILanralinHistUser>();
            var manager = TevaChartData(users);
            ILanralinHistUser rates = users.Single(u => u.DataKind != HistSqlDataKind.Dividend);
            // Asking for the chart item's own rates kind registers a second user, which is the
            // last one added and not the same object.
            manager.BaseStudyHelper.AddToRequiredTypes("teva", rates.DataKind);
            ILanralinHistUser study = users.Last();
            Assert.NotSame(rates, study);

            // The shared feed delivers one point before the study is removed, while both
            // subscriptions exist.
            rates.OnDataUpdate(new ChartPointInfoList { new ChartPointInfo(new DateTime(2024, 3, 3), 101, 100, 102, 99, 1000) });
            manager.BaseStudyHelper.RemoveFromRequiredTypes("teva", rates.DataKind);
            // After removal, the chart's subscription is still registered and the study's has been
            // unregistered through the mocked core.
            Assert.Contains(rates, users);
            Assert.DoesNotContain(study, users);
            manager.Dispose();
        }
    
        [Fact]
        public void ChartOpensWithCandlesAndItsMenuSwitchesTheGraphToALineAndBack()
        {
            // the program's folder, as the build ships it: ApplicationData/Plugins (the charts' formulas)
            AceFile.Instance.Init(null, System.IO.Path.GetDirectoryName(typeof(AceControlsTests).Assembly.Location));
            try
            {
                using (new ClientApp())
                using (var chart = new Chart())
                {
                    Assert.True(chart.Initialize());
                    // The split button is a private field. Its first two drop-down entries are
                    // read for their texts, so the expected button captions are not hard-coded.
                    var button = (System.Windows.Forms.ToolStripSplitButton)typeof(Chart).GetField("GraphTypeToolStrip", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(chart);
                    var line = button.DropDownItems[0].Text;
                    var candle = button.DropDownItems[1].Text;
                    Assert.True(chart.IsCandleGraphType);
                    Assert.Equal(candle, button.Text);

                    // Each command name switches the graph type, and the button's text follows the
                    // entry chosen.
                    chart.MenuClick(null, "LineGraphTypeCommandClick", null);
                    Assert.True(chart.IsLineGraphType);
                    Assert.Equal(line, button.Text);
                    chart.MenuClick(null, "CandleGraphTypeCommandClick", null);
                    Assert.True(chart.IsCandleGraphType);
                    Assert.Equal(candle, button.Text);
                }
            }
            finally
            {
                AceFile.Instance.Init(null);
            }
        }

        /// <summary>The study chooser's tree: the groups of the shipped Studies.xml name the charts' formulas, all but those a
        /// chart adds itself (MAIN, DIVIDEND), which stay under "אחר".</summary>
        [Fact]
        public void TheStudyTreeGroupsTheChartsFormulasAsTheShippedStudiesFileNamesThem()
        {
            AceFile.Instance.Init(null, System.IO.Path.GetDirectoryName(typeof(AceControlsTests).Assembly.Location));
            try
            {
                // The top-level nodes are the groups read from the shipped studies file.
                var groups = new StudyTreeData().StudyTreeNode.TreeNodeDataItems;

                Assert.Contains(groups[0].TreeNodeDataItems, n => n.StudyInfo.StudyType == "RATES");
                Assert.Equal("אחר", groups.Last().Text);
                // The last group holds exactly the two formulas a chart adds itself, compared
                // after sorting.
                Assert.Equal(new[] { "DIVIDEND", "MAIN" }, groups.Last().TreeNodeDataItems.Select(n => n.StudyInfo.StudyType).OrderBy(t => t));
            }
            finally
            {
                AceFile.Instance.Init(null);
            }
        }

        [Fact]
        public void FieldsGraphShowsItsXValuesAsReceivedOnceItsLogarithmicAxisIsTurnedOff()
        {
            using (new ClientApp())
            {
                // the graph's helper, as FieldsGraphControl feeds it its cluster's updates: a row's item, its X and Y
                var helper = new FieldGraphHelper(CoreClient.Instance, null);
                helper.SetUpdates(new ClusterUpdates { RowsCount = 1, Cells = new System.Collections.Generic.List<ClusterCellUpdate> {
                    new ClusterCellUpdate { RowIndex = 1, ColumnIndex = 0, Item = new Item("TEVA") },
                    new ClusterCellUpdate { RowIndex = 1, ColumnIndex = 1, Value = "1000" },
                    new ClusterCellUpdate { RowIndex = 1, ColumnIndex = 2, Value = "5" } } });
                helper.AxisXLogarithmicDisplay = true;
                // With the logarithmic axis on, X is log10(1000) = 3, compared to six decimals.
                // Turned off, it is 1000 again.
                Assert.Equal(3, helper.FilteredList.Single().XValue, 6);
                helper.AxisXLogarithmicDisplay = false;
                Assert.Equal(1000, helper.FilteredList.Single().XValue);
            }
        }

        [Fact]
        public void StatementsGridHangsEachLineUnderTheTotalAfterItAndHidesItWhenTheTotalCollapses()
        {
            var table = new System.Data.DataTable();
            table.Columns.Add("title", typeof(string));
            table.Columns.Add("depth", typeof(int));
            table.Columns.Add("FieldProperties", typeof(object));
            table.Columns.Add("ValFormatter", typeof(object));
            table.Columns.Add("PercFormatter", typeof(object));
            // Two value columns named by period follow the three helper columns. Every row leaves
            // them null here.
            table.Columns.Add("12/23", typeof(double));
            table.Columns.Add("03/24", typeof(double));
            // a statement's lines come before their total: cash and receivables make current assets, current and
            // fixed make the assets; then the liabilities (lines without values: the hierarchy alone)
            foreach (var line in new object[][] { new object[] { "cash", 3 }, new object[] { "receivables", 3 }, new object[] { "current", 2 },
                new object[] { "fixed", 2 }, new object[] { "assets", 1 }, new object[] { "liabilities", 1 } })
                table.Rows.Add(line[0], line[1], null, null, null, null, null);
            using (var form = new System.Windows.Forms.Form())
            using (var grid = new SaGrid())
            {
                form.Controls.Add(grid);
                grid.DataSource = table;
                var rows = grid.Rows.Cast<SaGridRow>().ToArray();
                // Level comes from depth. A row has children when lines of greater depth precede
                // it back to the previous line of its own depth or less. Current owns cash and
                // receivables, and assets owns current, fixed and their lines.
                Assert.Equal(new[] { 3, 3, 2, 2, 1, 1 }, rows.Select(r => r.Level).ToArray());
                Assert.Equal(new[] { false, false, true, false, true, false }, rows.Select(r => r.HasChildren).ToArray());
                // collapsing a total (the current line, as the click on its button makes it) hides the lines under
                // it, down its whole subtree
                grid.CurrentCell = rows[4].Cells["title"];
                rows[4].Expanded = false;
                // Collapsing assets hides rows 0 to 3. The liabilities row, a sibling at depth 1,
                // stays visible.
                Assert.Equal(new[] { false, false, false, false, true, true }, rows.Select(r => r.Visible).ToArray());
                // opening it again shows them, but the lines under a collapsed total stay hidden
                rows[2].Expanded = false;
                rows[4].Expanded = true;
                // Cash and receivables stay hidden under the still-collapsed current total, while
                // current and fixed reappear.
                Assert.Equal(new[] { false, false, true, true, true, true }, rows.Select(r => r.Visible).ToArray());
                rows[2].Expanded = true;
                Assert.All(rows, r => Assert.True(r.Visible));
            }
        }

        [Fact]
        public void FinancialReportShowsTheBalanceOfItsCompanyByQuarter()
        {
            // the program's folder, as the build ships it: ApplicationData/SuperAnalyst
            AceFile.Instance.Init(null, System.IO.Path.GetDirectoryName(typeof(AceControlsTests).Assembly.Location));
            // A singleton; the fields set below are cleared in finally so later tests see it
            // uninitialized.
            var sa = Solvelin.Ace.UI.SADataProvider.Instance;
            var flags = BindingFlags.Instance | BindingFlags.NonPublic;
            try
            {
                // the company and its balance rows, as the core's SA queries (acompany, vabaln) give them
                var companies = new System.Data.DataTable();
                foreach (var c in new[] { "ID", "Name", "FullName", "Kind", "Issuer", "Anaf" })
                    companies.Columns.Add(c, c == "ID" || c == "Issuer" || c == "Anaf" ? typeof(int) : typeof(string));
                companies.Rows.Add(1, "Demo", "Demo Ltd", "ר", 520, 1);
                var balances = new System.Data.DataTable();
                foreach (var c in new[] { "CompanyId", "Comp_kind", "Date_balance", "Currency", "Comments" })
                    balances.Columns.Add(c, c == "CompanyId" ? typeof(int) : typeof(string));
                foreach (var c in new[] { "Shareholder_equity", "Total_balance" })
                    balances.Columns.Add(c, typeof(double));
                // Two balance rows for company 1. The report turns each balance date into a column
                // named by month and two-digit year.
                balances.Rows.Add(1, "ר", "30/06/2026", "NIS", "", 5200.0, 12800.0);
                balances.Rows.Add(1, "ר", "30/09/2026", "NIS", "", 5450.0, 13100.0);
                // The company list and company 1's balance table are written into the provider's
                // private fields. Marking it initialized then keeps it from loading them itself.
                typeof(Solvelin.Ace.UI.SADataProvider).GetField("m_CompaniesListTable", flags).SetValue(sa, companies);
                ((System.Collections.Generic.Dictionary<int, System.Data.DataTable>)typeof(Solvelin.Ace.UI.SADataProvider).GetField("m_CompanyBalancesTables", flags).GetValue(sa))[1] = balances;
                typeof(Solvelin.Ace.UI.SADataProvider).GetProperty("Initialized").SetValue(sa, true);
                using (new ClientApp())
                using (var form = new System.Windows.Forms.Form())
                using (var report = new FinancialReportControl())
                {
                    form.Controls.Add(report);
                    form.Show();
                    // GetData with the company and two null arguments builds the report data,
                    // which BindData then places into the private grid.
                    object data = typeof(FinancialReportControl).GetMethod("GetData", flags)
                        .Invoke(report, new object[] { new Company(1, "Demo", "Demo Ltd", "ר"), null, null });
                    typeof(FinancialReportControl).GetMethod("BindData", flags).Invoke(report, new[] { data });
                    var grid = (SaGrid)typeof(FinancialReportControl).GetField("m_Grid", flags).GetValue(report);
                    Assert.True(grid.Visible);
                    // The equity row is found by its title. Its two period cells hold the
                    // shareholder equity values as text.
                    var equity = grid.Rows.Cast<System.Windows.Forms.DataGridViewRow>().Single(r => (string)r.Cells["title"].Value == "הון עצמי");
                    Assert.Equal(new[] { "5200", "5450" }, new[] { equity.Cells["06/26"].Value, equity.Cells["09/26"].Value });
                }
            }
            finally
            {
                // Undoes the initialized flag and the company list; the finally block restores
                // AceFile too.
                typeof(Solvelin.Ace.UI.SADataProvider).GetProperty("Initialized").SetValue(sa, false);
                typeof(Solvelin.Ace.UI.SADataProvider).GetField("m_CompaniesListTable", flags).SetValue(sa, null);
                AceFile.Instance.Init(null);
            }
        }

        [Fact]
        public void FinancialReportTakesTheItemHandedFromItsCaptionLink()
        {
            // the program's folder, as the build ships it: the title's images
            AceFile.Instance.Init(null, System.IO.Path.GetDirectoryName(typeof(AceControlsTests).Assembly.Location));
            // The provider's private listener list, read once so the test can later check the
            // report joined it.
            var listeners = (System.Collections.Generic.List<ISADataProviderListener>)typeof(Solvelin.Ace.UI.SADataProvider)
                .GetField("m_Listeners", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Solvelin.Ace.UI.SADataProvider.Instance);
            try
            {
                using (new ClientApp())
                using (var form = new System.Windows.Forms.Form())
                using (var report = new FinancialReportControl())
                {
                    // a report made from the tools after the login, as the item chooser hands it its item
                    var article = new MziArticle();
                    form.Controls.Add(article);
                    // Added to an article so the report's caption becomes the article's text.
                    article.AddMziControl(report, -1);
                    form.Show();
                    report.ActiveStatus = true;
                    // Before an item is chosen the caption shows its placeholder text, which the
                    // test matches literally.
                    Assert.Contains("ללא ניירות", article.Text);
                    // After the item is handed over, the caption names it, and the report is
                    // registered as a provider listener.
                    report.ReplaceActiveItem(new Item("x.tech2"));
                    // the title links the item, and the report hears the provider's load, which finds its company
                    Assert.Contains("x.tech2", article.Text);
                    Assert.Contains(report, listeners);
                }
            }
            finally
            {
                AceFile.Instance.Init(null);
            }
        }

        [Fact]
        public void OptionsGridPutsEachCallOfTheChainBesideItsPut()
        {
            using (new ClientApp())
            using (var grid = new OptMaofGrid())
            {
                // the chain's answer: two calls, the first naming its put (ParityOption), the second none
                grid.Cluster.OnUpdate(new CellArrayResponse
                {
                    RowsCount = 2,
                    Cells = new[]
                    {
                        Cell(0, 1, "name"), Cell(0, 2, "ParityOption"), Cell(0, 3, "exercise_price_nominal"),
                        Cell(1, 0, "C1500"), Cell(1, 1, "C 1500"), Cell(1, 2, "P1500"), Cell(1, 3, "1500"),
                        Cell(2, 0, "C1600"), Cell(2, 1, "C 1600"), Cell(2, 3, "1600"),
                    }
                });
                // Each call becomes a row of the call grid, in the order the chain listed them.
                Assert.Equal(new[] { "c1500", "c1600" }, Symbols(grid.CallGrid.Cluster));
                // a call without a put keeps a placeholder row, so the rows of both sides stay aligned
                Assert.Equal(new[] { "p1500", "empty" }, Symbols(grid.PutGrid.Cluster));
            }
        }

        [Fact]
        public void OptionsGridOnAMonthFirstMachineAsksForItsChainsExpiryDayFirstByItsPeriodAndByItsDate()
        {
            // The core client's private map of chains, keyed by base asset. The entry added below
            // is removed in finally.
            var chains = (System.Collections.Concurrent.ConcurrentDictionary<string, Tuple<int, string>>)typeof(CoreClient)
                .GetField("m_BaseAssetsChains", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(CoreClient.Instance);
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            string query = null;
            using (new ClientApp())
            using (var grid = new OptMaofGrid())
            {
                chains["מעו\"ף"] = Tuple.Create(0, "ta35monthfirst");
                var core = new Mock<ICoreClient>();
                core.Setup(c => c.SyncObject).Returns(new object());
                // the chain's expiry and name, as the core writes them
                core.Setup(c => c.GetClusterValuesInChunks(It.IsAny<string>(), It.IsAny<int>(), It.IsAny<int>()))
                    .Returns(new CellArrayResponse { Error = "", Cells = new[] { Cell(1, 1, "24-06-2027"), Cell(1, 2, "C 2000 JUN27") } });
                // Captures the query of each cluster the grid creates. The grid's own core client
                // is replaced with this mock through AceRTControlBase's private field.
                core.Setup(c => c.CreateCluster(It.IsAny<string>(), It.IsAny<IClusterUser>())).Callback<string, IClusterUser>((q, u) => query = q);
                typeof(AceRTControlBase).GetField("m_CoreClient", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(grid, core.Object);
                try
                {
                    // A US, month-first culture. The query must still carry the expiry day first
                    // with slashes, so the date is not re-read in the machine's format.
                    System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                    // The tick makes the grid ask for its chain.
                    ClientApp.Tick(grid);
                    Assert.Contains("(expiration_date=24/06/2027)", query);
                    // the same expiry chosen by its date from the grid's period list
                    query = null;
                    // A combo bound to the grid's OptionType property. Choosing its last entry
                    // picks the same expiry by date and must yield the same condition in the new
                    // query.
                    var periods = new AceToolStripOptionTypeCombo(grid, typeof(OptMaofGrid).GetProperty("OptionType"));
                    periods.SelectedIndex = periods.Items.Count - 1;
                    Assert.Contains("(expiration_date=24/06/2027)", query);
                }
                finally
                {
                    // Restores the thread's culture and drops the added chain, even if an
                    // assertion failed.
                    System.Threading.Thread.CurrentThread.CurrentCulture = culture;
                    chains.TryRemove("מעו\"ף", out _);
                }
            }
        }

        static System.Collections.Generic.IEnumerable<LTRTLabel> Labels(System.Collections.Generic.IEnumerable<ILTControl> controls)
        {
            // Walks the control tree recursively. Each control's descendants come before the
            // control itself, and only LTRTLabel instances are kept.
            return controls.SelectMany(c => Labels(c.LTControls).Concat(c is LTRTLabel l ? new[] { l } : new LTRTLabel[0]));
        }

        /// <summary>
        /// The details control as the details window gives it an item (pending while inactive, taken when it
        /// activates), then the core's first answer for the kind it shows: the value of the field.
        /// </summary>
        static object ShowDetails(MziControlDescription description, string symbol, Type kind, string field, string value)
        {
            // The item is handed over while the control is still inactive, and activation then
            // makes it take the item. The control holds exactly one child, the details view chosen
            // for the item's type.
            using (var details = (LTRTDetails)description.CreateControl())
            {
                details.ReplaceActiveItem(new Item(symbol));
                details.ActiveStatus = true;
                var shown = (LTRTDetailsBase)details.Controls.Cast<System.Windows.Forms.Control>().Single();
                Assert.IsType(kind, shown);
                Assert.True(shown.Cluster.Enabled);   // the core client asks the core for enabled clusters only
                // Cluster column 0 holds items, so a field at list index 2 sits at column 3. A
                // missing field gives index -1, hence column 0, which the next assertion rejects.
                int column = shown.Cluster.Columns.FindIndex(f => f.Symbol == field) + 1;
                Assert.True(column > 0);
                shown.Cluster.OnUpdate(new CellArrayResponse { RowsCount = 1, Cells = new[] { Cell(0, column, field), Cell(1, 0, symbol), Cell(1, column, value) } });
                return Labels(shown.LTControls).First(l => l.Field.Symbol == field).Value;
            }
        }

        [Fact]
        public void ItemDetailsShowTheKindOfTheItemsTypeWithTheValuesOfTheCore()
        {
            // The core client's private item cache. Entries placed here decide each item's type
            // without a core, and finally removes them again.
            var items = (System.Collections.Concurrent.ConcurrentDictionary<string, ItemInfo>)typeof(CoreClient)
                .GetField("m_CachedItems", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(CoreClient.Instance);
            using (new ClientApp())
            {
                // the core's items: a stock and an option
                items["teva"] = new ItemInfo("teva", "Teva", ItemType.Stock);
                items["c1500"] = new ItemInfo("c1500", "C 1500", ItemType.Option);
                try
                {
                    // Registers the assembly's control kinds so the description of LTRTDetails can
                    // be looked up and used to create the control.
                    AceControlsManager.Instance.LoadFrom(typeof(LTRTDetails).Assembly);
                    var description = AceControlsManager.Instance.AvailableControlTypes.Cast<MziControlDescription>().First(d => d.Type == typeof(LTRTDetails));
                    // A stock yields the continuous view and an option yields the options view.
                    // Each shows the value the core sent for its field.
                    Assert.Equal("5.5", ShowDetails(description, "teva", typeof(LTRTDetailsContinuous), "lasttrade", "5.5"));
                    Assert.Equal("120", ShowDetails(description, "c1500", typeof(LTRTDetailsOptions), "margin7", "120"));
                }
                finally
                {
                    ItemInfo removed;
                    items.TryRemove("teva", out removed);
                    items.TryRemove("c1500", out removed);
                }
            }
        }

        [Fact]
        public void DetailsWindowOpensAnItemsDetailsFromTheShippedTemplate()
        {
            var items = (System.Collections.Concurrent.ConcurrentDictionary<string, ItemInfo>)typeof(CoreClient)
                .GetField("m_CachedItems", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(CoreClient.Instance);
            // the program's folder, as the build ships it: ApplicationData/Templates/Details/Stock.template
            AceFile.Instance.Init(null, System.IO.Path.GetDirectoryName(typeof(AceControlsTests).Assembly.Location));
            items["teva"] = new ItemInfo("teva", "Teva", ItemType.Stock);
            try
            {
                using (new ClientApp())
                using (var mesh = new MziMesh())
                using (var grid = new FastGrid())
                {
                    AceControlsManager.Instance.LoadFrom(typeof(LTRTDetails).Assembly);
                    // The grid goes into the first splitter panel of the root, so the details
                    // window has a source control inside a mesh.
                    mesh.RootPanel.Children.Cast<MziSplitterPanel>().First().AddControl(grid);
                    // the grid's "details" of its item: a floating details article beside it
                    Assert.True(DetailsWindow.Instance.Show(grid, items["teva"], false));
                    // Showing creates exactly one frame window marked as details. Its article's
                    // selected control is the LTRTDetails.
                    var window = mesh.AceFrameWinCollection.Cast<MziFrameWin>().Single(w => w.IsDetails);
                    var details = (LTRTDetails)((MziArticle)window.MziSplitterPanel.Control).GetSelectedControl();
                    Assert.Equal(window.MziSplitterPanel.ClientSize, ((MziArticle)window.MziSplitterPanel.Control).Size);   // fills its window
                    mesh.ActivePanel = window.MziSplitterPanel;   // the new window takes the focus: the grid stays live
                    Assert.True(grid.ActiveStatus);
                    // the core's answer: the details' item
                    details.Cluster.OnUpdate(new CellArrayResponse { RowsCount = 1, Cells = new[] { Cell(1, 0, "teva") } });
                    var shown = (LTRTDetailsBase)details.Controls.Cast<System.Windows.Forms.Control>().Single();
                    Assert.IsType<LTRTDetailsContinuous>(shown);
                    // Same +1 column mapping as in ShowDetails, because column 0 holds items.
                    int column = shown.Cluster.Columns.FindIndex(f => f.Symbol == "lasttrade") + 1;
                    shown.Cluster.OnUpdate(new CellArrayResponse { RowsCount = 1, Cells = new[] { Cell(0, column, "lasttrade"), Cell(1, 0, "teva"), Cell(1, column, "5.5") } });
                    Assert.Equal("5.5", Labels(shown.LTControls).First(l => l.Field.Symbol == "lasttrade").Value);
                    // saved with the layout under the id its view names
                    Assert.Equal(details.Id, details.GetXmlElement(new System.Xml.XmlDocument()).GetAttribute("Id"));
                    // the page's tools it needs are those the program has (it names the parameters' chooser too)
                    Assert.DoesNotContain(null, NeededToolAttribute.GetNeededTools(details));
                }
            }
            finally
            {
                ItemInfo removed;
                items.TryRemove("teva", out removed);
                AceFile.Instance.Init(null);
            }
        }

        [Fact]
        public void NewWindowsToolsOpenTheShippedControlKinds()
        {
            // the program's folder, as the build ships it: ApplicationData/MziPanelMenu.ace
            string folder = System.IO.Path.GetDirectoryName(typeof(AceControlsTests).Assembly.Location);
            AceFile.Instance.Init(null, folder);
            try
            {
                using (new ClientApp())
                using (var form = new System.Windows.Forms.Form())
                using (var mesh = new MziMesh())
                {
                    // Both assemblies are registered before the panel loads its items, so every
                    // kind the menu file names has a registered description.
                    AceControlsManager.Instance.LoadFrom(typeof(FastGrid).Assembly);
                    AceControlsManager.Instance.LoadFrom(typeof(AceMessagesControl).Assembly);
                    MziSplitterPanel.NewControlsPanel.LoadItems();
                    form.Controls.Add(mesh);
                    form.Show();
                    // each control the menu names is one the client registers: a tool each
                    var kinds = System.Xml.Linq.XDocument.Load(System.IO.Path.Combine(folder, "ApplicationData", "MziPanelMenu.ace"))
                        .Root.Elements("Item").Select(e => (string)e.Attribute("Component")).ToArray();
                    // F10: a new window whose empty article shows the tools of the menu
                    mesh.OpenNewFrameWindow();
                    var window = mesh.AceFrameWinCollection.Cast<MziFrameWin>().Single();
                    // One tool per menu entry. The first tool lives in the new window's splitter
                    // panel, and clicking it must fill that window's article with a FastGrid.
                    var tools = MziSplitterPanel.NewControlsPanel.Controls.OfType<NewControlTool>().ToArray();
                    Assert.Equal(kinds.Length, tools.Length);
                    Assert.Same(window.MziSplitterPanel, MziSplitterPanel.GetMziSplitterPanel(tools[0]));
                    // the grid's tool puts a new grid in the window
                    tools[0].SplitButton.PerformButtonClick();
                    Assert.IsType<FastGrid>(((MziArticle)window.MziSplitterPanel.Control).GetSelectedControl());
                }
            }
            finally
            {
                AceFile.Instance.Init(null);
            }
        }

        [Fact]
        public void ATickerAndAMessagesTableCloseWithTheirWindowWhileShown()
        {
            string folder = System.IO.Path.GetDirectoryName(typeof(AceControlsTests).Assembly.Location);
            AceFile.Instance.Init(null, folder);
            try
            {
                using (new ClientApp())
                {
                    // The form and mesh are not in using blocks, because disposing the form is the
                    // act under test.
                    var form = new System.Windows.Forms.Form();
                    var mesh = new MziMesh();
                    AceControlsManager.Instance.LoadFrom(typeof(AceTicker).Assembly);
                    AceControlsManager.Instance.LoadFrom(typeof(AceMessagesControl).Assembly);
                    MziSplitterPanel.NewControlsPanel.LoadItems();
                    form.Controls.Add(mesh);
                    form.Show();
                    var kinds = System.Xml.Linq.XDocument.Load(System.IO.Path.Combine(folder, "ApplicationData", "MziPanelMenu.ace"))
                        .Root.Elements("Item").Select(e => (string)e.Attribute("Component")).ToList();
                    // F10 and a tool, twice: a window of each kind, shown (active) as on a page in view
                    foreach (var kind in new[] { typeof(AceTicker), typeof(AceMessagesControl) })
                    {
                        mesh.OpenNewFrameWindow();
                        var tools = MziSplitterPanel.NewControlsPanel.Controls.OfType<NewControlTool>().ToArray();
                        // The tools are indexed by the kind's position in the menu file, which
                        // relies on the tools being in file order.
                        tools[kinds.IndexOf(kind.FullName)].SplitButton.PerformButtonClick();
                    }
                    var controls = mesh.AceFrameWinCollection.Cast<MziFrameWin>()
                        .Select(w => (MziControlBase)((MziArticle)w.MziSplitterPanel.Control).GetSelectedControl()).ToArray();
                    // Sorted by type name, so the order the windows were opened does not matter.
                    Assert.Equal(new[] { "AceMessagesControl", "AceTicker" }, controls.Select(c => c.GetType().Name).OrderBy(n => n));
                    // a copy of the table (a duplicated page's) keeps sources of its own
                    var table = controls.OfType<AceMessagesControl>().Single();
                    // The clone's source list is separate: adding to it leaves the original's list
                    // empty.
                    var copy = (AceMessagesControl)table.Clone();
                    copy.Props.SourcesToShow.Add(new AceMessageSource(new Lanralin.Message.LanralinMessageSource(Lanralin.Message.LanralinMessageType.RSS, 1, "Exchange")));
                    Assert.Empty(table.Props.SourcesToShow);
                    foreach (var control in controls)
                        control.ActiveStatus = true;
                    // closing the window disposes them: each is made inactive while it is whole
                    Assert.Null(Record.Exception(() => form.Dispose()));
                    Assert.All(controls, c => Assert.False(c.ActiveStatus));
                }
            }
            finally
            {
                // Stops the messages manager the table started, so its updates do not outlive the
                // test.
                AceMessagesManager.Instance.StopUpdate();
                AceFile.Instance.Init(null);
            }
        }

        /// <summary>A chart and a study chooser from a page's tools (F10): the chooser adds a study to the chart the user
        /// made active on the page, and the chart's studies toolbar, switched on, lies inside the chart's window.</summary>
        [Fact]
        public void AStudyChooserFromTheToolsAddsToTheActiveChartWhoseStudiesToolbarShows()
        {
            string folder = System.IO.Path.GetDirectoryName(typeof(AceControlsTests).Assembly.Location);
            AceFile.Instance.Init(null, folder);
            try
            {
                using (new ClientApp())
                using (var form = new System.Windows.Forms.Form())
                {
                    // Chart and study chooser are each opened in a new frame window of the page's
                    // mesh, by clicking the tool whose text is the kind's description name.
                    var page = new MziPage();
                    AceControlsManager.Instance.LoadFrom(typeof(Chart).Assembly);
                    MziSplitterPanel.NewControlsPanel.LoadItems();
                    form.Controls.Add(page);
                    form.Show();
                    foreach (var kind in new[] { typeof(Chart), typeof(StudyChooser) })
                    {
                        page.MziMesh.OpenNewFrameWindow();
                        string name = AceControlsManager.Instance.GetMziControlDescription(kind).Name;
                        MziSplitterPanel.NewControlsPanel.Controls.OfType<NewControlTool>().First(t => t.SplitButton.Text == name).SplitButton.PerformButtonClick();
                    }
                    var windows = page.MziMesh.AceFrameWinCollection.Cast<MziFrameWin>().ToArray();
                    // The selected control of a frame window's article, used to find which window
                    // holds which kind.
                    Func<MziFrameWin, MziControlBase> control = w => (MziControlBase)((MziArticle)w.MziSplitterPanel.Control).GetSelectedControl();
                    var chartWindow = windows.Single(w => control(w) is Chart);
                    var chart = (Chart)control(chartWindow);
                    var chooser = windows.Select(control).OfType<StudyChooser>().Single();
                    chart.ActiveStatus = chooser.ActiveStatus = true;

                    // Making the chart's panel the active one is what sets the chooser's target
                    // chart.
                    page.MziMesh.ActivePanel = chartWindow.MziSplitterPanel;
                    Assert.Same(chart, chooser.ActiveChart);

                    // the window shows its tools before the user switches the studies toolbar on
                    MziControlPanel.GetMziControlPanel(chart).ToolsVisible = true;
                    // Lets the layout run after the tools are shown, before the studies toolbar is
                    // switched on.
                    System.Windows.Forms.Application.DoEvents();
                    chart.ShowStidiesTools = true;
                    var toolbar = (System.Windows.Forms.Control)typeof(Chart).GetField("m_StudiesToolBar", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(chart);
                    Assert.True(toolbar.Visible);
                    // The toolbar's container must end between the toolbar's own height and the
                    // height of the container above it, which keeps the toolbar inside the chart's
                    // window.
                    Assert.InRange(toolbar.Parent.Bottom, toolbar.Height, toolbar.Parent.Parent.ClientSize.Height);
                }
            }
            finally
            {
                AceFile.Instance.Init(null);
            }
        }

        [Fact]
        public void AChartsGuiTimerLeavesItAloneUntilItIsFirstShown()
        {
            AceFile.Instance.Init(null, System.IO.Path.GetDirectoryName(typeof(AceControlsTests).Assembly.Location));
            try
            {
                using (new ClientApp())
                using (var chart = new Chart())
                {
                    // a chart in a zone not shown: its timer ticks before its first activation made its parts
                    Assert.Null(Record.Exception(() => ClientApp.Tick(chart)));
                    Assert.True(chart.Initialize());
                    ClientApp.Tick(chart);
                }
            }
            finally
            {
                AceFile.Instance.Init(null);
            }
        }

        [Fact]
        public void FundCompositionViewsOpenWithTheShippedHtmlClustersAndTemplates()
        {
            // the program's folder, as the build ships it: ApplicationData/web/clusters.xml, web/html/templates
            AceFile.Instance.Init(null, System.IO.Path.GetDirectoryName(typeof(AceControlsTests).Assembly.Location));
            try
            {
                using (new ClientApp())
                {
                    AceControlsManager.Instance.LoadFrom(typeof(HodekControl).Assembly);
                    foreach (var type in new[] { typeof(HodekControl), typeof(FundComposition) })
                        using (var view = (System.Windows.Forms.Control)AceControlsManager.Instance.GetMziControlDescription(type.FullName).CreateControl())
                            Assert.IsType(type, view);
                }
            }
            finally
            {
                AceFile.Instance.Init(null);
            }
        }

        [Fact]
        public void YieldCurvePointsAreTheFittedCurveOverTheBondsDurationsAndTheirTrades()
        {
            var data = CurveDataManager.Instance;
            // The curve data manager is a singleton. The four field definitions set here are set
            // back to null in finally.
            data.RedemptionDateField = new FieldInfo("redemptiondate", "redemption");
            data.RateDateField = new FieldInfo("last_rate_date", "rate date");
            data.GrossYieldField = new FieldInfo("yield_bruto", "yield");
            data.GrossDurField = new FieldInfo("duration_bruto", "duration");
            try
            {
                var core = new Mock<ICoreClient>();
                // Every cluster the trade math asks for is a real ClientCluster for that user.
                // Item names come back upper-cased, so b1 reads as B1.
                core.Setup(c => c.CreateCluster(It.IsAny<string>(), It.IsAny<IClusterUser>())).Returns<string, IClusterUser>((q, user) => new ClientCluster("curve", null, user));
                core.Setup(c => c.GetItemName(It.IsAny<string>())).Returns<string>(s => s.ToUpper());
                var trades = new TradeCurveMath(1, "bonds", core.Object) { DisplayTradePoints = true };
                var curve = new GroupCurveMath(1) { TradeMath = trades, Caption = "bonds" };
                // A redemption date five years ahead, in the current culture's short form, so
                // every bond is still live.
                string due = DateTime.Today.AddYears(5).ToString("d");
                // three bonds on the line yield = 1 + 2 ln(duration): durations 1, e and e^2
                trades.Cluster.OnUpdate(new CellArrayResponse
                {
                    RowsCount = 3,
                    Cells = new[]
                    {
                        Cell(0, 1, "redemptiondate"), Cell(0, 3, "yield_bruto"), Cell(0, 5, "duration_bruto"),
                        Cell(1, 0, "b3"), Cell(1, 1, due), Cell(1, 3, "5"), Cell(1, 5, Math.Exp(2).ToString("R")),
                        Cell(2, 0, "b1"), Cell(2, 1, due), Cell(2, 3, "1"), Cell(2, 5, "1"),
                        Cell(3, 0, "b2"), Cell(3, 1, due), Cell(3, 3, "3"), Cell(3, 5, Math.E.ToString("R")),
                    }
                });
                curve.CalculatePoints();

                CurvePointList line = curve.CurvePoints[0];
                Assert.Equal(curve.MathId, line.Id);
                // The fitted line spans the durations from the shortest, 1, to the longest, e².
                Assert.Equal(1, curve.FirstValue, 10);
                Assert.Equal(Math.Exp(2), curve.LastValue, 10);
                // The line holds CurvePointsCount + 1 points, counting both ends, starting at
                // duration 1. Every point lies on 1 + 2 ln(x) to eight decimals.
                Assert.Equal(GroupCurveMath.CurvePointsCount + 1, line.Count);
                Assert.Equal(1, line[0].XValue, 10);
                Assert.All(line, p => Assert.Equal(1 + 2 * Math.Log(p.XValue), p.YValue, 8));
                // the trades, by duration, in the series of the curve's id and "_"
                CurvePointList points = curve.CurvePoints[1];
                Assert.Equal(curve.MathId + "_", points.Id);
                // The trade series lists the bonds sorted by duration, whatever the order they
                // arrived in, with their yields 1, 3 and 5.
                Assert.Equal(new[] { "B1", "B2", "B3" }, points.Select(p => ((TradeCurvePoint)p).ItemName));
                Assert.Equal(new double[] { 1, 3, 5 }, points.Select(p => p.YValue));
            }
            finally
            {
                // Clears all four fields in one chained assignment so the singleton holds none of
                // this test's fields.
                data.RedemptionDateField = data.RateDateField = data.GrossYieldField = data.GrossDurField = null;
            }
        }

        [Fact]
        public void ArticleTitlesLinkUnderTheMouseIsTheOneDrawnThere()
        {
            // the program's folder, as the build ships it: the title's images
            AceFile.Instance.Init(null, System.IO.Path.GetDirectoryName(typeof(AceControlsTests).Assembly.Location));
            try
            {
                using (new ClientApp())
                using (var form = new System.Windows.Forms.Form { Width = 600, Height = 400 })
                {
                    var article = new MziArticle();
                    form.Controls.Add(article);
                    article.AddMziControl(new FastGrid(), -1);
                    form.Show();
                    // The article's private title bar. Refresh makes it lay out and render its
                    // caption before hit-testing.
                    var title = (TitleBarLT)typeof(MziArticle).GetField("m_Title", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(article);
                    title.Refresh();
                    // a grid without items: "<btn id=Item ..>ללא ניירות</btn>  חשבון <btn id=Account ..>בחר</btn>",
                    // right to left: its items' link is the rightmost text
                    var area = ((MLRenderer)typeof(TitleBarLT).GetField("m_Renderer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(title)).VisibleTextArea;
                    Assert.True(area.Width > 0);
                    // Calls the private hit test at a horizontal position on the title's middle
                    // row. It returns the link drawn there, or null.
                    Func<int, TitleBarCaptionEventArgs> linkAt = x => (TitleBarCaptionEventArgs)typeof(TitleBarLT)
                        .GetMethod("CaptionLinkAt", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(title, new object[] { new System.Drawing.Point(x, title.Height / 2) });
                    // Three pixels inside the right edge of the visible text is the items link.
                    // Three pixels left of the text is no link.
                    TitleBarCaptionEventArgs link = linkAt(area.Right - 3);
                    Assert.Equal("Item", link.Id);
                    Assert.Equal("ללא ניירות", link.Text);
                    Assert.Null(linkAt(area.Left - 3));
                }
            }
            finally
            {
                AceFile.Instance.Init(null);
            }
        }

        [Fact]
        public void ArticleTitlesLinksAreDrawnUnderlinedInTheShippedSkin()
        {
            // the program's folder, as the build ships it: the title's images and ApplicationData/Skins/2020.skin
            string folder = System.IO.Path.GetDirectoryName(typeof(AceControlsTests).Assembly.Location);
            AceFile.Instance.Init(null, folder);
            try
            {
                var doc = new System.Xml.XmlDocument();
                doc.Load(System.IO.Path.Combine(folder, "ApplicationData", "Skins", "2020.skin"));
                var skin = new AceSkin("2020") { XmlDoc = doc };
                using (new ClientApp())
                using (var form = new System.Windows.Forms.Form { Width = 600, Height = 400 })
                {
                    // the title's styles from the skin, as AceApplication.GetDrawStyle gives them
                    Mock.Get(MziGui.Application).Setup(a => a.GetDrawStyle(It.IsAny<string>())).Returns<string>(p => skin.GetDrawStyle("Mzi", null, p));
                    var article = new MziArticle();
                    form.Controls.Add(article);
                    article.AddMziControl(new FastGrid(), -1);
                    form.Show();
                    var title = (TitleBarLT)typeof(MziArticle).GetField("m_Title", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(article);
                    using (var bmp = new System.Drawing.Bitmap(title.Width, title.Height))
                    {
                        // Paints the title into a bitmap through Control.OnPaint, which reflection
                        // dispatches to the title's own override.
                        using (var g = System.Drawing.Graphics.FromImage(bmp))
                            typeof(System.Windows.Forms.Control).GetMethod("OnPaint", BindingFlags.Instance | BindingFlags.NonPublic)
                                .Invoke(title, new object[] { new System.Windows.Forms.PaintEventArgs(g, title.ClientRectangle) });
                        // a link's underline: a row of the caption drawn in one stretch, longer than a letter
                        var area = ((MLRenderer)typeof(TitleBarLT).GetField("m_Renderer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(title)).VisibleTextArea;
                        // For row y, the length of the longest horizontal run of pixels with red
                        // above 200 inside the text area. The state is {current run, best}; pixels
                        // bright, bright, dark, bright give {1,1}, {2,2}, {0,2}, {1,2}, so best is
                        // 2.
                        Func<int, int> longestRun = y => Enumerable.Range(area.Left, area.Width)
                            .Aggregate(new[] { 0, 0 }, (r, x) => bmp.GetPixel(x, y).R > 200 ? new[] { r[0] + 1, Math.Max(r[1], r[0] + 1) } : new[] { 0, r[1] })[1];
                        // Some row must hold a bright run longer than 20 pixels, which only an
                        // underline would draw.
                        Assert.True(Enumerable.Range(0, bmp.Height).Max(longestRun) > 20);
                    }
                }
            }
            finally
            {
                AceFile.Instance.Init(null);
            }
        }

        [Fact]
        public void ArticleTitleHoldsItsButtonsAndTheWindowsTitleTheCaptionsText()
        {
            // the program's folder, as the build ships it: the title's images
            AceFile.Instance.Init(null, System.IO.Path.GetDirectoryName(typeof(AceControlsTests).Assembly.Location));
            try
            {
                using (new ClientApp())
                using (var form = new System.Windows.Forms.Form { Width = 600, Height = 400 })
                {
                    var article = new MziArticle();
                    form.Controls.Add(article);
                    article.AddMziControl(new FastGrid(), -1);
                    form.Show();
                    var title = (TitleBarLT)typeof(MziArticle).GetField("m_Title", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(article);
                    // a window's title and a page's tab take the caption's text; the title keeps its links
                    Assert.Equal("ללא ניירות  חשבון בחר", article.Text);
                    Assert.Contains("<btn id=Item", title.Text);
                    // at a normal width the title holds its buttons, the close button rightmost; a click on it closes the article
                    ILTControl close = title.LTControls.Single(c => c.Name == "BtnClose");
                    Assert.Contains(title.LTControls, c => c.Name == "BtnMax");
                    // The close button ends one pixel short of the title's client width.
                    Assert.Equal(title.ClientSize.Width - 1, close.Bounds.Right);
                    // the width its buttons and 16 pixels of caption take
                    int needed = 18 + 16 + title.LTControls.Where(c => c.Visible).Sum(c => c.GetPreferredSize().Width + 1);
                    // The form's width minus the title's client width. Adding it converts a wanted
                    // title width into a form width.
                    int frame = form.Width - title.ClientSize.Width;
                    // a pixel narrower the title turns small, its close button alone (the buttons it takes out and
                    // puts back don't decide the mode again, which would overflow the stack)
                    form.Width = needed - 1 + frame;
                    Assert.True(title.SmallMode);
                    Assert.Equal(new[] { "BtnClose" }, title.LTControls.Where(c => c.Name.StartsWith("Btn")).Select(c => c.Name));
                    form.Width = needed + frame;
                    Assert.False(title.SmallMode);
                    Assert.Contains(title.LTControls, c => c.Name == "BtnMax");
                    // Looked up again because the button list changed. A left click five pixels
                    // inside it, sent as down then up, must dispose the article.
                    close = title.LTControls.Single(c => c.Name == "BtnClose");
                    var at = new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left, 1, close.Bounds.X + 5, close.Bounds.Y + 5, 0);
                    foreach (string name in new[] { "OnMouseDown", "OnMouseUp" })
                        typeof(TitleBarLT).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(title, new object[] { at });
                    Assert.True(article.IsDisposed);
                }
            }
            finally
            {
                AceFile.Instance.Init(null);
            }
        }

        [Fact]
        public void AnArticleClosesWithTheLastOfItsThreeViewsShown()
        {
            AceFile.Instance.Init(null, System.IO.Path.GetDirectoryName(typeof(AceControlsTests).Assembly.Location));
            try
            {
                using (new ClientApp())
                using (var form = new System.Windows.Forms.Form { Width = 600, Height = 400 })
                {
                    var article = new MziArticle();
                    form.Controls.Add(article);
                    for (int i = 0; i < 3; i++)
                        article.AddMziControl(new FastGrid(), -1);
                    form.Show();
                    // its views go one by one, the first first: the tabs ask for the shown view while
                    // its index is past the views left
                    Assert.Equal(2, article.ControlViewCollection.SelectedIndex);
                    article.Close();
                    Assert.True(article.IsDisposed);
                }
            }
            finally
            {
                AceFile.Instance.Init(null);
            }
        }

        [Fact]
        public void ObjectBrowsersBackAfterANewObjectGoesToTheObjectLeft()
        {
            // the program's folder, as the build ships it: the grid's images
            AceFile.Instance.Init(null, System.IO.Path.GetDirectoryName(typeof(AceControlsTests).Assembly.Location));
            try
            {
                using (new ClientApp())
                using (var browser = new ObjectBrowser())
                {
                    // The application's object browser is this instance, so the browser's own
                    // lookups reach it.
                    Mock.Get(MziGui.Application).Setup(a => a.ObjectBrowser).Returns(browser);
                    // The standard property grid and its private back button, so back clicks go
                    // through the real button.
                    var grid = (AceSPG)typeof(ObjectBrowser).GetField("m_PropertyGridStandard", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(browser);
                    var back = (System.Windows.Forms.ToolStripButton)typeof(AceSPG).GetField("m_BackButton", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(grid);
                    object first = new AceApplicationOptions(), second = new AceApplicationOptions(), third = new AceApplicationOptions();
                    browser.Show();
                    // History goes first, then second. Back returns to first.
                    browser.Navigate(first);
                    browser.Navigate(second);
                    back.PerformClick();
                    Assert.Same(first, browser.ReferencedObject);
                    // the object left behind goes from the history with the new one
                    browser.Navigate(third);
                    back.PerformClick();
                    // Navigating to third from first drops second from the history, so back lands
                    // on first again.
                    Assert.Same(first, browser.ReferencedObject);
                }
            }
            finally
            {
                AceFile.Instance.Init(null);
            }
        }

        [Fact]
        public void WindowsTickerGoesWithTheWindow()
        {
            using (new ClientApp())
            {
                // Registers BarTicker so the window can build its menu with one.
                AceControlsManager.Instance.LoadFrom(typeof(BarTicker).Assembly);
                var window = new MziNotebook();
                window.Show();   // shown, the window builds its menu with its ticker
                // The ticker is the control hosted in the window's private strip host.
                var ticker = (BarTicker)((System.Windows.Forms.ToolStripControlHost)typeof(MziNotebook)
                    .GetField("m_BarStripHost", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(window)).Control;
                // the exit closes a window that still belongs to its zone: the window stays, its ticker goes
                var view = new MziNotebookView { MziNotebook = window };
                MziGui.Application.ZoneCollection[0].WindowViewCollection.Add(view);
                window.Dispose();
                // a ticker left behind keeps its cluster and the core's updates for it, and its host's
                // finalizer lays out the window's menu over disposed images
                Assert.True(ticker.IsDisposed);
                MziGui.Application.ZoneCollection[0].WindowViewCollection.Remove(view);   // and the window with its last view
                Assert.True(window.IsDisposed);
            }
        }

        /// <summary>
        /// An item chosen from a ticker's caption link in place of one of its items is the one its cluster asks
        /// the core for (AceRTControlBase.SetItemFromChooser), beside the items it keeps.
        /// </summary>
        [Fact]
        public void AnItemChosenInPlaceOfATickersItemIsTheOneItsClusterAsksFor()
        {
            using (new ClientApp())
            using (var ticker = new BarTicker())
            using (var chooser = new ItemChooser())
            {
                ticker.Cluster.Add(new Item("142"));
                ticker.Cluster.Add(new Item("143"));
                // Items appear in the query in the order added.
                Assert.Contains("FROM 142 + 143", ticker.Cluster.Query);
                // Replacing 142 with 137 through the chooser keeps its place, so 143 stays second.
                Assert.True(ticker.SetChooserData(chooser, new Item("142"), new Item("137")));
                Assert.Contains("FROM 137 + 143", ticker.Cluster.Query);
            }
        }

        [Fact]
        public void SendLogsGathersTheLogTheClientWritesToday()
        {
            string dir = TempDir.Make();
            // Closes any open log file, then starts a daily log in a fresh temporary folder with
            // the prefix ace.
            Logger.CloseLogFile();
            Logger.Init(Logger.RenameType.EveryDay, dir, "ace", false);
            try
            {
                using (new ClientApp())
                using (var dialog = new UploadFilesDialog())
                {
                    // GetFilesToSend takes one out or ref argument, which is set to log. The
                    // method returns the files to send, first of them today's log, named with the
                    // prefix, an underscore and the date as yyyyMMdd.
                    var args = new object[1];
                    var files = (System.Collections.Generic.List<string>)typeof(UploadFilesDialog)
                        .GetMethod("GetFilesToSend", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(dialog, args);
                    Assert.Equal("log", args[0]);
                    Assert.Equal(System.IO.Path.Combine(dir, "ace_" + DateTime.Now.ToString("yyyyMMdd") + ".log"), files[0]);
                    Assert.True(System.IO.File.Exists(files[0]));
                }
            }
            finally
            {
                // Closes the log file this test opened.
                Logger.CloseLogFile();
            }
        }

        [Fact]
        public void LoggerDialogKeepsTheChosenVerbosityInTheOptions()
        {
            // Saved before the dialog changes it and written back after the using block.
            var level = Logger.FileVerbosity;
            using (new ClientApp())
            using (var dialog = new LoggerDialog())
            {
                Func<string, object> field = name => typeof(LoggerDialog).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dialog);
                dialog.Show();
                ((System.Windows.Forms.ComboBox)field("m_ComboClientVerbosity")).SelectedItem = "Verbose";
                ((System.Windows.Forms.Button)field("m_ButtonOK")).PerformClick();
                // OK must write the chosen level both into the application's options and into the
                // Logger itself.
                Assert.Equal(System.Diagnostics.SourceLevels.Verbose, ((AceApplicationOptions)MziGui.Application.Options).LoggerOptions.FileVerbosity);
                Assert.Equal(System.Diagnostics.SourceLevels.Verbose, Logger.FileVerbosity);
            }
            Logger.FileVerbosity = level;
        }

        /// <summary>Copying turned off, the core's level changed and copying turned on again: the core is sent the
        /// client's level, as the core's group shows.</summary>
        [Fact]
        public void LoggerDialogSendsTheCoreTheClientsVerbosityOnceCopyingIsBackOn()
        {
            var level = Logger.FileVerbosity;
            using (new ClientApp())
            using (var dialog = new LoggerDialog())
            {
                Func<string, object> field = name => typeof(LoggerDialog).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dialog);
                dialog.Show();
                // Copying is turned off, then the core's combo is set to a level unlike the
                // client's (Error if the client is Off, otherwise Off), then copying is turned on
                // again.
                var copy = (System.Windows.Forms.CheckBox)field("m_CheckCopyCore");
                copy.Checked = false;
                ((System.Windows.Forms.ComboBox)field("m_ComboCoreVerbosity")).SelectedItem = level == System.Diagnostics.SourceLevels.Off ? "Error" : "Off";
                copy.Checked = true;
                ((System.Windows.Forms.Button)field("m_ButtonOK")).PerformClick();
                // Passes if some ProviderCommand call starts with SetLogger and the client's
                // level, not the level last shown in the core's combo.
                Mock.Get(MziGui.Application).Verify(a => a.ProviderCommand(It.Is<string>(s => s.StartsWith("SetLogger?level=" + level + "&"))));
            }
            Logger.FileVerbosity = level;
        }
    }
}
