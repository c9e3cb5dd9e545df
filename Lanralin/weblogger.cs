/*
 * Extends Logger for web use. Init points logging at a file, and each Write method appends a
 * summary of the current HTTP request to the message before passing it to the matching Logger
 * method. Init sets the directory, prefix and rename mode on every call, but the listener swap
 * runs only on the first call.
 */
using System;
using System.Diagnostics;
using System.Web;

using Lanralin;


namespace Lanralin
{
	//============================================================
	public class WebLogger : Logger
	//============================================================
	{

		//===========================================
		public static void Init(Logger.RenameType renameTypeFlag, string logFileDir, string logFilePrefix)
		//===========================================
		{
			// Both checks run before any static field changes, so a rejected call leaves earlier
			// settings intact.
			if (string.IsNullOrEmpty(logFileDir))
				throw new System.Exception("missing logs directory");
			if (string.IsNullOrEmpty(logFilePrefix))
				throw new System.Exception("missing log name");

			m_LogFileDir = logFileDir;
			m_LogFilePrefix = logFilePrefix;

			m_RenameType = renameTypeFlag;

			ScreenVerbosity = SourceLevels.Off;

			// Locking the listener collection makes the check and set of initialized_ atomic for
			// concurrent first callers.
			lock (Trace.Listeners)
			{
				if (initialized_ == true)
					return;

				// Clearing removes every existing listener, including the default one that .NET
				// adds, so output goes only to the file listener.
				Trace.Listeners.Clear();
				SetDefaultFileListener();
				Trace.AutoFlush = true;

				m_HasDefaultListeners = true;
				initialized_ = true;
			}
		}

		//===========================================
		public static void WriteCritical(HttpRequest request, string fmt, params object[] args)
		//===========================================
		{
			var info = new HttpRequestInfo(request);
			var moreFmtInfo =  info.GetSummary();

			// fmt keeps its placeholders, while the summary is escaped so that request text such
			// as a header value "{x}" cannot break the formatting of args.
			Logger.WriteCritical(fmt + Environment.NewLine + Escape(moreFmtInfo, args), args);
		}

		//===========================================
		public static void WriteError(HttpRequest request, string fmt, params object[] args)
		//===========================================
		{
			HttpRequestInfo info = new HttpRequestInfo(request);
			var moreFmtInfo =  info.GetSummary();

			Logger.WriteError(fmt + Environment.NewLine + Escape(moreFmtInfo, args), args);
		}

		//===========================================
		public static void WriteWarning(HttpRequest request, string fmt, params object[] args)
		//===========================================
		{
			HttpRequestInfo info = new HttpRequestInfo(request);
			var moreFmtInfo = info.GetSummary();

			Logger.WriteWarning(fmt + Environment.NewLine + Escape(moreFmtInfo, args), args);
		}

		//===========================================
		public static void WriteInfo(HttpRequest request, string fmt, params object[] args)
		//===========================================
		{
			HttpRequestInfo info = new HttpRequestInfo(request);
			var moreFmtInfo = info.GetSummary();

			Logger.WriteInfo(fmt + Environment.NewLine + Escape(moreFmtInfo, args), args);
		}

		//===========================================
		public static void WriteVerbose(HttpRequest request, string fmt, params object[] args)
		//===========================================
		{
			HttpRequestInfo info = new HttpRequestInfo(request);
			var moreFmtInfo = info.GetSummary();

			Logger.WriteVerbose(fmt + Environment.NewLine + Escape(moreFmtInfo, args), args);
		}

		//===========================================
		static string Escape(string info, object[] args)
		//===========================================
		{
			// Logger formats the text only when args are given; else it writes it as it is.
			if (args == null || args.Length == 0)
				return info;
			// Doubling braces makes string.Format print them literally: "a{b}" becomes "a{{b}}"
			// and is written as "a{b}".
			return info.Replace("{", "{{").Replace("}", "}}");
		}

	} // class
}
