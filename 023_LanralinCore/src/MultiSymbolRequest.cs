using System.Runtime.Serialization;

namespace Lanralin.Core
{
    /// <summary>
    /// Converted from text by MultiSymbolReqTypeConverter.
    /// </summary>
    [DataContract(Namespace = "")]
    [System.ComponentModel.TypeConverter(typeof(MultiSymbolReqTypeConverter))]
    public class MultiSymbolRequest
    {
        [DataMember]
        public string[] Symbols;
    }
}
