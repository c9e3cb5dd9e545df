/*
 * Provides file helpers for replacing a file with a copy and for choosing unused file names.
 * TryCopyFile copies to a name from GetTempFileName in the destination folder. It then replaces
 * the destination with that copy and carries over the source's last write time. GetNewFileName
 * picks a numbered copy name beside a given file.
 */
using System;
using System.IO;

namespace Solvelin.Ace.Excel
{
    public class Sys
    {
        /// <summary>
        /// Try to copy a file
        /// </summary>
        static public bool TryCopyFile(string source, string dest)
        {
            // get a temporary file name.
            string tmpDest = GetTempFileName(dest);

            // The temporary name is chosen before the try block, so the catch can delete it.
            try
            {
                // copy
                File.Copy(source, tmpDest);

                // delete existing
                if (File.Exists(dest))
                {
                    File.Delete(dest);
                }

                // The copy takes the final name only after it is complete, so a failed copy never
                // leaves a partial file under dest.
                File.Move(tmpDest, dest);

                // set right time_stamp
                DateTime mod_time = File.GetLastWriteTime(source);
                // The destination gets the source's modification time, so the two files compare as
                // equally recent.
                File.SetLastWriteTime(dest, mod_time);


                return true;
            }
            catch
            {
                // remove the temporary copy so it does not block later copies
                try
                {
                    if (File.Exists(tmpDest))
                        File.Delete(tmpDest);
                }
                catch
                {
                }
                return false;
            }
        }

        public static string GetTempFileName(string fname)
        {
            string directory = Path.GetDirectoryName(fname);
            string extension = ".tmpcpy";
            string file = Path.GetFileNameWithoutExtension(fname);
            string basePath = Path.Combine(directory, file);
            string resultPath = "";
            int MAX_TRIES = 100;
            for (int i = 0; i < MAX_TRIES; i++)
            {
                // For C:\d\report.xlsx this tries C:\d\report.tmpcpy, then report1.tmpcpy, up to
                // report99.tmpcpy.
                resultPath = String.Format("{0}{1}{2}", basePath, (i == 0 ? "" : i.ToString()), extension);

                if (!File.Exists(resultPath))
                    return resultPath;
            }
            // When all 100 names are taken, a new file in the system temp folder is used instead.
            return System.IO.Path.GetTempFileName();
        }
        // find an unused copy like:  "sheetname-Copy1.ext"
        public static string GetNewFileName(string fileName, string postfix)
        {
            string dest = "-Copy";
            if (!String.IsNullOrEmpty(postfix))
                dest = postfix;

            string newName = Path.GetFileNameWithoutExtension(fileName) + dest;
            newName = Path.Combine(Path.GetDirectoryName(fileName), newName);

            if (newName == null)
                return null;

            string extension = Path.GetExtension(fileName);

            string resultPath = null;
            int MAX_TRIES = 100;
            int i = 0;
            for (; i < MAX_TRIES; i++)
            {
                // For C:\d\Sheet.xlsx with no postfix this tries Sheet-Copy.xlsx, then
                // Sheet-Copy1.xlsx, up to Sheet-Copy99.xlsx. If all 100 exist, it throws.
                resultPath = String.Format("{0}{1}{2}", newName, (i == 0 ? "" : i.ToString()), extension);
                if (!File.Exists(resultPath))
                    break;
            }
            if (i >= MAX_TRIES)
                throw new Exception(String.Format("Too many copies of {0}. delete old files", fileName));


            return resultPath;
        }

    }
}
