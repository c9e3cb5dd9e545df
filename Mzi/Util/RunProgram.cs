/*
 * Runs an external program from the application base directory with standard output redirected,
 * and forwards each non-empty output line either to a caller's list or to the log. The call blocks
 * for at most 60 seconds. It returns null on success or the exception message on failure, after
 * killing a process that is still running.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;

using Lanralin;
using System.Windows.Forms;

namespace Solvelin.Ace.Util
{
	public class RunProgram
	{
		private List<string> m_UtilLogLines;
		private string m_ExePath;
		private string m_Args;

		public RunProgram(string exePath, string args)
		{
			m_ExePath = exePath;
			m_Args = args;
		}

		public string ToLines(List<string> lines)
		{
			// The list is stored before the program starts so the instance handler can append to
			// it; lines arrive from the asynchronous output reader.
			m_UtilLogLines = lines;
			return RunAndReadOutput(m_ExePath, m_Args, ProcessOutputReceivedToArray);
		}

		public string ToLogFile()
		{
			return  RunAndReadOutput(m_ExePath, m_Args, ProcessOutputReceivedToLog);
		}

		public static string ToLogFile(string exePath, string args)
		{
			return RunAndReadOutput(exePath, args, ProcessOutputReceivedToLog); 
		}

		public static string RunAndReadOutput(string exe, string args, 
										DataReceivedEventHandler reciveidDelegate)
		{
			Process p = new Process();
			try
			{
				ProcessStartInfo psi = new ProcessStartInfo(exe, args);
				psi.UseShellExecute = false;
				psi.ErrorDialog = false;

				psi.RedirectStandardOutput = true;

				psi.WorkingDirectory = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
				p.StartInfo = psi;
				p.OutputDataReceived += reciveidDelegate;
				
				p.Start();
				p.BeginOutputReadLine();



				// Waits at most 60000 ms. On timeout the exception is caught below, the process is
				// killed and the message is returned.
				if (!p.WaitForExit(60000))
				{
					throw new AceException(" time limit exceeded.");
				}
				// After the timed wait succeeds, the untimed wait also lets the asynchronous
				// output handlers finish, so no lines are lost.
				p.WaitForExit();
				return null; // success
			}
			catch (Exception ex)
			{
				if (p != null)
				{
					try
					{
						if (!p.HasExited)
							p.Kill();
					}
					catch (InvalidOperationException)
					{
					}
				}
                Lanralin.AceLogger.WriteException(ex, "Failed on running " + ex);
				return ex.Message;
			}

		}

		private void ProcessOutputReceivedToArray(object sender, DataReceivedEventArgs e)
		{
			// Empty lines are dropped.
			if (!string.IsNullOrEmpty(e.Data))
			{
				m_UtilLogLines.Add(e.Data);
			}
		}

		private static void ProcessOutputReceivedToLog(object sender, DataReceivedEventArgs e)
		{
			if (!string.IsNullOrEmpty(e.Data))
			{
				Logger.WriteInfo(e.Data);
			}
		}
	}
}
