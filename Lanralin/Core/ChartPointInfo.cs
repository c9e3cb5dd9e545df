/*
 * ChartPointInfo is one price bar with time, open, high, low, close and volume, and
 * ChartPointInfoList is a list of bars that can be copied and sorted by time. Equality compares
 * every field exactly and treats two NaN values as equal, so bars with missing prices still match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Lanralin.Core
{
    [DataContract(Namespace = "")]
    public class ChartPointInfo : ICloneable
    {
        public ChartPointInfo() { }
        public ChartPointInfo(DateTime time, double close, double open, double high, double low, double vol)
        {
            Time = time;
            Close = close;
            Open = open;
            High = high;
            Low = low;
            Volume = vol;
        }
        [DataMember]
        public DateTime Time;
        [DataMember]
        public double Close;
		[DataMember]
		public double Open;
		[DataMember]
		public double High;
		[DataMember]
		public double Low;
		[DataMember]
		public double Volume;

        /// <summary>
        /// Any object that is not a ChartPointInfo falls back to object.Equals, which is reference
        /// equality and so false here, including for null.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is ChartPointInfo)
            {
                ChartPointInfo o = obj as ChartPointInfo;
                if (o == null)
                    return false;
                return
                    (
                     Time == o.Time &&
                     DoubleEqual(Close, o.Close) &&
                     DoubleEqual(Open, o.Open) &&
                     DoubleEqual(High, o.High) &&
                     DoubleEqual(Low, o.Low) &&
                     DoubleEqual(Volume, o.Volume)
                     );
            }
            return base.Equals(obj);
        }
        /// <summary>
        /// NaN never equals NaN under ==, so the both-NaN case is checked first. Everything else is
        /// an exact comparison, so 0.1 + 0.2 and 0.3 differ.
        /// </summary>
        static bool DoubleEqual(double d1, double d2)
        {
            if (Double.IsNaN(d1) && Double.IsNaN(d2))
                return true;
            return d1 == d2;
        }
		public override int GetHashCode()
		{
			return Time.GetHashCode() ^ Close.GetHashCode() ^ Open.GetHashCode() ^ High.GetHashCode() ^ Low.GetHashCode() ^ Volume.GetHashCode();
		}

		#region ICloneable Members

		public object Clone()
		{
            return new ChartPointInfo(Time, Close, Open, High, Low, Volume);
		}

		#endregion
	}

    [CollectionDataContract(Namespace = "")]
    public class ChartPointInfoList : List<ChartPointInfo>, ICloneable
    {
        #region ICloneable Members

        object ICloneable.Clone()
        {
            return Clone();
        }

        /// <summary>
        /// Null entries are dropped, and the remaining entries are the same ChartPointInfo
        /// instances, not clones.
        /// </summary>
        public ChartPointInfoList Clone()
        {
            ChartPointInfoList l = new ChartPointInfoList();
            for (int i = 0; i < Count; i++)
            {
                var e = this[i];
                if (e != null)
                    l.Add(e);
            }
            return l;
        }

        #endregion
        /// <summary>
        /// OrderBy is lazy, so its result is copied to a list before Clear empties the source.
        /// OrderBy is also stable, so bars with equal times keep their relative order. A null
        /// entry, which Clone would skip, makes the key selector throw here.
        /// </summary>
        public void SortTime()
        {
            if (Count == 0)
                return;

            IOrderedEnumerable<ChartPointInfo> enum1 = null;
            enum1 = this.OrderBy(pi => pi.Time);

            if (enum1 != null)
            {
                var list = enum1.ToList();
                Clear();
                for (int i = 0; i < list.Count; i++)
                    Add(list[i]);
            }
        }
    }
}
