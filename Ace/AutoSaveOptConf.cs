/*
 * A modal, right-to-left dialog that edits an AutoSaveOptions object: the caller sets Options
 * before showing it, the Shown event copies those values into the controls, and OK copies them
 * back only after validation passes. Exact-time and range-time modes are mutually exclusive
 * radios, each enabling its own panel of time pickers. Save days map one checkbox to one
 * AutoSaveDay flag, and the form restyles itself whenever the application skin changes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
    public partial class AutoSaveOptConf : Form
    {
        public AutoSaveOptConf()
        {
            InitializeComponent();
            // The subscription stays live for the form's lifetime so a skin switch while the
            // dialog is open restyles it at once; the direct call styles it before first display.
            MziGui.Application.CurrentSkinChanged += new SkinEventHandler(HandleCurrentSkinChanged);
            OnSkinChanged();
        }

        private void HandleCurrentSkinChanged(object sender, EventArgs e)
        {
            OnSkinChanged();
        }

        private void OnSkinChanged()
        {
            DrawStyle d = MziGui.Application.GetDrawStyle("MessageBox");
            ApplyDrawStyle(this, d);
            // Only the form's direct children are styled here; controls inside the group boxes and
            // panels are not visited by this loop.
            foreach (Control c in this.Controls)
            {
                ApplyDrawStyle(c, d);
            }
        }

        private void ApplyDrawStyle(Control c, DrawStyle ds)
        {
            c.BackColor = ds.BackColor;
            c.ForeColor = ds.ForeColor;
            c.Font = ds.Font;
        }
        private void m_RangeTimeRadio_CheckedChanged(object sender, EventArgs e)
        {
            // Both radio handlers run the same two assignments, so whichever radio fires, each
            // panel ends up enabled exactly when its own radio is checked.
            m_ExactTimePanel.Enabled = m_ExactTimeRadio.Checked;
            m_RangeTimePanel.Enabled = m_RangeTimeRadio.Checked;
        }

        private void m_ExactTimeRadio_CheckedChanged(object sender, EventArgs e)
        {
            m_ExactTimePanel.Enabled = m_ExactTimeRadio.Checked;
            m_RangeTimePanel.Enabled = m_RangeTimeRadio.Checked;
        }

        private void AutoSaveOptConf_Shown(object sender, EventArgs e)
        {
            // Values are loaded on Shown rather than in the constructor, so Options must be
            // assigned between construction and ShowDialog to be reflected in the controls.
            InitValues();
        }

        public AutoSaveOptions Options { get => m_Options; set => m_Options = value; }

        AutoSaveOptions m_Options;

        void InitValues()
        {
            // With no options to edit, the dialog can still be viewed, but it can only be
            // cancelled.
            if (Options == null)
            {
                m_OkButton.Enabled = false;
                return;
            }

            m_OkButton.Enabled = true;

            // Exact/Range radio
            bool bExactTime = !Options.EndTime.HasValue;
            // Exact mode is chosen whenever EndTime is unset; any EndTime value, including
            // DateTime.MinValue, selects range mode.
            m_ExactTimeRadio.Checked = bExactTime;
            m_RangeTimeRadio.Checked = !bExactTime;

            // Time values
            DateTime startT = !Options.StartTime.HasValue ? DateTime.Now : Options.StartTime.Value;
            DateTime endT = !Options.EndTime.HasValue ? DateTime.Now : Options.EndTime.Value;

            m_ExactTimePicker.Value = startT;
            m_RangeStartPicker.Value = startT;
            m_RangeEndPicker.Value = endT;

            TimeSpan inter = new TimeSpan(0, 30, 0);
            if (Options.Interval.HasValue)
            {
                inter = Options.Interval.Value;
            }
            // Only the hours, minutes and seconds of the interval are carried into today's date,
            // so a 90-minute interval displays as 01:30:00.
            m_IntervalPicker.Value = new DateTime(
                DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, inter.Hours, inter.Minutes, inter.Seconds);

            // Folder and file type
            m_OutFolderText.Text = Options.AutoSaveFolder;

            // If DefaultFileType matches neither combo item, the selection is left empty.
            m_DefaultFileTypeCbox.SelectedItem = Options.DefaultFileType;
            m_FileNameTimeChk.Checked = Options.TimeFileName;

            // Each checkbox reflects one bit of the SaveDay flags; for example, a value of Sunday
            // | Friday checks only those two boxes.
            m_SundayChk.Checked = (Options.SaveDay & AutoSaveDay.Sunday) == AutoSaveDay.Sunday;
            m_MondayChk.Checked = (Options.SaveDay & AutoSaveDay.Monday) == AutoSaveDay.Monday;
            m_ThursdayChk.Checked = (Options.SaveDay & AutoSaveDay.Thursday) == AutoSaveDay.Thursday;
            m_WednesdayChk.Checked = (Options.SaveDay & AutoSaveDay.Wednesday) == AutoSaveDay.Wednesday;
            m_TuesdayChk.Checked = (Options.SaveDay & AutoSaveDay.Tuesday) == AutoSaveDay.Tuesday;
            m_FridayChk.Checked = (Options.SaveDay & AutoSaveDay.Friday) == AutoSaveDay.Friday;
            m_SaturdayChk.Checked = (Options.SaveDay & AutoSaveDay.Saturday) == AutoSaveDay.Saturday;
        }

        private void m_OpenFolderButton_Click(object sender, EventArgs e)
        {
            var dlg = new FolderBrowserDialog();
            
            // The box text is resolved to a full path before being used to preselect the browser;
            // a null result leaves the dialog at its default location.
            string fullPath = AutoSaveManager.Instance.GetSaveFolderFullPath(m_OutFolderText.Text);
            if (fullPath != null)
            {
                dlg.SelectedPath = fullPath;
            }
            if (dlg.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            m_OutFolderText.Text = dlg.SelectedPath;
        }

        bool SaveValues()
        {
            if (Options == null)
            {
                Options = new AutoSaveOptions();
            }

            // Returning false here leaves Options unchanged apart from possible creation, and
            // keeps the dialog open for correction.
            if (!System.IO.Directory.Exists(AutoSaveManager.Instance.GetSaveFolderFullPath(m_OutFolderText.Text)))
            {
                AceMessageBox.Show("שמירה אוטומטית", "מחיצת שמירה לא קיימת");
                return false;
            }

            Options.AutoSaveFolder = m_OutFolderText.Text;
            Options.DefaultFileType = m_DefaultFileTypeCbox.SelectedItem.ToString();

            if (m_ExactTimeRadio.Checked)
            {
                Options.EndTime = DateTime.MinValue;
                Options.StartTime = m_ExactTimePicker.Value;
            }
            else if (m_RangeTimeRadio.Checked)
            {
                Options.EndTime = m_RangeEndPicker.Value;
                Options.StartTime = m_RangeStartPicker.Value;
            }

            TimeSpan inter = m_IntervalPicker.Value.TimeOfDay;
            // Intervals below 30 seconds are raised to 30 seconds; for example, a picker reading
            // 00:00:10 saves as 00:00:30.
            if (inter.TotalSeconds < 30)
            {
                inter = new TimeSpan(0, 0, 30);
            }
            Options.Interval = inter;
            Options.TimeFileName = m_FileNameTimeChk.Checked;

            // Starting from zero, so unchecking every day stores a SaveDay with no flags set.
            AutoSaveDay sd = 0;

            if (m_SundayChk.Checked)
            {
                sd |= AutoSaveDay.Sunday;
            }

            if (m_MondayChk.Checked)
            {
                sd |= AutoSaveDay.Monday;
            }

            if (m_ThursdayChk.Checked)
            {
                sd |= AutoSaveDay.Thursday;
            }

            if (m_WednesdayChk.Checked)
            {
                sd |= AutoSaveDay.Wednesday;
            }

            if (m_TuesdayChk.Checked)
            {
                sd |= AutoSaveDay.Tuesday;
            }

            if (m_FridayChk.Checked)
            {
                sd |= AutoSaveDay.Friday;
            }

            if (m_SaturdayChk.Checked)
            {
                sd |= AutoSaveDay.Saturday;
            }

            Options.SaveDay = sd;

            return true;
        }

        private void m_CancelButton_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        private void m_OkButton_Click(object sender, EventArgs e)
        {
            // The form closes with OK only after validation succeeds; on failure the message has
            // already been shown and the user can edit again.
            if (!SaveValues())
            {
                return;
            }

            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
