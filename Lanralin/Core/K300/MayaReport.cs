/*
 * Holds one disclosure report record, builds the address of its file, and writes it field by field
 * through SecRow's object writer. MayaReportList stores these records as an Int32 count followed
 * by each record, and on read it drops any record that fails to load.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Text; using System.IO;
namespace Lanralin.Core.K300 {
	#region <<MayaReport>>
	class MayaReport {
		public uint ReportNum;
		public uint CompanyID;
		public string Caption = string.Empty;
		public bool IsTradingStopped;
		public bool IsImportant;
		public string CodesList = string.Empty;
		public string Library = string.Empty;
		public bool IsPDF;
		public uint FilesNum;

		public MayaReport(uint report_num) {
			this.ReportNum = report_num;
		}
		public MayaReport(uint report_num, uint company_id, string caption) {
			this.ReportNum = report_num;
			this.CompanyID = company_id;
			this.Caption = caption;
		}
		#region <<Link>>
		/// <summary>
		/// Returns null unless ReportNum is non-zero and Library is set. Otherwise it joins the
		/// library and number into a PDF path (reports folder, 'e' prefix) or an HTM path (rhtm
		/// folder, 'h' prefix); e.g. Library "x", ReportNum 12 and IsPDF true end in
		/// reports/x/e12.pdf.
		/// </summary>
		public string Link {
			get {
				if (ReportNum == 0 || string.IsNullOrEmpty(Library))
					return null;

				string link = "http://mayafiles.tase.co.il/";
				if (IsPDF)
					link += "reports/" + Library + "/e" + ReportNum.ToString() + ".pdf";
				else
					link += "rhtm/" + Library + "/h" + ReportNum.ToString() + ".htm";
				return link;
			}
		}
		#endregion
		#region <<Write>>
		/// <summary>
		/// This field order is the stored layout and must match the read order in Load exactly.
		/// </summary>
		public void Write(BinaryWriter bw) {
			SecRow.WriteObject(bw, ReportNum);
			SecRow.WriteObject(bw, CompanyID);
			SecRow.WriteObject(bw, Caption);
			SecRow.WriteObject(bw, IsTradingStopped);
			SecRow.WriteObject(bw, IsImportant);
			SecRow.WriteObject(bw, CodesList);
			SecRow.WriteObject(bw, Library);
			SecRow.WriteObject(bw, IsPDF);
			SecRow.WriteObject(bw, FilesNum);
		}
		#endregion
		#region <<Load>>
		/// <summary>
		/// Reads values in the same order Write emits them; any cast mismatch or read error is
		/// caught and logged, and the method returns null instead of throwing.
		/// </summary>
		static public MayaReport Load(BinaryReader br) {
			try
			{
				uint report_num = (uint)SecRow.ReadObject(br);
				MayaReport mr = new MayaReport(report_num);
				mr.CompanyID = (uint)SecRow.ReadObject(br);
				mr.Caption = SecRow.ReadObject(br) as string;
				mr.IsTradingStopped = (bool)SecRow.ReadObject(br);
				mr.IsImportant = (bool)SecRow.ReadObject(br);
				mr.CodesList = SecRow.ReadObject(br) as string;
				mr.Library = SecRow.ReadObject(br) as string;
				mr.IsPDF = (bool)SecRow.ReadObject(br);
				mr.FilesNum = (uint)SecRow.ReadObject(br);
				return mr;
			}
			catch
			{
				AceLogger.WriteError("K300 - Dump load - error loading MayaReport");
			}
			return null;
		}
		#endregion
	}
	class MayaReportList : List<MayaReport>, IHubObject {
		#region << IHubObject >>
		public void Read(BinaryReader br) {
			// Existing entries are discarded first. Reports that fail to load are skipped, so
			// Count can end below the stored count.
			this.Clear();
			int cnt = br.ReadInt32();
			for (int i = 0; i < cnt; i++) {
				MayaReport mr = MayaReport.Load(br);
				if(mr != null)
					this.Add(mr);
			}
		}
		public void Write(BinaryWriter bw) {
			// Writes from a snapshot array so the written count and the records that follow agree.
			MayaReport[] arr = this.ToArray();
			bw.Write(arr.Length);
			foreach (MayaReport mr in arr)
				mr.Write(bw);
		}
		#endregion
	}
	#endregion
}
