/*
 * Defines how SQL scripts are supplied (inline or from a file) and run (osql, ADO or ADO in a
 * transaction). It also defines the script-command contract and callbacks receiving progress
 * percentages and info text.
 */
using System.Data.SQLite;
using System.Security.Principal;
using Lanralin;

namespace Lanralin.Core
{
	public enum SqlInputKind
	{
		InlineScript,
		InputFile
	}

	public enum SqlInvokeKind
	{
		Osql,
		Ado,
		AdoTransaction
	}

	public interface ISqlScriptCommand
	{
		SqlInputKind InputKind { get; set; }

		string Script { get; set; }

		SqlInvokeKind Invoker { get; set; }

		bool Execute(object context);
	}

	public interface ICommandLister
	{
		void UpdateProgress(double perc, string info);
	}

	public interface IDbSyncListner
	{
		void OnSyncProgressCnaged(double ProgressPercentage, string info);
		PackgeFileInfo PkgFile { get; set;}
	}
}
