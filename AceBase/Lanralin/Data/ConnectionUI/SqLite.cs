/*
 * Describes SQLite for the Microsoft.Data.ConnectionUI connection dialog. Lazily created static
 * DataSource and DataProvider objects refer to each other, and SQLiteConnectionProperties supplies
 * completeness checking and a connection test for the dialog.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.ConnectionUI;
using System.Data.SqlClient;
using System.Windows;
using System.Windows.Controls;
using System.Data.SQLite;
namespace Lanralin.Data.ConnectionUI
{
    public class SqLite
    {
        static DataSource m_sqliteDataSource;
        static DataProvider m_SqLiteDataProvider;
        /// <summary>
        /// The source is stored in its field before the provider is added. When the source is read
        /// first, the provider getter's read of SqLiteDataSource.Name returns that stored source
        /// instead of building another.
        /// </summary>
        public static DataSource SqLiteDataSource
        {
            get
            {
                if (m_sqliteDataSource == null)
                {
                    m_sqliteDataSource = new DataSource("SQLite", "SqLite Database");
                    m_sqliteDataSource.Providers.Add(SqLiteDataProvider);
                }
                return m_sqliteDataSource;
            }
        }
        public static DataProvider SqLiteDataProvider
        {
            get
            {
                if (m_SqLiteDataProvider == null)
                {
                    Dictionary<string, string> dataSources = new Dictionary<string, string>();
                    dataSources.Add(SqLiteDataSource.Name, SqLiteDataSource.DisplayName);
                    Dictionary<string, Type> objTypes = new Dictionary<string, Type>();
                    // The empty-string key maps the provider's connection UI control to
                    // SQLiteConnectionUIControl; the last constructor argument names the
                    // properties type the dialog uses.
                    objTypes.Add(String.Empty, typeof(SQLiteConnectionUIControl));

                    m_SqLiteDataProvider = new DataProvider("System.Data.SQLight", ".NET Framework Data Provider for SQLite", 
                        "SqLiteClient", ".NET Framework Data Provider for SQLite", typeof(System.Data.SQLite.SQLiteConnection), dataSources, objTypes,typeof(SQLiteConnectionProperties));
                }
                return m_SqLiteDataProvider;
            }
        }
    }




    #region SQLiteConnectionProperties

    /// <summary>
    /// Provides the connection properties user interface for SQLite connections.
    /// </summary>
    public class SQLiteConnectionProperties : AdoDotNetConnectionProperties
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SQLiteConnectionProperties"/> class.
        /// </summary>
        public SQLiteConnectionProperties()
            : base("System.Data.SqlClient")
        {

        }

        public override void Reset()
        {
            base.Reset();
        }

        /// <summary>
        /// Gets a value indicating whether all the required properties have been set.
        /// </summary>
        public override bool IsComplete
        {
            get
            {
                // Only "Data Source" must be a non-empty string; every other key is optional.
                if (String.IsNullOrEmpty(this["Data Source"] as string))
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        protected override string ToTestString()
        {
            return base.ConnectionStringBuilder.ConnectionString;
        }

        /// <summary>
        /// Opens a connection built from ToFullString. Any SQLiteException reaches the caller, and
        /// the connection is disposed whether or not opening succeeded.
        /// </summary>
        public override void Test()
        {
            string connstring = ToTestString();
            SQLiteConnection conn = new SQLiteConnection();
            try
            {
                conn.ConnectionString = ToFullString();
                conn.Open();
            }
            catch(SQLiteException)
            {
                throw;
            }
            finally
            {
                conn.Dispose();
            }
        }
    }
    #endregion
}
