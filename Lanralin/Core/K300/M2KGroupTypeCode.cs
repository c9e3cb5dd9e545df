namespace Lanralin.Core.K300
{
    /// <summary>
    /// The security type codes (sec_type_code) that the core's fields and the client read; K300
    /// derives them from an item's type. Options are 46 (the code the fast calculators treat as
    /// options); the other exchange groups take codes the client places on the Israeli exchange
    /// (BursaTradePeriod), currencies one it does not.
    /// </summary>
    public enum M2KGroupTypeCode
    {
        IndexGroup = 15,
        IndustryGroup = 35,
        StockGroup = 41,
        BondGroup = 42,
        OptionsGroup = 46,
        ETFGroup = 47,
        OtherIndex = 56,
        MiscList = 57,
        CurrencyGroup = 20,
    }
}
