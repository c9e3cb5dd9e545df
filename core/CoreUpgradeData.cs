/*
 * Reads an extra hub mode from a corehubmode element directly under the document root, then reads
 * the common upgrade data through the base class. The method returns true only when both the hub
 * mode and the base data were found.
 */
using System;
using Lanralin;
using Solvelin;


namespace Lanralin.Core
{
    public class CoreUpgradeData : Lanralin.UpgradeData
    {
        public CoreUpgradeData() : base() { }

        /// <summary>
        /// return only or plus notifications
        /// </summary>
        public UpgHubMode CoreHubMode { get; set; }
                
        public override bool ReadUpgradeInfoFile( System.Xml.XmlDocument doc )
        {
            // A null document returns false before CoreHubMode is reset or the base reader runs.
            if (doc == null)
            {
                Logger.WriteInfo("no upgrade Info xml");
                return false;
            }
            Boolean found = false;
            // The reset makes a missing node or an unparsable value leave None instead of a value
            // from an earlier read.
            CoreHubMode = UpgHubMode.None;
            System.Xml.XmlNode node = doc.DocumentElement.SelectSingleNode("corehubmode");
            if (node != null)
            {
                for (Int32 i = 0; i < node.Attributes.Count; i++)
                {
                    System.Xml.XmlAttribute attr = node.Attributes[i];
                    // The attribute name is matched case-insensitively, and the loop stops at the
                    // first Value attribute whether it parses or not.
                    if (String.Compare(attr.Name, "Value", true) != 0)
                    {
                        continue;
                    }
                    else
                    {
                        UpgHubMode hubMode = UpgHubMode.None;
                        // TryParse with no ignore-case flag matches enum names case-sensitively
                        // and also accepts numeric strings.
                        if (Enum.TryParse<UpgHubMode>(attr.Value, out hubMode))
                        {
                            found = true;
                            CoreHubMode = hubMode;
                            break;
                        }
                        else
                        {
                            CoreHubMode = UpgHubMode.None;
                            found = false;
                            break;
                        }

                    }
                }
            }

            // The base reader runs even when the hub mode was not found, so its data is still
            // loaded; the result is false if either part fails.
            Boolean foundBase = base.ReadUpgradeInfoFile( doc );
            return (found && foundBase);
        }
    }
}
