/*
 * Tests the machine-check form and its single checks by setting the shared Settings.Default to
 * chosen values and reading the results. Set keeps each setting's value from before the test, and
 * Dispose writes those values back after the test. The form runs silently and reports through
 * ReturnValue. GivenCheck feeds RunChecks fixed results, so the test can combine results the real
 * machine would not produce. The memory, .NET and screens checks write through AceCheckLogger, so
 * each of those tests opens a log in a fresh temp folder first and closes it at the end.
 */
using System;
using System.Collections.Generic;
using AceCheck;
using AceCheck.Properties;
using Xunit;
using AceCheckForm = AceCheck.AceCheck;

namespace Tests
{
    /// <summary>
    /// xUnit makes a new instance of this class for each test and disposes it afterwards, so
    /// m_Saved only ever holds the changes of one test.
    /// </summary>
    public class AceCheckTests : IDisposable
    {
        // A check with a given result, to mix results the machine can't be made to give.
        class GivenCheck : ComponentToCheck
        {
            readonly CheckResult m_Result;
            public bool Ran;

            /// <summary>
            /// m_Ignore comes from ComponentToCheck; a check built with ignore set is one the form
            /// leaves out, as IgnoredCheckIsNotRunAndDoesNotCount asserts.
            /// </summary>
            public GivenCheck(CheckResult result, bool ignore = false)
            {
                m_Result = result;
                m_Ignore = ignore;
            }

            public override CheckResult RunCheck()
            {
                // Ran lets a test tell a check that was skipped from one that ran but whose result
                // was dropped.
                Ran = true;
                return m_Result;
            }
        }

        // Settings.Default is shared by all tests: each test puts back what it changes.
        readonly Dictionary<string, object> m_Saved = new Dictionary<string, object>();

        void Set(string name, object value)
        {
            // Only the first value is saved, so setting the same name twice in one test still puts
            // back the value from before the test.
            if (!m_Saved.ContainsKey(name))
                m_Saved[name] = Settings.Default[name];
            Settings.Default[name] = value;
        }

        public void Dispose()
        {
            // Dispose runs even when an assertion has failed, so a failing test doesn't leave its
            // settings to the next one.
            foreach (KeyValuePair<string, object> saved in m_Saved)
                Settings.Default[saved.Key] = saved.Value;
        }

        // The checks run on the real machine; the internet check is left out so no test pings.
        AceCheckForm SilentRun()
        {
            Set("Internet", "none");
            // The form is read right after it is built, so the tests expect its checks to have
            // already run and ReturnValue to be set.
            return new AceCheckForm(true, false, false, "123");
        }

        [Fact]
        public void SilentRunStaysHiddenAndReturnsFailWhenMemoryIsShort()
        {
            // No machine has int.MaxValue megabytes, so the memory check fails, and the whole
            // silent run is expected to give Fail.
            Set("Memory", int.MaxValue);
            using (AceCheckForm form = SilentRun())
            {
                Assert.False(form.Visible);
                Assert.Equal((int)CheckResult.Fail, form.ReturnValue);
            }
        }

        [Fact]
        public void ReturnValueIsFailOverWarningOverPass()
        {
            using (AceCheckForm form = SilentRun())
            {
                // RunChecks is called three times on the same form, and each call's worst result
                // replaces the return value of the call before it.
                form.RunChecks(new[] { new GivenCheck(CheckResult.Pass) });
                Assert.Equal((int)CheckResult.Pass, form.ReturnValue);
                form.RunChecks(new[] { new GivenCheck(CheckResult.Pass), new GivenCheck(CheckResult.Warning) });
                Assert.Equal((int)CheckResult.Warning, form.ReturnValue);
                form.RunChecks(new[] { new GivenCheck(CheckResult.Fail), new GivenCheck(CheckResult.Warning), new GivenCheck(CheckResult.Pass) });
                Assert.Equal((int)CheckResult.Fail, form.ReturnValue);
            }
        }

        [Fact]
        public void IgnoredCheckIsNotRunAndDoesNotCount()
        {
            // The ignored check is given Fail, so if it were counted the form would return Fail
            // rather than Pass.
            GivenCheck ignored = new GivenCheck(CheckResult.Fail, true);
            using (AceCheckForm form = SilentRun())
            {
                form.RunChecks(new[] { new GivenCheck(CheckResult.Pass), ignored });
                Assert.Equal((int)CheckResult.Pass, form.ReturnValue);
            }
            Assert.False(ignored.Ran);
        }

        // The Memory setting is in MB (decimal); below 500 the 2000MB default stays, and 0 ignores the check.
        [Fact]
        public void MemCheckMeetsTheMemorySettingOfThisMachine()
        {
            AceCheckLogger.Init(System.IO.Path.Combine(TempDir.Make(), "AceCheck.log"), false);
            Set("Memory", 500);
            MemCheck enough = new MemCheck();
            // The test machine is assumed to have at least 500MB, the lowest amount the check
            // takes as its requirement.
            Assert.Equal(CheckResult.Pass, enough.RunCheck());
            Assert.Equal("500MB", enough.Required);
            Set("Memory", int.MaxValue);
            Assert.Equal(CheckResult.Fail, new MemCheck().RunCheck());
            Set("Memory", 300);
            Assert.Equal("2000MB", new MemCheck().Required);
            Set("Memory", 0);
            Assert.True(new MemCheck().Ignore);
            AceCheckLogger.Close();
        }

        [Fact]
        public void DotNetSettingNoneIgnoresTheCheck()
        {
            Set("DotNet", "none");
            Assert.True(new DotNetCheck().Ignore);
        }

        // 4.5 and later keep the name v4 and write their version to its Full subkey: the key is put in Mono's machine registry.
        [Fact]
        public void DotNetCheckFindsTheVersionOfTheV4FullKey()
        {
            AceCheckLogger.Init(System.IO.Path.Combine(TempDir.Make(), "AceCheck.log"), false);
            const string v4 = "SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4";
            using (Microsoft.Win32.RegistryKey full = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(v4 + "\\Full"))
                full.SetValue("Version", "4.8.04084");
            try
            {
                Set("DotNet", "4.5");
                DotNetCheck check = new DotNetCheck();
                Assert.Equal(CheckResult.Pass, check.RunCheck());
                Assert.Equal(new Version("4.8.04084"), check.Found);
            }
            finally
            {
                // Deleting the v4 tree removes the Full subkey with it, so the registry is left
                // without the test's key even when an assertion fails.
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(v4);
                AceCheckLogger.Close();
            }
        }

        // This machine has one screen: short of the two required it warns, and with one required it passes.
        [Fact]
        public void ScreensCheckWarnsWhenThereAreFewerScreensThanRequired()
        {
            AceCheckLogger.Init(System.IO.Path.Combine(TempDir.Make(), "AceCheck.log"), false);
            Set("Screens", 2);
            // Too few screens gives Warning, not Fail, so this check alone never fails a run.
            Assert.Equal(CheckResult.Warning, new ScreensCheck().RunCheck());
            Set("Screens", 1);
            Assert.Equal(CheckResult.Pass, new ScreensCheck().RunCheck());
            AceCheckLogger.Close();
        }
    }
}
