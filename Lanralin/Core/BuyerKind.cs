/*
 * Buy, sell or hold side, with Buyer, Seller and Client as aliases.
 */
namespace Lanralin.Core
{
    public enum BuyerKind
    {
        None,
        Buy,
        Sell,
        Hold,
        Default = None,
        Buyer = Buy,
        Seller = Sell,
        Client = Hold
    }
}
