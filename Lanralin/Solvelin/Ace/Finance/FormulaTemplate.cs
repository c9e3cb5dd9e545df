// The source of a runtime formula calculator (CalculatorCreator.CreateFormulaCalculator):
// __BASECALCULATORCLASSNAME__, __NAME__, __DESCRIPTION__ and __CODE__ are replaced before it is
// compiled. The formula is a C# expression over the item (sid, item and the calculator's getters,
// e.g. GetFieldDouble(new Field("last")) * 2); its value is the calculator's one field, __NAME__.
using System;
using Lanralin.Core;
using Lanralin.Core.Calculator;

namespace Solvelin.Ace.Finance
{
    public class __BASECALCULATORCLASSNAME__ : BaseCalculator
    {
        public __BASECALCULATORCLASSNAME__()
            : base("__NAME__", null, "__DESCRIPTION__")
        {
            DefineField("__NAME__", "__DESCRIPTION__", typeof(object), Formatter.GetDefault(typeof(object)));
        }

        protected override void OnCalculate(string sid, Item item)
        {
            SetOutput(0, (object)(__CODE__));
        }
    }
}
