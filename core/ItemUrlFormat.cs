/*
 * Builds item-specific URLs from one XML template file whose root must be ItemUrlFormat. The
 * constructor reads and validates the file and derives Symbol, Caption and Description from it.
 * GetUrl picks a provider node from the item id and its trade place, then finds the UrlFormat for
 * that exact item, its item type, or the provider as a whole. Format then fills placeholders with
 * values fetched from NorvaNoServer and local data folders. The parsed document is kept and reused
 * by every GetUrl call.
 */
using System;
using System.Linq;
using System.Xml;

namespace Lanralin.Core
{
    public class ItemUrlFormat
    {
        XmlDocument m_Doc;
        const string RootName = "ItemUrlFormat";

        /// <summary>
        /// Throws AceException if the file cannot be read or the root name differs. Symbol is the
        /// file name without extension, so "news.xml" gives "news", and Caption falls back to
        /// Symbol when empty.
        /// </summary>
        public ItemUrlFormat(string filePath)
        {  
            FilePath = filePath;
            m_Doc = new XmlDocument();
            if(!AceFile.Instance.TryReadUserXmlFile(null, m_Doc, FilePath))
                throw new AceException("Failed to construct '{0}'. The file '{1}' doesn't exist.", RootName, filePath);
            if(m_Doc.DocumentElement.Name != RootName)
                throw new AceException("Failed to construct '{0}'. The root element's name is '{1}' instead of '{0}'", RootName, m_Doc.DocumentElement.Name);

            Symbol = System.IO.Path.GetFileNameWithoutExtension(FilePath);

            Caption = GetAttributeValue(m_Doc.DocumentElement, "Caption");
            if(string.IsNullOrEmpty(Caption))
                Caption = Symbol;
            Description = GetAttributeValue(m_Doc.DocumentElement, "Description");
            if(Description == null)
                Description = string.Empty;
        }

        /// <summary>
        /// An empty id selects the All node, and an id that fails the rx test against the
        /// all-digits pattern selects another fixed node. Remaining ids split on whether their
        /// trade_place starts with the tel_aviv constant.
        /// </summary>
        private string GetUrlNodeName(string userId, string itemid)
        {
            if(string.IsNullOrEmpty(itemid))
                return "All";
            if(itemid != (rx)@"^\d+$")
                return  "Yahoo";
            var tradePlace = NorvaNoServer.Instance.GetData(userId, itemid, "trade_place", null) as string;
            const string tel_aviv = "תל אביב";
            if(!string.IsNullOrEmpty(tradePlace) && tradePlace.StartsWith(tel_aviv))
                return "Solvelin";
            return "Intl";
        }

        /// <summary>
        /// A provider node missing from the file falls back to All. An empty format yields an empty
        /// string, but Format can return null when issuer or formal-name data is missing.
        /// </summary>
        public string GetUrl(string userId, string itemid)
        {
            string nodeName = GetUrlNodeName(userId, itemid);
            XmlNode dataProviderNode = m_Doc.DocumentElement.SelectSingleNode(nodeName);
            if(dataProviderNode == null)
                dataProviderNode = m_Doc.DocumentElement.SelectSingleNode("All");
            string urlFormat = GetUrlFormat(itemid, dataProviderNode);
            if(string.IsNullOrEmpty(urlFormat))
                return string.Empty;
            return Format(userId, urlFormat, itemid);
        }

        /// <summary>
        /// Replaces the $ISSUERID$, $SYMBOL$, $FORMALNAME$ and $APPLICATIONDATA$ placeholders in
        /// that order.
        /// </summary>
        private string Format(string userId, string urlFormat, string symbol)
        {
            const string issuerIdFormatter = "$ISSUERID$";
            const string symbolFormatter = "$SYMBOL$";
            const string formalNameFormatter = "$FORMALNAME$";
            const string applicationDataFormatter = "$APPLICATIONDATA$";
                        
            if (urlFormat.Contains(issuerIdFormatter))
            {
                object issuerIdObject = NorvaNoServer.Instance.GetData(userId, symbol, "issuer_num", null);
                string issuerId = issuerIdObject == null ? string.Empty : issuerIdObject.ToString();

                if (string.IsNullOrEmpty(issuerId))
                    return null;

                string formattedIssuerId = issuerId.ToString();
                // Example: issuer "1234" becomes "001234", and symbol "12345" becomes "00012345".
                // The padded symbol is then used both for $SYMBOL$ and for the official_symbol
                // lookup below.
                formattedIssuerId = formattedIssuerId.PadLeft(6, '0');
                urlFormat = urlFormat.Replace(issuerIdFormatter, formattedIssuerId);
                symbol = symbol.PadLeft(8, '0');
            }
            urlFormat = urlFormat.Replace(symbolFormatter, symbol);

            if (urlFormat.Contains(formalNameFormatter))
            {
                var formalNameObject = NorvaNoServer.Instance.GetData(userId, symbol, "official_symbol", null);
                string formalName = formalNameObject as String;
                if (string.IsNullOrEmpty(formalName))
                    return null;

                string formattedFormalNameId = formalName.ToString();
                // Trailing dots and leading slashes or dots are stripped before insertion.
                formattedFormalNameId = formattedFormalNameId.TrimEnd('.').TrimStart('/', '.');
                if (formattedFormalNameId == (rx)@"\.")
                    formattedFormalNameId = rx.Pre;
                urlFormat = urlFormat.Replace(formalNameFormatter, formattedFormalNameId);
            }

            if (urlFormat.Contains(applicationDataFormatter))
            {
                string dataFolder = AceFile.Instance.UserAppData;

                // For file URLs, the user data folder is used unless the file is missing there but
                // exists under AceAppData.
                if (urlFormat.StartsWith("file"))
                {
                    string urlFormatToCheck = urlFormat;
                    urlFormatToCheck = urlFormatToCheck.Replace("file:///", "");
                    var filePathToCheck = urlFormatToCheck.ToString().Replace(applicationDataFormatter, AceFile.Instance.UserAppData);
                    if (!System.IO.File.Exists(filePathToCheck))
                    {
                        filePathToCheck = urlFormatToCheck.ToString().Replace(applicationDataFormatter, AceFile.Instance.AceAppData);
                        if (System.IO.File.Exists(filePathToCheck))
                            dataFolder = AceFile.Instance.AceAppData;
                    }
                }

                urlFormat = urlFormat.Replace(applicationDataFormatter, dataFolder);
            }
            return urlFormat.ToString();
        }

        /// <summary>
        /// Lookup order is Items/Item with a matching Symbol attribute, then Types/&lt;item type
        /// name&gt;, then the provider node itself. The item id is inserted into the XPath
        /// unescaped.
        /// </summary>
        private string GetUrlFormat(string itemid, XmlNode dataProviderNode)
        {
            if(dataProviderNode == null)
                return null;

            XmlNode itemsNode = dataProviderNode.SelectSingleNode("Items");
            XmlNode m_node = null; 
            if(itemsNode != null && itemsNode.ChildNodes.Count > 0)
            {
                string query = string.Format("Item[@Symbol='{0}']", itemid);
                m_node = itemsNode.SelectSingleNode(query);
            }
            ItemType itemType = ItemType.EmptyItem;
            ItemInfo ii = NorvaNoServer.Instance.GetItemInfo(itemid, "");
            if (ii != null)
                itemType = ii.ItemType;

            if(m_node == null)
            {
                var typesNode = dataProviderNode.SelectSingleNode("Types");
                if (typesNode != null)
                    m_node = typesNode.SelectSingleNode(itemType.ToString());
            }
            if(m_node == null)
                m_node = dataProviderNode;

            string urlFormat = GetAttributeValue(m_node, "UrlFormat");

            return urlFormat;
        }

        private string GetAttributeValue(XmlNode node, string attributeName)
        {
            XmlElement e = node as XmlElement;
            if(e == null)
                return string.Empty;
            string v = e.GetAttribute(attributeName);
            if(v == null)
                return string.Empty;
            return v;
        }

        public string FilePath { get; private set; }
        public string Symbol { get; private set; }
        public string Caption { get; private set; }
        public string Description { get; private set; }
    }
}
