/*
 * Inspects a legacy binary Excel file without parsing its structure: the whole file is read into
 * memory, decoded both as ASCII and as UTF-16 text, and regular-expression searches over those
 * strings flag macros and the kind of DDE links present. It reports Is2007 as false, keeps no
 * state and its Clear does nothing, and ConvertToAce only returns an unsupported-format message.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Solvelin.Ace.Excel
{
    public class AceXlsConvertor : IAceExcelConvertor
    {
        public AceXlsConvertor()
        {
        }

        #region public members

        public bool Is2007 => false;
        public void Clear() { }

        /// <summary>
        /// Returns null on success or an error text; props is assigned first, so the caller gets an
        /// object even on failure.
        /// </summary>
        public virtual string CheckFile(string fileName, out ExcelFileProps props)
        {
            props = new ExcelFileProps();
            FileStream fs = null;
            try
            {
                try
                {
                    fs = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                }
                catch (IOException)
                {
                    // If opening throws IOException, the file is copied to the name
                    // Sys.GetTempFileName returns and the copy is read instead.
                    var destFile = Sys.GetTempFileName(fileName);
                    if (String.IsNullOrEmpty(destFile) || !Sys.TryCopyFile(fileName, destFile))
                        return $"Failed to pre-open Xls: {fileName}";
                    fs = new FileStream(destFile, FileMode.Open, FileAccess.Read);
                }
                long numBytes = fs.Length;
                byte[] bytes = new BinaryReader(fs).ReadBytes((int)numBytes);
                // Text can be stored as single-byte or two-byte characters, so the bytes are
                // decoded both ways and each form is searched.
                string ascii = Encoding.ASCII.GetString(bytes);
                string unicode = Encoding.Unicode.GetString(bytes);
                // A VBAProject name in either encoding marks the file as having macros.
                if (Regex.IsMatch(ascii, "VBAProject"))
                {
                    props.Macro = true;
                }
                else if (Regex.IsMatch(unicode, "VBAProject"))
                {
                    props.Macro = true;
                }
                // Checks run in a fixed order, so a file with both kinds of clue is typed as
                // M2kDde; with no clue, Type keeps its default.
                if (FindM2kClue(bytes, Encoding.ASCII))
                    props.Type = ExcelFileType.M2kDde;
                else if (FindM2kClue(bytes, Encoding.Unicode))
                    props.Type = ExcelFileType.M2kDde;
                else if (FindT1DdeClue(bytes, Encoding.ASCII))
                    props.Type = ExcelFileType.Trade1Dde;
                else if (FindT1DdeClue(bytes, Encoding.Unicode))
                    props.Type = ExcelFileType.Trade1Dde;
                return null;
            }
            catch (IOException ex)
            {
                return $"Failed to pre-open Xls: {ex.Message}";
            }
            finally
            {
                fs?.Close();
            }
        }

        private bool FindM2kClue(byte[] array, Encoding encoder)
        {
            string str = encoder.GetString(array);
            return Regex.IsMatch(str, @"(soltavel|mivzak).(tbl|onl|db|name|global)");
        }

        private bool FindT1DdeClue(byte[] array, Encoding encoder)
        {
            string str = encoder.GetString(array);
            return Regex.IsMatch(str, @"tradeone.cds");
        }

        public virtual string ConvertToAce(string srcFile, string destFile, string sheetName, string cellReference)
        {
            return $"Mdde convertor -  this file format not is not supported: {srcFile}";
        }
        #endregion
    }

}
