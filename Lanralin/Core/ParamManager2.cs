/*
 * Keeps one XML parameter tree per user in memory and answers value lookups against it. On first
 * access a user's ParamsTree.ace is patched on disk from a shared diff file and a set of name
 * substitutions, then read, then has every id attribute lower-cased, then gets values from the
 * CoreZParams table written over it. A lookup turns an item and a parameter list into a
 * semicolon-joined path string through ParamsSearch, then walks the tree from the deepest key path
 * back toward the group root. Both the path strings and the resulting value sets are cached, and
 * equal value sets are shared through an interning table. Edits change the cached XmlDocument;
 * saving writes the file after a checked .bak copy and drops the affected caches so the next
 * access reloads. The instance lock guards the caches and the tree dictionary, while many XML
 * edits run outside it.
 */
using FensaVio;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Lanralin.Core
{
    /// <summary>
    /// Implements ICoreNotify so that the notices listed in OnNotification refresh every loaded
    /// tree from the database.
    /// </summary>
    public class ParamManager2 : ICoreNotify
    {
        /// <summary>
        /// Listeners told through BeforeParamsChange before a tree is replaced or edited.
        /// RegisterUser and UnregisterUser lock the set itself, while OnBeforeParamsChange takes
        /// its snapshot under the instance lock.
        /// </summary>
        private HashSet<IParamsUser> m_Users = new HashSet<IParamsUser>();
        /// <summary>
        /// Resolves a user, a parameter list and an item into the ParameterPathes that GetXpath
        /// joins into a path string.
        /// </summary>
        private ParamsSearch m_ParamsSearch;
        /// <summary>
        /// Core server used to register this listener in the constructor and to send an update
        /// notice after each successful save.
        /// </summary>
        private ICoreServer m_Core;

        /// <summary>
        /// File name of each user's tree. GetDefaultParamsTree also reads a default tree of this
        /// name from AceAppData.
        /// </summary>
        public static readonly string ParametersTreeFileName = "ParamsTree.ace";
        /// <summary>
        /// Combined with RunDir and DailyData\m2k by BursaParametersXmlPath, the file that
        /// UpdateBursaParams reads.
        /// </summary>
        internal const string BursaParamsFileName = "BursaParams.ace";

        const string m_UserParamsGroupId = "userparams";
        const string m_NewUserParamSymbolPrefix = "uparam";
        /// <summary>
        /// Matches a whole symbol made of the uparam prefix followed by digits and captures the
        /// digits: uparam12 captures 12, while uparam or uparamX does not match.
        /// </summary>
        const string m_UserParamSymbolIndexPattern = "^uparam([0-9]+)$";
        const string m_NewUserParamNamePrefix = "פרמטר משתמש ";
        const string m_IdAttr = "@id";
        const string m_SourceAttr = "@source";
        /// <summary>
        /// Absolute path to one group element. The id must already be lower-case, because every
        /// loaded tree has its id attributes lower-cased.
        /// </summary>
        const string m_ParamGroupFormat = "/tree/calc[@id='{0}']";
        /// <summary>
        /// Root of all groups; TryGetParamValue appends the keys string directly to it.
        /// </summary>
        const string m_TreeFormat = "/tree/calc";
        /// <summary>
        /// Child step for a param by id, appended after a group or key path. It begins with '/', so
        /// it is joined without an extra separator.
        /// </summary>
        const string m_ParamFormat = "/param[@id='{0}']";
        const string m_ParamIdStartsWithFormat = "//param[starts-with(@id,'{0}')]";
        /// <summary>
        /// Matches a param either by its own id or by a source attribute naming that id, so params
        /// that point to another param receive the same updates.
        /// </summary>
        const string m_ParamIdOrSourceFormat = "/param[@id='{0}' or @source='{0}']";
        const string m_ConstParamFormat = "/constParam[@id='{0}']";
        const string m_GeneralCalcId = "General";
        /// <summary>
        /// selectedIndex is zero-based while XPath positions start at 1, hence the 1 +. A combo
        /// with selectedIndex 0 picks item[1]; with selectedIndex 2 it picks item[3].
        /// </summary>
        const string m_SelectedItemPath = "/combo/item[1 + ../@selectedIndex]";
        const string m_ParamValueAtIndexFormat = "./combo/item[1 + {0}]/@value";
        const string m_BursaItemPath = "/combo/item[@id='bursa']";
        const string m_InheritItemPath = "/combo/item[@id='inherit']";
        /// <summary>
        /// Finds the inherit items of every matching param at any depth of the tree, which
        /// UpdateInheritedNodes then refills.
        /// </summary>
        const string m_ParamsInheritItemsFormat = "//param[@id='{0}' or @source='{0}']/combo/item[@id='inherit']";
        const string m_ParamsDirectInheritItemValuesFormat = "./../node()/param[@id='{0}' or @source='{0}']/combo/item[@id='inherit']/@value";
        const string m_GeneralParamsDirectInheritItemValuesFormat = "./../../node()[@id!='General']/param[@id='{0}' or @source='{0}']/combo/item[@id='inherit']/@value";
        const string m_AllParamsWithIdSelectedValuePath = "//param[@id='{0}']//combo/item[1 + ../@selectedIndex]";
        const string m_UserParamFormat = "/tree/calc[@id='userparams']/param[@id='{0}']";

        /// <summary>
        /// Diff document loaded by LoadPatchFile from ParamTree.dif. It stays null until a file has
        /// loaded without error.
        /// </summary>
        private XDocument m_ParamTreeDiff = null;
        /// <summary>
        /// Maps (user, item symbol, parameter list) to the path string built by GetXpath. Only
        /// non-null strings are stored.
        /// </summary>
        private Dictionary<XpathTuple, string> m_XpathCache = new Dictionary<XpathTuple, string>();
        /// <summary>
        /// Maps (user, path string) to the converted values. Lookups for different items that
        /// resolve to the same path share one entry.
        /// </summary>
        private Dictionary<ParamValTuple, ParamsValues> m_ParamValuesCache = new Dictionary<ParamValTuple, ParamsValues>();
        /// <summary>
        /// Interning table: each distinct value set, judged by ParamsValues's own equality, maps to
        /// the first instance seen, so equal sets handed to callers are the same object.
        /// </summary>
        private Dictionary<ParamsValues, ParamsValues> m_UniqueParamValues = new Dictionary<ParamsValues, ParamsValues>();
        /// <summary>
        /// Shared result for an empty parameter list; every such caller receives this same
        /// instance.
        /// </summary>
        private static ParamsValues EmptyParamValues = new ParamsValues();

        // m_ParamTrees are read per session
        private Dictionary<string, XmlDocument> m_ParamTrees = new Dictionary<string, XmlDocument>();
        /// <summary>
        /// For each user, the diff timestamp last applied, so ApplyDiffPatch does not apply the
        /// same diff again while the process runs.
        /// </summary>
        private Dictionary<string, DateTime> m_PatchTimes = new Dictionary<string, DateTime>();
        /// <summary>
        /// Set to true for a user once ApplyFixedPatch has changed that user's tree.
        /// </summary>
        private Dictionary<string, bool> m_FixedPatchCache = new Dictionary<string, bool>();
        /// <summary>
        /// Last write time of the loaded diff file. LoadPatchFile compares against it to decide
        /// whether to reload, and ApplyPatch puts it in the backup file name.
        /// </summary>
        private DateTime m_ParamTreeDiffDt = DateTime.MinValue;
        /// <summary>
        /// Substitution table for ApplyFixedPatch, filled once by InitSubDictionary.
        /// </summary>
        private Dictionary<string, string> m_SubDic = new Dictionary<string, string>();

        /// <summary>
        /// Key of m_XpathCache. All three parts must be non-null or the constructor throws
        /// AceException, which lets GetHashCode and Equals use them without checks. List equality
        /// and hashing come from ParamsList itself.
        /// </summary>
        class XpathTuple
        {
            public string user;
            public string item;
            public ParamsList parms;

            public XpathTuple(string u, string i, ParamsList p)
            {
                if (u == null || i == null || p == null)
                {
                    throw new AceException("bad xpath tuple");
                }
                user = u;
                item = i;
                parms = p;
            }

            public override int GetHashCode()
            {
                // XOR of the three hashes. Swapping the user and item strings gives the same hash,
                // but Equals still tells the two keys apart.
                return user.GetHashCode() ^ item.GetHashCode() ^ parms.GetHashCode();
            }

            public override bool Equals(object obj)
            {
                XpathTuple that = obj as XpathTuple;
                if (that == null)
                {
                    return false;
                }
                // The strings compare by value with ==; the parameter list uses its own Equals.
                return (item == that.item && user == that.user && parms.Equals(that.parms));
            }
        }

        /// <summary>
        /// Key of m_ParamValuesCache, pairing a user id with a resolved path string. Nulls are
        /// rejected, so Equals and GetHashCode need no null checks.
        /// </summary>
        class ParamValTuple
        {
            public string session;
            public string xpath;

            public ParamValTuple(string s, string x)
            {
                if (s == null || x == null)
                {
                    throw new AceException("bad paramval tuple");
                }
                session = s;
                xpath = x;
            }

            public override int GetHashCode()
            {
                // An empty session, the default user, hashes its part as 0. This stays consistent
                // with Equals, because equal strings always take the same branch.
                return (session.Length == 0 ? 0 : session.GetHashCode()) ^ xpath.GetHashCode();
            }

            public override bool Equals(object obj)
            {
                ParamValTuple that = obj as ParamValTuple;
                if (that == null)
                {
                    return false;
                }
                return (session == that.session && xpath == that.xpath);
            }
        }

        /// <summary>
        /// Registering here means OnNotification receives core messages from the moment the manager
        /// exists.
        /// </summary>
        public ParamManager2(ICoreServer core)
        {
            m_Core = core;
            m_ParamsSearch = new ParamsSearch(core);
            m_Core.RegisterNotificationListener(this);
        }

        private static String BursaParametersXmlPath
        {
            get { return Path.Combine(AceFile.Instance.RunDir, @"DailyData\m2k", BursaParamsFileName); }
        }

        /// <summary>
        /// A HashSet ignores a second registration of the same user, so each user is called once
        /// per change.
        /// </summary>
        public void RegisterUser(IParamsUser user)
        {
            lock (m_Users)
            {
                m_Users.Add(user);
            }
        }

        /// <summary>
        /// Unregistering a user that was never registered does nothing.
        /// </summary>
        public void UnregisterUser(IParamsUser user)
        {
            lock (m_Users)
            {
                if (m_Users.Contains(user))
                {
                    m_Users.Remove(user);
                }
            }
        }

        /// <summary>
        /// With an empty list no path is searched, and the overload returns EmptyParamValues.
        /// Otherwise GetXpath returns null when the search finds nothing, which makes the overload
        /// return null.
        /// </summary>
        public ParamsValues GetParamsValues(string userId, Item item, ParamsList plist)
        {
            string xpath = "";
            // try cache first ...
            if (plist.Count > 0)
            {
                xpath = GetXpath(userId, item, plist);
            }
            return GetParamsValues(userId, item, plist, xpath);
        }

        /// <summary>
        /// Passing the path string directly lets callers bypass ParamsSearch. Each ';'-separated
        /// segment names a param and a keys string; every segment is looked up in the user's tree,
        /// converted and stored under its lower-cased name. The finished set is interned and cached
        /// under (user, path). GetParamsTreeXml can run from inside this lock, so a first lookup
        /// also loads, patches and updates the tree from the database while the lock is held.
        /// Monitor locks are reentrant, so the nested lock(this) calls there do not deadlock.
        /// </summary>
        public ParamsValues GetParamsValues(string userId, Item item, ParamsList plist, string xpath)
        {
            if (plist.Count == 0)
            {
                return EmptyParamValues;
            }
            if (xpath == null)
            {
                return null;
            }
            ParamsValues all;
            ParamValTuple key = new ParamValTuple(userId, xpath);
            lock (this)
            {
                if (m_ParamValuesCache.TryGetValue(key, out all))
                {
                    return all;
                }
                all = new ParamsValues();
                int pIdx = 0;
                // Example: "vol=K1;rate=K2" splits into "vol=K1" and "rate=K2", and each is looked
                // up with its own keys string.
                string[] pathlist = xpath.Split(new char[] { ';' });
                foreach (string p in pathlist)
                {
                    string xp = p;
                    string param = plist[0];
                    // Segments built by GetXpath always start with a ParamId and '=', which this
                    // leading-name pattern matches. A segment without that prefix uses plist[0] as
                    // its param.
                    if (xp == (rx)@"^([a-zA-Z0-9_\.]+)=")
                    {
                        param = rx.D1;
                        xp = rx.Post;
                    }
                    else if (pIdx++ != 0)
                    {
                        // Only one segment without a prefix is accepted. pIdx is raised only on
                        // this branch, so a second such segment throws.
                        throw (E)"oops - param0 was used";
                    }
                    // Names are stored in lower case, so callers reading the set should use
                    // lower-case names.
                    string lower = param.ToLower();
                    string val;
                    // The first segment that yields a value for a name wins; later segments for
                    // the same name are not looked up at all. A name with no value at any level is
                    // simply absent from the set.
                    if (!all.ContainsKey(lower) && TryGetParamValue(userId, param, xp, out val))
                    {
                        object o = TryConvert(val);
                        all.Add(lower, o);
                    }
                }
                // Interning before caching means equal sets from different paths or users share
                // one object.
                if (m_UniqueParamValues.TryGetValue(all, out ParamsValues orgAll))
                {
                    all = orgAll;
                }
                else
                {
                    m_UniqueParamValues.Add(all, all);
                }
                // Add cannot meet a duplicate key here, because the cache miss and the add happen
                // under the same lock.
                m_ParamValuesCache.Add(key, all);
            }
            return all;
        }

        /// <summary>
        /// Interns a set built by the caller: returns the stored instance equal to it, or stores
        /// the argument and returns it.
        /// </summary>
        public ParamsValues GetUniquePValues(ParamsValues pvalues)
        {
            lock (this)
            {
                if (m_UniqueParamValues.TryGetValue(pvalues, out ParamsValues value))
                {
                    return value;
                }
                else
                {
                    m_UniqueParamValues.Add(pvalues, pvalues);
                }
                return pvalues;
            }
        }

        /// <summary>
        /// Returns false both when the path search fails and when the set lacks the name. The set
        /// holds lower-cased names, so pass param in lower case.
        /// </summary>
        public bool TryGetParameterValue(string userId, Item item, ParamsList plist, string param, out object value)
        {
            value = null;
            ParamsValues all = GetParamsValues(userId, item, plist);
            if (all == null)
            {
                return false;
            }
            return all.TryGetValue(param, out value);
        }

        /// <summary>
        /// Builds "ParamId=KeysString" for each path found and joins them with ';', so paths for
        /// vol and rate give "vol=&lt;keys1&gt;;rate=&lt;keys2&gt;". A failed search returns null
        /// and is not cached, so the next call with the same key searches again.
        /// </summary>
        string GetXpath(string userId, Item item, ParamsList plist)
        {
            string xpath = null;
            XpathTuple key = new XpathTuple(userId, item.Symbol, plist);
            lock (this)
            {
                if (m_XpathCache.TryGetValue(key, out xpath))
                {
                    return xpath;
                }
                ParameterPathes pathes = m_ParamsSearch.GetPathes(userId, plist, item);
                if (pathes == null || pathes.Count == 0)
                {
                    return null;
                }
                StringBuilder sb = new StringBuilder();
                foreach (ParameterPath kp in pathes)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(';');
                    }
                    sb.Append(kp.ParamId).Append('=').Append(kp.KeysString);
                }
                xpath = sb.ToString();
                m_XpathCache.Add(key, xpath);
            }
            return xpath;
        }

        /// <summary>
        /// Numbers come back as double, dates as DateTime, and anything else as the original
        /// string. A leading '+' blocks the numeric case, so "+5" stays a string while "5" becomes
        /// 5.0. double.TryParse uses the current culture, so the decimal separator follows it.
        /// </summary>
        private object TryConvert(String value)
        {
            double d;
            if (double.TryParse(value, out d) && !value.StartsWith("+", StringComparison.Ordinal))
            {
                return d;
            }
            if (DateTimeParser.TryParseExact(value, out DateTime dt))
            {
                return dt;
            }
            return value;
        }

        /// <summary>
        /// Gets the value of one param for one keys string in a user's tree. At each level, a
        /// constParam with the id takes priority over the param's selected combo item, and its
        /// value attribute is returned. Returns false when the tree is missing, the path is
        /// malformed, a found node has no value attribute, or no level has the param.
        /// </summary>
        private bool TryGetParamValue(string userId, string paramId, string keys, out string value)
        {
            value = null;
            XmlDocument paramsXml = GetParamsTreeXml(userId);
            if (paramsXml == null)
            {
                return false;
            }
            // Tree ids are lower-cased on load, so the lookup id must be too; this makes param
            // names case-insensitive.
            paramId = paramId.ToLower();
            if (keys == null)
            {
                keys = string.Empty;
            }
            //start by searching from "/tree" up to the specified path, until found
            string TreePath = m_TreeFormat;
            string GenParamsStartPath = string.Format(m_ParamGroupFormat, m_GeneralCalcId);
            string SelectedParamPath = string.Format(m_ParamFormat, paramId) + m_SelectedItemPath;
            string IdFormat = GenParamsStartPath + "/" + SelectedParamPath;
            // At most 50 levels are tried, one per pass.
            for (int i = 0; i < 50; i++)
            {
                // For keys K and param p, the first probe is /tree/calc + K +
                // /constParam[@id='p'].
                string xpath = TreePath + keys + string.Format(m_ConstParamFormat, paramId);
                XmlNode node = null;
                try
                {
                    // A keys string that forms an invalid XPath throws here and is reported as not
                    // found.
                    node = paramsXml.SelectSingleNode(xpath);
                }
                catch (Exception)
                {
                    node = null;
                    value = null;
                    return false;
                }
                if (node != null)
                {
                    try
                    {
                        // A constParam without a value attribute fails here. The error is logged
                        // and the lookup returns false instead of trying outer levels.
                        value = node.Attributes["value"].Value;
                    }
                    catch (Exception ex)
                    {
                        AceLogger.WriteException(ex, "Failed to get param value.");
                        value = null;
                        return false;
                    }
                    return true;
                }
                else
                {
                    // Falls back to the selected item of a param at the same level, using the 1 +
                    // selectedIndex rule.
                    xpath = TreePath + keys + SelectedParamPath;
                    XmlNode item = paramsXml.SelectSingleNode(xpath);
                    if (item != null)
                    {
                        try
                        {
                            value = item.Attributes["value"].Value;
                        }
                        catch (Exception ex)
                        {
                            AceLogger.WriteException(ex, "Failed to get param value.");
                            value = null;
                            return false;
                        }
                        return true;
                    }
                    // An empty keys string means the group root has already been tried, so there
                    // is no outer level left.
                    if (keys == string.Empty)
                    {
                        return false;
                    }
                    else
                    {
                        // Later passes use the keys string as rewritten here with the trailing key
                        // pattern. The loop stops once the string is empty or after 50 passes.
                        keys += (rx)@"/key\[@id='\w+'\]$" / "";
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reads several values by absolute XPath: each dictionary entry maps a result name to a
        /// path. Names whose path finds nothing or fails are left out, so the result can be smaller
        /// than the input. A null or empty dictionary, or a user without a tree, gives an empty
        /// set.
        /// </summary>
        public ParamsValues GetConstPathParamValue(string userId, Dictionary<string, string> paramspathes)
        {
            ParamsValues values = new ParamsValues();
            if (paramspathes == null || paramspathes.Count == 0)
                return values;

            XmlDocument paramsXml = GetParamsTreeXml(userId);
            if (paramsXml == null)
                return values;

            foreach (string pname in paramspathes.Keys)
            {
                object pvalue;
                if (GetConstPathParamValue(paramsXml, paramspathes[pname], out pvalue))
                {
                    values[pname] = pvalue;
                }
            }

            return values;

        }
        /// <summary>
        /// Reads the value attribute of the first node the path selects and converts it the same
        /// way as other lookups. Any exception, such as an invalid path or a node without a value
        /// attribute, is swallowed and reported as false.
        /// </summary>
        private bool GetConstPathParamValue(XmlDocument paramsTreeXml, string constpath, out object value)
        {
            value = null;

            if (string.IsNullOrEmpty(constpath) || paramsTreeXml == null)
                return false;

            XmlNode valnode = null;
            try
            {
                valnode = paramsTreeXml.SelectSingleNode(constpath);
                if (valnode != null)
                {
                    string sval = valnode.Attributes["value"].Value;
                    value = TryConvert(sval);
                    return true;
                }
            }
            catch (Exception) { }
            value = null;
            return false;
        }
        /// <summary>
        /// Patches the user's file on disk before it is read. The order matters: the diff is
        /// refreshed and applied first, the name substitutions then run on the diff-patched text,
        /// and the old file is copied aside and the new one written only if either step changed
        /// something. A user without a file in the app data folder is skipped.
        /// </summary>
        private void ApplyPatch(string userId)
        {
            LoadPatchFile();
            InitSubDictionary();
            string filepath = Path.Combine(AceFile.Instance.GetUserNameAppDataFolder(userId), ParametersTreeFileName);
            if (!File.Exists(filepath))
                return;

            XDocument paramTree;
            using (StreamReader sr = new StreamReader(filepath, System.Text.Encoding.UTF8))
            {
                paramTree = XDocument.Load(sr);
            }
            // -- ApplyDiffPatch
            bool patchDone = ApplyDiffPatch(userId, paramTree);
            // -- ApplyFixedPatch
            if (ApplyFixedPatch(userId, paramTree, out XDocument newParamTree))
            {
                paramTree = newParamTree;
                patchDone = true;
            }
            // ---
            if (patchDone)
            {
                string dirname = Path.GetDirectoryName(filepath);
                // The backup name carries the diff file's timestamp as yyyyMMdd-HHmm, not the
                // current time, so repeated patches under one diff overwrite a single backup. If
                // no diff was ever loaded, the name is built from DateTime.MinValue.
                string backupfname = Path.Combine(dirname, string.Format("ParamTree-{0:yyyyMMdd-HHmm}.bak", m_ParamTreeDiffDt));
                Logger.WriteInfo("ParamManager2.ApplyPatch() - backing up file {0} to {1}", filepath, backupfname);
                File.Copy(filepath, backupfname, true);
                // The timestamp is recorded after any patch, which keeps ApplyDiffPatch from
                // applying the same diff to this user again during this run.
                m_PatchTimes[userId] = m_ParamTreeDiffDt;
                Logger.WriteInfo("ParamManager2.ApplyPatch() - saving patched file {0}", filepath);
                paramTree.Save(filepath);
            }
        }

        /// <summary>
        /// Applies every action of the diff to the user's tree. It is skipped when no diff is
        /// loaded, when this diff's timestamp was already applied for the user, or when the tree's
        /// Version lies outside the diff's FromVer–ToVer window. Add actions check NewPath first
        /// and UpdateValue checks the old value, so on a tree that already has those changes they
        /// change nothing. Returns true if any action changed the tree.
        /// </summary>
        private bool ApplyDiffPatch(string userId, XDocument paramTree)
        {
            if (m_ParamTreeDiff == null)
            {
                Logger.WriteVerbose("ParamManager2.ApplyPatch() - no patch");
                return false;
            }
            if (paramTree == null)
                return false;
            DateTime lastPatchTime;
            if (m_PatchTimes.TryGetValue(userId, out lastPatchTime) && m_ParamTreeDiffDt == lastPatchTime)
            {
                return false;
            }

            // %xpath:...% tokens in the diff are resolved against this user's tree before the
            // version check and the actions run, so each user can get different values.
            XDocument allDif = PreProcessDiff(m_ParamTreeDiff, paramTree);
            if (!IsMyDiffVersion(allDif, paramTree))
            {
                return false;
            }

            bool done = false;
            foreach (XElement diff in allDif.Root.Elements())
            {
                // Every action element must carry an Action attribute. A missing one throws out of
                // here; GetParamsTreeXml logs the exception and then reads the file as it is on
                // disk.
                string action = diff.Attribute("Action").Value;
                string xpath = diff.Attribute("Xpath") == null ? null : diff.Attribute("Xpath").Value;
                switch (action)
                {
                    case "Add":
                    case "AddAfter":
                    case "AddBefore":
                        // Add and AddAfter both insert the parsed element after the Xpath target;
                        // only AddBefore inserts it before. NewPath must be present.
                        if (AddElement(paramTree, xpath, diff.Attribute("NewPath").Value, diff.Value, action == "AddBefore"))
                            done = true;
                        break;
                    case "Remove":
                        if (RemoveElement(paramTree, xpath))
                            done = true;
                        break;
                    case "UpdateValue":
                        // UpdateValue needs Name, OldValue and NewValue attributes, and changes
                        // the attribute only while it still holds OldValue.
                        if (UpdateAttrValue(paramTree, xpath, diff.Attribute("Name").Value, diff.Attribute("OldValue").Value, diff.Attribute("NewValue").Value))
                            done = true;
                        break;
                    // Without a Version attribute this action does nothing. Otherwise the root
                    // Version is set, and the tree counts as changed even if the value was the
                    // same.
                    case "UpdateVersion":
                        if (diff.Attribute("Version") != null)
                        {
                            if (UpdateVersion(paramTree, diff.Attribute("Version").Value))
                                done = true;
                        }
                        break;
                    // Unknown actions are logged and skipped; the rest of the diff still applies.
                    default:
                        AceLogger.WriteError("ParamManager2.ApplyPatch() - unknown patch action {0}. Ignoring", action);
                        break;

                }
            }
            return done;
        }

        /// <summary>
        /// Decides whether a diff applies to the tree's root Version. No bounds, no tree version,
        /// or a tree version that cannot be parsed all mean yes; a bound that cannot be parsed
        /// means no. Bounds are inclusive: FromVer 2.0 and ToVer 3.0 accept 2.0, 2.5 and 3.0 and
        /// reject 1.9 and 3.1. Parsing uses the current culture.
        /// </summary>
        private bool IsMyDiffVersion(XDocument diff, XDocument paramTree)
        {
            string fromVer = null, toVer = null;
            if (diff.Root.Attribute("FromVer") != null)
            {
                fromVer = diff.Root.Attribute("FromVer").Value;
            }
            if (diff.Root.Attribute("ToVer") != null)
            {
                toVer = diff.Root.Attribute("ToVer").Value;
            }
            if (string.IsNullOrEmpty(fromVer) && string.IsNullOrEmpty(toVer))
                return true;

            string cver = paramTree.Root.Attribute("Version") == null ? null : paramTree.Root.Attribute("Version").Value;
            if (string.IsNullOrEmpty(cver))
                return true;

            double min, max, cur;
            if (!double.TryParse(cver, out cur))
            {
                AceLogger.WriteError("Bad ParamTree Version {0}", cver);
                return true;
            }
            if (!string.IsNullOrEmpty(fromVer))
            {
                if (!double.TryParse(fromVer, out min) || cur < min)
                    return false;
            }
            if (!string.IsNullOrEmpty(toVer))
            {
                if (!double.TryParse(toVer, out max) || cur > max)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Runs its body once per instance: after the first call the table is non-empty and the
        /// method returns immediately.
        /// </summary>
        private void InitSubDictionary()
        {
            if (m_SubDic.Count > 0)
                return;

            // Each longer sigma name is added before its suffix. When the table is enumerated in
            // insertion order, sigmaskewleft therefore becomes beta rather than sigmabeta.
            m_SubDic.Add("sigmaskewleft", "beta");
            m_SubDic.Add("skewleft", "beta");
            m_SubDic.Add("sigmaskewright", "skew");
            m_SubDic.Add("skewright", "skew");
            m_SubDic.Add("sigmashift", "volvol");
            m_SubDic.Add("shift", "volvol");
        }
        /// <summary>
        /// Replaces old names with new ones across the whole serialized tree, ignoring case, so
        /// element names, attribute names and values all change alike. Keys are used as regex
        /// patterns, and none contains special characters. The outputs beta, skew and volvol
        /// contain no key, so the replacements do not feed each other, and a second run changes
        /// only text that still matches a key. A result that fails to parse is logged and the tree
        /// is left unchanged.
        /// </summary>
        private bool ApplyFixedPatch(string userId, XDocument paramTree, out XDocument newParamTree)
        {
            newParamTree = null;
            try
            {
                if (paramTree == null)
                    return false;
                string str = paramTree.ToString();
                string orgstr = str;
                foreach (string key in m_SubDic.Keys)
                {
                    string pattern = key;
                    string substitute = m_SubDic[key];
                    str = Regex.Replace(str, pattern, substitute, RegexOptions.IgnoreCase);
                }
                if (str == orgstr)
                    return false;

                newParamTree = XDocument.Parse(str);
                m_FixedPatchCache[userId] = true;
                return true;
            }
            catch (Exception ex)
            {
                AceLogger.WriteError("faild to substitute fixed paramstree values: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Does nothing when an element already matches NewPath, so running a diff again does not
        /// add the same element twice. The content is parsed as a single element and placed next to
        /// the first element that xpath selects. Text that is not a single element makes
        /// XElement.Parse throw.
        /// </summary>
        private bool AddElement(XDocument paramTree, string xpath, string newp, string xml, bool before)
        {
            if (paramTree.XPathSelectElements(newp).Count() > 0)
            {
                Logger.WriteVerbose("ParamManager2.ApplyPatch().AddElement() - new element {0} already exists. doing nothing", newp);
                return false;
            }
            XElement add2 = paramTree.XPathSelectElement(xpath);
            if (add2 == null)
            {
                AceLogger.WriteError("ParamManager2.ApplyPatch().AddElement() - could not find xpath {0}", xpath);
                return false;
            }
            if (before)
                add2.AddBeforeSelf(XElement.Parse(xml));
            else
                add2.AddAfterSelf(XElement.Parse(xml));
            return true;
        }
        /// <summary>
        /// Removes only the first element the path selects. If nothing is found, this is logged and
        /// reported as no change.
        /// </summary>
        private bool RemoveElement(XDocument paramTree, string xpath)
        {
            XElement remove = paramTree.XPathSelectElement(xpath);
            if (remove == null)
            {
                AceLogger.WriteError("ParamManager2.ApplyPatch().RemoveElement() - could not find xpath {0}", xpath);
                return false;
            }
            remove.Remove();
            return true;
        }
        /// <summary>
        /// Always reports a change, so an UpdateVersion action on its own is enough to make
        /// ApplyPatch back up and rewrite the file.
        /// </summary>
        private bool UpdateVersion(XDocument paramTree, string newVer)
        {
            paramTree.Root.SetAttributeValue("Version", newVer);
            return true;
        }

        /// <summary>
        /// Changes the attribute only if it exists and still equals value0 exactly. Otherwise the
        /// mismatch is logged and no change is reported, so running the diff again cannot overwrite
        /// a value edited since.
        /// </summary>
        private bool UpdateAttrValue(XDocument paramTree, string xpath, string name, string value0, string value)
        {
            XElement update = paramTree.XPathSelectElement(xpath);
            if (update == null)
            {
                AceLogger.WriteError("ParamManager2.ApplyPatch().UpdateValue() - could not find xpath {0}", xpath);
                return false;
            }
            XAttribute att = update.Attribute(name);
            if (att == null || att.Value != value0)
            {
                AceLogger.WriteError("ParamManager2.ApplyPatch().UpdateValue() - old value of {0} att {1} is not {2}", xpath, name, value0);
                return false;
            }
            att.Value = value;
            return true;
        }

        /// <summary>
        /// Reloads the shared diff only when the file's last write time differs from that of the
        /// loaded one. A load failure clears the diff so the next call tries again. If the file
        /// disappears, the diff already in memory stays in use.
        /// </summary>
        private void LoadPatchFile()
        {
            string file = Path.Combine(AceFile.Instance.AceAppData, @"ParamTree.dif");
            if (!File.Exists(file))
                return;
            FileInfo info = new FileInfo(file);
            DateTime dt = info.LastWriteTime;
            if (m_ParamTreeDiff != null && dt == m_ParamTreeDiffDt)
                return;
            try
            {
                // The diff is read with the ISO-8859-8-I encoding, while ApplyPatch reads user
                // trees as UTF-8.
                using (StreamReader sr = new StreamReader(file, System.Text.Encoding.GetEncoding("ISO-8859-8-I")))
                {
                    m_ParamTreeDiff = XDocument.Load(sr);
                }
                m_ParamTreeDiffDt = dt;
            }
            catch (Exception e2)
            {
                AceLogger.WriteError("ParamManager2.LoadPatchFile() failed to load from file {0}. error={1}", file, e2.Message);
                m_ParamTreeDiff = null;
            }
        }

        private XDocument PreProcessDiff(XDocument xdif, XDocument xdoc)
        {
            if (xdif == null)
                return null;

            string xstr = xdif.ToString();
            if (xstr == null || !xstr.Contains<char>('%'))
                return xdif;

            // do substitution using %xpath:...%, only xpath substitution implemented
            Dictionary<string, string> substitutions = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(xstr, @"\%xpath:([^%]+)\%"))
            {
                // Groups[0] is the whole token including the percent signs, and Groups[1] is the
                // expression after xpath:.
                string from = m.Groups[0].Value;
                string xpath = m.Groups[1].Value;
                substitutions.Add(from, GetXpathReplacement(xdoc, xpath));
            }
            if (substitutions.Count == 0)
                return xdif;
            
            foreach (string from in substitutions.Keys)
            {
                xstr = xstr.Replace(from, substitutions[from]);
            }

            return XDocument.Parse(xstr);
        }

        /// <summary>
        /// For a node-set result only the first node is used: an attribute gives its value, and any
        /// other node gives its ToString, which for an element is its markup. Results that are not
        /// sequences, such as numbers or booleans, and empty node sets give an empty string.
        /// </summary>
        private string GetXpathReplacement(XDocument xdoc, string xpath)
        {
            object result = xdoc.XPathEvaluate(xpath);
            if (result == null)
                return "";
            System.Collections.IEnumerable ie = result as System.Collections.IEnumerable;
            if (ie == null)
                return "";
            XObject xo = ie.Cast<XObject>().FirstOrDefault();
            if (xo == null)
                return "";
            XAttribute att = xo as XAttribute;
            if (att != null)
            {
                return att.Value;
            }
            return xo.ToString();
        }

        /// <summary>
        /// Returns the cached tree for the user, loading it on first use. Loading runs in this
        /// order: patch the file on disk, read it, fall back to the .bak next to the write path if
        /// the read fails, lower-case all ids, cache the tree, then write database values over it.
        /// Returns null when neither file can be read. A patching failure is only logged, and the
        /// file is then read as it is on disk.
        /// </summary>
        private XmlDocument GetParamsTreeXml(string userId)
        {
            XmlDocument paramsTreeXmlDoc;
            lock (this)
            {
                // The cache check and the final store are in separate lock blocks, so the load
                // itself runs outside this lock unless the caller already holds it.
                if (m_ParamTrees.TryGetValue(userId, out paramsTreeXmlDoc))
                {
                    return paramsTreeXmlDoc;
                }
            }
            try
            {
                ApplyPatch(userId);
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, string.Format("Error patching param tree file for user {0}", userId));
            }
            paramsTreeXmlDoc = new XmlDocument();

            if (!AceFile.Instance.TryReadUserXmlFile(userId, paramsTreeXmlDoc, ParametersTreeFileName))
            {
                AceLogger.WriteError("ParamManager: Failed to get xml for user '{0}' - Bad/Missing file '{1}'", userId, ParametersTreeFileName);

                string FilePath = AceFile.Instance.GetFilePathForWrite(userId, ParametersTreeFileName);
                // This is the .bak file that Backup writes before each save; it holds the last
                // file that parsed with a tree root.
                string fbak = FilePath + ".bak";

                if (!File.Exists(fbak))
                    return null;

                Logger.WriteInfo("ParamManager: Trying to load from backup {0}", fbak);
                try
                {
                    StreamReader r = new StreamReader(fbak); if (r == null) throw new Exception("Failed to create StreamReader");
                    paramsTreeXmlDoc.Load(r);
                    r.Close();
                }
                catch (Exception ex)
                {
                    AceLogger.WriteError("ParamManager: Failed to backup from {0}  err={1}", fbak, ex.Message);
                    return null;
                }
                Logger.WriteInfo("ParamManager: loaded from backup {0}", fbak);
            }

            Logger.WriteVerbose("ParamManager - loading paramtree xml for user {0}", userId);

            // Only id values are lower-cased; headers, values and other attributes keep their
            // case. Every XPath built in this class lower-cases ids so that they match.
            XmlNodeList idNodeList = paramsTreeXmlDoc.SelectNodes(".//*[@id]");
            foreach (XmlNode node in idNodeList)
            {
                node.Attributes["id"].Value = node.Attributes["id"].Value.ToLower();
            }

            lock (this)
            {
                // The tree must be in m_ParamTrees before the database step, because
                // UpdateBursaParamsFromDB works only on cached trees and returns without changes
                // otherwise.
                m_ParamTrees[userId] = paramsTreeXmlDoc;
            }

            // Database values are written into the in-memory tree only; they reach disk when the
            // tree is next saved.
            UpdateBursaParamsFromDB(userId);

            return paramsTreeXmlDoc;
        }

        /// <summary>
        /// Returns the serialized tree, or the CoreResult.NotAvailable name when the tree cannot be
        /// loaded.
        /// </summary>
        public string GetParamsData(string userId)
        {
            XmlDocument doc = GetParamsTreeXml(userId);

            if (doc == null)
            {
                AceLogger.WriteError("GetParamsData: Params tree couldn't be null.");
                return CoreResult.NotAvailable.ToString();
            }

            return doc.OuterXml;
        }

        /// <summary>
        /// Replaces a user's tree with doc. Listeners are warned first; then the ids in doc are
        /// lower-cased in place and the file is saved with a backup. For outside callers the cached
        /// tree is dropped, so the next access reloads it from disk with patches and database
        /// values applied again; internal callers pass the cached tree itself and keep it. The
        /// user's cached lookups are cleared either way. A save failure is only logged inside Save.
        /// </summary>
        public void SetParamsData(string userId, XmlDocument doc, bool isInternal = false)
        {
            if (doc == null)
            {
                return;
            }

            OnBeforeParamsChange(userId);
            // Set all ids as lower cases.
            XmlNodeList idNodeList = doc.SelectNodes(".//*[@id]");
            foreach (XmlNode node in idNodeList)
            {
                node.Attributes["id"].Value = node.Attributes["id"].Value.ToLower();
            }

            Save(userId, doc);

            lock (this)
            {
                if (!isInternal)
                {
                    m_ParamTrees.Remove(userId);
                }
                ClearCache(userId);
            }
        }

        /// <summary>
        /// The callbacks run on a snapshot taken under the lock and are called after it is
        /// released, so a user registered or removed in the meantime is not affected this round. An
        /// exception from a callback reaches the caller and skips the remaining users.
        /// </summary>
        private void OnBeforeParamsChange(string userId)
        {
            IParamsUser[] users = null;
            lock (this)
            {
                if (m_Users.Count == 0)
                {
                    return;
                }
                users = new IParamsUser[m_Users.Count];
                m_Users.CopyTo(users);
            }
            for (int i = 0; i < users.Length; i++)
            {
                users[i].BeforeParamsChange(userId);
            }
        }

        /// <summary>
        /// Drops this user's entries from the path and value caches. The interning table is left as
        /// it is, because its sets can be shared with other users' cache entries.
        /// </summary>
        private void ClearCache(string userId)
        {
            lock (this)
            {
                // Keys are collected first and removed afterwards, because a Dictionary cannot be
                // changed while its keys are being enumerated.
                Dictionary<ParamValTuple, ParamsValues> cacheclone = new Dictionary<ParamValTuple, ParamsValues>();
                foreach (ParamValTuple p in m_ParamValuesCache.Keys)
                {
                    string key = p.session;
                    if (key == null)
                    {
                        key = "";
                    }
                    // The default user "" matches only entries created with an empty user id.
                    if (key == userId)
                    {
                        cacheclone.Add(p, m_ParamValuesCache[p]);
                    }
                }
                foreach (ParamValTuple p in cacheclone.Keys)
                {
                    m_ParamValuesCache.Remove(p);
                }

                List<XpathTuple> key2remove = new List<XpathTuple>();
                foreach (XpathTuple p in m_XpathCache.Keys)
                {
                    string key = p.user;
                    if (key == null)
                    {
                        key = "";
                    }
                    if (key == userId)
                    {
                        key2remove.Add(p);
                    }
                }
                for (int i = 0; i < key2remove.Count; i++)
                {
                    m_XpathCache.Remove(key2remove[i]);
                }
            }
        }

        /// <summary>
        /// Clears all three caches for every user; loaded trees stay in memory.
        /// </summary>
        public void ClearCache()
        {
            lock (this)
            {
                m_XpathCache.Clear();
                m_ParamValuesCache.Clear();
                m_UniqueParamValues.Clear();
            }
        }

        /// <summary>
        /// Also forgets every loaded tree, so edits made to cached trees and not yet saved are
        /// lost, and the next access reloads from disk.
        /// </summary>
        public void Clear()
        {
            lock (this)
            {
                ClearCache();
                m_ParamTrees.Clear();
            }
        }

        /// <summary>
        /// Entry counts of the three caches, for diagnostics.
        /// </summary>
        public string CachedMemoryString()
        {
            return string.Format("Params Cache: xpath={0}, values={1}, unique={2}", m_XpathCache.Count, m_ParamValuesCache.Count, m_UniqueParamValues.Count);
        }

        /// <summary>
        /// Copies the current file to .bak first; a backup failure is logged, but the write still
        /// goes ahead. Up to three write attempts follow. An attempt counts only if both the write
        /// and the listener notification succeed, so an exception from NotifyListeners causes
        /// another attempt that writes the file again. Returns false when all three attempts fail.
        /// </summary>
        private bool Save(string userId, XmlDocument doc)
        {
            bool ok = false;
            try
            {
                Backup(userId);
            }
            catch (Exception ex)
            {
                AceLogger.WriteError("Failed to backup params tree: {0}", ex.Message);
            }
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    if (AceFile.Instance.TryWriteUserXmlFile(userId, doc, ParametersTreeFileName) == false)
                    {
                        AceLogger.WriteError(string.Format("Could not write file {0} for {1}", ParametersTreeFileName, userId));
                        continue;
                    }
                    m_Core.NotifyListeners(null, string.Format("ParamManager upd: {0}", userId));
                }
                catch (Exception ex)
                {
                    AceLogger.WriteException(ex, "Fail to save ParamsTree. try " + (i + 1));
                    continue;
                }
                ok = true;
                break;
            }
            return ok;
        }

        /// <summary>
        /// Backs up the file only if it is non-empty and parses with a tree root, so a damaged
        /// current file never replaces the last good backup. Any failed check throws, and Save
        /// catches it. A missing file also makes FileInfo.Length throw.
        /// </summary>
        private void Backup(string userId)
        {
            string fileName = AceFile.Instance.GetFilePathForWrite(userId, ParametersTreeFileName);
            if (fileName == null)
            {
                throw new Exception("Failed to find file path to write");
            }
            FileInfo fi = new FileInfo(fileName);
            if (fi.Length == 0)
            {
                throw new Exception("File Length 0");
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(fileName);
            if (doc.DocumentElement.Name != "tree")
            {
                throw new Exception("Bad Root element name");
            }

            string backupFileName = fileName + ".bak";
            Logger.WriteVerbose("ParamManager2 Backing up file {0} to {1}", fileName, backupFileName);
            // File.Copy without overwrite fails when the target exists, so the old backup is
            // deleted first.
            if (System.IO.File.Exists(backupFileName))
            {
                System.IO.File.Delete(backupFileName);
            }
            System.IO.File.Copy(fileName, backupFileName);
        }
        private void UpdateBursaParams(string userId)
        {
            XmlDocument paramsXml;
            lock (this)
            {
                if (!m_ParamTrees.TryGetValue(userId, out paramsXml))
                {
                    return;
                }
            }
            string bursaParamsFileName = BursaParametersXmlPath;
            if (!File.Exists(BursaParametersXmlPath))
            {
                throw new AceException("Missing file '{0}'.", bursaParamsFileName);
            }

            Logger.WriteVerbose("Loading Xml File {0}", bursaParamsFileName);

            XmlDocument doc = new XmlDocument();
            doc.Load(bursaParamsFileName);

            XmlNodeList calcList = doc.SelectNodes("BursaParams/calc");
            foreach (XmlNode calcNode in calcList)
            {
                string calcId = calcNode.Attributes["id"].Value;

                if (string.IsNullOrEmpty(calcId))
                {
                    throw new AceException("The 'id' attribute value is missing in a 'calc' node.");
                }
                // Calc ids are lower-cased to match the tree; param ids are lower-cased later, in
                // UpdateItemValueParamsToTree.
                string ParamsStartPath = string.Format(m_ParamGroupFormat, calcId.ToLower());
                XmlNodeList paramsList = calcNode.SelectNodes("param");
                foreach (XmlNode paramNode in paramsList)
                {
                    string paramId;
                    string bursaValue;
                    GetBursaParamNodeAttributes(paramNode, out paramId, out bursaValue);

                    // startFromPath ends in '/' and the condition begins with '/param', so the
                    // joined path contains '//'. For calc g and param p it reads
                    // /tree/calc[@id='g']//param[@id='p' or @source='p']/combo/item[@id='bursa'],
                    // which reaches matching params at any depth under the group, keys included.
                    UpdateBursaParamsToTree(paramsXml, ParamsStartPath + "/", paramId, bursaValue, false);
                }
                XmlNodeList keyList = calcNode.SelectNodes("key");
                foreach (XmlNode keyNode in keyList)
                {
                    string keyId = keyNode.Attributes["id"].Value;
                    if (string.IsNullOrEmpty(keyId))
                    {
                        throw new AceException("The 'id' attribute value is missing in a 'Key' node.");
                    }

                    XmlNodeList ParamList = keyNode.SelectNodes("param");
                    foreach (XmlNode bursaParamNode in ParamList)
                    {
                        string paramId;
                        string bursaValue;
                        GetBursaParamNodeAttributes(bursaParamNode, out paramId, out bursaValue);
                        // Together with the '/' added on the next line, key k of calc g gives
                        // /tree/calc[@id='g']//key[@id='k']//param[...], so both the key and the
                        // param may sit at any depth.
                        string keypath = string.Format(@"/key[@id='{0}']", keyId.ToLower());
                        UpdateBursaParamsToTree(paramsXml, ParamsStartPath + "/" + keypath + "/", paramId, bursaValue, false);
                    }
                }
            }
            // isInternal keeps this tree cached while it is saved and the user's lookups are
            // cleared.
            SetParamsData(userId, paramsXml, true);
            Logger.WriteInfo("Parameters Manager : update bursa params");
        }

        /// <summary>
        /// Writes every row of CoreZParams into the cached tree. Each row's xpath selects nodes
        /// whose value attribute becomes the row's value, and then the inherit items for the row's
        /// param id are refilled. The xpath is used as given, so its ids must be lower-case to
        /// match the tree; the same holds for paramid. An empty or failed query is logged and
        /// changes nothing. This runs on every new load and on each notification that
        /// OnNotification accepts.
        /// </summary>
        private void UpdateBursaParamsFromDB(string userId)
        {
            Logger.WriteVerbose("Update bursa params from DB for (user: {0})", userId ?? "");

            // The columns are aliased to the lower-case names that ParamDataRowToItem reads.
            string q = "select [CalcId] calcid\r\n      ,[Key] [key]\r\n      ,[ParamId] paramid\r\n      ,[Value] value\r\n      ,[XPath] xpath\r\n      ,[Source] [source]\r\n  FROM [CoreZParams]";
            string errmsg;
            DataTable ds = LanralinDbQueryExecuter.ExecuteQuery("main", q, out errmsg, false);

            if (ds==null || ds.Rows.Count == 0)
            {
                AceLogger.WriteError("updateBursaParams query err 'q: ({0})' - (err: {1}).", q, errmsg);
                return;
            }

            Logger.WriteVerbose("Update bursa params: got {0} items to update", ds.Rows.Count);

            XmlDocument paramsXml;
            lock (this)
            {
                if (!m_ParamTrees.TryGetValue(userId, out paramsXml))
                {
                    return;
                }
            }

            foreach (DataRow row in ds.Rows)
            {
                ParamInfoDBItem param = ParamDataRowToItem(row);
                if (param != null)
                {
                    XmlNodeList paramsToUpdate;
                    try
                    {
                        // A row with an invalid xpath is logged and skipped; the other rows still
                        // apply.
                        paramsToUpdate = paramsXml.SelectNodes(param.XPath);
                    }
                    catch (Exception ex)
                    {
                        AceLogger.WriteException(ex, string.Format("UpdateBursaParamsFromDB: Failed to select bursa param xpath '{0}'", param.XPath));
                        continue;
                    }
                    if (paramsToUpdate == null)
                    {
                        return;
                    }
                    foreach (XmlNode node in paramsToUpdate)
                    {
                        try
                        {
                            // A selected node without a value attribute fails here and is logged;
                            // the other nodes of the same row are still updated.
                            node.Attributes["value"].Value = param.Value;
                        }
                        catch (Exception ex)
                        {
                            string txt = string.Format("Failed to update the bursa value of '{0}' to '{1}'", param.Param, param.Value);
                            AceLogger.WriteException(ex, txt);
                        }
                    }
                    // Inherit items are refilled after each row, so rows processed later see the
                    // values written by earlier ones.
                    UpdateInheritedNodes(paramsXml, param.Param);
                }
            }
        }

        /// <summary>
        /// One CoreZParams row, held as strings.
        /// </summary>
        public class ParamInfoDBItem
        {
            public string Calc;
            public string Key;
            public string Param;
            public string Value;
            public string XPath;
            public string Source;
        }

        /// <summary>
        /// Maps a row to strings; database nulls become empty strings through DBNull.ToString. A
        /// missing column throws; the exception is logged, null is returned, and the caller skips
        /// that row.
        /// </summary>
        private ParamInfoDBItem
        ParamDataRowToItem(DataRow row)
        {
            try
            {
                ParamInfoDBItem retrow = new ParamInfoDBItem();

                retrow.Calc = row["calcid"].ToString();
                retrow.Key = row["key"].ToString();
                retrow.Param = row["paramid"].ToString();
                retrow.Value = row["value"].ToString();
                retrow.XPath = row["xpath"].ToString();
                retrow.Source = row["source"].ToString();
                return retrow;
            }
            catch (Exception ex)
            {
                AceLogger.WriteError("Fail to parse DB item: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The id must be present and non-empty, or AceException is thrown. A param without a value
        /// attribute fails on the second read, and that exception reaches the caller.
        /// </summary>
        private void GetBursaParamNodeAttributes(XmlNode bursaParamNode, out string paramId, out string bursaValue)
        {
            paramId = bursaParamNode.Attributes["id"].Value;

            if (string.IsNullOrEmpty(paramId))
            {
                throw new AceException("The 'id' attribute value is missing in a 'param' node.");
            }

            bursaValue = bursaParamNode.Attributes["value"].Value;
        }

        /// <summary>
        /// Targets the combo item with id bursa under each matching param.
        /// </summary>
        private void UpdateBursaParamsToTree(XmlDocument paramsXml, string startFromPath, string paramId, string itemValue, bool saveXml)
        {
            UpdateItemValueParamsToTree(paramsXml, startFromPath, m_BursaItemPath, paramId, itemValue, saveXml, false);
        }

        private void UpdateItemValueParamsToTree(XmlDocument paramsXml, string startFromPath, string ItemPath, string paramId, string bursaValue, bool saveXml, bool multiparams = false)
        {
            paramId = paramId.ToLower();
            string xpathFormat = m_ParamIdOrSourceFormat;
            if (multiparams)
                xpathFormat = "/" + xpathFormat;

            string xpathCond = string.Format(xpathFormat, paramId);
            string finalPath = startFromPath + xpathCond + ItemPath;
            XmlNodeList paramsToUpdate = paramsXml.SelectNodes(finalPath);
            if (paramsToUpdate == null)
            {
                return;
            }
            foreach (XmlNode node in paramsToUpdate)
            {
                try
                {
                    node.Attributes["value"].Value = bursaValue;
                }
                catch (Exception ex)
                {
                    string txt = string.Format("Failed to update the bursa value of '{0}' to '{1}'", paramId, bursaValue);
                    AceLogger.WriteException(ex, txt);
                }
            }

            UpdateInheritedNodes(paramsXml, paramId);
        }

        /// <summary>
        /// Refreshes every inherit item of params matching paramId anywhere in the tree. Each
        /// item's param element is found as item, then combo, then param. When that param sits
        /// directly in a key or calc, the search for the inherited value starts from that
        /// container; otherwise it starts from the param itself. An inherit item whose value cannot
        /// be found throws AceException and stops the remaining items.
        /// </summary>
        private void UpdateInheritedNodes(XmlDocument paramsXml, string paramId)
        {
            XmlNodeList inheritNodes = paramsXml.SelectNodes(string.Format(m_ParamsInheritItemsFormat, paramId));
            foreach (XmlNode itemInheritNode in inheritNodes)
            {
                if (itemInheritNode.ParentNode == null || itemInheritNode.ParentNode.ParentNode == null)
                {
                    throw new AceException("Couldn't find a parameter ('{0}') to inherit from.", paramId);
                }
                XmlNode chParNode = itemInheritNode.ParentNode.ParentNode;

                string inheritValue;
                // Example: for param p in /tree/calc[@id='g']/key[@id='k'] the search starts from
                // the key, so GetParentParamValue first looks for a param p directly in calc g. If
                // calc g has none, it moves up to calc g itself and reads p from the general
                // group. A param placed directly in a calc reads from the general group at once.
                if (chParNode.ParentNode.Name == "key" || chParNode.ParentNode.Name == "calc")
                {
                    inheritValue = GetParentParamValue(paramsXml, paramId, chParNode.ParentNode);
                }
                else
                {
                    inheritValue = GetParentParamValue(paramsXml, paramId, chParNode);
                }

                if (string.IsNullOrEmpty(inheritValue))
                {
                    throw new AceException("Couldn't find a parameter ('{0}') to inherit from.", paramId);
                }

                try
                {
                    // An inherit item without a value attribute is logged and skipped.
                    itemInheritNode.Attributes["value"].Value = inheritValue;
                }
                catch (Exception ex)
                {
                    AceLogger.WriteException(ex);
                }
            }
        }

        /// <summary>
        /// Recursively searches for a parameter value in the current node and up the higher levels until found.
        /// </summary>
        /// <param name="paramsXml">The parameters tree</param>
        /// <param name="paramId">The parameter identifier</param>
        /// <param name="childNode">The current sub tree node</param>
        /// <returns></returns>
        private string GetParentParamValue(XmlDocument paramsXml, string paramId, XmlNode childNode)
        {
            // When the search reaches a calc node, it jumps straight to the lower-cased general
            // group. A null node or a node without a parent ends the search with null.
            if (childNode == null || childNode.ParentNode == null)
                return null;

            if (childNode.Name == "calc")
            {
                // The general group id is lower-cased because tree ids are. This reads p's
                // selected item there, whichever calc was reached.
                string path = string.Format(m_ParamGroupFormat, m_GeneralCalcId.ToLower()) + string.Format(m_ParamFormat, paramId) + "/combo/item[1 + ../@selectedIndex]";
                XmlNode selInNode = paramsXml.SelectSingleNode(path);
                if (selInNode == null)
                    return null;
                return selInNode.Attributes["value"].Value;
            }

            // Looks for a sibling param of childNode, that is, a param child of childNode's
            // parent, by id or source.
            XmlNode parent = childNode.ParentNode.SelectSingleNode("." + string.Format(m_ParamIdOrSourceFormat, paramId));
            if (parent == null)
                return GetParentParamValue(paramsXml, paramId, childNode.ParentNode);

            // A param with no selected item counts as absent, and the search moves up; for
            // example, selectedIndex 5 with three items asks for item[6], which does not exist.
            XmlNode chosenNode = parent.SelectSingleNode(@"./combo/item[1 + ../@selectedIndex]");
            if (chosenNode == null)
                return GetParentParamValue(paramsXml, paramId, childNode.ParentNode);

            return chosenNode.Attributes["value"].Value;
        }

        /// <summary>
        /// Reports the tree file's last write time, in dd-MM-yy HH:mm:ss form, as an UpdateTime
        /// attribute on a new ParamsTree element created in doc; the caller must append that
        /// element. Returns null when the file cannot be found or its time cannot be read.
        /// </summary>
        public XmlElement GetParamsStatus(string userId, XmlDocument doc)
        {
            string fileName = AceFile.Instance.GetFile(userId, ParametersTreeFileName, false);

            if (string.IsNullOrEmpty(fileName))
            {
                return null;
            }

            DateTime dt = DateTime.MinValue;
            try
            {
                dt = File.GetLastWriteTime(fileName);
            }
            catch
            {
                return null;
            }

            XmlElement node = doc.CreateElement("ParamsTree");
            node.SetAttribute("UpdateTime", dt.ToString("dd-MM-yy HH:mm:ss"));

            return node;
        }

        /// <summary>
        /// Reacts only to the three CoreResult notices listed below. Each loaded user's tree gets
        /// the database values again; then all trees are saved and every cache and tree is dropped,
        /// so the next access reloads from disk.
        /// </summary>
        public void OnNotification(string msg)
        {
            if (msg != CoreResult.m2kdailyNotify.ToString() && 
                msg != CoreResult.coredailyFileNotify.ToString() &&
                msg != CoreResult.lanralinDbNotify.ToString("main"))
            {
                return;
            }

            List<string> usersId = new List<string>();
            lock (this)
            {
                // The list of user ids is copied under the lock, so the loop can run without
                // holding it.
                usersId.AddRange((m_ParamTrees.Keys).ToArray());
            }
            for (int i = 0; i < usersId.Count; i++)
            {
                UpdateBursaParamsFromDB(usersId[i]);
            }

            SaveAndRefreshSessions();
        }

        /// <summary>
        /// Uses the combo item with id user when no item name is given.
        /// </summary>
        private void UpdateSelItemValueParamsToTree(XmlDocument paramsXml, string startFromPath, string Itemselname, string paramId, string itemValue, bool saveXml)
        {
            if (string.IsNullOrEmpty(Itemselname))
                Itemselname = "user";

            string ItemPath = "/combo/item[@id='" + Itemselname + "']";
            UpdateItemValueParamsToTree(paramsXml, startFromPath, ItemPath, paramId, itemValue, saveXml, true);
        }

        /// <summary>
        /// Sets one item value in every loaded tree. Trees not yet loaded are untouched, and
        /// nothing is saved or removed from the caches here; call SaveAndRefreshSessions or
        /// SaveAndRefreshSession to write the change and drop earlier lookup results.
        /// </summary>
        public void SetSessionsItemValue(string paramGroupId, string keysPathString, string selName, string paramId, string newVal)
        {
            List<string> usersId = new List<string>();
            lock (this)
            {
                usersId.AddRange((m_ParamTrees.Keys).ToArray());
            }
            for (int i = 0; i < usersId.Count; i++)
            {
                SetParamSelValue(usersId[i], paramGroupId, keysPathString, selName, paramId, newVal);
            }
        }
        /// <summary>
        /// Requires a group id and a param id, otherwise AceException is thrown. The group id is
        /// lower-cased here, and the keys string is parsed by ParameterPath and appended after the
        /// group path with '/'. A null value is stored as an empty string.
        /// </summary>
        private void SetParamSelValue(string userId, string paramGroupId, string keysPathString, string selName, string paramId, string newVal)
        {
            if (string.IsNullOrEmpty(paramGroupId))
            {
                throw new AceException("paramGroupId shouldn't be null or empty");
            }

            if (string.IsNullOrEmpty(paramId))
            {
                throw new AceException("paramId shouldn't be null or empty");
            }

            XmlDocument paramsXml;
            lock (this)
            {
                if (!m_ParamTrees.TryGetValue(userId, out paramsXml))
                {
                    return;
                }
            }

            paramGroupId = paramGroupId.ToLower();
            if (newVal == null)
            {
                newVal = string.Empty;
            }

            string startFromPath = string.Format(m_ParamGroupFormat, paramGroupId);

            ParameterPath path = new ParameterPath(keysPathString);
            if (!string.IsNullOrEmpty(path.KeysString))
            {
                startFromPath += "/" + path.KeysString;
            }
            UpdateSelItemValueParamsToTree(paramsXml, startFromPath, selName, paramId, newVal, true);
        }

        private void SetParamBursaValue(string userId, string paramGroupId, string keysPathString, string paramId, string newVal)
        {
            if (string.IsNullOrEmpty(paramGroupId))
            {
                throw new AceException("paramGroupId shouldn't be null or empty");
            }

            if (string.IsNullOrEmpty(paramId))
            {
                throw new AceException("paramId shouldn't be null or empty");
            }

            XmlDocument paramsXml;
            lock (this)
            {
                if (!m_ParamTrees.TryGetValue(userId, out paramsXml))
                {
                    return;
                }
            }

            paramGroupId = paramGroupId.ToLower();
            if (newVal == null)
            {
                newVal = string.Empty;
            }

            string startFromPath = string.Format(m_ParamGroupFormat, paramGroupId);

            ParameterPath path = new ParameterPath(keysPathString);
            if (!string.IsNullOrEmpty(path.KeysString))
            {
                startFromPath += "/" + path.KeysString;
            }
            UpdateBursaParamsToTree(paramsXml, startFromPath, paramId, newVal, true);
        }

        /// <summary>
        /// Applies SetParamBursaValue to every loaded tree; nothing is saved here.
        /// </summary>
        public void SetSessionsBursaValue(string paramGroupId, string keysPathString, string paramId, string newVal)
        {
            List<string> usersId = new List<string>();
            lock (this)
            {
                usersId.AddRange((m_ParamTrees.Keys).ToArray());
            }
            for (int i = 0; i < usersId.Count; i++)
            {
                SetParamBursaValue(usersId[i], paramGroupId, keysPathString, paramId, newVal);
            }
        }

        /// <summary>
        /// Runs RemoveGroupKeyNodeChiled for every loaded tree.
        /// </summary>
        public void RemoveSessionsGroupKeyNodeChiled(string groupId, string keyId, string ignoredKey = null)
        {
            List<string> usersId = new List<string>();
            lock (this)
            {
                usersId.AddRange((m_ParamTrees.Keys).ToArray());
            }
            for (int i = 0; i < usersId.Count; i++)
            {
                RemoveGroupKeyNodeChiled(usersId[i], groupId, keyId, ignoredKey);
            }
        }
        /// <summary>
        /// When keyId is empty, removes every child of the group except the one whose id equals
        /// ignoredKey, ignoring case. When keyId is given, removes the node that the group path
        /// plus keys selects; that node must be a direct child of the group, or RemoveChild throws.
        /// Changes stay in memory.
        /// </summary>
        public void RemoveGroupKeyNodeChiled(string userId, string groupId, string keyId, string ignoredKey)
        {
            XmlDocument paramsXml;
            lock (this)
            {
                if (!m_ParamTrees.TryGetValue(userId, out paramsXml))
                {
                    return;
                }
            }

            groupId = groupId.ToLower();
            using (TimedLock.Lock(this))
            {
                XmlNode groupNode = GetGroupParamsNode(paramsXml, groupId);
                if (groupNode == null)
                    return;
                if (string.IsNullOrEmpty(keyId))
                {
                    ignoredKey = ignoredKey.ToLower();
                    for (int i = 0; i < groupNode.ChildNodes.Count; i++)
                    {
                        string id = GetNodeId(groupNode.ChildNodes[i]);
                        if (id.ToLower() == ignoredKey)
                            continue;
                        // After a removal the next child shifts into slot i, hence i--. For
                        // children a, keep and b with ignoredKey keep: a is removed at 0, keep is
                        // skipped at 0, and b is removed at 1, leaving only keep.
                        groupNode.RemoveChild(groupNode.ChildNodes[i]);
                        i--;
                    }
                    return;
                }

                keyId = keyId.ToLower();
                string startFromPath = string.Format(m_ParamGroupFormat, groupId);
                ParameterPath path = new ParameterPath(keyId);
                if (string.IsNullOrEmpty(path.KeysString))
                    return;
                startFromPath += "/" + path.KeysString;

                // startFromPath is absolute, so it is evaluated from the document root even though
                // it runs on groupNode.
                XmlNode itemNode = groupNode.SelectSingleNode(startFromPath);
                if (itemNode == null)
                    return;

                groupNode.RemoveChild(itemNode);
            }
        }

        /// <summary>
        /// Reads the id attribute by name. Returns null for nodes without attributes, such as text
        /// and comments, and for nodes without an id.
        /// </summary>
        private static string GetNodeId(XmlNode node)
        {
            if (node == null || node.Attributes == null)
                return null;
            foreach (XmlAttribute a in node.Attributes)
            {
                if (a.Name == "id")
                    return a.Value;
            }
            return null;
        }

        private XmlNode GetGroupParamsNode(XmlDocument paramsXml, string GroupId)
        {
            GroupId = GroupId.ToLower();
            return paramsXml.SelectSingleNode("/" + string.Format(m_ParamGroupFormat, GroupId));
        }

        /// <summary>
        /// New params get a single bursa item, or a single user item when the key id is user in any
        /// case. The key is added to every loaded tree.
        /// </summary>
        public void AddSessionsParamKeyToGroup(string GroupId, string KeyId, string keyHeader, List<ParamInfo> paramsInfoList)
        {
            List<string> usersId = new List<string>();
            lock (this)
            {
                usersId.AddRange((m_ParamTrees.Keys).ToArray());
            }
            string itemNames = "bursa";
            if (string.Compare(KeyId, "user", true) == 0)
                itemNames = "user";
            for (int i = 0; i < usersId.Count; i++)
            {
                AddParamKeyToGroup(usersId[i], GroupId, KeyId, keyHeader, paramsInfoList, itemNames);
            }
        }
        /// <summary>
        /// Adds a key to a group, with one param per ParamInfo. Does nothing if the group is
        /// missing or a key with that id exists. itemNames is ';'-separated, and each name becomes
        /// a combo item carrying the param's value; selectedIndex 0 selects the first. The names
        /// user, bursa and broker get preset text; any other name is read as "id|header", or used
        /// alone for both. Changes stay in memory.
        /// </summary>
        public void AddParamKeyToGroup(string userId, string GroupId, string KeyId, string keyHeader, List<ParamInfo> paramsInfoList, string itemNames)
        {
            XmlDocument paramsXml;
            lock (this)
            {
                paramsXml = GetParamsTreeXml(userId);
                if (paramsXml == null)
                    return;
            }

            GroupId = GroupId.ToLower();
            KeyId = KeyId.ToLower();
            XmlNode groupNode = GetGroupParamsNode(paramsXml, GroupId);
            if (groupNode == null)
                return;
            if (string.IsNullOrEmpty(itemNames))
                itemNames = "bursa";// Params Attribute
            string[] items = itemNames.Split(new char[] { ';' });

            string xpathFormat = "/tree/calc/key[@id='{0}']";
            using (TimedLock.Lock(this))
            {
                // The path is absolute, so a key with this id in any group blocks the add, not
                // only one in groupNode.
                XmlNode keyNode = groupNode.SelectSingleNode(string.Format(xpathFormat, KeyId));

                if (keyNode != null)
                {
                    // No need to add a new node, it exists already
                    return;
                }

                XmlElement newKeyNode = paramsXml.CreateElement("key");
                newKeyNode.SetAttribute("id", KeyId);
                newKeyNode.SetAttribute("header", keyHeader);

                for (int i = 0; i < paramsInfoList.Count; i++)
                {
                    ParamInfo paramInfo = paramsInfoList[i];

                    XmlElement newParamNode = paramsXml.CreateElement("param");
                    // Param ids are written as given, not lower-cased, so a mixed-case id will not
                    // match the lower-cased lookups until the tree is reloaded from disk.
                    newParamNode.SetAttribute("id", paramInfo.Id);
                    newParamNode.SetAttribute("header", paramInfo.Header);

                    // Combo element
                    XmlElement newComboElement = paramsXml.CreateElement("combo");
                    newComboElement.SetAttribute("selectedIndex", "0");//Force 0 for User Params

                    for (int idx = 0; idx < items.Length; idx++)
                    {
                        // Item element
                        XmlElement newItemElement = paramsXml.CreateElement("item");
                        newItemElement.SetAttribute("value", paramInfo.Value);

                        string itemName = items[idx];
                        string itemHeader = itemName;
                        if (itemName == "user")
                        {
                            newItemElement.SetAttribute("id", "user");
                            newItemElement.InnerText = "משתמש";
                        }
                        else if (itemName == "bursa")
                        {
                            newItemElement.SetAttribute("id", "bursa");
                            newItemElement.InnerText = "בורסה";
                        }
                        else if (itemName == "broker")
                        {
                            newItemElement.SetAttribute("id", "broker");
                            newItemElement.InnerText = "מחלקה";
                        }
                        else
                        {
                            // Example: "vega|Vega" gives id vega and text Vega, while "vega" alone
                            // gives vega for both.
                            string[] val = itemName.Split(new char[] { '|' });
                            if (val.Length > 1)
                            {
                                itemName = val[0];
                                itemHeader = val[1];
                            }
                            newItemElement.SetAttribute("id", itemName);
                            newItemElement.InnerText = itemHeader;
                        }
                        newComboElement.AppendChild(newItemElement);
                    }
                    newParamNode.AppendChild(newComboElement);

                    // Save new param node
                    newKeyNode.AppendChild(newParamNode);
                }

                // Save new key node
                groupNode.AppendChild(newKeyNode);
            }
        }

        /// <summary>
        /// Adds an item to a param that sits directly under the group, unless an item with that id
        /// already exists. Group, param and item ids are lower-cased, and the new item's value
        /// attribute is itemId. Changes stay in memory.
        /// </summary>
        public void AddItemToParamItems(string userId, string GroupId, string paramId, string itemId, string itemHeader, string value = "")
        {
            if (string.IsNullOrEmpty(paramId) || string.IsNullOrEmpty(itemId))
                return;

            XmlDocument paramsXml;
            lock (this)
            {
                paramsXml = GetParamsTreeXml(userId);
                if (paramsXml == null)
                    return;
            }
            GroupId = GroupId.ToLower();
            paramId = paramId.ToLower();
            itemId = itemId.ToLower();

            string xpath = string.Format("/tree/calc[@id='{0}']/param[@id='{1}']/combo", GroupId, paramId);
            XmlNode combonode = paramsXml.SelectSingleNode(xpath);
            if (combonode == null)
                return;

            if (paramsXml.SelectSingleNode(xpath + string.Format("/item[@id='{0}']", itemId)) != null)
                return;

            XmlElement newItemElement = paramsXml.CreateElement("item");
            newItemElement.SetAttribute("id", itemId);
            newItemElement.SetAttribute("value", itemId);
            newItemElement.InnerText = itemHeader;

            combonode.AppendChild(newItemElement);
        }

        /// <summary>
        /// Removes the first combo item whose id equals itemId, ignoring case, from a param
        /// directly under the group. GroupId and paramId go into the path as given, so they must be
        /// lower-case to match. Changes stay in memory.
        /// </summary>
        public void RemoveItemFromParamItems(string userId, string GroupId, string paramId, string itemId)
        {
            if (string.IsNullOrEmpty(paramId) || string.IsNullOrEmpty(itemId))
                return;

            XmlDocument paramsXml;
            lock (this)
            {
                paramsXml = GetParamsTreeXml(userId);
                if (paramsXml == null)
                    return;
            }

            string xpath = string.Format("/tree/calc[@id='{0}']/param[@id='{1}']/combo", GroupId, paramId);
            XmlNode combonode = paramsXml.SelectSingleNode(xpath);
            if (combonode == null)
                return;
            for (int i = 0; i < combonode.ChildNodes.Count; i++)
            {
                string id = GetNodeId(combonode.ChildNodes[i]);
                if (id == null)
                    continue;
                if (string.Compare(id, itemId, true) != 0)
                    continue;

                combonode.RemoveChild(combonode.ChildNodes[i]);
                break;
            }
        }

        /// <summary>
        /// Removes a key directly under a group; both ids are lower-cased. Changes stay in memory.
        /// </summary>
        public void RemoveParamKeyFromGroup(string userId, string GroupId, string KeyId)
        {
            XmlDocument paramsXml;
            lock (this)
            {
                paramsXml = GetParamsTreeXml(userId);
                if (paramsXml == null)
                    return;
            }

            string xpathFormat = "/tree/calc[@id='{0}']/key[@id='{1}']";
            string xpath = string.Format(xpathFormat, GroupId.ToLower(), KeyId.ToLower());

            XmlNode keyNode = paramsXml.SelectSingleNode(xpath);
            if (keyNode != null)
            {
                keyNode.ParentNode.RemoveChild(keyNode);
            }
        }

        /// <summary>
        /// Saves every loaded tree, then drops all caches and trees, so the next access reloads
        /// from disk with patches and database values. Saving runs on a snapshot, outside the lock.
        /// Trees are dropped even if their save failed.
        /// </summary>
        public void SaveAndRefreshSessions()
        {
            Dictionary<string, XmlDocument> toSave = new Dictionary<string, XmlDocument>();
            lock (this)
            {
                foreach (string uid in m_ParamTrees.Keys)
                {
                    toSave.Add(uid, m_ParamTrees[uid]);
                }
            }

            foreach (string s in toSave.Keys)
            {
                Save(s, toSave[s]);
            }
            lock (this)
            {
                ClearCache();
                m_ParamTrees.Clear();
            }
        }
        /// <summary>
        /// Saves one loaded tree and clears its cached lookups; the tree stays loaded. Users
        /// without a loaded tree are ignored.
        /// </summary>
        public void SaveAndRefreshSession(string userId)
        {
            XmlDocument paramsTreeXmlDoc;
            lock (this)
            {
                if (!m_ParamTrees.TryGetValue(userId, out paramsTreeXmlDoc))
                {
                    return;
                }
            }

            Save(userId, paramsTreeXmlDoc);

            ClearCache(userId);
        }

        /// <summary>
        /// Returns the key elements directly under the calc. calcId is used as given, so it must be
        /// lower-case. Returns null for an empty id or a missing tree.
        /// </summary>
        public XmlNodeList GetCalcKeysElements(string userId, string calcId)
        {
            if (string.IsNullOrEmpty(calcId))
                return null;

            XmlDocument paramsXml = GetParamsTreeXml(userId);
            if (paramsXml == null)
                return null;

            string startPath = string.Format(m_ParamGroupFormat, calcId) + "/key";
            return paramsXml.SelectNodes(startPath);
        }

        /// <summary>
        /// Looks up each '|'-separated name. A single name returns the value itself. Several names
        /// return one '|'-joined string in which dates at midnight print as dd/MM/yy, other values
        /// print by ToString, and nulls print as empty. Error strings are joined like values, so
        /// "vol|x" could give "0.25|!error!PRM!not avilable".
        /// </summary>
        public object GetParamValue(string userId, string itemSymbol, string param)
        {
            char delim = '|';
            string[] paramlist = param.Split(new char[] { delim } );
            List<object> values = new List<object>();
            string tostr = "";
            for (int i = 0; i < paramlist.Length; i++)
            {
                object val = InternalGetParamValue(userId, itemSymbol, paramlist[i]);
                if (i != 0)
                {
                    tostr += delim;
                }
                string str = "";
                if (val != null)
                {
                    str = val.ToString();
                    if (val is DateTime)
                    {
                        DateTime dt = (DateTime)val;
                        if (dt == dt.Date)
                        {
                            str = dt.ToString("dd/MM/yy");
                        }
                    }
                }
                tostr += str;
                values.Add(val);
            }
            if (values.Count == 1)
            {
                return values[0];
            }
            return tostr;
        }

        /// <summary>
        /// Returns the value, or an "!error!PRM!" string instead of throwing. A name containing '/'
        /// has its leading part turned into key parts and is looked up with the single segment
        /// param=KeysString, which bypasses ParamsSearch. A plain name goes through the search.
        /// </summary>
        public object InternalGetParamValue(string userId, string itemSymbol, string param)
        {
            try
            {
                if (string.IsNullOrEmpty(param))
                {
                    return "!error!PRM!empty param id";
                }
                param = param.ToLower();
                ParameterPath path = null;
                if (param == (rx)@"/([^/]+)$")
                {
                    param = rx.D1;
                    string pathstr = rx.Pre;
                    path = new ParameterPath();
                    string[] parts = pathstr.Split(new char[] { '/' });
                    foreach (string p in parts)
                    {
                        if (!string.IsNullOrEmpty(p))
                        {
                            path.Add(p);
                        }
                    }
                }
                ParamsValues values = null;
                ParamsList plist = new ParamsList();
                if (values != null)
                {
                    plist.AddRange(values.Keys);
                }
                plist.Add(param);
                Item item = new Item(itemSymbol);
                if (path != null)
                {
                    // Because the explicit path is a single segment named by param, only that keys
                    // string and its outer levels are searched.
                    values = GetParamsValues(userId, item, plist, param + "=" + path.KeysString);
                }
                else
                {
                    values = GetParamsValues(userId, item, plist);
                }
                if (values == null || values.Count == 0)
                {
                    // Also reached when the path search fails, because GetParamsValues then
                    // returns null.
                    return "!error!PRM!not avilable";
                }
                object v;
                if (!values.TryGetValue(param, out v) ||
                    v == null)
                {
                    return "!error!PRM!not avilable";
                }
                return v;
            }
            catch (Exception e)
            {
                Logger.WriteVerboseException(e, "Failed on =AceParam");
                return "!error!PRM!fail to get param value";
            }
        }

        // internal api for AceParamSet()
        private object ExternalSetParamValue(string userId, XmlDocument paramsXml, string param, string selKind, string value)
        {
            try
            {
                if (paramsXml == null)
                {
                    return "!error!PRM!params missing";
                }
                if (string.IsNullOrEmpty(param))
                {
                    return "!error!PRM!empty param id";
                }
                // from here this api is argument errors proof, will try to save as much as possible
                if (string.IsNullOrEmpty(selKind))
                {
                    selKind = "user";
                }
                selKind = selKind.ToLower();
                bool bursa = (selKind == "bursa");
                if (bursa)
                {
                    value = "";
                }
                if (selKind == "down")
                {
                    return "!error!PRM!couldn't change selected param value";
                }
                param = param.ToLower();
                ParameterPath path = null;
                if (param == (rx)@"/([^/]+)$")
                {
                    param = rx.D1;
                    string pathstr = rx.Pre;
                    path = new ParameterPath();
                    string[] parts = pathstr.Split(new char[] { '/' });
                    foreach (string p in parts)
                    {
                        if (!string.IsNullOrEmpty(p))
                        {
                            path.Add(p);
                        }
                    }
                }
                string xp = string.Format("/param[@id='{0}']/combo/item[@id='{1}']", param, selKind);
                if (path != null)
                {
                    xp = path.KeysString + xp;
                }
                // step 1 search combo item by path with keys named selKind with id = 'user'
                XmlNodeList itemLst = paramsXml.SelectNodes(xp);
                if (itemLst == null || itemLst.Count == 0)
                {
                    if (path != null)
                    {
                        // step 2 searching for 'user' item in 'key' section therewith
                        xp += (rx)@"^/key" / m_TreeFormat;
                        itemLst = paramsXml.SelectNodes(xp);
                    }
                }
                if (itemLst == null || itemLst.Count != 1)
                {
                    return "!error!PRM!fail to find unique item";
                }
                // Listeners are warned only once a single matching item has been found, just
                // before the change.
                OnBeforeParamsChange(userId);
                XmlNode item = itemLst[0];
                if (bursa)
                {
                    item.ParentNode.Attributes["selectedIndex"].Value = "0";
                }
                else
                {
                    item.Attributes["value"].Value = value;
                    int idx = -1;
                    // Positions count every child node of the combo, so they match XPath item
                    // positions only when the combo holds nothing but items.
                    for (int i = 0; i < item.ParentNode.ChildNodes.Count; i++)
                    {
                        if (item.ParentNode.ChildNodes[i] == item)
                        {
                            idx = i;
                        }
                    }
                    if (idx != -1)
                    {
                        item.ParentNode.Attributes["selectedIndex"].Value = idx.ToString();
                    }
                }
                return "";
            }
            catch(Exception e)
            {
                Logger.WriteVerboseException(e, "fail to set param value from external");
                return "!error!PRM!fail to set value";
            }
        }
        /// <summary>
        /// Splits params and values on '|' and pairs them by position; a missing value becomes "".
        /// Responses are joined with '|': "a|b" with value "1" sets a to 1 and b to "", and returns
        /// "|" when both succeed. The tree is then saved, even if every set failed, and dropped
        /// along with its lookups so the next access reloads it.
        /// </summary>
        public object ExternalSetParamValue(string userId, string param, string selKind, string value)
        {
            try
            {
                XmlDocument paramsXml = GetParamsTreeXml(userId);
                if (paramsXml == null)
                {
                    return "!error!PRM!params missing";
                }
                if (value == null)
                {
                    value = "";
                }
                char delim = '|';
                string[] paramlist = param.Split(new char[] { delim });
                string[] valuelist = value.Split(new char[] { delim });
                string response = "";
                for (int i = 0; i < paramlist.Length; i++)
                {
                    string val = "";
                    if (valuelist.Length > i)
                    {
                        val = valuelist[i];
                    }
                    object resp =ExternalSetParamValue(userId, paramsXml, paramlist[i], selKind, val);
                    if (i != 0)
                    {
                        response += delim;
                    }
                    response += resp.ToString();
                }

                XmlDocument xml = null;
                lock (this)
                {
                    // Reads the tree back from the cache, which is the same object
                    // GetParamsTreeXml returned unless it was replaced in the meantime.
                    xml = m_ParamTrees[userId];
                }
                Save(userId, xml);
                lock (this)
                {
                    m_ParamTrees.Remove(userId);
                    ClearCache(userId);
                }
                return response;
            }
            catch (Exception e)
            {
                Logger.WriteVerboseException(e, "fail to set param value from external");
                return "!error!PRM!fail to set value";
            }
        }

        /// <summary>
        /// Adds to each user's tree the nodes of the default tree that it lacks. The list holds ""
        /// for the default user plus every folder under UserAppData\Users. Trees are loaded through
        /// GetParamsTreeXml, so the saved file also contains the patches and database values. A
        /// user whose tree cannot be loaded is logged as failed and reported as no change.
        /// </summary>
        public void UpdateOldXmlTrees()
        {
            Logger.WriteInfo("Updating users old ParamTree with new Param items");
            XmlDocument default_doc = GetDefaultParamsTree();
            if (default_doc == null)
                return;

            List<string> users = new List<string>();
            users.Add(""); // default params for new and existing users
            string path = Path.Combine(AceFile.Instance.UserAppData, "Users");
            if (Directory.Exists(path))
            {
                try
                {
                    string[] foldrs = Directory.GetDirectories(path);
                    if (foldrs != null && foldrs.Length > 0)
                    {
                        users.AddRange(foldrs);
                    }
                }
                catch
                {
                    AceLogger.WriteError("Unable to get users from {0}", path);
                }

            }

            for (int i = 0; i < users.Count; i++)
            {
                // Path.GetFileName reduces a folder path to its last name; "" stays "".
                string user = Path.GetFileName(users[i]);
                Logger.WriteInfo(@"Try Update ParamTree for user {0}", user);
                XmlDocument user_xml = GetParamsTreeXml(user);
                if (AddmissingNodes(user, default_doc, user_xml))
                {
                    Save(user, user_xml);
                    lock (this)
                    {
                        m_ParamTrees.Remove(user);
                        ClearCache(user);
                    }
                    Logger.WriteInfo(@"Update ParamTree for user {0}, 'update ok'", user);
                }
                else
                {
                    Logger.WriteInfo(@"Update ParamTree for user {0}, 'no change' ", user);
                }
            }
        }
        /// <summary>
        /// Reads the default tree from AceAppData and lower-cases its ids so they compare equal
        /// with those of loaded user trees.
        /// </summary>
        private XmlDocument GetDefaultParamsTree()
        {
            string filepath = Path.Combine(AceFile.Instance.AceAppData, ParametersTreeFileName);
            XmlDocument xdoc = new XmlDocument();
            if (!AceFile.Instance.TryReadUserXmlFile(string.Empty, xdoc, filepath))
                return null;

            XmlNodeList idNodeList = xdoc.SelectNodes(".//*[@id]");
            foreach (XmlNode node in idNodeList)
            {
                node.Attributes["id"].Value = node.Attributes["id"].Value.ToLower();
            }
            return xdoc;
        }

        /// <summary>
        /// Merges the default tree's root children into the user's tree root by id, and returns
        /// true if anything was added. Any exception, including a missing tree root on either side,
        /// is logged and gives false.
        /// </summary>
        private bool AddmissingNodes(string user, XmlDocument org, XmlDocument dest)
        {
            try
            {
                XmlNode orgTree = org.SelectSingleNode("tree");
                XmlNode destTree = dest.SelectSingleNode("tree");
                bool added = false;
                for (int i = 0; i < orgTree.ChildNodes.Count; i++)
                {
                    // The call comes before || so every child is merged, even after an earlier one
                    // has already added something.
                    added = AddMissingNodeToParentNode(orgTree.ChildNodes[i], destTree, dest, i) || added;
                }
                return added;
            }
            catch (Exception)
            {
                AceLogger.WriteError(@"Fail to update ParamsTree for user {0}", user);
                return false;
            }
        }

        /// <summary>
        /// Matches node to a child of destParentNode by id alone, whatever the element name. A
        /// match recurses into its children; no match copies the whole subtree. Nodes without an id
        /// are skipped, and the combo elements built in this class carry no id, so new items in a
        /// default param's combo are never added to an existing param.
        /// </summary>
        private bool AddMissingNodeToParentNode(XmlNode node, XmlNode destParentNode, XmlDocument dest, int recommendIdx)
        {
            if (node is XmlDeclaration) // parent nodes should be equal
            {
                return false;
            }
            string nodeId = GetNodeId(node);
            if (string.IsNullOrEmpty(nodeId))
                return false;

            for (int i = 0; i < destParentNode.ChildNodes.Count; i++)
            {
                XmlNode alreadyIncluded = destParentNode.ChildNodes[i];
                if (GetNodeId(alreadyIncluded) == nodeId)
                {
                    // A matched node with children recurses into them; a matched node without
                    // children adds nothing.
                    return (node.ChildNodes.Count > 0) && AddMissingNodeToParentNode(node.ChildNodes, alreadyIncluded, dest);
                }
            }
            Logger.WriteVerbose("ParamManager: Adding Missing node {0} id={1}", node.Name, nodeId);
            return AddSimilarNode(node, destParentNode, dest, recommendIdx);
        }

        /// <summary>
        /// Deep-copies node into dest: elements with their attributes and text nodes are copied,
        /// while comments and declarations are dropped. The copy goes before the destination child
        /// at recommendIdx, or at the end when that index is past the last child, so source index 2
        /// with five existing children puts it in third place. Children of the copy always append,
        /// because each child's index is at least the copy's current child count.
        /// </summary>
        private bool AddSimilarNode(XmlNode node, XmlNode destParentNode, XmlDocument dest, int recommendIdx)
        {
            if (node is XmlDeclaration || node is XmlComment)
            {
                return false;
            }
            if (node is XmlText)
            {
                XmlText txtElement = dest.CreateTextNode(node.Value);
                destParentNode.AppendChild(txtElement);
                return true;
            }

            XmlNode newEl = dest.CreateElement(node.Name);
            if (node.Attributes != null)
            {
                for (int i = 0; i < node.Attributes.Count; i++)
                {
                    XmlAttribute a = dest.CreateAttribute(node.Attributes[i].Name);
                    a.Value = node.Attributes[i].Value;
                    newEl.Attributes.Append(a);
                }
            }
            for (int i = 0; i < node.ChildNodes.Count; i++)
            {
                AddSimilarNode(node.ChildNodes[i], newEl, dest, i);
            }

            if (destParentNode.ChildNodes.Count == 0 || recommendIdx >= destParentNode.ChildNodes.Count)
            {
                destParentNode.AppendChild(newEl);
            }
            else
            {
                destParentNode.InsertBefore(newEl, destParentNode.ChildNodes[recommendIdx]);
            }
            return true;
        }

        /// <summary>
        /// Merges each node of the list under destParentNode, passing its list position as the
        /// preferred index, and returns true if any node was added.
        /// </summary>
        private bool AddMissingNodeToParentNode(XmlNodeList orglist, XmlNode destParentNode, XmlDocument dest)
        {
            bool added = false;
            for (int i = 0; i < orglist.Count; i++)
            {
                added = AddMissingNodeToParentNode(orglist[i], destParentNode, dest, i) || added;
            }
            return added;
        }
    }
}
