/*
 * Data contracts for server replies. The DB and Day responses carry an Error string, a Fields
 * array of names, and Records as a list of string arrays; the QueryInfo responses list field names
 * with type names. The scalar responses carry one value string with a Type. The history responses
 * wrap a ChartPointInfoList with ID, Error and DataKind, and MultiHistDataResponse holds several
 * history responses with its own Error.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lanralin.Core
{
    [DataContract(Namespace = "")]
    public class LanralinDBResponse
    {
        /// <summary>
        /// Every member starts non-null: Error is empty, Fields is an empty array and Records is an
        /// empty list.
        /// </summary>
        [DataMember]
        public string Error = String.Empty;
        [DataMember]
        public string[] Fields = new string[] { };
        [DataMember]
        public List<string[]> Records = new List<string[]>();
    }

    [DataContract(Namespace = "")]
    public class LanralinDBFieldInfo
    {
        [DataMember]
        public string Name;
        [DataMember]
        public string Type;
        /// <summary>
        /// type must not be null. Its ToString gives the full name, e.g. "System.Double" for
        /// typeof(double), which are the same names Formatter.GetDefault switches on.
        /// </summary>
        public LanralinDBFieldInfo(string name, Type type)
        {
            Name = name;
            Type = type.ToString();
        }
    }

    [DataContract(Namespace = "")]
    public class LanralinDBQueryInfoResponse
    {
        [DataMember]
        public string Error = String.Empty;
        [DataMember]
        public LanralinDBFieldInfo[] FieldInfoList = new LanralinDBFieldInfo[] { };
    }

    public class LanralinDBScalarResponse
    {
        [DataMember]
        public string value;
        [DataMember]
        public Type Type;
        [DataMember]
        public string Error = String.Empty;
    }


    [DataContract(Namespace = "")]
    public class LanralinDayResponse
    {
        [DataMember]
        public string Error = String.Empty;
        [DataMember]
        public string[] Fields = new string[] { };
        [DataMember]
        public List<string[]> Records = new List<string[]>();
    }

    [DataContract(Namespace = "")]
    public class LanralinDayFieldInfo
    {
        [DataMember]
        public string Name;
        [DataMember]
        public string Type;
        /// <summary>
        /// Same conversion as LanralinDBFieldInfo: the stored Type is the full type name string.
        /// </summary>
        public LanralinDayFieldInfo(string name, Type type)
        {
            Name = name;
            Type = type.ToString();
        }
    }

    [DataContract(Namespace = "")]
    public class LanralinDayQueryInfoResponse
    {
        [DataMember]
        public string Error = String.Empty;
        [DataMember]
        public LanralinDayFieldInfo[] FieldInfoList = new LanralinDayFieldInfo[] { };
    }

    public class LanralinDayScalarResponse
    {
        [DataMember]
        public string value;
        [DataMember]
        public Type Type;
        [DataMember]
        public string Error = String.Empty;
    }

    [DataContract(Namespace = "")]
    public class HistDataResponse
    {
        [DataMember]
        public ChartPointInfoList Values;
        [DataMember]
        public string ID = String.Empty;
        [DataMember]
        public string Error = String.Empty;
        [DataMember]
        public string DataKind = "None";


        /// <summary>
        /// Creating Values here means a new response starts with an empty list rather than null.
        /// </summary>
        public HistDataResponse()
        {
            Values = new ChartPointInfoList();
        }
    }

    [DataContract(Namespace = "")]
    public class HistDataResponseX
    {
        /// <summary>
        /// HistDataResponseX is a separate class with the same members plus BaseRate, not a
        /// subclass, so one cannot be passed where the other is expected.
        /// </summary>
        [DataMember]
        public double BaseRate;
        [DataMember]
        public ChartPointInfoList Values;
        [DataMember]
        public string ID = String.Empty;
        [DataMember]
        public string Error = String.Empty;
        [DataMember]
        public string DataKind = "None";

        public HistDataResponseX()
        {
            Values = new ChartPointInfoList();
        }

    }

    [DataContract(Namespace = "")]
    public class MultiHistDataResponse
    {
        /// <summary>
        /// Responses has no initial value and starts null, unlike Values in the history responses.
        /// </summary>
        [DataMember]
        public HistDataResponse[] Responses;
        [DataMember]
        public string Error = String.Empty;
    }
}
