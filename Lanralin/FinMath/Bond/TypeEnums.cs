/*
 * Defines two enums, where TaxMode has five distinct values that many alias names share.
 */
namespace Lanralin.FinMath.Bond
{
    /// <summary>
    /// Member order fixes the underlying values; None is zero.
    /// </summary>
    public enum CapitalGainsTaxKind
    {
        None,
        Calc,
        Ignore
    }

    public enum TaxMode
    {
        None,
        Gross,
        Net,
        RelativeGross,
        NetTaxRefine,
        /// <summary>
        /// Each alias takes its target's value, so it compares equal to that member and cannot be a
        /// separate case in a switch.
        /// </summary>
        none = None,
        bruto = Gross,
        netto = Net,
        TaxDeducted = Net,
        Scema = RelativeGross,
        withTaxRecovery = RelativeGross,
        TaxFree = NetTaxRefine,
        Nachashev = Gross,
        BruttoBruttoTax = Gross,
        Pure = RelativeGross,
        All = Net,
        Pari = NetTaxRefine,
    }

}
