/*
 * Translates between the report enums and their Hebrew labels or one-character company-kind codes,
 * and between quarter-end dates and a running quarter index. Label and code lookups never throw:
 * unknown input maps to an Undefined value or a fallback label. ToQuarter and ToDate are inverses
 * for quarter-end dates from 1980 on.
 */
using System;
using System.Collections.Generic;
using Solvelin.Ace.UI;
using Lanralin;

namespace Solvelin.Ace.UI
{
    public class SaConvert
    {
        public static ReportSection ToReportSection( String value )
        {
            switch( value )
            {
                case "מאזן":
                    return ReportSection.Balance;
                case "תזרים":
                    return ReportSection.Cashflow;
                case "הון":
                    return ReportSection.Capital;
                case "רוה\"ס":
                    return ReportSection.ProfitAndLoss;
                case "יחסים":
                    return ReportSection.Ratios;
                case "תמצית":
                    return ReportSection.Summary;
            }
            // Any other label, including null, falls through every case and gives
            // ReportSection.Undefined.
            return ReportSection.Undefined;
        }

        public static String ToHebrewString( ReportSection repSec )
        {
            switch( repSec )
            {
                case ReportSection.Balance :
                    return "מאזן";                
                case ReportSection.Capital :
                    return "הון";                
                case ReportSection.Cashflow :
                    return"תזרים";                
                case ReportSection.ProfitAndLoss :
                    return "רוה\"ס";             
                case ReportSection.Ratios:
                    return "יחסים";                
                case ReportSection.Summary:
                    return "תמצית";                
            }
            // Undefined, and any value without a case, get a generic fallback label.
            return "לא מוגדר";
        }

        public static ReportKind ToReportKind( char value )
        {
            switch( value )
            {
                case 'ב':
                    return ReportKind.Bank;
                case 'ט':
                    return ReportKind.Insurance;
                case 'ש':
                    return ReportKind.Investments;
                case 'ח':
                    return ReportKind.Oil;
                case 'נ':
                    return ReportKind.RealEstate;
                case 'ר':
                    return ReportKind.Regular;
                case '*':
                    return ReportKind.Mutual;
            }
            // ReportBuilder passes the first character of Comp_kind here; unknown codes give
            // ReportKind.Undefined.
            return ReportKind.Undefined;
        }


        /// <summary>
        /// Produces one kind per character, in order, with unknown characters kept as Undefined, so
        /// the list always has as many entries as the string has characters.
        /// </summary>
        public static List<ReportKind> ToReportKind( String values )
        {
            var result = new List<ReportKind>();
            var chars = values.ToCharArray();
            foreach( var curValue in chars )
            {
                result.Add( ToReportKind( curValue ) );
            }
            return result;
        }

        public static int ToQuarter(DateTime dt )
        {
            // DateTime.MinValue is accepted and maps to 0.
            if( dt == DateTime.MinValue )
                return 0;
            // Only 31 March, 30 June, 30 September and 31 December are accepted; any other date
            // throws.
            if(     (dt.Month != 3 || dt.Day != 31) 
                  && (dt.Month != 6 || dt.Day != 30)
                  && (dt.Month != 9 || dt.Day != 30) 
                  && (dt.Month != 12 || dt.Day != 31) )
                throw new Exception( "bad index date" );
            // Example: 30 June 2000 gives (2000 - 1980) * 4 + 6 / 3 - 1 = 81.
            return (dt.Year - 1980) * 4 + dt.Month / 3 - 1;
        }

        

        public static DateTime ToDate(int quarter  )
        {
            // Reverses ToQuarter: 81 gives year 1980 + 20 = 2000 and month (1 + 1) * 3 = 6, so 30
            // June 2000.
            var year = 1980 + quarter / 4;
            var month = (quarter % 4 + 1) * 3;
            int dat;
            // March and December quarters end on the 31st, June and September on the 30th,
            // matching the dates ToQuarter accepts.
            switch( month )
            {
                case 3:
                case 12:
                    dat = 31;
                    break;
                default:
                    dat = 30;
                    break;
            }
            return new DateTime( year, month, dat );
        }

    }
}
