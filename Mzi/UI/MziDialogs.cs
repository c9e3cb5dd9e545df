/*
 * Holds the small WinForms pieces of the application's user interface. InputBox is a fixed
 * right-to-left dialog with a header, a text box, a free row of extra controls and OK/Cancel
 * buttons, and ChangeTitleForm puts a check box into that row. LanguageComboBox lists the
 * machine's input languages inside a property-editor drop-down and closes it on a click.
 * RenameObjectCommand reads and writes a named string property by reflection through the rename
 * dialog and keeps the old value for undo. MziTray redraws a clock label every second, and
 * LayoutOptions holds saveable auto-save settings that raise a change event when set.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// A small right-to-left dialog asking for one line of text: Caption is the window's title,
    /// Header the line above the box, Text the text typed (given as the starting value).
    /// </summary>
    public class InputBox : Form
    {
        private readonly Label m_Header = new Label();
        private readonly TextBox m_TextBox = new TextBox();
        private readonly Button m_Ok = new Button();
        private readonly Button m_Cancel = new Button();
        /// <summary>
        /// Protected so that subclasses can add their own controls in the row between the text box
        /// and the buttons, as ChangeTitleForm does with its check box.
        /// </summary>
        protected readonly FlowLayoutPanel m_Extra = new FlowLayoutPanel();

        public InputBox()
        {
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // With Manual placement the dialog opens at whatever Location the caller sets before
            // showing it.
            StartPosition = FormStartPosition.Manual;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            // Rows stack down the 110-pixel client area: header at 8, text box at 30, extra row at
            // 54, and buttons at 80 ending at 104, which leaves a 6-pixel bottom margin.
            ClientSize = new Size(320, 110);

            m_Header.SetBounds(8, 8, 304, 20);
            m_TextBox.SetBounds(8, 30, 304, 22);
            m_Extra.SetBounds(8, 54, 304, 24);
            m_Ok.Text = "אישור";
            // A button with a DialogResult closes a modal dialog with that result, and
            // AcceptButton and CancelButton below bind Enter and Esc to the two buttons.
            m_Ok.DialogResult = DialogResult.OK;
            m_Ok.SetBounds(8, 80, 80, 24);
            m_Cancel.Text = "ביטול";
            m_Cancel.DialogResult = DialogResult.Cancel;
            m_Cancel.SetBounds(94, 80, 80, 24);
            Controls.AddRange(new Control[] { m_Header, m_TextBox, m_Extra, m_Ok, m_Cancel });
            AcceptButton = m_Ok;
            CancelButton = m_Cancel;
        }

        public string Caption
        {
            get { return base.Text; }
            set { base.Text = value; }
        }

        public string Header
        {
            get { return m_Header.Text; }
            set
            {
                m_Header.Text = value;
                // The header fills in the title only while the title is empty, so setting Caption
                // before Header keeps that caption. On a new box, Header "Name" makes the title
                // "Name" as well.
                if (string.IsNullOrEmpty(Caption))
                    Caption = value;
            }
        }

        /// <summary>
        /// The text in the box.
        /// </summary>
        public override string Text
        {
            // Text means the typed text here, not the window title. The title is read and written
            // through Caption, which goes to base.Text.
            get { return m_TextBox == null ? base.Text : m_TextBox.Text; }
            set
            {
                if (m_TextBox == null)
                    base.Text = value;
                else
                    m_TextBox.Text = value;
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Selecting the whole starting value before focusing lets the first keystroke replace
            // it.
            m_TextBox.SelectAll();
            m_TextBox.Focus();
        }
    }

    public class InputForm : InputBox
    {
    }

    /// <summary>
    /// Asks for a new title, and whether the account title is still appended to it.
    /// </summary>
    public class ChangeTitleForm : InputForm
    {
        private readonly CheckBox m_Append = new CheckBox();

        public ChangeTitleForm()
        {
            m_Append.Text = "הוסף כותרת חשבון";
            m_Append.AutoSize = true;
            // Starts checked, so the account title is appended unless the user clears the box.
            m_Append.Checked = true;
            m_Extra.Controls.Add(m_Append);
        }

        public bool AppendHierAccountTitle
        {
            get { return m_Append.Checked; }
            set { m_Append.Checked = value; }
        }
    }

    /// <summary>
    /// The drop-down list of the input languages of this machine; picking one closes it.
    /// </summary>
    public class LanguageComboBox : ListBox
    {
        private readonly IWindowsFormsEditorService m_EditorService;

        public LanguageComboBox(IWindowsFormsEditorService editorService)
        {
            m_EditorService = editorService;
            BorderStyle = BorderStyle.None;
            // The empty first item stands for "no language", and the Language setter falls back to
            // it.
            Items.Add(string.Empty);
            foreach (InputLanguage l in InputLanguage.InstalledInputLanguages)
                Items.Add(l.Culture.Name);
            // Sized to show at most 12 rows without scrolling. For example, three installed
            // languages plus the empty item give 4 rows.
            Height = Math.Min(Items.Count, 12) * ItemHeight;
        }

        /// <summary>
        /// The culture name of the language picked, empty for none.
        /// </summary>
        public string Language
        {
            // Gives the empty string when nothing is selected, never null.
            get { return SelectedItem as string ?? string.Empty; }
            set
            {
                // A null or unknown name selects index 0, the empty item.
                int i = Items.IndexOf(value ?? string.Empty);
                SelectedIndex = i >= 0 ? i : 0;
            }
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            // Without an editor service a click only changes the selection.
            if (m_EditorService != null)
                m_EditorService.CloseDropDown();
        }
    }

    /// <summary>
    /// A context menu in the application's menu style.
    /// </summary>
    public class ContextMenuStripExt : ContextMenuStrip
    {
        public ContextMenuStripExt()
        {
            RightToLeft = RightToLeft.Yes;
            DropShadowEnabled = false;
            Renderer = LanralinMenuManager.Instance.CreateMenuRenderer();
        }
    }

    /// <summary>
    /// Renames an object: asks for the new value of its text property and sets it; undo puts the
    /// old value back.
    /// </summary>
    public class RenameObjectCommand : BasicCommand
    {
        private readonly object m_Object;
        private readonly string m_PropertyName;
        private readonly string m_Header;
        private string m_OldValue;

        public RenameObjectCommand(object obj, string propertyName, Image image, string caption)
            : base(caption, image)
        {
            m_Object = obj;
            m_PropertyName = propertyName;
            m_Header = caption;
        }

        private System.Reflection.PropertyInfo Property
        {
            // Looked up by name on the object's runtime type on every use. It is null when there
            // is no object or no public property with that name.
            get { return m_Object == null ? null : m_Object.GetType().GetProperty(m_PropertyName); }
        }

        public override void Execute()
        {
            System.Reflection.PropertyInfo pi = Property;
            if (pi == null)
                return;
            // The value read here is what UnExecute writes back, so undo restores the value from
            // before the most recent Execute. A non-string value reads as null.
            m_OldValue = pi.GetValue(m_Object, null) as string;
            string value = MziGui.RenameDialogBox(m_Header, m_OldValue);
            // A null answer or an unchanged name leaves both the object and the Dirty flag as they
            // are.
            if (value == null || value == m_OldValue)
                return;
            pi.SetValue(m_Object, value, null);
            MziGui.Dirty = true;
        }

        public override void UnExecute()
        {
            System.Reflection.PropertyInfo pi = Property;
            // Writes back the value saved by the last Execute, even when that Execute ended
            // without setting a new one.
            if (pi != null)
                pi.SetValue(m_Object, m_OldValue, null);
        }
    }

    /// <summary>
    /// The clock of a notebook's tray: the time, with or without seconds.
    /// </summary>
    public class MziTray : FlowLayoutPanel
    {
        private readonly Label m_Clock = new Label();
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, so UpdateClock can set the label directly.
        /// </summary>
        private readonly Timer m_Timer = new Timer();
        private bool m_ShowClock = true;
        private bool m_ShowSeconds;

        public MziTray()
        {
            m_Clock.AutoSize = true;
            m_Clock.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(m_Clock);
            m_Timer.Interval = 1000;
            m_Timer.Tick += delegate { UpdateClock(); };
            m_Timer.Start();
            // Called once at construction so the label shows the time before the first tick, one
            // second later.
            UpdateClock();
        }

        public event EventHandler PropertyChanged;

        [Saveable]
        [DefaultValue(true)]
        public bool ShowClock
        {
            get { return m_ShowClock; }
            set
            {
                // Returning early on an unchanged value means PropertyChanged fires only on a real
                // change.
                if (m_ShowClock == value)
                    return;
                m_ShowClock = value;
                UpdateClock();
                OnPropertyChanged();
            }
        }

        [Saveable]
        [DefaultValue(false)]
        public bool ShowSeconds
        {
            get { return m_ShowSeconds; }
            set
            {
                if (m_ShowSeconds == value)
                    return;
                m_ShowSeconds = value;
                UpdateClock();
                OnPropertyChanged();
            }
        }

        private void OnPropertyChanged()
        {
            if (PropertyChanged != null)
                PropertyChanged(this, EventArgs.Empty);
        }

        private void UpdateClock()
        {
            m_Clock.Visible = m_ShowClock;
            // Uses a 24-hour invariant format, for example "14:05:09" with seconds or "14:05"
            // without. The text keeps updating while the label is hidden.
            m_Clock.Text = DateTime.Now.ToString(m_ShowSeconds ? "HH:mm:ss" : "HH:mm", CultureInfo.InvariantCulture);
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing the timer with the panel stops ticks on a label that is being disposed.
            if (disposing)
                m_Timer.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// When the layout is saved by itself, and how many backups are kept.
    /// </summary>
    [SaveAsElement]
    public class LayoutOptions : MziObjectNoId
    {
        /// <summary>
        /// These field defaults match the DefaultValue attributes on the properties: 10, true, 1, 0
        /// and 24.
        /// </summary>
        private int m_MaxNumOfFiles = 10;
        private bool m_SaveLayoutBackups = true;
        private int m_SaveEveryHours = 1;
        private int m_StartAutoSave;
        /// <summary>
        /// The default start of 0 and end of 24 give an auto-save window covering the whole day.
        /// The setters check no range.
        /// </summary>
        private int m_EndAutoSave = 24;

        public override string ToString()
        {
            // The display name is passed through the locale table, so it follows the current
            // language.
            return Util.Locale.GetString("אפשרויות פרישה");
        }

        [Saveable]
        [DefaultValue(10)]
        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("מספר גיבויים")]
        public int MaxNumOfFiles
        {
            get { return m_MaxNumOfFiles; }
            // Unlike MziTray, every set raises OnPropertyChanged, even when the value is the same.
            set { m_MaxNumOfFiles = value; OnPropertyChanged(); }
        }

        [Saveable]
        [DefaultValue(true)]
        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("שמור גיבוי")]
        public bool SaveLayoutBackups
        {
            get { return m_SaveLayoutBackups; }
            set { m_SaveLayoutBackups = value; OnPropertyChanged(); }
        }

        [Saveable]
        [DefaultValue(1)]
        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("שמור כל (שעות)")]
        public int SaveEveryHours
        {
            get { return m_SaveEveryHours; }
            set { m_SaveEveryHours = value; OnPropertyChanged(); }
        }

        [Saveable]
        [DefaultValue(0)]
        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("שעת התחלת שמירה")]
        public int StartAutoSave
        {
            get { return m_StartAutoSave; }
            set { m_StartAutoSave = value; OnPropertyChanged(); }
        }

        [Saveable]
        [DefaultValue(24)]
        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("שעת סיום שמירה")]
        public int EndAutoSave
        {
            get { return m_EndAutoSave; }
            set { m_EndAutoSave = value; OnPropertyChanged(); }
        }
    }
}
