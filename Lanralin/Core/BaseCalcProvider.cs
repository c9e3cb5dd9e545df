/*
 * Base for providers that compute named fields for items from parameter values. A subclass
 * declares fields and parameters per group in InitFields, which the constructor runs before
 * reading an optional per-provider XML config. Initialize stores the core server, copies shared
 * field defaults onto the declared fields and starts a thread that ages out cached results.
 * GetData resolves a field to its group, checks the item, builds parameter values narrowed by any
 * context, then serves a cached result or calls OnCalculate, which must publish outputs through
 * SetOutput so they can be read back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using FensaVio;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Linq;

namespace Lanralin.Core
{
    public abstract class BaseCalcProvider : ILanralinDataProvider, ICoreNotify, IParamsUser
    {
        public ICoreServer CoreServ { get; private set; }

        public ParamManager2 ParamManager { get; private set; }

        protected string Name
        {      
            get;
            private set;
        }

        /// <summary>
        /// Started once by InitClearCacheThreadCallback; it loops for the life of the process.
        /// </summary>
        Thread m_ClearCacheThread;
        /// <summary>
        /// Per field group, the parameter names as declared; GetParams hands these to ParamManager.
        /// </summary>
        protected Dictionary<string, ParamsList> GroupsParamsList = new Dictionary<string, ParamsList>();
        /// <summary>
        /// Per field group, the same parameter names lowercased, for case-insensitive membership
        /// tests in IsParamBelong.
        /// </summary>
        protected Dictionary<string, HashSet<string>> GroupsParamsSearchCache = new Dictionary<string, HashSet<string>>();

        /// <summary>
        /// Shared by all providers: default display settings keyed by lowercase field symbol,
        /// loaded once by ReadFieldsDefaults.
        /// </summary>
        protected static Dictionary<string, FieldInfo> FieldDefaults;
        /// <summary>
        /// Group name to the fields declared in it, both lowercased by DefineField.
        /// </summary>
        protected Dictionary<string, FieldsGroup> CalcFieldGroups = new Dictionary<string, FieldsGroup>();

        /// <summary>
        /// Flat map from lowercase field symbol to its group, so a symbol can be declared in only
        /// one group of the provider.
        /// </summary>
        protected Dictionary<string, string> FieldToGroup = new Dictionary<string, string>();

        /// <summary>
        /// Item symbol to its ItemType, filled by GetItemType and emptied by OnNotification.
        /// </summary>
        Dictionary<string, ItemType> m_ItemTypesCache = new Dictionary<string, ItemType>();

        /// <summary>
        /// Maps a context plus the item's base parameter values to the values after the context's
        /// overrides are applied; see GetData.
        /// </summary>
        Dictionary<Tuple<Context, ParamsValues>, ParamsValues> ParamOverrideCache = new Dictionary<Tuple<Context, ParamsValues>, ParamsValues>();

        #region field values cache

        /// <summary>
        /// Cache key for one item's outputs: context symbol, item symbol and, for the parameterized
        /// cache, the parameter values.
        /// </summary>
        protected class FieldValTuple
        {
            public string context;
            public string item;
            public ParamsValues pvalues;

            /// <summary>
            /// A null item symbol throws; a null context is stored as a null context symbol.
            /// </summary>
            public FieldValTuple(Context c, string i, ParamsValues p = null)
            {
                if (i == null)
                {
                    throw new AceException("bad paramval tuple");
                }

                context = null;
                if (c != null)
                {
                    context = c.Symbol;
                }
                item = i;
                pvalues = p;
            }

            /// <summary>
            /// A null and an empty context symbol hash alike (neither contributes) while Equals
            /// tells them apart, which only makes them collide in a bucket, never match.
            /// </summary>
            public override int GetHashCode()
            {
                int ret = 0;
                if (context != null && context.Length > 0)
                {
                    ret = context.GetHashCode();
                }

                ret ^= item.GetHashCode();

                if (pvalues != null)
                {
                    ret ^= pvalues.GetHashCode();
                }

                return ret;
            }

            public override bool Equals(Object obj)
            {
                FieldValTuple o = obj as FieldValTuple ;

                if (o == null)
                {
                    return false;
                }

                // Equal when item and context strings match and the parameter values are both null
                // or equal by ParamsValues.Equals.
                return (this.item == o.item && this.context == o.context && ((this.pvalues == null && o.pvalues == null) || (this.pvalues != null && this.pvalues.Equals(o.pvalues))));
            }
        }
        /// <summary>
        /// key is a tuple (paramvalues, item), val is a dict of calculate field as key, and tuple of value and date
        /// each parmvalue+item is a new item (new instance of the item that takes parameters into account).
        /// </summary>
        protected Dictionary<FieldValTuple, FieldValues> m_FieldValsCache = new Dictionary<FieldValTuple, FieldValues>();

        
        /// <summary>
        /// cache for nonparam calculators result
        /// </summary>
        protected Dictionary<FieldValTuple, FieldValues> m_NPFieldValsCache = new Dictionary<FieldValTuple, FieldValues>();

        /// <summary>
        /// Milliseconds a parameterized result stays in m_FieldValsCache; a negative value turns
        /// off its cleanup.
        /// </summary>
        protected int m_FldValHoldDur = 500;

        /// <summary>
        /// Milliseconds a result stays in m_NPFieldValsCache; a negative value turns off its
        /// cleanup.
        /// </summary>
        protected int m_NPFldValHoldDur = 5000;

        /// <summary>
        /// Output field name to the stored value and the local time it was stored.
        /// </summary>
        public class FieldValues : Dictionary<string, Tuple<object, DateTime>> { }

        public class FieldsGroup : Dictionary<string, FieldInfo> { }
        #endregion

        /// <summary>
        /// ctor
        /// </summary>
        public BaseCalcProvider(string name, ParamManager2 paramManager)
        {
            // InitFields, and through LoadConfig the virtual GetName and LoadConfig(XElement), run
            // here, before any derived constructor body, so overrides must not rely on state a
            // derived constructor sets.
            Name = name;
            ParamManager = paramManager;
            if (ParamManager != null)
            {
                // Registration lets ParamManager call back through IParamsUser; Close undoes it.
                ParamManager.RegisterUser(this);
            }

            InitFields();

            LoadConfig();
        }

        public virtual string GetAttribute()
        {
            // Fixed attribute string for every calc provider unless overridden.
            return "calc,internal";
        }

        public virtual string GetName()
        {
            return Name;
        }

        public virtual bool SupportParmLess
        {
            get { return true; }
        }


        /// <summary>
        /// IAOCSTATUSPROVIDER implementation
        /// </summary>
        public virtual XmlElement GetStatus(string userId, XmlDocument doc)
        {
            return null;
        }

        public virtual bool Initialize(ICoreServer server)
        {
            CoreServ = server;

            // Runs after InitFields has declared the fields, and applies nothing unless
            // ReadFieldsDefaults has already loaded FieldDefaults.
            SetFieldsDefaults();

            InitClearCacheThreadCallback();
            return true;
        }

        public virtual void OnUserLogin(string user, string software, string version)
        {

        }

        public virtual void OnUserLogoff(string user, string token)
        {

        }

        protected void InitClearCacheThreadCallback()
        {
            // Keeps a repeated Initialize from starting a second cleanup thread.
            if (m_ClearCacheThread != null)
            {
                return;
            }

            m_ClearCacheThread = new Thread(new ThreadStart(ClearCacheThreadCallback));
            // Background, so the endless loop does not keep the process alive.
            m_ClearCacheThread.IsBackground = true;
            m_ClearCacheThread.Start();
        }

        
        
        /// <summary>
        /// Every 200 ms expires old cache entries; an exception is logged and the loop goes on.
        /// </summary>
        protected void ClearCacheThreadCallback()
        {
            while (true)
            {
                try
                {
                    CleanupFieldsCache();
                }
                catch (Exception ex)
                {
                    AceLogger.WriteException(ex, "fail to clear provider cache");
                }
                Thread.Sleep(200);
            }
        }


        /// <summary>
        /// Looks up symbol to group, then group to FieldInfo. DefineField stores symbols lowercase
        /// and f.Symbol is matched as given, so any miss at either step returns null.
        /// </summary>
        public virtual object GetFieldInfo(string userId, Field f)
        {
            if (f == null || f.Symbol == null)
            {
                return null;
            }

            string sym = f.Symbol;
            string group;

            if (!FieldToGroup.TryGetValue(sym, out group))
            {
                return null;
            }

            FieldsGroup fg;
            if (!CalcFieldGroups.TryGetValue(group, out fg))
            {
                return null;
            }

            FieldInfo finfo;
            if (!fg.TryGetValue(sym, out finfo))
            {
                return null;
            }

            return finfo;
        }

        public virtual FieldInfoList GetAllFields(string userId)
        {
            FieldInfoList ret = new FieldInfoList();
            
            // Concatenates the fields of every group, in dictionary enumeration order.
            foreach (FieldsGroup fg in CalcFieldGroups.Values)
            {
                ret.AddRange(fg.Values.ToArray());
            }

            return ret;
        }


 

        public ItemInfo GetItemInfo(string userId, string symbol)
        {
            return null;
        }


        public ItemInfoList GetAllItems(string userId)
        {
            return null;
        }


        public virtual void OnNotification(string msg)
        {
            // Messages from the parameter manager leave the item-type cache alone; any other
            // message clears it, so types are fetched again on next use.
            if (msg.StartsWith("ParamManager"))
                return;

            lock (m_ItemTypesCache)
            {
                m_ItemTypesCache.Clear();
            }
        }

        public void Close()
        {
            if (ParamManager != null)
            {
                ParamManager.UnregisterUser(this);
            }
        }

        /// <summary>
        /// IParamsUser
        /// </summary>
        public virtual void BeforeParamsChange(string userId)
        {

        }

        /// <summary>
        /// Creates the group's list and search set on first use even when p is null or empty, so
        /// such a call only registers an empty group and GetParams then returns an empty list
        /// instead of null. The name keeps its case in the list and is lowercased in the search
        /// set.
        /// </summary>
        protected virtual void DefineParam(string p, string fieldsGroup="")
        {
            ParamsList paramsList;

            if (!GroupsParamsList.TryGetValue(fieldsGroup, out paramsList))
            {
                paramsList = new ParamsList();
                GroupsParamsList.Add(fieldsGroup, paramsList);
            }

            HashSet<string> paramsSearchCache;
            if (!GroupsParamsSearchCache.TryGetValue(fieldsGroup, out paramsSearchCache))
            {
                paramsSearchCache = new HashSet<string>();
                GroupsParamsSearchCache.Add(fieldsGroup, paramsSearchCache);
            }

            if (!String.IsNullOrEmpty(p))
            {
                paramsList.Add(p);
                p = p.ToLower();
                if (!paramsSearchCache.Contains(p))
                {
                    paramsSearchCache.Add(p);
                }
            }
        }

        /// <summary>
        /// Returns null for a group that never had DefineParam called.
        /// </summary>
        protected virtual ParamsList GetParams(string fieldsGroup="")
        {
            ParamsList paramsList;
            if (!GroupsParamsList.TryGetValue(fieldsGroup, out paramsList))
            {
                return null;
            }

            
            return paramsList;
        }

        /// <summary>
        /// With "all", asks each defined group in turn and stops at the first that knows p; a group
        /// actually named "all" is skipped, since asking it would re-enter this branch forever.
        /// Otherwise p is lowercased and looked up in that group's search set; a null or empty p,
        /// or an unknown group, gives false.
        /// </summary>
        protected virtual bool IsParamBelong(string p, string fieldsGroup = "all")
        {
            if (fieldsGroup == "all")
            {
                // get all cached fieldgroups
                foreach (string g in GroupsParamsSearchCache.Keys)
                {
                    if (g == "all")
                    {
                        AceLogger.WriteError("Bad Calc group name");
                        continue;
                    }

                    if (IsParamBelong(p, g))
                    {
                        return true;
                    }
                }
                return false;
            }

            HashSet<string> paramsSearchCache;
            if (!GroupsParamsSearchCache.TryGetValue(fieldsGroup, out paramsSearchCache) || p == null || p == "")
            {
                return false;
            }

            return paramsSearchCache.Contains(p.FastToLower());
        }

        /// <summary>
        /// Hook for subclasses: returning true stops GetData from applying a context override of p
        /// to this group.
        /// </summary>
        protected virtual bool IgnoreParamForGroup(string p, string fieldsGroup)
        {
            return false;
        }

        /// <summary>
        /// !!!!!
        /// convert ths parameter to lower case if any!
        /// </summary>
        protected double GetDoubleParameter(ParamsValues pvals, string p)
        {
            if (p == null)
            {
                return Double.NaN;
            }

            // Keys are lowercase, so p is lowercased first. A boxed double is returned as is; any
            // other value goes through its string form and Double.TryParse with the current
            // culture, e.g. "1.5" gives 1.5 and "abc" gives NaN. NaN also marks a null name or a
            // missing key.
            object ov;
            if (!pvals.TryGetValue(p.FastToLower(), out ov))
            {
                return Double.NaN;
            }

            if ((ov as double?) != null)
            {
                return (double)ov;
            }

            string s = ov.ToString();
            double ret;
            if (Double.TryParse(s, out ret))
            {
                return ret;
            }

            return Double.NaN;
        }

        protected DateTime GetDateTimeParameter(ParamsValues pvals, string p)
        {
            if (p == null)
            {
                return DateTime.MinValue;
            }

            // Same lookup as GetDoubleParameter, with DateTime.MinValue as the result for a null
            // name, a missing key or a string DateTimeParser.TryParseExact rejects.
            object ov;
            if (!pvals.TryGetValue(p.FastToLower(), out ov))
            {
                return DateTime.MinValue;
            }

            if ((ov as DateTime?) != null)
            {
                return (DateTime)ov;
            }

            string s = ov.ToString();
            DateTime ret;
            if (DateTimeParser.TryParseExact(s, out ret))
            {
                return ret;
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Uses CoreServ, so it only works after Initialize.
        /// </summary>
        public ItemType GetItemType(Item item)
        {
            ItemType ret = ItemType.None;
            lock (m_ItemTypesCache)
            {
                if (m_ItemTypesCache.TryGetValue(item.Symbol, out ret))
                {
                    return ret;
                }
            }

            // The lock is not held during the server call, so two threads may fetch the same
            // symbol; the later write replaces the earlier.
            ItemInfo ii = CoreServ.GetItemInfo(item.Symbol, "");

            if (ii == null)
            {
                // Unknown items are cached as None too, until the next non-ParamManager
                // notification clears the cache.
                ret = ItemType.None;
            }
            else
            {
                ret = ii.ItemType;
            }

            lock (m_ItemTypesCache)
            {
                m_ItemTypesCache[item.Symbol] = ret;
            }
            return ret;
        }

        protected string GetItemName(Item item)
        {
            return GetItemName(item.Symbol);
        }

        protected string GetItemName(string item)
        {
            // Asks the core for the "name" field with an empty user and no context; any non-string
            // answer becomes null.
            object ret = CoreServ.GetData("", item, "name", null);
            if (!(ret is string))
            {
                return null;
            }

            return ret.ToString();
        }


        protected Item GetFieldItem(string userId, Item item, Field field, Context context=null)
        {
            object o = GetFieldValue(userId, item, field, context);
            if (o == null)
            {
                return null;
            }

            // Turns the shapes a field may hold into an Item: an Item is returned as is, an
            // ItemInfo yields its symbol and a string is trimmed into a symbol. Any other non-null
            // value gives Item.Empty, while a missing value or an error gives null.
            if (o is Item)
            {
                return (Item)o;
            }

            if (o is ItemInfo)
            {
                return new Item(((ItemInfo)o).Symbol);
            }

            if (o is string)
            {
                return new Item(o.ToString().Trim());
            }

            return Item.Empty;
        }

        protected double GetFieldDouble(string userId, Item item, Field field, Context context = null)
        {
            object o = GetFieldValue(userId, item, field, context);
            return FensaVio.Misc.ConvertToDouble(o);
        }

        protected string GetFieldString(string userId, Item item, Field field)
        {
            object o = GetFieldValue(userId, item, field, null);
            if (o != null)
            {
                return o.ToString().Trim();
            }

            return string.Empty;
        }

        protected DateTime GetFieldDateTime(string userId, Item item, Field field)
        {
            object o = GetFieldValue(userId, item, field, null);
            if (o is DateTime)
            {
                return (DateTime)o;
            }

            return DateTime.MinValue;
        }

        protected bool GetFieldBool(string userId, Item item, Field field)
        {
            object o = GetFieldValue(userId, item, field, null);
            if (!(o is bool))
            {
                return false;
            }

            return (bool)o;
        }

        protected object GetFieldValue(string userId, Item item, Field field, Context context=null)
        {
            // A CoreError answer becomes null, so every typed getter treats errors the same as
            // missing values.
            object o = CoreServ.GetData(userId, item, field, context);
            if (o is CoreError)
            {
                return null;
            }
            return o;
        }

        // The same getters for a field given by its full symbol.
        protected Item GetFieldItem(string userId, Item item, string field, Context context = null) { return GetFieldItem(userId, item, new Field(field), context); }
        protected double GetFieldDouble(string userId, Item item, string field, Context context = null) { return GetFieldDouble(userId, item, new Field(field), context); }
        protected string GetFieldString(string userId, Item item, string field) { return GetFieldString(userId, item, new Field(field)); }
        protected bool GetFieldBool(string userId, Item item, string field) { return GetFieldBool(userId, item, new Field(field)); }
        protected object GetFieldValue(string userId, Item item, string field, Context context = null) { return GetFieldValue(userId, item, new Field(field), context); }

        protected virtual FieldInfo DefineField(string symbol, string caption, Type dataType, Formatter formatter, bool isInternal, string group, string header = null)
        {
            if(String.IsNullOrEmpty(symbol))
            {
                throw new AceException(Name + ": field symbol can't be null or empty.");
            }

            // Symbol and group are stored lowercase; a null group throws here.
            symbol = symbol.ToLower();
            group = group.ToLower();

            FieldsGroup fg;
            if (!CalcFieldGroups.TryGetValue(group, out fg))
            {
                fg = new FieldsGroup();
                CalcFieldGroups.Add(group, fg);
            }

            FieldInfo fi = new FieldInfo(symbol, "", caption, header, Name, dataType, formatter, null, isInternal);
            // Dictionary.Add throws ArgumentException if the symbol already exists in this group
            // or, via FieldToGroup, in any other group.
            fg.Add(symbol, fi);

            FieldToGroup.Add(symbol, group);
            return fi;
        }


        protected virtual FieldInfo DefineDoubleField(string symbol, string caption, Formatter formatter, bool isInternal, string group)
        {
             return DefineField(symbol, caption, typeof(double), formatter, isInternal, group);
        }

        

        /// <summary>
        /// read general formatting for output fields in xml file
        /// and create a default value to be used when a field is first
        /// </summary>
        public static void ReadFieldsDefaults()
        {
            // Loads once per process. FieldDefaults is assigned before reading, so a missing or
            // unreadable file leaves an empty dictionary and later calls do not retry.
            if (FieldDefaults != null)
            {
                // already loaded
                return;
            }

            FieldDefaults = new Dictionary<string, FieldInfo>();

            string filename = "CalcFieldsDefaults.ace";
            XmlDocument doc = FensaVio.Misc.ReadFromFile(filename, false);
            if (doc == null)
            {
                AceLogger.WriteError("BaseCalcProvider.ReadFieldsDefaults: failed to load defaults from {0}", filename);
                return;
            }
            
            if (doc.DocumentElement == null)
            {
                return;
            }

            XmlNodeList nl = doc.DocumentElement.ChildNodes;

            // Each child element describes one field. Non-element nodes, elements without Symbol
            // and symbols already seen (compared lowercase) are skipped.
            foreach (XmlNode n in nl)
            {
                XmlElement el = n as XmlElement;
                if (el == null)
                {
                    continue;
                }

                string sym = el.GetAttribute("Symbol");

                if (String.IsNullOrEmpty(sym))
                {
                    AceLogger.WriteError("ReadFieldsDefaults: Loading {0}, cannot find symbol for a field - field ignored", filename);
                    continue;
                }

                sym = sym.ToLower();

                if (FieldDefaults.ContainsKey(sym))
                {
                    AceLogger.WriteError("ReadFieldsDefaults: Field with symbol {0} already exists in file {1}. ignored", sym, filename);
                    continue;
                }

                string cap = el.GetAttribute("Caption");
                string header = el.GetAttribute("Header");
                string widstr = el.GetAttribute("Width");
                int width;
                // A missing or non-numeric Width becomes 0, which SetFieldsDefaults treats as no
                // width.
                if (!Int32.TryParse(widstr, out width))
                {
                    width = 0;
                }
                Stance stanc = null;
                StanceType st = StanceType.None;
                // A Stance is created only when StanceType parses; its comparison field comes from
                // the CompareField attribute.
                if (Enum.TryParse(el.GetAttribute("StanceType"), out st))
                {
                    stanc = new Stance(st, el.GetAttribute("CompareField"));
                }

                Formatter fmt = new Formatter(el.GetAttribute("Format"));

                AggFunc agg = AggFunc.Default;
                Enum.TryParse(el.GetAttribute("AggFunc"), out agg);


                // create default field                
                FieldInfo fi = new FieldInfo(sym, cap);
                
                // define only relevant 
                fi.Header = header;
                fi.Width = width;
                fi.Stance = stanc;
                fi.Formatter = fmt;
                fi.AggFunc = agg;

                FieldDefaults.Add(sym, fi);
            }

            Logger.WriteInfo("BaseCalcProvider.ReadFieldsDefaults: Done loading fields. {0} found.", FieldDefaults.Keys.Count);
        }

        /// <summary>
        /// run over field defs and assign them defaults
        /// </summary>
        void SetFieldsDefaults()
        {
            // Looks each field up by FullSymbol and copies only the settings the default actually
            // gives: a non-empty header, a width above 0, a stance, a formatter with a non-empty
            // format string and an aggregation other than Default. Caption is never taken from the
            // defaults.
            foreach (FieldsGroup fg in CalcFieldGroups.Values)
            {
                foreach (FieldInfo fi in fg.Values)
                {
                    FieldInfo fi_d;
                    if (FieldDefaults != null && FieldDefaults.TryGetValue(fi.FullSymbol, out fi_d))
                    {
                        if (!String.IsNullOrEmpty(fi_d.Header))
                            fi.Header = fi_d.Header;

                        if (fi_d.Width > 0)
                            fi.Width = fi_d.Width;

                        if (fi_d.Stance != null)
                            fi.Stance = fi_d.Stance;

                        if (fi_d.Formatter != null && !String.IsNullOrEmpty(fi_d.Formatter.FormatString))
                            fi.Formatter = fi_d.Formatter;

                        if (fi_d.AggFunc != AggFunc.Default)
                        {
                            fi.AggFunc = fi_d.AggFunc;
                        }

                    }
                }
            }


        }


        void LoadConfig()
        {
            // The file name embeds the provider name, e.g. a provider named Vol reads
            // Calc.Vol.ace.
            string fieldgrp_file = String.Format("Calc.{0}.ace", GetName());

            // A missing file is expected and only logged verbosely. Any other failure is logged as
            // unexpected, including a missing directory, since DirectoryNotFoundException is not a
            // FileNotFoundException. Either way construction goes on without config.
            try
            {
                // load from XML
                XElement root = XElement.Load(fieldgrp_file);

                LoadConfig(root);

            }
            catch (System.IO.FileNotFoundException)
            {
                // not necerraily a problem
                Logger.WriteVerbose("No config file {0} for calc provider {1}. ignoring", fieldgrp_file, GetName());
               
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex, "unexpected exception in loading config file " + fieldgrp_file);
            }
        }

        /// <summary>
        /// this function must be overridden with proper code
        /// to initialize the fields.
        /// </summary>
        protected abstract void InitFields();
        

        public virtual object GetData(string userId, Item item, Field f, Context context)
        {
            if (f == null || item == null)
            {
                return CoreResult.NotFound;
            }

            #region preliminary
            object ret = CoreResult.NotAvailable;
            // A leading underscore asks for the parameterless form of a field: "_delta" becomes
            // field "delta" with parmless set. CalculateAndGetData later permits that only for the
            // prelude group.
            bool parmless = f.Symbol.Length > 0 && f.Symbol[0] == '_';

            if (parmless)
            {
                f = new Field(f.Symbol.Remove(0, 1));
            }

            string sym = f.Symbol;
            string group;
            // Unknown symbols and items the subclass rejects both answer NotFound.
            if (!FieldToGroup.TryGetValue(sym, out group))
            {
                return CoreResult.NotFound;
            }

            if (!IsSuitableForItem(userId, group, item))
            {
                return CoreResult.NotFound;
            }
            #endregion // preliminary

            // get the item parameters.
            // parameter overrides are not relevant here because user change
            // cannot change the parameter description, only parvalues.
            ParamsValues pvalues = ParamManager.GetParamsValues(userId, item, GetParams(group));

            // check if override is all nulls or actually has parameter overrides
            // has some memory and performance overhead because need to check all params
            if (context != null)
            {
                ParamsValues p2v2 = null;
                // The key pairs the context with the item's base parameter values, so the same
                // context over different base values is cached separately. Entries are never
                // removed, and the dictionary is accessed under its own lock.
                bool cached;
                lock (ParamOverrideCache)
                {
                    cached = ParamOverrideCache.TryGetValue(Tuple.Create(context, pvalues), out p2v2);
                }
                if (!cached)
                {
                    // calc and add to cache
                    object v;
                    // Builds the overridden values lazily. Each context entry whose lowercased
                    // name is a declared parameter of some group, and is not ignored for this
                    // group, is compared as a string with the base value. The first difference
                    // clones the base values, and later differences write into that clone. E.g.
                    // base rate "0.05" with context Rate=0.06 yields a clone holding "0.06", while
                    // Rate=0.05 keeps the base values. The context value is lowercased, so a base
                    // value with uppercase letters always counts as different.
                    foreach (KeyValuePair<string, string> kvp in context.Values)
                    {
                        string pname = kvp.Key.FastToLower();

                        if (!IsParamBelong(pname) || IgnoreParamForGroup(pname, group))
                        {
                            continue;
                        }

                        string narrowed = kvp.Value.FastToLower();

                        if (!pvalues.TryGetValue(pname, out v) || v.ToString() != narrowed)
                        {
                            if (p2v2 == null)
                            {
                                p2v2 = pvalues.Clone();
                            }

                            p2v2[pname] = narrowed;
                        }
                    }
                    
                    if(p2v2 == null)
                    {
                        p2v2 = pvalues;
                    }
                    else
                    {
                        // Only a changed set goes through GetUniquePValues; an unchanged one
                        // reuses the base values object.
                        p2v2 = ParamManager.GetUniquePValues(p2v2);
                    }
                    
                    // Another thread may have stored the same key meanwhile; the indexer
                    // overwrites where Add would throw.
                    lock (ParamOverrideCache)
                    {
                        ParamOverrideCache[Tuple.Create(context, pvalues)] = p2v2;
                    }
                }
                
                pvalues = p2v2;
            }

            // No parameter values for this item and group means no result.
            if (pvalues == null)
            {
                return CoreResult.NotFound;
            }


            ret = CalculateAndGetData(userId, item, f, context, pvalues, parmless, group);
                       
            return ret;
        }

        protected virtual object CalculateAndGetData(string userId, Item item, Field f, Context context, ParamsValues pvalues, bool parmless, string fieldsGroup)
        {
            object ret = CoreResult.NotAvailable;

            // get cached result?
            if (GetCachedFieldValue(item, f, context, pvalues, out ret))
            {
                return ret;
            }
            
            // Runs after the cache check, and the underscore was already stripped from the symbol.
            // So a cached value of the plain field is still returned for an underscore request
            // outside the prelude group.
            if (parmless && fieldsGroup!= "prelude")
            {
                return "!error!UND!Bad Underscore field";
            }

            // make the calculations thru overriden function
            OnCalculate(userId, fieldsGroup, item, f.Symbol, context, pvalues);

            // get the cached results
            if (!GetCachedFieldValue(item, f, context, pvalues, out ret))
            {
                // shouldn't happen
                return CoreResult.CalcError;
            }
            return ret;
        }

        /// <summary>
        /// Must compute the requested field and store it with SetOutput under the same context,
        /// item and parameter values; if nothing is stored for the symbol, CalculateAndGetData
        /// returns CalcError. It may also store other fields of the group, which later requests
        /// then read from the cache.
        /// </summary>
        protected abstract void OnCalculate(string userId, string fieldsGroup, Item item, string Symbol, Context context, ParamsValues pvalues);

        protected virtual void LoadConfig(XElement el)
        {
            // empty implementation
            // override if needed
        }

        protected virtual void SetOutput(Context context, Item item, ParamsValues pvalues, string field, object value)
        {
            // Names are stored lowercase while GetCachedFieldValue matches f.Symbol as given, so a
            // request finds this value only with a lowercase symbol.
            field = field.FastToLower();

            FieldValues val;
            // Empty or null parameter values go to the non-parameter cache, keyed by context and
            // item only; otherwise the values are part of the key. The timestamp drives expiry in
            // CleanupFieldsCache, and a later store of the same field replaces the earlier one.
            if (pvalues == null || pvalues.Count == 0)
            {
                FieldValTuple key = new FieldValTuple(context, item.Symbol);
                lock (m_NPFieldValsCache)
                {
                    if (!m_NPFieldValsCache.TryGetValue(key, out val))
                    {
                        val = new FieldValues();
                        m_NPFieldValsCache.Add(key, val);
                    }
                    val[field] = new Tuple<object, DateTime>(value, DateTime.Now);
                }
            }
            else
            {
                FieldValTuple key = new FieldValTuple(context, item.Symbol, pvalues);
                lock (m_FieldValsCache)
                {
                    if (!m_FieldValsCache.TryGetValue(key, out val))
                    {
                        val = new FieldValues();
                        m_FieldValsCache.Add(key, val);
                    }
                    val[field] = new Tuple<object, DateTime>(value, DateTime.Now);
                }
            }
        }

        protected virtual bool GetCachedFieldValue(Item item, Field f, Context context, ParamsValues pvalues, out object ret)
        {
            string field = f.Symbol;
            ret = null;
            FieldValues val;
            // Picks the cache by the same rule as SetOutput. A stored null still counts as a hit
            // and is reported as NotFound, so an empty computed result is not recalculated until
            // it expires.
            if (pvalues == null || pvalues.Count == 0)
            {
                FieldValTuple key = new FieldValTuple(context, item.Symbol);
                lock (m_NPFieldValsCache)
                {
                    Tuple<object, DateTime> tot;
                    
                    #region look for non parm cache first
                    if (m_NPFieldValsCache.TryGetValue(key, out val))
                    {
                        if (val.TryGetValue(field, out tot))
                        {
                            // result found
                            ret = tot.Item1;
                            if(ret == null)
                            {
                                ret = CoreResult.NotFound;
                            }
                            return true;
                        }
                    }
                    #endregion
                }
            }
            else
            {
                FieldValTuple key = new FieldValTuple(context, item.Symbol, pvalues);
                lock (m_FieldValsCache)
                {
                    Tuple<object, DateTime> tot;
                    if (m_FieldValsCache.TryGetValue(key, out val))
                    {
                        if (val.TryGetValue(field, out tot))
                        {
                            // result found
                            ret = tot.Item1;
                            if (ret == null)
                            {
                                ret = CoreResult.NotFound;
                            }
                            return true;
                        }
                    }
                }
            }

            return false;
        }


        protected virtual void CleanupFieldsCache()
        {
            // One timestamp serves the whole pass. E.g. a parameterized value stored 600 ms ago is
            // past the 500 ms limit and is removed. A value without parameters stays until 5000 ms
            // have passed, since that cache removes entries at or beyond its limit.
            DateTime now = DateTime.Now;

            #region lower cache
            lock (m_FieldValsCache)
            {
                if (m_FldValHoldDur >= 0)
                {
                    foreach (FieldValues vals in m_FieldValsCache.Values)
                    {
                        // Keys are gathered first because a Dictionary cannot be changed while it
                        // is being enumerated. Only field entries are removed; the outer keys
                        // stay, possibly with empty value maps.
                        List<string> toremlist = new List<string>();
                        foreach (string s in vals.Keys)
                        {
                            if ((now - vals[s].Item2).TotalMilliseconds > m_FldValHoldDur)
                            {
                                toremlist.Add(s);
                            }
                        }

                        foreach (string s in toremlist)
                        {
                            vals.Remove(s);
                        }
                    }
                }
            }
            #endregion

            #region non param cache
            lock (m_NPFieldValsCache)
            {
                if (m_NPFldValHoldDur >= 0)
                {
                    foreach (FieldValues vals in m_NPFieldValsCache.Values)
                    {
                        List<string> toremlist = new List<string>();
                        foreach (string s in vals.Keys)
                        {
                            if ((now - vals[s].Item2).TotalMilliseconds >= m_NPFldValHoldDur)
                            {
                                toremlist.Add(s);
                            }
                        }

                        foreach (string s in toremlist)
                        {
                            vals.Remove(s);
                        }
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// Drops every cached result of both caches, the non-parameter cache first.
        /// </summary>
        public void ClearCache()
        {
            // remove the cache for non param calcs
            lock (m_NPFieldValsCache)
            {
                m_NPFieldValsCache.Clear();
            }

            lock (m_FieldValsCache)
            {
                m_FieldValsCache.Clear();
            }
        }

        /// <summary>
        /// Keeps parameterized results and drops only those cached without parameters.
        /// </summary>
        public void ClearNPFieldsCache()
        {
            lock (m_NPFieldValsCache)
            {
                m_NPFieldValsCache.Clear();
            }
        }

        public virtual string CachedMemoryString()
        {
            int n_field = 0;
            int n_npfield = 0;
            lock (m_NPFieldValsCache)
            {
                n_npfield = m_NPFieldValsCache.Count;
            }
            lock (m_FieldValsCache)
            {
                n_field = m_FieldValsCache.Count;
            }

            // Counts cache keys (context, item and parameter combinations), not stored field
            // values; keys whose entries cleanup has emptied are still counted.
            return String.Format("{0} Provider: fieldsval={1}, NP fieldsval={2}", Name , n_field, n_npfield);
        }

        /// <summary>
        /// When this returns false, GetData answers NotFound for every field of that group on that
        /// item.
        /// </summary>
        public abstract bool IsSuitableForItem(string userId, string fieldsGroup, Item item);
    }
}
