/*
 * Scans a double array for the best value under a caller-supplied comparer, skipping NaN and
 * IgnoredValue, and leaves the winner in Value and its position in Index.
 */
using System;
using System.Collections;
namespace System.Collections
{
	/// <summary>
	/// Finds the best valid value of an array by means of a comparer.
	/// </summary>
	public class DoubleArrayComparer
	{
		private double m_Value;
		private int m_Index;
		/// <summary>
		/// Starts at 0, so zeros are skipped unless this is set to NaN, in which case only NaN is
		/// skipped.
		/// </summary>
		private double m_IgnoredValue;
		public DoubleArrayComparer()
		{
			m_Value = double.NaN;
			m_Index = -1;
		}
		public double IgnoredValue
		{
			get{return m_IgnoredValue;}
			set{m_IgnoredValue = value;}
		}
		public double Value{get{return m_Value;}}
		public int Index{get{return m_Index;}}
		private bool IsIgnored(double val)
		{
			if (!double.IsNaN(m_IgnoredValue))
			{
				return (double.IsNaN(val) || val==m_IgnoredValue);
			}
			return double.IsNaN(val);
		}
		private int GetFirstValidValueIndex(double[] array)
		{
			if(array!=null)
			{
				for(int i = 0;i<array.GetLongLength(0);i++)
				{
					if(!IsIgnored(array[i]))
					{
						return i;
					}
				}
			}
			return -1;
		}
		/// <summary>
		/// Returns false with Index -1 for a null array or one with no kept value; otherwise a
		/// later value replaces the current best only when the comparer returns above 0, so
		/// MaxDoubleCompare on 3, 7, 7 gives 7 at index 1.
		/// </summary>
		public bool Compare(double[] array, IComparer comparer)
		{
			m_Index = GetFirstValidValueIndex(array); ;
			if(m_Index<0)
			{
				return false;
			}
			m_Value= array[m_Index];
			if(array.GetLength(0)==1)
			{
				return true;
			}
			for(int i = m_Index+1;i<array.GetLength(0);i++)
			{
				if(!IsIgnored(array[i]))
				{
					if(comparer.Compare(array[i], m_Value)>0)
					{
						m_Value = array[i];
						m_Index = i;
					}
				}				
			}

			return true;
		}

	}
}
