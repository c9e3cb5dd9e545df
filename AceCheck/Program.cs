/*
 * Reads command-line switches into settings, builds the AceCheck form with them, runs it only if
 * it is visible, and returns its ReturnValue as the exit code.
 */
using System;
using System.Windows.Forms;

namespace AceCheck
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            bool silentModeB = false;
            string nativeVer = "!!!";   // There is no such version number (vv.ff.bbbbb.ppppp)
            bool adminB = true;
            bool httpB = true;
            // Switches are matched case-insensitively, and unknown arguments are skipped.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].ToLower() == "-silent") {
                    silentModeB = true;
                }
                else if (args[i].ToLower() == "-screens") {
                    // A positive integer after the switch is consumed, so "-screens 2" uses two
                    // arguments, while in "-screens x" the x is read as a switch.
                    int screensN = 1;
                    if (i+1 < args.Length && Int32.TryParse(args[i+1], out screensN)
                        && screensN > 0)
                    {
                        i += 1;
                    }
                }
                else if (args[i].ToLower() == "-ver" )
                {
                    // With no value after it, the switch is ignored and nativeVer keeps its
                    // placeholder.
                    if (i + 1 < args.Length)
                    {
                        nativeVer = args[i + 1];
                        // Dots and lowercase v's are removed, so "v1.2.3" becomes "123".
                        nativeVer = nativeVer.Replace(".", "");
                        nativeVer = nativeVer.Replace("v", "");
                        i += 1;
                    }
                }
                else if (args[i].ToLower() == "-noadmin") {
                    adminB = false;
                }
                else if (args[i].ToLower() == "-nohttp") {
                    httpB = false;
                }
            }
            AceCheck frmChk = new AceCheck(silentModeB, adminB, httpB, nativeVer); 
            // When the constructor leaves the form hidden, ReturnValue is read at once without a
            // message loop.
            if (frmChk.Visible) {
                Application.Run(frmChk);
            }
            return frmChk.ReturnValue;
        }
    }
}
