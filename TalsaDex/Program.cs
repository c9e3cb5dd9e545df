using System;

using System.Windows.Forms;


namespace TalsaDex
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Command-line arguments are handed unchanged to the main upgrade form, which runs
            // until it closes.
            Application.Run(new TalsaDex(args));
        }
    }
}
