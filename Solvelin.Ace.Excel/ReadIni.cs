/*
 * Fills a caller-supplied dictionary that maps lowercased source field keys to AFieldInfo entries.
 * The entries come from an XML file, an XML resource embedded in the assembly, or a text file of
 * key@@@name lines. Each public loader opens its source and hands it to one of two private
 * parsers, which add to the shared dictionary, so several loads can be combined into one map. A
 * target name that is already a key reuses that key's AFieldInfo object. Parse failures are
 * rethrown as a plain Exception carrying the source name and the inner message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Text.RegularExpressions;

namespace Solvelin.Ace.Excel
{
    public class ReadIni
    {
        static public bool FromXmlFile(string fileName, Dictionary<string,AFieldInfo> dic)
        {
            // A missing file is logged and reported as false rather than thrown.
            if (!File.Exists(fileName))
            {
                Lanralin.Logger.WriteError("Bad or missing dde file {0}", fileName);
                return false;
            }

            XmlDocument doc = new XmlDocument();
            // With a null resolver, loading does not fetch external DTDs or entities.
            doc.XmlResolver = null;

            try
            {
                doc.Load(fileName);
                ReadXmlStream(doc, dic);
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception("Bad xml file " + fileName + ": " + ex.Message);
            }
        }

        public static void FromXmlResource(string resourceName, Dictionary<string, AFieldInfo> dic)
        {
            Stream resource = LoadFromResource(resourceName);
            // GetManifestResourceStream gives null for an unknown name, so a missing resource adds
            // nothing and returns quietly.
            if (resource == null)
                return;

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                doc.Load(resource);
                resource.Close();
                ReadXmlStream(doc, dic);
            }
            catch (Exception ex)
            {
                throw new Exception("Bad xml file " + resourceName + ": " + ex.Message);
            }
        }

        public static bool FromDdeFile(string fileName, Dictionary<string,AFieldInfo> dic)
        {
            try
            {
                if (!File.Exists(fileName))
                {
                    Lanralin.Logger.WriteError("Bad or missing dde file {0}", fileName);
                    return false;
                }

                using (StreamReader stream = new StreamReader(fileName))
                {
                    ReadTextStream(stream, dic);
                    return true;
                }

            }
            catch (Exception ex)
            {
                throw new Exception("Bad dat file " + fileName + ": " + ex.Message);
            }
        }

        static private Stream LoadFromResource(string resourceShortName)
        {
            const string ClassName = "Solvelin.Ace.Excel.";
            // The short name is prefixed with the namespace, so fields.xml is looked up as
            // Solvelin.Ace.Excel.fields.xml in the assembly of the calling method.
            string resName = ClassName + resourceShortName;
            try
            {
                Assembly a = Assembly.GetCallingAssembly();
                if (a == null)
                    throw new NullReferenceException("assembly");
                return a.GetManifestResourceStream(resName);
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to load resource " + resName + ". " + ex.Message);
            }
        }

        private static void ReadXmlStream(XmlDocument doc, Dictionary<string, AFieldInfo> dic)
        {
            // Only Field elements directly under the root are read. A missing m2k or ace attribute
            // throws, and the public loaders wrap that exception.
            foreach (XmlNode node in doc.DocumentElement.SelectNodes("Field"))
            {
                string key = node.Attributes["m2k"].Value.ToLower();
                AFieldInfo aFi = new AFieldInfo();
                aFi.Name = node.Attributes["ace"].Value.ToLower();

                // DivBy100 is optional and keeps its default when absent. A value other than true
                // or false makes Boolean.Parse throw.
                XmlNode DBAttr = node.Attributes.GetNamedItem("DivBy100");
                if (DBAttr != null)
                    aFi.DivBy100 = Boolean.Parse(DBAttr.Value);
                
                // Unlike the text parser, this parser logs bad or duplicate entries and skips them
                // instead of aborting the load.
                if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(aFi.Name))
                    Lanralin.Logger.WriteError("Bad element - Key or Ace attribute cannot be null - ignore [{0}]", node.InnerXml);
                else if (dic.ContainsKey(key))
                    Lanralin.Logger.WriteError("Bad element - key [{0}] exist more the once.", key);
                else
                {
                    // When the ace name is itself an existing key, that key's AFieldInfo is
                    // reused. Its DivBy100 then wins over the value just parsed, and both keys
                    // point to one object.
                    if (dic.ContainsKey(aFi.Name))
                    {
                        aFi = dic[aFi.Name];
                    }

                    dic.Add(key, aFi);                    
                }
            }
        }

        private static void ReadTextStream(StreamReader streamReader, Dictionary<string, AFieldInfo> dic)
        {
            if (streamReader == null)
                return;

            // The greedy first group splits at the last @@@, so a@@@b@@@c gives key a@@@b and name
            // c. Lines without @@@ are skipped silently.
            Regex r = new Regex(@"^(.+)@@@(.+)$");
            string line;
            while ((line = streamReader.ReadLine()) != null)
            {
                //remove unwanted characters - space, CR 
                string s = line.Trim();

                //filter out commented lines
                if (s.StartsWith("#"))
                    continue;

                //check for syntax
                Match m = r.Match(s);
                if (m.Success)
                {
                    string key = m.Groups[1].Value.ToLower();
                    AFieldInfo aFi = new AFieldInfo();
                    // The name keeps its case, unlike the key and unlike names from the XML
                    // parser.
                    aFi.Name = m.Groups[2].Value;

                    if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(aFi.Name))
                        throw new Exception(String.Format("Bad  line {0} : key or val are missing", line));

                    // A duplicate key aborts the whole load with an exception. Entries added
                    // before it stay in the dictionary.
                    if (dic.ContainsKey(key))
                        throw new Exception(String.Format("Key [{0}] exist more the once.", key));

                    // As in the XML parser, a name that is already a key makes both keys share
                    // that key's AFieldInfo.
                    if (dic.ContainsKey(aFi.Name))
                    {
                        aFi = dic[aFi.Name];
                    }                    
                    dic.Add(key, aFi);
                }                
            }
        }
    }
}
