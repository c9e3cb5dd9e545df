
/*
 * Curve point passing its coordinates to the base, plus optional item data set afterwards.
 */
namespace Solvelin.Ace.UI
{
    public class TradeCurvePoint : CurvePoint
    {
        public TradeCurvePoint(double x, double y) : base(x, y)
        {
        }
        /// <summary>
        /// Set separately from Item; this class does not keep the two consistent.
        /// </summary>
        public string ItemName { get; set; }
        public Lanralin.Core.Item Item { get; set; }
    }
}
