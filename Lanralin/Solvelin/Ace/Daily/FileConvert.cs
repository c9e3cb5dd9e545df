/*
 * Parses INI-style lines into a flat dictionary keyed "section::name", skipping blank and '#'
 * lines, and keys that come before any section get no prefix. A repeated key's values are joined
 * with ';'. Any other line without '=' logs an error and makes the whole result null, as does null
 * or empty input.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Lanralin;

namespace Solvelin.Ace.Daily
{
    public class FileConvert
    {
        public static Dictionary<string, string> ProcessM2kConfigFile(string[] lines)
        {
            if (lines == null || lines.Length == 0) { return null; }
            string section = "";
            Dictionary<string, string> d = new Dictionary<string, string>();

            foreach (string sline in lines)
            {
                string line = sline.Trim();
                if (line == string.Empty || line[0] == '#') { continue; }
                Match section_m = Regex.Match(line, "^\\[(.*)\\]$");
                if (section_m.Success)
                {
                    section = section_m.Groups[1].Value + "::";
                    continue;
                }
                // The first group is lazy, so the split is at the first '=': "a=b=c" yields key
                // "a" and value "b=c".
                Match m = Regex.Match(line, "^(.*?)\\s*=\\s*(.*)$");
                if (!m.Success) 
                {
                    Lanralin.AceLogger.WriteError("non x=y line: " + line);
                    return null; 
                }
                string name = section + m.Groups[1].Value.Trim();
                string val = m.Groups[2].Value.Trim();
                if (!d.ContainsKey(name))
                {
                    d.Add(name, val);
                }
                else
                {
                    // For example, two "Path" lines under "[Main]" with values a and b give
                    // "Main::Path" = "a;b".
                    d[name] = d[name] + ";" + val;
                }
            }
            return d;
        }
    }
}
