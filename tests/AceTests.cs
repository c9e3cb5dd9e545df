/*
 * Tests the client's upgrade manager, a subclass hook that puts off an upgrade, the client
 * program's login against a local listener, and the auto-save manager with its options dialog.
 * Each class builds its own temporary folders and removes them in Dispose or in a finally block.
 * AceTests works on the AceUpgradeManager singleton, so its constructor and Dispose wipe the
 * Upgrade folder to keep tests independent. The login tests run the client as a separate process
 * and poll the requests that a background thread records. The auto-save tests put a mock into the
 * static MziGui.Application and restore the old one afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Lanralin;
using Moq;
using Solvelin.Ace;
using Solvelin.Ace.UI;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The client: its upgrade manager's rules. Packages come to a download folder as the
    /// core hands them on; the manager works in the Upgrade folder beside the program.
    /// </summary>
    public class AceTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own uniquely named
        /// download folder.
        /// </summary>
        readonly string m_Down = Path.Combine(Path.GetTempPath(), "acedown-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The singleton carries over from test to test, so an Upgrade folder left by one test
        /// would be seen by the next Initialize.
        /// </summary>
        readonly AceUpgradeManager m_Upgrade = AceUpgradeManager.Instance;

        public AceTests()
        {
            Directory.CreateDirectory(m_Down);
            // Removes an Upgrade folder left by an earlier run, so Initialize finds no old
            // info.dat or UpgOutput.xml.
            if (Directory.Exists(m_Upgrade.UpgradeFolder))
                Directory.Delete(m_Upgrade.UpgradeFolder, true);
        }

        public void Dispose()
        {
            m_Upgrade.Cleanup();
            Directory.Delete(m_Down, true);
            if (Directory.Exists(m_Upgrade.UpgradeFolder))
                Directory.Delete(m_Upgrade.UpgradeFolder, true);
        }

        /// <summary>An upgrade package m20zupg.zip: info.dat and its (unsigned) files.</summary>
        string MakeUpgradePackage(string info)
        {
            // Each test passes this same name to Initialize as the package to look for.
            string file = Path.Combine(m_Down, "m20zupg.zip");
            using (ZipArchive a = ZipFile.Open(file, ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(a.CreateEntry("info.dat").Open()))
                    w.Write(info);
                // UpgradeFiles.zip holds plain text here; the assertions look only at info.dat and
                // the manager's flags.
                using (var w = new StreamWriter(a.CreateEntry("UpgradeFiles.zip").Open()))
                    w.Write("files");
            }
            return file;
        }

        [Fact]
        public void UpgradePackageForOtherVersionsIsLeftAndNotNewAgainUntilANewerOneComes()
        {
            // The package asks for MinimumVersion 99.0, yet NeedUpgrade is still true before
            // listening starts; what changes is that no upgrade gets under way.
            string package = MakeUpgradePackage("<upgrade><version MinimumVersion='99.0'/></upgrade>");
            m_Upgrade.Initialize("AceClient", m_Down, "m20zupg.zip", new AceRestartHelper());
            Assert.False(m_Upgrade.IsAfterUpgrade);
            Assert.True(m_Upgrade.NeedUpgrade());

            // As the next asserts show, listening extracts info.dat into UpgradeFolder, leaves
            // IsOnUpgrade false and marks this package as no longer new.
            m_Upgrade.StartListenToNewUpgFiles();

            Assert.False(m_Upgrade.IsOnUpgrade);
            Assert.True(File.Exists(Path.Combine(m_Upgrade.UpgradeFolder, "info.dat")));
            Assert.False(m_Upgrade.NeedUpgrade());
            // Only the last-write time changes, two minutes later, and that alone makes the same
            // package count as new again.
            File.SetLastWriteTime(package, File.GetLastWriteTime(package).AddMinutes(2));
            Assert.True(m_Upgrade.NeedUpgrade());
        }

        [Fact]
        public void AfterAnUpgradeTheWaitingPackageIsNotTakenAndIsStoredAsDone()
        {
            MakeUpgradePackage("<upgrade><version/></upgrade>");
            // A UpgOutput.xml already in the Upgrade folder before Initialize is what makes the
            // manager report that an upgrade has just run, from 5.1 to 5.2.
            Directory.CreateDirectory(m_Upgrade.UpgradeFolder);
            string output = Path.Combine(m_Upgrade.UpgradeFolder, "UpgOutput.xml");
            File.WriteAllText(output, "<upgrade><version OldVersion='5.1' NewVersion='5.2'/></upgrade>");

            m_Upgrade.Initialize("AceClient", m_Down, "m20zupg.zip", new AceRestartHelper());

            // Initialize reads NewVersion from the output file and then deletes it, so the
            // after-upgrade state is reported only once.
            Assert.True(m_Upgrade.IsAfterUpgrade);
            Assert.Equal("5.2", m_Upgrade.NewVersion);
            Assert.False(File.Exists(output));
            // Right after an upgrade the waiting package is not taken: no info.dat is extracted
            // from it.
            m_Upgrade.StartListenToNewUpgFiles();
            Assert.False(File.Exists(Path.Combine(m_Upgrade.UpgradeFolder, "info.dat")));
            // UpdateAceOptions ends the after-upgrade state, and the package that was waiting is
            // then stored as done, so NeedUpgrade stays false.
            m_Upgrade.UpdateAceOptions();
            Assert.False(m_Upgrade.IsAfterUpgrade);
            Assert.False(m_Upgrade.NeedUpgrade());
        }
    }

    /// <summary>
    /// The upgrade manager's base, with a subclass whose hook puts off an upgrade ready to be performed.
    /// </summary>
    public class UpgradeManagerTests
    {
        /// <summary>
        /// Returning false from the hook refuses the upgrade at its last step, after the package
        /// has been read.
        /// </summary>
        class PuttingOffUpgradeManager : UpgradeManager
        {
            public override bool OnBeforePerformUpgrade() { return false; }
        }

        [Fact]
        public void AnUpgradePutOffBeforeItIsPerformedIsNoLongerUnderWay()
        {
            // The base manager is created here rather than taken as a singleton, so the test
            // deletes its UpgradeFolder itself in finally.
            string down = TempDir.Make();
            using (ZipArchive a = ZipFile.Open(Path.Combine(down, "m20zupg.zip"), ZipArchiveMode.Create))
            using (var w = new StreamWriter(a.CreateEntry("info.dat").Open()))
                w.Write("<upgrade><version/></upgrade>");
            var upgrade = new PuttingOffUpgradeManager();
            try
            {
                upgrade.Initialize("AceClient", down, "m20zupg.zip");
                // HandleUpgrade still extracts info.dat, but because the hook refused, IsOnUpgrade
                // is false afterwards.
                upgrade.HandleUpgrade();
                Assert.True(File.Exists(Path.Combine(upgrade.UpgradeFolder, "info.dat")));
                Assert.False(upgrade.IsOnUpgrade);
            }
            finally
            {
                upgrade.Cleanup();
                Directory.Delete(upgrade.UpgradeFolder, true);
            }
        }
    }

    /// <summary>
    /// The client program's login: it is started (bin/Ace/AceClient.exe, its own user folder) with the
    /// dealer at a local listener that records what the client asks (its core hub's address, the
    /// "corehubdns" of the saved services). The client checks the address first; with a saved user
    /// it then logs in, without one it asks in the connection dialog (FindCoreUrl), which no one
    /// answers here.
    /// </summary>
    public class AceLoginTests : IDisposable
    {
        readonly string m_Home = Path.Combine(Path.GetTempPath(), "acehome-" + Guid.NewGuid().ToString("N"));
        readonly HttpListener m_Dealer = new HttpListener();
        readonly List<string> m_Requests = new List<string>();
        readonly int m_Port;
        Process m_Client;

        public AceLoginTests()
        {
            // Binding to port 0 lets the system pick a free port, which is read and released so
            // the HttpListener can listen on it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            m_Port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            m_Dealer.Prefixes.Add("http://127.0.0.1:" + m_Port + "/");
            m_Dealer.Start();
            // A background thread does not keep the test process alive once the tests end.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Records each request as "method path body" under the lock, answers /ext/version with a
        /// version and every other path with a user-not-found error, and ends when Stop makes
        /// GetContext throw.
        /// </summary>
        void Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext ctx = m_Dealer.GetContext();
                    string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                    lock (m_Requests)
                        m_Requests.Add(ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath + " " + body);
                    // The error reply means a login is recorded but never succeeds, so the tests
                    // check only what the client sends.
                    string reply = ctx.Request.Url.AbsolutePath == "/ext/version" ? "{\"version\":\"8.1.0\"}" : "{\"error\":\"usernotexist\"}";
                    byte[] b = Encoding.UTF8.GetBytes(reply);
                    ctx.Response.OutputStream.Write(b, 0, b.Length);
                    ctx.Response.Close();
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        public void Dispose()
        {
            // Only a client that is still running is killed, and the wait for it is capped at ten
            // seconds before the listener stops and the home folder is deleted.
            if (m_Client != null && !m_Client.HasExited)
            {
                m_Client.Kill();
                m_Client.WaitForExit(10000);
            }
            m_Dealer.Stop();
            Directory.Delete(m_Home, true);
        }

        void StartClient(string options)
        {
            // HOME and XDG_CONFIG_HOME point at the temporary home, so the client reads the
            // options.ace written here instead of the real user's files.
            string dir = Path.Combine(m_Home, "AceClientZ");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "options.ace"), options);
            // The client is looked for in an Ace folder beside the folder that holds the test
            // assembly.
            string aceDir = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(AceLoginTests).Assembly.Location), "..", "Ace"));
            var psi = new ProcessStartInfo("mono", "AceClient.exe") { WorkingDirectory = aceDir, UseShellExecute = false };
            psi.EnvironmentVariables["HOME"] = m_Home;
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = m_Home;
            // MONO_IOMAP=all makes Mono ignore differences of case and path separator in the
            // client's file names.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            m_Client = Process.Start(psi);
        }

        /// <summary>Waits for a request the dealer got; null when none came in time.</summary>
        string WaitFor(string start, int seconds)
        {
            // Polls every 100 ms, so seconds * 10 tries take about that many seconds; 90 gives 900
            // tries. It returns the first matching request recorded so far, even one that came in
            // before the call.
            for (int i = 0; i < seconds * 10; i++)
            {
                lock (m_Requests)
                {
                    string r = m_Requests.FirstOrDefault(q => q.StartsWith(start));
                    if (r != null)
                        return r;
                }
                Thread.Sleep(100);
            }
            return null;
        }

        string Services
        {
            // corehubdns names the dealer's own host and port, so the client's address check
            // reaches this listener; core uses the same port over net.tcp.
            get { return "corehubdns:127.0.0.1:" + m_Port + ", core:!net.tcp://localhost:" + m_Port; }
        }

        [Fact]
        public void SavedUserLogsInToTheDealerWithoutTheDialog()
        {
            // The password is saved encoded, and the login body must carry it plainly, so the
            // client decodes it before it posts.
            StartClient("<Solvelin.Ace.UI.AceApplicationOptions IISUrl='dealer' UserId='demo' Password='" +
                FensaVio.Misc.XorStringWithPassword("demo") + "' OverrideServices='" + Services + "' />");

            // 90 seconds leave room for the client to start up before it makes the address check.
            Assert.NotNull(WaitFor("HEAD /", 90));
            string login = WaitFor("POST /ext/login", 30);
            Assert.NotNull(login);
            Assert.Contains("username=demo&password=demo", login);
        }

        [Fact]
        public void WithoutASavedUserTheConnectionDialogAsksAndNoLoginIsMade()
        {
            StartClient("<Solvelin.Ace.UI.AceApplicationOptions OverrideServices='" + Services + "' />");

            Assert.NotNull(WaitFor("HEAD /", 90));
            // No login POST within five seconds while the client keeps running shows that it waits
            // at the connection dialog.
            Assert.Null(WaitFor("POST /ext/login", 5));
            Assert.False(m_Client.HasExited);
        }
    }

    /// <summary>
    /// The auto-save of the controls' data and its dialog, with the window framework's application
    /// played by a mock (draw styles, events).
    /// </summary>
    public class AceAutoSaveTests : IDisposable
    {
        readonly string m_Folder = Path.Combine(Path.GetTempPath(), "aceautosave-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// MziGui.Application is static, so the old application is kept and put back in Dispose.
        /// </summary>
        readonly IApplication m_OldApp = MziGui.Application;

        public AceAutoSaveTests()
        {
            Directory.CreateDirectory(m_Folder);
            var app = new Mock<IApplication>();
            // Both GetDrawStyle overloads are set up, so controls get a DrawStyle whichever
            // argument they pass.
            app.Setup(a => a.GetDrawStyle(It.IsAny<string>())).Returns(new DrawStyle());
            app.Setup(a => a.GetDrawStyle(It.IsAny<object>())).Returns(new DrawStyle());
            MziGui.Application = app.Object;
        }

        public void Dispose()
        {
            MziGui.Application = m_OldApp;
            Directory.Delete(m_Folder, true);
        }

        [Fact]
        public void ControlsAreSavedInTheRangeEveryIntervalOnTheDaysChosen()
        {
            // Saves on Mondays between 9:00 and 17:00, at most once every 30 minutes.
            var options = new AutoSaveOptions
            {
                SaveDay = AutoSaveDay.Monday,
                StartTime = new DateTime(2024, 1, 1, 9, 0, 0),
                EndTime = new DateTime(2024, 1, 1, 17, 0, 0),
                Interval = new TimeSpan(0, 30, 0),
                AutoSaveFolder = m_Folder,
            };
            AutoSaveManager.Instance.Initialize(options);
            var saved = new List<string>();
            var grid = new Mock<IMziControl>();
            grid.Setup(c => c.Caption).Returns("grid");
            // As<IAutoSaveControl> adds the auto-save interface to the same mock, and every CSV
            // path handed to SaveToCSVFile is collected in saved.
            grid.As<IAutoSaveControl>().Setup(s => s.SaveToCSVFile(It.IsAny<string>())).Returns(true).Callback<string>(saved.Add);
            // LoadedControls belongs to the shared controls manager, so the grid is removed in
            // finally to keep it from reaching other tests.
            MziControlCollection loaded = AceControlsManager.Instance.LoadedControls;
            loaded.Add(grid.Object);
            try
            {
                DateTime monday = new DateTime(2024, 6, 3);
                // Traced on one Monday: 8:00 is before the range (false), 10:00 saves (true),
                // 10:20 is only 20 minutes later (false), 10:30 completes the interval (true),
                // 18:00 is after the range (false), and 11:00 on Tuesday is the wrong day (false).
                Assert.False(AutoSaveManager.Instance.DoAutoSave(monday.AddHours(8)));
                Assert.True(AutoSaveManager.Instance.DoAutoSave(monday.AddHours(10)));
                Assert.False(AutoSaveManager.Instance.DoAutoSave(monday.AddHours(10).AddMinutes(20)));
                Assert.True(AutoSaveManager.Instance.DoAutoSave(monday.AddHours(10).AddMinutes(30)));
                Assert.False(AutoSaveManager.Instance.DoAutoSave(monday.AddHours(18)));
                Assert.False(AutoSaveManager.Instance.DoAutoSave(monday.AddDays(1).AddHours(11)));
            }
            finally
            {
                loaded.Remove(grid.Object);
            }
            // The two saves both go to the caption plus ".csv" in the folder, and each one is
            // preceded by OnBeforeAutoSave.
            Assert.Equal(new[] { Path.Combine(m_Folder, "grid.csv"), Path.Combine(m_Folder, "grid.csv") }, saved.ToArray());
            grid.As<IAutoSaveControl>().Verify(s => s.OnBeforeAutoSave(), Times.Exactly(2));
        }

        /// <summary>
        /// Reads a private instance field by name; if the name is wrong, GetField returns null and
        /// the call throws.
        /// </summary>
        static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        [Fact]
        public void AutoSaveDialogRefusesAFolderThatIsNotThereAndKeepsTheOptions()
        {
            var options = new AutoSaveOptions { AutoSaveFolder = m_Folder };
            string box = null;
            // Polls up to 300 times at 100 ms (about 30 s) for a visible message form with the
            // dialog's title that is not the dialog itself. It joins that form's private string
            // fields into box and closes the form through Invoke, on the thread that owns it.
            var closer = new Thread(() =>
            {
                for (int i = 0; i < 300 && box == null; i++)
                {
                    Thread.Sleep(100);
                    Form f = null;
                    // OpenForms can change while another thread enumerates it, which throws
                    // InvalidOperationException; the loop then simply tries again.
                    try { f = Application.OpenForms.Cast<Form>().FirstOrDefault(o => o.Visible && o.IsHandleCreated && o.Text == "שמירה אוטומטית" && !(o is AutoSaveOptConf)); }
                    catch (InvalidOperationException) { }
                    if (f == null)
                        continue;
                    box = string.Join(" ", f.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                        .Where(x => x.FieldType == typeof(string)).Select(x => x.GetValue(f) as string));
                    f.Invoke(f.Close);
                }
            }) { IsBackground = true };
            using (var dlg = new AutoSaveOptConf { Options = options })
            {
                dlg.Shown += (s, e) =>
                {
                    // The closer is started before the click, because OK with a folder that does
                    // not exist shows a modal message that blocks until the closer shuts it.
                    Field<TextBox>(dlg, "m_OutFolderText").Text = Path.Combine(m_Folder, "none");
                    closer.Start();
                    Field<Button>(dlg, "m_OkButton").PerformClick();
                    dlg.Close();
                };
                dlg.ShowDialog();
                Assert.NotEqual(DialogResult.OK, dlg.DialogResult);
            }
            // The 35-second wait is longer than the closer's roughly 30 seconds of polling.
            closer.Join(35000);
            Assert.Contains("מחיצת שמירה לא קיימת", box);
            // After the refusal the options object still holds the original folder.
            Assert.Equal(m_Folder, options.AutoSaveFolder);
        }
    }
}
