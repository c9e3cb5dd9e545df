/*
 * Keeps a lookup from item code to a short name and a full name list. The lookup is built from two
 * files: a text list read with the encoding from Hebrew.OemCodePage, then an XML file whose
 * code/names attributes override list entries with the same key. LoadNames builds a new dictionary
 * each time and publishes it with one reference swap, so lookups from other threads see either the
 * old or the new complete set. A background thread started by the constructor compares the saved
 * last-write times of both files every 10 seconds and reloads when any differ. Lookups lower-case
 * the symbol and return null for unknown ones.
 */
using FensaVio;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;

namespace Lanralin.Core.K300
{
    /// <summary>
    /// Item names for K300, taken from seclist.new and from k300names.ace.
    /// The files are reloaded whenever they change.
    /// </summary>
    class ItemNames
    {
        /// <summary>
        /// Polls the file dates; the constructor marks it IsBackground so it does not keep the
        /// process alive.
        /// </summary>
        Thread m_FileCheckThread;
        Dictionary<string, Tuple<string, string>> m_NamesDict = new Dictionary<string, Tuple<string, string>>(); // tuple is {shortname, allnames}
        Dictionary<string, Tuple<string, string>> m_WorkingNamesDict = new Dictionary<string, Tuple<string, string>>(); // copy that can be used by other sources - replaced atomically
        /// <summary>
        /// Bare file names here; the constructor prefixes both with the NamesDir config value, and
        /// an empty value leaves them relative to the working directory.
        /// </summary>
        string m_NamesFilename = "k300names.ace";
        string m_SeclistName = "seclist.new";
        /// <summary>
        /// Last-write time per file as recorded at the latest load. A missing file is stored as
        /// DateTime.MinValue, so its later creation counts as a change.
        /// </summary>
        private Dictionary<string, DateTime> m_AllFilesDates = new Dictionary<string, DateTime>();

        internal ItemNames()
        {
            string dir = FensaVio.Misc.GetAppConfigString("applicationSettings/Lanralin.Core.Properties.K300Provider", "NamesDir", "");
            m_NamesFilename = Path.Combine(dir, m_NamesFilename);
            m_SeclistName = Path.Combine(dir, m_SeclistName);
            // The first load runs synchronously, so lookups work as soon as the constructor
            // returns; the polling thread starts only afterwards.
            LoadNames();
            m_FileCheckThread = new Thread(FileCheckThread);
            m_FileCheckThread.IsBackground = true;
            m_FileCheckThread.Name = "K300ItemNamesDateCheck";
            m_FileCheckThread.Start();
        }

        private void FileCheckThread()
        {
            while (true)
            {
                // Checks every 10 seconds, so a file written twice within that window causes a
                // single reload.
                Thread.Sleep(10 * 1000);
                if (IsFilesChanged())
                {
                    LoadNames();
                }
            }
        }

        private bool IsFilesChanged()
        {
            foreach (string fname in m_AllFilesDates.Keys)
            {
                DateTime savedDate = m_AllFilesDates[fname];
                DateTime currDate = GetLastWrite(fname);
                // Any difference counts, newer or older, so restoring an older copy of a file also
                // triggers a reload.
                if (savedDate != currDate)
                {
                    return true;
                }
            }
            return false;
        }

        private DateTime GetLastWrite(string fname)
        {
            if (File.Exists(fname))
            {
                FileInfo info = new FileInfo(fname);
                return info.LastWriteTime;
            }
            return DateTime.MinValue;
        }

        internal void LoadNames()
        {
            // Builds into a fresh dictionary so readers of m_WorkingNamesDict keep the old
            // complete set until the swap at the end.
            m_NamesDict = new Dictionary<string, Tuple<string, string>>();
            LoadFromSeclist();
            // The date is recorded before reading, so a file that fails to parse is not retried
            // until it is written again.
            m_AllFilesDates[m_NamesFilename] = GetLastWrite(m_NamesFilename);
            XmlDocument xdoc = FensaVio.Misc.ReadFromFile(m_NamesFilename, false);
            // On an unreadable XML file or one without a root element, the method returns before
            // publishing. The previously published names then stay in use, and the seclist entries
            // just read are not published.
            if (xdoc == null)
            {
                AceLogger.WriteError("K300Provider: cannot read from {0}", m_NamesFilename);
                return;
            }
            XmlElement r = xdoc.DocumentElement;
            if (r == null)
            {
                return;
            }
            foreach (XmlNode xn in r.ChildNodes)
            {
                XmlElement el = xn as XmlElement;
                if (el == null)
                {
                    continue;
                }
                string code = el.GetAttribute("code");
                if (string.IsNullOrEmpty(code))
                {
                    continue;
                }
                // Codes are stored lower-case because GetName and GetAllNames lower-case the
                // symbol before lookup.
                code = code.ToLower();
                string vals = el.GetAttribute("names");
                if (string.IsNullOrEmpty(vals))
                {
                    continue;
                }
                // The first entry becomes the short name and the attribute text as given becomes
                // the full list; e.g. names="Abc;Abc Ltd" gives ("Abc", "Abc;Abc Ltd"). A repeated
                // code, or one equal to a seclist number, overwrites the earlier entry.
                string[] names = vals.Split(new char[] { ',', ';' });
                Tuple<string, string> val = new Tuple<string, string>(names[0], vals);
                m_NamesDict[code] = val;
            }
            // A single reference assignment publishes the finished dictionary to lookups on other
            // threads.
            m_WorkingNamesDict = m_NamesDict;
            Logger.WriteInfo("K300Provider: total {0} names loaded", m_WorkingNamesDict.Count);
        }

        private void LoadFromSeclist()
        {
            // Any failure while reading or parsing is logged and swallowed, keeping the entries
            // already added; LoadNames then continues with the XML file.
            try
            {
                m_AllFilesDates[m_SeclistName] = GetLastWrite(m_SeclistName);
                Encoding e = Encoding.GetEncoding(Hebrew.OemCodePage);
                string[] lines = File.ReadAllLines(m_SeclistName, e);
                SeclistNameParser p = new SeclistNameParser();
                int cnt = 0;
                foreach (string line in lines)
                {
                    if (line == (rx)"^(\\d+)\\s\\d\\d\\s\\d\\d\\s(.+)$")
                    {
                        // line number 
                        int num = 0;
                        // num must parse as a non-zero int and becomes the key, as its decimal
                        // string, through AddToNamesDict. Only the text before the first '@' is
                        // parsed for names.
                        if (int.TryParse(rx.D1, out num) && num != 0)
                        {
                            string[] parts = rx.D2.Split(new char[] { '@' });
                            string content = parts[0]; // drop part 2
                            if (!string.IsNullOrEmpty(content))
                            {
                                List<string> names = p.Parse(content);
                                AddToNamesDict(num, names);
                                cnt++;
                            }
                        }
                    }
                }
                Logger.WriteInfo("Item names from seclist {0}, tot: {1} loaded OK", m_SeclistName, cnt);
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex);
            }
        }
        private void AddToNamesDict(int symbol, List<string> names)
        {
            if (names.Count == 0)
            {
                // no names for this symbol 
                return;
            }
            // OrderByDescending is stable, so names of equal length keep their parsed order, and
            // the last, shortest one becomes the short name; e.g. ["Abc", "Abc Ltd"] gives short
            // "Abc" and all "Abc Ltd,Abc".
            names = names.OrderByDescending(x => x.Length).ToList(); // Kineret Treasury 6.04% 2036 (Dollind) (C0J).79EXXX0029790/1/3/5@4
            // name with longest length first
            string shortName = names[names.Count - 1]; // short name is always the last
            StringBuilder all_names = new StringBuilder();
            for (int p = 0; p < names.Count; p++)
            {
                all_names.Append(names[p]);
                if (p < names.Count - 1)
                {
                    all_names.Append(',');
                }
            }
            Tuple<string, string> val = new Tuple<string, string>(shortName, all_names.ToString());
            m_NamesDict[symbol.ToString()] = val;
        }


        /// <summary>
        /// Returns the full name list, or null for an unknown symbol; symbol must not be null
        /// because of the ToLower call.
        /// </summary>
        internal string GetAllNames(string symbol)
        {
            Tuple<string, string> tp = null;
            if (!m_WorkingNamesDict.TryGetValue(symbol.ToLower(), out tp))
            {
                return null;
            }
            return tp.Item2;
        }

        // get short name
        internal string GetName(string symbol)
        {
            Tuple<string, string> tp = null;
            if (!m_WorkingNamesDict.TryGetValue(symbol.ToLower(), out tp))
            {
                return null;
            }
            return tp.Item1;
        }
    }
}
