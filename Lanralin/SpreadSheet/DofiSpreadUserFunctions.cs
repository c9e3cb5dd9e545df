using FarPoint.CalcEngine;
using FarPoint.Win.Spread;
using Lanralin.Core;
using Lanralin.Data;
using FensaVio;

namespace Lanralin.SpreadSheet
{
    /// <summary>
    /// IObjectFunctionInfo custom function used by ACE to 
    /// instruct Lavi to mark a cell as belonging to Lanralin.Core.
    /// This function is used as pseudo kind by Lavi functions 
    /// that otherwise will need a Kind parameter
    /// </summary>
	public class AcePrevFunctionInfo : AceCustomFunction
	{
		/// <summary>
		/// Constructur
		/// </summary>
		/// <param name="funcsExecuter"></param>
		public AcePrevFunctionInfo(ISpreadFuncsExecuter funcsExecuter) : 
			base(funcsExecuter, "ACEPREV", 1, 1, true, false, true)
		{}
	}

	/// <summary>
	/// IObjectFunctionInfo custom function used by ACE to
	/// alert daemon that item should be checked at compare time.
	/// </summary>
	public class AlertCompareFunctionInfo : AceCustomFunction
	{
		/// <summary>
		/// Constructur
		/// </summary>
		/// <param name="funcsExecuter"></param>
		public AlertCompareFunctionInfo(ISpreadFuncsExecuter funcsExecuter) : 
			base(funcsExecuter, "ALERTCOMPARE", 3, 3, true, false, true)
		{}
	}

	/// <summary>
	/// IObjectFunctionInfo custom function used by ACE to
	/// alert daemon that item should be checked over at distance.
	/// </summary>
	public class AlertDistanceFunctionInfo : AceCustomFunction
	{
		/// <summary>
		/// Constructur
		/// </summary>
		/// <param name="funcsExecuter"></param>
		public AlertDistanceFunctionInfo(ISpreadFuncsExecuter funcsExecuter) : 
			base(funcsExecuter, "ALERTDISTANCE", 3, 3, true, false, true)
		{}
	}

    /// <summary>
    /// IObjectFunctionInfo custom function used by ACE to
    /// retrieve item attribute form page function.
    /// </summary>
    public class AceEnvFunction : AceCustomFunction
    {
        /// <summary>
        /// Constructur
        /// </summary>
        /// <param name="funcsExecuter"></param>
        public AceEnvFunction(ISpreadFuncsExecuter funcsExecuter) :
            base(funcsExecuter, "ACEENV", 1, 5, true, false, true)
        { }
    }

    /// <summary>
    /// IObjectFunctionInfo custom function used by ACE to
    /// cretae a new field.
    /// </summary>
	public class NewFieldFunction :  AceCustomFunction
    {
        /// <summary>
        /// Constructur
        /// </summary>
        /// <param name="funcsExecuter"></param>
        public NewFieldFunction(ISpreadFuncsExecuter funcsExecuter) :
            base(funcsExecuter, "NEWFIELD", 2, 7, true, false, true)
        { }
        /// <summary>
        /// Evaluate custom function.
        /// </summary>
        /// <param name="args"> function arguments</param>
        /// <param name="context"> calling cell</param> 
        /// <returns>result </returns>
        public override object Evaluate(object[] args, object context)
        {
            // The executer holds one shared pseudo kind, so it must be set before base evaluation
            // reads it; the last function evaluated wins until another one sets it.
            FuncsExecuter.UserPseudoKind = "userformula";
            return base.Evaluate(args, context);
        }
    }

    /// <summary>
    /// IObjectFunctionInfo custom function used by ACE.
    /// </summary>
    public class DofiOrderFunctionInfo :  AceCustomFunction
    {
        /// <summary>
        /// Constructur
        /// </summary>
        /// <param name="funcsExecuter"></param>
        public DofiOrderFunctionInfo(ISpreadFuncsExecuter funcsExecuter) :
            base(funcsExecuter, "DOFIORDER", 4, 5, true, false, true)
        { }
        /// <summary>
        /// Evaluate custom function.
        /// </summary>
        /// <param name="args"> function arguments</param>
        /// <param name="context"> calling cell</param> 
        /// <returns>result </returns>
        public override object Evaluate(object[] args, object context)
        {
            // Set before base evaluation so the executer treats this call as a dofi request rather
            // than keeping whatever kind the previous function left behind.
            FuncsExecuter.UserPseudoKind = "dofi";
            return base.Evaluate(args, context);
        }
    }

    /// <summary>
    /// IObjectFunctionInfo custom function used by ACE.
    /// </summary>
    public class DofiOrderIfFunctionInfo :  AceCustomFunction
    {
        /// <summary>
        /// Constructur
        /// </summary>
        /// <param name="funcsExecuter"></param>
        public DofiOrderIfFunctionInfo(ISpreadFuncsExecuter funcsExecuter) :
            base(funcsExecuter, "DOFIORDERIF", 5, 6, true, false, true)
        { }
        /// <summary>
        /// Evaluate custom function.
        /// </summary>
        /// <param name="args"> function arguments</param>
        /// <param name="context"> calling cell</param> 
        /// <returns>result </returns>
        public override object Evaluate(object[] args, object context)
        {
            // Same pseudo kind as DOFIORDER; the conditional variant takes one more leading
            // argument but is routed to the executer the same way.
            FuncsExecuter.UserPseudoKind = "dofi";
            return base.Evaluate(args, context);
        }
    }

    /// <summary>
    /// IObjectFunctionInfo custom function used by ACE to
    /// retrieve current order form stage.
    /// </summary>
    public class DofiStageFunctionInfo : AceCustomFunction
    {
        /// <summary>
        /// Constructur
        /// </summary>
        /// <param name="funcsExecuter"></param>
        public DofiStageFunctionInfo(ISpreadFuncsExecuter funcsExecuter) :
            base(funcsExecuter, "DOFISTAGE", 0, 2, true, false, true)
        { }
    }

    /// <summary>
    /// IObjectFunctionInfo custom function used by ACE to
    /// set stage.
    /// </summary>
    public class DofiSetStageFunctionInfo : AceCustomFunction
    {
        /// <summary>
        /// Constructur
        /// </summary>
        /// <param name="funcsExecuter"></param>
        public DofiSetStageFunctionInfo(ISpreadFuncsExecuter funcsExecuter) :
            base(funcsExecuter, "DOFISETSTAGE", 2, 20, true, false, true)
        { }
    }

    /// <summary>
    /// IObjectFunctionInfo custom function used by ACE to
    /// retrieve execution time.
    /// </summary>
    public class DofiRunTimeFunctionInfo : AceCustomFunction
    {
        /// <summary>
        /// Constructur
        /// </summary>
        /// <param name="funcsExecuter"></param>
        public DofiRunTimeFunctionInfo(ISpreadFuncsExecuter funcsExecuter) :
            base(funcsExecuter, "DOFIRUNTIME", 0, 0, true, false, true)
        { }
    }

    /// <summary>
    /// IObjectFunctionInfo custom function used by ACE to
    /// get/set counters of orders.
    /// </summary>
    public class DofiOrderCountersFunctionInfo : AceCustomFunction
    {
        /// <summary>
        /// Constructur
        /// </summary>
        /// <param name="funcsExecuter"></param>
        public DofiOrderCountersFunctionInfo(ISpreadFuncsExecuter funcsExecuter) :
            base(funcsExecuter, "DOFIORDERCOUNTERS", 0, 3, true, false, true)
        { }

    }

    /// <summary>
    /// IObjectFunctionInfo custom function used by ACE to
    /// has statistic details about running orders.
    /// </summary>
    public class DofiOrderStatusFunctionInfo : AceCustomFunction
    {
        /// <summary>
        /// Constructur
        /// </summary>
        /// <param name="funcsExecuter"></param>
        public DofiOrderStatusFunctionInfo(ISpreadFuncsExecuter funcsExecuter) :
            base(funcsExecuter, "DOFIORDERSTATUS", 2, 3, true, false, true)
        { }
    }
}
