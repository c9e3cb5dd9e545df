using System;
using System.Collections.Generic;
using System.Linq;
using Lanralin.Core;
using Lanralin.CoreClient;
using Solvelin.Ace;
using System.ComponentModel;
using Lanralin.FinMath.BScalc;

namespace Solvelin.Ace.UI
{
    public static class CommonFields
    {
        public static Field m_TheoreticalPriceField;
        public static Field m_UnderlyingAssetField;
        public static Field m_MultiplierField;
        public static Field m_ExpirationField;
        public static Field m_LastKnownTradeField;
        public static Field m_StrikePriceField;
        public static Field m_IsCallField;

        public static List<Field> m_MarginFields = new List<Field>();

        public static Field m_Bid1;
        public static Field m_Ask1;

        public static Field m_EnglishName;

        /// <summary>
        /// At design time no core client is available, so field lookup is skipped.
        /// </summary>
        static CommonFields()
        {
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
            {
                return;
            }

            Initialize();
        }

        public static void Initialize()
        {
            m_UnderlyingAssetField = CoreClient.Instance.GetField("internal_symbol");
            m_MultiplierField = CoreClient.Instance.GetField("internal_underlyine_mult");
            m_ExpirationField = CoreClient.Instance.GetField("internal_expiration_date_bursa");
            m_StrikePriceField = CoreClient.Instance.GetField("exercise_price_nominal");
            m_LastKnownTradeField = CoreClient.Instance.GetField("last_known");
            m_IsCallField = CoreClient.Instance.GetField("IsCall");
            m_TheoreticalPriceField = CoreClient.Instance.GetField("bs_price");
            
            m_Bid1 = CoreClient.Instance.GetField("Bid");
            m_Ask1 = CoreClient.Instance.GetField("Ask");

            m_EnglishName = CoreClient.Instance.GetField("official_symbol_eng");

            // Fetches Margin1 through Margin44, which is 44 fields.
            for (int i = 1; i < 45; i++)
            {
                m_MarginFields.Add(CoreClient.Instance.GetField("Margin" + i));
            }


        }
    }

    public class MarginsComputations
    {
        public static int ScenariosCount
        {
            get
            {
                return m_ScenariosCount;
            }
        }

        /// <summary>
        /// Valid scenario numbers run from 1 to this value.
        /// </summary>
        private static int m_ScenariosCount = 45;

        private BSComputations m_BSMC = new BSComputations();

        /// <summary>
        /// Calculates new BS (theoretical) price based on BSC engine 
        /// </summary>
        /// <param name="baseChange">Base stock-Index move max (-10%...10%)</param>
        /// <param name="sigmaChange">Max Volatilty range (-100%..100%)</param>
        /// <param name="sigamp">Sigma amplifier</param>
        /// <param name="idxamp">Underlying Index amplifier</param>
        /// <param name="strike">Option strike price</param>
        /// <param name="days">Option current time to expiration</param>
        /// <param name="stkprice">Option underlying asset price</param>
        /// <param name="mult">Option ounderlying multiplier</param>
        /// <param name="iscall">Option is call</param>
        /// <param name="sigma">Implied sigma</param>
        /// <param name="interest">Local interest rate</param>
        /// <param name="baseCurrInterest">Base currency interest rate</param>
        /// <param name="isFuture">Is this security a future</param>
        /// <returns>New BS Price</returns>
        public double CalcBSPrice(double baseChange, double sigmaChange, double sigamp, 
            double idxamp, double strike, double days, double stkprice,
            double mult, bool iscall, double sigma, double interest, double baseCurrInterest, bool isFuture)
        {
            // The move is a percentage scaled by idxamp. With price 100, baseChange 0.1 and idxamp
            // 10, the price becomes 100 + 100·0.1·10/100 = 101.
            var tmpChg = stkprice + stkprice * baseChange * idxamp / 100;
            // Sigma shifts additively by sigmaChange·sigamp/100.
            var tmpSigma = sigma + sigmaChange * sigamp / 100;
            // A future is priced as the call price minus the put price at the same strike.
            if (isFuture)
            {
                m_BSMC.Init(tmpChg, strike,
                             interest, days,
                             baseCurrInterest, mult);
                double thcallprice = m_BSMC.CalcBSPrice(true, tmpSigma);
                double thputprice = m_BSMC.CalcBSPrice(false, tmpSigma);
                return thcallprice - thputprice;
            }
            else
            {
                m_BSMC.Init(tmpChg, strike,
                            interest, days,
                            baseCurrInterest, mult);
                return
                    m_BSMC.CalcBSPrice(iscall, tmpSigma);
            }
        }

        /// <summary>
        /// Calculates new BS (theoretical) price and greeks based on BSC engine
        /// </summary>
        /// <param name="baseChange">Base stock-Index move max (-10%...10%)</param>
        /// <param name="sigmaChange">Max Volatilty range (-100%..100%)</param>
        /// <param name="sigamp">Sigma amplifier</param>
        /// <param name="idxamp">Underlying Index amplifier</param>
        /// <param name="strike">Option strike price</param>
        /// <param name="days">Option current time to expiration</param>
        /// <param name="stkprice">Option underlying asset price</param>
        /// <param name="mult">Option ounderlying multiplier</param>
        /// <param name="iscall">Option is call</param>
        /// <param name="sigma">Implied sigma</param>
        /// <param name="interest">Local interest rate</param>
        /// <param name="baseCurrInterest">Base currency interest rate</param>
        /// <param name="isFuture">Is this security a future</param>
        /// <param name="delta">Delta Greek</param>
        /// <param name="theta">Theta Greek</param>
        /// <param name="omega">Omega Greek</param>
        /// <param name="gamma">Gamma Greek</param>
        /// <param name="vega">Vega Greek</param>
        /// <param name="rho">Rho Greek</param>
        /// <returns>New BS Price</returns>
        public double CalcBSPriceAndGreeks(double baseChange, double sigmaChange, double sigamp,
            double idxamp, double strike, double days, double stkprice,
            double mult, bool iscall, double sigma, double interest, double baseCurrInterest, bool isFuture,
            out double delta, out double theta, out double omega, out double gamma, out double vega, out double rho)
        {
            var tmpChg = stkprice + stkprice * baseChange * idxamp / 100;
            var tmpSigma = sigma + sigmaChange * sigamp / 100;
            if (isFuture)
            {
                double deltacall, ocall, gamcall, vegcall, thetacall, rhocall;
                double deltaput, oput, gamput, vegput, thetaput, rhoput;

                m_BSMC.Init(tmpChg, strike,
                             interest, days,
                             baseCurrInterest, mult);
               
                double thcallprice = m_BSMC.CalcBSPrice(true, tmpSigma,
                    out deltacall, out ocall, out gamcall, out vegcall, out thetacall, out rhocall);
                double thputprice = m_BSMC.CalcBSPrice(false, tmpSigma,
                    out deltaput, out oput, out gamput, out vegput, out thetaput, out rhoput);
                delta = deltacall - deltaput;
                // There is no omega for the synthetic future, so it is set to 0. The other greeks
                // are call minus put.
                omega = 0;
                gamma = gamcall - gamput;
                vega = vegcall - vegput;
                theta = thetacall - thetaput;
                rho = rhocall - rhoput;
                return thcallprice - thputprice;

            }
            else
            {
                m_BSMC.Init(tmpChg, strike,
                            interest, days,
                            baseCurrInterest, mult);
                return
                    m_BSMC.CalcBSPrice(iscall, tmpSigma, out delta, 
                    out omega, out gamma, out vega, out theta, out rho);
            }
        }

        /// <summary>
        /// Scenario 45 is taken from BSC with no change in underlying price or sigma
        /// </summary>
        /// <param name="isFuture">Is this security a future</param>
        /// <param name="mult">Option ounderlying multiplier</param>
        /// <param name="iscall">Option is call</param>
        /// <param name="strike">Option strike price</param>
        /// <param name="days">Option current time to expiration</param>
        /// <param name="stkprice">Option underlying asset price</param>
        /// <param name="sigma">Implied sigma</param>
        /// <param name="interest">Local interest rate</param>
        /// <param name="baseCurrInterest">Base currency interest rate</param>
        /// <returns>New BS Price</returns>
        private double CalcScenario45(bool isFuture, double mult, bool iscall, double strike, double days, double stkprice, double sigma, double interest, double baseCurrInterest)
        {
            if (isFuture)
            {
                // Uses the unmoved price and sigma, the base case.
                m_BSMC.Init(stkprice, strike, interest, days, baseCurrInterest, mult);
                double theoreticalCallPrice = m_BSMC.CalcBSPrice(true, sigma);
                double theoreticalPutPrice = m_BSMC.CalcBSPrice(false, sigma);
                return theoreticalCallPrice - theoreticalPutPrice;
            }
            else
            {
                m_BSMC.Init(stkprice, strike, interest, days, baseCurrInterest, mult);
                return m_BSMC.CalcBSPrice(iscall, sigma);
            }
        }

        /// <summary>
        /// Calculates new BS (theoretical) price for a scenario based on BSC engine
        /// </summary>
        /// <param name="scenarioNumber">Scenario number (not symbol order)</param>
        /// <param name="sigamp">Sigma amplifier</param>
        /// <param name="idxamp">Underlying Index amplifier</param>
        /// <param name="strike">Option strike price</param>
        /// <param name="days">Option current time to expiration</param>
        /// <param name="stkprice">Option underlying asset price</param>
        /// <param name="mult">Option ounderlying multiplier</param>
        /// <param name="iscall">Option is call</param>
        /// <param name="sigma">Implied sigma</param>
        /// <param name="interest">Local interest rate</param>
        /// <param name="baseCurrInterest">Base currency interest rate</param>
        /// <param name="isFuture">Is this security a future</param>
        /// <returns></returns>
        public double CalcScenario(int scenarioNumber,
            double sigamp,  double idxamp, double strike, double days, double stkprice,
            double mult, bool iscall, double sigma, double interest, double baseCurrInterest, bool isFuture, double scenarioMult)
        {
            // Numbers outside 1..ScenariosCount give a price of 0.
            if (scenarioNumber < 1 || scenarioNumber > ScenariosCount)
            {
                return 0;
            }
            if (scenarioNumber == 45)
            {
                // Scenario 45 returns the base price without applying scenarioMult.
                return CalcScenario45(isFuture, mult, iscall, strike,
                    days, stkprice, sigma, interest, baseCurrInterest);
            }

            double baseChange = 0;
            double baseSigma = 0;

            // Integer division steps the move every four scenarios: 1 and 2 give 0, 3 to 6 give
            // 0.1, 7 to 10 give 0.2, and so on.
            baseChange = 0.1d * ((scenarioNumber + 1) / 4);
            // The sign alternates in pairs. For example, 3 and 4 are positive and 5 and 6 are
            // negative; C# keeps the negative remainder for 1 and 2, which stay positive.
            if ((scenarioNumber -3 ) % 4 > 1)
            {
                baseChange = -baseChange;
            }
            // Odd scenarios raise volatility and even scenarios lower it. For example, scenario 5
            // is price -0.1 with sigma +1.
            baseSigma = scenarioNumber % 2 == 1 ? 1 : -1;

            // Special cases - we should have made this generic but 45 is too fixibale
            if (scenarioNumber == 43)
            {
                // Scenarios 43 and 44 are extreme moves of ±2 with no sigma step, but with the
                // implied sigma doubled.
                baseChange = 2;
                baseSigma = 0;
                sigma *= 2;
            }

            if (scenarioNumber == 44)
            {
                baseChange = -2;
                baseSigma = 0;
                sigma *= 2;
            }

            return scenarioMult * CalcBSPrice(baseChange, baseSigma, sigamp, idxamp, strike, days, stkprice,
                mult, iscall, sigma, interest, baseCurrInterest, isFuture);
        }
    }
    /// <summary>
    /// Holds one order for the cancel-all dialog. Rate and amount stay as the raw strings from the
    /// lookup.
    /// </summary>
    public class DelOrderInfo
    {
        public int accountId = 0;
        public int orderId = 0;
        public string symbol;
        public string name;
        public string order;
        public string suborder;
        public string rate;
        public string amount;
    }
}
