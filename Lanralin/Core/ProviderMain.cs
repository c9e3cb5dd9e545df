/*
 * Holds an index report as plain public fields: a report type plus an array of rows, with every
 * row value kept as a string.
 */
namespace Lanralin.Core
{
    public class IndexRecordJs
    {
        public string IndexID;
        public string TradeDate;
        public string time;
        public string lastIndexRate;
        public string Change;
        public string IndexTradingRateType;
    }

    public class IndexResponseJs
    {
        public string report_type;
        public IndexRecordJs[] rows;
    }
}
