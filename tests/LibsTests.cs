using System;
using Lanralin.FinMath.Bond;
using Xunit;

namespace Tests
{
    public class BondMathTests
    {
        // 5% yearly coupon, 100% redeemed on 11/01/2027, priced on 10/01/2025 (T+1 = 11/01/2025, one
        // ex-day, so this year's coupon is gone): the flow is 5 in one year and 105 in two.
        // At 7%: price = 5 / 1.07 + 105 / 1.07^2 = 4.672897 + 91.711067 = 96.383964;
        // duration = (1 * 4.672897 + 2 * 91.711067) / 96.383964 = 1.951517.
        static BondMath TwoYearBond(TaxMode tax)
        {
            var rec = new BondRec { Code = 1, LinkAsset = "nominal", Principal_PercentFinalYear = 100, ParValue = 100 };
            rec.SetSimpleBond(5.0, 1, new DateTime(2027, 1, 11), new DateTime(2020, 1, 11), new DateTime(2021, 1, 11));
            rec.SetXDate(BondRec.BondXDateKind.Days, 1, true);
            var bm = new BondMath();
            bm.init_calc(new DateTime(2025, 1, 10), new InflationSet(), new BizDaysDictionary());
            bm.SetBond(rec);
            bm.TaxMode = tax;
            return bm;
        }

        [Fact]
        public void YieldAndDurationMatchHandWorkedFigures()
        {
            var bm = TwoYearBond(TaxMode.Gross);
            Assert.True(bm.calc_flow(), bm.get_last_err);
            double yield = bm.calc_yield(96.383964, true);
            Assert.Equal(7.0, yield, 4);
            Assert.Equal(1.951517, bm.calc_derivative(yield, 96.383964, true), 5);
        }

        [Fact]
        public void FlowIsRefusedWithoutTaxMode()
        {
            var bm = TwoYearBond(TaxMode.None);
            Assert.False(bm.calc_flow());
            Assert.Contains("invalid tax mode", bm.CalcFlowError);
        }
    }
}
