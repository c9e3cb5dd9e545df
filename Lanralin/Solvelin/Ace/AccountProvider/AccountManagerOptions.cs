/*
 * Holds account-provider settings: a provider type name, a connection string, an update-check
 * period and dealer URL, user and password. While SavingFile is true, the type name, connection
 * string and dealer getters return null and only the update period is readable; setting SavingFile
 * back to false exposes the stored values again, since nothing here clears them.
 */
using System.Data.SqlClient;
using Lanralin.Core;

namespace Solvelin.Ace.AccountProvider
{
    public class AccountManagerOptions
    {
        private static readonly string m_AccountConfigSection = "applicationSettings/Lanralin.Core.Properties.Accounts";

        /// <summary>
        /// Should be true if we need to save in the file (and not configuration for administrator user)
        /// </summary>
        public bool SavingFile { get; set; }

        private string m_TypeName;
        public string TypeName
        {
            // The stored value is kept while hidden, so it comes back once SavingFile is false.
            get => SavingFile ? null : m_TypeName;
            set => m_TypeName = value;
        }

        private string m_ConnectionString;
        public string ConnectionString
        {
            get => SavingFile ? null : m_ConnectionString;
            set
            {
                // Assigning the same string again returns early and leaves the field unchanged.
                if (m_ConnectionString == value)
                {
                    return;
                }
                m_ConnectionString = value;
            }
        }

        private int m_CheckForUpdatesPeriod = 1; // in minutes;
        public int CheckForUpdatesPeriod // in minutes
        {
            get => m_CheckForUpdatesPeriod;
            set => m_CheckForUpdatesPeriod = value;
        }
        private string m_DealerURL;
        public string DealerURL
        {
            get => SavingFile ? null : m_DealerURL;
            set => m_DealerURL = value;
        }
        private string m_DealerUser;
        public string DealerUser
        {
            get => SavingFile ? null : m_DealerUser;
            set => m_DealerUser = value;
        }
        private string m_DealerPassword;
        public string DealerPassword
        {
            // Like the other dealer settings, the password reads as null while SavingFile is true.
            get => SavingFile ? null : m_DealerPassword;
            set => m_DealerPassword = value;
        }
    }
}
