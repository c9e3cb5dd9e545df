namespace Solvelin.Ace.AccountProvider
{
    using System;
    using System.Linq;

    using Lanralin;
    using Lanralin.Core;

    public class TorenHolding : AceHolding
    {
        TorenAccountManager accountMgr;

        /// <summary>
        /// The manager is kept to get the rate factor used by AvgBuyRate.
        /// </summary>
        public TorenHolding(Item item, TorenAccountManager mgr) : base(item) { accountMgr = mgr; }
        public TorenHolding(Item item, TorenAccountManager mgr, AceHolding hold) : base(item, hold) { accountMgr = mgr; }

        public Ledger H = new Ledger("H"); // holding
        public Ledger A = new Ledger("A"); // holding for settlement date
        public Ledger R = new Ledger("R"); // counted on summary - waiting for transfer
        public Ledger B = new Ledger("B"); // blocked holding

        /// <summary>
        /// Derived from the ledgers; the setter does nothing, so values given by base code are
        /// dropped.
        /// </summary>
        public override double CurrentParVal
        {
            get
            {
                // Blocked par (ledger B) is left out of the current amount and is reported as open
                // sell orders.
                return H.ParVal + A.ParVal + R.ParVal;
            }

            set
            {
                // nothing 
            }
        }

        public override double MorningParVal
        {
            get 
            {
                // The morning amount leaves out ledger R, so R counts only in the current amount.
                return H.ParVal + A.ParVal;
            }

            set
            {
                // nothing 
            }
        }

        public override double AvgBuyRate
        {
            get 
            {
                // average of the H, A and R ledgers weighted by their par values
                double pv = this.CurrentParVal;
                // A zero total par gives 0 before dividing. Ledgers with no positive par or rate
                // add nothing, e.g. H 100 at 10 and A 300 at 20 give 17.5.
                if (pv == 0)
                    return 0;

                double avgrate = 0;
                if (H.ParVal > 0 && H.AvgRate > 0)
                    avgrate += H.AvgRate * H.ParVal / pv;

                if (A.ParVal > 0 && A.AvgRate > 0)
                    avgrate += A.AvgRate * A.ParVal / pv;

                if (R.ParVal > 0 && R.AvgRate > 0)
                    avgrate += R.AvgRate * R.ParVal / pv;

                if (avgrate == 0)
                    return 0;

                // no cents for ILS
                if (this.Item.Symbol == @"1")
                    return 1;

                // convert ILa with proper ratio
                double rateMult = this.accountMgr.GetRateMult(this.Item.Symbol);
                // The weighted rate is divided by the manager's factor for the symbol.
                avgrate = avgrate * (1.0 / rateMult);

                return avgrate; 
            }

            set
            {
                // nothing 
            }
        }

        public override double OpenSellOrdersParVal
        {
            get
            {
                return B.ParVal; 
            }

            set
            {
                // nothing 
            }
        }

        public double BlockedParVal { get { return B.ParVal; } }

        /// <summary>
        /// this method helps calculate average of a joint ledger from 2 ledgers
        /// </summary>
        /// <param name="creditdebit">credit amount in l1</param>
        /// <param name="avgvalue">credit value in l1</param>
        /// <param name="cdAdd">credit amount in l2</param>
        /// <param name="valueAdd">credit value in l2</param>
        /// <returns>average amount for joint ledger</returns>
        private static double CalcAvgValue(double creditdebit, double avgvalue, double cdAdd, double valueAdd)
        {
        	// Rules for merging two signed amounts with their total values. NaN means the merge
        	// has no meaningful value, and the caller logs it and sets the rate to 0.
        	var result = double.NaN;
        	var credit = creditdebit + cdAdd;

			// another sum, no change by added value.
            if (cdAdd == 0)
                return avgvalue;


            // another sum that turns to zero after adding it to a credit sum
			if (credit == 0)
				return 0;

			// the first sum is zero
			if (creditdebit == 0)
				return valueAdd;

			// the added sum has the save direction as the sum we add to
			if ((cdAdd > 0 && creditdebit > 0) || (cdAdd < 0 && creditdebit < 0))
            {
                // Same sign: the values add, e.g. 100 at value 1000 plus 50 at 600 gives 1600.
                return avgvalue + valueAdd;
            }

			// the added sum crosses the 0 to the other direction
			// there are 2 option the number crosses and ends in the same direction - take the avg of the remained negative part 
			// of the avgnumber, otherwise - No value;
			if ((cdAdd < 0 && credit > 0) || (cdAdd > 0 && credit < 0))
			{
				// Reached when the total ends on the side of the first amount; the kept share of
				// the first value is its remaining fraction.
				if ((credit > 0 && creditdebit <= 0) || (credit < 0 && creditdebit >= 0))
                {
                    // the crossing is the other way around
                    return double.NaN;
                }

                // what is left + 1/remained relative part of avgvalue
                if (creditdebit == 0) // not suppose to happen
					return double.NaN;

                // E.g. 100 with value 1000 plus -40 gives 60, so the value is 1000*60/100 = 600,
                // rounded to cents.
                result = System.Math.Round(avgvalue * credit / creditdebit, 2);
            }

            // adding a zero sum has no affect
            if (cdAdd == 0)
				return double.NaN;

			// adding the remeaning value to the left sum works if it has the same value and added sum have distinct directions
			if ((creditdebit > 0 && credit < 0 && cdAdd < 0) ||
				(creditdebit < 0 && credit > 0 && cdAdd > 0))
			{
				// When the added amount overshoots zero, the value is the added value scaled by
				// the part left beyond zero.
				result = System.Math.Round(valueAdd * credit / cdAdd, 2);
			}

			// else what? everything else is wrong so alert.
			return result;
        } //CalcAvgValue

        /// <summary>
        /// creates a new Ledger by "adding together" ledgers
        /// </summary>
        public static Ledger CombineLedgers(Ledger l1, Ledger l2)
        {
            // The type label just joins both labels, e.g. "H" and "A" give "HA".
            Ledger res = new Ledger(l1.TypeZ + l2.TypeZ);
            res.ParVal = l1.ParVal + l2.ParVal;

            // line represent whole sum avgvalue right to the par sum, so sum in given number avg number left = sum
            double par1 = l1.ParVal;
            double val1 = l1.AvgRate * par1;
            double par2 = l2.ParVal;
            double val2 = l2.AvgRate * par2;
            double resvalue = CalcAvgValue(par1, val1, par2, val2);
            if (double.IsNaN(resvalue))
            {
                Logger.WriteError("CombineLedgers error CalcAvgValue({0},{1},{2},{3})", par1, val1, par2, val2);
                res.AvgRate = 0;
            }
            else
            {
                // A zero combined par gets rate 0 instead of dividing by zero.
                if (res.ParVal == 0.0)
                    res.AvgRate = 0.0;
                else
                    res.AvgRate = resvalue / res.ParVal;
            }

            return res;
        } //CombineLedgers

        public class Ledger
        {
            public readonly string TypeZ;
            public double ParVal;
            public double AvgRate;

            public Ledger(string typeZ) { this.TypeZ = typeZ; }
        } //Ledger
    } //class
} //ns
