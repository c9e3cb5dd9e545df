/*
 * Two small report records built from text fields, both stored in the base class's named, typed
 * value store. HCMessage describes a report by number, company, library, a format flag and a file
 * count. HDMessage pairs a report number with its caption.
 */
using System;
using System.Net.Sockets;
using TaltaVan;
using TaltaVan.Spider;

namespace TaltaVan.Spider
{
	public class HCMessage : SpiderMessageBase
	{
		public UInt32 ReportNum
		{
			get { return (UInt32)Get("ReportNum"); }
			set { Set("ReportNum", value, typeof(UInt32)); }
		}
		public UInt32 CompanyID
		{
			get { return (UInt32)Get("CompanyID"); }
			set { Set("CompanyID", value, typeof(UInt32)); }
		}
		public String Library
		{
			get { return (String)Get("Library"); }
			set { Set("Library", value, typeof(String)); }
		}
		public Boolean IsPDF
		{
			get { return (Boolean)Get("IsPDF"); }
			set { Set("IsPDF", value, typeof(Boolean)); }
		}
		public UInt32 FilesNum
		{
			get { return (UInt32)Get("FilesNum"); }
			set { Set("FilesNum", value, typeof(UInt32)); }
		}

		internal HCMessage(String sRecordNum, String sCompanyID, String sLibrary, String sReportFormat, String sFilesNum)
			: base()
		{
			// Numeric fields go through SpiderParser rather than UInt32.Parse, so this constructor
			// has no blank check of its own.
			ReportNum = SpiderParser.ParseUInt32(sRecordNum);
			CompanyID = SpiderParser.ParseUInt32(sCompanyID);
			Library = sLibrary;
			// Only the exact text "1" counts as PDF; "0", "1 " with a trailing space, or an empty
			// string all give false.
			IsPDF = sReportFormat == "1" ? true : false;
			FilesNum = SpiderParser.ParseUInt32(sFilesNum);
		}
	}

	public class HDMessage : SpiderMessageBase
	{
		public UInt32 ReportNum
		{
			get { return (UInt32)Get("ReportNum"); }
			set { Set("ReportNum", value, typeof(UInt32)); }
		}
		public String ReportCaption
		{
			get { return (String)Get("ReportCaption"); }
			set { Set("ReportCaption", value, typeof(String)); }
		}

		internal HDMessage(String sReportNum, String caption)
			: base()
		{
			ReportNum = SpiderParser.ParseUInt32(sReportNum);
			// The caption is stored as given, with no trimming.
			ReportCaption = caption;
		}
	}
}
