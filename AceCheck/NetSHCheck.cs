using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.IO;

namespace AceCheck
{
    /// <summary>
    /// Check user permission add to urlacl, using netsh.
    /// </summary>
    public class NetSHCheck : ComponentToCheck
    {
        /// <summary>
        /// ctor
        /// </summary>
        public NetSHCheck()
        {
            m_component = "הרשאות http";
            m_required = "כן";
            m_IsCritical = true;
        }

        /// <summary>
        /// Run check. Check OS version, and try to add to urlacl with netsh.
        /// </summary>
        /// <returns>Pass, else Fail.</returns>
        public override CheckResult RunCheck()
        {
            // Only the listed versions are tested; any other OS string yields Warning with no
            // netsh call.
            string osInfo = OSCheck.getOSInfo().ToLower();
            string regEx = "win10|win8|win7";
            if (Regex.IsMatch(osInfo, regEx)) {
                CheckResult retVal = RunNetshCheck();
                AceCheckLogger.WriteLine(String.Format("Netsh: {0}:{1} - {2}", 
                                m_component, m_found, retVal));
                return retVal;
            }

            //else not checked
            m_found = "לא נבדק";
            AceCheckLogger.WriteLine(String.Format("Netsh: {0}:{1} - {2}", m_component, m_found, 
                                CheckResult.Warning));
            return CheckResult.Warning;
        }

        /// <summary>
        /// Check permissions. First try to add urlacl, then check to see its there.
        /// </summary>
        /// <returns>Pass if ok, else, and for errors, Fail.</returns>
        private CheckResult RunNetshCheck() 
        {
            try
            {
                string exe = "netsh.exe";
                string cmd = "http add urlacl url=http://+:4071/Lanralin/ " +
                    "user=\"NT AUTHORITY\\Authenticated Users\"";
                // Output is not captured here, so the empty string from RunSilentProg means the
                // process started; only an exception returns text.
                string output = RunSilentProg(exe, cmd);
                if (!String.IsNullOrEmpty(output))
                {
                    m_found = "netsh נכשל";
                    return CheckResult.Fail;
                }

                // Success of the add is confirmed by listing reservations, since the add's own
                // exit status is never read.
                cmd = "http show urlacl";
                // A 5 second limit; on timeout the output read may still block until netsh ends.
                output = RunSilentProg(exe, cmd, true, 5);
                // Matches the same URL as the add above, so both strings must change together.
                string regEx = "Reserved URL\\s*:\\s*http://\\+:4071/Lanralin/";
                if (Regex.IsMatch(output, regEx))
                {
                    m_found = "כן";
                    return CheckResult.Pass;
                }
                m_found = "נכשל";
                return CheckResult.Fail;
            }
            catch (Exception)
            {
                m_found = "נכשך ex";
                return CheckResult.Fail;
            }
        }
        
        /// <summary>
        /// Run process, and get output if getOutput is true.
        /// </summary>
        /// <param name="exe">Process to run.</param>
        /// <param name="cmd">Command to run with the prog.</param>
        /// <param name="getOutput">If true, return prog output.</param>
        /// <param name="timeout">Timeout in seconds.</param>
        /// <returns>Output of the process, prefixed by "error " if error, else full output or
        /// empty string.</returns>
        private string RunSilentProg(string exe, string cmd, bool getOutput = false, int timeout = 10)
        {
            // With captured output the caller expects text, so the default marks an unread result
            // as an error.
            string retVal = getOutput ? "error: " : String.Empty;
            try
            {
                Process p = new Process();
                p.StartInfo.FileName = exe;
                if (!String.IsNullOrEmpty(cmd)) {
                    p.StartInfo.Arguments = cmd;
                }
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardError = getOutput;
                p.StartInfo.RedirectStandardOutput = getOutput;
                p.StartInfo.RedirectStandardInput = getOutput;
                p.StartInfo.CreateNoWindow = true;

                TimeSpan time = new TimeSpan(0, 0, timeout);
                DateTime start = DateTime.Now;
                p.Start();

                // Polls once a second until exit or timeout; an unfinished process is not killed.
                while (!p.HasExited && (DateTime.Now - start) < time)
                {
                    p.WaitForExit(1000);
                }

                if (getOutput)
                {
                    // Only stdout is read; stderr is redirected but left unread, which can stall a
                    // noisy process.
                    using (StreamReader sr = p.StandardOutput)
                    {
                        retVal = sr.ReadToEnd();
                    }
                }
                p.Close();
                return retVal;
            }
            catch (Exception ex)
            {
                // The prefix lets callers that test for empty output treat any start failure as an
                // error.
                return "error: " + ex.Message;
            }
        }
    }
}
