/*
 * Keeps working folders filled from an m2k directory and turns its data files into CSV files. The
 * constructor starts two periodic copiers from the m2k Down folder into CoreDown. Initialize then
 * sets the work folders, reads the configured file list and runs, in order, the CSV conversion,
 * the hierarchy rebuild and the daily file copy. CSV conversion and file copy hold a named mutex,
 * shared with any process that opens the same name. During CSV conversion m_M2kCsvDir points at a
 * temp subfolder, so outputs are staged there and only changed files reach the main CSV folder.
 */
using Lanralin;
using Lanralin.Core;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Threading;
using System.Xml;
using System.Xml.XPath;
using Microsoft.XmlDiffPatch;
using System.Text.RegularExpressions;
using Solvelin.Ace.M2k;
using FensaVio;


namespace Solvelin.Ace.Daily
{
	public class SolvelinDaily : IDailyCopierOwner
	{
		private readonly string m_M2kDir;
		/// <summary>
		/// Set only by Initialize, like the two work folders below, so the CSV, copy and hierarchy
		/// methods rely on it having run first. OnCvsDaily redirects it for the length of one call.
		/// </summary>
		private string m_M2kCsvDir;
		private string m_WorkMiscDir;
		private string m_WorkDailyDir;

		private const string m_M2kMutexName = @"AnfIOMutex";
		/// <summary>
		/// GetM2kMutex replaces it with a new instance when waiting throws anything other than
		/// AbandonedMutexException.
		/// </summary>
		private Mutex m_M2kMutex;

		private M2kRTProvider m_Provider;

		/// <summary>
		/// Built from the application directory on first read and kept after that.
		/// </summary>
		private static string m_CoreDown;
		public static string CoreDown
		{
			get
			{
				if(m_CoreDown == null)
					m_CoreDown = Path.Combine(Misc.GetApplicationDirectory(), "CoreDown");
				return m_CoreDown;
			}
		}
		public static string DefaultCoreClientDown
		{
			get
			{
				return Path.Combine(CoreDown, "Client");
			}
		}
		private static string m_CoreClientDown;
		public static string CoreClientDown
		{
			get
			{
				// A null or empty value, including one set explicitly, falls back to
				// DefaultCoreClientDown on the next read.
				if(string.IsNullOrEmpty(m_CoreClientDown))
					m_CoreClientDown = DefaultCoreClientDown;
				return m_CoreClientDown;
			}
			set
			{
				m_CoreClientDown = value;
			}
		}

		private AceUpdFilesCopier m_ClientFilesCopier;
		private AceUpdFilesCopier m_CorefilesCopier;

		private bool m_InitDone;
		/// <summary>
		/// Set while DoHierarchy runs, so an overlapping call returns false without generating.
		/// </summary>
		private volatile bool m_OnDoHierarchy;


		/// <summary>
		/// Stays empty until Initialize fills it from config, so MakeSolvelinDaily copies nothing
		/// before then.
		/// </summary>
		private string[] m_M2kFilesToWatch = new string[] { };

		public SolvelinDaily(string m2kDir, M2kRTProvider provider)
		{
			// Not initially owned: ownership is taken only through GetM2kMutex.
			m_M2kMutex = new Mutex(false, m_M2kMutexName);
			this.m_M2kDir = m2kDir;
			this.m_Provider = provider;
			InitCopiers();
		}
		public bool IsInitialized
		{
			get { return m_InitDone; }
		}
		/// <summary>
		/// Returns false, leaving IsInitialized false, when either the m2k folder or DailyData is
		/// missing. Missing misc, m2k and csv subfolders are created. hierChanged becomes true only
		/// when DoHierarchy reports a new or changed file, and a mutex timeout AceException
		/// propagates out of this method.
		/// </summary>
		public bool Initialize(out bool hierChanged)
		{
			hierChanged = false;
			Logger.WriteInfo("Initializing SolvelinDaily");

			if(!Directory.Exists(m_M2kDir))
			{
				AceLogger.WriteError("The m2k directory {0} doesn't exists", m_M2kDir);
				return false;
			}
			string path = Path.Combine(Misc.GetApplicationDirectory(), "DailyData");
			if(!Directory.Exists(path))
			{
				AceLogger.WriteError("M2kProvider: work directory {0} not found", path);
				return false;
			}
			this.m_WorkMiscDir = Path.Combine(path, "misc");
			this.m_WorkDailyDir = Path.Combine(path, "m2k");
			this.m_M2kCsvDir = Path.Combine(path, "csv");
			if(!Directory.Exists(this.m_WorkDailyDir))
				Directory.CreateDirectory(this.m_WorkDailyDir);
			if(!Directory.Exists(this.m_WorkMiscDir))
				Directory.CreateDirectory(this.m_WorkMiscDir);
			if(!Directory.Exists(this.m_M2kCsvDir))
				Directory.CreateDirectory(this.m_M2kCsvDir);

			string str = Misc.GetAppConfigString(M2kRTProvider.m_UserM2kConfigSectionName, "SolvelinDailyFiles", "");
			// Drops every entry ending in .ace (with its trailing separator) so those files are never
			// copied by MakeSolvelinDaily.
			str = Regex.Replace(str, @"[^,;]+\.ace[,;]?", "", RegexOptions.IgnoreCase);
			// Example: "a.sec,b.ace;c.val" becomes "a.sec,c.val" after the replace, and the split
			// yields two entries. Empty pieces from doubled separators are dropped.
			m_M2kFilesToWatch = str.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);

			// Runs before OnM2kDaily, so anything it reads from m_WorkDailyDir, such as
			// m2kopt.fld, is what was there before this run's copy.
			OnCvsDaily(); //daily for creating csv files from /m2k

			if(DoHierarchy())
			{
				hierChanged = true;
			}

			OnM2kDaily();

			m_InitDone = true;
			Logger.WriteInfo("Initializing SolvelinDaily Done");
			return true;
		}

		/// <summary>
		/// Both copiers read from the m2k Down folder. The core copier receives this instance as
		/// its IDailyCopierOwner, and the client copier receives null. The client pattern lists
		/// alternatives separated by |.
		/// </summary>
		private void InitCopiers()
		{
			string sourceDir = Path.Combine(m_M2kDir, "Down");

			if(!Directory.Exists(CoreDown))
				Directory.CreateDirectory(CoreDown);

			int copyInterval = 600000; //10 min

			//Copying Client and Core M20*, ACE* and King files
			string coreSaveDir = Path.Combine(CoreDown, "Core");
			m_CorefilesCopier = new AceUpdFilesCopier(this, sourceDir, coreSaveDir, @"core*.*");
			m_CorefilesCopier.Start(true, copyInterval);

			string clientSaveDir = CoreClientDown;
			m_ClientFilesCopier = new AceUpdFilesCopier(null, sourceDir, clientSaveDir, @"m20*.*|ace*.*|king*.*");
			m_ClientFilesCopier.Start(true, copyInterval);
		}

		public void CoreDailyFileChanged(string fname)
		{
		}

		//---------------------------------------------------------------------------------------------------------
		internal string M2kCsvDir
		{
			get
			{
				return this.m_M2kCsvDir;
			}
		}

		/// <summary>
		/// Waits in 5-second slices, and secondsPass grows before each wait. After the twelfth
		/// failed wait it is 60, not over the limit; the thirteenth failure makes it 65 and throws,
		/// about 65 seconds in all. An AbandonedMutexException still grants ownership. Callers must
		/// call ReleaseMutex afterwards, but not when this throws.
		/// </summary>
		private void GetM2kMutex()
		{
			Logger.WriteVerbose("Trying to get M2K mutex");

			bool mutexGranted = false;
			int secondsPass = 0;
			int waitTime = 5000;//[mSec] - After 60 sec we are giving up.
			while(true)
			{
				secondsPass += waitTime / 1000;
				try
				{
					mutexGranted = m_M2kMutex.WaitOne(waitTime, false);
				}
				catch(AbandonedMutexException)
				{
					Logger.WriteInfo("M2k mutex abandoned - acquired");
					mutexGranted = true;
				}
				catch(Exception)
				{
					Logger.WriteInfo("M2k mutex abandoned - creating new one");
					// Any other failure makes a new handle to the same name and keeps waiting, and
					// this attempt still counts toward the limit.
					m_M2kMutex = new Mutex(false, m_M2kMutexName);
				}
				if(mutexGranted)
				{
					break;
				}
				if(secondsPass > 60)
				{
					throw new AceException(string.Format("Failed to acquire {0} mutex!", m_M2kMutexName));
				}
				Logger.WriteVerbose("WAITING for M2k mutex.. {0}", secondsPass);
			}
		}

		public void OnM2kDaily()
		{
			// Taken before the try, so a timeout exception never reaches the finally and releases
			// a mutex this thread does not own.
			GetM2kMutex();
			try
			{
				MakeSolvelinDaily();
			}
			finally
			{
				m_M2kMutex.ReleaseMutex();
			}
		}
		public void OnCvsDaily()
		{
			// Outside the try for the same reason as in OnM2kDaily, since the finally releases the
			// mutex.
			this.GetM2kMutex();
			string csvMainDir = m_M2kCsvDir;
			bool fileChanged = false;
			try
			{
				// From here until the finally restores it, M2kCsvDir and MakeCsvFile resolve to
				// the temp subfolder, so both utilities and all conversions write there. Old temp
				// files are deleted so leftovers are not published.
				m_M2kCsvDir += "\\temp";
				if(!Directory.Exists(m_M2kCsvDir)) // in case of not exists it creates the folder
				{
					Directory.CreateDirectory(m_M2kCsvDir);
				}
				else //in case if exists it deletes its files
				{
					string[] filesInFolder = Directory.GetFiles(m_M2kCsvDir);
					foreach(var filefolder in filesInFolder)
					{
						File.Delete(filefolder);
					}
				}

				string param = string.Format("-m2k \"{0}\" ", m_M2kDir);

				string dest_file = Path.Combine(M2kCsvDir, "m2khist.csv");
				// Each utility receives -m2k "<m2k dir>" "<output file>". The && means lkt2csv
				// runs only if hist2csv exited within its time limit.
				bool Sucssesm2kHist = RunUtility("hist2csv.exe", param + "\"" + dest_file + "\"", dest_file);

				dest_file = Path.Combine(M2kCsvDir, "m2klkt.csv");
				Sucssesm2kHist = Sucssesm2kHist && RunUtility("lkt2csv.exe", param + "\"" + dest_file + "\"", dest_file);

				MakeCsvFile("m2kCalc.val", true, null, null);
				// The default name would be m2kHist.csv. On a case-insensitive file system that is
				// the same file hist2csv just wrote as m2khist.csv.
				MakeCsvFile("m2kHist.val", true, "m2kHistVal.csv", null);
				MakeCsvFile("m2kLate.val", true, null, null);

				MakeCsvFile("m2k2.val", true, null, null);

				MakeCsvFile("m2kFunds.val", true, null, null);
				MakeCsvFile("m2kFund2.val", true, null, null);

				MakeCsvFile("m2kNote.val", true, null, null);
				// The only source decoded as Windows-1252 instead of the Hebrew OEM code page.
				MakeCsvFile("m2kSal.val", false, null, null);

				MakeCsvFile("m2kWeigh.val", true, null, null);
				MakeCsvFile("m2kArb.val", true, null, null);
				// The only conversion given a separate field file, read from the daily work folder
				// rather than the m2k folder.
				MakeCsvFile("m2kopt.dat", true, null, Path.Combine(m_WorkDailyDir, "m2kopt.fld"));
				MakeCsvFile("m2kLinks.val", true, null, null);

				string[] spCvsFiles = Directory.GetFiles(m_M2kCsvDir); // get csv files path from temp dir files

				foreach(string spcvsFilespath in spCvsFiles)
				{
					string spcvsFilename = Path.GetFileName(spcvsFilespath);
					string csvFilepath = csvMainDir + "\\" + spcvsFilename;
					// A temp file replaces its main copy only when that copy is missing or differs
					// byte for byte, so unchanged outputs keep their timestamps and do not trigger
					// notification.
					if(!File.Exists(csvFilepath) || !FileCompare(spcvsFilespath, csvFilepath)) //check if file exist or not the same of spCsvFilePath
					{
						File.Copy(spcvsFilespath, csvFilepath, true);
						fileChanged = true;
					}
					try
					{
						// A failed delete is ignored, and the leftover is removed when the next
						// run clears the temp folder.
						File.Delete(spcvsFilespath); //deletes it from the temp dir
					}
					catch
					{
					}
				}

				// Listeners are notified once per run, however many files changed.
				if(fileChanged)
					m_Provider.CoreServer.NotifyListeners(m_Provider, CoreResult.csvFilesChangedNotify.ToString());
			}

			catch(Exception e)
			{
				AceLogger.WriteException(e);
			}
			finally
			{
				// Restoring here ends the temp redirection even when a step throws.
				m_M2kCsvDir = csvMainDir;
				m_M2kMutex.ReleaseMutex();
			}
		}
		//---------------------------------------------------------------------------------------------------------
		/// <summary>
		/// Copies files from the M2K folder to Solvelin work directory
		/// </summary>
		private void MakeSolvelinDaily()
		{
			// With no configured files, FixM2kBndyc is skipped as well.
			if(this.m_M2kFilesToWatch.Length == 0)
				return;

			try
			{
				Logger.WriteInfo("MakeSolvelinDaily - start.");

				//Copy M2K files to Daily directory
				//Will throw exceptions if anything wrong.

				foreach(string s in m_M2kFilesToWatch)
				{
					// fDest is the copy's source in the m2k folder, and fSource is its target in
					// the daily work folder.
					string fDest = Path.Combine(m_M2kDir, s);
					string fSource = Path.Combine(m_WorkDailyDir, s);

					// The first failed copy throws, skipping the remaining files and FixM2kBndyc,
					// and the catch below only logs it.
					if(!AceUpdFilesCopier.TryCopyFile(fDest, fSource))
					{
						throw new IOException(string.Format("Cannot copy {0} to {1}", fDest, fSource));
					}
				}
				Logger.WriteInfo("SolvelinDaily - Copy m2k files from {0} to {1}", m_M2kDir, m_WorkDailyDir);

				FixM2kBndyc(this.m_WorkDailyDir);

				Logger.WriteInfo("MakeSolvelinDaily - end.");
			}
			catch(Exception e)
			{
				AceLogger.WriteException(e);
			}
		}

		/// <summary>
		/// Change "&lt;? xml" to "&lt;?xml" on m2kbndyc.sec file
		/// </summary>
		/// <param name="path"></param>
		private void FixM2kBndyc(string path)
		{
			string bndycFile = System.IO.Path.Combine(path, "m2kbndyc.sec");
			if(!System.IO.File.Exists(bndycFile))
				return;
			// Read and written back with code page 1255, so the file's encoding is kept.
			string content = System.IO.File.ReadAllText(bndycFile, System.Text.Encoding.GetEncoding(1255));
			// \s+ matches any run of whitespace, including line breaks, so "<?  xml" and
			// "<?\r\nxml" both become "<?xml". A file with no match is still rewritten, unchanged.
			content = System.Text.RegularExpressions.Regex.Replace(content, @"\<\?\s+xml", "<?xml");
			System.IO.File.WriteAllText(bndycFile, content, System.Text.Encoding.GetEncoding(1255));
		}

		/// <summary>
		/// Returns true only when M2kChainsContent.ace in the base directory is newly created or
		/// replaced because XmlDiff found a difference, ignoring comments and whitespace. It
		/// returns false when not connected, already running, unchanged, or on any failure. The
		/// generator reads acehier.ace from the misc work folder.
		/// </summary>
		public bool DoHierarchy()
		{
			string hierarchyFileName = "M2kChainsContent.ace";
			string tempFile = "M2kChainsContent.tmp";
			Logger.WriteInfo("DoHierarchy making {0}...", hierarchyFileName);

			try
			{
				if(!Mgm.Instance.Connected)
				{
					AceLogger.WriteError("Failed - M2K is not connected.");
					return false;
				}

				if(m_OnDoHierarchy)
				{
					Logger.WriteInfo("DoHierarchy is already in process - ignored");
					return false;
				}
				m_OnDoHierarchy = true;

				SolvelinBranchGenerator gen = new SolvelinBranchGenerator(m_M2kDir, m_WorkMiscDir);

				XmlDocument doc = new XmlDocument();
				XmlElement mainEl = gen.FetchXmlElement(doc);
				if(mainEl == null)
				{
					Logger.WriteCritical("Failed - unknown problem.");
					return false;
				}
				doc.AppendChild(mainEl);

				string outputName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, hierarchyFileName);
				string outputTemp = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, tempFile);

				// On the first run there is nothing to compare, so the file is saved directly and
				// reported as a change.
				if(!File.Exists(outputName))
				{
					doc.Save(outputName);
					Lanralin.Logger.WriteInfo("{0} created successfully.", outputName);
					return true;
				}

				// Saved to a temp file beside the target so the two can be compared as files.
				doc.Save(outputTemp);
				Lanralin.Logger.WriteInfo("{0} created successfully.", outputTemp);

				XmlDiffOptions options = XmlDiffOptions.IgnoreComments | XmlDiffOptions.IgnoreWhitespace;
				XmlDiff diff = new XmlDiff(options);
				diff.Algorithm = XmlDiffAlgorithm.Auto;
				bool same = false;
				try
				{
					// false compares both as whole documents rather than fragments, and null
					// writes no diffgram.
					same = diff.Compare(outputName, outputTemp, false, null);
				}
				catch(Exception e)
				{
					AceLogger.WriteError("Exception in xmlDiff {0} comparing {1} with {2}", e.Message, outputName, outputTemp);
					// The temp file stays on disk here, and the next run's Save overwrites it.
					return false;
				}
				if(same)
				{
					Logger.WriteInfo("No changes detected in {0}", outputName);
				}
				else
				{
					try
					{
						File.Copy(outputTemp, outputName, true);
						Logger.WriteInfo("SolvelinItems file {0} updated OK", outputName);
					}
					catch(Exception e)
					{
						AceLogger.WriteException(e, "Cannot copy " + outputTemp + " onto " + outputName);
						return false;
					}
				}
				try
				{
					File.Delete(outputTemp);
				}
				catch(Exception e)
				{
					AceLogger.WriteException(e, "Cannot delete " + outputTemp);
				}
				// A failed delete is only logged, and the result still reflects the comparison.
				return !same;
			}
			catch(Exception e)
			{
				AceLogger.WriteException(e, "SolvelinDaily has encountered a problem.");
			}
			finally
			{
				m_OnDoHierarchy = false;
			}
			return false;
		}

		/// <summary>
		/// A null or empty csvFile gives the source name with .csv, for example m2kCalc.val becomes
		/// m2kCalc.csv. Output goes to the current m_M2kCsvDir, which is the temp folder during
		/// OnCvsDaily. Errors are logged, not thrown, so one failed file does not stop the others.
		/// </summary>
		private void MakeCsvFile(string srcFile, bool isHebOem, string csvFile, string fldPath)
		{
			string src = Path.Combine(m_M2kDir, srcFile);
			if(String.IsNullOrEmpty(csvFile))
				csvFile = Path.ChangeExtension(srcFile, ".csv");
			string dst = Path.Combine(m_M2kCsvDir, csvFile);
			Encoding enc = Encoding.GetEncoding(Hebrew.OemCodePage);
			if(!isHebOem)
				enc = Encoding.GetEncoding("windows-1252"); //Windows Western europe - page code 1252

			Logger.WriteInfo("Creating {0} from {1}", csvFile, srcFile);
			try
			{
				FldValReader vr = null;
				if(fldPath == null)
					vr = new FldValReader(src, enc);
				else
					vr = new FldValReader(src, fldPath, enc);
				vr.SaveToCsv(dst);
				Logger.WriteInfo("Done.");
			}
			catch(Exception e)
			{
				AceLogger.WriteException(e, "Failed to load " + csvFile);
			}
		}

		/// <summary>
		/// Runs an exe from the application base directory and logs each line it writes to stdout.
		/// It returns whether the process exited within 20 seconds, not its exit code, and returns
		/// false if it could not start.
		/// </summary>
		private bool RunUtility(string exe, string args, string dest_file)
		{
			bool ret = false;
			try
			{
				Process p = new Process();
				ProcessStartInfo psi = new ProcessStartInfo(AppDomain.CurrentDomain.BaseDirectory + exe, args);
				psi.UseShellExecute = false;
				psi.CreateNoWindow = true; // Prevents appearance of command promt (console)
				psi.ErrorDialog = false; // Supresses error popup (eg when file is not found)
				psi.RedirectStandardOutput = true;// need to redirect the _exe Standard Output
				p.StartInfo = psi;
				p.OutputDataReceived += new DataReceivedEventHandler(this.ProcessOutputDataReceived);

				p.Start();
				// Starts asynchronous reading of the redirected output, delivering each line to
				// ProcessOutputDataReceived.
				p.BeginOutputReadLine();//when outputstream is be ready to read

				ret = p.WaitForExit(20000);
			}
			catch(Exception e)
			{
				AceLogger.WriteException(e);
				return false;
			}

			if(!ret)
			{
				AceLogger.WriteError("{0} time limit exceeded. faild to create {1} . return code ({2}).", exe, dest_file, ret);
			}
			else
			{
				Logger.WriteInfo("{0} finish to create {1}.", exe, dest_file);
			}
			return ret;
		}

		/// <param name="sender">The object sending the standard output.</param>
		/// <param name="e">A <see cref="DataReceivedEventArgs"/> object containing the data received.</param>
		private void ProcessOutputDataReceived(object sender, DataReceivedEventArgs e)
		{
			// Append the data to the log
			if(!string.IsNullOrEmpty(e.Data))
			{
				Logger.WriteInfo(e.Data);
			}
		}

		/// <summary>
		/// Identical path strings return true without opening the files. Otherwise it compares
		/// lengths, then reads byte by byte until a mismatch or the end: equal files end with both
		/// reads at -1, a difference of 0, so true. A missing file throws FileNotFoundException.
		/// </summary>
		public static bool FileCompare(string file1, string file2)
		{
			if(file1 == file2)
				return true;

			int file1byte, file2byte;
			using(FileStream fs1 = new FileStream(file1, FileMode.Open))
			using(FileStream fs2 = new FileStream(file2, FileMode.Open))
			{
				if(fs1.Length != fs2.Length)//check the size 
				{
					fs1.Close();
					fs2.Close();
					return false;
				}
				do //Read the files byte by byte
				{
					file1byte = fs1.ReadByte();
					file2byte = fs2.ReadByte();
				}
				while((file1byte == file2byte) && (file1byte != -1)); //-1 end of file stream

				fs1.Close();
				fs2.Close();

				return ((file1byte - file2byte) == 0);
			}
		}
	}
}
