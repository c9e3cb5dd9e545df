/*
 * Turns XML result elements from the core into change notifications for an owner. Each subclass
 * pulls one value out of the element passed to ProcessResult and keeps it in LastValue. When that
 * value differs from the last one, it calls the owner's OnCoreInfoValueChanged with the old and
 * new values. FileInfoUser also copies a file from the core location into a local target folder
 * before notifying, and OnConnected lets the attribute trackers re-announce their current value.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace Lanralin.CoreClient
{
	public abstract class CoreInfoUser : ICoreInfoUser, ICoreClientBase
	{
		/// <summary>
		/// Owner to notify; it may be null, and every notifying call checks it first.
		/// </summary>
		protected ICoreInfoUserOwner m_Owner;
		/// <summary>
		/// Last value seen, kept as a string; subclasses compare the next value against it to
		/// decide whether to notify.
		/// </summary>
		public string LastValue { get; set; }
		public CoreInfoUser(ICoreInfoUserOwner owner)
		{
			m_Owner = owner;
		}
		public abstract void ProcessResult(XElement elm);
		public virtual void OnConnected()
		{
		}

		public void OnPermissions()
		{
		}

		/// <summary>
		/// Returns null for a null element or a missing attribute instead of throwing, so callers
		/// can compare the result directly.
		/// </summary>
		public static string ElmentAttributeValue(XElement elm, string attrName)
		{
			if (elm == null)
				return null;
			var attr = elm.Attribute(attrName);
			if (attr == null)
				return null;
			return attr.Value;
		}
	}

	public class ParamsInfoUser : CoreInfoUser
	{
		public ParamsInfoUser(ICoreInfoUserOwner owner)
			: base(owner)
		{
		}

		public override void ProcessResult(XElement elm)
		{
			if (elm == null)
				return;
			try
			{
				var pElm = elm.Element("ParamsTree");
				if (pElm == null)
					return;
				var updTime = ElmentAttributeValue(pElm, "UpdateTime");
				// Notifies only on a change: with LastValue "A" and UpdateTime "B", the owner gets
				// ("A","B") and LastValue becomes "B". A missing attribute yields null, which also
				// counts as a change from a non-null value.
				if (updTime != LastValue)
				{
					var oldVal = LastValue;
					LastValue = updTime;
					if (m_Owner != null)
						m_Owner.OnCoreInfoValueChanged(oldVal, LastValue);
				}
			}
			catch (Exception)
			{
			}
		}
		public override void OnConnected()
		{
			// Sends the current value as both old and new, so the owner can refresh even though
			// nothing changed.
			if (m_Owner != null)
				m_Owner.OnCoreInfoValueChanged(LastValue, LastValue);
		}

		public void OnPermissions()
		{
		}
	}

	public class FileInfoUser : CoreInfoUser
	{
		public FileInfoUser(ICoreInfoUserOwner owner, string fname)
			: this(owner, fname, "")
		{
		}

		DateTime m_LastProcessTime = DateTime.MinValue;
		/// <summary>
		/// Throttle window of one minute, checked at the top of ProcessResult; while
		/// m_LastProcessTime stays MinValue, that check lets every call through.
		/// </summary>
		TimeSpan m_AllowPrecessDiff = new TimeSpan(0, 1, 0);

		public FileInfoUser(ICoreInfoUserOwner owner, string fname, string targetFolder)
			: base(owner)
		{
			FileName = fname;
			TargetFolder = targetFolder;
			FileLocation = "";
			FileLength = 0;

			// Reads the existing local copy's write time and length, so the first result from the
			// core can be compared against them.
			GetClientFileInfo();
		}

		public string FileLocation { get; private set; }
		public string TargetFolder { get; private set; }
		public string FileName { get; private set; }
		public DateTime FileTime { get; private set; }
		public long FileLength { get; private set; }

		private void GetClientFileInfo()
		{
			if (string.IsNullOrEmpty(TargetFolder))
				return;
			var fpath = System.IO.Path.Combine(TargetFolder, FileName);
			try
			{
				if (!System.IO.File.Exists(fpath))
					return;
				var finfo = new System.IO.FileInfo(fpath);
				if (finfo == null)
					return;
				FileTime = finfo.LastWriteTime;
				FileLength = finfo.Length;
			}
			catch
			{
				FileTime = DateTime.MinValue;
				FileLength = 0;
			}
		}

		public override void ProcessResult(XElement elm)
		{
			if (m_LastProcessTime != DateTime.MinValue && (DateTime.Now - m_LastProcessTime) < m_AllowPrecessDiff)
				return;
			var fInfo = elm.Element("FilesInfo");
			if (fInfo == null)
				return;
			var dir = ElmentAttributeValue(fInfo, "Dir");
			if (!string.IsNullOrEmpty(dir))
				FileLocation = CoreClient.Instance.GetCorePath(dir);
			var elms = fInfo.Elements().Where(el => el.Name == "File");
			foreach (var file in elms)
			{
				if (file.Name != "File")
					continue;
				// Only the first File entry whose lowercased Name equals FileName is handled; the
				// return below ends the scan after it.
				if (ElmentAttributeValue(file, "Name").ToLower() != FileName)
					continue;
				var lenStr = ElmentAttributeValue(file, "Length");
				var timeStr = ElmentAttributeValue(file, "Time");
				DateTime time;
				if (!DateTimeParser.TryParseExact(timeStr, out time))
					return;
				var oldVal = LastValue;
				LastValue = timeStr;
				// Times are compared through ToString, so a difference finer than the default
				// format shows does not trigger a copy.
				if (FileTime.ToString() != time.ToString())
				{
					long length = 0;
					if (long.TryParse(lenStr, out length))
						FileLength = length;
					// FileTime and the owner notification advance only after a successful copy, so
					// a failed copy is tried again on a later result; LastValue has already moved
					// on.
					if (CopyToClient())
					{
						FileTime = time;
						Logger.WriteInfo("FileInfoUser: copy {0} file from {1} to {2}", FileName, FileLocation, TargetFolder);
						if (m_Owner != null)
							m_Owner.OnCoreInfoValueChanged(oldVal, LastValue);
					}
				}
				return;
			}
		}

		/// <summary>
		/// Copies into a temp file first, then moves it onto the target stamped with the source's
		/// write time. Returns false when a folder is unset, when the target already carries the
		/// same write time, or when an error is logged.
		/// </summary>
		public bool CopyToClient()
		{
			if (string.IsNullOrEmpty(TargetFolder) || string.IsNullOrEmpty(FileLocation))
				return false;
			var src = System.IO.Path.Combine(FileLocation, FileName);
			var trgt = System.IO.Path.Combine(TargetFolder, FileName);
			try
			{
				var t = System.IO.File.GetLastWriteTime(src);
				if (System.IO.File.Exists(trgt) && System.IO.File.GetLastWriteTime(trgt) == t)
					return false;
				var tempTarget = AceFile.Instance.GetTempFileName("", FileName);
				System.IO.File.Copy(src, tempTarget, true);
				return AceFile.MoveFileWithTime(tempTarget, trgt, t);
			}
			catch (Exception e)
			{
				AceLogger.WriteException(e, string.Format("FileInfoUser: fail to copy file from {0} to {1}", src, trgt));
			}
			return false;
		}
	}

	public class ElementAttrInfoUser : CoreInfoUser
	{
		public ElementAttrInfoUser(ICoreInfoUserOwner owner, string element, string attr)
			: base(owner)
		{
			ElementName = element;
			AttrName = attr;
		}

		public string ElementName { get; private set; }
		public string AttrName { get; private set; }

		public override void ProcessResult(XElement elm)
		{
			if (elm == null)
				return;
			try
			{
				var pElm = elm.Element(ElementName);
				if (pElm == null)
					return;
				var updTime = ElmentAttributeValue(pElm, AttrName);
				if (updTime != LastValue)
				{
					var oldVal = LastValue;
					LastValue = updTime;
					if (m_Owner != null)
						m_Owner.OnCoreInfoValueChanged(oldVal, LastValue);
				}
			}
			catch (Exception)
			{
			}
		}
		public override void OnConnected()
		{
			if (m_Owner != null)
				m_Owner.OnCoreInfoValueChanged(LastValue, LastValue);
		}
	}

	public class LanralinHistInfoUser : ElementAttrInfoUser
	{
		public LanralinHistInfoUser(ICoreInfoUserOwner owner)
			: base(owner, "LanralinHist", "UpdateDate")
		{
		}
	}
}
