/*
 * Loads and saves per-field values for a user file as XML, kept either inside the user file itself
 * or in a separate .xml data file. Reading parses a Storage, Data, Field (Symbol), Account (Id),
 * Pair (Item, Value) tree into a new dictionary and swaps it into m_Values under m_SynchObj.
 * Writing rebuilds the Data element from Fields and m_Values under the same lock. Whether the data
 * is embedded or separate depends on Info.DataFileName, which SetDataFileName fills in when a
 * sibling .xml file exists.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace Lanralin.Core
{
    public class XmlStorage : StorageFile
    {
        public XmlStorage(UserFileInfo info)
        : base(info) 
        {
        }

        /// <summary>
        /// Returns DataFullFileName when it is non-empty, otherwise the user file's own name, so
        /// reads and the initial load for writes use the same path.
        /// </summary>
        public override string GetDataFileName()
        {
            if (!String.IsNullOrEmpty(Info.DataFullFileName))
            {
                return Info.DataFullFileName;
            }
            return Info.FileName;
        }

        /// <summary>
        /// Sets Info.DataFileName only when a file with the same path but a .xml extension exists,
        /// for example "a.usr" gives "a.xml"; otherwise the existing value is left unchanged.
        /// </summary>
        protected override void SetDataFileName()
        {
            string fileName = Info.FileName;
            if (File.Exists(fileName = Path.ChangeExtension(Info.FileName, ".xml")))
            {
                Info.DataFileName = fileName;
                return;
            }
        }

        protected override bool ReadAllValues()
        {
            // Values go into a fresh dictionary so m_Values is replaced only after the whole tree
            // parses; any exception leaves the previous values in place.
            FieldValuesDictionary values = new FieldValuesDictionary();

            string fileName = GetDataFileName();
            // A missing file returns false without logging, unlike a load failure below.
            if (!File.Exists(fileName))
            {
                return false;
            }

            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(fileName);
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, "Failed to load XML file " + fileName);
                return false;
            }
            lock (m_SynchObj)
            {
                try
                {
                    XmlElement root = doc.DocumentElement;
                    // Format errors thrown inside this try are caught at the end of the method,
                    // logged, and turned into a false result.
                    if (root.Name != "Storage")
                    {
                        throw new AceException("Missng file root element <Storage> in " + fileName);
                    }

                    // DATA
                    XmlElement dataEl = root.SelectSingleNode("Data") as XmlElement;
                    if (dataEl == null)
                    {
                        // With data embedded in the user file, a missing Data element means
                        // nothing was stored yet, so the read succeeds and m_Values is left
                        // unchanged. A separate data file must contain it.
                        if (!String.IsNullOrEmpty(Info.DataFileName))
                        {
                            throw new AceException("Missng data root element <Data> in " + fileName);
                        }
                        LastRead = DateTime.Now;
                        return true;
                    }
                    
                    XmlNodeList fields = dataEl.SelectNodes("Field");
                    foreach (var node in fields)
                    {
                        var fieldEl = node as XmlElement;
                        if (fieldEl != null)
                        {
                            // The symbol is lowercased before the Fields lookup and SetValue,
                            // while writing emits uField.Symbol as stored.
                            string symbol = fieldEl.GetAttribute("Symbol").ToLower();
                            foreach (XmlNode node1 in fieldEl.ChildNodes)
                            {
                                var accountEl = node1 as XmlElement;
                                if (accountEl != null)
                                {
                                    // GetAttribute yields an empty string when Id is absent,
                                    // matching the writer, which omits Id for non-account files or
                                    // empty keys.
                                    string account = accountEl.GetAttribute("Id");
                                    if (account == null)
                                    {
                                        account = string.Empty;
                                    }
                                    foreach (XmlNode node2 in accountEl.ChildNodes)
                                    {
                                        // Child element names are not checked here, so any element
                                        // under a Field or Account is treated as an account or a
                                        // pair.
                                        var pairEl = node2 as XmlElement;
                                        if (pairEl != null)
                                        {
                                            string itemId = pairEl.GetAttribute("Item");
                                            if (!String.IsNullOrEmpty(itemId))
                                            {
                                                Item item = GetItem(itemId);
                                                // Pairs whose item id GetItem cannot resolve are
                                                // skipped without error.
                                                if (item != null)
                                                {
                                                    string value = pairEl.GetAttribute("Value");
                                                    object oValue = null;
                                                    FieldInfo fieldInfo;
                                                    // An unknown field symbol aborts the whole read
                                                    // through the outer catch, so no values from this
                                                    // file are kept.
                                                    if (!Fields.TryGetValue(symbol, out fieldInfo))
                                                    {
                                                        throw new Exception(String.Format("Storage {0}, bad  or missing field {1}", Info.DataFileName, symbol));
                                                    }
                                                    UserFieldInfo userField = fieldInfo as UserFieldInfo;
                                                    // A value the converter rejects is stored as null
                                                    // instead of failing the read. A missing Value
                                                    // attribute reaches the converter as an empty
                                                    // string.
                                                    try
                                                    {
                                                        oValue = userField.Converter.ConvertFromString(value);
                                                    }
                                                    catch
                                                    {
                                                        oValue = null;
                                                    }
                                                    values.SetValue(symbol, account, item, oValue);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    m_Values = values;

                    LastRead = DateTime.Now;
                    return true;
                }
                catch (Exception ex)
                {
                    AceLogger.WriteException(ex, String.Format("Bad storage file fmt '{0}'", fileName));
                    return false;
                }
            }
        }
        /// <summary>
        /// Returns null on success, or a short error message when the file cannot be loaded or
        /// written.
        /// </summary>
        protected override string WriteAllValues()
        {
            XmlDocument doc = new XmlDocument();
            string fileName = GetDataFileName();
            try
            {
                // The existing file is loaded first so that, in embedded mode, the rest of the
                // user document survives and only Data is replaced. If the file cannot be loaded,
                // nothing is written.
                doc.Load(fileName);
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, String.Format("WriteAllValues: Failed to load storage data '{0}'", fileName));
                return "Failed to write to storage file";
            }
            try
            {
                XmlElement dataEl = null;
                lock(m_SynchObj)
                {
                    dataEl = doc.CreateElement("Data");
                    // Every field in Fields gets a Field element, even when it has no stored
                    // values.
                    foreach (UserFieldInfo uField in Fields.Values)
                    {
                        XmlElement fieldEl = doc.CreateElement("Field");
                        fieldEl.SetAttribute("Symbol", uField.Symbol);
                        Dictionary<string, Dictionary<Item, object>> valuesByAccount;
                        if ((m_Values != null) && m_Values.TryGetValue(uField.Symbol, out valuesByAccount) && (valuesByAccount != null))
                        {
                            foreach (var keyValuePair in valuesByAccount)
                            {
                                XmlElement accountEl = doc.CreateElement("Account");
                                // The Id attribute is written only for account files with a
                                // non-empty key, so all other accounts round-trip as the empty
                                // key.
                                if (Info.IsAccount && !String.IsNullOrEmpty(keyValuePair.Key))
                                {
                                    accountEl.SetAttribute("Id", keyValuePair.Key);
                                }
                                foreach (var pair in keyValuePair.Value)
                                {
                                    XmlElement pairEl = doc.CreateElement("Pair");
                                    pairEl.SetAttribute("Item", pair.Key.Symbol);
                                    // Null values omit the Value attribute. Non-null values are
                                    // written with ToString, while reading parses them back with
                                    // the field's converter.
                                    if (pair.Value != null)
                                    {
                                        pairEl.SetAttribute("Value", pair.Value.ToString());
                                    }
                                    accountEl.AppendChild(pairEl);
                                }
                                fieldEl.AppendChild(accountEl);
                            }
                        }
                        dataEl.AppendChild(fieldEl);
                    }
                }
                XmlElement rootEl = null;
                // Embedded mode swaps the Data element into the loaded user document and writes it
                // back to the user file.
                if (String.IsNullOrEmpty(Info.DataFileName))
                {
                    rootEl = doc.DocumentElement;    
                    XmlElement el1 = rootEl.SelectSingleNode("Data") as XmlElement;
                    if (el1 != null)
                    {
                        rootEl.ReplaceChild(dataEl, el1);
                    }
                    else
                    {
                        rootEl.AppendChild(dataEl);
                    }
                    AceFile.Instance.TryWriteUserXmlFile(null, doc, Info.FileName);
                }
                else
                {
                    // Separate mode discards the loaded content and writes a new document that
                    // holds only Storage and Data.
                    doc.RemoveAll();
                    rootEl = doc.CreateElement("Storage");
                    rootEl.AppendChild(dataEl);
                    doc.AppendChild(rootEl);
                    AceFile.Instance.TryWriteUserXmlFile(null, doc, Info.DataFullFileName);
                }
                LastRead = DateTime.Now;
                return null;
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, String.Format("Failed to write storage data '{0}'", fileName));
                return "Failed to write to storage file";
            }
        }

        /// <summary>
        /// Identifies this storage as the XML kind of user file.
        /// </summary>
        public override UserFileType UserFileType
        {
            get { return UserFileType.XML; }
        }
    }
}
