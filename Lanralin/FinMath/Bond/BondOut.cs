/*
 * Lists bond calculation outputs; the last six names are aliases that reuse earlier values, e.g.
 * YieldToExpiration equals Yield.
 */
namespace Lanralin.FinMath.Bond
{
    public enum BondOut
    {
        None,
        Flow,
        Yield,
        NominalYield,
        Duration,
        Convexity,
        AdjustedValue,
        Pari,
        MakamPahak,
        MakamEffictive,
        MakamCommYield,
        XDate,
        YieldToExpiration = Yield,
        YieldToExpirationNominal = NominalYield,
        PariYieldToExpiration = Pari,
        BahakYield = MakamEffictive,
        BahakDepositYield = MakamPahak,
        BahakCommissionYield = MakamCommYield,
    };
}
