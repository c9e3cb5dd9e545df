/*
 * Holds a parsed message whose fields live in the base class store, read and written by key name
 * through Get and Set. The internal constructor turns raw string fields into typed values. Each
 * getter unboxes to its value type, so a key not yet set would throw rather than yield a default.
 */
using TaltaVan;

namespace TaltaVan.Spider
{
	public class HEMessage : SpiderMessageBase
	{
		public uint ReportNum
		{
			get { return (uint)Get("ReportNum"); }
			set { Set("ReportNum", value, typeof(uint)); }
		}

		public uint CompanyID
		{
			get { return (uint)Get("CompanyID"); }
			set { Set("CompanyID", value, typeof(uint)); }
		}

		public bool IsTradingStopped
		{
			get { return (bool)Get("IsTradingStopped"); }
			set { Set("IsTradingStopped", value, typeof(bool)); }
		}

		public bool IsImportant
		{
			get { return (bool)Get("IsImportant"); }
			set { Set("IsImportant", value, typeof(bool)); }
		}

		public string CodesList
		{
			get { return (string)Get("CodesList"); }
			set { Set("CodesList", value, typeof(string)); }
		}

		
		internal HEMessage(string sReportNum, string sCompanyID, string sTradStatus, string sImportance, string sCodes)
		{
			this.ReportNum  = SpiderParser.ParseUInt32( sReportNum);
			this.CompanyID = SpiderParser.ParseUInt32(sCompanyID);
			// Only the exact string "1" yields true; "0", any other text or null gives false, with
			// no error raised.
			this.IsTradingStopped = sTradStatus == "1" ? true : false;
			this.IsImportant = sImportance == "1" ? true : false;
			this.CodesList = sCodes;
		}
	}
}
