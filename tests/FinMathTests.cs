using System;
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
}
