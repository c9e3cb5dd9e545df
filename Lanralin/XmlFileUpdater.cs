/*
 * Applies an XML diff file to an XML config file and then records the diff's revision number in
 * the config. The constructor loads both documents and reads the config's current revision from
 * the element at the given XPath. CheckVersion compares the diff's Version and Revision attributes
 * and stores the diff revision, and PatchFile needs that stored revision before it runs. PatchFile
 * walks the diff's child elements, passes each "UpdateValue" entry to UpdateValue, and saves the
 * config only if some value changed.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Lanralin {
    public class XmlFileUpdater {
         string m_DiffFileName;
        string m_ConfigFileName;

        XDocument m_DiffDoc;
        XDocument m_ConfigDoc;

        /// <summary>
        /// m_CurrRevision is read from the config in the constructor. m_UpgRevision stays 0 until
        /// CheckVersion parses the diff's Revision attribute, and PatchFile throws while it is 0.
        /// </summary>
        int m_CurrRevision;
        int m_UpgRevision;
        double m_Version;
        string m_RevisionXpath;
        
        public XmlFileUpdater(string diffFile, string configFile, string revXpath) {
            m_DiffFileName = diffFile;
            try {
                // The diff file is read as ISO-8859-8-I, while the config file below is read as
                // UTF-8.
                using (StreamReader sr = new StreamReader(diffFile, Encoding.GetEncoding("ISO-8859-8-I"))) {
                    m_DiffDoc = XDocument.Load(sr);
                }
            } catch (Exception ex) {
                AceLogger.WriteError("XmlFileUpdater failed to load from upg file {0}. error={1}", diffFile, ex.Message);
                m_DiffDoc = null;
                throw ex;
            }

            m_ConfigFileName = configFile;
            try {
                using (StreamReader sr = new StreamReader(configFile, Encoding.UTF8)) {
                    m_ConfigDoc = XDocument.Load(sr);
                }
            } catch (Exception ex) {
                AceLogger.WriteError("XmlFileUpdater failed to load from config file {0}. error={1}", configFile, ex.Message);
                m_DiffDoc = m_ConfigDoc = null;
                throw ex;
            }
            m_RevisionXpath = revXpath;
            XElement xelem = m_ConfigDoc.XPathSelectElement(m_RevisionXpath);
            // A bad revision is only logged, so construction still succeeds with whatever value
            // TryParse left.
            if (!int.TryParse(xelem.Value, out m_CurrRevision) || m_CurrRevision <= 0) {
                AceLogger.WriteError("XmlFileUpdater bad revision in config file {0} = {1}", configFile, xelem.Value);
            }
        }

        public bool CheckVersion(double ver) {
            if (m_DiffDoc == null) {
                throw new Exception("XmlFileUpdater.CheckVersion called without setting the diff xdoc");
            }
            var xelem = m_DiffDoc.Root;
            var ver_str = xelem.Attribute("Version").Value;
            double diff_v;
            // The small tolerance makes equal versions pass: with ver 2.5 and Version "2.5" this
            // returns true without reading Revision, so m_UpgRevision is not set.
            if (double.TryParse(ver_str, out diff_v) && diff_v > 0 && diff_v < ver + 0.000001) {
                return true;
            }
            if (!int.TryParse(xelem.Attribute("Revision").Value, out m_UpgRevision) || m_UpgRevision <= 0) {
                return false;
            }
            // With a current revision of 9, a diff Revision of 7 gives true and 12 gives false.
            return m_UpgRevision <= m_CurrRevision;
        }

        public bool PatchFile() {
            if (m_DiffDoc == null || m_ConfigDoc == null || m_UpgRevision == 0) {
                throw new Exception("XmlFileUpdater.PatchFile called without setting the files");
            }
            bool modified = false;
            // Only the "UpdateValue" action changes anything; any other Action value is skipped.
            foreach (XElement xelem in m_DiffDoc.Root.Elements()) {
                string action = xelem.Attribute("Action").Value;
                string xpath = xelem.Attribute("Xpath") != null ? xelem.Attribute("Xpath").Value : null;
                switch (action) {
                case "UpdateValue":
                    if (UpdateValue(m_ConfigDoc, xpath, xelem.Attribute("Value").Value)) {
                        modified = true;
                    }
                    break;
                default:
                    break;
                }
            }
            // If no value changed, the file and its stored revision are left untouched.
            if (modified) {
                m_ConfigDoc.XPathSelectElement(m_RevisionXpath).Value = m_UpgRevision.ToString();
                m_ConfigDoc.Save(m_ConfigFileName);
            }
            return modified;
        }

        bool UpdateValue(XDocument doc, string xpath, string value) {
            XElement xelem = doc.XPathSelectElement(xpath);
            if (xelem == null) {
                Logger.WriteError("XmlFileUpdater.UpdateValue {0} {1}={2} failed because xpath wa not found", m_ConfigFileName, xpath, value);
                return false;
            }
            // An unchanged value returns false, so it does not count as a modification.
            if (xelem.Value == value) {
                return false;
            }
            xelem.Value = value;
            Logger.WriteInfo("XmlFileUpdater.UpdateValue {0} set {1}={2}", m_ConfigFileName, xpath, value);
            return true;
        }
    }
}
