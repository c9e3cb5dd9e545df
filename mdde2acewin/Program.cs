using System;
using System.Windows.Forms;

namespace Mdde2AceWin
{
    static class Program
    {
        /// <summary>
        /// Shows Form1, which checks or converts what the command line names once it is shown.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1 { Args = args });
        }
    }
}
