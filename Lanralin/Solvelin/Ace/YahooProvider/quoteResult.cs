using System;
using System.Reflection;

namespace Solvelin.Ace.YahooProvider
{
    /// <summary>
    /// The quote of one symbol in the form of Yahoo's quoteSummary JSON
    /// ({"quoteSummary":{"result":[{"price":{...},"summaryDetail":{...}}]}}), filled from the quote page.
    /// </summary>
    public class quoteResult
    {
        public quoteSummary quoteSummary;
    }

    public class quoteSummary
    {
        public qouteData[] result;
    }

    public class qouteData
    {
        public priceData price;
        public summaryDetail summaryDetail;
    }

    /// <summary>
    /// A number of the quote: its raw value.
    /// </summary>
    public class dataElm
    {
        public double raw;
    }

    /// <summary>
    /// A part of the quote whose members are read by name, as YahooFields.ace names them.
    /// </summary>
    public abstract class quoteElements
    {
        /// <summary>
        /// The member of that name in any case: a number's raw value, or the text; null when there is none.
        /// </summary>
        public object GetFieldValue(string name)
        {
            FieldInfo fi = GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            object v = fi == null ? null : fi.GetValue(this);
            dataElm e = v as dataElm;
            return e != null ? e.raw : v;
        }
    }

    public class priceData : quoteElements
    {
        public string symbol;
        public string shortName;
        public dataElm regularMarketPrice;
        public dataElm regularMarketChange;
        public dataElm regularMarketPreviousClose;
        public dataElm regularMarketOpen;
        public dataElm regularMarketDayLow;
        public dataElm regularMarketDayHigh;
        public dataElm regularMarketVolume;
    }

    public class summaryDetail : quoteElements
    {
        public dataElm bid;
        public dataElm ask;
    }
}
