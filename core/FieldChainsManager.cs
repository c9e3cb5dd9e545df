/*
 * Builds and serves an in-memory tree of field chains described by the FieldChains.ace XML file.
 * Initialize registers for core notifications and runs ReInit. ReInit loads an English-to-Hebrew
 * name map, then, under a lock on the chain dictionary, clears the dictionary and walks the XML
 * from its root. That walk creates chains, fields and query-driven auto items, skipping elements
 * that fail the Perm check. Chains built from the XML are stored by lowercased symbol, and lookups
 * lowercase their input. GetFieldChain reads that dictionary, may refresh a chain's content from
 * the server and cache its sub-chains, and returns a copy enriched with per-field details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Data;

namespace Lanralin.Core
{
    public class FieldChainsManager : ICoreNotify
    {
        public static readonly FieldChainsManager Instance = new FieldChainsManager();

        /// <summary>
        /// Keyed by lowercased chain symbol. It is also the lock object for rebuilds and lookups,
        /// and it is cleared and refilled in place rather than replaced, so the lock target stays
        /// the same.
        /// </summary>
        private Dictionary<string, FieldChain> m_FieldChainsDictionary = new Dictionary<string, FieldChain>();
        private DateTime m_LastFieldChainsRead = DateTime.MinValue;
        private string m_RootChainSymbol = string.Empty;
        /// <summary>
        /// Filled from ns2heb.ace and applied by AddChainToCache to chains fetched from the server;
        /// keys match ignoring case.
        /// </summary>
        private Dictionary<string, string> m_Eng2HebDictionary = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

        private string solvelin = "solvelin:";

        private FieldChainsManager()
        {
        }

        public void Initialize(ICoreServer core)
        {
            core.RegisterNotificationListener(this);
            ReInit();
        }

        private void ReInit()
        {
            string file = "FieldChains.ace";
            XmlDocument doc = FensaVio.Misc.ReadFromFile(file, false);

            // Returning here leaves the previously loaded chains and the update time in place.
            if( doc == null )
            {
            	AceLogger.WriteError("FieldChainsManager: Could not find {0} file", file);
            	return;
            }
            
            // Runs outside the lock; the translation map is cleared only once ns2heb.ace has been
            // found and read, so a missing file keeps the old entries.
            ReadNs2HebTranslationFile();

            // Lookups take this same lock, so readers never see a half-built tree; Monitor locks
            // are reentrant, so the nested lock in InternalGetFieldChain during the build does not
            // block.
            lock (m_FieldChainsDictionary)
            {
                Init(doc);
            }
            // Updated even when Init stopped early on a bad root, in which case the dictionary
            // stays empty.
            m_LastFieldChainsRead = DateTime.Now;            
            Logger.WriteInfo("FieldChainsManager initialized with {0} chains", m_FieldChainsDictionary.Keys.Count);
          
        }
        public void OnNotification(string msg)
        {
            // fields chains needs to be updated in case m2kdaily repository changes
            if (msg == CoreResult.m2kdailyNotify.ToString() || msg == CoreResult.coredailyFileNotify.ToString() || msg == CoreResult.permNotify.ToString())
            {
                ReInit();
            }
        }

        /// <summary>
        /// Reports only the last load time, regardless of userId; before any load it shows
        /// DateTime.MinValue as "01-01-01 00:00:00".
        /// </summary>
        public XmlElement GetStatus(string userId, XmlDocument doc)
        {
            XmlElement ret = doc.CreateElement("FieldChains");
            ret.SetAttribute("UpdateTime", m_LastFieldChainsRead.ToString("dd-MM-yy HH:mm:ss"));
            return ret;
        }

        private void ReadNs2HebTranslationFile()
        {
            string filepath = AceFile.Instance.GetFile(null, "ns2heb.ace", false);
            if (string.IsNullOrEmpty(filepath))
                return;
            XmlDocument doc = new XmlDocument();
            if (!AceFile.Instance.TryReadUserXmlFile(null, doc, filepath))
                return;

            // Only direct Namespace children of the root are read; entries lacking either
            // attribute are skipped, and a later duplicate value overwrites an earlier one.
            XmlNodeList theNamespaces = doc.DocumentElement.SelectNodes("Namespace");
            m_Eng2HebDictionary.Clear();
            foreach (XmlNode ns in theNamespaces)
            {
                XmlElement thens = ns as XmlElement;
                if (thens != null)
                {
                    string val = thens.GetAttribute("value");
                    string heb = thens.GetAttribute("hebrew");
                    if (!string.IsNullOrEmpty(val) && !string.IsNullOrEmpty(heb))
                        m_Eng2HebDictionary[val] = heb;
                }
            }
        }
        /// <summary>
        /// Symbol of the root chain found in FieldChains.ace
        /// </summary>
        public string RootChainSymbol
        {
            get { return m_RootChainSymbol; }
        }

        /// <summary>
        /// Expects the caller to hold the dictionary lock. Clearing first means that a missing or
        /// misnamed root, or a root denied by Perm, leaves lookups finding nothing.
        /// </summary>
        private void Init( XmlDocument doc )
        {
            m_FieldChainsDictionary.Clear();
            XmlElement rootElement = doc.DocumentElement;
            if( rootElement == null )
            {
                return;
            }
            
            if( rootElement.Name != "FieldChain" )
            {
                AceLogger.WriteError( "FieldChainsManager: FieldChains Content document must have FieldChain as root element" );
                return;
            }

            
            FieldChain rootChain = CreateChain( rootElement );
            if( rootChain == null )
            {
                AceLogger.WriteError( "FieldChainsManager: Failed to create root chain" );
                return;
            }

            m_RootChainSymbol = rootChain.Symbol;
            ChainInit( rootChain , rootElement );
        }

        /// <summary>
        /// Recursively builds a chain's Content from the element's children in document order.
        /// Children without a Symbol attribute, and elements with any other name, are skipped; this
        /// includes AutoFields, which need a Symbol even though their items take FieldSymbol.
        /// </summary>
        private void ChainInit( FieldChain me , XmlElement el )
        {
            if( el == null )
            {
                return;
            }

            FieldInfoList contents = new FieldInfoList();
            foreach (XmlNode child in el.ChildNodes)
            {
                XmlElement childElement = child as XmlElement;
                if( childElement == null )
                {
                    continue;
                }

                string symbol = childElement.GetAttribute( "Symbol" );
                if( string.IsNullOrEmpty( symbol ) )
                {
                	continue;
                }
                
                if( childElement.Name == "FieldChain" )
                {
                	// A chain already registered under this symbol is reused, which also keeps
                	// Dictionary.Add in CreateChain from throwing on a duplicate key; its content
                	// is then rebuilt from this element.
                	FieldChain chain = InternalGetFieldChain( symbol );
                    if( chain == null )
                    {
                        chain = CreateChain( childElement );
                    }

                    if( chain != null )
                    {
	                    ChainInit( chain , childElement );
	                    contents.Add(chain);
                    }
                    
                    continue;
                }
                
                if( childElement.Name == "Field" )
                {
                    FieldInfo fieldInfo = CreateFieldInfo( childElement );
                    if( fieldInfo != null )
                    {
                    	contents.Add( fieldInfo );
                    }
                    continue;
                }

                if( childElement.Name == "AutoChain" )
                {
                	FieldChain chain = InternalGetFieldChain( symbol );
                	if( chain == null)
                	{
                		chain = CreateChain( childElement );
                	}

                	if( chain != null)
                	{
                		FillAutoChain( chain , childElement );
                		contents.Add( chain );
                	}
                	
                    continue;
                }

                // Auto fields are spliced directly into the current chain rather than wrapped in a
                // sub-chain.
                if( childElement.Name == "AutoFields")
               	{
                	FieldInfoList l = GetAutoChainFields( childElement );

                	if( l != null && l.Count > 0)
                	{
                		contents.AddRange( l );
                	}
                	
                    continue;
                }
            }            
            // Overwrites earlier content, so a chain defined by several elements ends up with the
            // children of the last one processed.
            me.Content = contents.ToArray();
        }

        /// <summary>
        /// Runs the element's Query against its Db and makes one field per row from the first
        /// column. Returns null when Perm denies the element or the query reports an error, and an
        /// empty list when there are no rows or no columns.
        /// </summary>
        private FieldInfoList GetAutoChainFields(XmlElement childElement )
        {
            if (!AllowPerm(childElement))
                return null;
        	string query = childElement.GetAttribute("Query");
        	string db = childElement.GetAttribute( "Db" );

        	string symbol = childElement.GetAttribute("FieldSymbol");
        	string context = childElement.GetAttribute("FieldContext");
        	string caption = childElement.GetAttribute("FieldCaption");
        	string header = childElement.GetAttribute("FieldHeader");

        	string res;
        	DataTable dt = LanralinDbQueryExecuter.ExecuteQuery( db , query , out res , false );

        	if( !string.IsNullOrEmpty( res ) )
        	{
        		AceLogger.WriteError( "FieldChainsManager.ChainInit: Auto chain: Error {0} for query {1}::{2}" , res , db , query);
        		return null;
        	}

        	FieldInfoList l = new FieldInfoList();
        	List<string> items = GetItemsFromTable( dt );

        	foreach( string item in items)
        	{
        		FieldInfo fi = CreateAutoFieldInfo( symbol , context , item , caption , header );
        		if( fi != null)
        		{
        			l.Add( fi );
        		}
        	}

        	return l;
        }
        
        /// <summary>
        /// On denial or query failure the chain's content is left unchanged.
        /// </summary>
        private void FillAutoChain( FieldChain chain , XmlElement childElement )
        {
            if (!AllowPerm(childElement))
                return;
        	FieldInfoList contents = GetAutoChainFields(childElement);
        	if( contents == null )
        	{
        		return;
        	}
        	
        	chain.Content = contents.ToArray();
        }
        
        /// <summary>
        /// Only column 0 is read, converted with ToString, so a DBNull value becomes an empty
        /// string.
        /// </summary>
        private List<string> GetItemsFromTable(DataTable table)
        {
        	if( table.Columns.Count == 0)
        	{
        		return new List<string>();
        	}

        	List<string> l = new List<string>();
        	foreach( DataRow row in table.Rows )
        	{
        		l.Add( row[0].ToString());
        	}
        	
        	return l;
        }
        
        /// <summary>
        /// Example: FieldSymbol "px", FieldContext "idx" and row value "AB1" give the symbol
        /// "px{idx:ab1}" after lowercasing. An empty FieldSymbol yields no field.
        /// </summary>
        private FieldInfo CreateAutoFieldInfo( string symbol , string context , string item ,string caption , string header)
        {
        	if( string.IsNullOrEmpty( symbol ))
        	{
        		return null;
        	}

        	symbol = symbol + "{" + context + ":" + item + "}";
            // The item's display name, or a fixed fallback text when the server has none, is
            // appended to both caption and header.
            string name = NorvaNoServer.Instance.GetData(string.Empty, item, "name") as string;
            if (name == null)
                name = "מדד אינדקס";
            caption += name;
            header += name;
        	symbol = symbol.ToLower();
        	return new FieldInfo( symbol , caption, null , header );
        }
        
        /// <summary>
        /// No Perm attribute means allowed; otherwise the server decides, with the last argument
        /// true only for "ri" and "di".
        /// </summary>
        private bool AllowPerm( XmlElement el )
        {
        	string perm = el.GetAttribute( "Perm" );
            bool isPerm = perm == "ri" || perm == "di";

        	return String.IsNullOrEmpty( perm ) || NorvaNoServer.Instance.AllowPermission(string.Empty, perm , isPerm);
        }

        /// <summary>
        /// An empty Caption falls back to the symbol as written, before lowercasing. The new chain
        /// is registered with Dictionary.Add, which throws on a symbol already present, so
        /// ChainInit looks nested chains up first.
        /// </summary>
        private FieldChain CreateChain( XmlElement el )
        {
            if( el == null )
            {
                return null;
            }

            if (!AllowPerm(el))
                return null;
            
            string symbol = el.GetAttribute( "Symbol" );
            string caption = el.GetAttribute( "Caption" );

            if( string.IsNullOrEmpty( symbol ) )
            {
                return null;
            }

            if (string.IsNullOrEmpty(caption))
            {
                caption = symbol;
            }

            symbol = symbol.ToLower();

            string src = el.GetAttribute("Source");
            FieldChain f = new FieldChain( symbol , caption , src );
            m_FieldChainsDictionary.Add( symbol , f );
            return f;
        }

        private FieldInfo CreateFieldInfo( XmlElement el )
        {
            if( el == null )
            {
                return null;
            }

            if (!AllowPerm(el))
                return null;
            
            string symbol = el.GetAttribute( "Symbol" );
            string caption = el.GetAttribute( "Caption" );
            string header = el.GetAttribute( "Header" );
            if( string.IsNullOrEmpty( symbol ) )
            {
                return null;
            }

            
            // A leading "solvelin:" prefix, matched in any case, is removed and the rest trimmed,
            // so "SOLVELIN: X" becomes "x".
            if( symbol.StartsWith( solvelin , StringComparison.OrdinalIgnoreCase ) )
            {
            	symbol = symbol.Remove( 0 , solvelin.Length );
            	symbol = symbol.Trim();
            }

            symbol = symbol.ToLower();

            return new FieldInfo( symbol , caption ,null, header );
        }
        
       
        
        /// <summary>
        /// An empty symbol selects the root chain. The cached instance itself is returned, so
        /// changes made to it persist for later lookups.
        /// </summary>
        private FieldChain InternalGetFieldChain( string symbol )
        {
            if( string.IsNullOrEmpty( symbol ) )
            {
                symbol = m_RootChainSymbol;
            }
            
            symbol = symbol.ToLower();
            FieldChain fc = null;
            // Lookups lock the dictionary, and ReInit holds the same lock while rebuilding it.
            lock( m_FieldChainsDictionary )
            {
            	if( m_FieldChainsDictionary.TryGetValue( symbol , out fc ) )
	            {
	                return fc;
	            }
            }
            
            return null;
        }

        public FieldChain GetFieldChain(string userId, string symbol )
        {
            FieldChain chain = InternalGetFieldChain( symbol );
            if( chain == null )
                return null;

            FieldChain ret = new FieldChain(chain.Symbol, chain.Name, chain.Source);
            // When the Source and the requested symbol, each reduced by its regex pattern, are
            // equal ignoring case, the content is fetched again from the server for this user.
            if (!string.IsNullOrEmpty(chain.Source))
            {
                string mySrc = chain.Source - (rx)"@.*$" / "";
                string mySymbol = symbol - (rx)@"\..*$" / "";
                if (String.Compare(mySrc, mySymbol, true) == 0)
                {
                    var fields = NorvaNoServer.Instance.GetFieldsInfoFrom(userId, chain.Source);
                    if (fields != null)
                    {
                        // Assigned to the cached chain, so the refreshed content is kept for every
                        // later caller.
                        chain.Content = fields;
                        lock (m_FieldChainsDictionary)
                        {
                            // Other cached chains with the same Source but a different symbol are
                            // removed before the fetched sub-chains are cached, so entries for
                            // that source then come only from this fetch and this chain.
                            var toRemove = (from x in m_FieldChainsDictionary where x.Value.Source == chain.Source && x.Value.Symbol != chain.Symbol select x.Key).ToArray();
                            foreach (var key in toRemove)
                            {
                                m_FieldChainsDictionary.Remove(key);
                            }
                            AddChainToCache(chain.Content);
                        }
                    }
                }
            }
            // Sub-chains, and fields carrying a Source or Context, are copied as they are; any
            // other field is replaced by the server's details for its full symbol when those
            // exist.
            if (chain.Content != null && chain.Content.Length > 0)
            {
                List<FieldInfo> fieldInfoList = new List<FieldInfo>();
                for (int i = 0; i < chain.Content.Length; i++)
                {
                    var fi = chain.Content[i];
                    if (fi.IsChain)
                    {
                        fieldInfoList.Add(fi);
                        continue;
                    }
                    if (!string.IsNullOrEmpty(fi.Source) || fi.Context != null)
                    {
                        fieldInfoList.Add(fi);
                        continue;
                    }
                    var details = NorvaNoServer.Instance.GetFieldInfo(fi.FullSymbol, userId);
                    if (details != null)
                        fieldInfoList.Add(details);
                    else
                        fieldInfoList.Add(fi);
                }
                ret.Content = fieldInfoList.ToArray();
            }
            return ret;
        }

        /// <summary>
        /// Recursively caches each FieldChain among the items under its Symbol, using the indexer
        /// so existing entries are overwritten rather than throwing. Before caching, it renames
        /// Name and Header through the translation map when a match exists. Plain fields are
        /// skipped.
        /// </summary>
        private void AddChainToCache(FieldInfo[] fiList)
        {
            foreach (var fi in fiList)
            {
                FieldChain fc = fi as FieldChain;
                if (fc == null)
                    continue;
                string hebrname;
                if (!string.IsNullOrEmpty(fc.Name) && m_Eng2HebDictionary.TryGetValue(fc.Name, out hebrname))
                    fc.Name = hebrname;
                if (!string.IsNullOrEmpty(fc.Header) && m_Eng2HebDictionary.TryGetValue(fc.Header, out hebrname))
                    fc.Header = hebrname;
                m_FieldChainsDictionary[fc.Symbol] = fc;
                if (fc.Content != null)
                    AddChainToCache(fc.Content);
            }
        }
    }
}
