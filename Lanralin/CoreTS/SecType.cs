namespace Lanralin.CoreTS
{
    /// <summary>
    /// The security type codes of the "sec_type_code" field. The values are the codes the other
    /// files branch on: the core's details types (15 index, 20/24/26/50/55 currencies and foreign
    /// rates, 23/49/52/53 foreign stocks, 41 warrant, 42 convertible, 44 bond, 45 makam, 46 option,
    /// 47 portfolio, 56 fund), the foreign codes of CoreClient.isStockForeign (23, 24, 49-55) and
    /// 26 for the interbank rate (FastCalculators' last_2official_rate).
    /// </summary>
    public enum SecType
    {
        tsIndex = 15,
        tsCurrencyRate = 20,
        tsStockRatz = 21,
        tsStockIL = 22,
        tsStockUS = 23,
        tsIntlCurrency = 24,
        tsBankCurrencyRate = 26,
        tsOptionNirmatzCall = 41,
        tsConvBondRatz = 42,
        tsForwardRatz = 43,
        tsBondRatz = 44,
        tsMakamRatz = 45,
        tsOptionNirmatzPut = 46,
        tsStockPortfolio = 47,
        tsStockFrance = 49,
        tsIntlInterest = 50,
        tsStockUSNisCon = 51,
        tsStockUK = 52,
        tsStockGermany = 53,
        tsOptionUS = 54,
        tsIntlCommodity = 55,
        tsStockFund = 56,
        tsCommodityForward = 57,
        tsCommodityOption = 58,
    }
}
