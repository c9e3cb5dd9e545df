/*
 * Builds CSV text from the bars currently visible on the chart: one header row, then one row per
 * bar with date, optional time, Open, Close, High and Low, followed by the values of every study
 * line drawn in the chart's areas. ChartExcelExportManager reads the price series from the chart's
 * data provider. It maps the visible StartTime and EndTime to bar indexes and walks that range in
 * GetChartDataText, using ValueToString so numbers are culture-independent and missing values stay
 * blank. The header row comes from a first pass over the leftmost bar; the index is then reset so
 * the same bar is written again as data.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;



using Easychart.Finance;
using Easychart.Finance.Win;
using Easychart.Finance.Objects;


namespace Solvelin.Ace.UI
{
    public class ChartExcelExportManager
    {
        Easychart.Finance.Win.ChartWinControl m_Chart;

        public ChartExcelExportManager(Easychart.Finance.Win.ChartWinControl chart)
        {
            m_Chart = chart;
        }


        /// <summary>
        /// 將 Studies 資料轉成 Excel/CSV 友善的格式。
        /// </summary>
        string ValueToString(double v)
        {
            // A NaN value becomes an empty CSV cell instead of the text "NaN".
            if (double.IsNaN(v))
            {
                // 不要紀錄 NaN。
                return string.Empty;
            }

            // Uses the invariant culture's number format, so the decimal separator is always a
            // period regardless of the user's regional settings.
            return v.ToString(CultureInfo.InvariantCulture);
        }


        /// <summary>
        /// 取出目前顯示區間內的 Main Study 與 Function Studies 相關資料。
        /// </summary>
        /// <returns></returns>
        public string GetChartDataText()
        {
            // Every cell, including the last one in a row, is followed by the delimiter, so each
            // row ends with a trailing comma.
            var sb = new StringBuilder();
            string delimiter = ",";

            // With no chart or no data provider there is nothing to export and the result is an
            // empty string.
            if (m_Chart == null || m_Chart.Chart.DataProvider == null)
                return string.Empty;

            // Time Columns
            bool containTime = m_Chart.CurrentDataCycle.CycleBase < DataCycleBase.DAY;

            // The names set on the provider's series here are the header text written for the
            // price columns.
            var dateData = (FormulaData)m_Chart.Chart.DataProvider["DATE"];
            dateData.Name = "Date";
            var openData = (FormulaData)m_Chart.Chart.DataProvider["OPEN"];
            openData.Name = "Open";
            var closeData = (FormulaData)m_Chart.Chart.DataProvider["CLOSE"];
            closeData.Name = "Close";
            var highData = (FormulaData)m_Chart.Chart.DataProvider["HIGH"];
            highData.Name = "High";
            var lowData = (FormulaData)m_Chart.Chart.DataProvider["LOW"];
            lowData.Name = "Low";

            // 從目前顯示區間的起頭開始。
            int leftIndex = m_Chart.Chart.DateToIndex(m_Chart.Chart.StartTime);
            // 到目前顯示區間的結尾為止。
            int rightIndex = m_Chart.Chart.DateToIndex(m_Chart.Chart.EndTime);
            // Clamping keeps the range inside the data. For example, leftIndex -3, rightIndex 10
            // and 8 bars give indexes 0 to 7. With zero bars rightIndex ends at -1, the loop never
            // runs, and the result is empty.
            if (leftIndex < 0) leftIndex = 0;
            if (rightIndex < leftIndex) rightIndex = leftIndex;
            if (rightIndex >= dateData.Length) rightIndex = dateData.Length - 1;

            bool isFirstRow = true;

            // The loop body runs twice for leftIndex: once to write titles and once to write that
            // bar's values.
            for (int i = leftIndex; i <= rightIndex; i++)
            {
                // Only the first pass writes titles. The data branch converts the OLE Automation
                // date with the current culture's short date and time formats, so those cells
                // follow regional settings while numbers do not.
                if (isFirstRow == true && i == leftIndex)
                {
                    // Date
                    sb.Append(dateData.Name.ToCsvValue());
                    sb.Append(delimiter);

                    // The Time column is written only when containTime is true, and the header
                    // has the same condition so the columns line up.
                    if (containTime)
                    {
                        // Time
                        sb.Append("Time");
                        sb.Append(delimiter);
                    }
                    // OCHL
                    sb.Append(openData.Name.ToCsvValue());
                    sb.Append(delimiter);
                    sb.Append(closeData.Name.ToCsvValue());
                    sb.Append(delimiter);
                    sb.Append(highData.Name.ToCsvValue());
                    sb.Append(delimiter);
                    sb.Append(lowData.Name.ToCsvValue());
                    sb.Append(delimiter);
                }
                else
                {
                    // Date
                    sb.Append(DateTime.FromOADate(dateData[i]).ToShortDateString());
                    sb.Append(delimiter);

                    if (containTime)
                    {
                        // Time
                        sb.Append(DateTime.FromOADate(dateData[i]).ToShortTimeString());
                        sb.Append(delimiter);
                    }
                    // OCHL
                    sb.Append(ValueToString(openData[i]));
                    sb.Append(delimiter);
                    sb.Append(ValueToString(closeData[i]));
                    sb.Append(delimiter);
                    sb.Append(ValueToString(highData[i]));
                    sb.Append(delimiter);
                    sb.Append(ValueToString(lowData[i]));
                    sb.Append(delimiter);
                }

                // Study columns come from every area in order, skipping formulas whose uppercased
                // name contains "MAIN" or the dividend study name. The header and data passes
                // apply the same filter, so titles and values stay aligned.
                for (int areaID = 0; areaID < m_Chart.Chart.Areas.Count; areaID++)
                {
                    var area = m_Chart.Chart.Areas[areaID];
                    for (int dataID = 0; dataID < area.FormulaDataArray.Count; dataID++)
                    {
                        var formulaData = area.FormulaDataArray[dataID];
                        if (formulaData.ParentFormula != null
                            && formulaData.ParentFormula.FormulaName.ToUpper().Contains("MAIN") == false
                            && formulaData.ParentFormula.FormulaName.ToUpper().Contains(StudiesManager.DividendStudyName) == false)
                        {
                            // The title defaults to the line's own name. For the comparison study
                            // it is the formula's first parameter value when there is one. A line
                            // with no name falls back to its formula name.
                            if (isFirstRow == true && i == leftIndex)
                            {
                                // write the title into the file
                                string title = formulaData.Name;
                                if (formulaData.ParentFormula.FormulaName.ToUpper().Contains(StudiesManager.ItemCStudyName))
                                {
                                    // 以「比較」做為參考的基礎之 Study 之狀況。
                                    if (formulaData.ParentFormula.Params.Count > 0)
                                    {
                                        title = formulaData.ParentFormula.Params[0].Value;
                                    }

                                }
                                else if (formulaData.Name == null)  // 當沒有「指標線」名稱時，則用 Formula 的名稱做為代表。
                                {
                                    title = formulaData.ParentFormula.FormulaName;
                                }
                                sb.Append(title.ToCsvValue());
                                sb.Append(delimiter);
                            }
                            else
                            {

                                // Study values are read at the same bar index i as the price
                                // series.
                                var value = formulaData[i];
                                sb.Append(ValueToString(value));
                                sb.Append(delimiter);
                            }
                        }
                    }
                    // One extra delimiter after each area leaves an empty column that separates
                    // one area's studies from the next.
                    sb.Append(delimiter);
                }

                if (isFirstRow)
                {
                    // 以下主要讓上面的 Title 不會被推擠到其他列。
                    isFirstRow = false;
                    // After the title pass, i is set to leftIndex - 1 so the loop's increment
                    // brings it back to leftIndex and that bar is written as data.
                    i = leftIndex - 1;
                }

                // Rows end with CR LF whatever the platform.
                sb.Append("\r\n");
            }

            return sb.ToString();
        }


    }
}
