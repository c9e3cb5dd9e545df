/*
 * Mutable value struct pairing a quarter number with its Cpi, DollarRate and CADRate doubles;
 * assignment copies all fields.
 */
#region Using directives


#endregion // Using directives

namespace Lanralin.Core
{
    #region Public Enumerations

    public struct QuarterLinkAssets
    {
        public int Quarter;

        public double Cpi;

        public double DollarRate;

        public double CADRate;

    } // End of struct QuarterLinkAssets

    #endregion // Public Enumerations

}
