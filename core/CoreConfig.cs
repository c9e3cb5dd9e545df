/*
 * Holds settings as case-insensitive key/value pairs that are loaded from Setting elements under a
 * SettingsFile root and can be read or changed in code. Save writes back only the keys marked
 * saveable through SetProperty. Read never marks keys, so a loaded value is saved only if
 * SetProperty later marks it. GetXmlElement exposes every key, whether or not it is saveable.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using Solvelin;


namespace Lanralin.Core
{
    public class CoreConfig
    {
        private Dictionary<String, String> m_Config = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys are added only when SetProperty is called with saveable true and are never removed,
        /// so Save writes just these keys.
        /// </summary>
        private HashSet<String> m_SaveableKeys = new HashSet<String>(StringComparer.OrdinalIgnoreCase);

        public void Read(string configfile)
        {
            // A missing file is logged, and the settings already held stay as they are.
            if (! File.Exists(configfile))
            {
                AceLogger.WriteError("Config file {0} does not exist", configfile);
                return;
            }

            XmlDocument doc = new XmlDocument();
            // Load and parse errors are logged, not thrown; settings added before the failure are
            // kept.
            try
            {
                doc.Load(configfile);
                XmlNodeList nodes = doc.SelectNodes("/SettingsFile/Setting");
                foreach (XmlNode node in nodes)
                {
                    XmlElement element = node as XmlElement;
                    if (element != null)
                    {
                        String key = element.GetAttribute("Key");
                        // A Setting with no Key, or with no child node such as an empty
                        // self-closed element, is logged and skipped.
                        if (String.IsNullOrEmpty(key) || element.FirstChild == null)
                        {
                            Lanralin.Logger.WriteWarning("CoreConfig: {0}: key '{1}' ignored", configfile, key == null ? "null" : key);
                            continue;
                        }
                        // Only the first child node's Value is read, so the text must be the
                        // element's first child.
                        String value = element.FirstChild.Value; 

                        // A repeated key, in one file or across several Read calls, is logged, and
                        // the later value wins.
                        if (m_Config.ContainsKey(key))
                        {
                            Lanralin.Logger.WriteWarning("CoreConfig: Key {0} is already defined", key);
                            m_Config[key] = value;
                        }
                        else
                            m_Config.Add(key, value);
                    }
                }
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex);
            }
        }

        public void Save(string file)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                XmlElement cfg = doc.CreateElement("SettingsFile");
                cfg.SetAttribute("Name", "dbConfig");
                doc.AppendChild(cfg);
                foreach (string key in m_Config.Keys)
                {
                    if (m_SaveableKeys.Contains(key))
                    {
                        XmlElement node = doc.CreateElement("Setting");
                        node.SetAttribute("Key", key);
                        // InnerText stores the value as a single text child, which is the form
                        // that Read takes back as FirstChild.
                        node.InnerText = m_Config[key];
                        cfg.AppendChild(node);
                    }
                }

                // This replaces any existing file. Errors are logged, and the in-memory settings
                // are not changed.
                doc.Save(file);
                Lanralin.Logger.WriteInfo("Saved settings file {0}", file);

            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex);
            }
        }

        public String GetProperty(String pname)
        {
            if (m_Config.ContainsKey(pname))
                return m_Config[pname];
            // A missing key returns an empty string, so callers cannot tell a missing key from an
            // empty value.
            return String.Empty;
        }

        public void SetProperty(String pname, String value, Boolean saveable = false)
        {
            if (m_Config.ContainsKey(pname))
                m_Config[pname] = value;
            else
                m_Config.Add(pname, value);
            // Passing false does not remove a key that was marked earlier.
            if(saveable)
                m_SaveableKeys.Add(pname);
        }

        public XmlElement GetXmlElement(XmlDocument doc)
        {
            XmlElement elem = doc.CreateElement("Properties");
            foreach (String pname in m_Config.Keys)
            {
                // Each key is used as an element name, so a key that is not a valid XML name makes
                // CreateElement throw.
                XmlElement prop = doc.CreateElement(pname);
                prop.SetAttribute("Value", m_Config[pname]);
                elem.AppendChild(prop);
            }
            return elem;
        }
    }
} // end of namespace
