/*
 * Reads the command-line options when the form is first shown and takes one of three paths: print
 * usage text, convert every Excel file in a directory, or check and optionally convert a single
 * file. Each path picks a convertor by file extension through Create. It then calls CheckFile to
 * report which expression kinds and macros the workbook holds, and then ConvertToAce, which
 * returns null on success and an error text otherwise. Progress lines collect in m_LogStatus and
 * are redrawn into the upper text box, while the lower box holds a one-line status. All work runs
 * on the UI thread inside the Shown handler, so the explicit Update calls are what repaint the
 * boxes during long conversions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Text.RegularExpressions;
using System.Drawing;
using Solvelin.Ace.Excel;
using Lanralin;
using System.Diagnostics;

namespace Mdde2AceWin
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Every line logged since start; the whole list is reassigned to the text box on each
        /// addition, so the box always shows the full history.
        /// </summary>
        List<string> m_LogStatus = new List<string>();

        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Read in Form1_Shown, so it needs its value before the form is first shown.
        /// </summary>
        public string[] Args { get; set; }

        /// <summary>
        /// With onlyScreen true the line is kept out of the Logger output and only appears in the
        /// window.
        /// </summary>
        private void AddToLog(string s, bool onlyScreen = false)
        {
            m_LogStatus.Add(s);
            m_MainText.Lines = m_LogStatus.ToArray();
            m_MainText.Update();
            if (!onlyScreen)
                Logger.WriteInfo(s);
        }

        /// <summary>
        /// Every usage line passes onlyScreen true, so this text is never written through Logger.
        /// </summary>
        private void AddUsage()
        {
            AddToLog(" Usage: [options] src_file_name (xlsx,xlsm)",true);
            AddToLog(" Check and convert Excel file with old Soltavel dde and formulas to Ace formulas", true);
            AddToLog(" If no options specified, perform a simple check for old soltavel dde and formulas", true);
            AddToLog(" Options:", true);
            AddToLog(" -do : run the converting process.", true);
            AddToLog(" -out [FileNam]: output file name . if not specified use src_file_name with '-ToAce' postfix", true);
            AddToLog(" -sheet [Name]: do only the given sheet name.", true);
            AddToLog(" -cell [cell reference]: do only the given cell reference eg B3.", true);
            AddToLog(" -debug: show debug logs messages", true);
            AddToLog(" -dir: input dir, all other options ignored. output dir 'ToAce'", true);
        }

        /// <summary>
        /// Sets red for errors and black otherwise, replacing the RoyalBlue colour the designer
        /// gives the status box.
        /// </summary>
        private void SetStatus(string s, bool isError=false)
        {
            if (isError)
                m_TotalText.ForeColor = Color.Red;
            else
                m_TotalText.ForeColor = Color.Black;
            
            m_TotalText.Text = $"Status: {s}";
            m_TotalText.Update();

        }

        private void Form1_Shown(object sender, EventArgs e)
        {
            // The spec string lists the recognized switches; those marked :s are the ones later
            // read as strings through Args.Opt.
            Lanralin.Args.ProcessOptions(Args, "-?; -do ; -out :s; -debug; -sheet :s ; -cell :s; -dir :s;");

            // Precedence is -? first, then -dir (which ignores the other options), then usage when
            // no file name is given; otherwise the first positional argument is the source file.
            if (Lanralin.Args.bopt("-?"))
            {
                AddUsage();
                return;
            }

            else if (Lanralin.Args.bopt("-dir"))
            {
                StartDirConvert(Lanralin.Args.Opt["-dir"]);
                return;
            }

            else if (Lanralin.Args.List.Count == 0)
            {
                AddUsage();
                return;
            }

            StartFileConvers(Lanralin.Args.List[0]);
        }

        /// <summary>
        /// Output files keep their source file names and go into a "ToAce" subfolder of the input
        /// directory.
        /// </summary>
        private void StartDirConvert(string dir)
        {
            if (string.IsNullOrEmpty(dir))
            {
                AddToLog($"Error Empty dir", true);
                return;
            }
            if (!Directory.Exists(dir))
            {
                AddToLog($"not exist dir {dir}", true);
                return;
            }
            string outDir = Path.Combine(dir, "ToAce");
            if (!Directory.Exists(outDir))
            {
                Directory.CreateDirectory(outDir);
            }

            AddToLog($"Start Convert files on {dir}", true);
            // Logger is set up only after the directory checks pass, so the early error lines
            // above are screen-only.
            Logger.Init(Logger.RenameType.BeforeFileName, dir, "mdde2acewin", false);
            List<string> flist = new List<string>();
            try
            {
                // GetFiles searches only the top directory, so files already in the ToAce
                // subfolder are not picked up again; names that match "*.xls*" but have another
                // extension reach Create, get null, and are skipped.
                flist.AddRange(Directory.GetFiles(dir, "*.xls*"));
            }
            catch (Exception er)
            {
                AddToLog("Fail to read Excel files: " + er.Message);
                return;
            }
            if (flist.Count == 0)
            {
                AddToLog("No files found " + dir);
                SetStatus("No files", true);
                return;
            }
            AddToLog($"{flist.Count} files found");
            int okCnt = 0, failCnt = 0;
            for (int i=0; i< flist.Count; i++)
            {
                string fs = flist[i];
                string outName = Path.Combine(outDir, Path.GetFileName(fs));
                SetStatus($"Convert {i+1} of {flist.Count} : {fs}");
                AddToLog("");
                AddToLog($"==== Start Convert {fs} file - output file {outName}");
                // An old output file is deleted first; if the delete throws, the file is skipped
                // and counts toward neither okCnt nor failCnt.
                if (File.Exists(outName))
                {
                    try
                    {
                        File.Delete(outName);
                        AddToLog($"delete old out file {outName} - ok");
                    }
                    catch (Exception)
                    {
                        AddToLog($"delete old out file {outName} - faild");
                        continue;
                    }
                }
                var conv = Create(fs);
                if (conv == null)
                {
                    AddToLog($"Invaild file extension: must be xlsx, xlsm or xls(-check only) : {fs}");
                    continue;
                }
                // Here the check result only feeds the report; res is replaced by the conversion
                // result below, so conversion is attempted whatever CheckFile returns.
                var res = conv.CheckFile(fs, out ExcelFileProps fileProps);
                AddToLog($"The file {((fileProps.Type == ExcelFileType.M2kDde) ? "" : "does not ")}contains M2k DDE expresion!");
                AddToLog($"The file {((fileProps.Type == ExcelFileType.Trade1Dde) ? "" : "does not ")}contains Trade1 DDE expersion!");
                AddToLog($"The file {((fileProps.Type == ExcelFileType.Trade1Rtd) ? "" : "does not ")}contains Trade1 RTD expersion!");
                AddToLog($"The file {((fileProps.Type == ExcelFileType.TerminalRtd) ? "" : "does not ")}contains Terminal RTD expersion!");
                AddToLog($"The file {((fileProps.Macro) ? "" : "does not ")}contains Macros!");

                try
                {
                    // Directory mode passes null for the sheet and cell arguments, so -sheet and
                    // -cell have no effect here.
                    res = conv.ConvertToAce(fs, outName, null, null);
                    string status = "";
                    // A null result means success; any non-null value is the failure message.
                    bool isError = (res != null);
                    if (isError)
                    {
                        failCnt++;
                        status = $"==== Failed to convert file: {res}";
                    }
                    else
                    {
                        okCnt++;
                        status = $"==== Finish successfully. output file {outName}";
                    }
                    AddToLog(status);
                    SetStatus(status, isError);
                }
                catch (Exception e)
                {
                    // An exception is logged but counts toward neither counter.
                    AddToLog($"failed to convert file {fs}: {e.Message}");
                }
            }
            // For example, 5 files with 3 converted, 1 failed and 1 skipped give "3 Files of 5
            // converted: 1 Failed", shown in red because failCnt is above zero.
            SetStatus($"{okCnt} Files of {flist.Count} converted: {failCnt} Failed", failCnt>0);
        }

        private void StartFileConvers(string srcFile)
        {
            // More than one positional argument shows the usage text instead of converting.
            if (Lanralin.Args.List.Count != 1)
            {
                AddUsage();
                return;
            }

            if (!File.Exists(srcFile))
            {
                AddToLog($"Bad or missing file: [{srcFile}]", true);
                return;
            }


            // Without -do the run stops after the check report below.
            bool isCheck = !Lanralin.Args.bopt("-do");
            if (isCheck)
                AddToLog($"Start check excel file {srcFile} for M2k experssions.", true);

            var conv = Create(srcFile);
            if (conv == null)
            {
                AddToLog($"Invaild file extension: must be xlsx, xlsm or xls(-check only) : {srcFile}", true);
                return;
            }


            var res = conv.CheckFile(srcFile, out ExcelFileProps fileProps);
            AddToLog($"The file {((fileProps.Type == ExcelFileType.M2kDde) ? "" : "does not ")}contains M2k DDE expersion!",true);
            AddToLog($"The file {((fileProps.Type == ExcelFileType.Trade1Dde) ? "" : "does not ")}contains Trade1 DDE expersion!");
            AddToLog($"The file {((fileProps.Type == ExcelFileType.Trade1Rtd) ? "" : "does not ")}contains Trade1 RTD expersion!");
            AddToLog($"The file {((fileProps.Type == ExcelFileType.TerminalRtd) ? "" : "does not ")}contains Terminal RTD expersion!");
            AddToLog($"The file {((fileProps.Macro) ? "" : "does not ")}contains Macros!",true);

            if (isCheck)
                return;

            string outFileName = null;

            // -out sets the output path; otherwise Sys.GetNewFileName builds one from the source
            // name with the "-ToAce" suffix.
            if (Lanralin.Args.Opt.ContainsKey("-out"))
                outFileName = Lanralin.Args.Opt["-out"];
            else
                outFileName = Sys.GetNewFileName(srcFile, "-ToAce");

            // -debug raises both screen and file verbosity from Information to Verbose; this has
            // to come before Logger.Init so the new log uses it.
            var sverb = SourceLevels.Information;
            if (Lanralin.Args.bopt("-debug"))
                sverb = SourceLevels.Verbose;
            Logger.ScreenVerbosity = Logger.FileVerbosity = sverb;

            // The log is named after the output file and placed in its folder; for example, output
            // C:\data\Book-ToAce.xlsx gives log folder C:\data and base name Book-ToAce.
            string logDir = Path.GetDirectoryName(outFileName);
            string logFname = Path.GetFileNameWithoutExtension(outFileName);
            Logger.Init(Logger.RenameType.BeforeFileName,logDir, logFname, false);
            


            SetStatus($"convert file {srcFile} to {outFileName}");
            AddToLog($"Start to convert {srcFile}. out put file {outFileName}.Log file: {Logger.LogFileName} ");



            // Unlike directory mode, a non-null check result here stops the run after it is
            // written as an error, before any conversion.
            if (res != null)
            {
                Logger.WriteError(res);
                return;
            }

            // bopt tests whether the switch was given before its value is read from Opt, so an
            // absent option leaves the argument null.
            string sheetName = null;
            if (Lanralin.Args.bopt("-sheet"))
                sheetName = Lanralin.Args.Opt["-sheet"];
            string cellRef = null;
            if (Lanralin.Args.bopt("-cell"))
                cellRef = Lanralin.Args.Opt["-cell"];

            res = conv.ConvertToAce(srcFile, outFileName, sheetName, cellRef);

            string status = "";

            if (res != null) //... FAILD
            {
                status = $"Failed to convert file: {res}";
            }
            else
            {
                status = $"Finish successfully. output file {outFileName}.";
            }
            AddToLog(status);
            SetStatus(status);
        }

        /// <summary>
        /// ".xls" matches only exactly, ignoring case, and yields AceXlsConvertor; ".xlsx" or
        /// ".xlsm" in any case (for example "Book.XLSM") match the regex and yield
        /// AceXlsXConvertor; any other extension logs an error and returns null, which both callers
        /// treat as an invalid file.
        /// </summary>
        public static IAceExcelConvertor Create(string fileName)
        {
            string fext = Path.GetExtension(fileName);
            IAceExcelConvertor convertor = null;
            if (string.Compare(fext, ".xls", true) == 0)
            {
                convertor = new AceXlsConvertor();
            }
            else if (Regex.IsMatch(fext, @"\.xls[xm]$", RegexOptions.IgnoreCase))
            {
                convertor = new AceXlsXConvertor();
            }
            else
            {
                Logger.WriteError("file extenstion not supported");
                return null;
            }
            return convertor;
        }
    }
}
