/*
 * Keeps an in-memory table of companies keyed by id, built from the SA data provider's companies
 * table, and answers lookups by id and regular-expression searches over company names. One lazily
 * created instance registers itself as a provider listener. The table is built in the constructor
 * and rebuilt when the provider reports that it has finished initializing. Until then the table is
 * empty, not null, so lookups return null and searches return an empty list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;

namespace Lanralin.Core
{
    class CompanyDictionary:Dictionary<Int32,Company>
    {
    }

    public class CompanyList:List<Company>
    {
    }
    public class CompaniesManager:ISADataProviderListener
    {
        static CompaniesManager m_Instance;
        static object m_SyncLockObject = new object();
        /// <summary>
        /// Double-checked lock: the outer null test avoids locking on every access, and the inner
        /// test stops two threads that both saw null from each building an instance.
        /// </summary>
        public static CompaniesManager Instance
        {
            get
            {
                if(m_Instance == null)
                {
                    lock(m_SyncLockObject)
                    {
                        if(m_Instance == null)
                        {
                            m_Instance = new CompaniesManager();
                        }
                    }
                }
                return m_Instance;
            }
        }
        CompanyDictionary m_Companies;
        /// <summary>
        /// The table is filled before the instance registers as a listener, so a provider that is
        /// not yet initialized leaves it empty until SAProviderFinishInitialize runs.
        /// </summary>
        private CompaniesManager()
        {
            InitCompanies();
            SADataProvider.Instance.AddListener(this);
        }
        public void SAProviderDataChanged()
        {

        }
        public void SAProviderFinishInitialize()
        {
            InitCompanies();
        }
        /// <summary>
        /// A new dictionary replaces the old one even when the provider is not ready, so a failed
        /// call clears the table and returns false.
        /// </summary>
        private bool InitCompanies()
        {
            m_Companies = new CompanyDictionary();
            if (!SADataProvider.Instance.Initialized)
            {
                return false;
            }
             
            foreach (DataRow row in SADataProvider.Instance.CompaniesTable.Rows)
            {
                 Int32 id = Convert.ToInt32(row["ID"]);
                string name = Convert.ToString(row["Name"]);
                string fullName = Convert.ToString(row["FullName"]);
                string kind = Convert.ToString(row["Kind"]);
                Company c = new Company(id, name, fullName, kind);
                // Two rows with the same ID make Add throw an ArgumentException, which stops the
                // load partway.
                m_Companies.Add(c.CompanyId, c);
            }
            return true;
        }
        public Company GetCompanyById(Int32 companyId)
        {
            if (!m_Companies.ContainsKey(companyId))
            {
                return null;
            }
            return m_Companies[companyId];
        }
        /// <summary>
        /// searchPattern is a regex, not literal text, and an invalid pattern throws. With neither
        /// SearchName nor SearchFullName set, the result is always empty. Example: "^ab" without
        /// CaseSensitive matches a company named "ABC".
        /// </summary>
        public CompanyList Search(string searchPattern, CompanySearchOptions searchOptions)
        {
            CompanyList resList=new CompanyList();

            Regex re;
            if ((searchOptions & CompanySearchOptions.CaseSensitive) != 0)
            {
                re = new Regex(searchPattern,RegexOptions.Compiled);
            }
            else
            {
                re = new Regex(searchPattern, RegexOptions.IgnoreCase|RegexOptions.Compiled);
            }
            bool bSearchCompanyName = (searchOptions & CompanySearchOptions.SearchName) != 0;
            bool bSearchCompanyFullName = (searchOptions & CompanySearchOptions.SearchFullName) != 0;
            foreach (Company c in m_Companies.Values)
            {
                if (bSearchCompanyName && re.Match(c.Name).Success)
                {
                    resList.Add(c);
                    // continue keeps a company whose name and full name both match from being
                    // added twice.
                    continue;
                }
                if (bSearchCompanyFullName && re.Match(c.FullName).Success)
                {
                    resList.Add(c);
                    continue;
                }
            }
            return resList;
        }
    }
}
