using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Channels.Http;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Diagnostics;
using System.ServiceProcess;
using System.Security.AccessControl;
using System.Security.Principal;
using ICSharpCode.SharpZipLib.Zip;
using System.Security.Cryptography;
using System.Linq;

namespace Lanralin.Utils
{
	internal class StringDataSource : IStaticDataSource
	{
		private readonly MemoryStream _stream;

		public StringDataSource(string data)
		{
			// The bytes are UTF-8 with no BOM. The same stream goes back on every call and its
			// position is never reset.
			_stream = new MemoryStream(Encoding.UTF8.GetBytes(data));
		}

		public Stream GetSource()
		{
			return _stream;
		}
	}

	public class Sys
	{
		// ------------------------------------------------------
		// Copies all files with an extension on the patterns list
		// (delimiterred by ' '), from the source directory to the given
		// destination directory.
		public static void CopyFiles2Dir(string srcDir, string patterns, string destDir)
		{
			if (String.IsNullOrEmpty(srcDir) || Directory.Exists(srcDir)==false)
			{
				throw new DirectoryNotFoundException("Bad or missing directory "+srcDir);
			}
			if (String.IsNullOrEmpty(srcDir) || Directory.Exists(destDir)==false)
			{
				throw new DirectoryNotFoundException("Bad or missing directory "+destDir);
			}
			
			// Patterns are split on single spaces, for example "*.dll *.pdb".
			foreach (string patt in patterns.Split(' '))
			{
				string[] files = Directory.GetFiles(srcDir,patt);
				foreach(string srcName in files)
				{
					string destName = Path.GetFileName(srcName);
					// Files already at the destination are overwritten.
					File.Copy(srcName,destDir+"\\"+destName,true);
				}
			}
		}

		// ------------------------------------------------------
		// Empties a directory of all files
		public static void EmptyDir(string dir)
		{
			if (String.IsNullOrEmpty(dir) || Directory.Exists(dir)==false)
			{
				throw new DirectoryNotFoundException("Bad or missing directory "+dir);
			}
			
			// Only the files directly in dir are removed. Subdirectories and their contents stay.
			string[] files = Directory.GetFiles(dir);
			foreach(string file in files)
			{
				File.Delete(file);
			}
		}

		// ------------------------------------------------------
		// Run a command and wait for successfull completion
		public static void Command(string exe, string args)
		{
			Command(exe,args,null,true);
		}

		// ------------------------------------------------------
		// run a command and receive the output stream by call back
		// - optionally - allow to not wait for termination (i.e spawn process and exist)

		public static void Command(string exe,string args,DataReceivedEventHandler outputRecived, bool waitForProc = true)
		{
			string error;
			int exitCode = TryCommand(exe,args,outputRecived, out error, waitForProc);
			if (exitCode != 0)
			{
				throw new Exception(String.Format("Failed to run {0} (exitCode {1}) - {2}", exe, exitCode, error));
			}
		}

		// ------------------------------------------------------
		// run a command
		// - optionally - allow to not wait for termination (i.e spawn process and exist)
		// if successfull - returns the process exit code
		public static int TryCommand(string exe, string args, bool waitForProc = true)
		{
			string error;
			return TryCommand(exe,args,null, out error, waitForProc);
		}

		// ------------------------------------------------------
		// run a command and receive the output stream by call back
		// - optionally - allow to not wait for termination (i.e spawn process and exist)
		// if successfull - returns the process exit code
		public static int TryCommand(string exe, string args, DataReceivedEventHandler outputRecived, out string error, bool waitForProc = true)
		{
			Process cmd = new Process();
			cmd.StartInfo.FileName = exe;
			cmd.StartInfo.Arguments = args;
			// Stream redirection requires UseShellExecute to be false.
			cmd.StartInfo.UseShellExecute = false;
			cmd.StartInfo.RedirectStandardError = true;

			if (outputRecived != null)
			{
				cmd.StartInfo.RedirectStandardOutput = true;
				cmd.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;
				cmd.OutputDataReceived += new DataReceivedEventHandler(outputRecived);
			}
			
			cmd.Start();

			int exitCode = 0;
			error = String.Empty;

			// When waitForProc is false, this returns 0 with an empty error, so Command does not
			// throw for a process it did not wait on.
			if (waitForProc)
			{
				if (outputRecived != null)
				{
					cmd.BeginOutputReadLine();
				}

				// Stderr is read to the end before WaitForExit. Waiting first could block forever
				// if the child fills the stderr pipe. Stdout is read asynchronously by the
				// callback.
				error = cmd.StandardError.ReadToEnd();
				cmd.WaitForExit();
				exitCode = cmd.ExitCode;
				cmd.Close();
			}

			return exitCode;
		}
		
		// ------------------------------------------------------
		// Open a file and detect its encoding
		public static System.Text.Encoding GetFileEncoding(string srcFile)
		{	
			Encoding enc = Encoding.Default;
			byte[] buffer = new byte[5];
			FileStream file = new FileStream(srcFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			file.Read(buffer, 0, 5);
			file.Close();
			// A file shorter than the buffer leaves its unused bytes at zero. With no known
			// marker, Encoding.Default is returned.
			if (buffer[0] == 0xef && buffer[1] == 0xbb && buffer[2] == 0xbf)
			{
				enc = Encoding.UTF8;
			}
			else if (buffer[0] == 0xff && buffer[1] == 0xfe)
			{
				enc = Encoding.Unicode;
			}
			else if (buffer[0] == 0 && buffer[1] == 0 && buffer[2] == 0xff && buffer[3] == 0xfe)
			{
				enc = Encoding.UTF32;
			}
			else if (buffer[0] == 0x2b && buffer[1] == 0x2f && buffer[2] == 0x76)
			{
				enc = Encoding.UTF7;
			}
			return enc;
		}
	}

	public class WelvaTia
	{
		public static void Mboxf(string f, params object[] s)
		{
			MessageBox.Show(string.Format(f, s));
		}

		public static void Beep()
		{
			System.Media.SystemSounds.Beep.Play();							
		}
	}

}
