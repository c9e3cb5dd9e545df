/*
 * Plain bag of order fields that callers fill and hand to trade helpers such as
 * TorenHelper.SubmitOrder, with a jumbo check on Instructions.
 */
using Lanralin;

namespace Solvelin.Ace.UI
{
    public class OrderParams
    {
        public string AccountId;
        public string ItemSymbol;
        public string Op;
        public string SubOp;
        public decimal Amount;
        public decimal Rate;
        public string ExtData;
        public string Instructions;


        public bool IsJumbo
        {
            get
            {
                // Null or empty Instructions counts as not jumbo before the pattern test runs.
                if (string.IsNullOrEmpty(Instructions))
                {
                    return false;
                }
                return Instructions == (rx_i)"jumbo";
            }
        }
    }
}
