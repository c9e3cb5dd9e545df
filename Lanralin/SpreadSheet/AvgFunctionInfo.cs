/*
 * Reuses the inherited AverageFunctionInfo behaviour, changing only the formula name to AVG.
 */
using FarPoint.CalcEngine;


namespace Lanralin.SpreadSheet
{
    public class AvgFunctionInfo : AverageFunctionInfo
    {
        public override string Name
        {
            get { return "AVG"; }
        }
    }
}
