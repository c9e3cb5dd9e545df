using System.ComponentModel;
using System.Runtime.Serialization;

namespace Lanralin.Core
{
    /// <summary>
    /// The spreadsheet functions of one ISpreadService.RtdListEx call. It travels as JSON, in the
    /// "f" value of the rtdlistex query or in a POST body.
    /// </summary>
    [DataContract(Namespace = "")]
    [TypeConverter(typeof(CustomJsonTypeConverter<SpreadFuncRequest>))]
    public class SpreadFuncRequest
    {
        [DataMember]
        public SpreadFuncInfo[] Functions;
    }
}
