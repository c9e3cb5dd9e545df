/*
 * Chart control built on HtmlClusterBase. Each time it is activated, it builds its query text with
 * GetCql and passes it to SetHtmlCluster.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;


using Lanralin.Core;
using Lanralin.CoreClient;
using Solvelin.Ace.Util;
using Lanralin;
using Solvelin.Ace.UI;
using System.Windows.Forms.DataVisualization.Charting;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// מציג גרף בין 2 שדות
    /// </summary>
    [MziControl("גרף שדות", "גרף SKEW", @"__FieldsGraph.png", MziControlUsage.All, "Robin")]
    [TypeConverter(typeof(MziControlTypeConverter))]
    public class HtmlFieldsChart : HtmlClusterBase
    {
		public HtmlFieldsChart()
            : base(AceBase.ApplicationOptions.FieldsChart)
		{
			DoItemNavigate(new Item("")); // force item navigate
		}

        protected override void OnControlActivate(bool firstTime)
        {
            base.OnControlActivate(firstTime);
            var cql = GetCql();
            SetHtmlCluster(cql);
        }

        protected virtual String GetCql()
        {
            var key = "fieldschart";
            // Fields configured for the 'fieldschart' key must be present, or activation throws.
            // The text returned below is fixed and does not use them.
            if (String.IsNullOrEmpty(ClustersFields[key]))
            {
                throw (E)("error - no cluster fields for " + key);
            }
            return "select exercise_price_nominal:15,iv_future:15,value:20 from maofshortcall  none,nototal  where exercise_price_nominal > 1 and iv_future>0";
        }
    }

}
