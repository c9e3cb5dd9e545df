/*
 * Keeps user-defined field metadata in an XML file and the field values in memory, keyed by field
 * symbol, context symbol and item. StorageFile edits the metadata XML, then has the subclass
 * rewrite and reread its values. It serves single values through GetData and UpdatetData. Every
 * access to Fields and m_Values goes through the shared m_SynchObj lock. XlsStorage reads values
 * read-only from an .xlsx or .xlsm workbook with the OpenXml SDK. Each load fills a fresh
 * dictionary that replaces m_Values. Its write side returns a fixed message and it reports itself
 * as not editable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Lanralin.Core
{

    public abstract class StorageFile
    {
        public abstract UserFileType UserFileType { get; }

        /// <summary>
        /// The constructor calls this only when Info.DataFileName is null or empty, and it runs
        /// before GetIsEditable, which reads the data file name.
        /// </summary>
        protected abstract void SetDataFileName();
        public abstract string GetDataFileName();
        /// <summary>
        /// ReadAllValues reports success as a bool, while WriteAllValues returns a string that
        /// UpdatetData passes back to its own caller.
        /// </summary>
        protected abstract bool ReadAllValues();
        protected abstract string WriteAllValues();

        public UserFileInfo Info { get; private set; }
        public DateTime LastRead { get; protected set; }
        public Dictionary<string, FieldInfo> Fields { get; internal set; }

        /// <summary>
        /// Values keyed by field symbol, context symbol (empty for non-account storage) and item;
        /// XlsStorage replaces the whole instance on each successful read instead of editing it.
        /// </summary>
        protected FieldValuesDictionary m_Values = new FieldValuesDictionary();
        /// <summary>
        /// Guards Fields and m_Values; GetData is called while the lock is already held, which
        /// works because Monitor locks are reentrant on the same thread.
        /// </summary>
        internal object m_SynchObj = new object();

        /// <summary>
        /// Virtual calls run here before Fields is assigned, so overrides of SetDataFileName or
        /// GetIsEditable see Fields as null.
        /// </summary>
        protected StorageFile(UserFileInfo info)
        {
            Info = info;

            if (string.IsNullOrEmpty(Info.DataFileName))
                SetDataFileName();

            Info.IsEditable = GetIsEditable();
            LastRead = DateTime.MinValue;
            Fields = new Dictionary<string, FieldInfo>();
        }

        /// <summary>
        /// Add User Fields to storage, this function will also save the fields to storage xml file.
        /// </summary>
        /// <param name="fields"></param> List of new fields to add to storage
        /// <returns></returns>
        public bool AddFields(List<FieldInfo> fields, bool newStorage)
        {
            System.Diagnostics.Trace.Assert(this.Info != null);
            // Writing is refused by throwing, so no field is added to memory or the file when
            // AceFile disallows the file.
            if (!AceFile.Instance.AllowWriteUserFile(this.Info.FileName, out string err))
                throw new AceException(err);
            lock (m_SynchObj)
            {
                // Dictionary.Add throws on a symbol already present; fields earlier in the list
                // stay added and the metadata file is not saved.
                foreach (var fld in fields)
                    this.Fields.Add(fld.Symbol, fld);
            }

            // The whole field set, old and new, is written as a fresh metadata document, not only
            // the added fields.
            bool ret = SaveMetadataToFile(Info, this.Fields.Values.ToList());

            //If storage is new all values are empty, no need to update storage data, if storage is old we add field to storage xml and then update storage data
            if (!newStorage)
            {
                // The results of the value rewrite and reread are ignored; the method returns only
                // whether the metadata save succeeded.
                WriteAllValues();
                ReadAllValues();
            }

            return ret;
        }

        /// <summary>
        /// Set property and save to file. For now only "Caption" is supported.
        /// </summary>
        /// <param name="prop"></param>
        /// <param name="newVal"></param>
        /// <returns></returns>
        public virtual bool SetStorageProp(string prop, object newVal)
        {
            // Matching is case-insensitive, so "Caption" and "CAPTION" both set the in-memory
            // Info.Caption; any other name is ignored and the method still returns true.
            string p = prop.ToLower();
            if (p == "caption")
                Info.Caption = newVal.ToString();

            return true;
        }

        /// <summary>
        /// Add or update field to a user UDW Storage
        /// </summary>
        /// <param name="storageInfo"></param>
        /// <param name="fields"></param>
        /// <param name="fld2edit"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public static bool ModifyField(UserFileInfo storageInfo, Dictionary<string, FieldInfo> fields, UserFieldInfo fld2edit, out string error)
        {
            if (storageInfo == null)
                throw new Lanralin.AceException("Storge must be open ");

            // System-path files are rejected with an error message before the XML is loaded.
            if (AceFile.Instance.IsSysPath(storageInfo.FileName))
            {
                error = "לא ניתן לכתוב לקובץ מערכת";
                return false;
            }

            try
            {
                error = null;
                // The metadata file is reloaded from disk on each call, so the change is made
                // against the file's current content rather than any cached copy.
                XmlDocument doc = new XmlDocument();
                doc.Load(storageInfo.FileName);

                XmlElement parent;
                // GetFieldElement returns the matching Field element, or null, and also yields the
                // parent element where new fields belong.
                XmlElement field = StorageMetadata.GetFieldElement(doc, fld2edit.Symbol, out parent);

                if (field == null)
                {//new Field - Add to store
                    field = doc.CreateElement("Field");
                    StorageMetadata.FieldToXml(fld2edit, field);
                    parent.AppendChild(field);

                    // Dictionary.Add throws if the caller's dictionary already holds the symbol
                    // while the file did not; the catch below turns that into a false result with
                    // the message in error.
                    fields.Add(fld2edit.Symbol, fld2edit);
                }
                else
                {
                    // An existing element is overwritten in place and the dictionary entry
                    // replaced, so the field keeps its position in the file.
                    StorageMetadata.FieldToXml(fld2edit, field);
                    fields[fld2edit.Symbol] = fld2edit;
                }

                return AceFile.Instance.TryWriteUserXmlFile(null, doc, storageInfo.FileName);
            }
            catch (Exception ex)
            {
                // Any failure, including load, lookup or write errors, ends here with false and
                // the exception message in error.
                error = ex.Message;
                AceLogger.WriteException(ex, string.Format("Failed to add/upd field {0}", fld2edit.Symbol));
                return false;
            }

        }

        /// <summary>
        /// Delete a field from user UDW Storage
        /// </summary>
        /// <param name="fldSymbol"></param>
        /// <returns></returns>
        public bool RemoveField(string fldSymbol)
        {
            // Values are rewritten and reread only when the metadata change succeeded, so a failed
            // removal leaves the values untouched.
            bool res = RemoveField(Info, Fields, fldSymbol);
            if (!res)
                return false;

            WriteAllValues();
            ReadAllValues();
            return true;

        }

        public static bool RemoveField(UserFileInfo storageInfo, Dictionary<string, FieldInfo> fields, string symbol)
        {
            if (storageInfo == null)
                throw new Lanralin.AceException("Storge must be open ");

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(storageInfo.FileName);
                XmlElement parent;
                XmlElement field = StorageMetadata.GetFieldElement(doc, symbol, out parent);
                // A symbol missing from the file or from the dictionary is skipped, yet the
                // document is still written and the write result returned.
                if (field != null)
                    parent.RemoveChild(field);

                if (fields.ContainsKey(symbol))
                    fields.Remove(symbol);

                return AceFile.Instance.TryWriteUserXmlFile(null, doc, storageInfo.FileName);
            }
            catch (Exception x)
            {
                AceLogger.WriteException(x, "Failed to remove field " + symbol);
                return false;
            }
        }

        public bool SaveMetadataToFile(UserFileInfo info, List<FieldInfo> fields)
        {
            XmlDocument doc = new XmlDocument();
            // A new document is built from info and fields and then replaces the file at
            // info.FileName.
            if (!StorageMetadata.SaveMetadataToXml(doc, info, fields, false))
                return false;

            return AceFile.Instance.TryWriteUserXmlFile(null, doc, info.FileName);

        }

        /// <summary>
        /// For example, an existing read-only file gives false, while a file that does not exist
        /// yet gives true, since it could still be created.
        /// </summary>
        protected virtual bool GetIsEditable()
        {
            string file = this.GetDataFileName();
            if (AceFile.Instance.IsSysPath(file))
                return false;

            FileInfo fileInfo = new FileInfo(file);
            return (!fileInfo.Exists || !fileInfo.IsReadOnly);
        }


        public void LoadData()
        {
            ReadAllValues();
        }

        /// <summary>
        /// Returns null when no value is stored, and also for account storage when no context is
        /// given; other storages always use the empty context symbol.
        /// </summary>
        internal object GetData(Item item, Field field, Context context)
        {
            object value;
            lock (m_SynchObj)
            {
                string ctxSymb = string.Empty;
                if (Info.IsAccount)
                {
                    if (context == null)
                        return null;

                    ctxSymb = context.Symbol;
                }

                if (m_Values.TryGetValue(field.Symbol, ctxSymb, item, out value))
                    return value;
            }

            return null;

        }

        /// <summary>
        /// Only the text after the first colon is kept: "x:123" gives item "123" and "a:b:c" gives
        /// "b:c"; null or empty input gives null.
        /// </summary>
        protected Item GetItem(string itemId)
        {

            if (string.IsNullOrEmpty(itemId))
                return null;

            int index = itemId.IndexOf(":");
            if (index != -1)
                itemId = itemId.Substring(index + 1);

            Item item = new Item(itemId);

            return item;
        }


        /// <summary>
        /// Returns null when nothing changed or the change was applied in memory without a write;
        /// otherwise it returns an "!error!code!message" string or the text from WriteAllValues.
        /// </summary>
        public string UpdatetData(Item item, Field field, Context context, object value)
        {
            if (!Info.IsEditable)
                return "!error!No premission!Storage does not permit writing";

            lock (m_SynchObj)
            {
                // A plain Field is resolved to its UserFieldInfo through Fields by symbol; a
                // missing symbol returns a bad-symbol error.
                UserFieldInfo f = field as UserFieldInfo;
                if (f == null)
                {
                    FieldInfo fInfo;
                    if (!Fields.TryGetValue(field.Symbol, out fInfo))
                        return String.Format("!error!bad symbol!You have specified bad field symbol '{0}' when setting data for storage '{1}'", field, Info.FullSymbol);
                    f = (UserFieldInfo)fInfo;
                }
                if (f == null)
                    return String.Format("!error!invalid symbol!Field Symbol {0} invalid for storage {1}", field.Symbol, Info.FullSymbol);

                if (Info.IsAccount && context == null)
                    return String.Format("!error!context invalid for field {0}", field.Symbol);

                if (value != null)
                {
                    // A value of another type must pass TryConvert, which also replaces value with
                    // the converted result used below.
                    if (value.GetType() != f.DataType && !f.TryConvert(value, out value))
                        return String.Format("!error!bad format!The data should be of type '{0}'.", f.DataType.FullName);

                    object current = this.GetData(item, f, context);
                    if (value == current)
                        return null;//equal
                }

                string ctxSymb = string.Empty;
                if (Info.IsAccount && context != null && context.Symbol != null)
                    ctxSymb = context.Symbol;

                // A null value removes the entry; when no entry existed, there is nothing to
                // persist, so the method returns null without writing.
                if (value == null)
                {
                    bool ret = m_Values.Remove(f.Symbol, ctxSymb, item);
                    if (!ret)
                        return null;
                }
                else
                {
                    m_Values.SetValue(f.Symbol, ctxSymb, item, value);
                }
            }

            return WriteAllValues();
        }

        public void Refresh()
        {
            this.ReadAllValues();
        }

    }

    /// <summary>
    /// Spreadsheet-backed storage whose values are read from a workbook next to the metadata file
    /// and never written back.
    /// </summary>
    public class XlsStorage : StorageFile
    {

        public XlsStorage(UserFileInfo info) : base (info)
        {
        }

        public override UserFileType UserFileType
        {
            get { return UserFileType.Xlsx; }
        }

        protected override bool GetIsEditable()
        {
            return false;
        }

        /// <summary>
        /// Looks beside Info.FileName for the same name with an .xlsx extension first and then
        /// .xlsm; if neither exists the constructor fails with the directory in the message.
        /// </summary>
        protected override void SetDataFileName()
        {
            string fileDocx = this.Info.FileName;
            string fileXlsx = System.IO.Path.ChangeExtension(fileDocx, ".xlsx");
            if (System.IO.File.Exists(fileXlsx))
            {
                Info.DataFileName = fileXlsx;
                return;
            }
            fileXlsx = System.IO.Path.ChangeExtension(fileDocx, ".xlsm");
            if (System.IO.File.Exists(fileXlsx))
            {
                Info.DataFileName = fileXlsx;
                return;
            }

            throw new AceException("Bad xlsx storage - missing excel file in {0}", System.IO.Path.GetDirectoryName(fileDocx));
        }

        public override string GetDataFileName()
        {
            return Info.DataFullFileName;
        }

        /// <summary>
        /// LastRead is stamped even when the read fails.
        /// </summary>
        protected override bool ReadAllValues()
        {
            bool ret = DoReadAllValues();
            LastRead = DateTime.Now;
            return ret;
        }

        private bool DoReadAllValues()
        {
            FieldValuesDictionary newValues = new FieldValuesDictionary();

            DocumentFormat.OpenXml.Packaging.SpreadsheetDocument xlDoc = null;

            string dataFile = GetDataFileName();
            // A missing workbook or one that cannot be opened returns false before the lock,
            // leaving the current values in place.
            if (!System.IO.File.Exists(dataFile))
                return false;

            string tempFileToDelete = null;
            xlDoc = OpenExcelFile(dataFile, ref tempFileToDelete);
            if (xlDoc == null)
                return false;

            lock (m_SynchObj)
            {
                try
                {
                    // FieldsBySheet is keyed by sheet, not by field. So the maps are rebuilt
                    // whenever the fields listed across all sheets differ from Fields.
                    if (Fields.Count != FieldsBySheet.Values.Sum(l => l.Count) || FieldsBySheet.Values.Any(l => l.Any(s => !Fields.ContainsKey(s))))
                    {
                        if (!SetFieldsBySheet(xlDoc))
                            return false;
                    }

                    Dictionary<string, DocumentFormat.OpenXml.Spreadsheet.SheetData> sheets = GetSheetDataParts(xlDoc);
                    if (sheets.Count == 0)
                        return false;

                    // The shared string table and cell formats are optional parts; each stays null
                    // when the workbook has none.
                    var stringTabParts = xlDoc.WorkbookPart.GetPartsOfType<DocumentFormat.OpenXml.Packaging.SharedStringTablePart>();
                    DocumentFormat.OpenXml.Spreadsheet.SharedStringTable sst = null;
                    if (stringTabParts != null && stringTabParts.Count() > 0)
                        sst = stringTabParts.First().SharedStringTable;

                    var formatParts = xlDoc.WorkbookPart.GetPartsOfType<DocumentFormat.OpenXml.Packaging.WorkbookStylesPart>();
                    DocumentFormat.OpenXml.Spreadsheet.CellFormats formats = null;
                    if (formatParts != null && formatParts.Count() > 0)
                        formats = formatParts.First().Stylesheet.CellFormats;

                    // Holds the last non-empty context cell; it is not reset per row or per sheet,
                    // so context values "A", "", "B" in three rows give contexts A, A, B.
                    string lastCell = string.Empty;
                    foreach (var keyPair in KeyBySheet)
                    {
                        string sheetname = keyPair.Key;
                        XlsFieldKeyReference fkr = keyPair.Value;

                        if (!sheets.TryGetValue(sheetname, out DocumentFormat.OpenXml.Spreadsheet.SheetData xlData))
                            continue;
                        if (xlData == null)
                            continue;

                        int emptyCount = 0;
                        foreach (DocumentFormat.OpenXml.Spreadsheet.Row row in xlData.Descendants<DocumentFormat.OpenXml.Spreadsheet.Row>())
                        {
                            // Rows above the key reference's first row are headers and are skipped
                            // before the empty-row counter is touched.
                            if (row.RowIndex < fkr.FirstRow)
                                continue;

                            // The counter rises for each scanned row and resets only when an id
                            // cell is found, so after five rows in a row without one, the sixth
                            // row stops the sheet.
                            if (emptyCount++ == 5)
                                break;

                            string rowIndex = row.RowIndex.ToString();

                            var cells = row.Elements<DocumentFormat.OpenXml.Spreadsheet.Cell>();
                            if (cells.Count() == 0)
                                continue;

                            string cellRef = fkr.ItemColumn + rowIndex;
                            var idCell = cells.FirstOrDefault(x => x.CellReference == cellRef);
                            if (idCell == null)
                                continue;

                            emptyCount = 0;

                            string strValue = GetCellValue(sst, formats, idCell);
                            Item item = GetItem(strValue);
                            if (item == null)
                                continue;

                            // The context column is optional; without it lastCell keeps its prior
                            // value, which is empty unless an earlier sheet set it.
                            if (fkr.ContextColumn != null)
                            {
                                cellRef = fkr.ContextColumn + rowIndex;
                                var cntxCell = cells.FirstOrDefault(x => x.CellReference == cellRef);
                                string cntxStr = GetCellValue(sst, formats, cntxCell);
                                if (!string.IsNullOrEmpty(cntxStr))
                                    lastCell = cntxStr;
                            }

                            var fieldSymbs = FieldsBySheet[sheetname];

                            foreach (var fldSymbol in fieldSymbs)
                            {
                                // A symbol listed for the sheet but missing from Fields throws,
                                // which the catch below logs and turns into false, keeping the old
                                // values.
                                if (!Fields.TryGetValue(fldSymbol, out FieldInfo fld))
                                    throw new Exception("no such field " + fldSymbol);

                                UserFieldInfo fld2 = fld as UserFieldInfo;

                                cellRef = fld2.Reference.FieldColumn + rowIndex;
                                var dataCell = cells.FirstOrDefault(x => x.CellReference == cellRef);

                                object cellVal = null;
                                if (dataCell != null)
                                {

                                    // Empty cells and values the field's converter rejects are
                                    // both stored as null, so every item read gets an entry for
                                    // each field of its sheet.
                                    string strVal = GetCellValue(sst, formats, dataCell);
                                    if (!string.IsNullOrEmpty(strVal))
                                    {
                                        try
                                        {
                                            cellVal = fld2.Converter.ConvertFromString(strVal);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }

                                newValues.SetValue(fld2.Symbol, lastCell, item, cellVal);
                            }

                        }
                    }

                    // The new values replace the old ones only after every sheet has been read
                    // without an exception.
                    m_Values = newValues;

                    return true;

                }
                catch (Exception x)
                {
                    AceLogger.WriteException(x, string.Format("'{0}' - Failed to read values from file '{1}'", Info.Caption, dataFile));
                    return false;
                }
                finally
                {
                    // Runs on every exit from the try, including the early false returns, closing
                    // the workbook and deleting any temporary copy made by OpenExcelFile.
                    if (xlDoc != null)
                    {
                        xlDoc.Close();
                        xlDoc = null;
                    }

                    if (tempFileToDelete != null)
                    {
                        if (System.IO.File.Exists(tempFileToDelete))
                            System.IO.File.Delete(tempFileToDelete);
                    }
                }
            }
        }

        /// <summary>
        /// Both maps are keyed by lower-cased sheet name: the key reference gives the first row and
        /// the item and context columns, and the list holds that sheet's field symbols.
        /// </summary>
        private Dictionary<string, XlsFieldKeyReference> KeyBySheet = new Dictionary<string, XlsFieldKeyReference>();
        private Dictionary<string, List<string>> FieldsBySheet = new Dictionary<string, List<string>>();
        private bool SetFieldsBySheet(DocumentFormat.OpenXml.Packaging.SpreadsheetDocument xlDoc)
        {
            FieldsBySheet.Clear();
            KeyBySheet.Clear();

            List<FieldInfo> allFields = null;
            lock (m_SynchObj)
            {
                allFields = Fields.Values.ToList();
            }

            // Each field is cast to UserFieldInfo by the foreach, so a field of another type
            // throws an invalid cast exception.
            foreach (UserFieldInfo fldInfo in allFields)
            {
                var fkr = fldInfo.Reference.KeyRef;
                string skey = fkr.SheetName.ToLower();

                // Stops at the first field whose sheet is missing from the workbook; the maps then
                // hold only the fields handled before it.
                if (!IsSheetExist(xlDoc, skey))
                {
                    AceLogger.WriteError("Bad Xlsx storage '{0}' , sheet name {1} not exist", Info.Symbol, skey);
                    return false;
                }

                // The first field seen for a sheet sets its key reference, and later fields on
                // that sheet reuse it.
                if (!KeyBySheet.ContainsKey(skey))
                {
                    KeyBySheet.Add(skey, fkr);
                }
                else if (!fkr.Equals(KeyBySheet[skey]))
                    System.Diagnostics.Trace.Assert(fkr.Equals(KeyBySheet[skey]));

                if (!FieldsBySheet.ContainsKey(skey))
                    FieldsBySheet.Add(skey, new List<string>());

                FieldsBySheet[skey].Add(fldInfo.Symbol);
            }

            return true;
        }

        protected override string WriteAllValues()
        {
            return "Not Implemented";
        }

        private Dictionary<string, DocumentFormat.OpenXml.Spreadsheet.SheetData> GetSheetDataParts(DocumentFormat.OpenXml.Packaging.SpreadsheetDocument xlDoc)
        {
            Dictionary<string, DocumentFormat.OpenXml.Spreadsheet.SheetData> sheets = new Dictionary<string, DocumentFormat.OpenXml.Spreadsheet.SheetData>();

            var workbookPart = xlDoc.WorkbookPart;

            // Only sheets that have fields mapped are collected, keyed by lower-cased name; a
            // sheet with no SheetData is logged and left out.
            foreach (var sheetObj in workbookPart.Workbook.Sheets)
            {
                DocumentFormat.OpenXml.Spreadsheet.Sheet sheet = (DocumentFormat.OpenXml.Spreadsheet.Sheet)sheetObj;
                string skey = sheet.Name.Value.ToLower();
                if (!FieldsBySheet.ContainsKey(skey))
                    continue;

                DocumentFormat.OpenXml.Packaging.WorksheetPart worksheet = (DocumentFormat.OpenXml.Packaging.WorksheetPart)workbookPart.GetPartById((string)sheet.Id);
                var data = worksheet.Worksheet.GetFirstChild<DocumentFormat.OpenXml.Spreadsheet.SheetData>();
                if (data == null)
                {
                    AceLogger.WriteError("Bad sheet {0}, no Data ??? ", sheet.Name);
                    continue;
                }

                sheets.Add(skey, data);

            }

            return sheets;
        }

        /// <summary>
        /// Opens the file only to look up the sheet name, then always closes it and deletes any
        /// temporary copy.
        /// </summary>
        public static bool IsSheetExist(string dataFile, string sheetName)
        {
            if (string.IsNullOrEmpty(dataFile) || !System.IO.File.Exists(dataFile))
                return false;

            string tempfile = null;
            DocumentFormat.OpenXml.Packaging.SpreadsheetDocument xlDoc = OpenExcelFile(dataFile, ref tempfile);
            if (xlDoc == null)
                return false;

            try
            {
                return IsSheetExist(xlDoc, sheetName);
            }
            finally
            {
                xlDoc.Close();
                if (tempfile != null && System.IO.File.Exists(tempfile))
                    System.IO.File.Delete(tempfile);
            }
        }

        private static bool IsSheetExist(DocumentFormat.OpenXml.Packaging.SpreadsheetDocument xlDoc, string sheetName)
        {
            var wb = xlDoc.WorkbookPart.Workbook;
            var sheets = wb.GetFirstChild<DocumentFormat.OpenXml.Spreadsheet.Sheets>();
            if (sheets == null)
                return false;
            // The comparison lower-cases both names, so the lookup ignores case.
            return sheets.Elements<DocumentFormat.OpenXml.Spreadsheet.Sheet>().Any(p => p.Name.Value.ToLower() == sheetName.ToLower());
        }

        private static DocumentFormat.OpenXml.Packaging.SpreadsheetDocument OpenExcelFile(string dataFile, ref string tempFile)
        {
            DocumentFormat.OpenXml.Packaging.SpreadsheetDocument xlDoc = null;
            try
            {
                // The second argument false opens the package read-only.
                xlDoc = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(dataFile, false);
            }
            catch (IOException)
            {
                //excel might be open by somebody... trying to read as ReadOnly.
                string fileExt = Path.GetExtension(dataFile);
                // The copy goes to the temporary Excel folder from AceFile, or to the current
                // directory when there is none, under a time-stamped name with the original
                // extension.
                string tempDir = AceFile.Instance.GetTempExcelFolderName(null, true);
                if (tempDir == null)
                    tempDir = Environment.CurrentDirectory;
                string tempFileName = Path.Combine(tempDir, string.Format("tmp_{0:yy_mm_dd_hh_MM_ss}{1}", DateTime.Now, fileExt));
                try
                {
                    System.IO.File.Copy(dataFile, tempFileName, true);
                    // tempFile is set before opening the copy, so the caller can delete it after
                    // closing the returned document.
                    tempFile = tempFileName;
                    xlDoc = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(tempFileName, false);
                }
                catch (Exception x)
                {
                    AceLogger.WriteException(x, "Failed to read " + dataFile);
                }

                // When the copy cannot be opened, it is deleted here and null is returned, so no
                // temporary file is left for the caller.
                if (xlDoc == null && tempFile != null && System.IO.File.Exists(tempFile))
                    System.IO.File.Delete(tempFile);

            }
            catch (Exception x)
            {
                // Errors other than IOException are only logged, and the method returns null.
                AceLogger.WriteException(x, "Failed to read " + dataFile);
            }

            return xlDoc;
        }

        private static string GetCellValue(DocumentFormat.OpenXml.Spreadsheet.SharedStringTable sst, DocumentFormat.OpenXml.Spreadsheet.CellFormats formats, DocumentFormat.OpenXml.Spreadsheet.Cell cell)
        {
            if (cell == null)
                return null;

            // Cells without a data type are numbers or dates; the cell's style index selects the
            // CellFormat whose number format id decides how the text is returned.
            if (cell.DataType == null)
            {
                if (cell.CellValue == null)
                    return null;

                if (cell.StyleIndex == null)
                    return cell.CellValue.Text;

                var cellFormat = formats.Descendants<DocumentFormat.OpenXml.Spreadsheet.CellFormat>().ElementAt(Convert.ToInt32(cell.StyleIndex.Value));

                // Number format ids 0 to 13 are the built-in general and numeric formats, so the
                // stored text is returned as-is.
                if (cellFormat.NumberFormatId >= 0 && cellFormat.NumberFormatId <= 13)
                {
                    return cell.CellValue.Text;
                }

                //A date format!
                if (cellFormat.NumberFormatId >= 14 && cellFormat.NumberFormatId <= 22)
                {
                    DateTime tmpDateTime = DateTime.FromOADate(Convert.ToDouble(cell.CellValue.Text));
                    return tmpDateTime.ToString();
                }

                return cell.CellValue.Text;

            }

            switch (cell.DataType.Value)
            {
                case DocumentFormat.OpenXml.Spreadsheet.CellValues.SharedString:
                    if (sst == null)
                        throw new AceException("Xls Storage: no shared string, bad xls file.");
                    // The cell text is an index into the shared string table: a cell holding "3"
                    // returns the text of the fourth entry.
                    return sst.ChildElements[Convert.ToInt32(cell.CellValue.Text)].InnerText;

                case DocumentFormat.OpenXml.Spreadsheet.CellValues.Boolean:
                    // Booleans are stored as "1" or "0"; anything other than "1" becomes "false".
                    return (cell.CellValue.Text == "1") ? "true" : "false";

                case DocumentFormat.OpenXml.Spreadsheet.CellValues.Date:
                    DateTime tmpDateTime = DateTime.FromOADate(Convert.ToDouble(cell.CellValue.Text));
                    return tmpDateTime.ToString();

                default:
                    if (cell.CellValue != null)
                        return cell.CellValue.Text;
                    else
                        return null;
            }
        }

    }

}
