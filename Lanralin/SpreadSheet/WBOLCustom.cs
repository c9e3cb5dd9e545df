namespace Lanralin.SpreadSheet
{
	/// <summary>
	/// Fal WBOLU function to let shorting of band_u.
	/// </summary>
	[AceSpreadCustomFunctionAttribute(true)]
	public class WBOLU : AceCustomFunction
	{
		/// <summary>
		/// Constructur
		/// </summary>
		/// <param name="funcsExecuter"></param>
		public WBOLU(ISpreadFuncsExecuter funcsExecuter) : 
			base(funcsExecuter, "WBOLU", 3, 4, true, true, true)
		{}
	}

	/// <summary>
	/// Fal WXBOLU function to let shorting of band_u with extrapolation.
	/// </summary>
	[AceSpreadCustomFunctionAttribute(true)]
	public class WXBOLU : AceCustomFunction
	{
		/// <summary>
		/// Constructur
		/// </summary>
		/// <param name="funcsExecuter"></param>
		public WXBOLU(ISpreadFuncsExecuter funcsExecuter) : 
			base(funcsExecuter, "WXBOLU", 4, 5, true, true, true)
		{}
	}

	/// <summary>
	/// Fal WBOLL function to let shorting of band_l.
	/// </summary>
	[AceSpreadCustomFunctionAttribute(true)]
    public class WBOLL : AceCustomFunction
    {
		/// <summary>
		/// Constructur
		/// </summary>
		/// <param name="funcsExecuter"></param>
		public WBOLL(ISpreadFuncsExecuter funcsExecuter) : 
			base(funcsExecuter, "WBOLL", 3, 4, true, true, true)
		{}
    }

	/// <summary>
	/// Fal WXBOLL function to let shorting of band_l with extrapolation.
	/// </summary>
	[AceSpreadCustomFunctionAttribute(true)]
    public class WXBOLL : AceCustomFunction
    {
		/// <summary>
		/// Constructur
		/// </summary>
		/// <param name="funcsExecuter"></param>
		public WXBOLL(ISpreadFuncsExecuter funcsExecuter) : 
			base(funcsExecuter, "WXBOLL", 4, 5, true, true, true)
		{}
    }
}
