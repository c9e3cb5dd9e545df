/*
 * Indexed trade records for one core item, with a base rate.
 */
namespace Lanralin.Core
{
    public interface ITrades 
    {
        Item CoreItem { get; }
        double BaseRate { get; }
        CoreBaseTradeInfo this[int index] { get; }
    }
}
