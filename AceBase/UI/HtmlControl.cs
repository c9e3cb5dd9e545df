/*
 * Defines a single-item details control whose template type can be set at runtime, plus plain
 * classes that the page's export JSON is deserialized into and that carry that export into a drag
 * and drop based Excel export. Setting DetailsType clears the shown symbol and re-runs the
 * items-changed path, so the template is chosen again.
 */
using System;
using System.ComponentModel;
using Lanralin;
using Lanralin.CoreClient;

namespace Solvelin.Ace.UI
{
	[MziControl("פרטים לנייר", "הצגת פרטים לנייר", "__DetailsIcon.png", MziControlUsage.All, "מידע לנייר בודד")]
	[TypeConverter(typeof(MziControlTypeConverter))]
	[AceBridge(AceBridgeType.Sender)]
	[NeededTool("Solvelin.Ace.UI.ItemChooser")]
	[NeededTool("Solvelin.Ace.UI.ParamChooser")]
	public class HtmlControl : HtmlDetailsBase
	{
		/// <summary>
		/// Null makes GetTypeName fall back to the HtmlDetails class name.
		/// </summary>
		string m_DetailsType = null;

		public HtmlControl() 
			: base(AceBase.ApplicationOptions.HtmlDetailsPageNew)
		{
		}

		protected override string GetTypeName()
		{
			return DetailsType != null ? DetailsType : typeof(HtmlDetails).Name;
		}

		[Saveable]
		public string DetailsType
		{
			get { return m_DetailsType; }
			set
			{
				if (m_DetailsType == value) return;
				m_DetailsType = value;
				// Clearing the symbol makes the items-changed check see a difference and apply the
				// active item again.
				m_HtmlSymbol = null;
				OnClusterItemsChanged();
			}
		}

		protected override string GetItemHtmlTemplate(string type = null)
		{
			try
			{
				return base.GetItemHtmlTemplate(type);
			}
			catch(Exception)
			{
				// Any failure of the base lookup, such as a type absent from the templates XML,
				// falls back to the template "stock".
				return "stock";
			}
		}
	}

	public class JSDataObject
	{
		public string name;
		public int col;
		public int row;
		public string value;
		public string stylename;

		/// <summary>
		/// Returns a double when the text parses as a number, otherwise the text itself.
		/// </summary>
		public object GetValue()
		{
			double d;
			if (TryGetNumber(out d))
			{
				return d;
			}
			return value;
		}

		public bool TryGetNumber(out double d)
		{
			d = double.NaN;
			if (String.IsNullOrEmpty(value)) return false;
			// The field itself is trimmed, so the value keeps the trimmed form afterwards.
			value = value.Trim();
			// Accepts an optional sign, digits with dots and commas, and one suffix; e.g. "1,250k"
			// drops commas to 1250 and becomes 1250000, and "12.5%" becomes 0.125.
			if (value == (rx_i)@"^([+-]?[\d\.,]+)([%mk]?)$")
			{
				if (!double.TryParse(rx.D1.Replace(",", ""), out d)) return false;
				string mag = rx.D2;
				if (mag == "") return true;
				if (mag == "%") d = d / 100;
				if (mag == "k" || mag == "K") d = d * 1000;
				if (mag == "m" || mag == "M") d = d * 1000000;
				return true;
			}
			return false;
		}
	}

	public class JSRowObject
	{
		public string name;
		public JSDataObject[] rows;
	}

	public class JSTableObject
	{
		public string name;
		public JSRowObject[] table;
	}

	public class JSExportObject
	{
		public JSTableObject[] data;
	}

	public class HtmlExportDragData
	{
		public HtmlExportDragData(JSExportObject data)
		{
			Data = data;
		}

		public JSExportObject Data { get; private set; }

		public ClientCluster Cluster { get; set; }
	}
}
