using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace AceCheck
{
    /// <summary>
    /// Runs the checks and shows one row per check: component, required, found and result. In silent
    /// mode it is not shown; ReturnValue holds the overall CheckResult as the exit code.
    /// </summary>
    public class AceCheck : Form
    {
        private DataGridView m_Grid;
        private string m_Alert = String.Empty;

        public int ReturnValue { get; private set; }

        public AceCheck(bool silent, bool admin, bool http, string nativeVer)
        {
            InitializeComponent();
            AceCheckLogger.Init(Path.Combine(Path.GetDirectoryName(typeof(AceCheck).Assembly.Location), "AceCheck.log"), false);
            AceCheckLogger.WriteLine(String.Format("{0} AceCheck, native version {1}", DateTime.Now, nativeVer));

            // The checks in the order of Rows; the admin check is opt-in (ComponentsFactory.Admin) and
            // comes from the factory with the registry and http checks.
            List<IComponentToCheck> components = new List<IComponentToCheck>() {
                new OSCheck(), new MemCheck(), new ProcessorCheck(), new DotNetCheck(),
                new ScreensCheck(), new InternetCheck(), new SoltavelCheck()
            };
            IComponentsFactory factory = new ComponentsFactory() { Admin = admin, Http = http };
            components.AddRange(factory.CreateComponents());

            RunChecks(components);
            AceCheckLogger.WriteLine(String.Format("Result: {0}", (CheckResult)ReturnValue));
            AceCheckLogger.Close();
            Visible = !silent;
        }

        /// <summary>
        /// Runs each check that is not ignored and adds its row. ReturnValue is Fail when any check
        /// fails, else Warning when any warns, else Pass.
        /// </summary>
        public void RunChecks(IEnumerable<IComponentToCheck> components)
        {
            CheckResult total = CheckResult.Pass;
            foreach (IComponentToCheck component in components)
            {
                if (component.Ignore)
                    continue;
                CheckResult result = component.RunCheck();
                m_Grid.Rows.Add(component.Component, component.Required, component.Found, result);
                if (result == CheckResult.Fail)
                {
                    total = CheckResult.Fail;
                    if (component.IsCritical)
                        m_Alert += String.Format("{0}: {1}\n", component.Component, component.Found);
                }
                else if (result == CheckResult.Warning && total == CheckResult.Pass)
                {
                    total = CheckResult.Warning;
                }
            }
            ReturnValue = (int)total;
        }

        private void AceCheck_Shown(object sender, EventArgs e)
        {
            if (m_Alert.Length > 0)
                MessageBox.Show(this, m_Alert, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private void InitializeComponent()
        {
            m_Grid = new DataGridView();
            m_Grid.Dock = DockStyle.Fill;
            m_Grid.ReadOnly = true;
            m_Grid.AllowUserToAddRows = false;
            m_Grid.RowHeadersVisible = false;
            m_Grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            m_Grid.Columns.Add("Component", "רכיב");
            m_Grid.Columns.Add("Required", "נדרש");
            m_Grid.Columns.Add("Found", "נמצא");
            m_Grid.Columns.Add("Result", "תוצאה");
            Controls.Add(m_Grid);
            ClientSize = new System.Drawing.Size(560, 320);
            StartPosition = FormStartPosition.CenterScreen;
            Text = "AceCheck";
            Shown += AceCheck_Shown;
        }
    }
}
