using System;
using FarPoint.CalcEngine;
using FarPoint.Win.Spread;
using Lanralin.SpreadSheet;

namespace Lanralin.SpreadSheet
{
	/// <summary>
	/// LanraLin defined button type.
	/// </summary>
	public enum ButtonInfoKind
	{
		/// <summary>
		/// None is the default value of this enum, 0.
		/// </summary>
		None,
		Exe,
		Message,
		Checkbox,
		ComboBox,
		Copy,
		Func,
		Date
	}

}
