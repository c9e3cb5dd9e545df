/*
 * Exercises several data providers against real files, SQLite databases, spreadsheets and a
 * loopback HTTP service, with the core server replaced by Fake, a proxy whose methods answer from
 * a per-test table of lambdas. Most tests point the shared AceFile singleton at folders from
 * TempDir.Make, build the inputs a provider reads, then call Initialize, read values through
 * GetData, and reset AceFile in a finally block. Providers that load on their own threads are
 * polled in short sleeps until a value of the expected type appears. Tests that change the
 * process-wide current directory or a static connection string restore it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Xml.Linq;
using Lanralin;
using Lanralin.Core;
using Xunit;
using Xl = DocumentFormat.OpenXml.Spreadsheet;

namespace Tests
{
    /// <summary>
    /// An interface the program hands in (the core server as the providers see it): the members a
    /// test names answer from its table, every other member gives its type's default.
    /// </summary>
    class Fake<T> : RealProxy
    {
        /// <summary>
        /// Keyed by MethodInfo.Name alone, so overloads of one name share an answer; each answer
        /// receives the call's argument array and its result is returned as is.
        /// </summary>
        readonly Dictionary<string, Func<object[], object>> m_Answers;

        /// <summary>
        /// RealProxy builds its transparent proxy for typeof(T), so T is the interface the provider
        /// under test expects.
        /// </summary>
        Fake(Dictionary<string, Func<object[], object>> answers) : base(typeof(T))
        {
            m_Answers = answers;
        }

        /// <summary>
        /// A null table becomes an empty one, so every member then returns null or its value type's
        /// default.
        /// </summary>
        public static T Create(Dictionary<string, Func<object[], object>> answers = null)
        {
            return (T)new Fake<T>(answers ?? new Dictionary<string, Func<object[], object>>()).GetTransparentProxy();
        }

        /// <summary>
        /// Runs for every call made through the proxy, whatever the member.
        /// </summary>
        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var method = (System.Reflection.MethodInfo)call.MethodBase;
            object ret = null;
            Func<object[], object> answer;
            // For example, with ["GetCoreProperty"] = a => (string)a[0] == "AllowRss" ? "True" :
            // null, the call GetCoreProperty("AllowRss") returns "True" and any other property
            // name returns null.
            if (m_Answers.TryGetValue(method.Name, out answer))
                ret = answer(call.Args);
            else if (method.ReturnType.IsValueType && method.ReturnType != typeof(void))
                ret = Activator.CreateInstance(method.ReturnType);
            // The ReturnMessage carries only the return value, with no out arguments, and keeps
            // the caller's call context.
            return new ReturnMessage(ret, null, 0, call.LogicalCallContext, call);
        }
    }

    public class StoragesProviderTests
    {
        /// <summary>
        /// A minimal storage definition: symbol notes with one field note; the shared-storage test
        /// inserts IsLocal="False" into this same text.
        /// </summary>
        const string Storage = "<Storage><Metadata Symbol=\"notes\"><Fields><Field Symbol=\"note\" Name=\"Note\"/></Fields></Metadata></Storage>";

        [Fact]
        public void AValueSavedInAUserStorageIsReadBackAfterARestart()
        {
            // The run folder and the user folder are kept apart so the assertions can tell which
            // one a storage file lands in.
            string run = TempDir.Make(), user = TempDir.Make();
            AceFile.Instance.Init(user, run);
            var item = new Item("1234");
            var field = new Field("note");
            // Constructed with no shared-storage root, unlike the shared test, which passes
            // CoreRoot.
            var first = new StoragesProvider(null);
            try
            {
                first.Initialize(Fake<ICoreServer>.Create());
                // SetUserMetadata and UpdateData return null on success; any other value fails the
                // assertion.
                Assert.Null(first.SetUserMetadata("bob", UserActionType.CreateUserStorage, Storage));
                Assert.Null(first.UpdateData("bob", item, field, null, "buy at 95"));
                // A user storage is written under the user folder as
                // Users/<user>/userstorage/<storage symbol>.ace, and it exists before Close.
                Assert.True(File.Exists(Path.Combine(user, "Users", "bob", "userstorage", "notes.ace")));
                first.Close();

                // A second provider stands for a restart: it must read the value from disk, not
                // from the first provider's memory.
                var second = new StoragesProvider(null);
                second.Initialize(Fake<ICoreServer>.Create());
                // LoadUserStorage is called before GetData, since a new provider holds no user's
                // storages until then.
                second.LoadUserStorage("bob");
                Assert.Equal("buy at 95", second.GetData("bob", item, field));
                // A user who owns no storage gets CoreResult.NotFound rather than null.
                Assert.Equal(CoreResult.NotFound, second.GetData("ann", item, field));
                second.Close();
            }
            finally
            {
                AceFile.Instance.Init(null);
            }
        }

        /// <summary>
        /// SetAttributeValue adds or replaces each attribute, so the field's Symbol, Name and
        /// Header all end up equal to symbol.
        /// </summary>
        static void Name(XElement field, string symbol)
        {
            foreach (string a in new[] { "Symbol", "Name", "Header" })
                field.SetAttributeValue(a, symbol);
        }

        // The client's storage forms' exchange (the bar's new storage and new field): the core's metadata of a new
        // storage sent back with its field named (CreateUserStorage), then that of a new field beside it (AddField):
        // the storage keeps both fields, and the new one takes a value.
        [Fact]
        public void AStorageMadeAsTheFormsAskTakesASecondFieldAndItsValue()
        {
            string run = TempDir.Make(), user = TempDir.Make();
            AceFile.Instance.Init(user, run);
            var provider = new StoragesProvider(null);
            var item = new Item("1234");
            try
            {
                provider.Initialize(Fake<ICoreServer>.Create());
                // With no storage named, CreateUserStorage yields a fresh storage's metadata;
                // Single requires it to hold exactly one Field element.
                XElement created = provider.GetUserMetadata("bob", null, UserActionType.CreateUserStorage);
                Name(created.Descendants("Field").Single(), "target");
                Assert.Null(provider.SetUserMetadata("bob", UserActionType.CreateUserStorage, created.ToString()));
                // The second argument is the symbol of the field just named, and the metadata
                // returned is that of the storage holding it.
                XElement added = provider.GetUserMetadata("bob", "target", UserActionType.AddField);
                // The new field is the last Field element, after the existing target field.
                Name(added.Descendants("Field").Last(), "stop");
                Assert.Null(provider.SetUserMetadata("bob", UserActionType.AddField, added.ToString()));

                Assert.Null(provider.UpdateData("bob", item, new Field("stop"), null, "90"));
                Assert.Equal(90.0, Convert.ToDouble(provider.GetData("bob", item, new Field("stop"))));  // the new field's format is a number
                // Asking by either field's symbol gives the same storage; here the fields come
                // back in the order they were added.
                Assert.Equal(new[] { "target", "stop" }, provider.GetUserMetadata("bob", "stop", UserActionType.None)
                    .Descendants("Field").Select(f => (string)f.Attribute("Symbol")).ToArray());
            }
            finally
            {
                // Close runs in finally so the provider is closed even when an assertion fails.
                provider.Close();
                AceFile.Instance.Init(null);
            }
        }

        // An Excel storage's cells as (sheet, cell, text): the item ids in column A, a field's values in its column.
        static void WriteBook(string file, params string[][] cells)
        {
            // The using block disposes the document, which saves the package to file.
            using (var doc = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Create(file, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
            {
                var wb = doc.AddWorkbookPart();
                wb.Workbook = new Xl.Workbook(new Xl.Sheets());
                uint id = 1;
                // GroupBy keeps the order in which sheet names first appear, so sheets get SheetId
                // 1, 2 and so on in that order.
                foreach (var sheet in cells.GroupBy(c => c[0]))
                {
                    var ws = wb.AddNewPart<DocumentFormat.OpenXml.Packaging.WorksheetPart>();
                    // Every cell goes into a single row with index 2, so only references in row 2,
                    // such as A2 or C2, match their row.
                    var row = new Xl.Row { RowIndex = 2 };
                    foreach (var c in sheet)
                        row.AppendChild(new Xl.Cell { CellReference = c[1], DataType = Xl.CellValues.String, CellValue = new Xl.CellValue(c[2]) });
                    ws.Worksheet = new Xl.Worksheet(new Xl.SheetData(row));
                    // Each sheet entry links to its worksheet part by relationship id; for the
                    // call below, sheet one holds A2, B2 and C2, and sheet two holds A2 and B2.
                    wb.Workbook.Sheets.AppendChild(new Xl.Sheet { Id = wb.GetIdOfPart(ws), SheetId = id++, Name = sheet.Key });
                }
            }
        }

        // Two fields on one sheet and one on another: once the lone field is removed, the storage still reads the
        // file's new values of the others.
        [Fact]
        public void AnExcelStorageReadsItsFileAfterAFieldIsRemoved()
        {
            string run = TempDir.Make(), user = TempDir.Make();
            string dir = Path.Combine(user, "Users", "bob", "userstorage");
            Directory.CreateDirectory(dir);
            // Fields a and b read columns B and C of sheet one, and field c reads column B of
            // sheet two; FieldKeyRef points each at cell A2, where WriteBook puts the item id
            // 1234.
            File.WriteAllText(Path.Combine(dir, "book.ace"), "<Storage><Metadata Symbol=\"book\" DataFileKind=\"Xlsx\"><Fields>" +
                "<Field Symbol=\"a\" Name=\"A\" FieldKeyRef=\"one:A2\" FieldColumn=\"B\"/><Field Symbol=\"b\" Name=\"B\" FieldKeyRef=\"one:A2\" FieldColumn=\"C\"/>" +
                "<Field Symbol=\"c\" Name=\"C\" FieldKeyRef=\"two:A2\" FieldColumn=\"B\"/></Fields></Metadata></Storage>");
            // Initial values: a is 1, b is 2, c is 3, all for item 1234.
            WriteBook(Path.Combine(dir, "book.xlsx"), new[] { "one", "A2", "1234" }, new[] { "one", "B2", "1" }, new[] { "one", "C2", "2" }, new[] { "two", "A2", "1234" }, new[] { "two", "B2", "3" });
            // AceFile is pointed at the folders only after the definition and the workbook exist,
            // so the load that follows finds both.
            AceFile.Instance.Init(user, run);
            var provider = new StoragesProvider(null);
            var item = new Item("1234");
            try
            {
                provider.Initialize(Fake<ICoreServer>.Create());
                provider.LoadUserStorage("bob");
                // Compared as text because the assertion does not depend on the type the
                // spreadsheet cell yields.
                Assert.Equal("1", provider.GetData("bob", item, new Field("a")).ToString());
                // Only a changes, from 1 to 5, and the file is rewritten while the provider still
                // holds the old value.
                WriteBook(Path.Combine(dir, "book.xlsx"), new[] { "one", "A2", "1234" }, new[] { "one", "B2", "5" }, new[] { "one", "C2", "2" }, new[] { "two", "A2", "1234" }, new[] { "two", "B2", "3" });

                // RemoveField takes the field's symbol, not an XML definition; removing c empties
                // sheet two's fields.
                Assert.Null(provider.SetUserMetadata("bob", UserActionType.RemoveField, "c"));
                // Reading 5 shows the storage reread the workbook after the removal rather than
                // keeping its cached 1.
                Assert.Equal("5", provider.GetData("bob", item, new Field("a")).ToString());
            }
            finally
            {
                provider.Close();
                AceFile.Instance.Init(null);
            }
        }

        [Fact]
        public void AValueSavedInASharedStorageIsReadByAnotherUser()
        {
            // The current directory is process-wide, so it is saved here and restored in finally.
            string run = TempDir.Make(), user = TempDir.Make(), cwd = Environment.CurrentDirectory;
            Directory.CreateDirectory(Path.Combine(run, "CoreRoot"));
            AceFile.Instance.Init(user, run);
            Environment.CurrentDirectory = run;  // the core's folder, where the shipped CoreRoot property "CoreRoot" is
            // Every GetCoreProperty call answers "CoreRoot" whatever the property asked, a
            // relative path resolved against the run folder set just above.
            var core = Fake<ICoreServer>.Create(new Dictionary<string, Func<object[], object>> { ["GetCoreProperty"] = a => "CoreRoot" });
            var item = new Item("1234");
            try
            {
                var first = new StoragesProvider("CoreRoot");
                first.Initialize(core);
                // IsLocal="False" is inserted into the Metadata tag, making this storage shared
                // rather than the user's own.
                Assert.Null(first.SetUserMetadata("bob", UserActionType.CreateUserStorage, Storage.Replace("<Metadata", "<Metadata IsLocal=\"False\"")));
                Assert.Null(first.UpdateData("bob", item, new Field("note"), null, "buy at 95"));
                first.OnUserLogin("ann", "ace", "5.0");  // while the core runs, which started with no shared storage
                // A user who never created the storage reads the value another user saved.
                Assert.Equal("buy at 95", first.GetData("ann", item, new Field("note")));
                first.Close();
                // The shared storage's file lands under run/CoreRoot/userstorage, not under the
                // user folder.
                Assert.True(File.Exists(Path.Combine(run, "CoreRoot", "userstorage", "notes.ace")));

                var second = new StoragesProvider("CoreRoot");
                second.Initialize(core);
                // After a restart, loading the second user's storages also brings in the shared
                // one.
                second.LoadUserStorage("ann");
                Assert.Equal("buy at 95", second.GetData("ann", item, new Field("note")));
                second.Close();
            }
            finally
            {
                // Restored before AceFile is reset, so later tests run in the original directory.
                Environment.CurrentDirectory = cwd;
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
            // A loopback HttpListener on a free port stands in for the message service the
            // provider queries.
            var listener = new System.Net.HttpListener();
            int port = BaseHttpServiceClientTests.FreePort();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            var asked = new List<string>();
            // The stub serves every request the same way: any path with /GetUserId? gets user id
            // 5, every other path gets a list with one security, 1234, holding two messages with
            // ids 7 and 9.
            var server = new System.Threading.Thread(() =>
            {
                try
                {
                    while (listener.IsListening)
                    {
                        var ctx = listener.GetContext();
                        string path = ctx.Request.Url.PathAndQuery;
                        // The path and query are recorded under a lock because this thread adds
                        // while the test thread reads the list.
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
                catch (Exception) { } // the listener stopped
            }) { IsBackground = true };
            server.Start();
            // The core allows the feature through its AllowRss property and gives the service as
            // host:port with no scheme.
            var core = Fake<ICoreServer>.Create(new Dictionary<string, Func<object[], object>>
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
                // The provider fetches on its own, so GetData is polled every 100 ms, up to 100
                // tries, until it returns an int.
                for (int i = 0; i < 100 && !(count is int); i++)
                {
                    System.Threading.Thread.Sleep(100);
                    count = provider.GetData("", item, new Field("ItemMesgsCount"));
                }
                Assert.Equal(2, count);
                // Field names match regardless of case, and message ids come back joined by
                // commas, here 7,9.
                Assert.Equal("7,9", provider.GetData("", item, new Field("itemmesgsids")));
                // An item absent from the service's reply gives NotAvailable.
                Assert.Equal(CoreResult.NotAvailable, provider.GetData("", new Item("5678"), new Field("itemmesgscount")));
                // The user id 5 from the first reply is sent as u=5 in the request for securities.
                Assert.Contains("/Lanralin/Rss/Mesg/GetSecuritiesWithMessages?u=5&d=0", asked);
            }
            finally
            {
                // The provider is closed first; Stop then makes the pending GetContext throw,
                // ending the server thread through its catch.
                provider.Close();
                listener.Stop();
            }
        }
    }
}

namespace Tests
{
    static class Sqlite
    {
        /// <summary>
        /// Opening the connection creates the database file, and one command runs the whole script,
        /// several statements included; the file's full path is returned.
        /// </summary>
        public static string Make(string dir, string name, string sql)
        {
            string file = Path.Combine(dir, name);
            using (var c = new System.Data.SQLite.SQLiteConnection("Data Source=" + file))
            {
                c.Open();
                using (var cmd = new System.Data.SQLite.SQLiteCommand(sql, c))
                    cmd.ExecuteNonQuery();
            }
            return file;
        }

        /// <summary>
        /// ExecuteScalar returns the first column of the first row, or null when the query finds no
        /// rows.
        /// </summary>
        public static object Scalar(string file, string sql)
        {
            using (var c = new System.Data.SQLite.SQLiteConnection("Data Source=" + file))
            {
                c.Open();
                using (var cmd = new System.Data.SQLite.SQLiteCommand(sql, c))
                    return cmd.ExecuteScalar();
            }
        }
    }

    public class LanralinHistTests
    {
        [Fact]
        public void TheHistoryOfASecurityIsReadFromTheLocalCopyOfTheSQLiteDatabase()
        {
            string run = TempDir.Make(), net = TempDir.Make();
            // The day number is the count of days since the Unix epoch, the form the Dt and dt
            // columns hold here.
            int day = (int)(new DateTime(2024, 3, 5) - new DateTime(1970, 1, 1)).TotalDays;
            // The source database sits in its own folder: package 4, two days of trades for 1101
            // (close 10 on the day before, 11 on the day) and one row for 2202, exposed through
            // the view vHistTradeFixRates.
            string db = Sqlite.Make(net, "aochist.db",
                "create table Packages(updid int, dt int); insert into Packages values (4, " + day + ");" +
                "create table HistTrade(Seccode text, Dt integer, Open real, High real, Low real, LastTrade real, Volume real);" +
                "create view vHistTradeFixRates as select * from HistTrade;" +
                "insert into HistTrade values ('1101', " + day + ", 10, 12, 9, 11, 500), ('1101', " + (day - 1) + ", 9, 10, 8, 10, 300), ('2202', " + day + ", 1, 1, 1, 1, 1);");
            // Only the run folder is set; the local copy is expected under it.
            AceFile.Instance.Init(null, run);
            try
            {
                // Before the manager runs, a provider whose GetName answers aocdb is registered as
                // loaded.
                CoreBase.SetProviderLoaded(Fake<ILanralinDataProvider>.Create(new Dictionary<string, Func<object[], object>> { ["GetName"] = a => "aocdb" }));
                // The core reports itself Ready.
                var core = Fake<ICoreServer>.Create(new Dictionary<string, Func<object[], object>> { ["CoreStatus"] = a => LanralinCoreStatus.Ready });
                var hist = Lanralin.Core.HistRate.HistoricalDataManager.Instance;
                hist.Initialize("Data Source=" + db, core);
                // Perform runs after Initialize, and afterwards the connection string no longer
                // points at the source file.
                hist.Perform();

                // The manager now reads a copy at run/db/aochist/aochist.db.
                Assert.Equal(Path.Combine(run, "db", "aochist", "aochist.db"), Path.GetFullPath(hist.ConnectionString.Substring("Data Source=".Length)));
                var dp = hist.GetDataProvider(new Item("1101"), Lanralin.Core.HistSqlDataKind.Rates);
                Assert.Equal(CoreResult.NoError, dp.ErrorResult);
                // Only 1101's rows are returned, oldest first, and each close is the row's
                // LastTrade: 10, then 11.
                Assert.Equal(new[] { 10.0, 11.0 }, dp.List.ConvertAll(p => p.Close).ToArray());
                // The later entry carries the date the day number was built from.
                Assert.Equal(new DateTime(2024, 3, 5), dp.List[1].Time);
            }
            finally
            {
                AceFile.Instance.Init(null);
            }
        }
    }

    public class DbSyncTests
    {
        /// <summary>
        /// Builds &lt;db&gt;_&lt;num&gt;.pkg, a zip of the script as daily.sqlite and a
        /// &lt;db&gt;_&lt;num&gt;.xml naming AdoTransaction as invoker; for example aocday and 2
        /// give aocday_2.pkg holding aocday_2.xml.
        /// </summary>
        static string Package(string dir, string db, int num, string script)
        {
            string content = TempDir.Make();
            File.WriteAllText(Path.Combine(content, "daily.sqlite"), script);
            File.WriteAllText(Path.Combine(content, db + "_" + num + ".xml"), "<Package><Invoker>AdoTransaction</Invoker></Package>");
            string pkg = Path.Combine(dir, db + "_" + num + ".pkg");
            System.IO.Compression.ZipFile.CreateFromDirectory(content, pkg);
            return pkg;
        }

        /// <summary>
        /// Runs one sync from a fresh current directory, restored afterwards, and returns
        /// StartSyncDbProcess's nullable result; the DbSync is disposed on return.
        /// </summary>
        static bool? Sync(string db, string pkgs)
        {
            string cwd = Environment.CurrentDirectory;
            Environment.CurrentDirectory = TempDir.Make();
            try
            {
                using (var sync = new DbSync("aocday", "Data Source=" + db, null, null, null, Fake<ICoreServer>.Create()))
                    return sync.StartSyncDbProcess(pkgs);
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
        }

        [Fact]
        public void PackagesAboveTheLocalOneRunTheirScriptsOnTheDatabaseInOrder()
        {
            string dir = TempDir.Make(), pkgs = TempDir.Make();
            // The local database records package 1 as its last.
            string db = Sqlite.Make(dir, "aocday.db", "create table Packages(updid int, dt int); insert into Packages values (1, 0);");
            Package(pkgs, "aocday", 1, "create table Old(x int);");
            // Package 2's script adds its own row to Packages, which GetLastPackageId reads back
            // afterwards.
            Package(pkgs, "aocday", 2, "CREATE TABLE Rates(Seccode text, Rate real);\nINSERT INTO Rates VALUES ('1101', 95.5);\nINSERT INTO Packages VALUES (2, 0);");

            // True means packages were applied; only package 2 is above the local 1.
            Assert.True(Sync(db, pkgs));
            Assert.Equal(95.5, Sqlite.Scalar(db, "select Rate from Rates where Seccode = '1101'"));
            Assert.Equal(2, DbSync.GetLastPackageId("Data Source=" + db));
            // The table Old is absent, so package 1, not above the local number, was skipped.
            Assert.Null(Sqlite.Scalar(db, "select name from sqlite_master where name = 'Old'"));
            // A second run finds nothing newer and returns null instead of true.
            Assert.Null(Sync(db, pkgs));
        }

        /// <summary>The files on disk come in the folder's order, aocday_10 before aocday_9 by name: they run by number.</summary>
        [Fact]
        public void PackagesOnDiskRunByTheirNumberWhateverTheFolderOrder()
        {
            string dir = TempDir.Make(), pkgs = TempDir.Make();
            // Local package 8, then packages 9 to 12 on disk, each script recording its own
            // number.
            string db = Sqlite.Make(dir, "aocday.db", "create table Packages(updid int, dt int); insert into Packages values (8, 0);");
            for (int num = 9; num <= 12; num++)
                Package(pkgs, "aocday", num, "INSERT INTO Packages VALUES (" + num + ", 0);");

            Assert.True(Sync(db, pkgs));
            // Reaching 12 shows all four ran and 12 ran last.
            Assert.Equal(12, DbSync.GetLastPackageId("Data Source=" + db));
        }

        /// <summary>The day service asks the day database's last package every minute: an empty Packages table has none.</summary>
        [Fact]
        public void AnEmptyPackagesTableHasNoLastPackageAndLogsNoError()
        {
            string dir = TempDir.Make(), old = LanralinDayExecuter.ConnectionString;
            // A Packages table with no rows, swapped into the static connection string the day
            // service uses.
            LanralinDayExecuter.ConnectionString = "Data Source=" + Sqlite.Make(dir, "aocday.db", "create table Packages(updid int, dt int);");
            // Any open log is closed so a new one starts in the test's folder.
            Logger.CloseLogFile();
            Logger.Init(Logger.RenameType.EveryDay, dir, "core", false);
            try
            {
                // With no rows, the last package is 0.
                Assert.Equal(0, LanralinDayExecuter.UpdateLastPackage());
            }
            finally
            {
                // The log is closed before its file is read below, and the static connection
                // string is restored.
                Logger.CloseLogFile();
                LanralinDayExecuter.ConnectionString = old;
            }
            // The log must not mention the last package, so the empty table is not logged as an
            // error.
            Assert.DoesNotContain("last package", File.ReadAllText(Logger.LogFileName));
        }

        /// <summary>The day service puts the item's symbol or ISIN into a day query as a quoted literal.</summary>
        [Fact]
        public void ADayQueryKeepsTheCaseOfItsQuotedSymbol()
        {
            string dir = TempDir.Make(), old = LanralinDayExecuter.ConnectionString, err;
            LanralinDayExecuter.ConnectionString = "Data Source=" + Sqlite.Make(dir, "aocday.db", "create table Sec(Symbol text, Name text); insert into Sec values ('TEVA', 'Teva');");
            try
            {
                // The upper-case quoted literal must match the upper-case stored value; the error
                // text in err is not checked.
                var t = LanralinDayExecuter.ExecuteQuery("select Name from Sec where Symbol = 'TEVA'", out err);
                // One row holding the matching Name shows the literal's case was kept.
                Assert.Equal(new object[] { "Teva" }, t.Rows.Cast<System.Data.DataRow>().Select(r => r[0]));
            }
            finally
            {
                LanralinDayExecuter.ConnectionString = old;
            }
        }

        [Fact]
        public void APackageOutOfSequenceStopsTheSyncAndChangesNothing()
        {
            string dir = TempDir.Make(), pkgs = TempDir.Make();
            // Local package 1, while the only package on disk is 3, leaving a gap at 2.
            string db = Sqlite.Make(dir, "aocday.db", "create table Packages(updid int, dt int); insert into Packages values (1, 0);");
            Package(pkgs, "aocday", 3, "CREATE TABLE Rates(Seccode text);\nINSERT INTO Packages VALUES (3, 0);");

            // A gap in numbering throws DbSyncException instead of returning.
            Assert.Throws<DbSyncException>(() => Sync(db, pkgs));
            // Package 3's script, which inserts its own row, left no trace.
            Assert.Equal(1, DbSync.GetLastPackageId("Data Source=" + db));
        }
    }
}

namespace Tests
{
    public class AccountProviderTests
    {
        [Fact]
        public void AccountsAndHoldingsAreReadFromTheCsvFileTheDefinitionsName()
        {
            string run = TempDir.Make();
            string dir = Path.Combine(run, "ApplicationData", "Accounts");
            Directory.CreateDirectory(dir);
            // The definitions name the CSV file and map its columns: A and B to the account's id
            // and name, C, D and E to each holding's item id, amount and buy rate.
            File.WriteAllText(Path.Combine(dir, "AceExcelAccounts.xml"),
                "<AceExcelAccounts ExcelFileName='accounts.csv' StartRow='1'>" +
                "<Account><Column Name='A' Value='Id'/><Column Name='B' Value='Name'/></Account>" +
                "<Item><Column Name='C' Value='Id'/><Column Name='D' Value='Amount'/><Column Name='E' Value='BuyRate'/></Item>" +
                "</AceExcelAccounts>");
            // A header line and three data lines: account 1001 with two holdings and account 1002
            // with one.
            File.WriteAllText(Path.Combine(dir, "accounts.csv"),
                "account,name,item,amount,rate\r\n1001,Growth,1101,300,95.5\r\n1001,Growth,2202,50,12\r\n1002,Income,1101,10,90\r\n");
            AceFile.Instance.Init(null, run);
            try
            {
                var provider = new Solvelin.Ace.AccountProvider.AccountProvider(new Lanralin.Core.Calculator.CalculatorsProvider());
                // Isin2Symbol returns its argument unchanged, so the item ids in the file serve as
                // symbols.
                Assert.True(provider.Initialize(Fake<ICoreServer>.Create(new Dictionary<string, Func<object[], object>> { ["Isin2Symbol"] = a => a[0] })));
                List<IAceAccount> accounts = null;
                // Accounts load on their own, so GetAllAccounts is polled until two are there or
                // 100 tries pass.
                for (int i = 0; i < 100 && (accounts == null || accounts.Count < 2); i++)
                {
                    System.Threading.Thread.Sleep(100);
                    accounts = provider.GetAllAccounts("bob");
                }

                // Exactly two names: the header line yields no account, and 1001's two lines merge
                // into one account.
                Assert.Equal(new[] { "Growth", "Income" }, accounts.ConvertAll(a => a.Name).ToArray());
                // A context of the form account:<id> picks which account's holdings GetData reads.
                var growth = new Context("account:1001");
                // buyamount comes from column D and avgbuyrate from column E, both as doubles.
                Assert.Equal(300.0, provider.GetData("bob", new Item("1101"), new Field("buyamount"), growth));
                Assert.Equal(95.5, provider.GetData("bob", new Item("1101"), new Field("avgbuyrate"), growth));
                Assert.Equal(50.0, provider.GetData("bob", new Item("2202"), new Field("buyamount"), growth));
                // The same item in another account gives that account's amount, 10.
                Assert.Equal(10.0, provider.GetData("bob", new Item("1101"), new Field("buyamount"), new Context("account:1002")));
                Assert.Equal("Income", provider.GetData("bob", new Item("1101"), new Field("accountname"), new Context("account:1002")));
            }
            finally
            {
                AceFile.Instance.Init(null);
            }
        }

        [Fact]
        public void AnAccountAskedForBeforeTheFileHasItIsFoundOnceTheFileAddsIt()
        {
            string run = TempDir.Make();
            string dir = Path.Combine(run, "ApplicationData", "Accounts");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "AceExcelAccounts.xml"),
                "<AceExcelAccounts ExcelFileName='accounts.csv' StartRow='1' CheckInterval='100ms'>" +
                "<Account><Column Name='A' Value='Id'/><Column Name='B' Value='Name'/></Account>" +
                "<Item><Column Name='C' Value='Id'/><Column Name='D' Value='Amount'/></Item></AceExcelAccounts>");
            string csv = Path.Combine(dir, "accounts.csv");
            File.WriteAllText(csv, "account,name,item,amount\r\n1001,Growth,1101,300\r\n");
            AceFile.Instance.Init(null, run);
            try
            {
                var provider = new Solvelin.Ace.AccountProvider.AccountProvider(new Lanralin.Core.Calculator.CalculatorsProvider());
                Assert.True(provider.Initialize(Fake<ICoreServer>.Create(new Dictionary<string, Func<object[], object>> { ["Isin2Symbol"] = a => a[0] })));
                // Waits until 1001 is loaded, so the miss below is a real miss and not an early
                // read.
                for (int i = 0; i < 100 && (provider.GetAllAccounts("bob") ?? new List<IAceAccount>()).Count < 1; i++)
                    System.Threading.Thread.Sleep(100);
                var income = new Context("account:1002");
                // Any non-double result counts as not found, whatever value the provider returns
                // for it.
                Assert.IsNotType<double>(provider.GetData("bob", new Item("1101"), new Field("buyamount"), income));

                // the file gets the account; the next check of the file makes it known
                File.WriteAllText(csv, "account,name,item,amount\r\n1001,Growth,1101,300\r\n1002,Income,1101,10\r\n");
                // The write time is moved well past the earlier write's, so the new file cannot
                // share its time.
                File.SetLastWriteTime(csv, DateTime.Now.AddSeconds(5));
                object amount = null;
                // Polled until the next check has loaded 1002 and the amount comes back as a
                // double.
                for (int i = 0; i < 100 && !(amount is double); i++)
                {
                    System.Threading.Thread.Sleep(100);
                    amount = provider.GetData("bob", new Item("1101"), new Field("buyamount"), income);
                }
                Assert.Equal(10.0, amount);
            }
            finally
            {
                AceFile.Instance.Init(null);
            }
        }

        [Fact]
        public void ASimulatedTradeAfterASavedFileWithNoSimulationsTakesAnIdFromTheFloor()
        {
            string run = TempDir.Make(), user = TempDir.Make();
            // ApplicationData exists under the run folder but holds no definitions.
            Directory.CreateDirectory(Path.Combine(run, "ApplicationData"));
            // the file as saved once the user deleted every simulated trade
            File.WriteAllText(Path.Combine(user, "Simulations.xml"), "<Simulations />");
            AceFile.Instance.Init(user, run);
            try
            {
                var provider = new Solvelin.Ace.AccountProvider.AccountProvider(new Lanralin.Core.Calculator.CalculatorsProvider());
                // Initialize must succeed with an empty answer table.
                Assert.True(provider.Initialize(Fake<ICoreServer>.Create(new Dictionary<string, Func<object[], object>>())));
                // A new account not read from any file.
                var account = new Solvelin.Ace.AccountProvider.AceXmlAccount("1001");
                account.AddSimulation(new Item("1101"), 10, 95.5m, 0, DateTime.Now);
                // Assert.Single also requires exactly one simulated trade for the item, and its id
                // is the one the test name expects from the floor.
                Assert.Equal(1000000001, Assert.Single(account.GetItemSimulationTrades(new Item("1101"))).TradeID);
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
    public class SACalcProviderTests
    {
        [Fact]
        public void ASalesFieldOfTheFinancialStatementsComesFromTheIssuersCompanyReports()
        {
            string dir = TempDir.Make();
            // Company 7 is issuer 520 and has three balances with revenues 100, 400 and 120;
            // Date_balance is text, and the vabaln query orders by it as text.
            string db = Sqlite.Make(dir, "sa.db",
                "create table Companies(ID integer, Name text, FullName text, Kind text, Issuer integer);" +
                "insert into Companies values (7, 'Delta', 'Delta Ltd', 'ר', 520);" +
                "create table Balances(CompanyId integer, Comp_kind text, Date_balance text, Comments text, Revenues real, Total_balance real);" +
                "insert into Balances values (7, 'ר', '31/03/2023', '', 100, 900), (7, 'ר', '31/12/2023', '', 400, 950), (7, 'ר', '31/03/2024', '', 120, 1000);");
            // The query definitions for the SA source; $companyid in vabaln marks where the
            // company's id goes.
            File.WriteAllText(Path.Combine(dir, "aocquery.ace"),
                "<Config><Queries Type='SA' Db='sa'>" +
                "<Query Id='acompany' Query='select ID, Name, FullName, Kind, Issuer from Companies'/>" +
                "<Query Id='vabaln' Query='select * from Balances where CompanyId = $companyid order by Date_balance'/>" +
                "</Queries></Config>");
            string cwd = Environment.CurrentDirectory;
            // QueryConfig reads its file from the current directory, so that is set to the test's
            // folder only around Init.
            Environment.CurrentDirectory = dir;
            try
            {
                Assert.True(WelvaTia.QueryConfig.Instance.Init());
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
            // The connection string is registered under sa, the Db name the query definitions use.
            LanralinDbQueryExecuter.SetConnectionString("sa", "Data Source=" + db);
            var core = new CalcCore();
            // Item 1101's issuer number 520 leads through Companies to company 7 and its balances.
            core.Values["1101|issuer_num"] = 520.0;
            string user = TempDir.Make();
            // A parameters tree holding only a General calc, written under the file name
            // ParamManager2 looks for.
            File.WriteAllText(Path.Combine(user, ParamManager2.ParametersTreeFileName), "<tree><calc id='General'></calc></tree>");
            // The run folder is the directory of the assembly that holds SADataProvider.
            AceFile.Instance.Init(user, Path.GetDirectoryName(typeof(SADataProvider).Assembly.Location));
            try
            {
                var provider = new Lanralin.Core.Calculator.SACalcProvider(new ParamManager2(core.Core));
                provider.Initialize(core.Core);

                // internal_sales1 and internal_sales2 are expected to be the revenues 120 and 100
                // of company 7's balances, with 400 appearing in neither.
                Assert.Equal(120.0, provider.GetData("u", new Item("1101"), new Field("internal_sales1"), null));
                Assert.Equal(100.0, provider.GetData("u", new Item("1101"), new Field("internal_sales2"), null));
                Assert.Equal("R", provider.GetData("u", new Item("1101"), new Field("internal_financial_statement_type"), null));
                // Item 2202 has no issuer number, so its value is NotAvailable.
                Assert.Equal(CoreResult.NotAvailable, provider.GetData("u", new Item("2202"), new Field("internal_sales1"), null));
                // A field this provider does not define gives NotFound.
                Assert.Equal(CoreResult.NotFound, provider.GetData("u", new Item("1101"), new Field("finrevenues"), null));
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
    public class OuterFieldsProviderTests
    {
        [Fact]
        public void AFieldOfTheDefinitionsTakesItsValuesFromItsCsvFileTimesItsMultiplier()
        {
            string run = TempDir.Make();
            Directory.CreateDirectory(Path.Combine(run, "OuterFields"));
            Directory.CreateDirectory(Path.Combine(run, "DailyData", "Csv"));
            // PE reads pe.csv and scales by 100; Beta reads beta.csv with no multiplier.
            File.WriteAllText(Path.Combine(run, "OuterFields", "OuterFields.ace"),
                "<Fields><Field Symbol='PE' Caption='PE' DataType='System.Double' Source='pe.csv' Multiplier='100'/>" +
                "<Field Symbol='Beta' Caption='Beta' DataType='System.Double' Source='beta.csv'/></Fields>");
            File.WriteAllText(Path.Combine(run, "DailyData", "Csv", "pe.csv"), "seccode,pe\r\n1101,0.125\r\n2202,0.5\r\n");
            // a column named in capitals as the definitions name the field
            File.WriteAllText(Path.Combine(run, "DailyData", "Csv", "beta.csv"), "seccode,Beta\r\n1101,1.5\r\n");
            AceFile.Instance.Init(null, run);
            try
            {
                var provider = new OuterFieldsProvider();
                Assert.True(provider.Initialize(Fake<ICoreServer>.Create()));
                // The CSV files are loaded on this notification, and the values are asserted
                // straight after with no wait.
                provider.OnNotification(CoreResult.csvFilesChangedNotify.ToString());

                // 0.125 times 100 is 12.5; field symbols match regardless of case.
                Assert.Equal(12.5, provider.GetData("u", new Item("1101"), new Field("pe")));
                // A leading underscore still reaches PE: 0.5 times 100 is 50.
                Assert.Equal(50.0, provider.GetData("u", new Item("2202"), new Field("_pe")));
                // With no multiplier the file's value is returned as is.
                Assert.Equal(1.5, provider.GetData("u", new Item("1101"), new Field("beta")));
                // A symbol missing from the definitions gives NotFound.
                Assert.Equal(CoreResult.NotFound, provider.GetData("u", new Item("1101"), new Field("pb")));
            }
            finally
            {
                AceFile.Instance.Init(null);
            }
        }
    }
}
