/*
 * Base for calculators that compute a row of output values for each item and cache that row. A
 * subclass declares outputs with DefineField and parameters with DefineParamater before any result
 * is cached, then implements OnCalculate, which reads inputs through GetValue or the GetField
 * helpers and writes results with SetOutput. GetOutput runs OnCalculate lazily on the first
 * request for an item. For the length of that call it holds the item and its row in m_CurrentItem
 * and m_CurrentOutput, and it stores the row in the dictionary that GetComputedValues returns.
 * Reads of other items and of other calculators' fields are recorded in dependency tables and
 * DependsOnCalcs, and ForceRecalc empties the cache.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using FensaVio;

namespace Lanralin.Core.Calculator
{
    public abstract class BaseCalculator
    {
        private string m_Name;
        private string m_NameSpace;
        private string m_ParamGroupId;
        private DfsInfo m_DependendsDfsAssist;
        private object[] m_CurrentOutput;
        private Item m_CurrentItem;
        private bool m_IsUserDefined;
        /// <summary>
        /// Threshold used by GetItemOrDoubleParameter: a string parameter that parses as an integer
        /// at least this large is treated as an item symbol rather than a number.
        /// </summary>
        private const int m_MinimalAllowedSeccode = 100000;
        /// <summary>
        /// Default cache of output rows keyed by item, used unless GetComputedValues is overridden.
        /// Slot i of a row belongs to m_CalcFields[i].
        /// </summary>
        private readonly Dictionary<Item, object[]> m_computedValues = new Dictionary<Item, object[]>();
        private string m_Description;
        private readonly List<CalculatorParamInfo> m_CalcParameters = new List<CalculatorParamInfo>();
        private readonly HashSet<BaseCalculator> m_DependsOnCalcs = new HashSet<BaseCalculator>();
        /// <summary>
        /// Maps an input (item, field) to the set of items whose calculation read it. GetValue
        /// fills it for items other than the one being calculated, and the next two sets collect
        /// the distinct items and fields used as keys.
        /// </summary>
        private readonly PairDict<Item, Field, HashSet<Item>> m_DependencyTable = new PairDict<Item, Field, HashSet<Item>>();
        private readonly HashSet<Item> m_DependencyTableItems = new HashSet<Item>();
        private readonly HashSet<Field> m_DependencyTableFields = new HashSet<Field>();
        /// <summary>
        /// Fields that the item being calculated read about itself through GetFieldValue.
        /// </summary>
        private readonly HashSet<Field> m_SelfDependencyFields = new HashSet<Field>();
        /// <summary>
        /// Parameter values keyed by lower-cased symbol; DefineParamater seeds them with defaults.
        /// </summary>
        private Dictionary<string, object> m_ParameterValues = new Dictionary<string, object>();
        /// <summary>
        /// Maps an output symbol to its index in m_CalcFields. The comparer ignores case, so
        /// "Price" and "price" name the same output.
        /// </summary>
        protected readonly Dictionary<string, int> m_OutIndices = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
        protected readonly List<CalculatedField> m_CalcFields = new List<CalculatedField>();

        protected BaseCalculator(string symbol, string nameSpace, string description) : this(symbol, nameSpace, description, null) { }

        protected BaseCalculator(String symbol, string nameSpace, String description, string paramGroupId)
        {
            Initialized = false;
            m_NameSpace = nameSpace;
            m_Name = symbol;
            m_ParamGroupId = paramGroupId;
            m_Description = description;
        }

        public event EventHandler FieldListChanged;

        /// <summary>
        /// Called only from GetOutput, with m_CurrentItem and m_CurrentOutput already set; results
        /// go in through SetOutput. If it throws, every slot of the item's row becomes
        /// CoreResult.CalcError.
        /// </summary>
        protected abstract void OnCalculate(string sid, Item item);

        /// <summary>
        /// Stores the provider before marking the calculator initialized. Data reads, item lookups
        /// and dependency notices all go through CalcsProvider, so this must run first.
        /// </summary>
        public virtual void Initialize(CalculatorsProvider parent)
        {
            CalcsProvider = parent;
            Initialize();
        }

        protected void Initialize()
        {
            Initialized = true;
        }

        public CalculatorsProvider CalcsProvider { get; set; }

        public List<CalculatedField> CalcFields => m_CalcFields;

        protected Item CurrentItem => m_CurrentItem;


        public virtual bool Removing()
        {
            IsRemoved = true;
            return true;
        }

        protected virtual Dictionary<Item, object[]> GetComputedValues()
        {
            return m_computedValues;
        }


        /// <summary>
        /// Marker states a calculator can carry through DependendsDfsAssist; this class only stores
        /// the value.
        /// </summary>
        public enum DfsInfo
        {
            Clean,
            Visiting,
            Visited,
            Cyclic
        }

        #region get value/string/double/fieldpath...

        protected virtual object GetAceRTData(string sid, Item item, Field field)
        {
            return CalcsProvider.CoreServ.GetData(sid, item, field);
        }

        protected virtual object GetAceRTData(string sid, string itemSymbol, string fieldSymbol)
        {
            return CalcsProvider.CoreServ.GetData(sid, itemSymbol, fieldSymbol);
        }


        /// <summary>
        /// Empties the cache that GetComputedValues returns, so the next GetOutput for any item
        /// runs OnCalculate again. Because the cache is then empty, DefineField and DefineParamater
        /// accept new definitions again.
        /// </summary>
        internal virtual void ForceRecalc()
        {
            var itemsToReset = new HashSet<Item>();
            var fieldsToReset = new HashSet<Field>();

            var computedValues = GetComputedValues();
            foreach (var pair in computedValues)
                if (pair.Value != null)
                    itemsToReset.Add(pair.Key);

            foreach (var of in m_OutIndices.Keys)
                fieldsToReset.Add(new Field(of));

            computedValues.Clear();
        }

        

        #endregion get value/string/double/fieldpath...

        #region Fields

        /// <summary>
        /// Linear search by exact, case-sensitive symbol; returns null when nothing matches.
        /// </summary>
        public CalculatorParamInfo GetCalculatorParamInfo(string symbol)
        {
            for (int i = 0; i < m_CalcParameters.Count; i++)
            {
                if (m_CalcParameters[i].Symbol == symbol)
                    return m_CalcParameters[i];
            }
            return null;
        }

        /// <summary>
        /// Case-insensitive lookup through m_OutIndices; returns null for an unknown symbol.
        /// </summary>
        public CalculatedField GetCalcField(string symbol)
        {
            int index;
            if (!m_OutIndices.TryGetValue(symbol, out index))
                return null;
            return m_CalcFields[index];
        }


        public CalculatedField DefineField(string symbol, string caption, Type dataType, Formatter formatter = null)
        {
            return DefineField(symbol, caption, dataType, formatter, false);
        }

        /// <summary>
        /// Defining a symbol that already exists only updates its caption, type and formatter and
        /// keeps its index. A new symbol is appended at the end.
        /// </summary>
        public CalculatedField DefineField(string symbol, string caption, Type dataType, Formatter formatter, bool isInternal)
        {
            if (string.IsNullOrEmpty(symbol))
                throw new AceException("Calculated field symbol can't be null or empty.");
            symbol = SymbolWithPrefix(symbol);
            // Definitions are refused once any row is cached, because cached rows are sized to the
            // field count at the time they were computed.
            if (GetComputedValues().Count > 0)
                throw new AceException("cant define field once calcs started");
            CalculatedField field;
            if ((field = GetCalcField(symbol)) != null)
            {
                field.Set(caption, dataType, formatter);
                return field;
            }
            // The new field's index is the current count. With two fields defined, the new one
            // gets index 2 and m_OutIndices maps its symbol to 2.
            field = new CalculatedField(this, symbol, NameSpace, m_CalcFields.Count, caption, null, dataType, formatter, isInternal);
            m_CalcFields.Add(field);
            m_OutIndices[symbol] = m_CalcFields.Count - 1;
            return field;
        }

        protected string SymbolWithPrefix(string symbol)
        {
            return symbol;
        }

        protected void OnFieldListChanged()
        {
            if (FieldListChanged != null)
                FieldListChanged(this, EventArgs.Empty);
        }

        #endregion Fields

        #region Parameters

        /// <summary>
        /// Parameters are deduplicated by caption, not by symbol: a second definition with an
        /// existing caption is silently ignored. The default value is stored under the lower-cased
        /// symbol.
        /// </summary>
        public void DefineParamater(string symbol, string caption, Type dataType, object defaultValue, string paramGroupId, List<ParameterPath> paramKeysPathes)
        {
            if (string.IsNullOrEmpty(symbol))
                throw new AceException("Can't define field with symbol that is null or empty.");
            if (GetComputedValues().Count > 0)
                throw new AceException("cant define field once calcs started");
            foreach (CalculatorParamInfo p in m_CalcParameters)
            {
                if (p.Caption == caption)
                    return;
            }
            var cp = new CalculatorParamInfo(paramGroupId, symbol, caption, dataType, paramKeysPathes);
            m_CalcParameters.Add(cp);
            // A new caption with an already used symbol fails the assert, and the Add below then
            // throws on the duplicate key.
            System.Diagnostics.Trace.Assert(!m_ParameterValues.ContainsKey(symbol.ToLower()));
            m_ParameterValues.Add(symbol.ToLower(), defaultValue);
        }

        public void DefineParamater(string symbol, string caption, Type dataType, object defaultValue, string paramGroupId)
        {
            DefineParamater(symbol, caption, dataType, defaultValue, paramGroupId, null);
        }

        public void DefineParamater(string symbol, string caption, Type dataType, object defaultValue)
        {
            DefineParamater(symbol, caption, dataType, defaultValue, ParamGroupId);
        }

        #endregion Parameters

        #region Outputs

        public bool ContainsFieldWithSymbol(string symbol)
        {
            return m_OutIndices.ContainsKey(symbol);
        }

        /// <summary>
        /// Valid only while OnCalculate runs for an item. Values of a type other than the field's
        /// DataType are converted before they are stored in the row.
        /// </summary>
        protected void SetOutput(int outIndex, object val)
        {
            if (m_CurrentOutput == null || m_CurrentItem == null)
                throw new AceException("SetOutput called at wrong time");
            if (outIndex >= m_CurrentOutput.Length)
                throw new AceException("tried to set undefined output field");
            // handle type conversion if needed.
            var outputType = m_CalcFields[outIndex].DataType;
            // Null, CoreError and values for object-typed fields are stored as they are. Otherwise
            // a TypeConverter is tried first, then ToString for string fields, so an int 42
            // written to a string field becomes "42". Anything else throws.
            if (val != null && !(val is CoreError) && val.GetType() != outputType && outputType != typeof(Object))
            {
                var tc = TypeDescriptor.GetConverter(outputType);
                if (tc != null && tc.CanConvertFrom(val.GetType()))
                    val = tc.ConvertFrom(val);
                else if (outputType == typeof(string))
                    val = val.ToString();
                else
                    throw new AceException("SetOutput: Returned value is of wrong type");
            }
            m_CurrentOutput[outIndex] = val;
        }

        protected void SetOutput(string symbol, object val)
        {
            symbol = SymbolWithPrefix(symbol);
            SetOutput(m_OutIndices[symbol], val);
        }

        protected void SetOutput(int outIndex, string symbol, object val)
        {
            SetOutput(outIndex, val);
        }

        /// <summary>
        /// Returns CalcError for an unsuitable item and the cached slot when a row exists.
        /// Otherwise it computes the row through OnCalculate and returns slot index.
        /// </summary>
        private object GetOutput(string sid, Item item, int index)
        {
            System.Diagnostics.Trace.Assert(index >= 0 && index < m_CalcFields.Count, string.Format("The index '{0}' of the field is bigger than the amount of fields '{1}' in the '{2}' calc.", index, m_CalcFields.Count, Name));

            if (!IsSuitableForItem(item))
                return CoreResult.CalcError;

            var computedValues = GetComputedValues();
            object[] values;
            if (computedValues.TryGetValue(item, out values) && values != null)
            {
                return values[index];
            }

            m_ParameterValues = GetParameters(item);
            // The row is registered in the cache before OnCalculate runs. A nested request for the
            // same item therefore finds it and gets whatever is filled so far instead of
            // calculating again.
            m_CurrentOutput = computedValues[item] = new object[m_CalcFields.Count];
            m_CurrentItem = item;
            if (!IsSuitableForItem(item))
                throw new AceException("calc for bad item");

            try
            {
                OnCalculate(sid, item);
            }
            catch
            {
                // mark every output of the item as a calc error
                for (int i = 0; i < m_CurrentOutput.Length; i++)
                    m_CurrentOutput[i] = CoreResult.CalcError;
            }

            if (m_CurrentOutput == null && m_CalcFields[index].DataType == typeof(bool))
                throw new AceException("calc err");
                
            var indvalue = m_CurrentOutput[index];

            // Clearing the current item and row ends the window in which SetOutput and
            // GetFieldValue are allowed.
            m_CurrentItem = null;
            m_CurrentOutput = null;
            return indvalue;
        }

        public Dictionary<string, object> GetParameters(Item item)
        {
            return null;
        }

        public virtual ParameterPathes GetParamsPathes(Item item)
        {
            return null;
        }

        /// <summary>
        /// A null field yields null.
        /// </summary>
        internal object GetOutput(string sid, Item item, CalculatedField field)
        {
            if (field == null)
                return null;
            else
            {
                // Scalar calculators ignore the requested item and always use Item.Empty, so every
                // item shares one cached row.
                if (this is ScalarsCalculator)
                    return GetOutput(sid, Item.Empty, field.OutParamIndex);
                return GetOutput(sid, item, field.OutParamIndex);
            }
        }

        #endregion Outputs

        #region inputs

        /// <summary>
        /// Reads a field of any item while calculating the current one. If the field belongs to
        /// another calculator, that calculator is added to DependsOnCalcs and the provider is
        /// notified, only the first time. Reading this calculator's own fields throws.
        /// </summary>
        public object GetValue(Item item, Field field)
        {
            CalculatedField seccalc = CalcsProvider.GetCalcField(field);
            if (seccalc != null)
            {
                if (seccalc.BaseCalculator == this)
                    throw new AceException("calc calls to access its own fields");
                if (!DependsOnCalcs.Contains(seccalc.BaseCalculator))
                {
                    DependsOnCalcs.Add(seccalc.BaseCalculator);
                    CalcsProvider.CalcDependencyChanged();
                }
            }
            // A read of the current item is treated as a self-dependency and goes through
            // GetFieldValue.
            if (item == m_CurrentItem)
                return GetFieldValue(field);

            HashSet<Item> SecuritiesItems = null;

            // Records that the current item depends on (item, field). For example, while
            // calculating A, GetValue(B, price) adds A to the set stored at (B, price).
            if (m_DependencyTable.TryGetValue(item, field, out SecuritiesItems))
            {
                if (SecuritiesItems.Contains(m_CurrentItem) == false)
                    SecuritiesItems.Add(m_CurrentItem);
            }
            else
            {
                SecuritiesItems = new HashSet<Item>();
                SecuritiesItems.Add(m_CurrentItem);
                m_DependencyTable.Add(item, field, SecuritiesItems);
                m_DependencyTableItems.Add(item);
                m_DependencyTableFields.Add(field);
            }

            return GetAceRTData(String.Empty, item, field);
        }

        public string GetString(Item cellItem, Field cellField)
        {
            var val = GetValue(cellItem, cellField);
            if (val == null)
                return String.Empty;
            else
                return val.ToString();
        }

        public double GetDouble(Item cellItem, Field cellField)
        {
            object val = GetValue(cellItem, cellField);
            return val.ConvertToDouble();
        }

        protected string GetFieldString(Field field)
        {
            var val = GetFieldValue(field);
            return val == null ? string.Empty : val.ToString().Trim();
        }

        protected double GetFieldDouble(Field field)
        {
            object val = GetFieldValue(field);
            return val.ConvertToDouble();
        }

        protected double GetFieldDoubleNan0(Field field)
        {
            double val = GetFieldDouble(field);
            if (double.IsNaN(val))
                return 0;
            else
                return val;
        }

        /// <summary>
        /// Null maps to null. An Item is returned as it is, an ItemInfo or a trimmed string becomes
        /// a new Item, and any other value gives Item.Empty.
        /// </summary>
        protected Item GetFieldItem(Field field)
        {
            object val = GetFieldValue(field);
            if (val == null)
                return null;
            if (val is Item)
                return (Item)val;
            if (val is ItemInfo)
                return new Item(((ItemInfo)val).Symbol);
            if (val is string)
                return new Item(val.ToString().Trim());
            return Item.Empty;
        }

        protected DateTime GetFieldDateTime(Field field)
        {
            var val = GetFieldValue(field);
            if (val is DateTime)
                return (DateTime)val;
            else return DateTime.MinValue;
        }

        protected bool GetFieldBool(Field field)
        {
            object val = GetFieldValue(field);
            return (val is bool) && (bool)val;
        }

        /// <summary>
        /// Allowed only during a calculation. The field is recorded as a self-dependency, and a
        /// CoreError result is turned into null so the typed helpers fall back to their defaults.
        /// </summary>
        protected object GetFieldValue(Field field)
        {
            if (m_CurrentItem == null)
                throw new AceException("called calc.GetFieldValue not from within Calculate()");
            m_SelfDependencyFields.Add(field);
            var val = GetAceRTData(String.Empty, m_CurrentItem, field);
            return val is CoreError ? null : val;
        }
        #endregion inputs

        #region structivity

        /// <summary>
        /// Unknown symbols throw instead of returning null, so a null result always means a
        /// parameter that was defined with a null value.
        /// </summary>
        public object GetParamaterValue(string symbol)
        {
            if (!m_ParameterValues.TryGetValue(symbol.FastToLower(), out var val))
                throw new AceException("Bad parameter symbol '{0}'", symbol);
            return val;
        }

        /// <summary>
        /// Null gives NaN. Only a boxed double is accepted, so a parameter holding int 5 throws.
        /// </summary>
        public double GetDoubleParamater(string symbol)
        {
            object val = GetParamaterValue(symbol);
            if (val == null)
                return double.NaN;
            if (val is double)
                return (double)val;
            throw new AceException("Parameter '{0}' is not '{1}'.", symbol, typeof(double).FullName);
        }

        public Item GetItemParameter(string symbol)
        {
            object val = GetParamaterValue(symbol);
            if (val == null)
                return Item.Empty;
            if (val is Item)
                return (Item)val;
            throw new AceException("Parameter '{0}' is not '{1}'.", symbol, typeof(Item).FullName);
        }

        public string GetStringParameter(string symbol)
        {
            var val = GetParamaterValue(symbol);
            if (val == null)
                return string.Empty;
            if (val is string)
                return (string)val;
            throw new AceException("Parameter '{0}' is not '{1}'.", symbol, typeof(string).FullName);
        }

        /// <summary>
        /// Strings are classified by value. "123456" parses as an int of at least 100000 and
        /// becomes an Item. "12.5" becomes 12.5. "250000.5" fails the int parse and exceeds the
        /// double bound, so it falls through to the exception. An empty string gives null.
        /// </summary>
        public object GetItemOrDoubleParameter(string symbol)
        {
            var val = GetParamaterValue(symbol);
            if (val == null)
                return null;
            if (val is string)
            {
                if (string.IsNullOrEmpty((string)val))
                    return null;
                int sec;
                if (int.TryParse((string)val, out sec) && sec >= m_MinimalAllowedSeccode)
                    return new Item((string)val);
                if (double.TryParse((string)val, out var dval) && Math.Abs(dval) < 100000)
                    return dval;
            }
            if (val is Item)
                return (Item)val;
            if (val is double)
                return (double)val;
            throw new AceException("Parameter '{0}' is not '{1}'.", symbol, typeof(double).FullName);
        }

        /// <summary>
        /// Base rule accepts any non-null item; GetOutput reports CalcError for items rejected
        /// here.
        /// </summary>
        public virtual bool IsSuitableForItem(Item item)
        {
            return item != null;
        }

        /// <summary>
        /// Returns ItemType.None when the provider has no info for the symbol.
        /// </summary>
        public ItemType GetItemType(Item item)
        {
            var itemInfo = CalcsProvider.CoreServ.GetItemInfo(item.Symbol, string.Empty);
            if (itemInfo == null)
                return ItemType.None;
            else
                return itemInfo.ItemType;
        }

        /// <summary>
        /// Returns null unless the "name" data for the item is a string.
        /// </summary>
        internal string GetItemName(Item item)
        {
            object val = CalcsProvider.CoreServ.GetData(string.Empty, item.Symbol, "name");
            if (!(val is string))
                return null;
            else
                return val.ToString();
        }

        #endregion structivity
        #region Properites
        public string ParamGroupId => m_ParamGroupId;

        public string NameSpace
        {
            set { m_NameSpace = value; }
            get { return m_NameSpace; }
        }

        public virtual string Name
        {
            set { m_Name = value; }
            get { return m_Name; }
        }

        public virtual string Description
        {
            protected set { m_Description = value; }
            get { return m_Description; }
        }

        public List<CalculatorParamInfo> ParametersList => m_CalcParameters;

        public HashSet<BaseCalculator> DependsOnCalcs => m_DependsOnCalcs;

        public DfsInfo DependendsDfsAssist
        {
            get => m_DependendsDfsAssist;
            set => m_DependendsDfsAssist = value;
        }

        public bool IsRemoved { get; private set; }
        public bool Initialized { get; protected set; }

        public virtual string IdWithoutNamespace => GetType().Name;

        /// <summary>
        /// Combines the runtime type's namespace with IdWithoutNamespace, which by default is the
        /// type name.
        /// </summary>
        public virtual string Id => GetType().Namespace + "." + IdWithoutNamespace;

        #endregion

        public override String ToString()
        {
            return Name;
        }
    }
}
