/*
 * Tests the base layer: Logger's file levels and renaming, DateTimeParser, TbcBufWriter's record
 * layout, Args option parsing, bat variable expansion, AceFile's lookup order, Mailer against a
 * local SMTP loop, and the SQLite query executer. Logger, Args, AceFile and the query executer
 * keep static or singleton state. The tests therefore reset that state before they use it
 * (CloseLogFile, Clear) or afterwards in finally (Init(null)). TempDir gives each test a uniquely
 * named folder, and these folders are not deleted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Lanralin;
using Solvelin.CSL;
using Xunit;

namespace Tests
{
    static class TempDir
    {
        /// <summary>
        /// Creates a new uniquely named folder under the temp path on each call.
        /// </summary>
        public static string Make()
        {
            string dir = Path.Combine(Path.GetTempPath(), "acetest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public class LoggerTests
    {
        [Fact]
        public void FileGetsOnlyTheLevelsOfFileVerbosity()
        {
            string dir = TempDir.Make();
            Logger.CloseLogFile(); // another test may have left the logger initialized; Init then keeps its file
            // At Warning verbosity the info line is dropped, while the warning and the error are
            // written with their level tags.
            Logger.FileVerbosity = SourceLevels.Warning;
            Logger.Init(Logger.RenameType.EveryDay, dir, "app", false);
            try
            {
                Logger.WriteInfo("info line");
                Logger.WriteWarning("warning {0}", 7);
                // A message with braces and no arguments must be written unchanged, not treated as
                // a format string.
                Logger.WriteError("error with {braces}");
            }
            finally
            {
                Logger.CloseLogFile();
                // Puts back Information, so later tests that log still get their info lines in the
                // file.
                Logger.FileVerbosity = SourceLevels.Information;
            }
            // With EveryDay the name is the base name, an underscore, today's date as yyyyMMdd and
            // ".log", under the given folder.
            Assert.Equal(Path.Combine(dir, "app_" + DateTime.Now.ToString("yyyyMMdd") + ".log"), Logger.LogFileName);
            string text = File.ReadAllText(Logger.LogFileName);
            Assert.DoesNotContain("info line", text);
            Assert.Contains("[W] warning 7", text);
            Assert.Contains("[E] error with {braces}", text);
        }

        [Fact]
        public void BeforeFileNameMovesTheEarlierRunsFileAside()
        {
            string dir = TempDir.Make();
            string log = Path.Combine(dir, "out.log");
            File.WriteAllText(log, "earlier run\n");
            Logger.CloseLogFile();
            // BeforeFileName moves the earlier out.log aside under another out*.log name, so this
            // run writes a fresh out.log and two matching files remain.
            Logger.Init(Logger.RenameType.BeforeFileName, dir, "out", false);
            try
            {
                Logger.WriteInfo("this run");
            }
            finally
            {
                Logger.CloseLogFile();
            }
            Assert.Equal(log, Logger.LogFileName);
            Assert.DoesNotContain("earlier run", File.ReadAllText(log));
            Assert.Equal(2, Directory.GetFiles(dir, "out*.log").Length);
        }
    }

    public class DateTimeParserTests
    {
        [Fact]
        public void ParsesTheListedFormats()
        {
            DateTime dt;
            Assert.True(DateTimeParser.TryParseExact("31/12/2023", out dt));
            Assert.Equal(new DateTime(2023, 12, 31), dt);
            // Besides dd/MM/yyyy, "HH:mm dd.MM.yy" is read: 14:05 on the date 31.12.23.
            Assert.True(DateTimeParser.TryParseExact("14:05 31.12.23", out dt));
            Assert.Equal(new DateTime(2023, 12, 31, 14, 5, 0), dt);
        }

        [Fact]
        public void TwoDigitYearsFallIn1970To2069()
        {
            // A two-digit year of 69 becomes 2069 and 70 becomes 1970, so the window runs from
            // 1970 to 2069.
            Assert.Equal(2069, DateTimeParser.ToDateTime("05/03/69").Year);
            Assert.Equal(1970, DateTimeParser.ToDateTime("05/03/70").Year);
        }

        [Fact]
        public void ToDateTimeGivesMinValueForWhatItCannotRead()
        {
            // A year-first string with month 31 and a plain int both give MinValue, but a double
            // is read as an OLE Automation date and comes back whole.
            Assert.Equal(DateTime.MinValue, DateTimeParser.ToDateTime("2023-31-12"));
            Assert.Equal(DateTime.MinValue, DateTimeParser.ToDateTime(5));
            Assert.Equal(new DateTime(2000, 1, 1), DateTimeParser.ToDateTime(new DateTime(2000, 1, 1).ToOADate()));
        }
    }

    public class TbcBufWriterTests
    {
        // The layout TbufFile reads: 126-byte records, the first int the record index xor 0xCEACBEEF.
        [Fact]
        public void WritesRecordsOfTheTBufJournalLayout()
        {
            string file = Path.Combine(TempDir.Make(), "tbuf.dat");
            // The file ends up holding one record at index 0 besides the data record, which is why
            // the data is read at offset 126.
            TbcBufWriter.InitFile(DateTime.Now.AddHours(2), file, true);
            try
            {
                var rec = new TbcRec { secCode = 70200001, TransKind = TbcTransKind.CBT_TVSE_DATA };
                // Twenty-three BVK_LRATE values, 0 to 22, are added to one record. The asserts
                // find a value count of 1 holding 22, so repeated kinds collapse into one slot and
                // the last value is kept.
                for (int i = 0; i < 23; i++)
                    rec.Values.Add(new System.Collections.Generic.KeyValuePair<BrValKind, int>(BrValKind.BVK_LRATE, BrUtil.dtosv(i)));
                TbcBufWriter.SendBrec(rec);
            }
            finally
            {
                TbcBufWriter.EndFile();
            }
            byte[] b = File.ReadAllBytes(file);
            Assert.Equal(2 * 126, b.Length);
            // In record 1 the asserts read the index xor the constant at offset 0, secCode at +8,
            // the kind as a short at +12, the value count at +14, the value's kind byte at +16 and
            // its int value at +17.
            Assert.Equal(1 ^ unchecked((int)0xCEACBEEF), BitConverter.ToInt32(b, 126));
            Assert.Equal(70200001, BitConverter.ToInt32(b, 126 + 8));
            Assert.Equal((short)TbcTransKind.CBT_TVSE_DATA, BitConverter.ToInt16(b, 126 + 12));
            Assert.Equal(1, BitConverter.ToInt16(b, 126 + 14));
            Assert.Equal((byte)BrValKind.BVK_LRATE, b[126 + 16]);
            Assert.Equal(22.0, BrUtil.svtod(BitConverter.ToInt32(b, 126 + 17)));
        }
    }

    public class ArgsTests
    {
        /// <summary>
        /// Entries are separated by ';', spaces around them are allowed, and ":s" marks an option
        /// that takes the next word as a string value.
        /// </summary>
        const string Oplist = "-?; -do ; -out :s; -debug; -sheet :s ; -cell :s; -dir :s;";

        static string Parse(params string[] argv)
        {
            // Opt and List are static, so they are emptied before each parse.
            Args.Opt.Clear();
            Args.List.Clear();
            return Args.TryProcessOptions(argv, Oplist);
        }

        [Fact]
        public void OptionsComeBeforeTheFilesAndTakeTheirValuesFromTheNextWord()
        {
            // -out takes the next word as its value. Once "in.xls", the first plain word, is seen,
            // the words after it go to List even when they look like options, such as "-cell". A
            // null return means success.
            Assert.Null(Parse("-do", "-out", "x-ToAce.xlsx", "-debug", "in.xls", "-cell"));
            Assert.True(Args.bopt("-do"));
            Assert.True(Args.bopt("-debug"));
            Assert.False(Args.bopt("-dir"));
            Assert.Equal("x-ToAce.xlsx", Args.Opt["-out"]);
            Assert.Equal(new[] { "in.xls", "-cell" }, Args.List.Cast<string>());
        }

        [Fact]
        public void AnUnknownOptionIsRefused()
        {
            // TryProcessOptions reports an unknown option by returning a message rather than by
            // throwing.
            Assert.Equal("bad option: -zip", Parse("-do", "-zip", "in.xls"));
        }

        [Fact]
        public void AValueOptionAtTheEndLacksItsValue()
        {
            Assert.Equal("bad or missing parm for -out", Parse("-out"));
            // ProcessOptions throws in the same case in which TryProcessOptions returns the
            // message.
            Assert.Throws<Exception>(() => Args.ProcessOptions(new[] { "-sheet" }, Oplist));
        }
    }

    public class BatTests
    {
        [Fact]
        public void AVariableThatIsNotSetReadsAsEmpty()
        {
            Logger.CloseLogFile();
            // The logger is opened on a fresh folder before bat is used and closed after it.
            Logger.Init(Logger.RenameType.EveryDay, TempDir.Make(), "bat", false);
            try
            {
                // An environment variable that is not set expands to an empty string rather than
                // staying as %name%.
                Assert.Equal("", new Lanralin.Utils.bat().Val("%no_such_var%"));
            }
            finally
            {
                Logger.CloseLogFile();
            }
        }
    }

    public class AceFileTests
    {
        [Fact]
        public void UserFilesComeBeforeTheSharedUserFolderAndTheBuiltInOne()
        {
            // a.ace is put in all three places, b.ace in the shared and built-in folders, and
            // c.ace only in the built-in one, so each lookup shows one step of the order.
            string run = TempDir.Make(), user = TempDir.Make();
            Directory.CreateDirectory(Path.Combine(run, "ApplicationData", "Layouts"));
            Directory.CreateDirectory(Path.Combine(user, "Users", "bob", "Layouts"));
            Directory.CreateDirectory(Path.Combine(user, "Layouts"));
            foreach (string f in new[] { "a.ace", "b.ace", "c.ace" })
                File.WriteAllText(Path.Combine(run, "ApplicationData", "Layouts", f), "sys");
            File.WriteAllText(Path.Combine(user, "Layouts", "a.ace"), "shared");
            File.WriteAllText(Path.Combine(user, "Layouts", "b.ace"), "shared");
            File.WriteAllText(Path.Combine(user, "Users", "bob", "Layouts", "a.ace"), "bob");
            try
            {
                AceFile.Instance.Init(user, run);
                // The user name x!bob!y still finds bob's own file.
                Assert.Equal(Path.Combine(user, "Users", "bob", "Layouts", "a.ace"), AceFile.Instance.GetFile("x!bob!y", "Layouts", "a.ace"));
                Assert.Equal(Path.Combine(user, "Layouts", "b.ace"), AceFile.Instance.GetFile("bob", "Layouts", "b.ace"));
                // FindFile takes the file name and the subfolder in the opposite order from
                // GetFile, and gives the same result.
                Assert.Equal(Path.Combine(user, "Layouts", "b.ace"), AceFile.Instance.FindFile("bob", "b.ace", "Layouts"));
                Assert.Equal(Path.Combine(run, "ApplicationData", "Layouts", "c.ace"), AceFile.Instance.GetFile("bob", "Layouts", "c.ace"));
                // GetUserNameFile looks only in the user's own folder, so it gives null although
                // the shared folder has b.ace.
                Assert.Null(AceFile.Instance.GetUserNameFile("bob", "Layouts", "b.ace"));
            }
            finally
            {
                // Init(null) resets the singleton, so later tests do not inherit these folders.
                AceFile.Instance.Init(null);
            }
        }

        [Fact]
        public void WritesGoUnderTheUserFolderAndNeverIntoTheBuiltInOne()
        {
            string run = TempDir.Make(), user = TempDir.Make();
            try
            {
                AceFile.Instance.Init(user, run);
                // A relative name goes under Users and then the user's name; a path into the
                // built-in ApplicationData throws AceException; with no user folder the write path
                // is null.
                Assert.Equal(Path.Combine(user, "Users", "bob", "x.ace"), AceFile.Instance.GetFilePathForWrite("bob", "x.ace"));
                Assert.Throws<AceException>(() => AceFile.Instance.GetFilePathForWrite("bob", Path.Combine(run, "ApplicationData", "x.ace")));
                AceFile.Instance.Init(null, run);
                Assert.Null(AceFile.Instance.GetFilePathForWrite("bob", "x.ace"));
            }
            finally
            {
                AceFile.Instance.Init(null);
            }
        }
    }

    public class MailerTests
    {
        [Fact]
        public void AMailWithoutAUserGoesOutWithItsAttachment()
        {
            string file = Path.Combine(TempDir.Make(), "Layout.ace");
            File.WriteAllText(file, "<layout/>");
            // an SMTP server on this machine that takes one mail and keeps what it was sent
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var got = new System.Text.StringBuilder();
            var server = new System.Threading.Thread(() =>
            {
                try
                {
                    using (var client = listener.AcceptTcpClient())
                    using (var reader = new StreamReader(client.GetStream()))
                    using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
                    {
                        // Greets with 220, answers each command with 250 and DATA with 354, then
                        // takes lines until "." and answers 250; QUIT gets 221 and ends the loop.
                        // Every line received is kept in got.
                        writer.WriteLine("220 test");
                        bool data = false;
                        for (string line; (line = reader.ReadLine()) != null; )
                        {
                            got.AppendLine(line);
                            if (data && line == ".") { data = false; writer.WriteLine("250 ok"); }
                            else if (data) continue;
                            else if (line.StartsWith("DATA")) { data = true; writer.WriteLine("354 go on"); }
                            else if (line.StartsWith("QUIT")) { writer.WriteLine("221 bye"); break; }
                            else writer.WriteLine("250 ok");
                        }
                    }
                }
                catch (IOException) { }   // the client went away; what it sent is kept
            });
            server.Start();

            // An empty second argument and a null third send the mail without AUTH, which the
            // asserts check.
            var mailer = new Lanralin.Utils.Mailer("127.0.0.1", "", null);
            // The port is set after construction to the one the listener was given.
            mailer.SmtpClient.Port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            mailer.Send("trader@mail.example", "desk@mail.example", "Layout.ace", "the layout", new[] { file });
            // A finished server thread shows that the mailer completed the exchange, or closed the
            // connection, within ten seconds.
            Assert.True(server.Join(10000));
            listener.Stop();

            string mail = got.ToString();
            Assert.Contains("RCPT TO:<desk@mail.example>", mail);
            Assert.DoesNotContain("AUTH", mail);
            Assert.Contains("filename=Layout.ace", mail);
            // The attachment must appear as the base64 of the file's UTF-8 bytes.
            Assert.Contains(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("<layout/>")), mail);
        }
    }

    public class LanralinDbQueryExecuterTests
    {
        [Fact]
        public void RunsOnlySelectQueriesOnASQLiteFile()
        {
            string file = Path.Combine(TempDir.Make(), "aocday.db");
            using (var c = new System.Data.SQLite.SQLiteConnection("data source=" + file))
            {
                c.Open();
                // Two rows, 3 and 7, so GetLastPackage is expected to give 7, the last and the
                // largest.
                using (var cmd = new System.Data.SQLite.SQLiteCommand("create table Packages(updid int); insert into Packages values (3), (7);", c))
                    cmd.ExecuteNonQuery();
            }
            Lanralin.Core.LanralinDbQueryExecuter.SetConnectionString("aocday", "data source=" + file);
            Assert.Equal(7, Lanralin.Core.LanralinDbQueryExecuter.GetLastPackage("aocday"));
            string error;
            // A delete is refused: the result is null and the error says "illegal query".
            Assert.Null(Lanralin.Core.LanralinDbQueryExecuter.ExecuteQuery("aocday", "delete from Packages", out error));
            Assert.Equal("illegal query", error);
        }
    }
}
