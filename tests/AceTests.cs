using System;
using System.IO;
using System.IO.Compression;
using Lanralin;
using Solvelin.Ace.UI;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The client (004): its upgrade manager's rules. Packages come to a download folder as the
    /// core hands them on; the manager works in the Upgrade folder beside the program.
    /// </summary>
    public class AceTests : IDisposable
    {
        readonly string m_Down = Path.Combine(Path.GetTempPath(), "acedown-" + Guid.NewGuid().ToString("N"));
        readonly AceUpgradeManager m_Upgrade = AceUpgradeManager.Instance;

        public AceTests()
        {
            Directory.CreateDirectory(m_Down);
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
            string file = Path.Combine(m_Down, "m20zupg.zip");
            using (ZipArchive a = ZipFile.Open(file, ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(a.CreateEntry("info.dat").Open()))
                    w.Write(info);
                using (var w = new StreamWriter(a.CreateEntry("UpgradeFiles.zip").Open()))
                    w.Write("files");
            }
            return file;
        }

        [Fact]
        public void UpgradePackageForOtherVersionsIsLeftAndNotNewAgainUntilANewerOneComes()
        {
            string package = MakeUpgradePackage("<upgrade><version MinimumVersion='99.0'/></upgrade>");
            m_Upgrade.Initialize("AceClient", m_Down, "m20zupg.zip", new AceRestartHelper());
            Assert.False(m_Upgrade.IsAfterUpgrade);
            Assert.True(m_Upgrade.NeedUpgrade());

            m_Upgrade.StartListenToNewUpgFiles();

            Assert.False(m_Upgrade.IsOnUpgrade);
            Assert.True(File.Exists(Path.Combine(m_Upgrade.UpgradeFolder, "info.dat")));
            Assert.False(m_Upgrade.NeedUpgrade());
            File.SetLastWriteTime(package, File.GetLastWriteTime(package).AddMinutes(2));
            Assert.True(m_Upgrade.NeedUpgrade());
        }

        [Fact]
        public void AfterAnUpgradeTheWaitingPackageIsNotTakenAndIsStoredAsDone()
        {
            MakeUpgradePackage("<upgrade><version/></upgrade>");
            Directory.CreateDirectory(m_Upgrade.UpgradeFolder);
            string output = Path.Combine(m_Upgrade.UpgradeFolder, "UpgOutput.xml");
            File.WriteAllText(output, "<upgrade><version OldVersion='5.1' NewVersion='5.2'/></upgrade>");

            m_Upgrade.Initialize("AceClient", m_Down, "m20zupg.zip", new AceRestartHelper());

            Assert.True(m_Upgrade.IsAfterUpgrade);
            Assert.Equal("5.2", m_Upgrade.NewVersion);
            Assert.False(File.Exists(output));
            m_Upgrade.StartListenToNewUpgFiles();
            Assert.False(File.Exists(Path.Combine(m_Upgrade.UpgradeFolder, "info.dat")));
            m_Upgrade.UpdateAceOptions();
            Assert.False(m_Upgrade.IsAfterUpgrade);
            Assert.False(m_Upgrade.NeedUpgrade());
        }
    }
}
