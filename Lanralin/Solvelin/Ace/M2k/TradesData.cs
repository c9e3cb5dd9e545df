/*
 * Plain container of public fields for a security code's time, rates, bid, ask, deal counts and
 * volumes, with no logic.
 */
using System;

namespace Solvelin.Ace.M2k
{
	public class TradesData
	{
		public DateTime Time;
		public int Seccode;
		public double Rate;
		public double Bid;
		public double Ask;
		public int Deals;
		public double DealVol;
		public double DealExVol;
		public double RateChange;
		public double PrevRateChange;
		public int Jumbo;
		public int TradeStage;
	}
}
