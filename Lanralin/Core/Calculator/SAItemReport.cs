#region Using directives

using System.Data;

using Lanralin.Core;

#endregion // Using directives

namespace Lanralin.Core.Calculator
{
    /// <summary>
    /// A container that provides the calculated data of the report
    /// period (annual, quarterly or accumulated) for a specific section.
    /// </summary>
    public class SAItemReport : SAItemData
    {
        #region Public Constructor

        /// <summary>
        /// The contructor.
        /// </summary>
        /// <param name="saitem">The related item data.</param>
        /// <param name="repSection">The requested report section.</param>
        /// <param name="periodKind">The requested report period kind.</param>
        public SAItemReport(SAItemData saitem, ReportSection repSection, PeriodKind periodKind) :
            base()
        {
            // Section and Period are set before the null check, so an item built from a null
            // saitem still reports the requested section and period.
            Section = repSection;
            Period = periodKind;

            // With a null saitem, Table stays unset and DoGetSAData returns false without calling
            // the provider.
            if (saitem == null)
                return;

            // Copies the source item's identity and table so this item fetches from the same data
            // without loading it again.
            Item = saitem.Item;
            Table = saitem.Table;
            Company = saitem.Company;
            UserId = saitem.UserId;
            CoreServ = saitem.CoreServ;
        }

        #endregion // Public Constructor

        #region Public Properties

        /// <summary>
        /// Reprot section.
        /// </summary>
        public ReportSection Section { get; private set; }

        /// <summary>
        /// Report period kind.
        /// </summary>
        public PeriodKind Period { get; private set; }

        /// <summary>
        /// The report data of the section.
        /// </summary>
        public DataTable ReportTable { get; private set; }

        #endregion // Public Properties

        #region Public Methods

        /// <summary>
        /// Build the report data for the specified report section.
        /// </summary>
        protected override bool DoGetSAData()
        {
            // No source table means there is nothing to cut a section from, so the fetch fails.
            if (Table == null)
                return false;

            // Casts Item to CoreStringObject for the log text, so an Item of another type throws
            // here.
            Logger.WriteVerbose("SAItemReport: getting data for item ({0}, {1})",
                Item.Symbol, Section);

            ReportTable = SADataProvider.Instance.GetReportSection(Table,
                Section, Period);

            // Success depends only on the provider returning a table; a null result leaves
            // ReportTable null.
            return (ReportTable != null);
        }
        #endregion // Public Methods

    } // end of class SAItemReport

} // end of Lanralin.Core.Calculator
