/*
 * Tests the TalsaDex upgrader against a temporary program folder that the constructor builds anew
 * for each test, with the current directory moved into its Upgrade folder, the test certificate
 * allowed and the log opened under the temporary root. Each test first writes a signed
 * UpgradeFiles.zip with MakePackage. It then runs either an Upgrade joined to the form by
 * NewUpgrade, or a whole form started with command-line arguments. Afterwards it checks the
 * program files, BackUp.zip and the files the run leaves behind. Dispose undoes the shared setup
 * in reverse and deletes the whole tree.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Lanralin.Utils;
using TalsaDex;
using Xunit;
using UpgradeForm = TalsaDex.TalsaDex;

namespace Tests
{
    /// <summary>
    /// A program folder app/ (prog.exe, lib.dll, obsolete.txt) with its upgrade folder app/Upgrade,
    /// where TalsaDex runs. Packages are signed with the self-signed test certificate
    /// data/talsadex-test.pfx, which the tests put on the allowed certificates list.
    /// </summary>
    public class TalsaDexTests : IDisposable
    {
        /// <summary>
        /// Resolved next to the test assembly rather than relative to the current directory,
        /// because the constructor moves the current directory into the temporary tree.
        /// </summary>
        static readonly string Pfx = Path.Combine(Path.GetDirectoryName(typeof(TalsaDexTests).Assembly.Location), "data", "talsadex-test.pfx");
        readonly string m_OldDir = Directory.GetCurrentDirectory();
        /// <summary>
        /// A new Guid for each instance gives every test its own tree, so tests never see each
        /// other's files; the "N" format is 32 hex digits without dashes.
        /// </summary>
        readonly string m_Root = Path.Combine(Path.GetTempPath(), "talsadex-" + Guid.NewGuid().ToString("N"));
        readonly string m_App;
        readonly string m_UpgDir;
        readonly UpgradeForm m_Form;

        public TalsaDexTests()
        {
            m_App = Path.Combine(m_Root, "app");
            m_UpgDir = Path.Combine(m_App, "Upgrade");
            Directory.CreateDirectory(m_UpgDir);
            File.WriteAllText(Path.Combine(m_App, "prog.exe"), "old prog");
            File.WriteAllText(Path.Combine(m_App, "lib.dll"), "old lib");
            File.WriteAllText(Path.Combine(m_App, "obsolete.txt"), "obsolete");
            // Dispose sets the directory back before deleting the tree, so the process is not left
            // inside the folder being removed.
            Directory.SetCurrentDirectory(m_UpgDir);
            // After this, the allowed list holds only the test certificate's hash, read with an
            // empty password; the not-allowed case overwrites it.
            Security.SetAllowedCertificates(Security.GetCertHash(Pfx, ""));
            // The form logs into the folder of the running program (here the test runner's) unless
            // a log is open: the test's own goes into its folder.
            Lanralin.Logger.CloseLogFile();
            Lanralin.Logger.Init(Lanralin.Logger.RenameType.EveryRun, m_Root, "TalsaDex", false);
            // Built with no arguments; most tests only need it as the owner handed to each
            // Upgrade.
            m_Form = new UpgradeForm(new string[0]);
        }

        public void Dispose()
        {
            m_Form.Dispose();
            // Closed before the delete below, because the log file lives under m_Root.
            Lanralin.Logger.CloseLogFile();
            Directory.SetCurrentDirectory(m_OldDir);
            Directory.Delete(m_Root, true);
        }

        string Read(string rel)
        {
            string f = Path.Combine(m_App, rel);
            // A missing file reads as null, so a test can show a deletion with Assert.Null.
            return File.Exists(f) ? File.ReadAllText(f) : null;
        }

        void AssertProgramUnchanged()
        {
            Assert.Equal("old prog", Read("prog.exe"));
            Assert.Equal("old lib", Read("lib.dll"));
            Assert.Equal("obsolete", Read("obsolete.txt"));
        }

        /// <summary>The package's list plus new prog.exe and sub/new.txt, signed.</summary>
        string MakePackage(string list)
        {
            // Create mode needs a file that does not exist yet; each test writes at most one
            // package into its fresh folder.
            string zip = Path.Combine(m_UpgDir, "UpgradeFiles.zip");
            using (ZipArchive a = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                Add(a, "upgfiles.xml", "<files>" + list + "</files>");
                Add(a, "prog.exe", "new prog");
                Add(a, "sub/new.txt", "added");
            }
            // Signed only after the using block has closed the archive, so the signature covers
            // the finished entries.
            Assert.True(Security.SignZipWithCert(zip, Pfx, "", "sign.txt"));
            return zip;
        }

        /// <summary>Joins a new Upgrade to the form the way the form's AfterFormLoad does.</summary>
        Upgrade NewUpgrade()
        {
            Upgrade upg = new Upgrade(m_Form);
            // Sets the private field by name, so renaming m_Upgrade in the form makes this throw.
            typeof(UpgradeForm).GetField("m_Upgrade", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(m_Form, upg);
            return upg;
        }

        static void Add(ZipArchive a, string name, string text)
        {
            // Disposing the writer closes the entry, which Create mode requires before the next
            // CreateEntry.
            using (StreamWriter w = new StreamWriter(a.CreateEntry(name).Open()))
            {
                w.Write(text);
            }
        }

        /// <summary>
        /// prog.exe is replaced, sub/new.txt is added and obsolete.txt is deleted; lib.dll is not
        /// listed and must stay as it was.
        /// </summary>
        const string ReplaceAddDelete = "<file Action='copy' Path='prog.exe'/><file Action='copy' Path='sub/new.txt'/><file Action='del' Path='obsolete.txt'/>";

        [Fact]
        public void UpgradeReplacesAddsAndDeletesFilesAndKeepsTheReplacedOnesInTheBackup()
        {
            MakePackage(ReplaceAddDelete);
            Upgrade upg = NewUpgrade();

            Assert.True(upg.StartUpgrade("prog"), upg.LastErrorMessage);

            Assert.Equal("new prog", Read("prog.exe"));
            Assert.Equal("added", Read("sub/new.txt"));
            Assert.Null(Read("obsolete.txt"));
            Assert.Equal("old lib", Read("lib.dll"));
            Assert.Equal("prog", upg.TargetProgramName);
            using (ZipArchive backup = ZipFile.OpenRead(Path.Combine(m_UpgDir, "BackUp.zip")))
            {
                // Two entries, because only the replaced and the deleted files are backed up;
                // sub/new.txt had no old version.
                Assert.Equal(2, backup.Entries.Count);
                Assert.Equal("old prog", new StreamReader(backup.GetEntry("prog.exe").Open()).ReadToEnd());
                Assert.Equal("obsolete", new StreamReader(backup.GetEntry("obsolete.txt").Open()).ReadToEnd());
            }
            Assert.True(File.Exists(Path.Combine(m_UpgDir, "UpgOutput.xml")));
        }

        [DllImport("libc")]
        static extern int chmod(string path, int mode);

        /// <summary>
        /// A second upgrade of the client: it hands on its own "-lay" (from the first upgrade) with
        /// -upglay. prog.exe is a script that writes the arguments it is started with.
        /// </summary>
        [Fact]
        public void RestartAfterASecondUpgradeHoldsOneLayout()
        {
            // The script writes to args.tmp and then renames it, so args.txt appears only once it
            // is complete and the polling loop never reads half a file.
            File.WriteAllText(Path.Combine(m_App, "prog.exe"), "#!/bin/sh\nprintf '%s\\n' \"$@\" > args.tmp; mv args.tmp args.txt\n");
            // Makes the script executable so it can be started; zero means chmod succeeded.
            Assert.Equal(0, chmod(Path.Combine(m_App, "prog.exe"), 493));
            MakePackage("<file Action='copy' Path='sub/new.txt'/>");
            // -upglay and -lay both name restartlay.ace; the assertion below expects the restarted
            // program to get -lay just once.
            UpgradeForm form = new UpgradeForm(new[] { "-upgrade", "prog", "-heb", "prog", "-upglay", "restartlay.ace", "-debugimg", "-lay", "restartlay.ace" });
            // the success box waits 15 s for its button: closed at once
            Timer close = new Timer { Interval = 200 };
            // Closes at most one TimedMessageBox on each 200 ms tick.
            close.Tick += (s, e) => { foreach (Form f in Application.OpenForms) if (f is TimedMessageBox) { f.Close(); break; } };
            close.Start();
            form.Show();
            string args = Path.Combine(m_App, "args.txt");
            DateTime end = DateTime.Now.AddSeconds(20);
            // Pumps messages on this thread so the form's handlers and the timer run, waiting at
            // most 20 s for the restarted script's output.
            while (!File.Exists(args) && DateTime.Now < end)
            {
                Application.DoEvents();
            }
            close.Dispose();

            Assert.Equal("-debugimg\n-lay\nrestartlay.ace\n", File.ReadAllText(args));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ChangedOrNotAllowedPackageLeavesTheFilesAsTheyWere(bool changeContent)
        {
            string zip = MakePackage(ReplaceAddDelete);
            if (changeContent)
            {
                // Replaces an entry after signing, so the content no longer matches the signature.
                using (ZipArchive a = ZipFile.Open(zip, ZipArchiveMode.Update))
                {
                    a.GetEntry("prog.exe").Delete();
                    Add(a, "prog.exe", "evil prog");
                }
            }
            else
            {
                // A value that is not the test certificate's hash, so the validly signed package
                // comes from a certificate that is not allowed.
                Security.SetAllowedCertificates("0123");
            }
            Upgrade upg = NewUpgrade();

            Assert.False(upg.StartUpgrade("prog"));

            Assert.False(string.IsNullOrEmpty(upg.LastErrorMessage));
            AssertProgramUnchanged();
            // No BackUp.zip shows the package was refused before any file was touched.
            Assert.False(File.Exists(Path.Combine(m_UpgDir, "BackUp.zip")));
        }

        [Fact]
        public void FailedStepPutsTheBackedUpFilesBack()
        {
            // '../outside.txt' points outside the program folder, so this step fails after
            // prog.exe has been copied and obsolete.txt deleted; both must come back.
            MakePackage("<file Action='copy' Path='prog.exe'/><file Action='del' Path='obsolete.txt'/><file Action='copy' Path='../outside.txt'/>");
            Upgrade upg = NewUpgrade();

            Assert.False(upg.StartUpgrade("prog"));

            AssertProgramUnchanged();
            Assert.False(File.Exists(Path.Combine(m_Root, "outside.txt")));
        }

        [DllImport("libc")]
        static extern int setrlimit(int resource, long[] limit);

        [DllImport("libc")]
        static extern IntPtr signal(int sig, IntPtr handler);

        /// <summary>
        /// The backup cannot be zipped when the zip cannot be written (here it is larger than the
        /// files this process may write, RLIMIT_FSIZE, with SIGXFSZ ignored, as on a full disk).
        /// </summary>
        [Fact]
        public void BackupThatCannotBeZippedPutsTheFilesBack()
        {
            // Random bytes barely compress, so backing up two 60000-byte files produces a zip
            // larger than the 100000-byte limit set below.
            byte[] big = new byte[60000];
            new Random(1).NextBytes(big);
            File.WriteAllBytes(Path.Combine(m_App, "prog.exe"), big);
            File.WriteAllBytes(Path.Combine(m_App, "obsolete.txt"), big);
            MakePackage("<file Action='copy' Path='prog.exe'/><file Action='del' Path='obsolete.txt'/>");
            Upgrade upg = NewUpgrade();
            signal(25, (IntPtr)1);
            // Soft limit 100000 bytes, hard limit -1 for no limit; zero means the call succeeded.
            Assert.Equal(0, setrlimit(1, new long[] { 100000, -1 }));
            bool done;
            try
            {
                done = upg.StartUpgrade("prog");
            }
            finally
            {
                // The limit is lifted again even if StartUpgrade throws, so Dispose and later
                // tests can still write files.
                setrlimit(1, new long[] { -1, -1 });
            }

            Assert.False(done);
            Assert.Equal(big, File.ReadAllBytes(Path.Combine(m_App, "prog.exe")));
            Assert.Equal(big, File.ReadAllBytes(Path.Combine(m_App, "obsolete.txt")));
        }

        [Fact]
        public void DowngradeIsRefused()
        {
            MakePackage(ReplaceAddDelete);
            // -service keeps the error box from waiting for a click.
            UpgradeForm form = new UpgradeForm(new[] { "-downgrade", "prog", "-service", ".", "none" });
            // The form is expected to refuse the downgrade and dispose of itself; the loop waits
            // up to 20 s for that.
            form.Show();
            DateTime end = DateTime.Now.AddSeconds(20);
            while (!form.IsDisposed && DateTime.Now < end)
            {
                Application.DoEvents();
            }

            Assert.True(form.IsDisposed);
            AssertProgramUnchanged();
            Assert.False(File.Exists(Path.Combine(m_UpgDir, "BackUp.zip")));
        }
    }
}
