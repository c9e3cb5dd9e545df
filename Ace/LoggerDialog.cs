/*
 * Lets the user choose a SourceLevels verbosity for the client file logger and for the core
 * server, each with an optional date on which to restore the earlier level. While the copy
 * checkbox is checked, which it is by default, every client-side change is mirrored into the core
 * controls and the core group stays disabled. OK applies the client settings first, writing
 * Logger.FileVerbosity and the application's logger options, and then sends the core settings as a
 * provider command. m_IgnoreSelectedChangedEvent is raised around programmatic combo selections so
 * that they don't count as user edits.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;

namespace Solvelin.Ace.UI
{
    public partial class LoggerDialog : Form
    {
        public LoggerDialog()
        {
            this.InitializeComponent();
            this.DesignMode.ToString();          
        }

        /// <summary>
        /// Copies the client combo selection, restore checkbox and restore date onto the core
        /// controls. It does nothing when copying is off, so the core values the user edited by
        /// hand are kept. The core controls have no change handlers wired, so these assignments
        /// don't call back into this method.
        /// </summary>
        private void CopyPropertiesToCore()
        {
            if (!this.m_CheckCopyCore.Checked)
            {
                return;
            }

            this.m_IgnoreSelectedChangedEvent = true;
            this.m_ComboCoreVerbosity.SelectedItem = this.m_ComboClientVerbosity.SelectedItem;
            this.m_IgnoreSelectedChangedEvent = false;

            this.m_CheckCoreRestore.Checked = this.m_CheckClientRestore.Checked;
            this.m_TimeCoreRestore.Value = this.m_TimeClientRestore.Value;
        }

        private void LoggerDialog_Load(object sender, EventArgs e)
        {
            // The earliest restore date is midnight tomorrow. The default set below, now plus
            // three days, is always later than that.
            this.m_TimeClientRestore.MinDate = this.m_TimeCoreRestore.MinDate = DateTime.Now.Date.AddDays(1);
            // Both combos list the name of every SourceLevels member as a string. SetClientLogger
            // and SetCoreLogger parse the chosen name back with Enum.TryParse.
            List<string> names = ((SourceLevels[]) Enum.GetValues(typeof(SourceLevels))).Select(x => x.ToString()).ToList();
            this.m_ComboClientVerbosity.Items.AddRange(names.ToArray());
            this.m_ComboCoreVerbosity.Items.AddRange(names.ToArray());
            this.m_TimeClientRestore.Value = this.m_TimeCoreRestore.Value = DateTime.Now.AddDays(3);

            // Selecting the current level must not count as the user's first change, or it would
            // enable and check the restore controls.
            this.m_IgnoreSelectedChangedEvent = true;
            this.m_ComboClientVerbosity.SelectedItem = Lanralin.Logger.FileVerbosity.ToString();
            this.m_IgnoreSelectedChangedEvent = false;

            this.m_LabelClientRestore.Text = this.m_LabelCoreRestore.Text = ("ל " + Lanralin.Logger.FileVerbosity.ToString());

            // Brings the core controls into line with the client values when the dialog opens.
            this.CopyPropertiesToCore();
        }

        /// <summary>
        /// Only the first real change of the client level enables the restore controls and checks
        /// the restore box. After that the checkbox stays as the user leaves it.
        /// </summary>
        private void m_ComboClientVerbosity_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (this.m_IgnoreSelectedChangedEvent)
            {
                return;
            }

            this.m_CheckClientRestore.Enabled = this.m_TimeClientRestore.Enabled = true;

            if (this.m_FirstClientLevelChanged)
            {
                this.m_CheckClientRestore.Checked = true;
            }

            this.m_FirstClientLevelChanged = false;

            this.CopyPropertiesToCore();
        }

        private void m_CheckCopyCore_CheckedChanged(object sender, EventArgs e)
        {
            // The core group can be edited only while the core settings are not copied from the
            // client.
            this.m_GroupCore.Enabled = !this.m_CheckCopyCore.Checked;
            this.CopyPropertiesToCore();
        }

        private void m_CheckClientRestore_CheckedChanged(object sender, EventArgs e)
        {
            this.CopyPropertiesToCore();
        }

        private void m_TimeClientRestore_ValueChanged(object sender, EventArgs e)
        {
            this.CopyPropertiesToCore();
        }

        private void OnSkinChanged()
        {
            // The style is applied only to the form and its direct child controls. Controls inside
            // the group boxes keep their own colors and font.
            DrawStyle ds = MziGui.Application.GetDrawStyle("MessageBox");
            this.ApplyDrawStyle(this, ds);
            foreach (Control c in this.Controls)
            {
                this.ApplyDrawStyle(c, ds);
            }
        }

        private void ApplyDrawStyle(Control c, DrawStyle ds)
        {
            c.BackColor = ds.BackColor;
            c.ForeColor = ds.ForeColor;
            c.Font = ds.Font;
        }

        private void m_ButtonCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void m_ButtonOK_Click(object sender, EventArgs e)
        {
            // The client settings are applied before the core command is sent. If the core step
            // fails, the client change stays in effect and the dialog stays open.
            if (!this.SetClientLogger())
            {
                return;
            }

            if (!this.SetCoreLogger())
            {
                return;
            }

            this.Close();
        }

        private bool SetClientLogger()
        {
            SourceLevels level;
            // An empty selection gives null through the as-cast, so TryParse fails and the dialog
            // is not closed.
            if (!Enum.TryParse(this.m_ComboClientVerbosity.SelectedItem as string, out level))
            {
                Lanralin.AceLogger.WriteError("LoggerDialog: verbosity value {0} is invalid", this.m_ComboClientVerbosity);
                MessageBox.Show("ערך דרגת כתיבה לא חוקי");
                return false;
            }

            // The level is read before it is overwritten below, so the restore level is the one in
            // effect before this change. For example, with Information current and Verbose chosen,
            // RestoreVerbosity becomes Information.
            SourceLevels currentFileVerbosity = Lanralin.Logger.FileVerbosity;
            AceApplicationOptions ao = MziGui.Application.Options as AceApplicationOptions;
            if (ao == null)
            {
                Lanralin.AceLogger.WriteError("LoggerDialog: no ace options");
                MessageBox.Show("שגיאה פנימית (אפשרויות)");
                return false;
            }

            if (this.m_CheckClientRestore.Checked)
            {
                ao.LoggerOptions.RestoreVerbosity = currentFileVerbosity;
                ao.LoggerOptions.RestoreVerbosityTime = this.m_TimeClientRestore.Value;
            }
            else
            {
                // DateTime.MinValue means no restore date. RestoreVerbosity is left as it was.
                ao.LoggerOptions.RestoreVerbosityTime = DateTime.MinValue;
            }

            Lanralin.Logger.FileVerbosity = ao.LoggerOptions.FileVerbosity = level;
            Lanralin.Logger.WriteLine(
                "LoggerDialog Set Client Verbosity to {0} (Restore to {1} @{2})",
                ao.LoggerOptions.FileVerbosity,
                ao.LoggerOptions.RestoreVerbosity,
                ao.LoggerOptions.RestoreVerbosityTime);
            return true;
        }

        private bool SetCoreLogger()
        {
            SourceLevels level;
            if (!Enum.TryParse(this.m_ComboCoreVerbosity.SelectedItem as string, out level))
            {
                Lanralin.AceLogger.WriteError("LoggerDialog: core verbosity value {0} is invalid", this.m_ComboCoreVerbosity);
                MessageBox.Show("ערך דרגת כתיבה לא חוקי");
                return false;
            }

            AceLoggerOptions ao = (MziGui.Application.Options as AceApplicationOptions)?.LoggerOptions;
            if (ao == null)
            {
                Lanralin.AceLogger.WriteError("LoggerDialog: no ace logger options");
                MessageBox.Show("שגיאה פנימית (אפשרויות)");
                return false;
            }

            // This relies on SetClientLogger having already run. The core's restore level is the
            // RestoreVerbosity that method may just have stored.
            SourceLevels autoRestore = ao.RestoreVerbosity;
            DateTime restoreTime = DateTime.MinValue;
            if (this.m_CheckCoreRestore.Checked)
            {
                restoreTime = this.m_TimeCoreRestore.Value;
            }

            // The values are put into the command string by interpolation, so the date is
            // formatted with the current culture. When restore is off, it is sent as
            // DateTime.MinValue.
            MziGui.Application.ProviderCommand(
                $"SetLogger?level={level}&restore={autoRestore}&time={restoreTime}");
            Lanralin.Logger.WriteLine(
                "LoggerDialog Set Core Verbosity to {0} (Restore to {1} @{2})",
                level,
                autoRestore,
                restoreTime);
            return true;
        }
    }
}
