using System;
using System.Collections;
namespace System.Collections
{
	/// <summary>
	/// Compares two values as doubles.
	/// </summary>
	public class DoubleCompare: IComparer 
	{
		public int Compare(object x, object y)
		{
			double a = Convert.ToDouble(x);
			double b = Convert.ToDouble(y);
			if(a<b)
			{
				return -1;
			}
			else if(a>b)
			{
				return 1;
			}
			return 0;
		}
	}
	/// <summary>
	/// Returns 1 only when x is larger, so a greater-than-zero test with it keeps the maximum.
	/// </summary>
	public class MaxDoubleCompare: IComparer 
	{
		public int Compare(object x, object y)
		{
			DoubleCompare comp = new DoubleCompare();
			if(comp.Compare(x,y)>0)
			{
				return 1;
			}
			return 0;
		}

	}
	/// <summary>
	/// Returns 1 only when x is smaller, so the same greater-than-zero test keeps the minimum.
	/// </summary>
	public class MinDoubleCompare: IComparer 
	{
		public int Compare(object x, object y)
		{
			DoubleCompare comp = new DoubleCompare();
			if(comp.Compare(x,y)<0)
			{
				return 1;
			}
			return 0;
		}
	}
}
