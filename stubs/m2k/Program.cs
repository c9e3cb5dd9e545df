// The stand-in terminal's start (see M2kTerminal.cs): "m2k.exe -ace" in its folder, as the M2k provider starts it.
// It reads its [ace] section of m2k.cfg in the working folder: port (the provider's M2Kport, 11000 by default),
// version (the terminal version it reports) and data (the data file, m2kdata.txt by default), serves one client
// and ends when that client disconnects, as the terminal does for the provider. "-acesetup" (the terminal's own
// set-up window) has nothing to set up here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace M2k
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (Array.IndexOf(args, "-acesetup") >= 0)
            {
                Console.WriteLine("m2k: nothing to set up");
                return 0;
            }
            var cfg = new Dictionary<string, string>();
            if (File.Exists("m2k.cfg"))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines("m2k.cfg"))
                {
                    string line = raw.Trim();
                    Match m = Regex.Match(line, @"^\[(.*)\]$");
                    if (m.Success)
                        section = m.Groups[1].Value;
                    else if ((m = Regex.Match(line, @"^([^#=]+?)\s*=\s*(.*)$")).Success)
                        cfg[section + "::" + m.Groups[1].Value] = m.Groups[2].Value;
                }
            }
            string v;
            int port = cfg.TryGetValue("ace::port", out v) ? int.Parse(v) : 11000;
            string version = cfg.TryGetValue("ace::version", out v) ? v : "3.50";
            string data = Path.GetFullPath(cfg.TryGetValue("ace::data", out v) ? v : "m2kdata.txt");

            var gone = new ManualResetEvent(false);
            var terminal = new M2kTerminal(port, data, version);
            terminal.ClientGone += () => gone.Set();
            terminal.Start();
            Console.WriteLine("m2k: listening on 127.0.0.1:{0}, data {1}", terminal.Port, data);
            gone.WaitOne();
            terminal.Stop();
            return 0;
        }
    }
}
