using FarPoint.CalcEngine;
using FarPoint.Win.Spread;
using Lanralin.SpreadSheet;
using Lanralin.Data;
using Lanralin.Core;
using FensaVio;

namespace Lanralin.SpreadSheet
{
    /// <summary>
    /// IObjectFunctionInfo custom function used by ACE to mark
    /// item calc as alert.
    /// </summary>
    public class NewAlertFunctionInfo : AceCustomFunction
    {
        /// <summary>
        /// Constructur
        /// </summary>
        /// <param name="funcsExecuter"></param>
        public NewAlertFunctionInfo(ISpreadFuncsExecuter funcsExecuter) :
            base(funcsExecuter, "NEWALERT", 5, 6, true, false, true)
        { }
        /// <summary>
        /// Evaluate custom function.
        /// </summary>
        /// <param name="args"> function arguments</param>
        /// <param name="context"> calling cell</param> 
        /// <returns>result </returns>
        public override object Evaluate(object[] args, object context)
        {
            // Sets the alert pseudo kind before delegating so the executer's request for this cell
            // is made as an alert, not as the kind left by an earlier cell.
            FuncsExecuter.UserPseudoKind = "alert";
            return base.Evaluate(args, context);
        }
        /// <summary>
        /// i - argument
        /// arg 0 - UserFormula 
        /// arg 1 - Condition  
        /// All other (2+) arguments: Alert Params. 
        /// </summary>
        /// <param name="i"> argument number </param>
        /// <returns> true if argument is acceptable in case of error</returns>
        public override bool AcceptsError(int i)
        {
            // Only the user formula and the condition may arrive as errors; an error in any alert
            // parameter from index 2 up is not accepted.
            if (i < 2) return true;
            else return false;
        }
    }

    /// <summary>
    /// A function to help user craft functions associated with alerts.
    /// The value returned is valid only if the item on which the cell resides
    /// it's an event.
    /// The function does the following:
    /// - return empty string (i.e. "") if cell item type is not event.
    /// - return list of items (string) with matching event params.
    /// - return simple match string (e.g. "==")  if cell item is diff process
    /// - return empty string (i.e. "") for all other types of items.
    /// </summary>
	public class AlertMatchFunctionInfo : AceCustomFunction
	{
		/// <summary>
		/// Constructur
		/// </summary>
		/// <param name="funcsExecuter"></param>
        public AlertMatchFunctionInfo(ISpreadFuncsExecuter funcsExecuter) :
			base(funcsExecuter, "AlertMatch", 1, 1, true, false, true)
		{ }
	}

    /// <summary>
    /// A function to calc the caption for diff alerts.
    /// </summary>
    public class AlertACalcDiffCaptionFunctionInfo : AceCustomFunction
    {
        /// <summary>
        /// Constructur
        /// </summary>
        /// <param name="funcsExecuter"></param>
        public AlertACalcDiffCaptionFunctionInfo(ISpreadFuncsExecuter funcsExecuter) :
            base(funcsExecuter, "AlertACalcDiffCaption", 1, 4, true, false, true)
        { }
    }

    /// <summary>
    /// A base class for ACE alert parameter functions.
    /// </summary>
    public abstract class AlertParamBase : AceCustomFunction
    {
        /// <summary>
        /// Constructur
        /// </summary>
        /// <param name="funcsExecuter"></param>
        /// <param name="name"> function name</param>
        /// <param name="minArgs"> minimum number of arguments</param>
        /// <param name="maxArgs"> maximum number of arguments</param>
        public AlertParamBase(ISpreadFuncsExecuter funcsExecuter, string name, int minArgs, int maxArgs) :
            base(funcsExecuter, name, minArgs, maxArgs, true, false, true)
        { }
    }
	/// <summary>
	/// ACE parameter of type bool.
    /// Either TRUE or FALSE.
    /// Any none zero value will be considered 1 (i.e. TRUE)
	/// </summary>
	public class AlertParamBool : AlertParamBase
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="funcsExecuter"></param>
        public AlertParamBool(ISpreadFuncsExecuter funcsExecuter) :
			base(funcsExecuter, "AlertParamBool", 1, 2)
		{}
	}

	/// <summary>
	/// ACE parameter of type number.
    /// Use optional NaN arg for value to return when cell formula
    /// value is UNDEF (i.e. for unknown alert value).
    /// Use DefKind optional param to force this param to certain unit (e.g. RateOverDay).
	/// </summary>
	public class AlertParamNumber : AlertParamBase
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="funcsExecuter"></param>
        public AlertParamNumber(ISpreadFuncsExecuter funcsExecuter) :
			base(funcsExecuter, "AlertParamNumber", 1, 5)
		{}
	}

	/// <summary>
	/// ACE parameter of type string.
    /// An empty string is "turned off" parameter.
	/// </summary>
	public class AlertParamString : AlertParamBase
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="funcsExecuter"></param>
        public AlertParamString(ISpreadFuncsExecuter funcsExecuter) :
			base(funcsExecuter, "AlertParamString", 1, 2)
		{}
	}

	/// <summary>
	/// ACE parameter of a value in a field/ops/order.
	/// </summary>
	public class AlertParamFieldValue : AlertParamBase
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="funcsExecuter"> function executor</param>
        public AlertParamFieldValue(ISpreadFuncsExecuter funcsExecuter) :
			base(funcsExecuter, "AlertParamFieldValue", 3, 3)
		{}
	}

	/// <summary>
	/// ACE parameter of a field.
    /// Use val argument ("value") to have list of fields/ops/orders 
    /// as values only.
	/// </summary>
	public class AlertParamField : AlertParamBase
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="funcsExecuter"></param>
        public AlertParamField(ISpreadFuncsExecuter funcsExecuter) :
			base(funcsExecuter, "AlertParamField", 1, 2)
		{}
	}

	/// <summary>
	/// ACE parameter of an item.
	/// </summary>
	public class AlertParamItem : AlertParamBase
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="funcsExecuter"></param>
        public AlertParamItem(ISpreadFuncsExecuter funcsExecuter) :
			base(funcsExecuter, "AlertParamItem", 1, 2)
		{}
	}

	/// <summary>
	/// ACE parameter of operator.
    /// Use worth ("worth") for Bigger/Lower operator.
	/// </summary>
	public class AlertParamOperator : AlertParamBase
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="funcsExecuter"></param>
        public AlertParamOperator(ISpreadFuncsExecuter funcsExecuter) :
			base(funcsExecuter, "AlertParamOperator", 1, 2)
		{}
	}

    /// <summary>
    /// A function to improve our
    /// performance by avoiding duplicate Lavi calculation.
    /// This function puts first two arguments in a hash. The third
    /// argument should hold the function that should have been appear instead.
    /// This new function will parse the function in args[2] and will check if
    /// it hold one of following funcs ALERTCOMPARE or ALERTDISTANCE.
    /// If so it will check agains the hash. If the hash holds the first or 
    /// second arguments then this function will issue a Lavi request to
    /// mark the item as ItemKind.Alert. 
    /// It will never change/affect any other fields/ops/orders/items.
    /// Both branches will return same string.
    /// Nothing is guaranteed, caller function should not rely on side effect.
    /// </summary>
    public class AJoinClustersFunction : AceCustomFunction
    {
        /// <summary>
        /// Constructur
        /// </summary>
        /// <param name="funcsExecuter"></param>
        public AJoinClustersFunction(ISpreadFuncsExecuter funcsExecuter) :
            base(funcsExecuter, "AJOINCLUSTERS", 2, 10, true, false, true)
        { }
    }
}
