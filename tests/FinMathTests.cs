using System;
using Lanralin.FinMath.Bond;
using Lanralin.FinMath.BScalc;
using Xunit;

namespace Tests
{
    public class BSComputationsTests
    {
        // S = K = 100, one year (365 days), continuous rate 5% (annual e^0.05 - 1), sigma 20%:
        // d1 = (0.05 + 0.02) / 0.2 = 0.35, d2 = 0.15; N(0.35) = 0.63683, N(0.15) = 0.55962;
        // call = 100 * 0.63683 - 100 * e^-0.05 * 0.55962 = 10.4506; put = call - S + K e^-0.05 = 5.5735.
        [Fact]
        public void PricesCallAndPutOnHandWorkedFigures()
        {
            var bs = new BSComputations();
            bs.Init(100, 100, Math.Exp(0.05) - 1, 365, 1);
            Assert.Equal(10.4506, bs.CalcBSPrice(true, 0.2), 3);
            Assert.Equal(5.5735, bs.CalcBSPrice(false, 0.2), 3);
        }
    }

    public class InflationSetTests
    {
        // CPI known on 15/01/2025, then 1%, 2% and 3% for February to April. The 20th of April
        // takes the three months whole: 1.01 * 1.02 * 1.03 = 1.061106. The 10th of April takes
        // February and March whole and 26 of March's 31 days at April's rate:
        // 1.01 * 1.02 * (1 + 3% * 26 / 31) = 1.056121, whatever date was asked before it.
        [Fact]
        public void AnEarlierDateGivesItsOwnInflationAfterALaterOne()
        {
            var set = new InflationSet();
            Assert.True(set.InitInflation(100, new DateTime(2025, 1, 15), "1 1 1 1 1 1 1 1 1 1 1 1", 0, "2025/02=1;2025/03=2;2025/04=3"));
            string errs;
            Assert.Equal(6.1106, set.GetInflation("cpi", new DateTime(2025, 4, 20), double.NaN, out errs), 4);
            Assert.Equal(5.612116, set.GetInflation("cpi", new DateTime(2025, 4, 10), double.NaN, out errs), 5);
        }
    }
}
