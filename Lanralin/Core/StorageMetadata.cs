/*
 * Reads and writes the XML layout of a storage file. A root "Storage" element has a "Metadata"
 * element as its first child, carrying the file attributes, an optional ExternalDataFile element
 * and a "Fields" list of Field elements. LoadFromFile checks the root, builds a UserFileInfo with
 * LoadInfoFromXml, then builds the fields with LoadFieldsFromXml, which turns each Field element
 * into a UserFieldInfo. SaveMetadataToXml builds the same shape through GetFieldsAsElements and
 * FieldToXml, so attribute names must stay in step between the load and save paths.
 */
using FensaVio;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Xml;

namespace Lanralin.Core
{
	public class StorageMetadata 
	{
		/// <summary>
		/// Loads the metadata only. The returned info gets FileName set to the path, and the fields
		/// come from the root's first child. Problems surface as exceptions, and a root named
		/// "Spread" gets its own message. A file that names an external data file must not also
		/// carry a Data section under the root.
		/// </summary>
		public static UserFileInfo LoadFromFile(string fileName, string relFolder, bool isLocal, out List<FieldInfo> fields)
		{
			fields = null;
			Trace.Assert(!string.IsNullOrEmpty(fileName));

			var doc = new XmlDocument();
			doc.Load(fileName);
			XmlElement elRoot = doc.DocumentElement;
			if (elRoot == null)
				throw new Exception("Storage file has no data ");
			if (elRoot.Name != FileRootElement)
			{
				if (elRoot.Name == "Spread")
					throw new Exception("FarPoint Storage file is obsolete and its not supported anymore");
				throw new Exception("Contains bad root element: " + elRoot.Name);
			}
			UserFileInfo fi = LoadInfoFromXml(elRoot, isLocal, relFolder);
			fi.FileName = fileName;
			var elMetadta = elRoot.FirstChild as XmlElement;
			fields = LoadFieldsFromXml(fi, elMetadta);
			var elData = elRoot.SelectSingleNode(StorageMetadata.DataRootElement) as XmlElement;
			if (!string.IsNullOrEmpty(fi.DataFileName) && elData != null)
				throw new Exception("Storage file " + fileName + " must not contain data section if ExternalDataFile is set.");
			return fi;
		}

		/// <summary>
		/// Reads the file attributes from the root's first child, which must be an element. A
		/// Folder attribute is allowed only when no relFolder was passed (asserted). The NameSpace
		/// attribute is read afterwards, so it wins and marks the folder as coming from the
		/// namespace. IsLocal from the file is used only when the caller passes no value.
		/// </summary>
		public static UserFileInfo LoadInfoFromXml(XmlElement elRoot, bool? isLocalFile = null, string relFolder = null)
		{
			if (elRoot.Name != StorageMetadata.FileRootElement)
				throw new Exception("bad xml: missing root 'Storage' element ");
			string symbol = null;
			bool isAccount = false;
			string folder = relFolder;
			bool isFolderFromNS = false;
			bool isLocal = true;
			if (isLocalFile.HasValue)
				isLocal = isLocalFile.Value;
			UserFileType dataFileKind = UserFileType.Xml;
			var elMetadta = elRoot.FirstChild as XmlElement;
			if (elMetadta.HasAttributes)
			{
				string attr = elMetadta.GetAttribute("Symbol");
				if (string.IsNullOrEmpty(symbol) && !string.IsNullOrEmpty(attr))
					symbol = attr;
				attr = elMetadta.GetAttribute("Folder");
				if (!string.IsNullOrEmpty(attr))
				{
					Trace.Assert(folder == null);
					folder = attr;
				}
				if (!isLocalFile.HasValue)
				{
					attr = elMetadta.GetAttribute("IsLocal");
					if (!string.IsNullOrEmpty(attr))
						isLocal = bool.Parse(attr);
				}
				attr = elMetadta.GetAttribute("NameSpace");
				if (!string.IsNullOrEmpty(attr))
				{
					folder = attr;
					isFolderFromNS = true;
				}
				// The value "Xlsx" is read as "Xls" before parsing, so both spellings load as the
				// same kind; a value the enum cannot parse throws.
				attr = elMetadta.GetAttribute("DataFileKind");
				if (!string.IsNullOrEmpty(attr))
				{
					if (attr == "Xlsx")
						attr = "Xls";
					if (!Enum.TryParse<UserFileType>(attr, out dataFileKind))
						throw new AceException("Bad DataFileKind attribute ");
				}
				// bool.Parse accepts only true or false, ignoring case, and throws on anything
				// else.
				attr = elMetadta.GetAttribute("IsAccount");
				if (!string.IsNullOrEmpty(attr))
					isAccount = bool.Parse(attr);
			}
			if (string.IsNullOrEmpty(symbol))
				throw new Exception("bad xml: missing symbol attribute ");
			// The path starts at the root's parent, the document node, so it finds an
			// ExternalDataFile element anywhere in the document, including inside Metadata, where
			// the save path writes it. Blank text counts as no external file.
			var elExtData = elRoot.SelectSingleNode("..//ExternalDataFile") as XmlElement;
			string externalDataFileName = null;
			if (elExtData != null && !string.IsNullOrEmpty(elExtData.InnerText.Trim()))
				externalDataFileName = elExtData.InnerText.Trim();
			var fi = new UserFileInfo(symbol, folder, isFolderFromNS, null, isLocal, isAccount, dataFileKind, null,
				externalDataFileName);
			return fi;
		}

		/// <summary>
		/// Builds Storage/Metadata into a document that has no root yet. saveAll adds IsLocal and
		/// the Folder form of a non-user namespace, while a user namespace is written as NameSpace
		/// whenever present. Exceptions, including appending a second root to a document that
		/// already has one, are logged and give false.
		/// </summary>
		public static bool SaveMetadataToXml(XmlDocument doc, UserFileInfo info, List<FieldInfo> fields, bool saveAll)
		{
			if (info == null)
				throw new AceException("Storge must be open ");
			try
			{
				XmlElement elUry = doc.CreateElement(StorageMetadata.MetaRootElement);
				elUry.SetAttribute("Symbol", info.Symbol);
				if (!string.IsNullOrEmpty(info.NameSpace))
				{
					if (info.IsUserNS)
						elUry.SetAttribute("NameSpace", info.NameSpace);
					else
					if (saveAll)
						elUry.SetAttribute("Folder", info.NameSpace);
				}
				if (saveAll)
					elUry.SetAttribute("IsLocal", info.IsLocal.ToString());
				elUry.SetAttribute("DataFileKind", info.UserFileType.ToString());
				elUry.SetAttribute("IsAccount", info.IsAccount.ToString());
				elUry.SetAttribute("FileName", info.FileName);
				if (!string.IsNullOrEmpty(info.DataFileName))
				{
					// Without saveAll, the element is written only when the data file's name and
					// the storage file's name differ once extensions are dropped, ignoring case.
					// FileName "a.xml" with DataFileName "A.xlsx" reduces to the same stem, so the
					// element is skipped.
					if (saveAll || string.Compare(Path.ChangeExtension(info.DataFileName, ""), Path.ChangeExtension(info.FileName, ""), true) != 0)
					{
						XmlElement elDataFile = doc.CreateElement("ExternalDataFile");
						elDataFile.InnerText = info.DataFileName.ToString();
						elUry.AppendChild(elDataFile);
					}
				}
				XmlElement elMetadta = GetFieldsAsElements(doc, fields);
				elUry.AppendChild(elMetadta);

				XmlElement elDoc = doc.CreateElement(StorageMetadata.FileRootElement);
				elDoc.AppendChild(elUry);
				doc.AppendChild(elDoc);
			}
			catch (Exception ex)
			{
				AceLogger.WriteException(ex, "Failed to create " + info.FileName);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Collects a UserFieldInfo for each Fields/Field element under the metadata element, in
		/// document order. The first field that reports an error aborts the load with an exception.
		/// </summary>
		public static List<FieldInfo> LoadFieldsFromXml(UserFileInfo info, XmlElement elMeta)
		{
			var ret = new List<FieldInfo>();

			XmlNodeList fields = elMeta.SelectNodes(StorageMetadata.FieldsElement + "/Field");
			foreach (XmlElement el in fields)
			{
				UserFieldInfo efi;
				var err = LoadFieldFromXml(info, el, out efi);
				if (!string.IsNullOrEmpty(err))
					throw new AceException("bad field: " + err);
				ret.Add(efi);
			}

			return ret;
		}

		/// <summary>
		/// Returns an error message or null, and fills the out field only on success. Name falls
		/// back to the Caption attribute. Xls files must give FieldKeyRef and FieldColumn, and
		/// XlsFieldReference.TryParse reports its errors the same way. The field takes the file's
		/// namespace and editability, with "Storage" as its source.
		/// </summary>
		static string LoadFieldFromXml(UserFileInfo fileInfo, XmlElement el, out UserFieldInfo field)
		{
			field = null;

			var attrs = el.Attributes;
			var fldSymbol = attrs["Symbol"].Value;
			string name = null;
			if (el.HasAttribute("Name") && attrs["Name"] != null)
				name = attrs["Name"].Value;
			if (name == null && el.HasAttribute("Caption") && attrs["Caption"] != null)
				name = attrs["Caption"].Value;
			string header = null;
			if (el.HasAttribute("Header") && attrs["Header"] != null)
				header = attrs["Header"].Value;
			string fmt = null;
			if (el.HasAttribute("Format") && attrs["Format"] != null)
				fmt = attrs["Format"].Value;
			XlsFieldReference xlsFieldRef = null;
			if (fileInfo.UserFileType == UserFileType.Xls)
			{
				if (!el.HasAttribute("FieldKeyRef") || attrs["FieldKeyRef"] == null)
					return "Bad xlsx storage - no FieldKeyRef attribute";
				if(!el.HasAttribute("FieldColumn") || attrs["FieldColumn"].Value == null)
					return "Bad xlsx storage - no FieldColumn attribute";
				var err = XlsFieldReference.TryParse(attrs["FieldKeyRef"].Value, attrs["FieldColumn"].Value, out xlsFieldRef);
				if (err != null)
					return err;
			}
			var isEditable = fileInfo.IsEditable;
			var fileName = fileInfo.NameSpace;
			field = new UserFieldInfo(fldSymbol, fileName, name, header, StorageMetadata.FileRootElement, isEditable, fmt, xlsFieldRef);
			return null;
		}

		/// <summary>
		/// Every field must be a UserFieldInfo (asserted); each one becomes a Field element, in
		/// list order, under a new Fields element.
		/// </summary>
		public static XmlElement GetFieldsAsElements(XmlDocument doc, List<FieldInfo> fields)
		{
			var el = doc.CreateElement(StorageMetadata.FieldsElement);
			foreach(var f in fields)
			{
				var ue = f as UserFieldInfo;
				Trace.Assert(ue != null);
				var elf = doc.CreateElement("Field");
				FieldToXml(ue, elf);
				el.AppendChild(elf);
			}
			return el;
		}

		/// <summary>
		/// Writes the attributes that LoadFieldFromXml reads back. An empty Name, Header or format
		/// is omitted, and the reference pair is written only when a reference is set.
		/// </summary>
		public static void FieldToXml(UserFieldInfo efi, XmlElement el)
		{
			el.SetAttribute("Symbol", efi.Symbol);
			if (!string.IsNullOrEmpty(efi.Name))
				el.SetAttribute("Name", efi.Name);
			if (!string.IsNullOrEmpty(efi.Header))
				el.SetAttribute("Header", efi.Header);
			if (efi.Formatter != null && !string.IsNullOrEmpty(efi.Formatter.FormatString))
				el.SetAttribute("Format", efi.Formatter.FormatString);
			if (efi.Reference != null)
			{
				el.SetAttribute("FieldKeyRef", efi.Reference.KeyRef.ToString());
				el.SetAttribute("FieldColumn", efi.Reference.FieldColumn);
			}
		}

		/// <summary>
		/// Finds the Field element under Metadata/Fields, relative to the document element, whose
		/// Symbol matches exactly, treating a null symbol as empty. parentEl returns the Fields
		/// element even when nothing matches, in which case the result is null.
		/// </summary>
		public static XmlElement GetFieldElement(XmlDocument doc, string fldSymbol, out XmlElement parentEl)
		{
			if (doc == null)
				throw new AceException("Metadata file must be open ");
			string path = string.Format("{0}/{1}", StorageMetadata.MetaRootElement, StorageMetadata.FieldsElement);
			parentEl = doc.DocumentElement.SelectSingleNode(path) as XmlElement;
			path = "Field";
			foreach (XmlElement elField in parentEl.SelectNodes(path))
			{
				if (elField.HasAttribute("Symbol") && elField.GetAttribute("Symbol") == (fldSymbol ?? ""))
					return elField;
			}
			return null;
		}

		public const string FileRootElement = "Storage";
        public const string MetaRootElement = "Metadata";
        public const string FieldsElement = "Fields";
        public const string DataRootElement = "Data";
	}

	/// <summary>
	/// Field read from a storage file; its format string decides the Formatter and, through
	/// SetMissingProps, the data type.
	/// </summary>
	public class UserFieldInfo : FieldInfo
	{
		/// <summary>
		/// Sentinel that is editable and has no format, so its type is string.
		/// </summary>
		static public readonly UserFieldInfo Empty = new UserFieldInfo("", null, null, null, null, true, null, null);

		public UserFieldInfo(string symbol, string nameSpace, string name, string header, string source, string fmtStr)
			: this(symbol, nameSpace, name, header, source, false, fmtStr, null)	{}

		/// <summary>
		/// The base gets no type or formatter. With no format string, a default Formatter and
		/// string type are set. Otherwise a legacy format is tried first, then a new Formatter for
		/// the string, and DataType is left for SetMissingProps to infer from it. The TypeConverter
		/// is looked up last, once DataType is known.
		/// </summary>
		public UserFieldInfo(string symbol, string nameSpace, string name, string header, string source,
			bool isEditable, string fmtStr, XlsFieldReference reference) : base(symbol, nameSpace, name, header, source, null, null, null,
			false, isEditable, 0)
		{
			if (string.IsNullOrEmpty(fmtStr))
			{
				Formatter = new Formatter();
				DataType = typeof(string);
			}
			else
			{
				Formatter oldFmt;
				if (Core.Formatter.TryParseOldFormatter(fmtStr, out oldFmt))
					Formatter = oldFmt;
				else
					Formatter = new Formatter(fmtStr);
			}
			this.Reference = reference;
			SetMissingProps();
			Converter = TypeDescriptor.GetConverter(DataType);
			if (Converter == null)
				throw new AceException("No converter for type " + DataType.FullName);
		}

		public XlsFieldReference Reference {get;set;}
		public TypeConverter Converter { get;  private set; }
		/// <summary>
		/// Tries to convert to DataType; on failure it returns false, and convertedData holds
		/// whatever TryCangeType left there.
		/// </summary>
		public bool TryConvert(object data, out object convertedData)
		{
			convertedData = null;
			if (!FensaVio.Misc.TryCangeType(data, DataType, out convertedData))
				return false;
			return true;
		}
	}
}
