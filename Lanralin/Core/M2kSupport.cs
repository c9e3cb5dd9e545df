using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using FensaVio;
using System.Text.RegularExpressions;

namespace Lanralin.Core
{
	class M2kSupport
	{
		internal static void DoBursaParams()
		{
			Logger.WriteInfo("M2kSupport: Creating BursaPrams...");
			string dailyDataDir = Path.Combine(FensaVio.Misc.GetApplicationDirectory(), "DailyData");
			if (!Directory.Exists(dailyDataDir))
			{
				AceLogger.WriteError("M2kSupport: work directory {0} not found", dailyDataDir);
				return;
			}
			string m2kDir = Path.Combine(dailyDataDir, "m2k");
			string[] cfgFiles = { 
				Path.Combine(m2kDir, "m2kcalc.cfg"),
				Path.Combine(m2kDir, "bursa.set") 
			};
			const string templateFilename = "BursaParams.template.ace";
			string outFilename = Path.Combine(m2kDir, "BursaParams.ace");

			XmlDocument xmlTemplate = FensaVio.Misc.ReadFromFile(templateFilename, false);
			if ((xmlTemplate == null) || String.IsNullOrEmpty(xmlTemplate.OuterXml))
			{
				AceLogger.WriteError("M2kSupport: cannot create BursaParams. Template {0} not found", templateFilename);
				return;
			}
			if (!CfgToXml(cfgFiles, outFilename, xmlTemplate))
			{
				AceLogger.WriteError("M2kSupport - FileConvert failed.");
				return;
			}
			Logger.WriteInfo("M2kSupport - Create BursaParams successfully.");
		}

		/// <summary>
		/// Returns false on a missing or empty source file, or on any template error. In those
		/// cases no output file is written.
		/// </summary>
		private static bool CfgToXml(string[] inCfgFiles, string outXmlFile, XmlDocument template)
		{
			Dictionary<string, string> items = new Dictionary<string, string>();

			// Collect items from the source files
			foreach (string fn in inCfgFiles)
			{
				if (!File.Exists(fn))
				{
					AceLogger.WriteError("Bad or missing '{0}'.", fn);
					return false;
				}
				string[] lines;
				lines = File.ReadAllLines(fn);

				Dictionary<string, string> m2kDict;
				m2kDict = ProcessM2kConfigFile(lines);
				if (m2kDict == null || m2kDict.Count == 0)
				{
					AceLogger.WriteError("'{0}' is bad or empty ", fn);
					return false;
				}
				string prefix = string.Empty;
				// for multiple source files we add file name prefix. dict must be unique, but not for multi same field
				if (inCfgFiles.Length > 1)
				{
					// With several source files, keys look like "m2kcalc.cfg::General::BursaDate".
					// This keeps keys from different files apart, so items.Add does not throw on a
					// duplicate.
					prefix = Path.GetFileName(fn) + "::";
				}
				foreach (KeyValuePair<string, string> kv in m2kDict)
				{
					items.Add(prefix + kv.Key, kv.Value);
				}
			}

			// Then fill the template with the collected items
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.PreserveWhitespace = true;

				XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-8", "yes");
				doc.AppendChild(xmldecl);
				doc.AppendChild(doc.CreateWhitespace("\r\n"));

				// Element and attribute names come from the template. Only attribute values are
				// substituted.
				XmlElement rootNode = templateToXml(doc, template.DocumentElement, items);

				if (rootNode == null)
					throw new AceException("Bad template - bad or missing data");

				// MS way to remove one empty line...
				rootNode.InnerXml = Regex.Replace(rootNode.InnerXml, @"^\s*\r\n", "", RegexOptions.Multiline);
				doc.AppendChild(rootNode);
				doc.Save(outXmlFile);
			}
			catch (Exception ex)
			{
				AceLogger.WriteError(string.Format("Cannot create {0} - bad template ? \n{1}", outXmlFile, ex.Message));
				return false;
			}
			return true;
		}

		private static XmlElement templateToXml(XmlDocument doc, XmlElement el, Dictionary<string, string> data)
		{
			XmlElement rootEl = doc.CreateElement(el.Name);
			foreach (XmlAttribute attr in el.Attributes)
			{
				string valString = attr.Value;
				if (valString.StartsWith("@"))
				{
					int idx = -1;
					string key = attr.Value.Substring(1);
					// A trailing "[n]" selects the n-th token, counted from zero, of the
					// whitespace-separated value. Example: "@k[1]" with k = "3 7 9" gives "7".
					Match m = Regex.Match(key, @"\[(\d+)\]$");
					if (m.Success)
					{
						key = m.Result("$`");
						idx = int.Parse(m.Groups[1].Value);
					}

					if (!data.ContainsKey(key))
					{
						// A missing key fails the whole conversion for an element that has
						// children. A childless element is left out of the output instead.
						if (el.HasChildNodes) // a scope
							throw new AceException("template  element w/ child  key {0} - not exits in source file.", key);
						else
							return null; // skip empty and unknown attributes
					}

					valString = data[key];
					if (idx != -1)
					{
						string[] parts = valString.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
						if (idx >= parts.Length)
							throw new ArgumentException("template key " + attr.Value + " has bad item part.");
						valString = parts[idx];
					}
				}
				rootEl.SetAttribute(attr.Name, valString);
			}

			if (el.HasChildNodes)
			{
				foreach (XmlNode node in el.ChildNodes)
				{
					XmlNode nd = null;
					// Template comments are not copied. Text and whitespace nodes are copied as
					// they are.
					if (node.NodeType != XmlNodeType.Comment)
					{
						if (node.NodeType == XmlNodeType.Element)
							nd = templateToXml(doc, (XmlElement)node, data); // recursive
						else
							nd = doc.ImportNode(node, true);
						if (nd != null)
							rootEl.AppendChild(nd);
					}
				}
			}
			return rootEl;
		}

		private static Dictionary<string, string> ProcessM2kConfigFile(string[] lines)
		{
			// Arrive executable .cfg (based on M2k) files, sections and XY lines

			// String sample: "m2kcalc.cfg	::[General]::BursaDate=DATEFORMAT(SYSDATE,abcd)"

			string sectionPrefix = default(String);
			Match m = default(Match);
			Dictionary<string, string> configs = new Dictionary<string, string>();
			string fld = default(String);
			string val = default(String);
			// Returns null for an empty file or for any line that is not a comment, a section
			// header or an x=y line.
			if (lines == null || lines.Length == 0)
			{
				return null;
			}
			// processing the file cfg file lines
			foreach (string l in lines)
			{
				// trim (both sides) any spaces, spaces is determined from the Char.IsWhiteSpace class method
				string line = l.Trim();
				if (line == string.Empty || line[0] == '#')
					continue;

				// arrive section, save its name and continue
				m = Regex.Match(line, @"^\[(.*)\]$");
				if (m.Success)
				{
					sectionPrefix = m.Groups[1].Value + "::";
					continue;
				}

				// The first group is lazy, so "a=b=c" gives key "a" and value "b=c".
				m = Regex.Match(line, @"^(.*?)\s*=\s*(.*)$");

				if (!m.Success)
				{
					AceLogger.WriteError("non x=y line: " + line);
					return null;
				}

				// if we are here, the pattern has 'found(.*)'
				fld = sectionPrefix + m.Groups[1].Value.Trim();
				val = m.Groups[2].Value.Trim();

				// Save with key. add if key not exists
				if (!configs.ContainsKey(fld))
				{
					configs.Add(fld, val);
				}
				else
				{
					// A repeated key keeps all of its values joined with ';', in file order.
					configs[fld] += ";" + val;
				}
			} // foreach

			return configs;
		}

	}
}
