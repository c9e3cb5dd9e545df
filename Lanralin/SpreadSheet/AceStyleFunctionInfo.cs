using FarPoint.CalcEngine;
using FarPoint.Win.Spread;
using Lanralin.SpreadSheet;

namespace Lanralin.SpreadSheet
{
    /// <summary>
    /// IObjectFunctionInfo custom function used by ACE to
    /// set style attributes on cells.
    /// </summary>
    public class AceStyleFunctionInfo : AceCustomFunction
    {
        /// <summary>
        /// Constructur
        /// </summary>
        /// <param name="funcsExecuter"></param>
        public AceStyleFunctionInfo(ISpreadFuncsExecuter funcsExecuter) :
            base(funcsExecuter, "ACESTYLE", 2, 4, true, false, true)
        { }
        /// <summary>
        /// Evaluate custom function.
        /// </summary>
        /// <param name="args"> function arguments</param>
        /// <param name="context"> calling cell</param> 
        /// <returns>result </returns>
        public override object Evaluate(object[] args, object context)
        {
            // Sets the style pseudo kind before delegating; a later function that does not set its
            // own kind will inherit this value from the shared executer.
            FuncsExecuter.UserPseudoKind = "style";
            return base.Evaluate(args, context);
        }
    }
}
