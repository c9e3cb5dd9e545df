using System;
using System.Collections.Generic;

namespace Lanralin.Collections
{
	/// <summary>A dictionary keyed by strings that ignores their case (the i of rx_i).</summary>
	public class DSi<T> : Dictionary<string, T>
	{
		public DSi() : base(StringComparer.OrdinalIgnoreCase) { }
	}

	public class stringL : List<string>
	{
		public stringL(IEnumerable<string> items) : base(items) { }
	}
}
