#region Using directives

using System.ComponentModel;

using Lanralin.Core;

#endregion // Using directives

namespace Lanralin.Core
{
    #region Public Enumerations

    /// <summary>
    /// Enumerates the possible currency values.
    /// </summary>
    public enum Currency
    {
        /// <summary>
        /// Stored values are fixed numbers, so keep them unchanged when adding currencies.
        /// </summary>
        NIS = 0,

        USD = 1,

        SLD = 2,

        CAD = 3
    }

    /// <summary>
    /// Determines the period of time the report is prepared for. This period
    /// is the base for calculating the SA - annually / quarterly / accumulated.
    /// </summary>
    public enum PeriodKind
    {
        /// <summary>
        /// The Description text is empty for these values, so any display that reads it shows
        /// nothing.
        /// </summary>
        [Description("")]
        Accumulated = 0,

        [Description("")]
        CalcQuarter = 1,

        /// <summary>
        /// This value has no Description attribute, unlike the two above.
        /// </summary>
        CalcYearly = 2
    }

    /// <summary>
    /// Enumerates the report types - type of section is based on which kind
    /// of report it is.
    /// </summary>
    public enum ReportKind
    {
        /// <summary>
        /// Undefined is -1 so the default of 0 maps to Regular, not to an unset kind.
        /// </summary>
        Undefined = -1,

        Regular = 0,

        RealEstate = 1,

        Investments = 2,

        Oil = 3,

        Bank = 4,

        Insurance = 5,

        Mutual = 6
    }

    /// <summary>
    /// Enumerates the report sections.
    /// </summary>
    public enum ReportSection
    {
        /// <summary>
        /// Undefined is -1, so a zeroed ReportSection means Balance rather than unset.
        /// </summary>
        Undefined = -1,

        Balance = 0,

        ProfitAndLoss = 1,

        Cashflow = 2,

        Capital = 3,

        Summary = 4,

        Ratios = 5,

        /// <summary>
        /// Default is a separate value at the end, not an alias of any section.
        /// </summary>
        Default = 6
    }

    /// <summary>
    /// The interface for the SADataProvider update - called whenever
    /// new data is ready. In the Client / Server version updates are
    /// performed using the update mechanism.
    /// </summary>
    public interface ISADataProviderListener
    {
        /// <summary>
        /// Called when data change occurs - the current request
        /// has been updated.
        /// </summary>
        void SAProviderDataChanged();

        /// <summary>
        /// Called once the initialization of the provider has been
        /// completed. If there is a need to initialize database
        /// connection (or any other long operation) this can be used
        /// to update the UI status (hide splash screen for example).
        /// </summary>
        void SAProviderFinishInitialize();
    }

    /// <summary>
    /// Enumerates the internal percentage reference types - how the percentage
    /// of an item is calculated is determined by this reference type.
    /// </summary>
    public enum InternalPercentRefType
    {
        /// <summary>
        /// Selects the base an item's percentage is taken against: none, total balance, or sales.
        /// </summary>
        IN_NONE = 0,

        IN_TOT_BALANCE = 1,

        IN_SALE = 2
    }
    #endregion // Public Enumerations

    #region Shared Internal Functions

    /// <summary>
    /// Numeric values are fixed, so reorder or insert only with explicit numbers.
    /// </summary>
    public enum FormatType
    {
        FMT_VAL = 0,

        FMT_VAL1DIGIT = 1,

        FMT_VAL2DIGITS = 2,

        FMT_VAL2DIGITS_N = 3,

        FMT_PERC = 4,

        FMT_PERC1DIGIT = 5,

        FMT_PERC2DIGITS = 6,

        FMT_PERC2DIGITS_N = 7,

        FMT_VAL_SIGN = 8,

        FMT_VAL1DIGIT_SIGN = 9,

        FMT_STR = 10,

        FMT_DATE = 11,

        FMT_DEF_VAL = 12,

        FMT_DEF_PERC = 13,

        FMT_DEF_REL = 14
    }

    #endregion // Shared Internal Functions
}
