/*
 * Declares two flag enums: ItemType classifies items, and ItemSearchOptions holds search option
 * bits. In ItemType the low 16 bits are single kinds that masks like Bond and Derivative combine.
 * A second band holds more mask bits, and the kinds shifted by 20 are compared whole. All later
 * names only alias earlier values.
 */
using System;
using System.Collections.Concurrent;
using System.ServiceModel;
using System.ServiceModel.Description;



namespace Lanralin.Core
{
    /// <summary>
    /// [Flags] makes ToString join names for combined values. For example, 0x0003 prints as Stock,
    /// GovBond rather than a number.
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
        /// Bond is 0x1E, so (t &amp; Bond) != 0 holds for any of the four bond bits, while Stock
        /// (0x01) fails it.
        /// </summary>
        Bond = Convertible | ConBond | Makam | GovBond,
        Option = 0x0020,
        Future = 0x0040,
        /// <summary>
        /// Derivative is 0x60, the option and future bits together.
        /// </summary>
        Derivative = Option | Future,
        Warrant = 0x0080,
        /// <summary>
        /// HasBSVal is 0xF0: the option, future, warrant and convertible bits.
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
        /// All is 0xFFFF, which covers the bits up to ProvidentFund but none from DualSecurity up.
        /// For example, (ETF &amp; All) is 0.
        /// </summary>
        All = 0xFFFF,

        // Bits above All, for kinds that callers test with masks.
        DualSecurity = 0x10000,
        /// <summary>
        /// These four kinds are single bits, so masks such as Security can include them. ETF does,
        /// which puts Security outside the low 16 bits.
        /// </summary>
        Portfolio = 0x20000,
        Chain = 0x40000,
        ETF = 0x80000,

        // Kinds that callers only compare whole or switch on. Each is a multiple of 0x100000, so
        // no mask above ever matches one.
        BizFund = 1 << 20,
        IndicesFunds = 2 << 20,
        BondsFunds = 3 << 20,
        PrivateBond = 4 << 20,
        PrivateWarrant = 5 << 20,
        IndustryGroup = 6 << 20,
        OtherIndex = 7 << 20,
        MiscList = 8 << 20,
        CDS = 9 << 20,
        webtrades = 10 << 20,
        ForeignBondStockIndex = 11 << 20,
        ManagedCBAmp = 12 << 20,
        LANRALINBasket = 13 << 20,
        DataItem = 14 << 20,
        Quote_Fin = 15 << 20,
        Trash = 16 << 20,
        Xitem = 17 << 20,
        Linked = 18 << 20,
        Cpi = 19 << 20,
        CpiTheoretic = 20 << 20,
        IndexMaof = 21 << 20,
        Cross = 22 << 20,
        Stripped_Bond = 23 << 20,
        RealTimeBond = 24 << 20,
        SingleStockTAOP = 25 << 20,
        SingleStockFutTAOP = 26 << 20,
        BillOfExchange = 27 << 20,
        MemberNote = 28 << 20,
        ItemGeneralTypeCDRShnot = 29 << 20,
        ItemGeneralTypeIndexShnot = 30 << 20,
        ItemGeneralTypeMedadIndexOpsiyot = 31 << 20,
        ItemGeneralTypeKover = 32 << 20,
        ItemGeneralTypeMedadMetam = 33 << 20,
        ItemGeneralTypeMakor = 34 << 20,

        // Names that callers use for the members above. They come after the members they name, so
        // the serializers keep writing the first name of each value.
        none = None,
        /// <summary>
        /// An alias shares its value, so Enum.Parse("FX") yields the same 0x100 as Currency.
        /// </summary>
        rtt = None,
        EmptyItem = None,
        undef = Unknown,
        ItemGeneralTypeUnknown = Unknown,
        Stocks = Stock,
        Equity = Stock,
        SingleStock = Stock,
        Bonds = Bond,
        BondUnknown = Bond,
        BondMazran = Bond,
        BondCpi = Bond,
        ItemGeneralTypeIgrotHov = Bond,
        it30 = Bond,
        Gov = GovBond,
        StateBond = GovBond,
        Corp = ConBond,
        CorpBond = ConBond,
        PublicBond = ConBond,
        BondMakam = Makam,
        MakamNote = Makam,
        TreasuryBill = Makam,
        Note = Makam,
        com16 = Convertible,
        ConvertibleBond = Convertible,
        it32 = Option,
        option = Option,
        Options = Option,
        StockOption = Option,
        SingleStockOption = Option,
        IndicesOption = Option,
        FutureOptions = Option,
        WarrentOption = Option,
        ItemGeneralTypeOpsiyot = Option,
        it64 = Future,
        future = Future,
        Futures = Future,
        FuturesContract = Future,
        Future_Financial = Future,
        /// <summary>
        /// Maof and com2 equal Derivative (0x60), a two-bit value. HasFlag(Maof) therefore needs
        /// both the option and future bits, not just one.
        /// </summary>
        Maof = Derivative,
        com2 = Derivative, // options and futures: their underlying is their commodity_code (internal_symbol)
        it128 = Warrant,
        warrant = Warrant,
        Warrants = Warrant,
        covered = Warrant,
        BullBearWarrent = Warrant,
        PublicWarrant = Warrant,
        ItemGeneralTypeZaZaot = Warrant,
        it256 = Currency,
        Currencies = Currency,
        CurrencyStr = Currency,
        Forex = Currency,
        FX = Currency,
        FXrate = Currency,
        Indices = Index,
        ItemGeneralTypeIndex = Index,
        Fund = MutualFund,
        Funds = MutualFund,
        GemelFund = ProvidentFund,
        Etfs = ETF,
        /// <summary>
        /// Any tradable security: stocks, bonds, derivatives, warrants and funds.
        /// </summary>
        Security = Stock | Bond | Derivative | Warrant | MutualFund | ETF,
    };

    /// <summary>
    /// Search option bits, combined with |. The aliases near the end add no new bits.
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
        ExactMatch = 0x20,
        Regex = 0x40,
        Options = 0x80,
        Indices = 0x100,
        IncludeNotTradable = 0x200,
        IncludeNotPublic = 0x400,
        IncludeFullSymbols = 0x800,
        IncludeFullFolderPath = 0x1000,
        SearchInterni = 0x2000,
        IncludeChains = SearchChains,
        SearchBySymbol = SearchSymbol,
        SearchSymbols = SearchSymbol,
        SearchByName = SearchName,
        /// <summary>
        /// All is 0xFFFF, which sets every defined bit through SearchInterni (0x2000) and the
        /// unused bits above it.
        /// </summary>
        All = 0xffff
    };
}
