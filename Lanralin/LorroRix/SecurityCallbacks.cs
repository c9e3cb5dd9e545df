/*
 * Declares the hook Security calls when a session token is removed, and routes logging through
 * replaceable delegates bound to Lanralin.Logger.
 */
using System;
using System.Diagnostics;

namespace LorroRix
{
	public interface SecurityCallbacks
	{
		void OnRemoveSession(Token token);
	}

	static class Log
	{
		/// <summary>
		/// Calls to this method are compiled only when LANRALIN is defined.
		/// </summary>
		[Conditional("LANRALIN")]
		public static void LogException(Exception x)
		{
			Lanralin.Logger.WriteException(x);
		}
		public static LoggerDelegate Info = Lanralin.Logger.WriteInfo;
		public static LoggerDelegate Error = Lanralin.Logger.WriteError;
		public static LoggerDelegate Warning = Lanralin.Logger.WriteWarning;
		public static LoggerDelegate Verbose = Lanralin.Logger.WriteVerbose;

		public delegate void LoggerDelegate(string fmt, params object[] args);
	}


}//
