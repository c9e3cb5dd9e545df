/*
 * Defines shared model types, enumerations and WCF service contracts for the core library.
 * XlsFieldReference and XlsFieldKeyReference parse and compare spreadsheet cell references written
 * as "Sheet:ColRow[.Context]" plus a separate field column. They can also step a field to the next
 * column by turning column letters into a number and back. UserFileInfo identifies a user file by
 * a lower-cased symbol and a namespace joined as "symbol@namespace", and resolves a relative data
 * file path against the directory of its own file name, caching the result. The enumerations give
 * many values several alias names, and most interface operations are HTTP GET endpoints with JSON
 * responses and query-string parameters.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;

#region Access to Documents

namespace Lanralin.Core
{
    /// <summary>
    /// A field located by a key reference, which names the sheet, item column and first row, plus
    /// the column that holds the field's values.
    /// </summary>
    public class XlsFieldReference
    {
        /// <summary>
        /// Upper-case column letters such as "C", as validated by TryParse.
        /// </summary>
        public string FieldColumn { get; internal set; }

        public XlsFieldKeyReference KeyRef { get; internal set; }

        /// <summary>
        /// Returns a copy that shares the same KeyRef instance and whose field column moves one
        /// place right. For example "C" gives "D" and "Z" gives "AA". A null or empty column is
        /// carried over unchanged, and a null input gives null.
        /// </summary>
        public static XlsFieldReference CreateNextColumn(XlsFieldReference existRef)
        {
            if (existRef == null)
            {
                return null;
            }

            var nextRef = new XlsFieldReference();
            nextRef.KeyRef = existRef.KeyRef;
            string column = existRef.FieldColumn;
            if (!string.IsNullOrEmpty(column))
            {
                // Round trip through the 1-based column number: "Z" is 26, plus one is 27, and 27
                // is written back as "AA".
                column = ExcelColumnNumberToLabel(ExcelColumnLabelToNumber(column) + 1);
            }

            nextRef.FieldColumn = column;
            return nextRef;
        }

        /// <summary>
        /// Reads the letters as a base-26 number with digits 1 to 26 and no zero digit. For "AB":
        /// 0*26+1 = 1, then 1*26+2 = 28. Input is upper-cased first, so "ab" also gives 28.
        /// Characters outside A to Z are not rejected and add their offset from 'A' unchanged.
        /// </summary>
        private static int ExcelColumnLabelToNumber(string columnName)
        {
            if (string.IsNullOrEmpty(columnName))
            {
                throw new ArgumentNullException("columnName");
            }
            var upper = columnName.ToUpperInvariant().ToCharArray();
            int value = 0;
            for (int index = 0; index < upper.Length; index++)
            {
                // Shift the digits seen so far left by one base-26 place before adding the next
                // letter.
                value *= 26;
                value += (upper[index] - 'A' + 1);
            }
            return value;
        }

        /// <summary>
        /// Inverse of ExcelColumnLabelToNumber. Subtracting one before each step maps 1 to 26 onto
        /// A to Z. For 28: (27 % 26) = 1 gives 'B' and (27 / 26) = 1 remains, then (0 % 26) = 0
        /// gives 'A', so the result is "AB". Zero or a negative number gives an empty string.
        /// </summary>
        private static string ExcelColumnNumberToLabel(int columnNumber)
        {
            const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            string columnLabel = "";
            while (columnNumber > 0)
            {
                int modulo = (columnNumber - 1) % 26;
                // Letters are produced least significant first, so each one is prepended.
                columnLabel = Alphabet[modulo] + columnLabel;
                columnNumber = (columnNumber - 1) / 26;
            }
            return columnLabel;
        }

        /// <summary>
        /// Returns null on success and sets fieldRef. On failure it returns an error message and
        /// leaves fieldRef null, so callers must test the returned string rather than a bool. Both
        /// keyRef and fieldColumn must be non-null.
        /// </summary>
        public static string TryParse(string keyRef, string fieldColumn, out XlsFieldReference fieldRef)
        {
            fieldRef = null;

            var refParts = new XlsFieldKeyReference();

            // Groups: 1 is the sheet name (anything up to the first colon), 2 the item column
            // letters, 3 the row digits, and 5 the optional context column after a dot. For
            // "Sheet1:A1.B" this gives Sheet1, A, 1 and B. Lower-case letters are accepted here
            // and upper-cased below.
            Match xlsFieldRefPart = Regex.Match(keyRef, @"^([^:]+):([a-zA-Z]+)([0-9]+)(\.([a-zA-Z]+))?$");

            if (!xlsFieldRefPart.Success)
            {
                return "Illegal Xlsx Field key reference";
            }

            refParts.SheetName = xlsFieldRefPart.Groups[1].Value;
            refParts.ItemColumn = xlsFieldRefPart.Groups[2].Value.ToUpper();
            int rowNumber = 0;
            // Row zero is rejected, and so is a digit run that overflows int (for example
            // "A99999999999"), because int.TryParse fails on it.
            if (!int.TryParse(xlsFieldRefPart.Groups[3].Value, out rowNumber) || rowNumber <= 0)
            {
                return "Illegal Xlsx Field key refrence - bad row number";
            }
            refParts.FirstRow = rowNumber;

            // Group 5 is an empty string when the ".Context" suffix is absent. It is stored as
            // null so that ToString and Equals treat the context as missing.
            string contextColumn = xlsFieldRefPart.Groups[5].Value;
            if (string.IsNullOrEmpty(contextColumn))
            {
                refParts.ContextColumn = null;
            }
            else
            {
                refParts.ContextColumn = contextColumn.Trim().ToUpper();
            }

            // The column is trimmed and upper-cased before validation, so " c " is accepted and
            // stored as "C".
            fieldColumn = fieldColumn.Trim().ToUpper();
            xlsFieldRefPart = Regex.Match(fieldColumn, @"^[A-Z]+$");

            if (!xlsFieldRefPart.Success)
            {
                return "Illegal Xlsx Field column";
            }

            fieldRef = new XlsFieldReference();
            fieldRef.FieldColumn = fieldColumn;
            fieldRef.KeyRef = refParts;
            return null;
        }

        /// <summary>
        /// Builds one of two fixed layouts. With an account column, the key is item column A at row
        /// 1 of Sheet1 with context column B, and the field is column C. Without one, there is no
        /// context column and the field is column B. Both strings match the TryParse grammar, so
        /// the result is not null.
        /// </summary>
        public static XlsFieldReference GetDefault(int index, bool withAccount)
        {
            XlsFieldReference var = null;
            if (withAccount)
            {
                TryParse("Sheet1:A1.B", "C", out var);
            }
            else
            {
                TryParse("Sheet1:A1", "B", out var);
            }

            return var;
        }

        /// <summary>
        /// A null or empty FieldColumn on this instance matches any column on the other object. A
        /// set column must match exactly, with case-sensitive ordinal string equality. The key
        /// references are then compared with XlsFieldKeyReference.Equals.
        /// </summary>
        public override bool Equals(object obj)
        {
            var field = obj as XlsFieldReference;
            if (field == null)
            {
                return false;
            }

            if (!string.IsNullOrEmpty(FieldColumn) && !FieldColumn.Equals(field.FieldColumn))
            {
                return false;
            }

            return object.Equals(KeyRef, field.KeyRef);
        }

        /// <summary>
        /// XOR of the component hashes; a null component contributes nothing.
        /// </summary>
        public override int GetHashCode()
        {
            int result = 0;
            if (FieldColumn != null)
            {
                result = result ^ FieldColumn.GetHashCode();
            }

            if (KeyRef != null)
            {
                result = result ^ KeyRef.GetHashCode();
            }

            return result;
        }
    }

    /// <summary>
    /// The parsed key part of a field reference; TryParse fills it and ToString writes it back in
    /// the same "Sheet:ColRow.Context" form.
    /// </summary>
    public class XlsFieldKeyReference
    {
        public string SheetName { get; internal set; }

        public int FirstRow { get; internal set; }

        /// <summary>
        /// Null when no context column was given; TryParse never stores an empty string here.
        /// </summary>
        public string ContextColumn { get; internal set; } // one column

        public string ItemColumn { get; internal set; }

        /// <summary>
        /// FirstRow must always be equal. A null or empty SheetName, ItemColumn or ContextColumn on
        /// this instance acts as a wildcard, so a key without a context column matches keys that
        /// have one, but not the other way round.
        /// </summary>
        public override bool Equals(object obj)
        {

            var key = obj as XlsFieldKeyReference;

            if (key == null)
            {
                return false;
            }

            if (!FirstRow.Equals(key.FirstRow))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(SheetName) && !SheetName.Equals(key.SheetName))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(ItemColumn) && !ItemColumn.Equals(key.ItemColumn))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(ContextColumn) && !ContextColumn.Equals(key.ContextColumn))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Starts from the row and XORs in the hash of each non-null string part.
        /// </summary>
        public override int GetHashCode()
        {
            int result = FirstRow.GetHashCode();
            if (SheetName != null)
            {
                result = result ^ SheetName.GetHashCode();
            }

            if (ItemColumn != null)
            {
                result = result ^ ItemColumn.GetHashCode();
            }

            if (ContextColumn != null)
            {
                result = result ^ ContextColumn.GetHashCode();
            }

            return result;
        }

        /// <summary>
        /// Produces the TryParse key format. Sheet1, A, 1 and B give "Sheet1:A1.B", and the ".B"
        /// suffix is left out when ContextColumn is null.
        /// </summary>
        public override string ToString()
        {
            var result = new StringBuilder();
            result.Append(SheetName);
            result.Append(':');
            result.Append(ItemColumn);
            result.Append(FirstRow);
            if (ContextColumn != null)
            {
                result.Append('.');
                result.Append(ContextColumn);
            }

            return result.ToString();
        }
    }

    /// <summary>
    /// Describes a user file and the optional data file beside it. Two instances are equal when
    /// their "symbol@namespace" strings are equal.
    /// </summary>
    public class UserFileInfo
    {
        /// <summary>
        /// Backing field of DataFileName. Writing it directly, unlike through the property, keeps
        /// any cached full path.
        /// </summary>
        public string m_DataFile;
        /// <summary>
        /// Cache for DataFullFileName; null or empty means it has not been computed yet.
        /// </summary>
        private string m_DataFullFileName;

        /// <summary>
        /// Used where no symbol is known. Unlike the other constructors, it skips symbol and
        /// namespace validation and leaves every string empty.
        /// </summary>
        public UserFileInfo()
        {
            Symbol = NameSpace = FileName = string.Empty;
            Caption = NameSpace;
            IsUserNS = true;
            IsLocal = true;
            IsAccount = false;
            UserFileType = UserFileType.Xls;
        }

        /// <summary>
        /// Copy constructor. It passes the stored DataFileName rather than the cached full path, so
        /// the copy resolves its own path on first read. The arguments are validated again, so
        /// copying an instance built with the parameterless constructor throws on its empty symbol.
        /// </summary>
        public UserFileInfo(UserFileInfo ufi) :
            this(ufi.Symbol, ufi.NameSpace, ufi.IsUserNS, ufi.Caption, ufi.IsLocal, ufi.IsAccount, ufi.UserFileType, ufi.FileName, ufi.DataFileName)
        { }

        public UserFileInfo(string symbol, string nameSpace, bool isUserNS, string caption, bool isLocal, bool isAccount, UserFileType userFileType, string fileName) :
            this(symbol, nameSpace, isUserNS, caption, isLocal, isAccount, userFileType, fileName, null)
        { }

        /// <summary>
        /// The symbol must be non-empty and contain no '@', because FullSymbol uses '@' to separate
        /// symbol from namespace.
        /// </summary>
        public UserFileInfo(string symbol, string nameSpace, bool isUserNS, string caption, bool isLocal, bool isAccount, UserFileType userFileType, string fileName, string extDataFile)
        {
            if (string.IsNullOrEmpty(symbol) || symbol.IndexOf('@') != -1)
            {
                throw new Exception("Field - Bad or missing symbol name");
            }

            this.Symbol = symbol.ToLower();
            // The property keeps the namespace exactly as passed. Only the local copy handed to
            // Field.IsValidNamspace is lower-cased.
            this.NameSpace = nameSpace;
            if (nameSpace != null)
            {
                nameSpace = nameSpace.ToLower();
            }

            if (!Field.IsValidNamspace(nameSpace))
            {
                throw new Exception("Field: Invalid namespace name");
            }

            this.IsUserNS = isUserNS;
            this.FileName = fileName;
            // FileName is lower-cased when given. DataFullFileName later takes its directory from
            // this lower-cased value.
            if (this.FileName != null)
            {
                this.FileName = this.FileName.ToLower();
            }

            this.IsLocal = isLocal;
            this.Caption = caption;
            // An empty caption falls back to the already lower-cased symbol.
            if (string.IsNullOrEmpty(caption))
            {
                this.Caption = this.Symbol;
            }

            this.UserFileType = userFileType;

            // Set through the property so the full-path cache starts cleared.
            DataFileName = extDataFile;

            // Only Xml files start out editable; IsEditable can be changed afterwards through its
            // setter.
            this.IsEditable = (userFileType == UserFileType.Xml);
            this.IsAccount = isAccount;
        }

        public string Symbol { get; set; }

        public string NameSpace { get; set; }

        /// <summary>
        /// For symbol "abc" and namespace "ns" this gives "abc@ns"; with a null or empty namespace
        /// it is just "abc". Equals and GetHashCode depend on it.
        /// </summary>
        public string FullSymbol
        {
            get
            {
                if (!string.IsNullOrEmpty(NameSpace))
                {
                    return string.Format("{0}@{1}", Symbol, NameSpace);
                }
                else
                {
                    return Symbol;
                }
            }
        }

        public bool IsUserNS { get; set; }

        public string Caption { get; set; }

        public string FileName { get; set; }

        public bool IsLocal { get; set; }

        public bool IsAccount { get; private set; }

        public bool IsEditable { get; set; }

        /// <summary>
        /// Setting this also clears the cached full path. DataFullFileName then
        /// recomputes it on the next read, or returns it unchanged if it is already set.
        /// </summary>
        public string DataFileName
        {
            get
            {
                return m_DataFile;
            }

            set
            {
                m_DataFile = value;
                m_DataFullFileName = null;
            }
        }

        /// <summary>
        /// Computed on the first read and cached until DataFileName is set again. A rooted path is
        /// returned as is. A relative one is joined to the directory of FileName, so FileName
        /// "c:\data\book.xls" with data file "prices.xml" gives "c:\data\prices.xml". Changing
        /// FileName after the first read does not update the cached value.
        /// </summary>
        public string DataFullFileName
        {
            get
            {
                if (string.IsNullOrEmpty(m_DataFullFileName))
                {
                    if (string.IsNullOrEmpty(m_DataFile))
                    {
                        m_DataFullFileName = null;
                    }
                    else
                    {
                        if (Path.IsPathRooted(m_DataFile))
                        {
                            m_DataFullFileName = m_DataFile;
                        }
                        else
                        {
                            // With no FileName the cache stays null, so the path is tried again on
                            // the next read.
                            if (!string.IsNullOrEmpty(FileName))
                            {
                                m_DataFullFileName = Path.Combine(Path.GetDirectoryName(FileName), m_DataFile);
                            }
                        }
                    }
                }

                return m_DataFullFileName;
            }
        }

        public UserFileType UserFileType { get; private set; }

        public override bool Equals(object obj)
        {
            var ufi = obj as UserFileInfo;
            if (ufi == null)
            {
                return false;
            }

            // Case-sensitive ordinal comparison of "symbol@namespace". The symbol is always
            // lower-cased, but the namespace keeps its original casing.
            return FullSymbol.Equals(ufi.FullSymbol);
        }
        public override int GetHashCode()
        {
            return FullSymbol.GetHashCode();
        }
    }
}
#endregion

#region Fields

namespace Lanralin.Core
{
    /// <summary>
    /// TopCenter is an alias of Center, not a separate alignment.
    /// </summary>
    public enum FieldAlignment
    {
        Left,
        Center,
        Right,
        TopCenter = Center
    }

    /// <summary>
    /// Aliases share the values of the main categories, so None and Unknown both equal Other, and
    /// converting an alias to a string can print another name with the same value.
    /// </summary>
    public enum FieldCategory
    {
        Other,
        Basic,
        Trade,
        Calculated,
        Bonds,
        Historical,
        Financial,
        Lkt,
        Funds,
        Internal,
        Account,
        Aggregate,
        UserDefined,
        None = Other,
        Unknown = Other,
        Standard = Basic,
        Static = Basic,
        Logical = Calculated,
        InternalDaily = Internal
    }

    /// <summary>
    /// Bit flags meant to be combined, such as SearchName | SearchSymbol = 6. Aliases repeat
    /// existing bits, so Symbol | SearchSymbol is still 2.
    /// </summary>
    [Flags]
    public enum FieldSearchOptions
    {
        None = 0,
        CaseSensitive = 1,
        SearchSymbol = 2,
        SearchName = 4,
        SearchId = 8,
        SearchNameSpace = 16,
        SearchInternal = 32,
        SearchSource = 64,
        ExactMatch = 128,
        SearchAliases = 256,
        MatchCase = CaseSensitive,
        Symbol = SearchSymbol,
        SearchSymbols = SearchSymbol,
        Name = SearchName,
        InternalName = SearchId,
        NameSpace = SearchNameSpace,
        Internal = SearchInternal,
        IncludeInternal = SearchInternal,
        Source = SearchSource,
        /// <summary>
        /// Default searches names only: no symbol or id search, and case-insensitive since
        /// CaseSensitive is off.
        /// </summary>
        Default = SearchName,
        /// <summary>
        /// Sets bits 0 to 15, which covers every option defined above (the highest is 256) as well
        /// as bits that have no name.
        /// </summary>
        All = 0xFFFF
    }
}

#endregion

#region Common Parameters - Tradearea&Simulation&Alerts
namespace Lanralin.Core
{
    /// <summary>
    /// Item, Operator and Header each have several alias names. For example Leaf, Symbol and Data
    /// all equal Item, so they cannot be told apart at run time.
    /// </summary>
    public enum ClusterElementKind
    {
        None,
        Item,
        Chain,
        Operator,
        Header,
        Footer,
        Field,
        Leaf = Item,
        Symbol = Item,
        Data = Item,
        TopOperator = Operator,
        ItemHeader = Header,
        ChainHeader = Header
    }

    /// <summary>
    /// Values run from 0 in declaration order, and None is 0, so it is the default of an unset
    /// field.
    /// </summary>
    public enum ClusterOperator
    {
        None,
        Add,
        Join,
        Subtract,
        Intersect,
        Reorder,
        Unique,
        UniqueJoin,
        Open,
        Close,
        DeHier,
        ContextIntersect,
        ContextUnion,
        UnaryUnique
    }

    /// <summary>
    /// The two-letter aliases Gt to Ne equal the long names. Range, NotInRange, Find and FindCase
    /// have no aliases.
    /// </summary>
    public enum AceOperatorKind
    {
        Bigger,
        BiggerOrEqual,
        Less,
        LessOrEqual,
        Equal,
        NotEqual,
        Range,
        NotInRange,
        Find,
        FindCase,
        Gt = Bigger,
        Ge = BiggerOrEqual,
        Lt = Less,
        Le = LessOrEqual,
        Eq = Equal,
        Ne = NotEqual
    }

    public enum ExecutionType
    {
        Actual,
        Simulated
    }

    /// <summary>
    /// The main members are lower-case; the Pascal-case names are aliases of the same values,
    /// except Product, which has no lower-case form.
    /// </summary>
    public enum AggFunc
    {
        none,
        sum,
        avg,
        wavg,
        wsum,
        sqr,
        min,
        max,
        count,
        stddev,
        Product,
        /// <summary>
        /// None, Default and Unknown all equal none (0), so an unset AggFunc reads as no
        /// aggregation.
        /// </summary>
        None = none,
        Default = none,
        Unknown = none,
        Sum = sum,
        Average = avg,
        WeightedAverage = wavg,
        Min = min,
        Max = max,
        Count = count,
        StdDev = stddev
    }
}


namespace Lanralin.Core
{
    /// <summary>
    /// A flags enum serialized by data contract: only the members marked EnumMember are declared to
    /// the serializer, and the unmarked aliases below reuse their values.
    /// </summary>
    [DataContract(Namespace = "")]
    [Flags]
    public enum AlertParamKind
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        Bool = 1,
        [EnumMember]
        Number = 2,
        [EnumMember]
        Text = 4,
        [EnumMember]
        List = 8,
        [EnumMember]
        FieldValue = 16,
        /// <summary>
        /// 31 is Bool | Number | Text | List | FieldValue (1+2+4+8+16), so AnyValue covers every
        /// value kind but none of the bits from Item (32) upward.
        /// </summary>
        [EnumMember]
        AnyValue = 31,
        [EnumMember]
        Item = 32,
        [EnumMember]
        Field = 64,
        [EnumMember]
        Operator = 128,
        [EnumMember]
        UIComponent = 256,
        [EnumMember]
        Color = 512,
        Numeric = Number,
        String = Text,
        Enum = List,
        Value = FieldValue,
        FieldKind = Field
    }
}

namespace Lanralin.Core
{
    /// <summary>
    /// Alert operations over HTTP GET. Query letters map to parameters by the UriTemplate names,
    /// with s always carrying the session id, and each result is wrapped in a JSON object.
    /// </summary>
    [ServiceContract(Namespace = "")]
    public interface IAlertService
    {
        [OperationContract]
        [WebGet(UriTemplate = "GetProperty?s={sid}&p={prop}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        string GetProperty(string sid, string prop);

        [OperationContract]
        [WebGet(UriTemplate = "GetAlertsOccurred?s={sid}&d={lastRequest}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        AlertsOccurred GetAlertsOccurred(string sid, DateTime lastRequest);

        [OperationContract]
        [WebGet(UriTemplate = "GetAlert?s={sid}&a={alertId}&r={refreshData}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        Alert GetAlert(string sid, string alertId, bool refreshData);

        [OperationContract]
        [WebGet(UriTemplate = "GetAlerts?s={sid}&i={item}&r={refreshData}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        Alert[] GetAlerts(string sid, string item, bool refreshData = false);

        [OperationContract]
        [WebGet(UriTemplate = "GetAlertsToEdit?s={sid}&i={item}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        Alert[] GetAlertsToEdit(string sid, string item);

        /// <summary>
        /// The whole alert is sent as XML text in the query string, as are ModifyAlert and
        /// RefreshAlertToEdit.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "ResetAlertData?s={sid}&a={alertXml}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        Alert ResetAlertData(string sid, string alertXml);

        [OperationContract]
        [WebGet(UriTemplate = "RefreshAlertToEdit?s={sid}&a={alertXml}&b={refreshParams}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        Alert RefreshAlertToEdit(string sid, string alertXml, bool refreshParams);

        [OperationContract]
        [WebGet(UriTemplate = "GetAlertsTemplates?s={sid}&i={item}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        AlertTemplateInfo[] GetAlertsTemplates(string sid, string item);

        [OperationContract]
        [WebGet(UriTemplate = "CreateAlert?s={sid}&t={templateId}&i={item}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        Alert CreateAlert(string sid, string templateId, string item);

        [OperationContract]
        [WebGet(UriTemplate = "ModifyAlert?s={sid}&a={alertXml}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        string ModifyAlert(string sid, string alertXml);

        /// <summary>
        /// The alert id is typed int here, while GetAlert takes it as a string.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "DeleteAlert?s={sid}&i={alertId}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        string DeleteAlert(string sid, int alertId);
    }
}
#endregion

#region Information

namespace Lanralin.Core
{
    /// <summary>
    /// Only five distinct values exist: Ready (0) to Unknown (4). Every other name is an alias, so
    /// for example Error, ShutDown and NotAvailable all compare equal to Down.
    /// </summary>
    public enum LanralinCoreStatus
    {
        Ready,
        ReadyNotInit,
        Starting,
        Down,
        Unknown,
        OK = Ready,
        Ok = Ready,
        AllOK = Ready,
        fine = Ready,
        CoreIsRunning = Ready,
        CORE_NORMAL = Ready,
        CoreStatusLoaded = Ready,
        Representative = Ready,
        ConnectingToLanralin = ReadyNotInit,
        Pending = Starting,
        Error = Down,
        CORE_FATAL = Down,
        ShutDown = Down,
        NotAvailable = Down,
        Invalid = Unknown
    }

    /// <summary>
    /// Status and property queries for the core. Unlike IAlertService, this contract uses the
    /// "solvelin" namespace.
    /// </summary>
    [ServiceContract(Namespace = "solvelin")]
    public interface ILanralinInfo
    {
        [OperationContract]
        [WebGet(UriTemplate = "getstatus", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        LanralinCoreStatus GetStatus();

        [OperationContract]
        [WebGet(UriTemplate = "getstatusext?includeUsers={includeUsers}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        CoreSystemStatus GetStatusExt(bool? includeUsers);

        /// <summary>
        /// Returns the core information as an XML element rather than a typed data contract.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "getcoreinfo?session={sid}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        XElement GetCoreInfo(string sid);

        [OperationContract]
        [WebGet(UriTemplate = "getcoreproperty?session={sid}&p={name}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        string GetCoreProperty(string sid, string name);

        [OperationContract]
        [WebGet(UriTemplate = "getuserproperty?session={sid}&p={name}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        string GetUserProperty(string sid, string name);

        /// <summary>
        /// Unlike the other operations of this contract, it has no WebGet attribute and so gets no
        /// GET UriTemplate.
        /// </summary>
        [OperationContract]
        string GetSecret(string sid);
    }
}

#endregion

#region Historical Data Servers

namespace Lanralin.Core
{
    /// <summary>
    /// Each main kind has an explicit number, so adding a member elsewhere does not shift the
    /// existing values.
    /// </summary>
    public enum HistSqlDataKind
    {
        None = 0,
        Auto = 1,
        Rates = 2,
        Yields = 3,
        Sigma = 4,
        Dividend = 5,
        IntraDay = 6,
        OriginalRates = 7,
        Duration = 8,
        HistSpread = 9,
        Value = 10,
        MarketValue = 11,
        PERatio = 12,
        PBVRatio = 13, 
        NavRate = 14,
        RedemptionRate = 15,
        SmartMoneyT = 16,
        SmartMoneyM = 17,
        SmartMoneyF = 18,
        SmartMoneyP = 19,
        SmartMoneyE = 20,
        SmartMoneyN = 21,
        SmartMoneyO = 22,
        SmartMoneyZ = 23,
        ShortWeekBalance = 24,
        ShortPrevBalance = 25,
        ShortWeekBalanceNisK = 26,
        ShortBalanceToDailyTurnOver = 27,
        ShortWeekChgDiff = 28,
        ShortWeekChgInSale = 29,
        ShortWeekChgInBuy = 30,
        YTM = 31,
        /// <summary>
        /// The name says not to use it; the number 32 stays reserved so later kinds keep their
        /// values.
        /// </summary>
        HistSplitCorrectedRates_DoNotUse = 32,
        TheoreticClose = 33,
        RealTime = 34,
        Quarterly = 35,
        Forex = 36,
        Futures = 37,
        BondFutures = 38,
        BondSpot = 39,
        TERMSBL = 40,
        TERMSHEARUT = 41,
        TERMSKAM = 42,
        TERMSMAKAM = 43,
        TERMSPIXATZUA = 44,
        TERMSPRIVATEATZUA = 45,
        TERMSTANBOWEVA = 46,
        TERMSTANGMIYADAHIT = 47,
        TERMSZMATIPRIVAT = 48,
        YTD = 49,
        MTD = 50,
        WORKINGCAPITAL = 51,
        TOTALASSETS = 52,
        TOTALDEBT = 53,
        TOTALEQUITY = 54,
        TOTALLIABILITIES = 55,
        OWNERSEQUITY = 56,
        SHARESOUTSTANDING = 57,
        DIVIDENDYIELD = 58,
        DIVIDENDPAYOUT = 59,
        CAPITALEXPENDITURE = 60,
        // Names that callers use for the kinds above.
        Unknown = None,
        UnknownKind = None,
        CurrentlyUnknown = None,
        Rate = Rates,
        Price = Rates,
        Prices = Rates,
        Day = Rates,
        Yield = Yields,
        Ptsoa = Yields,
        ContinuousYield = Yields,
        IV = Sigma,
        ImpliedVolatility = Sigma,
        Dividends = Dividend,
        Intraday = IntraDay,
        OrgRate = OriginalRates,
        Source = OriginalRates,
        Mlf = Duration,
        Revach = HistSpread,
        HistBaseSpread = HistSpread,
        MarketCap = MarketValue,
        PE = PERatio,
        PeRatio = PERatio,
        PBV = PBVRatio,
        PbvRatio = PBVRatio,
        Nav = NavRate,
        FundNavRate = NavRate,
        RedempRate = RedemptionRate,
        FundRedemptionRate = RedemptionRate,
        TradeablePrice = RedemptionRate,
        SmartMonyT = SmartMoneyT,
        SmartMonyM = SmartMoneyM,
        SmartMonyF = SmartMoneyF,
        SmartMonyP = SmartMoneyP,
        SmartMonyE = SmartMoneyE,
        SmartMonyN = SmartMoneyN,
        SM50 = SmartMoneyT,
        SM25 = SmartMoneyM,
        SM14 = SmartMoneyF,
        SM6 = SmartMoneyP,
        SM3 = SmartMoneyE,
        SM2 = SmartMoneyN,
        SMUnified = SmartMoneyT,
        SMInstitutional = SmartMoneyM,
        SMOldFunds = SmartMoneyF,
        SMPortfolioManagement = SmartMoneyP,
        SMETF = SmartMoneyE,
        SMESupply = SmartMoneyN,
        ShortBalance = ShortWeekBalanceNisK,
    }

    /// <summary>
    /// Historical data requests. Each takes a security code, a data kind, a cycle and a trade stage
    /// as strings, plus a start and end date; the session id is sent as "session".
    /// </summary>
    [ServiceContract(Namespace = "solvelin")]
    public interface ILanralinHistService
    {
        [OperationContract]
        [WebGet(UriTemplate = "gethistdata?s={seccode}&dk={datakind}&c={cycle}&ts={tradestage}&sdt={startdt}&edt={enddt}&session={sid}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        HistDataResponse GetHistData(string sid, string seccode, string datakind, string cycle, string tradestage, DateTime startdt, DateTime enddt);

        /// <summary>
        /// The "X" variants take the same arguments as their plain forms but return the X response
        /// types.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "gethistdatax?s={seccode}&dk={datakind}&c={cycle}&ts={tradestage}&sdt={startdt}&edt={enddt}&session={sid}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        HistDataResponseX GetHistDataX(string sid, string seccode, string datakind, string cycle, string tradestage, DateTime startdt, DateTime enddt);

        [OperationContract]
        [WebGet(UriTemplate = "gethistdatatimeout?s={seccode}&dk={datakind}&c={cycle}&ts={tradestage}&sdt={startdt}&edt={enddt}&session={sid}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        HistDataResponse GetHistDataTimeout(string sid, string seccode, string datakind, string cycle, string tradestage, DateTime startdt, DateTime enddt);

        [OperationContract]
        [WebGet(UriTemplate = "getaggtrades?s={seccode}&dk={datakind}&c={cycle}&ts={tradestage}&sdt={startdt}&edt={enddt}&session={sid}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        AggTradesResponse GetAggTrades(string sid, string seccode, string datakind, string cycle, string tradestage, DateTime startdt, DateTime enddt);

        [OperationContract]
        [WebGet(UriTemplate = "gethistdatatimeoutx?s={seccode}&dk={datakind}&c={cycle}&ts={tradestage}&sdt={startdt}&edt={enddt}&session={sid}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        HistDataResponseX GetHistDataTimeoutX(string sid, string seccode, string datakind, string cycle, string tradestage, DateTime startdt, DateTime enddt);

        [OperationContract]
        [WebGet(UriTemplate = "getknownrate?s={seccode}&date={date}&session={sid}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        string GetKnownRate(string sid, string seccode, DateTime date);

        [OperationContract]
        [WebGet(UriTemplate = "aochisthelp?session={sid}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        string[] GetLanralinHistHelp(string sid);

        /// <summary>
        /// The batch request is a structured type bound from a single "requests" query value.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "multigethistdata?session={sid}&requests={requests}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        MultiHistDataResponse MultiGetHistData(string sid, MultiHistDataRequest requests);

        [OperationContract]
        [WebGet(UriTemplate = "multigethistdatax?session={sid}&requests={requests}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        MultiHistDataResponseX MultiGetHistDataX(string sid, MultiHistDataRequest requests);

        [OperationContract]
        [WebGet(UriTemplate = "multigetaggtrades?session={sid}&requests={requests}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        MultiAggTradesResponse MultiGetAggTrades(string sid, MultiHistDataRequest requests);
    }
}

#endregion

#region Remote Databases
namespace Lanralin.Core
{
    /// <summary>
    /// BinaryOp is an alias of Operator.
    /// </summary>
    public enum FilterOp
    {
        Operator,
        Const,
        Field,
        BinaryOp = Operator
    }

    /// <summary>
    /// EOF is 0, so a token kind left unset reads as end of input.
    /// </summary>
    public enum FCTokenKind
    {
        EOF,
        Id,
        Op,
        Keyword,
        Double,
        Int,
        String,
        DateTime,
        Format
    }

    /// <summary>
    /// SQL access to a named remote database; db selects it and q carries the query text.
    /// </summary>
    [ServiceContract(Namespace = "solvelin")]
    public interface ILanralinDBService
    {
        [OperationContract]
        [WebGet(UriTemplate = "sql?session={sid}&db={db}&q={query}&s={symbol}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        LanralinDBResponse Query(string sid, string db, string query, string symbol);

        [OperationContract]
        [WebGet(UriTemplate = "queryfieldsinfo?session={sid}&db={db}&q={query}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        LanralinDBQueryInfoResponse QueryFieldsInfo(string sid, string db, string query);

        [OperationContract]
        [WebGet(UriTemplate = "executescalar?session={sid}&db={db}&q={query}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        LanralinDBScalarResponse ExecuteScalar(string sid, string db, string query);

        [OperationContract]
        [WebGet(UriTemplate = "utime?session={sid}&db={db}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        DateTime GetUpdateTime(string sid, string db);
    }

    /// <summary>
    /// Same shape as ILanralinDBService without the db parameter.
    /// </summary>
    [ServiceContract(Namespace = "solvelin")]
    public interface ILanralinDayService
    {
        [OperationContract]
        [WebGet(UriTemplate = "sql?session={sid}&q={query}&s={symbol}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        LanralinDayResponse Query(string sid, string query, string symbol);

        [OperationContract]
        [WebGet(UriTemplate = "hodek?session={sid}&s={symbol}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        LanralinDayResponse Hodek(string sid, string symbol);

        [OperationContract]
        [WebGet(UriTemplate = "queryfieldsinfo?session={sid}&q={query}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        LanralinDayQueryInfoResponse QueryFieldsInfo(string sid, string query);

        [OperationContract]
        [WebGet(UriTemplate = "executescalar?session={sid}&q={query}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Wrapped)]
        LanralinDayScalarResponse ExecuteScalar(string sid, string query);

        /// <summary>
        /// Like ILanralinInfo.GetSecret, this has no WebGet attribute, unlike the database
        /// contract's GetUpdateTime.
        /// </summary>
        [OperationContract]
        DateTime GetUpdateTime(string sid);
    }
}
#endregion

#region Session Control

namespace Lanralin.Core
{

    /// <summary>
    /// Session operations use the Bare body style, so results are returned as they are, without the
    /// wrapper object used by the other contracts.
    /// </summary>
    [ServiceContract(Namespace = "solvelin")]
    public interface ILanralinSession
    {
        [OperationContract]
        [WebGet(UriTemplate = "login?u={userid}&t={token}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string Login(string userid, string token);
        
        /// <summary>
        /// LoginInfo is a structured type bound from the "i" query value.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "loginext?u={userid}&i={info}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string LoginExt(string userid, LoginInfo info);

        [OperationContract]
        [WebGet(UriTemplate = "renewtoken?session={sid}&t={token}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string RenewToken(string sid, string token);

        [OperationContract]
        [WebGet(UriTemplate = "disconnect?session={sid}", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        string Disconnect(string sid);

        /// <summary>
        /// The only operation here that takes no session id.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "getsessions", ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
        SessionUser[] GetSessions();
    }
}
#endregion
