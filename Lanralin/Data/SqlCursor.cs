/*
 * Wraps a SqlDataAdapter and a DataTable so query results can be loaded into memory, refreshed
 * with new parameter values and optionally written back. Query builds the adapter, its commands
 * and a fresh empty table; Open fills that table; Update sends the table's row changes to the
 * database. Query, or OpenQuery, must run before Open or Update, because both use the adapter and
 * table it creates.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;

namespace Lanralin.Data
{
	public class SqlCursor
	{
		private SqlConnection dbConnect;
		private SqlDataAdapter dbAdapter;
		private DataTable table;
		public DataTable DT {get { return table; }}

		#region cstor
		/// <summary>
		/// This constructor leaves the adapter and table null, so Query or OpenQuery has to be
		/// called before DT holds anything.
		/// </summary>
		public SqlCursor(SqlConnection db)
		{
			dbConnect = db;
		}
		public SqlCursor(SqlConnection db, string sql)
		{
			dbConnect = db;
			OpenQuery(sql,false);
		}
		#endregion
		#region public
		// ------------------------------------------------------
		public void OpenQuery(string sql, bool readOnly)
		{
			Query(sql,null,readOnly);
			Open();
		}

		// ------------------------------------------------------
		public void Query(string sql, SqlParameter[] paramList, bool readOnly)
		{
			dbAdapter = new SqlDataAdapter();
			// allow it to create key
			dbAdapter.MissingSchemaAction = MissingSchemaAction.AddWithKey;

			dbAdapter.SelectCommand = new SqlCommand(sql,dbConnect);

			if (paramList!=null)
				dbAdapter.SelectCommand.Parameters.AddRange(paramList);

			if (!readOnly)
			{
				// The builder derives insert, update and delete statements from the select, which
				// needs the result to include a primary key or unique column; the bracket prefix
				// and suffix quote table and column names.
				SqlCommandBuilder cb = new SqlCommandBuilder(dbAdapter);
				cb.QuotePrefix="[";
				cb.QuoteSuffix="]";
				dbAdapter.InsertCommand = cb.GetInsertCommand(true);
				dbAdapter.UpdateCommand = cb.GetUpdateCommand(true);
				dbAdapter.DeleteCommand = cb.GetDeleteCommand(true);
			}
			
			table = new DataTable();
		}

		// ------------------------------------------------------

		public void Open()
		{
			dbAdapter.Fill(table);
		}

		// ------------------------------------------------------
		public void Open(object[] ParamsValues)
		{
			// Clearing first makes the refill replace the earlier rows instead of adding to them;
			// the values are matched to parameters by position, in the order they were added in
			// Query.
			table.Clear();
			Trace.Assert(ParamsValues.Length == dbAdapter.SelectCommand.Parameters.Count);
			for (int i=0; i<dbAdapter.SelectCommand.Parameters.Count;i++)
				dbAdapter.SelectCommand.Parameters[i].Value=ParamsValues[i];
			dbAdapter.Fill(table);
		}

		// ------------------------------------------------------
		public void Update() 
		{
			dbAdapter.Update(table);
			table.AcceptChanges();
		}

		#endregion
	}
}
