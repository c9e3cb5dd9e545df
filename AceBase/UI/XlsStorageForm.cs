/*
 * A modal dialog that defines an Excel-backed storage and its field, or edits one, through a
 * metadata XElement. SetProperties must run before the form loads: it stores the action, the
 * metadata and an optional field symbol, and in CreateUserStorage it fills in missing Xls
 * defaults. On Load the formatter list is built, the metadata is parsed into m_StorageInfo and
 * m_FieldsInfo, and the controls are filled according to the action. The create button validates
 * the sheet key reference, rebuilds the storage info and/or one entry of m_FieldsInfo, serializes
 * everything and sends it through CoreClient.SetUserMetadata; only a successful save sets
 * DialogResult.OK. Focus handlers switch the keyboard layout, and the layout captured at
 * construction is restored when the form closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Lanralin.Core;
using System.Xml;
using System.Globalization;
using System.Diagnostics;
using Lanralin.CoreClient;
using System.IO;
using System.Text.RegularExpressions;
using System.ComponentModel;
using Lanralin;
using System.Xml.Linq;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Dialog for storing new or editing storages
    /// </summary>
    public partial class XlsStorageForm : MziDialog
    {
        /// <summary>
        /// Shared error text shown by both symbol Validating handlers when IsLegalSymbol rejects
        /// the trimmed input.
        /// </summary>
        public static readonly string IllegalSymbolHebMessage = string.Format("{0}: {1}.", "סמל לא יכול להיות ריק להכיל אותיות בעברית ואת התווים הבאים", "'.', ',', ':', ' ', '/', '', '-'");

        /// <summary>
        /// Set only from the third SetProperties item; in EditEntity it selects the edited field by
        /// FullSymbol, both on load and on save.
        /// </summary>
        string m_FieldToEditSymbol = null;

        /// <summary>
        /// Stays CreateUserStorage when SetProperties receives fewer than two items.
        /// </summary>
        UserActionType m_CurrAction = UserActionType.CreateUserStorage;
        /// <summary>
        /// Metadata passed to SetProperties; SetStorageInfoFromCore parses it into m_StorageInfo
        /// and m_FieldsInfo on load.
        /// </summary>
        XElement m_Metadata;
        UserFileInfo m_StorageInfo;
        /// <summary>
        /// Fields parsed from the metadata; on save, one entry is replaced and the whole list is
        /// written back.
        /// </summary>
        List<FieldInfo> m_FieldsInfo;
        /// <summary>
        /// Captured in the constructor, before any Enter handler changes the layout, so
        /// StorageForm_FormClosed can restore it.
        /// </summary>
        InputLanguage m_CurrentLanguage;

        /// <summary>
        /// Construct a new form
        /// </summary>
        public XlsStorageForm()
            : base()
        {
            InitializeComponent();

            // Set whenever one of the textboxes gets focus.
            this.m_StorageSymbol.Enter += new System.EventHandler(this.SetEnglish);
            this.m_FieldSymbol.Enter += new System.EventHandler(this.SetEnglish);
            this.m_StorageNameSpace.Enter += new System.EventHandler(this.SetEnglish);

            // Caption, header and the symbol-column box switch to Hebrew on entry; the layout
            // stays until another handled box takes focus.
            this.m_FieldCaption.Enter += new System.EventHandler(this.SetHebrew);
            this.m_FieldHeader.Enter += new System.EventHandler(this.SetHebrew);
            this.m_SymbolCol.Enter += new System.EventHandler(this.SetHebrew);

            m_CurrentLanguage = InputLanguage.CurrentInputLanguage;
            this.FormClosed += new FormClosedEventHandler(StorageForm_FormClosed);
        }

        /// <summary>
        /// Maps between the combo box and a format string. Getter: with nothing selected
        /// (SelectedIndex -1, e.g. typed text) the raw Text is returned; a FormatItem yields its
        /// Format; a plain string item yields itself; the plain-text entry added first on load maps
        /// to an empty string. Setter reverses this: an empty value shows the plain-text entry, a
        /// FormatItem whose Format matches shows its Caption, a matching string item is shown as
        /// is, and any other value is written as free text. Example: "dd/MM/yyyy" matches the
        /// string item added on load.
        /// </summary>
        private string FieldFormat
        {
            get
            {
                if (m_FieldFormatter.SelectedIndex == -1)
                {
                    return m_FieldFormatter.Text;
                }
                string fieldFormat = "";
                FormatItem formatItem = (m_FieldFormatter.SelectedItem as FormatItem);
                if (formatItem != null)
                {
                    fieldFormat = formatItem.Format;
                }
                else
                {
                    fieldFormat = m_FieldFormatter.SelectedItem.ToString();
                }
                if (fieldFormat == (@"טקסט"))
                {
                    fieldFormat = string.Empty;
                }
                return fieldFormat;

            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    m_FieldFormatter.Text = (@"טקסט");
                    return;
                }
                foreach (var item in m_FieldFormatter.Items)
                {
                    var formatItem = item as FormatItem;
                    if (formatItem != null)
                    {
                        if (formatItem.Format == value)
                        {
                            m_FieldFormatter.Text = formatItem.Caption;
                            return;
                        }
                    }
                    else
                    {
                        if (item.ToString() == value)
                        {
                            m_FieldFormatter.Text = value;
                            return;
                        }
                    }

                }
                m_FieldFormatter.Text = value;
            }
        }
        #region MziDialog Member

        /// <summary>
        /// Set the action as edit/add and the MetaData
        /// A parameter to manipulate as XElement.
        /// </summary>
        /// <param name="props">array with UserActionType at index 0, the MetaData XElement at index 1 and optionally the symbol of the edited field at index 2</param>
        public override void SetProperties(params object[] props)
        {
            // With fewer than two items, nothing is set: the action stays CreateUserStorage and m_Metadata stays
            // null.
            if (props == null || props.Length < 2)
            {
                return;
            }

            // The cast throws if the first item is not a UserActionType; the second item becomes
            // null if it is not an XElement.
            m_CurrAction = (UserActionType)props[0];
            m_Metadata = props[1] as XElement;
            if (props.Length > 2 && props[2] != null)
            {
                m_FieldToEditSymbol = props[2].ToString();
            }

            TryFixMetaData();
        }

        /// <summary>
        /// In CreateUserStorage only: it sets the DataFileKind attribute of the first Metadata
        /// descendant to "Xls" when present (it is never added), and each Field lacking FieldKeyRef
        /// or FieldColumn gets "Sheet1:A1" or "B". Returns true only when an attribute was added;
        /// overwriting DataFileKind does not count. Fields that already have both attributes are
        /// left untouched.
        /// </summary>
        bool TryFixMetaData()
        {
            var updatedSomething = false;

            if (m_CurrAction == UserActionType.CreateUserStorage)
            {
                var dataFileKind = m_Metadata.Descendants("Metadata").Attributes("DataFileKind").FirstOrDefault();
                if (dataFileKind != null)
                {
                    dataFileKind.SetValue("Xls");
                }

                // check that fildrefs are ok
                foreach (var field in m_Metadata.Descendants("Field"))
                {
                    var reference = field.Attributes("FieldKeyRef").FirstOrDefault();
                    if (reference == null)
                    {
                        field.Add(new XAttribute("FieldKeyRef", "Sheet1:A1"));
                        updatedSomething = true;
                    }
                    var valueCol = field.Attributes("FieldColumn").FirstOrDefault();
                    if (valueCol == null)
                    {
                        field.Add(new XAttribute("FieldColumn", "B"));
                        updatedSomething = true;
                    }
                }
            }

            return updatedSomething;
        }

        /// <summary>
        /// Not implemented.
        /// </summary>
        /// <returns></returns>
        public override object[] GetProperties()
        {
            // Always returns null; results leave the dialog through SaveChanges and DialogResult.
            return null;
        }

        /// <summary>
        /// Creates the FormatsManager and initiate the FieldFormatter list.
        /// </summary>
        private void HandleStorageFormLoad(object sender, EventArgs e)
        {
            // Subscribed on load and removed in Dispose, so skin changes restyle the form only
            // while it is open.
            AceSkinManager.Instance.CurrentSkinChanged += new SkinEventHandler(HandleCurrentSkinChanged);

            // Populate the formatter list.
            // At first add the default format.
            this.m_FieldFormatter.Items.Add(@"טקסט");
            // Item order in the list is: plain-text entry, formats for double, the date string,
            // the time string, then formats for a null type.
            foreach (FormatItem fi in FormatsManager.GetAvailableFormats(typeof(double)))
            {
                m_FieldFormatter.Items.Add(fi);
            }
            this.m_FieldFormatter.Items.Add("dd/MM/yyyy");
            this.m_FieldFormatter.Items.Add("HH:mm:ss");
            // and Add all relevant formats
            foreach (FormatItem fi in FormatsManager.GetAvailableFormats(null))
            {
                m_FieldFormatter.Items.Add(fi);
            }
            // When the metadata cannot be parsed, the form shows an error and closes before any
            // control is filled.
            if (!SetStorageInfoFromCore())
            {
                AceMessageBox.Show("איחסון פגום", "לא ניתן לטעון פרטי איחסון");
                this.Close();
                return;
            }

            UserFieldInfo editedFieldInfo = null;
            switch (this.m_CurrAction)
            {
                case UserActionType.CreateUserStorage:
                    this.m_CreateField.Text = "צור איחסון";
                    this.Text = "איחסון חדש";

                    SetStorageInfoToControls(this.m_StorageInfo);
                    // In CreateUserStorage the new storage's field is taken as the last one in the loaded list.
                    editedFieldInfo = m_FieldsInfo.Last() as UserFieldInfo;
                    if (editedFieldInfo != null)
                    {
                        this.SetFieldInfoToControls(editedFieldInfo, true);
                    }
                    break;
                case UserActionType.Edit:
                    this.m_CreateField.Text = "ערוך איחסון";
                    this.Text = "עריכת איחסון";

                    // fill all fields as readonly editboxes
                    SetStorageInfoToControls(this.m_StorageInfo);
                    editedFieldInfo = m_FieldsInfo.Last() as UserFieldInfo;
                    if (editedFieldInfo != null)
                    {
                        SetFieldInfoToControls(editedFieldInfo, false);
                    }
                    break;
                case UserActionType.AddField:
                    this.m_CreateField.Text = (@"הוסף שדה");
                    this.Text = (@"הוספת שדה ניתן לעריכה");
                    // fill all fields as readonly editboxes
                    SetStorageInfoToControls(this.m_StorageInfo);
                    editedFieldInfo = m_FieldsInfo.Last() as UserFieldInfo;
                    if (editedFieldInfo != null)
                    {
                        SetFieldInfoToControls(editedFieldInfo, true);
                    }
                    break;
                case UserActionType.EditEntity:
                    this.m_CreateField.Text = (@"ערוך שדה");
                    this.Text = (@"עריכת פרטי שדה ניתן לעריכה");

                    // fill all fields as readonly editboxes
                    SetStorageInfoToControls(this.m_StorageInfo);
                    // EditEntity picks the field whose FullSymbol equals the symbol given to
                    // SetProperties; no match gives null.
                    editedFieldInfo = m_FieldsInfo.Find(x => x.FullSymbol == m_FieldToEditSymbol) as UserFieldInfo;

                    if (editedFieldInfo != null)
                    {
                        SetFieldInfoToControls(editedFieldInfo, true);
                        // The symbol of an existing field stays locked, while its other field
                        // controls remain editable.
                        m_FieldSymbol.Enabled = false;
                    }
                    break;
            }

            // Reached with null when the field was not found, was not a UserFieldInfo, or the
            // action matched no case, since the switch has no default.
            if (editedFieldInfo == null)
            {
                AceMessageBox.Show("איחסון פגום", "לא ניתן לטעון פרטי איחסון");
                this.Close();
            }
            OnSkinChanged();
        }

        /// <summary>
        /// Round-trips the XElement through a string into an XmlDocument, because the
        /// StorageMetadata loaders here take XmlElement. Fields are read from the root's first
        /// child; if that child is not an element (e.g. a comment), the cast passes null. Returns
        /// false when either loader returns null.
        /// </summary>
        bool SetStorageInfoFromCore()
        {
            // convert xml to xml element 
            var xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(m_Metadata.ToString());
            var rootElem = xmlDocument.DocumentElement;

            this.m_StorageInfo = StorageMetadata.LoadInfoFromXml(rootElem);
            if (this.m_StorageInfo == null)
                return false;

            this.m_FieldsInfo = StorageMetadata.LoadFieldsFromXml(this.m_StorageInfo, rootElem.FirstChild as XmlElement);
            if (m_FieldsInfo == null)
                return false;

            return true;
        }

        private void SetStorageInfoToControls(UserFileInfo info)
        {
            // Shared storage is offered only when a core root is configured
            this.m_SharedStoragelabel.Visible =
            this.m_SharedStorage.Visible = !string.IsNullOrEmpty(CoreClient.Instance.GetCoreProperty("CoreRoot"));

            this.m_StorageSymbol.Text = info.Symbol;
            this.m_LocalStorage.Checked = info.IsLocal;
            // Shared is checked only when it is visible and the storage is not local, so with no
            // core root neither radio may be checked for a shared storage.
            this.m_SharedStorage.Checked = this.m_SharedStorage.Visible && !info.IsLocal;
            this.m_AccountCheckBox.Checked = info.IsAccount;

            // Both callers pass m_StorageInfo as info, so this reads the same object.
            if (!string.IsNullOrEmpty(this.m_StorageInfo.DataFileName))
                this.m_OpneDataFileTextBox.Text = this.m_StorageInfo.DataFileName;

            m_ToolTip.SetToolTip(this.m_OpneDataFileBtn, "בחירת קןבץ אקסל עם נותנים");
            if (!string.IsNullOrEmpty(info.NameSpace))
            {
                m_StorageNameSpace.Text = info.NameSpace;
            }
            else
            {
                // Writes into the info object itself: a storage without a namespace is treated as
                // a user group from here on, and SetNewStorageInfo later copies this flag.
                info.IsUserNS = true;
            }
            // A user group gets an editable group label; otherwise the namespace is a read-only
            // folder name.
            if (info.IsUserNS)
            {
                m_StorageNSLabel.Text = "קבוצה";
                m_ToolTip.SetToolTip(this.m_StorageNSLabel, "שם הקבוצה שמאגדת את שדות האיחסון.");
                m_StorageNameSpace.ReadOnly = false;
            }
            else
            {
                m_StorageNSLabel.Text = "מחיצה";
                m_ToolTip.SetToolTip(this.m_StorageNSLabel, "תת מחיצה לשמירת קובץ האיחסון, תאגד את השדות תחת קבוצה בשם זה.");
                m_StorageNameSpace.ReadOnly = true;
            }

            // True only in CreateUserStorage; in every other action the storage-level controls
            // below are disabled.
            bool notEditable = m_CurrAction == UserActionType.CreateUserStorage;

            m_StorageNameSpace.Enabled = m_OpneDataFileTextBox.Enabled = notEditable;

            var enableBtns = notEditable;
            m_OpneDataFileBtn.Enabled = enableBtns;

            // These assignments run after the data file text is set above, so they override what
            // the TextChanged handler set for the radios.
            m_LocalStorage.Enabled = m_AccountCheckBox.Enabled = enableBtns;

            m_SharedStorage.Enabled = notEditable && m_SharedStorage.Visible;

            // The account column is editable only when creating and the account box is checked.
            m_AccountCol.Enabled = notEditable && m_AccountCheckBox.Checked;
        }

        /// <summary>
        /// Fills the field controls from efi. When Reference is null the xlsx boxes keep their
        /// current text. enable covers the symbol, symbol column, header, formatter and caption;
        /// sheet name, value column and start row are not toggled here.
        /// </summary>
        private void SetFieldInfoToControls(UserFieldInfo efi, bool enable)
        {
            m_FieldSymbol.Text = efi.Symbol;
            this.FieldFormat = efi.Formatter.FormatString;
            m_FieldCaption.Text = efi.Name;
            m_FieldHeader.Text = efi.Header;

            if (efi.Reference != null)
            {
                m_ValueCol.Text = efi.Reference.FieldColumn;
                m_SheetName.Text = efi.Reference.KeyRef.SheetName;
                m_SymbolCol.Text = efi.Reference.KeyRef.ItemColumn;
                m_RowStart.Text = efi.Reference.KeyRef.FirstRow.ToString();
                m_AccountCol.Text = efi.Reference.KeyRef.ContextColumn;
            }
            m_FieldSymbol.Enabled = m_SymbolCol.Enabled = m_FieldHeader.Enabled = m_FieldFormatter.Enabled = m_FieldCaption.Enabled = enable;
        }

        #endregion

        private void HandleCurrentSkinChanged(object sender, SkinEventArgs e)
        {
            OnSkinChanged();
        }

        /// <summary>
        /// Applies the current skin's draw styles by group: the form, "Buttons", "FieldPanel",
        /// "FieldLabels", "FieldEditors", "StoragePanel", "StorageLabels" and "StorageEditors".
        /// Called once on load and on each skin change.
        /// </summary>
        private void OnSkinChanged()
        {
            DrawStyle ds = null;

            ds = AceSkinManager.Instance.CurrentSkin.GetDrawStyle(this);
            ApplyDrawStyle(this, ds);

            ds = AceSkinManager.Instance.CurrentSkin.GetDrawStyle(this, "Buttons");
            ApplyDrawStyle(m_CreateField, ds);
            ApplyDrawStyle(m_Cancel, ds);
            this.ApplyDrawStyle(m_OpneDataFileBtn, ds);

            ds = AceSkinManager.Instance.CurrentSkin.GetDrawStyle(this, "FieldPanel");
            ApplyDrawStyle(m_FieldBox, ds);

            ds = AceSkinManager.Instance.CurrentSkin.GetDrawStyle(this, "FieldLabels");
            ApplyDrawStyle(m_FieldSymbolLabel, ds);
            ApplyDrawStyle(m_FieldCaptionLabel, ds);
            ApplyDrawStyle(m_FieldFormatterLabel, ds);
            ApplyDrawStyle(m_FieldHeaderLabel, ds);

            // Xlsx specific
            ApplyDrawStyle(m_FieldColLabel, ds);
            ApplyDrawStyle(m_FieldKeyRefLable, ds);
            ApplyDrawStyle(m_GrpBoxXlsxRef, ds);

            ds = AceSkinManager.Instance.CurrentSkin.GetDrawStyle(this, "FieldEditors");
            ApplyDrawStyle(m_FieldSymbol, ds);
            ApplyDrawStyle(m_FieldCaption, ds);
            ApplyDrawStyle(m_FieldFormatter, ds);
            ApplyDrawStyle(m_FieldHeader, ds);

            // xlsx specific
            ApplyDrawStyle(m_SheetName, ds);
            ApplyDrawStyle(m_SymbolCol, ds);
            ApplyDrawStyle(m_ValueCol, ds);
            ApplyDrawStyle(m_RowStart, ds);
            ApplyDrawStyle(m_AccountCol, ds);

            ds = AceSkinManager.Instance.CurrentSkin.GetDrawStyle(this, "StoragePanel");
            ApplyDrawStyle(m_StorageInfoGrp, ds);

            ds = AceSkinManager.Instance.CurrentSkin.GetDrawStyle(this, "StorageLabels");
            ApplyDrawStyle(m_StorageSymbolLabel, ds);
            ApplyDrawStyle(m_UserFileTypeLabel, ds);
            ApplyDrawStyle(m_SharedStoragelabel, ds);
            ApplyDrawStyle(m_LocalStoragelabel, ds);
            ApplyDrawStyle(m_StorageNSLabel, ds);
            this.ApplyDrawStyle(m_OpneDataFileLabel, ds);
            this.ApplyDrawStyle(this.m_AccountCheckBox, ds);

            ds = AceSkinManager.Instance.CurrentSkin.GetDrawStyle(this, "StorageEditors");
            ApplyDrawStyle(m_StorageSymbol, ds);
            ApplyDrawStyle(m_UserFileType, ds);
            ApplyDrawStyle(m_LocalStorage, ds);
            ApplyDrawStyle(m_SharedStorage, ds);
            ApplyDrawStyle(m_IsLocalPanel, ds);
            ApplyDrawStyle(m_StorageNameSpace, ds);
            ApplyDrawStyle(m_OpneDataFileTextBox, ds);
        }

        /// <summary>
        /// Copies back color, fore color and font from the style onto the control.
        /// </summary>
        private void ApplyDrawStyle(System.Windows.Forms.Control c, DrawStyle ds)
        {
            c.BackColor = ds.BackColor;
            c.ForeColor = ds.ForeColor;
            c.Font = ds.Font;
        }

        private void StorageForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Restores the layout active when the form was constructed, undoing
            // SetEnglish/SetHebrew.
            InputLanguage.CurrentInputLanguage = m_CurrentLanguage;
        }

        /// <summary>
        /// Only in CreateUserStorage. The start folder for local storage is the user property
        /// "userappdatafolder" when it is rooted, otherwise AceFile's UserAppData, plus
        /// "userstorage"; it is created if missing, and a failure is only logged, so the dialog
        /// still opens. Shared storage uses the core SharedStoragePath. An existing path in the box
        /// is preset as FileName; otherwise the folder is used as InitialDirectory.
        /// </summary>
        private void OpenDataFileBtnClick(object sender, EventArgs e)
        {
            if (m_CurrAction != UserActionType.CreateUserStorage)
                return;

            var isLocal = m_LocalStorage.Checked;
            var workingPath = "";
            if (isLocal)
            {
                workingPath = CoreClient.Instance.GetCoreUserProperty("userappdatafolder");
                if (!Path.IsPathRooted(workingPath))
                {
                    workingPath = AceFile.Instance.UserAppData;
                }
                workingPath = Path.Combine(workingPath, "userstorage");
                if (!Directory.Exists(workingPath))
                {
                    try
                    {
                        Directory.CreateDirectory(workingPath);
                    }
                    catch (Exception ex)
                    {
                        AceLogger.WriteException(ex, "Fail to create userstorage folder " + workingPath);
                    }
                }
            }
            else
            {
                workingPath = CoreClient.Instance.GetCoreProperty("SharedStoragePath");
            }

            if (!string.IsNullOrEmpty(this.m_OpneDataFileTextBox.Text.Trim()))
                this.m_OpneDataFileDialog.FileName = this.m_OpneDataFileTextBox.Text;
            else
            {
                this.m_OpneDataFileDialog.InitialDirectory = workingPath;
            }

            this.m_OpneDataFileDialog.DefaultExt = "xlsx";
            this.m_OpneDataFileDialog.CheckPathExists = this.m_OpneDataFileDialog.CheckFileExists = true;
            this.m_OpneDataFileDialog.Filter = "Microsoft Excel (*.xlsx;*.xlsm)|*.xlsx;*.xlsm";
            if (this.m_OpneDataFileDialog.ShowDialog() != DialogResult.OK)
                return;

            var fileSelected = m_OpneDataFileDialog.FileName.Trim();
            this.m_OpneDataFileTextBox.Text = fileSelected;

            if (string.IsNullOrEmpty(fileSelected))
                return;

            // The storage symbol follows the chosen file only while it still equals the loaded
            // symbol, so a symbol the user typed is kept. Example: "C:\data\Prices.xlsx" sets
            // "Prices".
            if (m_StorageInfo.Symbol.Equals(m_StorageSymbol.Text))
            {
                this.m_StorageSymbol.Text = Path.GetFileNameWithoutExtension(fileSelected);
            }
        }

        private void m_OpneDataFileTextBox_TextChanged(object sender, EventArgs e)
        {
            // A non-empty data file path disables both radios, locking the local/shared choice;
            // clearing it re-enables them, with shared enabled only when it is visible.
            bool shouldDisable = string.IsNullOrEmpty(m_OpneDataFileTextBox.Text);
            m_LocalStorage.Enabled = shouldDisable;
            m_SharedStorage.Enabled = shouldDisable && this.m_SharedStorage.Visible;
        }

        private void HandleCreateFieldClick(object sender, EventArgs e)
        {
            // Runs for every action, including Edit, before anything is rebuilt.
            if (!ValidateKeyRef())
                return;

            FieldInfo field = null;
            string fail;
            switch (m_CurrAction)
            {

                case UserActionType.CreateUserStorage:
                    fail = SetNewStorageInfo();
                    if (fail != null)
                    {
                        AceMessageBox.Show("איחסון חדש", fail);
                        return;
                    }

                    field = this.CreateFieldInfo();
                    if (field == null)
                        return;

                    // In CreateUserStorage and AddField the edited field is the last entry of m_FieldsInfo, the
                    // same one loaded into the controls on load. Replacing it in place keeps the
                    // list's length and order.
                    m_FieldsInfo[m_FieldsInfo.Count - 1] = field;
                    break;


                case UserActionType.Edit:
                    fail = SetNewStorageInfo();
                    if (fail != null)
                    {
                        AceMessageBox.Show("עריכת איחסון", fail);
                        return;
                    }
                    // Edit rebuilds only the storage info; m_FieldsInfo is saved unchanged.
                    break;

                case UserActionType.AddField:
                    field = this.CreateFieldInfo();
                    if (field == null)
                        return;

                    m_FieldsInfo[m_FieldsInfo.Count - 1] = field;
                    break;
                case UserActionType.EditEntity:

                    // The field's position is looked up again so the replacement keeps its place
                    // in the list.
                    int index = m_FieldsInfo.FindIndex(x => x.FullSymbol == m_FieldToEditSymbol);
                    Trace.Assert(index != -1);
                    field = this.CreateFieldInfo();
                    if (field == null)
                        return;
                    m_FieldsInfo[index] = field;
                    break;
            }
            // DialogResult OK, which closes the modal dialog, is set only after a successful save;
            // on any earlier return the form stays open.
            if (SaveChanges())
                this.DialogResult = DialogResult.OK;
        }

        private void HandleCancelClick(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
        }

        private void HandleSharedStorageCheckedChanged(object sender, EventArgs e)
        {
            // The two handlers keep the radios opposite; the change they trigger in the other
            // radio fires its handler once, which sets this one to the value it already has, so no
            // further event follows.
            m_LocalStorage.Checked = !m_SharedStorage.Checked;
        }

        private void HandleLocalStorageCheckedChanged(object sender, EventArgs e)
        {
            m_SharedStorage.Checked = !m_LocalStorage.Checked;
        }

        private void HandleFieldCaptionChanged(object sender, CancelEventArgs e)
        {
            // Each time the caption is validated, the grid header is overwritten with the caption,
            // replacing any separate header edit.
            m_FieldHeader.Text = m_FieldCaption.Text;
        }

        private void HandleFieldSymbolValidating(object sender, CancelEventArgs e)
        {
            // Cancel starts true, so every path except a legal symbol keeps focus in the box.
            e.Cancel = true;
            if (!IsLegalSymbol(m_FieldSymbol.Text.Trim()))
            {
                AceMessageBox.Show("שינוי סמל שדה", IllegalSymbolHebMessage);
                return;
            }

            e.Cancel = false;
        }

        private void HandleStorageSymbolValidating(object sender, CancelEventArgs e)
        {
            // Same pattern as the field symbol; if an exception is thrown, Cancel stays true and
            // the message is shown.
            e.Cancel = true;
            try
            {
                if (!IsLegalSymbol(m_StorageSymbol.Text.Trim()))
                {
                    AceMessageBox.Show("שינוי סמל איחסון", IllegalSymbolHebMessage);
                }
                else
                {
                    e.Cancel = false;
                }
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex);
                AceMessageBox.Show("שינוי סמל איחסון", ex.Message);
            }
        }

        /// <summary>
        /// Validates user input of the field column, one or two letters.
        /// </summary>
        private void m_FieldRef_Validating(object sender, CancelEventArgs e)
        {
            // An empty value column is accepted. Otherwise it must be one or two Latin letters:
            // "B" and "AB" pass, while "A1" and "ABC" show an error and keep focus.
            var refText = this.m_ValueCol.Text;
            if (string.IsNullOrEmpty(refText))
                return;

            if (!Regex.IsMatch(refText, @"^[a-zA-Z]{1,2}$"))
            {
                AceMessageBox.Show("שגיאה בהגדרת שדה ", @"הערך חייב להיות עמודה באקסל, לדוגמא A");
                e.Cancel = true;
                return;
            }
        }

        private bool ValidateKeyRef()
        {
            // The text always contains the sheet separator ':', so it is not empty.
            var keyRefString = this.GetKeyRefString();
            if (string.IsNullOrEmpty(keyRefString))
                return false;

            XlsFieldReference efr;
            // The field column argument is the fixed "A"; the form's own value column is parsed
            // later in CreateFieldInfo.
            var exception = this.GetRefernece(m_FieldSymbol.Text, keyRefString, "A", out efr);
            if (exception != null)
            {
                AceMessageBox.Show("סימוכין שגוי", exception);
                return false;
            }
            Trace.Assert(efr != null);
            return true;
        }

        private string GetKeyRefString()
        {
            var keySelector = this.m_SymbolCol.Text;
            if (keySelector != (rx_i)@"^[a-z]+$")
                keySelector += " ";

            // Builds "{sheet}:{symbol column}{row}", with a space after the column in the case
            // chosen above, and ".{account column}" appended only when that box is not empty.
            // Example: sheet "Data", row "2" and account "C" give "Data:" + column + "2.C".
            var refString = string.Format("{0}:{1}{2}", m_SheetName.Text, keySelector, m_RowStart.Text);

            if (!string.IsNullOrEmpty(m_AccountCol.Text))
            {
                refString += "." + m_AccountCol.Text;
            }

            return refString;
        }

        private void SetEnglish(object sender, EventArgs e)
        {
            // Any failure, such as a culture without an installed layout, is ignored and the
            // current layout is kept.
            try
            {
                // Selecting English.
                InputLanguage.CurrentInputLanguage =
                    InputLanguage.FromCulture(new CultureInfo("en-US"));
            }
            catch { }
        }

        private void SetHebrew(object sender, EventArgs e)
        {
            try
            {
                // Selecting Hebrew.
                InputLanguage.CurrentInputLanguage =
                    InputLanguage.FromCulture(new CultureInfo("he-IL"));
            }
            catch { }
        }

        private bool SaveChanges()
        {
            try
            {
                // Serializes the storage info and the whole field list into a new document, then
                // sends the root's OuterXml to the core with the current action; a non-empty
                // result string is treated as an error.
                XmlDocument xmlDoc = new XmlDocument();
                bool bSuccess = StorageMetadata.SaveMetadataToXml(
                    xmlDoc,
                    this.m_StorageInfo,
                    this.m_FieldsInfo,
                    true);
                if (!bSuccess)
                {
                    AceLogger.WriteError("הוספת שדה נכשלה ");
                    AceMessageBox.Show("הוספת שדה נכשלה ", "FIXME");
                    return false;
                }

                string result = CoreClient.Instance.SetUserMetadata("storage", m_CurrAction, xmlDoc.DocumentElement.OuterXml);
                if (!string.IsNullOrEmpty(result))
                {
                    AceLogger.WriteError(result);
                    AceMessageBox.Show("הוספת שדה נכשלה ", result);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception while serializing or sending is logged and shown, and the save
                // reports failure.
                AceLogger.WriteException(ex, @"An error occured while trying to create new editable field.");
                AceMessageBox.Show(@"שגיאה ביצירת שדה נתין לעריכה", @"אירעה שגיאה בניסיון ליצור שדה ניתן לעריכה חדש. אנא בדוק את תקינות הפרמטרים שהזנת.");
                return false;
            }

            return true;
        }

        private string SetNewStorageInfo()
        {
            // This check reads the Symbol loaded from metadata, not the text box; the new symbol
            // comes from the box below.
            if (string.IsNullOrEmpty(m_StorageInfo.Symbol))
            {
                return "סמל איחסון לא יכול להיות ריק";
            }
            bool isLocal = this.m_LocalStorage.Checked;
            string namespaceStr = null;
            // An empty namespace box becomes null before it is validated and stored.
            if (!string.IsNullOrEmpty(m_StorageNameSpace.Text))
            {
                namespaceStr = m_StorageNameSpace.Text;
            }
            if (!Field.IsValidNamspace(namespaceStr))
            {
                return "סמל קבוצה לא חוקי, לא יכול להכיל תווים בעברית";
            }
            bool hasAccount = m_AccountCheckBox.Checked;
            var dataFileName = m_OpneDataFileTextBox.Text.Trim();
            var sheetName = m_SheetName.Text.Trim();

            // A sheet name is required; the error string is returned for the caller to show.
            if (string.IsNullOrEmpty(sheetName))
                return @"'חייב להזין 'תא קוד נייר באקסל";

            // Replaces m_StorageInfo with an Xls info built from the controls, keeping the
            // IsUserNS flag of the loaded info. Returns null on success, otherwise an error
            // message.
            m_StorageInfo = new UserFileInfo(m_StorageSymbol.Text.Trim(),
                namespaceStr,
                m_StorageInfo.IsUserNS,
                null,
                isLocal,
                hasAccount,
                UserFileType.Xls,
                null,
                dataFileName);

            return null;
        }

        private UserFieldInfo CreateFieldInfo()
        {
            string symbol = this.m_FieldSymbol.Text.Trim();

            XlsFieldReference efr = null;
            var keyRefString = this.GetKeyRefString();

            // Parses the key reference with the form's value column and checks sheet consistency
            // against the other fields.
            var exception = this.GetRefernece(symbol, keyRefString, this.m_ValueCol.Text, out efr);
            if (exception == null)
            {
                // For an account-based storage, the key reference must include an account column
                // (".{column}" in the reference string); without one, an error is shown.
                var isGlobal = m_StorageInfo != null && m_StorageInfo.IsAccount;
                if (exception == null && isGlobal && efr.KeyRef.ContextColumn == null)
                {
                    exception = string.Format(@"לא הוגדר עמודת חשבון ב תא נ'ע");
                }
            }

            if (exception != null)
            {
                AceMessageBox.Show("סימוכין שגוי", exception);
                return null;
            }

            // Symbol, namespace, caption and header are trimmed; FieldFormat turns the plain-text
            // entry into an empty format.
            UserFieldInfo efi = new UserFieldInfo(symbol, m_StorageNameSpace.Text.Trim(), this.m_FieldCaption.Text.Trim(),
                this.m_FieldHeader.Text.Trim(), "Storage", efr != null, FieldFormat, efr);

            return efi;
        }

        /// <summary>
        /// Tests that symbol is a valid string.
        /// </summary>
        /// <param name="symbol"></param>
        /// <returns></returns>
        public static bool IsLegalSymbol(string symbol)
        {
            // The pattern requires a first character that is a Latin letter or '^', followed only
            // by letters, digits, '!', '.', '_' or '$'.
            return symbol == (rx)@"^[a-zA-Z^][A-Za-z!._\d$]*$";
        }

        /// <summary>
        /// Returns an error string or null, and sets efr from XlsFieldReference.TryParse. It then
        /// requires every other field on the same sheet (names compared case-insensitively) to use
        /// an equal key reference. Example: an existing field on "Data" and a new field on "data"
        /// with a different symbol column is rejected. The field with the same Symbol is skipped,
        /// so editing a field does not conflict with itself; each entry is cast to UserFieldInfo.
        /// </summary>
        private string GetRefernece(string fieldSymbol, string keyReference, string fieldCol, out XlsFieldReference efr)
        {

            var exception = XlsFieldReference.TryParse(keyReference, fieldCol, out efr);
            if (exception != null)
            {
                return exception;
            }

            var sheetName = efr.KeyRef.SheetName;
            if (m_FieldsInfo == null || m_FieldsInfo.Count == 0)
            {
                return null;
            }

            // walk other fields and make sure these 
            foreach (UserFieldInfo fi in m_FieldsInfo)
            {
                if (fi.Symbol == fieldSymbol)
                {
                    continue;
                }

                var existRef = fi.Reference;
                if (existRef == null)
                {
                    continue;
                }

                if (string.Compare(sheetName, existRef.KeyRef.SheetName, true) == 0
                    && !efr.KeyRef.Equals(existRef.KeyRef))
                {
                    return string.Format("לגליון {0} {1} {2}",
                            efr.KeyRef.SheetName,
                            "כבר מוגדר שדה, הסמוכין חייב להיות זהה:",
                            existRef.KeyRef.ToString());
                }

            }
            return null;
        }

        private void m_AccountCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // Follows the checkbox directly; the checkbox itself is enabled only in
            // CreateUserStorage.
            this.m_AccountCol.Enabled = this.m_AccountCheckBox.Checked;
        }
    }
}
