/*
 * Wraps a trade-info record together with a trade ordinal and exposes its fields as read-only
 * properties for table display. Two comparers order rows by trade time. TradeRowTimeComparer
 * breaks ties by the ordinal and TradeRowDoubleComparer does not.
 */
using System;
using System.Collections.Generic;
using Lanralin.Core;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// A row in the Trades table. Its idea is to hold TradeInfoEx information,
    /// plus the trade number of that day (because that information isn't found on ist own).
    /// </summary>
	public class TradeRow {
		Lanralin.Core.TradeInfoEx m_TradeInfo;
		/// <summary>
		/// The ordinal that TradeRowTimeComparer uses to order trades sharing the same time.
		/// </summary>
		int m_LastTrade;

		public TradeRow(Lanralin.Core.TradeInfoEx ti, int lastTrade) {
			this.m_LastTrade = lastTrade;
			this.m_TradeInfo = ti;
		}

		public Lanralin.Core.TradeInfoEx TradeInfo {
			get { return m_TradeInfo; }
		}

		public int LastTrade {
			get { return m_LastTrade; }
		}

		public DateTime TradeTime {
			get { return m_TradeInfo.Time; }
		}

		public double Rate {
			get { return m_TradeInfo.Rate; }
		}

		public double TradeVolume {
			get { return m_TradeInfo.Volume; }
		}

		public double TradeExVolume {
			get { return m_TradeInfo.ExVolume; }
		}

		public double RateChange {
			get { return m_TradeInfo.RateChange; }
		}

		public double PrevRateChange {
			get { return m_TradeInfo.PrevRateChange; }
		}

		public int Trades {
			get { return m_TradeInfo.Trades; }
		}

		public TradeStage TradeStage {
			get { return m_TradeInfo.TradeStage; }
		}

		/// <summary>
		/// Block takes precedence over Jumbo, so a trade flagged as both shows "B"; a trade with
		/// neither flag shows an empty string.
		/// </summary>
		public string SpecialTradeCode {
			get {
				if ( m_TradeInfo.Block)
					return "B";
				if ( m_TradeInfo.Jumbo)
					return "J";

				return "";
			}
		}
	}

    /// <summary>
    /// Sort trades by time
    /// </summary>
	public class TradeRowTimeComparer : IComparer<TradeRow> {
		public TradeRowTimeComparer() {
		}

		/// <summary>
		/// Null rows sort before any row. Equal times fall back to LastTrade, so two trades at the
		/// same time with LastTrade 3 and 5 sort 3 first.
		/// </summary>
		public int Compare(TradeRow x, TradeRow y) {
			if ( x == null ) {
				if ( y == null )
					return 0;
				else 
					return -1;
			} else if ( y == null )
				return 1;

			if ( x.TradeTime > y.TradeTime)
				return 1;

			if ( x.TradeTime < y.TradeTime)
				return -1;

			if ( x.LastTrade > y.LastTrade )
				return 1;

			if ( x.LastTrade < y.LastTrade )
				return -1;

			return 0;
		}
	}

    /// <summary>
    /// Sort trades by time
    /// </summary>
    public class TradeRowDoubleComparer : IComparer<TradeRow>
    {
        /// <summary>
        /// Rows with equal TradeTime compare as equal, which leaves their relative order to the
        /// sorting routine.
        /// </summary>
        public int Compare(TradeRow x, TradeRow y)
        {
            if (x == null)
            {
                if (y == null)
                    return 0;
                else
                    return -1;
            }
            else if (y == null)
                return 1;

            if (x.TradeTime > y.TradeTime)
                return 1;

            if (x.TradeTime < y.TradeTime)
                return -1;

            return 0;
        }
    }
}
