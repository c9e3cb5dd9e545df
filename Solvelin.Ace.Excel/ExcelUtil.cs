/*
 * Finds the Excel executable through its App Paths registry entry, first for the current user and
 * then for the machine, and reads the file's major version. The default workbook extension is
 * derived from that version once, then cached in a static field.
 */
using Microsoft.Win32;
using System.IO;
using System.Diagnostics;

namespace Solvelin.Ace.Excel
{
    public class ExcelUtil
    {
        private const string RegKey = "Software\\Microsoft\\Windows\\CurrentVersion\\App Paths";
        /// <summary>
        /// Null means not yet computed. Once set, the value is reused for the life of the process,
        /// so a failed lookup keeps xls.
        /// </summary>
        private static string m_DefaultExcelExtension = null;

        public static string DefaultExcelExtension
        {
            get
            {
                if (m_DefaultExcelExtension == null)
                {
                    // Major version 12 or higher gives xlsx, so 16 gives xlsx. An older version,
                    // or 0 from a failed lookup, gives xls.
                    if (GetExcelVersion() >= 12)
                        m_DefaultExcelExtension = "xlsx";
                    else
                        m_DefaultExcelExtension = "xls";
                }

                return m_DefaultExcelExtension;
            }
        }

        /// <summary>
        /// Gets the excel application version
        /// </summary>
        /// <returns>If failed the return value is 0</returns>
        public static int GetExcelVersion()
        {
            string excelPath = GetExcelPath(Registry.CurrentUser);
            // A missing or empty per-user entry falls back to the machine-wide entry.
            if (string.IsNullOrEmpty(excelPath))
                excelPath = GetExcelPath(Registry.LocalMachine);

            if (string.IsNullOrEmpty(excelPath)) return 0;
            if (!File.Exists(excelPath)) return 0;
            try
            {
                // FileMajorPart is the first part of the file version, for example 16 for 16.0.x.
                return FileVersionInfo.GetVersionInfo(excelPath).FileMajorPart;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Gets the excel application path
        /// </summary>
        /// <param name="mainKey">Registry key to look the path in</param>
        public static string GetExcelPath(RegistryKey mainKey)
        {
            RegistryKey rkey = null;
            try
            {
                rkey = mainKey.OpenSubKey(
                    "Software\\Microsoft\\Windows\\CurrentVersion\\App Paths\\excel.exe",
                    false);
                if (rkey != null)
                    return rkey.GetValue(string.Empty).ToString();

                return null;
            }
            catch
            {
                return null;
            }
            finally
            {
                // The subkey is closed on every path, including the early returns and the catch.
                if (rkey != null)
                    rkey.Close();
            }
        }
    }
}
