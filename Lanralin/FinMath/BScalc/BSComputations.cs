/*
 * Prices European options in the Black-Scholes model, with a continuous yield that lowers the
 * stock, and derives greeks, implied volatility, implied stock price, parity, premium and yield
 * figures. Init must run first. It turns annual effective rates into continuous ones and caches
 * the discounted stock Sr, the discounted strike exprtx and the log term logsxrt, which the
 * pricing methods read. When Init leaves the strike at zero, CalcBSPrice returns NaN and the
 * implied-volatility methods return 0. Prices passed in and returned are totals for Mult units,
 * while the cached values are per unit. CalcFuturePrice uses only its own arguments.
 */
using System;
namespace Lanralin.FinMath.BScalc
{
	public class BSComputations
	{
		/// <summary>
		/// t is years to expiry, r and baser are continuously compounded rates, Stock is the spot,
		/// X the strike and Mult the factor that scales per-unit values to totals.
		/// </summary>
		private double t,r,baser,Stock,Mult,X;
		/// <summary>
		/// Caches filled by Init: qt = sqrt(t), rt = r·t, Sr = Stock·e^(−baser·t), logsxrt =
		/// ln(Sr/X) + r·t and exprtx = X·e^(−r·t).
		/// </summary>
		private double qt,rt,logsxrt,exprtx,Sr;
		
		public void Init(double stkprice, double strike, double irate, double days, double baseIrate, double mult)
		{
			Mult = mult;
			// Years use a 365-day count, and ln(1+rate) turns an annual effective rate into a
			// continuous one: days 73 and irate 0.05 give t = 0.2 and r ≈ 0.0488.
			t = days / 365;
			r = Math.Log(1 + irate);
			baser = Math.Log(1 + baseIrate);

			Stock = stkprice;
			X	  = strike;
			// A non-positive strike or stock, or t up to 0.001 (about 0.37 days), zeroes X as the
			// invalid marker and leaves the caches from any earlier Init as they were.
			if (X <= 0 || stkprice <= 0 || t <= 0.001)
			{
				X = 0;
				return;
			}
			
			qt = Math.Sqrt(t);
			rt = r * t;
			
			// baser acts as a continuous yield that lowers the stock, so Sr rather than Stock
			// enters the pricing formulas.
			Sr = Stock * Math.Exp(-baser * t);
			logsxrt = Math.Log(Sr/X) + rt;
			exprtx = Math.Exp(-rt) * X;
		}

		/// <summary>
		/// Same as the six-argument form with a zero base rate, which makes Sr equal the stock
		/// price.
		/// </summary>
		public void Init(double stkprice, double strike, double interest, double days, double mult)
		{
			Init(stkprice, strike, interest, days, 0, mult);
		}


		/// <summary>
		/// Returns the Mult-scaled price and fills the greeks from the cached Init values. Outputs
		/// stay NaN when X is zero or the price is at or below −0.0001. omega is the elasticity
		/// Nd1·Sr/option, a ratio left unscaled. vega and rho are per one percentage point, and
		/// theta is per year.
		/// </summary>
		public double CalcBSPrice(bool iscall, double sigma, out double delta, out double omega, out double gamma, out double vega, out double theta, out double rho)
		{
			delta = omega = gamma = vega = theta = rho = double.NaN;
			
			if (X <= 0)
			{
				return double.NaN;
			}

			// The floor keeps vt above zero so d1 can divide by it.
			if (sigma < 0.0001) sigma = 0.0001;
			
			double vt = sigma * qt;
			double d1 = logsxrt/vt + 0.5 * vt;
			double d2 = d1 - vt;

			double option, Nd1, Nd2;
			if (iscall)
			{
				Nd1 = nd(d1);
				Nd2 = nd(d2);
			}
			else
			{
				// For puts the negated N(−d) terms turn the shared line below into exprtx·N(−d2) −
				// Sr·N(−d1), and delta becomes −N(−d1).
				Nd1 = -nd(-d1);
				Nd2 = -nd(-d2);
			}
			option = Sr * Nd1 - exprtx * Nd2;

			if (option <= -0.0001)
			{
				return double.NaN;
			}
			
			// Values from −0.0001 up to 0 count as rounding noise and yield a zero price with zero
			// greeks.
			if (option <= 0)
			{
				delta = omega = gamma = vega = theta = rho = 0;
				return 0;
			}

			delta = Nd1;
			omega = Nd1 * Sr / option;

			double Ntagd1 = Ntag(d1);
			gamma = Ntagd1 / (Sr * vt);
			vega = Ntagd1 * Sr * qt / 100;
			theta = -Ntagd1 * Sr *sigma / (2 *qt) - r * exprtx * Nd2;
			rho = t * exprtx * Nd2 / 100.0;
			
			//Adjust total greeks by mult factor
			delta = delta * Mult;
			gamma = gamma * Mult;
			vega = vega * Mult;
			theta = theta * Mult;
			rho = rho * Mult;
			return option * Mult;
		}
		
		/// <summary>
		/// Price only; the greeks are computed and discarded.
		/// </summary>
		public double CalcBSPrice(bool iscall, double sigma)
		{
			double delta, omega, gamma, vega, theta, rho;
			return CalcBSPrice(iscall, sigma, out delta, out omega, out gamma, out vega, out theta, out rho);
		}

		/// <summary>
		/// according to Jackson & Staunton p. 25/26 
		/// </summary>
		/// <param name="putprice">price of a Put opt</param>
		/// <returns>implied volatility(sigma)</returns>
		private double CalcPutImpliedVolatility(double putprice)
		{
			// Newton iteration on sigma from 0.35, at most 15 steps, until the model put is within
			// 0.0005 of putprice. A return of 0 means failure: no valid Init, a NaN price, a price
			// at or below exprtx − Sr, sigma leaving (0.0001, 100], a vega under 1E-10 or no
			// convergence.
			if (X <= 0 || Double.IsNaN(putprice)) 
				return 0;	

			if (exprtx - Sr >= putprice)
				return 0;
			
			double sigma = 0.35; //initial guess
			
			for (int iter = 0; iter < 15; iter++)
			{
				if (sigma <= 0.0001 || sigma > 100)
				{
					return 0;
				}
				
				double vt = sigma * qt;
				double d1 = logsxrt/vt + 0.5 * vt;
				double d2 = d1 - vt;
				double bsprice = exprtx * nd(-d2) - Sr * nd(-d1);

				double diff  = putprice - bsprice;
				
				if (Math.Abs(diff) < 0.0005)
				{
					return sigma;
				}

				// Vega per unit of sigma; each step adds the price gap divided by it.
				double new_vega = 0.39894228 * Sr * qt * Math.Exp(-d1*d1/2);
				
				if (Math.Abs(new_vega) < 1E-10)
				{
					return 0;
				}

				sigma += diff/new_vega;
			}
			
			return 0;
		}

		/// <summary>
		/// Call counterpart of the put search, with the same start, limits and 0 failure value; the
		/// lower bound here is Sr − exprtx.
		/// </summary>
		private double CalcCallImpliedVolatility(double callprice)
		{
			if (X <= 0 || Double.IsNaN(callprice)) 
				return 0.0;

			if (Sr - exprtx >= callprice)
				return 0;		

			double sigma = 0.35; //initial guess
			for (int iter = 0; iter < 15; iter++)
			{
				if (sigma <= 0.0001 || sigma > 100)
				{
					return 0;
				}

				double vt = sigma * qt;
				double d1 = logsxrt/vt + 0.5 * vt;
				double d2 = d1 - vt;
				double bsprice = Sr * nd(d1) - exprtx * nd(d2);
				double diff  = callprice - bsprice;

				if (Math.Abs(diff) < 0.0005)
				{
					return sigma;
				}

				double new_vega = 0.39894228 * Sr * qt * Math.Exp(-d1*d1/2);
				if (Math.Abs(new_vega) < 1E-10)
				{
					return 0.0;
				}

				sigma += diff/new_vega;
			}
			
			return 0;				
		}

		/// <summary>
		/// Prices arrive Mult-scaled while the searches work per unit: 250 with Mult 100 is
		/// searched as 2.5.
		/// </summary>
		public double CalcImpliedVolatility(bool iscall, double price)
		{
			price /= Mult;
			if(iscall)
				return CalcCallImpliedVolatility(price);

			return CalcPutImpliedVolatility(price);
		}

		/// <summary>
		/// Newton search for the spot at which the Mult-scaled model price equals price, using the
		/// Mult-scaled delta as slope. Returns 0 on bad input, on a delta under 0.00001 or when 20
		/// steps find no match.
		/// </summary>
		public double CalcImpliedStockPrice(bool iscall, double price, double sigma)
		{
            if (price <= 0 || Double.IsNaN(price) || sigma <= 0.0 || double.IsNaN(sigma))
            {
                return 0.0;
            }

			// Start at strike plus the per-unit premium for calls, minus it for puts.
			double Snew = X + price / Mult;	// initial guess
			
			if (!iscall)
			{
				Snew = X - price / Mult;
			}
                      
			for (int iter = 0; iter < 20; iter++)
			{	
				double delta, omega, gamma, vega, theta, rho, optprice;

				// The trial stock temporarily replaces the cached Sr terms so CalcBSPrice can be
				// reused, and the Init values are restored before the next step.
				double Sr0 = Sr;
				double logsxrt0 = logsxrt;
				double exprtx0 = exprtx;

				Sr = Snew;
				logsxrt = Math.Log(Sr/X) + rt;
				exprtx = Math.Exp(-rt) * X;
				optprice = CalcBSPrice(iscall, sigma, out delta, out omega, out gamma, out vega, out theta, out rho);
				Sr = Sr0;
				logsxrt = logsxrt0;
				exprtx = exprtx0;
				if (Math.Abs(price - optprice) < 0.000001)
				{
					// The search runs on the yield-adjusted stock, so multiplying by e^(baser·t)
					// gives back the spot.
					return (Snew * Math.Exp(baser * t));
				}
				
				if (Math.Abs(delta) < 0.00001)
				{
					return 0;
				}
				Snew = Snew - (optprice - price) / delta;

			}
			return 0;
		}

		/// <summary>
		/// Put-call parity in totals: from the other type's price, a call is put + Mult·(Sr −
		/// exprtx) and a put is call minus that amount.
		/// </summary>
		public double CalcCallPutParity(double parityOptPrice, bool iscall)
		{
			if (Double.IsNaN(parityOptPrice))
			{
				return Double.NaN;
			}

			if (iscall)
				return parityOptPrice + (Sr - exprtx) * Mult;
			else
				return parityOptPrice - (Sr - exprtx) * Mult;
		}

		/// <summary>
		/// Outputs are filled only for a call with both prices present; for puts every output stays
		/// NaN.
		/// </summary>
		public void CalcSynthetic(bool isCall, double price, double parityOptPrice, 
			out double cashFlow, out double syntheticContract, out double syntheticCurrent,
			out double opsyir, out double opsyyr)
		{
			cashFlow = syntheticContract = syntheticCurrent = double.NaN;
			opsyir = opsyyr = double.NaN;

			
			if (isCall && !double.IsNaN(parityOptPrice) && !Double.IsNaN(price))
			{
				cashFlow = parityOptPrice - price;
				// The per-unit gap between the parity-derived and given prices is carried forward
				// by e^(r·t) and subtracted from the strike to give a synthetic forward price.
				syntheticContract = X - cashFlow/Mult * Math.Exp(rt);
				// syntheticCurrent discounts that forward by the rate difference r − baser over t.
				syntheticCurrent = syntheticContract / Math.Exp((r-baser) * t);
				// opsyir is the simple return of the forward over Sr, and opsyyr is that return
				// compounded to a yearly rate.
				opsyir = syntheticContract/Sr - 1;
				try
				{
					opsyyr = Math.Pow(syntheticContract/Sr, 1/t) - 1;
				}
				catch
				{
				}

			}
		}
		
		/// <summary>
		/// The local t shadows the field. Future = mult·cmdPrice·(1+iRate)^t /
		/// (1+baseCurrInterest)^t, so cmdPrice 100, mult 1, iRate 0.05, a zero base rate and 365
		/// days give 105.
		/// </summary>
		public double CalcFuturePrice(double price, double cmdPrice, double iRate, double baseCurrInterest, double days, 
			double mult, out double impliedIrate, out double impliedCmdPrice)
		{

			double lanralinFuturePrice;
			impliedCmdPrice = impliedIrate = lanralinFuturePrice = double.NaN;
			
		
			try
			{
				// Non-positive days become one day so 1/t stays finite; a near-zero mult becomes
				// 1.
				if (days <= 0.0)
					days = 1;
				if (mult <= 0.0000000001)
					mult = 1;
				

				double t = days/365.0;
				double nMultiplyback = Math.Pow(1 + baseCurrInterest, t);
				double tmpInline = (mult * cmdPrice) /nMultiplyback;
				double iRateAdd = Math.Pow(1 + iRate, t);
				lanralinFuturePrice = tmpInline * iRateAdd;
				// With a market price of 106 in that example, impliedIrate = 106/100 − 1 = 0.06
				// and impliedCmdPrice = 100·106/105 ≈ 100.95; both stay NaN when either price is
				// zero.
				if (price != 0 && lanralinFuturePrice != 0)
				{
					//Implied Interest Rate
					impliedIrate = Math.Pow((price)/(tmpInline), (1/t)) -1;
					//Implied Cmd Price
					impliedCmdPrice = cmdPrice * (price/lanralinFuturePrice);
				}

			}
			catch(Exception)
			{
			}
			return lanralinFuturePrice;
		}
		
		private static double sqrt1over2pi = Math.Sqrt(1.0/(2*Math.PI));

		/// <summary>
		/// The pricing formulas use this as the cumulative normal N(x): the polynomial in k is
		/// evaluated for |x|, and negative inputs take 1 − n by symmetry.
		/// </summary>
		private static double nd(double x)
		{
			bool sign = x < 0;
			if (sign) x = -x;

			double k = 1 / (1 + 0.2316419 * x);
			double n = 1 - k * (0.319381530  - 0.356563782 * k +  
				1.781477937 * k*k - 1.821255978 * k*k*k + 1.330274429*k*k*k*k)
				* Math.Exp(-x*x/2) * sqrt1over2pi;

			if (sign) n = 1 - n;

			return n;
		}

		/// <summary>
		/// Standard normal density, used for gamma, vega and theta.
		/// </summary>
		private static double Ntag(double x)
		{
			return (sqrt1over2pi * Math.Exp(-x*x/2));
		}

		/// <summary>
		/// Percent move the stock needs to break even at expiry. A call with X 100, price 500, Mult
		/// 100 and Sr 100 gives (100 + 5)/100 − 1 = 0.05; a put gives (p + Sr)/X − 1.
		/// </summary>
		public double CalcPremia(bool isCall, double price)
		{
			if (Mult == 0)
				return double.NaN;
			
			if (isCall)
			{
				if (Sr == 0)
				{
					return double.NaN;
				}
				else
				{
					return (Mult * X + price) / (Sr * Mult) - 1;
				}
			}
			else
			{
				if (X == 0)
				{
					return double.NaN;
				}
				else
				{
					return (price + Sr * Mult) / (X * Mult) - 1;
				}
			}
		}

		/// <summary>
		/// Call premium computed on the undiscounted Stock instead of Sr.
		/// </summary>
		public double CalcWarrantPremia(double price)
		{
			if (Stock == 0 || Mult == 0)
				return double.NaN;
			
			return (price + X * Mult) / (Stock * Mult) - 1;
		}
		
		/// <summary>
		/// Intrinsic value against the discounted strike, scaled by Mult and not floored at zero;
		/// price only gates NaN and is otherwise unused.
		/// </summary>
		public double CalcNaiveValue(bool isCall, double price)
		{
			if (price == 0 || double.IsNaN(price))
			{
				return double.NaN;
			}

			return isCall ? Mult * (Sr - exprtx) : Mult * (exprtx - Sr);
		}
		
		/// <summary>
		/// Warrant form uses the undiscounted Stock.
		/// </summary>
		public double CalcWarrantNaiveValue(double price)
		{
			if (price == 0 || double.IsNaN(price))
			{
				return double.NaN;
			}

			return Mult * (Stock - exprtx);
		}
		

		
		/// <summary>
		/// For a call, the annual rate at which Sr − p grows to X: X 100, Sr 100, p 5 and t 0.5
		/// give (100/95)^2 − 1 ≈ 0.108. Puts always return 0.
		/// </summary>
		public double CalcBalanceYield(bool isCall, double price)
		{
			if (Mult == 0 || t == 0)
			{
				return double.NaN;
			}
			
			if (isCall)
			{
				double	p = price / Mult; 

				return Sr != p ? Math.Pow(X / (Sr - p), 1 / t) - 1 : double.NaN;

			}
			
			return 0;
		}

		
		/// <summary>
		/// Same as the call case of CalcBalanceYield, with Stock in place of Sr.
		/// </summary>
		public double CalcWarrantBalanceYield(double price)
		{
			if (Mult == 0 || t == 0)
			{
				return double.NaN;
			}
			
			
			double p = price / Mult;

			return Stock != p ? Math.Pow(X / (Stock - p), 1 / t) - 1 : double.NaN;

		}

		
		
	}
}
