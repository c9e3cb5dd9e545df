using System;
using Lanralin.Core;

namespace Solvelin.Ace.YahooProvider
{
    /// <summary>
    /// A field of YahooFields.ace: the core's field and the Yahoo symbol it is read from (a quote
    /// letter, or a member of the quote page's data).
    /// </summary>
    public class YField : FieldInfo
    {
        /// <summary>
        /// The description of the fields file has no place in FieldInfo: the caption names the field.
        /// </summary>
        public YField(string symbol, string internalSymbol, string caption, string description, Type dataType)
            : base(symbol, null, caption, null, null, dataType, Formatter.GetDefault(dataType))
        {
            InternalSymbol = internalSymbol;
        }

        public string InternalSymbol { get; private set; }
    }
}
