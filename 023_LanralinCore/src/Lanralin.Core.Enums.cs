using System;
using System.Collections.Concurrent;
using System.ServiceModel;
using System.ServiceModel.Description;


using Misc;

namespace Lanralin.Core
{
    /// <summary>
    /// Each base type takes one bit. The composite members below are masks to test with AND, not
    /// single types.
    /// </summary>
    [Flags]
    public enum ItemType : int
    {
        None = 0x0000,
        Stock = 0x0001,
        GovBond = 0x0002,
        Makam = 0x0004,
        ConBond = 0x0008,
        Convertible = 0x0010,
        /// <summary>
        /// Bond = 0x10 | 0x08 | 0x04 | 0x02 = 0x1E, which covers every bond-like bit.
        /// </summary>
        Bond = Convertible | ConBond | Makam | GovBond,
        Option = 0x0020,
        Future = 0x0040,
        /// <summary>
        /// Derivative = 0x20 | 0x40 = 0x60.
        /// </summary>
        Derivative = Option | Future,
        Warrant = 0x0080,
        /// <summary>
        /// HasBSVal = 0x60 | 0x80 | 0x10 = 0xF0, which overlaps Bond through Convertible.
        /// </summary>
        HasBSVal = Derivative | Warrant | Convertible,
        Currency = 0x0100,
        Index = 0x0200,
        Commodity = 0x0400,
        MutualFund = 0x0800,
        UserDefined = 0x1000,
        Other = 0x2000,
        Unknown = 0x4000,
        ProvidentFund = 0x8000,
        /// <summary>
        /// All = 0xFFFF sets every bit from Stock through ProvidentFund. A new bit above 0x8000
        /// would fall outside it.
        /// </summary>
        All = 0xFFFF
    };

    /// <summary>
    /// Search flags combine with OR. When passed on the URL, the values are given by name.
    /// </summary>
    [Flags]
    public enum ItemSearchOptions : int
    {
        None = 0x00,
        CaseSensitive = 0x01,
        SearchChains = 0x02,
        SearchItems = 0x04,
        SearchSymbol = 0x08,
        SearchName = 0x10,
        /// <summary>
        /// All = 0xFFFF also sets CaseSensitive and bits that no member defines.
        /// </summary>
        All = 0xffff
    };
}
