using FarPoint.CalcEngine;
using FarPoint.Win.Spread;
using Lanralin.SpreadSheet;

namespace Lanralin.SpreadSheet
{
	/// <summary>
	/// IObjectFunctionInfo custom function used by ACE to 
	/// manage buttons on sheet sheets.
	/// </summary>
	public class AceButtonFunctionInfo : AceCustomFunction
	{
		/// <summary>
		/// Constructur
		/// </summary>
		/// <param name="funcsExecuter"></param>
		public AceButtonFunctionInfo(ISpreadFuncsExecuter funcsExecuter) : 
			base(funcsExecuter, "ACEBUTTON", 3, 10, true, false, true)
		{}
	}	
}
