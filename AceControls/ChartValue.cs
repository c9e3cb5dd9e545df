/*
 * Plain containers for chart data: a value string paired with its format string, a named list of
 * such values, and values keyed by an integer.
 */
using System.Collections.Generic;

namespace Solvelin.Ace.UI
{
    public class ChartValueJs
    {
        public string sval;
        public string fmt;

        public ChartValueJs()
        {
        }
    }

    public class ChartValuesInfoJs
    {
        public string name;
        public List<ChartValueJs> values;

        public ChartValuesInfoJs()
        {
            name = string.Empty;
            values = new List<ChartValueJs>();
        }
    }

    public class ChartDateNameVals : Dictionary<int, ChartValueJs>
    {
        public ChartDateNameVals()
        {
        }
    }
}
