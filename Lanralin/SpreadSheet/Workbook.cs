using System;
using FarPoint.Win.Spread.Model;
using FarPoint.Win.Spread;
using FensaVio;
using Lanralin.Data;
using System.Collections.Generic;
using Lanralin.Core;

namespace Lanralin.SpreadSheet
{
	/// <summary>
	/// Spread library workbook implementation.
	/// Used by loading and performing keyboard actions
	/// on a Loaded book.
	/// This book hold the ACE sheets.
	/// If Client asks to read "EditStat" he will get the
	/// Edit status of the Sheets. If read from Worksheet Object
	/// will get the status of "Active Sheet"
	/// </summary>
	public class Workbook : WorkbookLoad , IWorkbook
	{
		/// <summary>
		/// The SpreadSheet functions executer.
		/// </summary>
		private ISpreadFuncsExecuter m_FuncsExecute;

		/// <summary>
		/// Array of the Work sheets
		/// </summary>
		private IWorksheet[] m_Sheets;
		/// <summary>
		/// The Index into current sheet index
		/// </summary>
		private int m_CurrSheetIdx;

		/// <summary>
		/// Save cell with error (for inserting "?" to spread).
		/// </summary>
		private Dictionary<CellLocation, string> m_CellsError;
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="funcsExecute">The sheet caluculation executer.</param>
		public Workbook(ISpreadFuncsExecuter funcsExecute) : this()
		{
			// Chains to the parameterless constructor first so the error dictionary exists before
			// the executer is stored.
			m_FuncsExecute = funcsExecute;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public Workbook()
		{
			m_CellsError = new Dictionary<CellLocation, string>();
		}

		/// <summary>
		/// Loaded file name (if any).
		/// </summary>
		public string LoadedFileName { get; set;}

		/// <summary>
		/// True if one of sheets changed.
		/// </summary>
		public bool CellChanged
		{
			get
			{
				// Always false; no sheet change tracking is done here.
				return false;
			}
		}

		/// <summary>
		/// Get Array of Sheets.
		/// </summary>
		public IWorksheet[] Sheets
		{
            get{ return m_Sheets;}
		}

		/// <summary>
		/// Get the current Active sheet data interface.
		/// </summary>
		public virtual IWorksheet ActiveSheetData
		{
			get
			{
				// Guards a book that is not loaded yet; a negative index is not checked here.
				if (m_Sheets == null || m_CurrSheetIdx >= m_Sheets.Length)
				{
					return null;
				}
				return m_Sheets[m_CurrSheetIdx];
			}						 
		}
		/// <summary>
		/// Get/set SpreadSheet functions executer object.
		/// </summary>
		public ISpreadFuncsExecuter FuncsExecuter
		{
			get
			{
				return m_FuncsExecute; 
			}
			set
			{
				m_FuncsExecute = value;;	
			}
		}

		/// <summary>
		/// Sheets edit status. Set after SetActiveItem is called with non
		/// null argument.
		/// Can be read by ACE.
		/// </summary>
		public EditStat EditStat{ get; set;}

        /// <summary>
        /// Save error value in cell 
        /// </summary>
        /// <param name="cell"> location</param>
        /// <param name="err"> error string </param>
        public void SetCellError(CellLocation cell, string err)
		{
            // Overwrites any earlier error for the same cell, so only the last error is kept. This
            // write takes no lock, while Clear does.
            m_CellsError[cell] = err;
		}

		/// <summary>
		/// Load an ACE sheet file to book.
		/// </summary>
		/// <returns> True if loaded successfully, otherwize false.</returns>
		public bool LoadFromFile()
		{
			return LoadFromFile(LoadedFileName);
		}
		/// <summary>
		/// Load an ACE sheet file to book.
		/// </summary>
		/// <param name="fileName">The full path of the book.</param>
		/// <returns> True if loaded successfully, otherwize false.</returns>
		virtual public bool LoadFromFile(string fileName)
		{
			if (string.IsNullOrEmpty(fileName))
			{
				// A null or empty name throws rather than returning false; only load and parse
				// failures return false.
				throw new ArgumentNullException("File Name");
			}
            
			// Sheets are replaced before success is known, so a failed load leaves the book with
			// no sheets.
			m_Sheets = LoadSheetsFromFile(fileName);
			if (m_Sheets == null)
			{	// error already reported by load
				return false;
			}
			// The name is recorded only after parsing succeeds, but before functions are
			// registered, so it stays set even if InitSheets fails.
			LoadedFileName = fileName;			
            return InitSheets();
		}
		/// <summary>
		/// Load an ACE sheet file to book.
		/// </summary>
		/// <param name="xml">The xml that hold sheets.</param>
		/// <returns> True if loaded successfully, otherwize false.</returns>
		public virtual bool  LoadFromXml(string xml)
		{
			if (string.IsNullOrEmpty(xml))
			{
				throw new ArgumentNullException("Xml");
			}
            
            // LoadedFileName is not touched here, so a later error log or IsSysFile still refers
            // to any file loaded earlier.
            m_Sheets = LoadSheetsFromXml(xml);
            if (m_Sheets == null)
            {	// error already reported by load
                return false;
            }
            return InitSheets();
		}
        /// <summary>
        /// Add functions to each sheet, 
        /// Load dependant cells,
        /// Call "AfterLoad"
        /// </summary>
        /// <returns> true on success.</returns>
        private bool InitSheets()
        {
            try
            {
                foreach (Worksheet sheet in m_Sheets)
                {
                    // Custom functions must be registered before formulas are loaded, otherwise
                    // the engine cannot resolve names like NEWALERT in the stored formulas.
                    AddCustomFunctions(sheet);
                    sheet.DataModel.LoadFormulas(false);
                }
            }
            catch (Exception e)
            {
                // A null file name means the sheets came from an XML string.
                AceLogger.WriteException(e, "Failed to load " + (LoadedFileName == null ? " from Xml" : LoadedFileName));
                return false;
            }
            // Runs only when every sheet was set up; on failure the hook is skipped and false is
            // returned.
            AfterLoad();
            return true;
        }

        /// <summary>
        /// Active item.
        /// Item that relevant to context where function
        /// called from.
        /// </summary>
        /// <param name="item"></param>
		public void SetActiveItem(Lanralin.Core.Item item)
		{
			// A null item throws the same message as a missing executer, even when the executer is
			// set.
			if (item == null || FuncsExecuter == null)
			{
				throw new AceException("You must set FuncsExecute fisrt");
			}
			FuncsExecuter.ActiveItem = item;
        }

        /// <summary>
        /// Active context.
        /// Item's context from where function
        /// called from.
        /// </summary>
        /// <param name="context"></param>
		public void SetActiveContext(Lanralin.Core.Context context)
		{
			// Unlike SetActiveItem, a null context is accepted and clears the active context.
			if (FuncsExecuter == null)
			{
				throw new AceException("You must set FuncsExecute fisrt");
			}
			FuncsExecuter.ActiveContext = context;
		}

		/// <summary>
		/// Query sys state.Returns true if last loaded is in Sys folder.
		/// </summary>

		public bool IsSysFile
		{	// if root is lavi
			get
			{
				if (string.IsNullOrEmpty(LoadedFileName))
				{
					return false;
				}
                // An unset file name is reported as non-sys without asking AceFile.
                return AceFile.Instance.IsSysPath(LoadedFileName);
			}
		}
        /// <summary>
        /// Called after load of sheet completed.
        /// To be overridden. By default does not do nothing.
        /// </summary>
		protected virtual void AfterLoad () {}

        /// <summary>
        /// Add some generic Custom functions.
        /// </summary>
        /// <param name="sheet"></param>
		protected virtual void AddCustomFunctions(Worksheet sheet)
		{
            // Every sheet gets its own function instances bound to the executer current at load
            // time; changing FuncsExecuter afterwards does not rebind them.
            SpreadFuncsFactory.LoadCustomFunctions(sheet.DataModel, m_FuncsExecute);
        }

		/// <summary>
		/// Starts recalc of sheet without the heavy "recalcAll()".
		/// This is a big performance hit.
		/// </summary>
        public void RecalculateSheets()
        {
            // Does nothing if no book is loaded.
            if (m_Sheets == null) return;
            if (FuncsExecuter != null)
            {
                // The executer resets its per-pass state before any formula is evaluated; skipping
                // this would let values cached in an earlier pass leak into this one.
                FuncsExecuter.BeforeRecalc();
            }
            foreach (IWorksheet sheet in m_Sheets)
            {
                (sheet as Worksheet).RecalculateAll();
            }
        }

		/// <summary>
		/// Save a sheet file on a given path.
		/// </summary>
		/// <param name="fileName">The file to save to.</param>
		/// <returns>True if saved successfully.</returns>
		public bool SaveToFile(string fileName)
		{
			return SaveSheetsToFile(fileName, m_Sheets,false);
		}

		/// <summary>
		/// Save a Data on a given path.
		/// </summary>
		/// <returns>True if saved successfully.</returns>
		public bool SaveDataToFile(string fileName)
		{
			return SaveSheetsToFile(fileName, m_Sheets,true);
		}
		/// <summary>
		/// Returns a subPath value. 
		/// Ehtar subpath Folder 
		/// Root                 Loaded File Name
		/// C:\Lavi             "C:\Lavi\Defaults.xml" 
		/// returns Defauls.xml 
		/// 			
		/// Ehtar Folder = "C:\Lavi\sys"
		/// Root         = "C:\Lavi"
		/// returns sys
		/// </summary>
		/// <param name="rootFolder"></param>
		/// <returns></returns>
		public static string GetRelativeFolder(string rootFolder, string fileName)
		{			
            // Case-insensitive by lowering both strings, and it removes every occurrence of the
            // root, not just a prefix. Example: root C:\Lavi and file C:\Lavi\sys\a.xml give \sys
            // with the leading separator kept.
            return System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(fileName)).ToLower().Replace(rootFolder.ToLower(), "");
		}
		
        /// <summary>
        /// Dispose;
        /// </summary>
        public virtual void Dispose()
		{
			// Clear runs first so executer caches and cell errors are dropped while the sheets
			// still exist.
			Clear();
            if (m_Sheets != null)
            {
                foreach (IWorksheet sheet in m_Sheets)
                {
                    sheet.Dispose();
                }
                m_Sheets = null;
            }
            LoadedFileName = null;
		}

        /// <summary>
        /// Release all resourses, clear caches.
        /// </summary>
        public virtual void Clear()
        {
            if (FuncsExecuter != null)
            {
                FuncsExecuter.ClearData();
            }
            if (m_CellsError != null)
            {
                // The lock only serializes with other callers that also lock this dictionary.
                lock (m_CellsError)
                {
                    m_CellsError.Clear();
                }
            }
        }
 	}
}
