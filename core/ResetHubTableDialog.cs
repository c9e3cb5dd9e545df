/*
 * Lets the user pick a provider and one of its hub tables, then reset that table. On load, the
 * provider list is filled with the names of external providers that have hub tables. Choosing a
 * provider fills the table list from that provider's hub tables, and choosing a table enables the
 * Reset button, which starts disabled. Clicking Reset looks the provider up by name again, checks
 * that it still has that table, and calls ResetTable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Lanralin.Core
{
    public partial class ResetHubTableDialog : Form
    {
        public ResetHubTableDialog()
        {
            InitializeComponent();
        }

        private void ResetHubTableDialog_Load(object sender, EventArgs e)
        {
            List<string> providerNames = new List<string>();
            foreach (ILanralinDataProvider dataProvider in NorvaNoServer.Instance.DataProviders)
            {
                ExternalProvider externalProvider = dataProvider as ExternalProvider;
                if (externalProvider != null)
                {
                    HubTablesManager hubTables = externalProvider.HubTables;
                    if (hubTables != null)
                    {
                        string providerName = dataProvider.GetName();
                        // Inserting at index 0 puts the "k300" provider first, while all other
                        // names keep the order in which the providers are enumerated.
                        if (providerName == "k300")
                        {
                            providerNames.Insert(0, providerName);
                        }
                        else
                        {
                            providerNames.Add(providerName);
                        }
                    }
                }
            }

            foreach (string providerName in providerNames)
            {
                m_ComboProvider.Items.Add(providerName);
            }

        }

        private void m_ComboProvider_SelectedIndexChanged(object sender, EventArgs e)
        {
            // SelectedItem is null when nothing is chosen, so the as-cast followed by
            // IsNullOrEmpty covers both no selection and an empty name.
            string providerName = m_ComboProvider.SelectedItem as string;
            if (string.IsNullOrEmpty(providerName))
            {
                return;
            }

            ILanralinDataProvider dataProvider = NorvaNoServer.Instance.GetProviderByName(providerName);
            ExternalProvider externalProvider = dataProvider as ExternalProvider;
            if (externalProvider == null)
            {
                return;
            }

            HubTablesManager hubTables = externalProvider.HubTables;
            if (hubTables == null)
            {
                return;
            }

            // The list is cleared only after the chosen provider resolves to hub tables, so an
            // early return above leaves the previous provider's tables listed.
            m_ComboTable.Items.Clear();
            foreach (string tableName in hubTables.Tables)
            {
                m_ComboTable.Items.Add(tableName);
            }


        }

        private void m_ComboTable_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The button is enabled only while a table is selected; index -1 means no selection.
            m_ButtonReset.Enabled = m_ComboTable.SelectedIndex != -1;
        }

        private void m_ButtonReset_Click(object sender, EventArgs e)
        {
            // Every check is done again at click time rather than trusting the earlier selection,
            // so a provider or table that has gone away is reported in a message box instead of
            // reset.
            string providerName = m_ComboProvider.SelectedItem as string;
            if (string.IsNullOrEmpty(providerName))
            {
                MessageBox.Show("No Provider Selected");
                return;
            }

            ExternalProvider externalProvider = NorvaNoServer.Instance.GetProviderByName(providerName) as ExternalProvider;
            if (externalProvider == null)
            {
                MessageBox.Show(string.Format("Provider {0} Not Found", providerName));
                return;
            }

            HubTablesManager hubTables = externalProvider.HubTables;
            if (hubTables == null)
            {
                MessageBox.Show(string.Format("No HubTables for Provider {0}", providerName));
                return;
            }

            string tableName = m_ComboTable.SelectedItem as string;
            if (string.IsNullOrEmpty(tableName))
            {
                MessageBox.Show("No Table Selected");
                return;
            }

            if (!hubTables.Tables.Contains(tableName))
            {
                MessageBox.Show(string.Format("Provider {0} does NOT contains HubTable {1}", providerName, tableName));
                return;
            }

            // The confirmation appears only if ResetTable returns without throwing.
            hubTables.ResetTable(tableName);
            MessageBox.Show(string.Format("RESET Done for {0}:{1}", providerName, tableName));


        }
    }
}
