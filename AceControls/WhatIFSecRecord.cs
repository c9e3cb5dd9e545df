/*
 * Extends a portfolio record for what-if analysis. The caller sets the public nullable inputs
 * (underlying price, days, volatility, interest rates, scenario amplitudes and delta multiplier),
 * and those inputs drive the MarginsComputations pricing, greek and scenario calls. Each of these
 * properties reads its input with .Value, so it throws InvalidOperationException if the input is
 * still null. A record whose derivatives chain is non-empty acts as an aggregate: it sums its
 * children's greeks, market value and value at expiration. It returns the scenario list that
 * CalculateMargin builds from the children, so CalculateMargin must run first for that list to be
 * filled. Strike, multiplier and call flag are fetched once and cached.
 */
using System;
using CoreClient = Lanralin.CoreClient;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Lanralin.Core;

namespace Solvelin.Ace.UI
{
    public class WhatIFSecRecord : SecRecord
    {
        /// <summary>
        /// Caller-supplied inputs. Properties that use them read .Value directly, so they must be
        /// set before those properties are read.
        /// </summary>
        public double? m_Sigamp, m_Idxamp, m_UnderlyingAssetPrice, m_Days, m_Sigma, m_Interest, m_BaseCurrInterest, m_DeltaMult;

        private MarginsComputations m_MC = new MarginsComputations();
        private Field m_BSPreludeIsCallField = null;
        private Field m_ComodityMultField = null;
        private Field m_StrikePriceField = null;
        private double? m_StrikePrice = null;
        private bool? m_IsCall = null;
        private double? m_Mult = null;
        /// <summary>
        /// Scratch outputs of CalcBSPriceAndGreeks. Each greek property overwrites all six and
        /// reads only its own.
        /// </summary>
        private double delta, theta, omega, gamma, vega, rho;

        /// <summary>
        /// Per-scenario totals for an aggregate record. They are filled only by CalculateMargin and
        /// returned by Scenarios when the derivatives chain is non-empty.
        /// </summary>
        private List<decimal> m_Scenarios = new List<decimal>();

        public WhatIFSecRecord(SecRecord sr)
            : base(sr.AceHoldings)
        {
            m_ComodityMultField = CoreClient.CoreClient.Instance.GetField("underlying_mult");
            m_BSPreludeIsCallField = CoreClient.CoreClient.Instance.GetField("IsCall");
            m_StrikePriceField = CoreClient.CoreClient.Instance.GetField("exercise_price_nominal");
        }

        public double StrikePrice
        {
            get
            {
                if (!m_StrikePrice.HasValue)
                {
                    m_StrikePrice = PortfolioDataGridViewBase.GetDouble(SecItem, m_StrikePriceField.Symbol, null);
                }
                return m_StrikePrice.Value;
            }
        }

        public bool IsCall
        {
            get
            {
                // A failed parse returns false without caching, so the next access asks for the
                // data again.
                if (!m_IsCall.HasValue)
                {
                    bool returnet;
                    if (bool.TryParse(Convert.ToString(CoreClient.CoreClient.Instance.GetData(SecItem.Symbol, "IsCall")), out returnet))
                    {
                        m_IsCall = returnet;
                    }
                    else
                    {
                        return false;
                    }
                }
                return m_IsCall.Value;
            }
        }

        public double Mult
        {
            get
            {
                if (!m_Mult.HasValue)
                {
                    m_Mult = PortfolioDataGridViewBase.GetDouble(SecItem, m_ComodityMultField.Symbol, null);
                }
                return m_Mult.Value;
            }
        }


        public override decimal TheoreticalPrice
        {
            get
            {
                // Other item types are not priced and report 0. A NaN result from the pricing call
                // is also reported as 0.
                if (ItemType != ItemType.Option && ItemType != ItemType.Future)
                {
                    return 0;
                }
                bool fut = (SecItem.ItemType == ItemType.Future);

                double price = m_MC.CalcBSPrice(0, 0, 0, 0, StrikePrice, m_Days.Value, m_UnderlyingAssetPrice.Value, Mult, IsCall, m_Sigma.Value, m_Interest.Value, m_BaseCurrInterest.Value, fut);
                return Convert.ToDecimal(double.IsNaN(price) ? 0 : price);
            }
        }

        public override decimal Delta
        {
            get
            {
                // An aggregate record sums its children and ignores its own pricing inputs.
                if (DerivativesChainForUnderlyingAsset.Count > 0)
                    return DerivativesChainForUnderlyingAsset.Sum(x => x.Delta);

                if (ItemType != ItemType.Option && ItemType != ItemType.Future)
                {
                    return 0;
                }

                bool fut = (SecItem.ItemType == ItemType.Future);
                
                m_MC.CalcBSPriceAndGreeks(0, 0, 0, 0, StrikePrice, m_Days.Value, m_UnderlyingAssetPrice.Value, Mult, IsCall, m_Sigma.Value, m_Interest.Value, m_BaseCurrInterest.Value, fut, out delta, out theta, out omega, out gamma, out vega, out rho);

                double d = !double.IsNaN(delta) ? delta : 0;
                // Delta is scaled once by m_DeltaMult, and gamma below is scaled twice since it is
                // second order in the underlying.
                var ddd = (d * m_DeltaMult);
                return Convert.ToDecimal(ddd) * Position;
            }
        }

        public override decimal Gamma
        {
            get
            {
                if (DerivativesChainForUnderlyingAsset.Count > 0)
                    return DerivativesChainForUnderlyingAsset.Sum(x => x.Gamma);

                if (ItemType != ItemType.Option && ItemType != ItemType.Future)
                {
                    return 0;
                }

                bool fut = (SecItem.ItemType == ItemType.Future);

                // Gamma is recomputed from scratch with every greek. A NaN result counts as 0
                // before scaling by the position.
                m_MC.CalcBSPriceAndGreeks(0, 0, 0, 0, StrikePrice, m_Days.Value, m_UnderlyingAssetPrice.Value, Mult, IsCall, m_Sigma.Value, m_Interest.Value, m_BaseCurrInterest.Value, fut, out delta, out theta, out omega, out gamma, out vega, out rho);

                double d = !double.IsNaN(gamma) ? gamma : 0;
                var ddd = (d * m_DeltaMult) * m_DeltaMult;
                return Convert.ToDecimal(ddd) * Position;
            }
        }

        public override decimal Vega
        {
            get
            {
                if (DerivativesChainForUnderlyingAsset.Count > 0)
                    return DerivativesChainForUnderlyingAsset.Sum(x => x.Vega);

                if (ItemType != ItemType.Option && ItemType != ItemType.Future)
                {
                    return 0;
                }

                bool fut = (SecItem.ItemType == ItemType.Future);

                m_MC.CalcBSPriceAndGreeks(0, 0, 0, 0, StrikePrice, m_Days.Value, m_UnderlyingAssetPrice.Value, Mult, IsCall, m_Sigma.Value, m_Interest.Value, m_BaseCurrInterest.Value, fut, out delta, out theta, out omega, out gamma, out vega, out rho);

                double d = !double.IsNaN(vega) ? vega : 0;
                return Convert.ToDecimal(d) * Position;
            }
        }


        public decimal PriceAtExpiration
        {
            get
            {
                if (ItemType == ItemType.Option)
                {
                    // Intrinsic value times the multiplier. For a call with underlying 110, strike
                    // 100 and Mult 1 this is 10, and for the same inputs as a put it is 0. If
                    // m_UnderlyingAssetPrice is null, the lifted comparison is false and the
                    // result is 0.
                    if (IsCall)
                    {
                        if ((m_UnderlyingAssetPrice > StrikePrice))
                            return Convert.ToDecimal((m_UnderlyingAssetPrice - StrikePrice) * Mult);
                        else
                            return 0;
                    }
                    else
                    {
                        if ((m_UnderlyingAssetPrice < StrikePrice))
                            return Convert.ToDecimal((StrikePrice - m_UnderlyingAssetPrice) * Mult);
                        else
                            return 0;
                    }
                }
                else if (ItemType == ItemType.Future)
                {
                    return TheoreticalPrice;
                }
                return 0;
            }
        }


        public decimal ValueAtExpiration
        {
            get
            {
                // Each child must be a WhatIFSecRecord, or the cast throws InvalidCastException.
                if (DerivativesChainForUnderlyingAsset.Count > 0)
                    return DerivativesChainForUnderlyingAsset.Sum(x => ((WhatIFSecRecord)x).ValueAtExpiration);
                return Position * PriceAtExpiration;
            }
        }

        public override List<decimal> Scenarios
        {
            get
            {
                // For an aggregate this is the list from the last CalculateMargin call, and it is
                // empty before that call.
                if (DerivativesChainForUnderlyingAsset.Count > 0)
                {
                    return m_Scenarios;
                }
                if (ItemType == ItemType.Option || ItemType == ItemType.Future)
                {
                    List<decimal> returned = new List<decimal>(45);
                    // Builds scenarios 1 through 44 on every access. Scenarios 43 and 44 pass 0.35
                    // as the last argument instead of 1. Item types other than option or future
                    // get null.
                    for (int Scn = 1; Scn <= 44; Scn++)
                    {
                        double d = m_MC.CalcScenario(Scn, m_Sigamp.Value, m_Idxamp.Value, StrikePrice, m_Days.Value, m_UnderlyingAssetPrice.Value, Mult, IsCall, m_Sigma.Value, m_Interest.Value, m_BaseCurrInterest.Value, SecItem.ItemType == ItemType.Future, ((Scn == 43 || Scn == 44) ? 0.35 : 1));
                        returned.Add(Convert.ToDecimal(double.IsNaN(d) ? 0 : d));
                    }
                    return returned;
                }
                return null;
            }
        }


        public void CalculateMargin(bool Ignore43_44)
        {
            // A local list of 1000 zero slots into which each child's position-weighted scenario
            // values are added slot by slot. It is later trimmed to the length taken from the last
            // child.
            List<decimal> m_Scenarios = new List<decimal>(Enumerable.Repeat<decimal>(0,1000));
            int curPos = 0;
            // Locking the chain's SyncRoot keeps the chain from changing through code that locks
            // the same object while it is enumerated.
            lock (((ICollection)DerivativesChainForUnderlyingAsset).SyncRoot)
            {
                foreach (var derv in DerivativesChainForUnderlyingAsset)
                {
                    // Takes the first 42 scenarios when Ignore43_44 is set, otherwise 44. Every
                    // child must return a non-null Scenarios list.
                    List<decimal> derScn = ((WhatIFSecRecord)derv).Scenarios.Take(Ignore43_44 ? 42 : 44).ToList();
                    curPos = derScn.Count;
                    for (int scn = 0; scn < derScn.Count; scn++)
                    {
                        m_Scenarios[scn] += (derv.Position * derScn[scn]);
                    }
                    this.m_Scenarios = m_Scenarios.ToList();
                }

                m_Scenarios = new List<decimal>(m_Scenarios.Take(curPos));
                this.m_Scenarios = new List<decimal>(this.m_Scenarios.Take(curPos));


                // With no children, or children with no scenarios, the margin is 0.
                if (m_Scenarios.Count == 0)
                {
                    Margin = 0;
                    return;
                }

                //Include in margin the current price
                decimal curVal = Math.Min(0, MarketValue);
                decimal min43_44val = m_Scenarios.Min() < 0 ? m_Scenarios.Min() : 0;
                Margin = Math.Max(Math.Abs(curVal), Math.Abs(min43_44val));
            }
        }
        public override decimal MarketValue
        {
            get
            {
                // An aggregate reports the sum of its children's market values instead of its own.
                if (DerivativesChainForUnderlyingAsset.Count > 0)
                    return DerivativesChainForUnderlyingAsset.Sum(x => x.MarketValue);

                return base.MarketValue;
            }
        }

    }
}
