/*
 * One traded item placed on a curve, with its x position, yield, volume and years to expiry.
 */
using System;
using Lanralin;

namespace Lanralin.Core.Curve
{
    public class CurveTradeItemInfo : IComparable
    {
        public string Name;
        public double XValue;
        public double Yield;
        public double Volume;
        public double YearsToExpire;
        public Item Item;

        /// <summary>
        /// Rejects any NaN value, a negative volume, and zero or negative years to expiry.
        /// </summary>
        public bool IsValid()
        {
            if (double.IsNaN(XValue) || double.IsNaN(Yield) || double.IsNaN(Volume) || double.IsNaN(YearsToExpire))
                return false;
            return Volume >= 0 && YearsToExpire > 0;
        }

        /// <summary>
        /// Orders items by XValue ascending; a null or a different type sorts before this instance.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj == null || !(obj is CurveTradeItemInfo))
                return 1;
            CurveTradeItemInfo cti = obj as CurveTradeItemInfo;
            if (this.XValue > cti.XValue)
                return 1;
            if (this.XValue < cti.XValue)
                return -1;
            return 0;
        }
    }
}
