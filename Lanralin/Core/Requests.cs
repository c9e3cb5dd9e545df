/*
 * Defines the data-contract request and response shapes for historical data, trades, executions,
 * searches, sessions, logins and spreadsheet-function calls; most set an empty XML namespace so
 * their members serialize without one. The two batch request types can also travel as one string:
 * their TypeConverters join each request's fields with ';' and the requests with '@', and parse
 * that text back. A malformed segment becomes a default request, so the parsed array always has
 * one entry per segment. LoginInfo and ClusterJson convert to and from JSON text through the json
 * helper instead, falling back to the base TypeConverter when that fails. SpreadFuncInfo gives
 * value equality and hashing, and SpreadResult holds a result with its access time and recalc
 * counter.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Linq;
using fastJSON;
using System.ComponentModel;
using System;

namespace Lanralin.Core
{
    [DataContract(Namespace = "")]
    public class MultiHistDataResponseX
    {
        [DataMember]
        public HistDataResponseX[] Responses;
        [DataMember] public string Error = String.Empty;
    }

    [DataContract(Namespace = "")]
    public class AggTradesResponse
    {
        [DataMember]
        public string ID = String.Empty;
        [DataMember]
        public ChartPointInfoList Values;
        [DataMember] public string Error = String.Empty;
        [DataMember] public DateTime LastTime = DateTime.MinValue;
        [DataMember] public int TotalCount;
        /// <summary>
        /// Values starts as an empty list so callers can add points without a null check. If this
        /// type is read back by DataContractSerializer, neither this constructor nor the field
        /// initializers run, so Values, ID and Error stay null when they are absent from the
        /// payload.
        /// </summary>
        public AggTradesResponse()
        {
            Values = new ChartPointInfoList();
        }
    }

    [DataContract(Namespace = "")]
    public class MultiAggTradesResponse
    {
        [DataMember]
        public AggTradesResponse[] Responses;
        [DataMember] public string Error = String.Empty;
    }

    /// <summary>
    /// A request with every default (empty strings, DateTime.MinValue dates) is also what
    /// HistDataReqTypeConverter returns for a segment it cannot parse.
    /// </summary>
    [DataContract(Namespace = "")]
    public class HistDataRequest
    {
        [DataMember]
        public string ID = String.Empty;
        [DataMember] public string Seccode = String.Empty;
        [DataMember] public string DataKind = String.Empty;
        [DataMember] public string Cycle = String.Empty;
        [DataMember] public string TradeStage = String.Empty;
        [DataMember] public DateTime StartDt = DateTime.MinValue;
        [DataMember] public DateTime EndDt = DateTime.MinValue;
    }

    /// <summary>
    /// The TypeConverter attribute lets code that goes through TypeDescriptor.GetConverter build
    /// this batch from one string and write it back as one.
    /// </summary>
    [DataContract(Namespace = "")]
    [TypeConverter(typeof(HistDataReqTypeConverter))]
    public class MultiHistDataRequest
    {
        [DataMember]
        public HistDataRequest[] Requests;

        public MultiHistDataRequest()
        {
        }

        /// <summary>
        /// The list is copied into a new array, so later changes to the list do not reach Requests.
        /// </summary>
        public MultiHistDataRequest(List<HistDataRequest> list)
        {
            if (list != null)
                Requests = list.ToArray();
        }
    }

    // Convert MultiHistDataRequest to a string
    public class HistDataReqTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            // Advertises string input on top of the base converter's types, so callers that check
            // before converting route strings to ConvertFrom below.
            return (sourceType == typeof(string) || base.CanConvertFrom(context, sourceType));
        }

        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            if (value is string)
            {
                // The string form is requests joined by '@', each request being seven
                // ';'-separated fields. An empty input still yields one element, parsed as an
                // empty request.
                string[] sreqs = ((string)value).Split('@');
                // Example: "a1;si;tr;m1;main;05-03-24 10:00:00;05-03-24 18:00:00@x" gives an array
                // of two, and the second entry is a default request because "x" lacks the seven
                // fields.
                HistDataRequest[] reqs = new HistDataRequest[sreqs.Length];
                for (int i = 0; i < sreqs.Length; i++)
                    reqs[i] = ParseHistDataRequest(sreqs[i]);
                return new MultiHistDataRequest{Requests = reqs};
            }
            // Non-string values go to the base converter, which throws NotSupportedException for
            // source types it cannot handle.
            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                if (value is MultiHistDataRequest)
                {
                    // Dates are written to the whole second with a two-digit year, so fractions of
                    // a second are lost on a round trip. The culture argument is not used:
                    // ToString runs under the current culture, where ':' in a custom format stands
                    // for that culture's time separator.
                    string s = "";
                    // Throws if Requests is null, because the parameterless constructor and a null
                    // list both leave it unset.
                    foreach (HistDataRequest req in ((MultiHistDataRequest)value).Requests)
                    {
                        // '@' goes only between requests. An empty Requests array therefore
                        // returns "", which ConvertFrom reads back as one default request, so an
                        // empty batch does not round-trip to zero entries.
                        if (s != "")
                            s += "@";
                        // Field order and the "dd-MM-yy HH:mm:ss" date format must stay in step
                        // with ParseHistDataRequest. Example: "a1;si;tr;m1;main;05-03-24
                        // 10:00:00;05-03-24 18:00:00".
                        s += $"{req.ID};{req.Seccode};{req.DataKind};{req.Cycle};{req.TradeStage};{req.StartDt.ToString("dd-MM-yy HH:mm:ss")};{req.EndDt.ToString("dd-MM-yy HH:mm:ss")}";
                    }
                    return s;
                }
            }
            // For any other value, the base converter answers a string destination with the
            // value's ToString text and throws NotSupportedException for other destinations.
            return base.ConvertTo(context, culture, value, destinationType);
        }

        /// <summary>
        /// In the pattern, the first four fields accept only ASCII letters and digits, and the
        /// trade stage may also hold whitespace. A ';' or '@' inside any field therefore breaks the
        /// split or the match.
        /// </summary>
        private HistDataRequest ParseHistDataRequest(string s) 
        {
            // A segment that does not match the pattern becomes a default request rather than
            // failing the whole batch, so the output array always has one entry per '@'-separated
            // segment.
            if (s != (rx)"^([a-zA-Z0-9]+);([a-zA-Z0-9]+);([a-zA-Z0-9]+);([a-zA-Z0-9]+);([a-zA-Z0-9\\s]+);([\\d-: ]+);([\\d-: ]+)$")
                return new HistDataRequest();
            // Every failure path returns a fresh default request rather than the partly filled
            // req, whether DateTimeParser rejects a date or an exception is thrown.
            try
            {
                HistDataRequest  req = new HistDataRequest();
                req.ID = rx.D1;
                req.Seccode = rx.D2;
                req.DataKind = rx.D3;
                req.Cycle = rx.D4;
                req.TradeStage = rx.D5;
                if (!DateTimeParser.TryParseExact(rx.D6, out req.StartDt))
                    return new HistDataRequest();
                if (!DateTimeParser.TryParseExact(rx.D7, out req.EndDt))
                    return new HistDataRequest();
                return req;
            }
            catch(Exception)
            {
                return new HistDataRequest();
            }
        }
    }

    /// <summary>
    /// These fields have no initializers, so a default request carries a null Symbol, a LastCount
    /// of zero and DateTime.MinValue as LastTime. This is also what TradesReqTypeConverter returns
    /// for an unparseable segment.
    /// </summary>
    [DataContract(Namespace = "")]
    public class LanralinTradeRequest
    {
        [DataMember]
        public string Symbol;
        [DataMember] public int LastCount;
        [DataMember] public DateTime LastTime;
    }

    [DataContract(Namespace = "")]
    [TypeConverter(typeof(TradesReqTypeConverter))]
    public class MultiLanralinTradeRequest
    {
        [DataMember]
        public LanralinTradeRequest[] Requests;

        public MultiLanralinTradeRequest()
        {
        }

        /// <summary>
        /// As in MultiHistDataRequest, the list is copied to a new array and a null list leaves
        /// Requests null.
        /// </summary>
        public MultiLanralinTradeRequest(List<LanralinTradeRequest> list)
        {
            if (list != null)
                Requests = list.ToArray();
        }
    }

    public class TradesReqTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return (sourceType == typeof(string) || base.CanConvertFrom(context, sourceType));
        }

        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            if (value is string)
            {
                // Same '@' batching as the historical converter, with three fields per request:
                // symbol, count and time.
                string[] sreqs = ((string)value).Split('@');
                // The segment count sets the array length whatever each segment parses to. For
                // example, "si;5;05-03-24 10:00:00@gz" gives two entries, and the second is a
                // default request.
                LanralinTradeRequest[] reqs = new LanralinTradeRequest[sreqs.Length];
                for (int i = 0; i < sreqs.Length; i++)
                    reqs[i] = ParseHistDataRequest(sreqs[i]);
                return new MultiLanralinTradeRequest{Requests = reqs};
            }
            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                if (value is MultiLanralinTradeRequest)
                {
                    // As in the historical converter, a null Requests array throws in the foreach
                    // and an empty one yields "".
                    string s = "";
                    foreach (LanralinTradeRequest req in ((MultiLanralinTradeRequest)value).Requests)
                    {
                        if (s != "")
                            s += "@";
                        // The count is written as a plain integer so that it matches the (\d+)
                        // group in the parser.
                        s += $"{req.Symbol};{req.LastCount};{req.LastTime.ToString("dd-MM-yy HH:mm:ss")}";
                    }
                    // A null Symbol is written as an empty field, which the pattern's one-or-more
                    // alphanumerics rejects on the way back. A default request thus writes as
                    // ";0;" plus a date and reads back as a default request again.
                    return s;
                }
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        private LanralinTradeRequest ParseHistDataRequest(string s) 
        {
            // Spaces are allowed in the time group because the written date contains one between
            // date and time.
            if (s != (rx)"^([a-zA-Z0-9]+);(\\d+);([\\d-: ]+)$")
                return new LanralinTradeRequest();
            try
            {
                LanralinTradeRequest  req = new LanralinTradeRequest();
                req.Symbol = rx.D1;
                // Int32.Parse can still overflow on a long digit run; the catch below turns that
                // into a default request.
                req.LastCount = Int32.Parse(rx.D2);

                // A rejected date returns a fresh default request, so the symbol and count already
                // copied into req are discarded.
                if (!DateTimeParser.TryParseExact(rx.D3, out req.LastTime))
                    return new LanralinTradeRequest();
                return req;
            }
            catch(Exception)
            {
                return new LanralinTradeRequest();
            }
        }
    }

    [DataContract(Namespace = "")]
    public class LanralinTradeExResponse
    {
        [DataMember]
        public string Symbol = String.Empty;
        [DataMember]
        public bool TotalRefresh;
        [DataMember]
        public TradeInfoExList Values;
        [DataMember]
        public TradeInfoEx TotalTradeInfo;
        [DataMember] public string Error = String.Empty;
        /// <summary>
        /// Values and TotalTradeInfo start non-null for callers that fill them. The
        /// DataContractSerializer note on AggTradesResponse applies here as well.
        /// </summary>
        public LanralinTradeExResponse()
        {
            Values = new TradeInfoExList();
            TotalTradeInfo = new TradeInfoEx();
        }
    }

    [DataContract(Namespace = "")]
    public class MultiLanralinTradeExResponse
    {
        [DataMember]
        public LanralinTradeExResponse[] Responses;
        [DataMember] public string Error = String.Empty;
    }

    [DataContract(Namespace = "")]
    public class OtcTradeResponse
    {
        [DataMember]
        public OtcTradeInfo[] Values;
        [DataMember] public string Error = String.Empty;
    }

    public class JackTradeResponse
    {
        [DataMember]
        public List<string[]> Values;
        [DataMember] public string Error = String.Empty;
        [DataMember] public int Total;
        /// <summary>
        /// Total is a separate field and is not derived from Values.Count in this code.
        /// </summary>
        public JackTradeResponse()
        {
            Values = new List<string[]>();
        }
    }

    [DataContract(Namespace = "")]
    public class ItemSearchInfo : ItemInfo
    {
        [DataMember]
        public StringArray Paths;

        /// <summary>
        /// Only the ItemInfo part is filled from item; Paths is not set here and stays null until
        /// assigned.
        /// </summary>
        public ItemSearchInfo(ItemInfo item) : base(item)
        {
        }
    }

    public class ItemSearchList : List<ItemSearchInfo>
    {
    }

    [DataContract(Namespace = "")] 
    public class Stance
    {
        [DataMember]
        public StanceType Type;
        [DataMember]
        public string CompareField;  

        /// <summary>
        /// Chains to StanceType.None with an empty compare field, so CompareField starts as ""
        /// rather than null.
        /// </summary>
        public Stance()
            : this(StanceType.None, "")
        {

        }
        public Stance(StanceType st, string f)
        {
            Type = st;
            CompareField = f;
        }
    }

    public static class StanceValueExtension
    {
        public static string StyleString(this StanceValue sv)
        {
            // Neutral maps to null, meaning no style is applied.
            if (sv == StanceValue.None)
                return null;
            // Any other value returns its enum text, and a number with no named member returns its
            // digits.
            return sv.ToString();
        }
    }

    [DataContract(Namespace = "")]
    public class ArrayResponse
    {
        [DataMember] 
        public StringArray Values;
        [DataMember] public string Error = String.Empty;
    }

    [CollectionDataContract(Namespace = "")]
    public class StringArray : List<string>
    {
    }

    [DataContract(Namespace = "")]
    public class AceExecution
    {
        /// <summary>
        /// Only Item is set here; the other properties keep their type defaults (zero,
        /// DateTime.MinValue, the enum's zero value) until assigned.
        /// </summary>
        public AceExecution(Item item)
        {
            Item = item;
        }

        [DataMember] 
        public Item Item { get; set; }

        [DataMember] 
        public DateTime TradeTime { get; set; }

        [DataMember]
        public Double Amount { get; set; }
        [DataMember]
        public Double Price { get; set; }
        [DataMember]
        public Double Commission { get; set; }

        [DataMember]
        public ExecutionType Type { get; set; }

        [DataMember]
        public int TradeID { get; set; }
    }

    [DataContract(Namespace = "")]
    public class ExecutionResponse
    {
        [DataMember]
        public string Error = String.Empty;

        /// <summary>
        /// Values starts empty so a response can be filled directly.
        /// </summary>
        [DataMember]
        public ExecutionList Values = new ExecutionList();
    }

    [CollectionDataContract(Namespace = "")]
    public class ExecutionList : List<AceExecution>
    {

    }

    [DataContract(Namespace = "")]
    public class ClusterSearchResponse
    {
        [DataMember]
        public string ClusterId;
        [DataMember] public int RowIndex = -1;

        /// <summary>
        /// With this constructor, ClusterId stays null and RowIndex stays -1, a value no zero-based
        /// index takes.
        /// </summary>
        public ClusterSearchResponse()
        {
            
        }
        public ClusterSearchResponse(string cid, int row)
        {
            ClusterId = cid;
            RowIndex = row;
        }
    }

    [DataContract(Namespace = "")]
    public class SessionUser
    {
        [DataMember]
        public string Name;
        [DataMember] public string Software;
        [DataMember] public string Version;
        [DataMember] public string Ip;
        [DataMember] public DateTime StartTime;
        [DataMember] public DateTime LastUpdate;
    }

    [DataContract(Namespace = "")]
    public class DownloadResponse
    {
        [DataMember]
        public int Id;
        [DataMember] public int UpdateCounter;
        [DataMember] public DateTime UpdateTime;
        [DataMember] public string Error = "";
    }

    /// <summary>
    /// Travels as JSON text through LoginInfoTypeConverter. Services is the serializable form of
    /// the id-to-url map that GetServices and SetServices translate.
    /// </summary>
    [DataContract(Namespace = "")]
    [TypeConverter(typeof(LoginInfoTypeConverter))]
    public class LoginInfo
    {
        [DataMember]
        public string Token;
        [DataMember] public TokenServiceInfo[] Services;
        /// <summary>
        /// Builds a new dictionary on each call, so changing the result does not change Services.
        /// Null Services gives null rather than an empty map.
        /// </summary>
        public Dictionary<string, string> GetServices()
        {
            if (Services == null)
                return null;
            // ToDictionary throws on a duplicate or null Id.
            return Services.ToDictionary(x => x.Id, x => x.Url);
        }

        /// <summary>
        /// The order of Services follows the dictionary's enumeration order. Because dictionary
        /// keys are unique and non-null, a later GetServices call rebuilds the same pairs without
        /// throwing.
        /// </summary>
        public void SetServices(Dictionary<string, string> services)
        {
            if (services == null)
                Services = null;
            else
                Services = services.Select(x => new TokenServiceInfo() {Id = x.Key, Url = x.Value}).ToArray();
        }
    }
    [DataContract(Namespace = "")]
    public class TokenServiceInfo
    {
        [DataMember]
        public string Id;
        [DataMember] public string Url;
    }

    public class LoginInfoTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return (sourceType == typeof(string) || base.CanConvertFrom(context, sourceType));
        }

        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            if (value is string)
            {
                try
                {
                    // Unparseable JSON falls through to the base converter, which throws
                    // NotSupportedException for strings.
                    LoginInfo li = json.ToObject<LoginInfo>((string) value);
                    // A null result also falls through to the base converter, the same as a parse
                    // exception.
                    if (li != null)
                        return li;
                }
                catch
                {

                }
            }
            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                if (value is LoginInfo)
                {
                    // If stringify throws, the exception is swallowed and the base converter
                    // returns the object's ToString text instead of JSON.
                    try
                    {
                        return json.stringify(value);
                    }
                    catch
                    {
                    }
                }
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }

    /// <summary>
    /// Generic form of LoginInfoTypeConverter. A type opts in with
    /// [TypeConverter(typeof(CustomJsonTypeConverter&lt;T&gt;))], as ClusterJson does, to gain a
    /// JSON string form.
    /// </summary>
    public class CustomJsonTypeConverter<T> : TypeConverter where T: class 
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return (sourceType == typeof(string) || base.CanConvertFrom(context, sourceType));
        }

        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            if (value is string)
            {
                try
                {
                    // Unlike LoginInfoTypeConverter, parse failures are logged before falling back
                    // to the base converter.
                    T li = json.ToObject<T>((string) value);
                    if (li != null)
                        return li;
                }
                catch(Exception ex)
                {
                    Logger.WriteException(ex);
                }
            }
            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                // A value that is not a T, including null, goes to the base converter.
                if (value is T)
                {
                    try
                    {
                        return json.stringify(value);
                    }
                    catch
                    {
                    }
                }
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }

    /// <summary>
    /// Flat serializable copy of a Cluster's columns, elements, context, filters, top settings,
    /// sort fields and header options, which CustomJsonTypeConverter turns to and from JSON.
    /// </summary>
    [DataContract(Namespace = "")]
    [TypeConverter(typeof(CustomJsonTypeConverter<ClusterJson>))]
    public class ClusterJson
    {
        public ClusterJson()
        {
            
        }

        /// <summary>
        /// ToArray makes new arrays, so later changes to the cluster's collections do not show in
        /// this object.
        /// </summary>
        public ClusterJson(Cluster cluster)
        {
            // Every collection on the cluster must be non-null or this constructor throws.
            Columns = cluster.Columns.ToArray();
            Elements = cluster.Elements.ToArray();
            Context = cluster.Context;
            SimpleFilter = cluster.SimpleFilter.ToArray();
            TopOp = cluster.TopOp;
            TopCount = cluster.TopCount;
            TopField = cluster.TopField;
            SortFields = cluster.SortFields.ToArray();
            HeadersOptionList = cluster.HeadersOptionList.ToArray();
        }

        [DataMember]
        public virtual Context Context { get; set; }

        [DataMember]
        public FieldInfo[] Columns { get; set; }
        [DataMember]
        public ClusterElement[] Elements { get; set; }

        [DataMember]
        public SimpleFilterObject[] SimpleFilter { get; set; }
        [DataMember]
        public Cluster.TopOperator TopOp { get; set; }
        [DataMember]
        public int TopCount { get; set; }
        [DataMember]
        public string TopField { get; set; }
        [DataMember]
        public string[] SortFields { get; set; }
        [DataMember]
        public string[] HeadersOptionList { get; set; }

    }

    public class HttpPostParams
    {
        [DataMember] public Dictionary<string, object> Params { get; set; }
    }

    /// <summary>
    /// This type uses the default data contract namespace rather than the empty one used elsewhere
    /// in this file. Value and LastAccess lack DataMember, so data contract serialization leaves
    /// them out.
    /// </summary>
    [DataContract]
    public class SpreadFuncInfo
    {
        [DataMember]
        public string FuncName;
        [DataMember]
        public string[] Args;
        [DataMember]
        public string CellContext;

        public const string cNotAvailable = "#N/A";
        public const string cNotArrived = "#NotArrived";

        public object Value;
        public DateTime LastAccess;

        /// <summary>
        /// Chains to the three-argument constructor with a null cell context, which Equals treats
        /// as different from any non-null context.
        /// </summary>
        public SpreadFuncInfo(string funcName, string[] args) : this(funcName, args, null)
        {
        }

        public SpreadFuncInfo(string funcName, string[] args, string cellContext)
        {
            FuncName = funcName;
            Args = args;
            CellContext = cellContext;
        }

        /// <summary>
        /// The fields are public and can change. Changing FuncName, Args or CellContext after an
        /// instance is stored as a hash key changes its hash.
        /// </summary>
        public override bool Equals(object obj)
        {
            // Equality is by function name, each argument in order, and cell context. Args must be
            // non-null on both sides or this throws.
            SpreadFuncInfo func = obj as SpreadFuncInfo;
            if (func == null) return false;
            if (FuncName != func.FuncName) return false;
            if (Args.Length != func.Args.Length) return false;
            for (int i = 0; i < Args.Length; i++)
                if (Args[i] != func.Args[i]) return false;
            if (CellContext != func.CellContext) return false;
            return true;
        }

        public override int GetHashCode()
        {
            // XOR of argument hashes ignores order, so ("a","b") and ("b","a") share a hash;
            // Equals still tells them apart. Equal arguments cancel out, for example two identical
            // arguments add nothing.
            int i = FuncName.GetHashCode();
            // FuncName must be non-null or this throws. Null arguments are skipped and a null
            // context adds nothing, which matches Equals, where two nulls compare equal. Context
            // and arguments share one XOR, so ("f",["c"],null) and ("f",[],"c") hash alike yet
            // differ in Equals.
            for (int x = 0; x < Args.Length; x++)
                if (Args[x] != null)
                    i ^= Args[x].GetHashCode();
            if (CellContext != null)
                i ^= CellContext.GetHashCode();
            return i;
        }
    }

    public class SpreadResult
    {
        public DateTime LastAccess;
        public object Result;
        public int RecalcNum;
        /// <summary>
        /// LastAccess is local time from DateTime.Now, so compare it only with other local times.
        /// RecalcNum starts at zero.
        /// </summary>
        public SpreadResult()
        {
            LastAccess = DateTime.Now;
            // A new result starts as the not-arrived marker until a value is stored.
            Result = SpreadFuncInfo.cNotArrived;
            RecalcNum = 0;
        }
    }
}
