/*
 * A Windows Forms dialog that creates a storage, changes its settings, adds a field to it or edits
 * a field's properties, depending on the action passed to SetProperties. SetProperties must run
 * before the form loads, because the Load handler parses the stored metadata into m_StorageInfo
 * and m_FieldsInfo, fills and enables the controls according to the action, and applies the
 * current skin. The create button reads the controls back into new info objects, places them in
 * the field list, serializes the whole metadata and sends it through CoreClient; the dialog ends
 * with OK only when that save succeeds. Focus entering symbol boxes switches the input language to
 * English and caption boxes to Hebrew, and the language active at construction is restored on
 * close.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

using Lanralin;
using Lanralin.Core;
using CoreClient = Lanralin.CoreClient;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Dialog window used to handle with storage settings and fields adding
    /// </summary>
    public class StorageForm : MziDialog
    {
        /// <summary>
        /// Stays CreateUserStorage when SetProperties is never called or gets fewer than two items.
        /// </summary>
        private UserActionType m_CurrAction = UserActionType.CreateUserStorage;

        /// <summary>
        /// Matched against FieldInfo.FullSymbol both when loading and when saving; only the
        /// EditFieldProperties action reads it.
        /// </summary>
        private string m_FieldToEditSymbol;
        /// <summary>
        /// Set by SetProperties; the Load handler round-trips it through a string into an
        /// XmlDocument, so a null value makes loading fail with an exception.
        /// </summary>
        private System.Xml.Linq.XElement m_Metadata;

        /// <summary>
        /// Parsed at load, then replaced by a fresh instance in SetNewStorageInfo; SaveChanges
        /// serializes whichever instance is current.
        /// </summary>
        private UserFileInfo m_StorageInfo;

        /// <summary>
        /// For create and add-field actions the last entry is the editable field that the create
        /// button overwrites with the control values.
        /// </summary>
        private System.Collections.Generic.List<FieldInfo> m_FieldsInfo;
        /// <summary>
        /// Captured in the constructor before any Enter handler can switch the language, and
        /// written back in StorageForm_FormClosed.
        /// </summary>
        private InputLanguage m_CurrentLanguage;

        // когда грузится форма, гребаный язык ввода переключается и сохраняется

        #region UI Members

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// The box grouping the field metadata controls
        /// </summary>
        private AceGroupBox m_FieldBox;

        private AceGroupBox m_StorageInfoGrp;

        private Button m_CreateField;
        private Button m_Cancel;

        private SaveFileDialog m_SaveFileDialog;
        private FolderBrowserDialog m_FolderBrowserDialog;
        private ToolTip m_ToolTip;
        private OpenFileDialog m_OpneDataFileDialog;
        private RadioButton m_LocalStorage;
        private RadioButton m_SharedStorage;

        private Label m_FieldSymbolLabel;
        private Label m_FieldCaptionLabel;
        private Label m_FieldFormatterLabel;
        private Label m_SharedStoragelabel;
        private Label m_LocalStoragelabel;
        private Label m_UserFileTypeLabel;
        private Label m_StorageSymbolLabel;
        private Label m_FieldHeaderLabel;
        private Label m_AccountLabel;


        /// <summary>
        /// Holds the local and shared radio buttons; both are placed in the same container.
        /// </summary>
        private AceGroupBox m_IsLocalPanel;
        private TextBox m_StorageNameSpace;
        private Label m_StorageNSLabel;
        private Label m_UserFileType;
        private TextBox m_StorageSymbol;
        private TextBox m_FieldSymbol;
        private TextBox m_FieldCaption;
        private ComboBox m_FieldFormatter;
        private TextBox m_FieldHeader;
        private CheckBox m_AccountCheckBox;

        /// <summary>
        /// Maps between a format string and the formatter combo box, whose items are either
        /// FormatItem objects or plain strings.
        /// </summary>
        private string FieldFormat
        {
            get
            {
                // With nothing selected the typed text is returned unchanged, so a custom pattern
                // entered by hand is kept as the format.
                if (m_FieldFormatter.SelectedIndex == -1)
                    return m_FieldFormatter.Text;

                string fmt = "";
                // A FormatItem supplies its Format, which can differ from the caption it displays;
                // a plain string item is its own format.
                if (m_FieldFormatter.SelectedItem is FormatItem item)
                    fmt = item.Format;
                else
                    fmt = m_FieldFormatter.SelectedItem.ToString();
                // The literal caption added first at load stands for the empty format; selecting
                // it yields "" rather than the caption text.
                if (fmt == "טקסט")
                    fmt = string.Empty; // теперь в коллекции значений по умолчанию ""=="טекст"

                return fmt;
            }

            set
            {
                // Inverse of the getter: an empty or null format shows that same literal caption.
                if (string.IsNullOrEmpty(value))
                {
                    m_FieldFormatter.Text = "טקסט";
                    return;
                }

                // FormatItems are matched by Format and shown by Caption; strings are matched by
                // text. Example: "dd/MM/yyyy" matches the string item added at load and is shown
                // as is.
                foreach (var item in m_FieldFormatter.Items)
                {
                    if (item is FormatItem formatItem && formatItem.Format == value)
                    {
                        m_FieldFormatter.Text = formatItem.Caption + "";
                        return;
                    }
                    else if (!(item is FormatItem) && item.ToString() == value)
                    {
                        m_FieldFormatter.Text = value + "";
                        return;
                    }
                }

                // With no match the raw value is shown as free text, which the getter returns
                // unchanged while no item is selected.
                m_FieldFormatter.Text = value + "";
            }
        }

        #endregion UI Members

        /// <summary>
        /// Initializes a new instance of the StorageForm class.
        /// </summary>
        public StorageForm()
        {
            InitializeComponent();

            // Symbol and namespace boxes take English input, caption and header boxes take Hebrew;
            // each switch happens when the box gains focus.
            m_StorageSymbol.Enter += SetEnglish;
            m_FieldSymbol.Enter += SetEnglish;
            m_StorageNameSpace.Enter += SetEnglish;
            m_FieldCaption.Enter += SetHebrew;
            m_FieldHeader.Enter += SetHebrew;

            m_CurrentLanguage = InputLanguage.CurrentInputLanguage;

            FormClosed += StorageForm_FormClosed;
        }

        #region MziDialog Membres

        /// <summary>
        /// Sets inner parameters of the dialog box instance.
        /// </summary>
        /// <param name="props">Array including: 0) the user action, 1) XElement which is the m_Metadata of thr editable metadata container,
        /// 2) Symbol of the editable field to load.</param>
        public override void SetProperties(params object[] props)
        {
            // Shorter arrays are ignored and the defaults kept, so callers must pass at least the
            // action and the metadata before showing the form.
            if (props == null || props.Length < 2)
                return;

            // Unboxing throws InvalidCastException when the first item is not a UserActionType.
            m_CurrAction = (UserActionType)props[0];
            // A non-XElement second item becomes null through the as cast.
            m_Metadata = (props[1] as System.Xml.Linq.XElement);
            // The third item is turned into a string by concatenation; a null third item leaves
            // any earlier symbol in place.
            if (props.Length > 2 && props[2] != null)
                m_FieldToEditSymbol = props[2] + "";
        }

        /// <summary>
        /// Nothing is handed back; callers read the outcome from DialogResult.
        /// </summary>
        public override object[] GetProperties()
        {
            return null;
        }

        #endregion MziDialog Membres

        /// <summary>
        /// Handles the Load event of the StorageForm control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs" /> instance containing the event data.</param>
        private void HandleStorageFormLoad(object sender, EventArgs e)
        {
            // Unsubscribed in Dispose, since the skin manager is a shared instance that outlives
            // the form.
            AceSkinManager.Instance.CurrentSkinChanged += HandleCurrentSkinChanged;

            // The list must be filled before SetFieldInfoToControls runs, because the FieldFormat
            // setter searches these items. Order: the literal text caption, numeric formats for
            // double, two date and time patterns, then user-defined string formats.
            m_FieldFormatter.Items.Add("טקסט");
            foreach (FormatItem format in FormatsManager.GetAvailableFormats(typeof(double)))
                m_FieldFormatter.Items.Add(format);

            m_FieldFormatter.Items.Add("dd/MM/yyyy");
            m_FieldFormatter.Items.Add("HH:mm:ss");

            // Adding user defined strings formats to list.
            foreach (FormatItem item in FormatsManager.GetAvailableFormats(null))
            {
                m_FieldFormatter.Items.Add(item);
            }

            // A parse failure shows a message, closes the form and skips the rest of loading.
            if (!SetStorageInfoFromCore())
            {
                AceMessageBox.Show("איחסון פגום", "לא ניתן לטעון פרטי איחסון");
                this.Close();
                return;
            }

            // Stays null when the action matches no case or the field to edit is not found, which
            // triggers the error message below.
            UserFieldInfo ufi = null;
            switch (m_CurrAction)
            {
                // Create and add-field load the last list entry with field controls enabled;
                // change-storage loads it with field controls disabled; edit finds the field by
                // full symbol and locks only the symbol box.
                case UserActionType.CreateUserStorage:
                    m_CreateField.Text = "צור איחסון";
                    this.Text = "איחסון חדש";
                    SetStorageInfoToControls(m_StorageInfo);

                    // The as cast yields null when the last entry is a FieldInfo that is not a
                    // UserFieldInfo.
                    ufi = m_FieldsInfo.Last() as UserFieldInfo;
                    if (ufi != null)
                        SetFieldInfoToControls(ufi, true);
                    break;

                case UserActionType.ChangeStorage:
                    m_CreateField.Text = "ערוך איחסון";
                    this.Text = "עריכת איחסון";
                    SetStorageInfoToControls(m_StorageInfo);

                    ufi = m_FieldsInfo.Last() as UserFieldInfo;
                    if (ufi != null)
                        SetFieldInfoToControls(ufi, false);
                    break;

                case UserActionType.AddField:
                    m_CreateField.Text = "הוסף שדה";
                    this.Text = "הוספת שדה ניתן לעריכה";
                    SetStorageInfoToControls(m_StorageInfo);

                    ufi = m_FieldsInfo.Last() as UserFieldInfo;
                    if (ufi != null)
                        SetFieldInfoToControls(ufi, true);

                    break;

                case UserActionType.EditFieldProperties:
                    m_CreateField.Text = "ערוך שדה";
                    this.Text = "עריכת פרטי שדה ניתן לעריכה";
                    SetStorageInfoToControls(m_StorageInfo);

                    ufi = m_FieldsInfo.Find(x => x.FullSymbol == m_FieldToEditSymbol) as UserFieldInfo;
                    if (ufi != null)
                    {
                        SetFieldInfoToControls(ufi, true);
                        m_FieldSymbol.Enabled = false;
                    }
                    break;
            }
            // Close is requested from inside Load, yet the skin is still applied below before the
            // handler returns.
            if (ufi == null)
            {
                AceMessageBox.Show("איחסון פגום", "לא ניתן לטעון פרטי איחסון");
                this.Close();
            }
            // Applies the initial styling, since the event above only fires on later skin changes.
            OnSkinChanged();
        }

        /// <summary>
        /// Loads the storage information XML document as stored in the server.
        /// </summary>
        /// <returns></returns>
        private bool SetStorageInfoFromCore()
        {
            // StorageMetadata works on XmlElement, so the XElement is converted by serializing and
            // reparsing.
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml(m_Metadata.ToString());
            System.Xml.XmlElement root = doc.DocumentElement;

            m_StorageInfo = StorageMetadata.LoadInfoFromXml(root, null, null);
            if (m_StorageInfo == null)
                return false;

            // Fields are read from the root's first child; the as cast passes null when that child
            // is not an element.
            m_FieldsInfo = StorageMetadata.LoadFieldsFromXml(m_StorageInfo, root.FirstChild as System.Xml.XmlElement);
            if (null == m_FieldsInfo)
                return false;

            return true;
        }

        /// <summary>
        /// Fills the storage controls from the given storage information.
        /// </summary>
        private void SetStorageInfoToControls(UserFileInfo info)
        {
            // The shared option is visible only when the core property "CoreRoot" is non-empty.
            m_SharedStoragelabel.Visible = m_SharedStorage.Visible = !string.IsNullOrEmpty(CoreClient.CoreClient.Instance.GetCoreProperty("CoreRoot"));

            m_StorageSymbol.Text = info.Symbol;
            m_LocalStorage.Checked = info.IsLocal;
            // Shared is checked only when visible and the storage is not local; without CoreRoot a
            // non-local storage therefore shows neither option checked.
            m_SharedStorage.Checked = m_SharedStorage.Visible && !info.IsLocal;

            m_AccountCheckBox.Checked = info.IsAccount;

            // An empty namespace forces IsUserNS to true on the passed object itself, and
            // SetNewStorageInfo later copies that flag into the new instance.
            if (!string.IsNullOrEmpty(info.NameSpace))
                m_StorageNameSpace.Text = info.NameSpace;
            else
                info.IsUserNS = true;

            /*now it can GET or SET the UserNS property according to the current action*/
            if (info.IsUserNS)
            {
                // A user namespace is an editable group name; otherwise the label and tooltip
                // describe a sub-folder and the box becomes read-only.
                m_StorageNSLabel.Text = "קבוצה";
                m_ToolTip.SetToolTip(m_StorageNSLabel, "שם הקבוצה שמאגדת את שדות האיחסון.");
                m_StorageNameSpace.ReadOnly = false;
            }
            else
            {
                m_StorageNSLabel.Text = "מחיצה";
                m_ToolTip.SetToolTip(m_StorageNSLabel, "תת מחיצה לשמירת קובץ האיחסון, תאגד את השדות תחת קבוצה בשם זה.");
                m_StorageNameSpace.ReadOnly = true;
            }

            // Storage identity can be edited only when creating; other actions just display the
            // existing values.
            bool enable = (m_CurrAction == UserActionType.CreateUserStorage);

            m_StorageSymbol.Enabled = m_LocalStorage.Enabled = m_AccountCheckBox.Enabled = m_StorageNameSpace.Enabled = enable;
            // The shared option stays disabled whenever it is hidden.
            m_SharedStorage.Enabled = enable && m_SharedStorage.Visible;
        }

        private void SetFieldInfoToControls(UserFieldInfo efi, bool enable)
        {
            m_FieldSymbol.Text = efi.Symbol;

            // The combo items are already loaded at this point, so the setter can match the format
            // to an item.
            FieldFormat = efi.Formatter.FormatString;

            m_FieldCaption.Text = efi.Name;
            m_FieldHeader.Text = efi.Header;

            // The chained assignment gives t the value of enable, so all four field editors share
            // one enabled state.
            var t = m_FieldFormatter.Enabled = m_FieldHeader.Enabled = m_FieldSymbol.Enabled = enable;
            m_FieldCaption.Enabled = t;
        }

        #region skins

        /// <summary>
        /// Handles the CurrentSkinChanged event of the m_Skins control.
        /// Occurs whenever a new skin is selected for the application.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="SkinEventArgs" /> instance containing the event data.</param>
        private void HandleCurrentSkinChanged(object sender, SkinEventArgs e)
        {
            OnSkinChanged();
        }

        /// <summary>
        /// Called in response to the current AceSkin being changed.
        /// Applies the current skinning specifiations to all the controls
        /// on the form.
        /// </summary>
        private void OnSkinChanged()
        {
            // The form's base style is applied first, then each control group gets the style the
            // current skin defines for its key.
            DrawStyle ds = AceSkinManager.Instance.CurrentSkin.GetDrawStyle(this);
            ApplyDrawStyle(this, ds);

            DrawStyle btnDs = AceSkinManager.Instance.CurrentSkin.GetDrawStyle(this, "Buttons");
            ApplyDrawStyle(m_CreateField, btnDs);
            ApplyDrawStyle(m_Cancel, btnDs);

            DrawStyle storageDs = AceSkinManager.Instance.CurrentSkin.GetDrawStyle(this, "FieldPanel");
            ApplyDrawStyle(m_FieldBox, storageDs);

            DrawStyle fldLabelsDs = AceSkinManager.Instance.CurrentSkin.GetDrawStyle(this, "FieldLabels");
            ApplyDrawStyle(m_FieldSymbolLabel, fldLabelsDs);
            ApplyDrawStyle(m_FieldCaptionLabel, fldLabelsDs);
            ApplyDrawStyle(m_FieldFormatterLabel, fldLabelsDs);
            ApplyDrawStyle(m_FieldHeaderLabel, fldLabelsDs);

            DrawStyle fldDs = AceSkinManager.Instance.CurrentSkin.GetDrawStyle(this, "FieldEditors");
            ApplyDrawStyle(m_FieldSymbol, fldDs);
            ApplyDrawStyle(m_FieldCaption, fldDs);
            ApplyDrawStyle(m_FieldFormatter, fldDs);
            ApplyDrawStyle(m_FieldHeader, fldDs);

            DrawStyle executeGrpDs = AceSkinManager.Instance.CurrentSkin.GetDrawStyle(this, "StoragePanel");
            ApplyDrawStyle(m_StorageInfoGrp, executeGrpDs);

            DrawStyle storageLabelsDs = AceSkinManager.Instance.CurrentSkin.GetDrawStyle(this, "StorageLabels");
            ApplyDrawStyle(m_StorageSymbolLabel, storageLabelsDs);
            ApplyDrawStyle(m_UserFileTypeLabel, storageLabelsDs);
            ApplyDrawStyle(m_SharedStoragelabel, storageLabelsDs);
            ApplyDrawStyle(m_LocalStoragelabel, storageLabelsDs);
            ApplyDrawStyle(m_StorageNSLabel, storageLabelsDs);
            ApplyDrawStyle(m_AccountCheckBox, storageLabelsDs);

            DrawStyle storageDataDs = AceSkinManager.Instance.CurrentSkin.GetDrawStyle(this, "StorageEditors");
            ApplyDrawStyle(m_StorageSymbol, storageDataDs);
            ApplyDrawStyle(m_UserFileType, storageDataDs);
            ApplyDrawStyle(m_LocalStorage, storageDataDs);
            ApplyDrawStyle(m_SharedStorage, storageDataDs);
            ApplyDrawStyle(m_IsLocalPanel, storageDataDs);
            ApplyDrawStyle(m_StorageNameSpace, storageDataDs);
        }

        /// <summary>
        /// Applies the specified draw styles to the given control.
        /// </summary>
        /// <param name="c">The control to apply the draw styles to.</param>
        /// <param name="ds">The DrawStyle instance to apply the BackColor, ForeColor and
        /// Font properties from</param>
        private void ApplyDrawStyle(Control c, DrawStyle ds)
        {
            // Only BackColor, ForeColor and Font are copied; other appearance settings are left to
            // the control.
            c.BackColor = ds.BackColor;
            c.ForeColor = ds.ForeColor;
            c.Font = ds.Font;
        }

        #endregion skins

        /// <summary>
        /// Handles the FormClosed event of the StorageForm control.
        /// The one and only purpose of this event is to change the current input language
        /// when the form is closed.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Forms.FormClosedEventArgs" /> instance containing the event data.</param>
        private void StorageForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // The Enter handlers change the input language for the whole application, so the
            // captured one is put back here.
            InputLanguage.CurrentInputLanguage = m_CurrentLanguage;
        }

        /// <summary>
        /// Adds the current field to the old metadata and sends it to the core.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs" /> instance containing the event data.</param>
        private void HandleCreateFieldClick(object sender, EventArgs e)
        {
            UserFieldInfo ufi = null;
            string refresult;
            switch (m_CurrAction)
            {
                // The storage is validated first; an error message aborts before the field list is
                // touched, then the new field replaces the last entry.
                case UserActionType.CreateUserStorage:
                    refresult = SetNewStorageInfo();
                    if (refresult != null)
                    {
                        AceMessageBox.Show("איחסון חדש", refresult);
                        return;
                    }
                    ufi = CreateFieldInfo();
                    if (ufi == null)
                        return;
                    m_FieldsInfo[m_FieldsInfo.Count - 1] = ufi; // replacing editable field with current values
                    break;

                // Only the storage info is rebuilt; the field list is saved as loaded.
                case UserActionType.ChangeStorage:
                    refresult = SetNewStorageInfo();
                    if (refresult != null)
                    {
                        AceMessageBox.Show("עריכת איחסון", refresult);
                        return;
                    }
                    break;

                case UserActionType.AddField:
                    ufi = CreateFieldInfo();
                    if (ufi == null)
                        return;
                    m_FieldsInfo[m_FieldsInfo.Count - 1] = ufi; // replacing editable field with current values
                    break;

                case UserActionType.EditFieldProperties:
                    // The index is found before the new field info is built, so the replacement
                    // keeps the field's position in the list.
                    int index = m_FieldsInfo.FindIndex(x => x.FullSymbol == m_FieldToEditSymbol);
                    System.Diagnostics.Trace.Assert(index != -1); // cant find such symbol in current collection

                    ufi = CreateFieldInfo();
                    if (ufi == null)
                        return;

                    m_FieldsInfo[index] = ufi; // replacing current field info with new values
                    break;
            }

            // On a failed save DialogResult is left unset, so the form stays open for the user to
            // correct the input.
            if (SaveChanges())
                this.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Handles the Click event of the button cancel.
        /// Overrides the native operation to not perform any action on cancel.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs" /> instance containing the event data.</param>
        private void HandleCancelClick(object sender, EventArgs e)
        {
            // The designer also gives this button DialogResult.Cancel and makes it the form's
            // CancelButton.
            DialogResult = DialogResult.Cancel;
        }

        private void HandleSharedStorageCheckedChanged(object sender, EventArgs e)
        {
            // The two handlers mirror each other without looping: Checked raises CheckedChanged
            // only on an actual change. Example: checking shared sets local false, whose handler
            // sets shared true, which is already true.
            m_LocalStorage.Checked = !m_SharedStorage.Checked;
        }

        private void HandleLocalStorageCheckedChanged(object sender, EventArgs e)
        {
            m_SharedStorage.Checked = !m_LocalStorage.Checked;
        }

        #region Check some Hebrew or English String validations

        private void HandleFieldCaptionChanged(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Runs on validation when focus leaves the caption box, overwriting any header typed
            // earlier with the caption.
            m_FieldHeader.Text = m_FieldCaption.Text;
        }

        private void HandleFieldSymbolValidating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancel is raised first and cleared only when the symbol passes, so an illegal symbol
            // keeps focus in the box.
            e.Cancel = true;
            if (!IsLegalSymbol(m_FieldSymbol.Text.Trim()))
            {
                AceMessageBox.Show("שינוי סמל שדה", IllegalSymbolHebMessage);
                return;
            }
            e.Cancel = false;
        }

        private void HandleStorageSymbolValidating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancel stays raised when the check throws; the exception is logged and shown to the
            // user.
            e.Cancel = true;
            try
            {
                if (!IsLegalSymbol(m_StorageSymbol.Text.Trim()))
                {
                    AceMessageBox.Show("שינוי סמל איחסון", IllegalSymbolHebMessage);
                    return;
                }
                e.Cancel = false;
            }
            catch (Exception ex)
            {
                AceLogger.WriteException(ex);
                AceMessageBox.Show("שינוי סמל איחסון", ex.Message);
            }
        }

        /// <summary>
        /// Shown by both symbol validators.
        /// </summary>
        public static readonly string IllegalSymbolHebMessage = $"{"סמל לא יכול להיות ריק להכיל אותיות בעברית ואת התווים הבאים"}: {"'.', ',', ':', ' ', '/', '', '-'"}.";

        #endregion Check some Hebrew or English String validations

        private void SetEnglish(object sender, EventArgs e)
        {
            try
            {
                // Failures are swallowed so a focus change never raises an error; the input
                // language then stays as it was.
                InputLanguage.CurrentInputLanguage = InputLanguage.FromCulture(new CultureInfo("en-US"));
            }
            catch { }
        }

        private void SetHebrew(object sender, EventArgs e)
        {
            try
            {
                InputLanguage.CurrentInputLanguage = InputLanguage.FromCulture(new CultureInfo("he-IL"));
            }
            catch { }
        }

        /// <summary>
        /// Saves changes to the server.
        /// </summary>
        /// <returns></returns>
        private bool SaveChanges()
        {
            try
            {
                System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
                // Serializes the storage info and the full field list into a new document; a false
                // result stops before anything is sent.
                if (!StorageMetadata.SaveMetadataToXml(xDoc, m_StorageInfo, m_FieldsInfo, true))
                {
                    AceLogger.WriteError("הוספת שדה נכשלה ");
                    AceMessageBox.Show("הוספת שדה נכשלה ", "FIXME");
                    return false;
                }

                // The serialized root is sent together with the current action; a non-empty reply
                // string is treated as the error text.
                string err1 = CoreClient.CoreClient.Instance.SetUserMetadata("storage", m_CurrAction, xDoc.DocumentElement.OuterXml);
                if (!string.IsNullOrEmpty(err1))
                {
                    AceLogger.WriteError(err1);
                    AceMessageBox.Show("הוספת שדה נכשלה ", err1);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception while building or sending is logged and reported, and the save
                // counts as failed.
                AceLogger.WriteException(ex, "An error occured while trying to create new editable field.");
                AceMessageBox.Show("שגיאה ביצירת שדה נתין לעריכה", "אירעה שגיאה בניסיון ליצור שדה ניתן לעריכה חדש. אנא בדוק את תקינות הפרמטרים שהזנת.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Fetches also the editable field user input and creates a editable storage instance out of it.
        /// </summary>
        private string SetNewStorageInfo()
        {
            // This checks the symbol typed in the box, which becomes the new storage symbol.
            if (String.IsNullOrEmpty(m_StorageSymbol.Text.Trim()))
                return "סמל איחסון לא יכול להיות ריק";
            // Returns null on success or a message to show; the symbol check above runs on trimmed
            // text.
            bool isLocal = m_LocalStorage.Checked;
            string ns = null;

            // Empty namespace text is passed on as null, both to the namespace check and to the
            // new storage info.
            if (!string.IsNullOrEmpty(m_StorageNameSpace.Text))
                ns = m_StorageNameSpace.Text;
            if (!Field.IsValidNamspace(ns))
                return "סמל קבוצה לא חוקי, לא יכול להכיל תווים בעברית";

            bool isAccount = m_AccountCheckBox.Checked;

            string stPath = "";

            // Replaces m_StorageInfo with a new instance, carrying IsUserNS from the loaded info
            // and an empty local path.
            m_StorageInfo = new UserFileInfo(
                m_StorageSymbol.Text.Trim(), // file symbol
                ns, // assigning XNS container-conform symbol to output XML Element String Variables collection under in "NameSpace" element
                m_StorageInfo.IsUserNS, // symbol is a literal group symbol (and not the path of the container in the metadata tree)
                null, // Not in server
                isLocal, // Sets where to put file to store in
                isAccount,
                UserFileType.Generic, // file type
                null, // Property of the editable file, load in the client
                stPath); // Full local path in the client
            return null;
        }

        /// <summary>
        /// Creates a UserFieldInfo from the field controls, with no Excel reference.
        /// </summary>
        /// <returns></returns>
        private UserFieldInfo CreateFieldInfo()
        {
            // All texts are trimmed; with no reference the flag passed for it is false, and the
            // field's namespace comes from the storage namespace box.
            string symbol = m_FieldSymbol.Text.Trim();
            XlsFieldReference xlsRef = null;
            return new UserFieldInfo(symbol, m_StorageNameSpace.Text.Trim(), m_FieldCaption.Text.Trim(), m_FieldHeader.Text.Trim(),
                "Storage", xlsRef != null, FieldFormat, xlsRef);
        }

        public static bool IsLegalSymbol(string symbol)
        {
            return symbol == (rx)"^[a-zA-Z^][A-Za-z!._\\d$]*$";
        }

        /// <summary>
        /// Parses a reference and returns an error message or null. Every other field with a
        /// reference on the same sheet, compared case-insensitively, must use the same key cell.
        /// Example: key on Sheet1 versus an existing sheet1 field with another key yields the
        /// message; a field on Sheet2 is ignored.
        /// </summary>
        private string GetRefernece(string fieldSymbol, string keyReference, string fieldCol, out XlsFieldReference efr)
        {
            string err = XlsFieldReference.TryParse(keyReference, fieldCol, out efr);
            if (err != null)
                return err;

            string sheet = efr.KeyRef.SheetName;

            // First field can have any reference
            if (m_FieldsInfo == null || m_FieldsInfo.Count == 0)
                return null;

            foreach (UserFieldInfo fi in m_FieldsInfo)
            {
                // The field with the same symbol is skipped, so a field is not checked against its
                // own old reference.
                if (fi.Symbol == fieldSymbol)
                    continue;
                XlsFieldReference ref2 = fi.Reference;
                if (ref2 == null)
                    continue;
                if (string.Compare(sheet, ref2.KeyRef.SheetName, true) != 0)
                    continue; // Different excel sheets, no problemo

                if (efr.KeyRef.Equals(ref2.KeyRef))
                    continue; // Same excel sheet and key cell
                return string.Format("לגליון {0} {1} {2}", efr.KeyRef.SheetName, "כבר מוגדר שדה, הסמוכין חייב להיות זהה:", ref2.KeyRef);
            }
            return null;
        }

        #region Form Code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            if (disposing)
            {
                // Detaches from the shared skin manager so it no longer holds or calls into the
                // disposed form.
                AceSkinManager.Instance.CurrentSkinChanged -= HandleCurrentSkinChanged;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.m_CreateField = new Button();
            this.m_Cancel = new Button();
            this.m_SaveFileDialog = new SaveFileDialog();
            this.m_FolderBrowserDialog = new FolderBrowserDialog();
            this.m_ToolTip = new ToolTip(this.components);
            this.m_OpneDataFileDialog = new OpenFileDialog();
            this.m_StorageInfoGrp = new AceGroupBox();
            this.m_StorageNameSpace = new TextBox();
            this.m_StorageNSLabel = new Label();
            this.m_AccountLabel = new Label();
            this.m_AccountCheckBox = new CheckBox();
            this.m_StorageSymbolLabel = new Label();
            this.m_IsLocalPanel = new AceGroupBox();
            this.m_SharedStoragelabel = new Label();
            this.m_LocalStoragelabel = new Label();
            this.m_LocalStorage = new RadioButton();
            this.m_SharedStorage = new RadioButton();
            this.m_UserFileType = new Label();
            this.m_UserFileTypeLabel = new Label();
            this.m_StorageSymbol = new TextBox();
            this.m_FieldBox = new AceGroupBox();
            this.m_FieldSymbol = new TextBox();
            this.m_FieldSymbolLabel = new Label();
            this.m_FieldFormatter = new ComboBox();
            this.m_FieldFormatterLabel = new Label();
            this.m_FieldHeader = new TextBox();
            this.m_FieldHeaderLabel = new Label();
            this.m_FieldCaption = new TextBox();
            this.m_FieldCaptionLabel = new Label();
            this.m_StorageInfoGrp.SuspendLayout();
            this.m_IsLocalPanel.SuspendLayout();
            this.m_FieldBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // m_CreateField
            // 
            this.m_CreateField.Location = new System.Drawing.Point(322, 239);
            this.m_CreateField.Name = "m_CreateField";
            this.m_CreateField.Size = new System.Drawing.Size(135, 23);
            this.m_CreateField.TabIndex = 0;
            this.m_CreateField.Text = "צור שדה";
            this.m_CreateField.UseVisualStyleBackColor = true;
            this.m_CreateField.Click += new EventHandler(this.HandleCreateFieldClick);
            // 
            // m_Cancel
            // 
            this.m_Cancel.DialogResult = DialogResult.Cancel;
            this.m_Cancel.Location = new System.Drawing.Point(6, 239);
            this.m_Cancel.Name = "m_Cancel";
            this.m_Cancel.Size = new System.Drawing.Size(75, 23);
            this.m_Cancel.TabIndex = 1;
            this.m_Cancel.Text = "בטל";
            this.m_Cancel.UseVisualStyleBackColor = true;
            this.m_Cancel.Click += new EventHandler(this.HandleCancelClick);
            // 
            // m_StorageInfoGrp
            // 
            this.m_StorageInfoGrp.BorderStyle = BorderStyle.FixedSingle;
            this.m_StorageInfoGrp.Controls.Add(this.m_StorageNameSpace);
            this.m_StorageInfoGrp.Controls.Add(this.m_StorageNSLabel);
            this.m_StorageInfoGrp.Controls.Add(this.m_AccountLabel);
            this.m_StorageInfoGrp.Controls.Add(this.m_AccountCheckBox);
            this.m_StorageInfoGrp.Controls.Add(this.m_StorageSymbolLabel);
            this.m_StorageInfoGrp.Controls.Add(this.m_IsLocalPanel);
            this.m_StorageInfoGrp.Controls.Add(this.m_UserFileType);
            this.m_StorageInfoGrp.Controls.Add(this.m_UserFileTypeLabel);
            this.m_StorageInfoGrp.Controls.Add(this.m_StorageSymbol);
            this.m_StorageInfoGrp.Location = new System.Drawing.Point(6, 7);
            this.m_StorageInfoGrp.Name = "m_StorageInfoGrp";
            this.m_StorageInfoGrp.Size = new System.Drawing.Size(451, 99);
            this.m_StorageInfoGrp.TabIndex = 3;
            this.m_StorageInfoGrp.Text = null;
            // 
            // m_StorageNameSpace
            // 
            this.m_StorageNameSpace.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            this.m_StorageNameSpace.Location = new System.Drawing.Point(14, 67);
            this.m_StorageNameSpace.Name = "m_StorageNameSpace";
            this.m_StorageNameSpace.RightToLeft = RightToLeft.No;
            this.m_StorageNameSpace.Size = new System.Drawing.Size(127, 20);
            this.m_StorageNameSpace.TabIndex = 19;
            // 
            // m_StorageNSLabel
            // 
            this.m_StorageNSLabel.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            this.m_StorageNSLabel.Location = new System.Drawing.Point(147, 70);
            this.m_StorageNSLabel.Name = "m_StorageNSLabel";
            this.m_StorageNSLabel.Size = new System.Drawing.Size(40, 15);
            this.m_StorageNSLabel.TabIndex = 20;
            this.m_StorageNSLabel.Text = "קבוצה";
            this.m_StorageNSLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // m_AccountLabel
            // 
            this.m_AccountLabel.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.m_AccountLabel.Location = new System.Drawing.Point(14, 36);
            this.m_AccountLabel.Name = "m_AccountLabel";
            this.m_AccountLabel.Size = new System.Drawing.Size(111, 13);
            this.m_AccountLabel.TabIndex = 18;
            this.m_AccountLabel.Text = "שדות תלויי חשבון";
            this.m_AccountLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // m_AccountCheckBox
            // 
            this.m_AccountCheckBox.AutoSize = true;
            this.m_AccountCheckBox.Location = new System.Drawing.Point(126, 36);
            this.m_AccountCheckBox.Name = "m_AccountCheckBox";
            this.m_AccountCheckBox.Size = new System.Drawing.Size(15, 14);
            this.m_AccountCheckBox.TabIndex = 17;
            this.m_AccountCheckBox.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.m_AccountCheckBox.UseVisualStyleBackColor = true;
            // 
            // m_StorageSymbolLabel
            // 
            this.m_StorageSymbolLabel.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            this.m_StorageSymbolLabel.Location = new System.Drawing.Point(331, 70);
            this.m_StorageSymbolLabel.Name = "m_StorageSymbolLabel";
            this.m_StorageSymbolLabel.Size = new System.Drawing.Size(102, 18);
            this.m_StorageSymbolLabel.TabIndex = 11;
            this.m_StorageSymbolLabel.Text = "שם קובץ";
            // 
            // m_IsLocalPanel
            // 
            this.m_IsLocalPanel.BorderStyle = BorderStyle.FixedSingle;
            this.m_IsLocalPanel.Controls.Add(this.m_SharedStoragelabel);
            this.m_IsLocalPanel.Controls.Add(this.m_LocalStoragelabel);
            this.m_IsLocalPanel.Controls.Add(this.m_LocalStorage);
            this.m_IsLocalPanel.Controls.Add(this.m_SharedStorage);
            this.m_IsLocalPanel.Location = new System.Drawing.Point(202, 10);
            this.m_IsLocalPanel.Name = "m_IsLocalPanel";
            this.m_IsLocalPanel.Size = new System.Drawing.Size(123, 47);
            this.m_IsLocalPanel.TabIndex = 1;
            this.m_IsLocalPanel.Text = null;
            // 
            // m_SharedStoragelabel
            // 
            this.m_SharedStoragelabel.Location = new System.Drawing.Point(38, 25);
            this.m_SharedStoragelabel.Name = "m_SharedStoragelabel";
            this.m_SharedStoragelabel.Size = new System.Drawing.Size(48, 13);
            this.m_SharedStoragelabel.TabIndex = 4;
            this.m_SharedStoragelabel.Text = "משותף";
            this.m_SharedStoragelabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // m_LocalStoragelabel
            // 
            this.m_LocalStoragelabel.Location = new System.Drawing.Point(38, 7);
            this.m_LocalStoragelabel.Name = "m_LocalStoragelabel";
            this.m_LocalStoragelabel.Size = new System.Drawing.Size(48, 13);
            this.m_LocalStoragelabel.TabIndex = 2;
            this.m_LocalStoragelabel.Text = "מקומי";
            this.m_LocalStoragelabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // m_LocalStorage
            // 
            this.m_LocalStorage.AutoSize = true;
            this.m_LocalStorage.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.m_LocalStorage.Location = new System.Drawing.Point(92, 7);
            this.m_LocalStorage.Name = "m_LocalStorage";
            this.m_LocalStorage.Size = new System.Drawing.Size(14, 13);
            this.m_LocalStorage.TabIndex = 0;
            this.m_LocalStorage.TabStop = true;
            this.m_LocalStorage.UseVisualStyleBackColor = false;
            this.m_LocalStorage.CheckedChanged += new EventHandler(this.HandleLocalStorageCheckedChanged);
            // 
            // m_SharedStorage
            // 
            this.m_SharedStorage.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.m_SharedStorage.Location = new System.Drawing.Point(92, 23);
            this.m_SharedStorage.Name = "m_SharedStorage";
            this.m_SharedStorage.Size = new System.Drawing.Size(14, 16);
            this.m_SharedStorage.TabIndex = 1;
            this.m_SharedStorage.TabStop = true;
            this.m_SharedStorage.UseVisualStyleBackColor = false;
            this.m_SharedStorage.CheckedChanged += new EventHandler(this.HandleSharedStorageCheckedChanged);
            // 
            // m_UserFileType
            // 
            this.m_UserFileType.Location = new System.Drawing.Point(52, 10);
            this.m_UserFileType.Name = "m_UserFileType";
            this.m_UserFileType.RightToLeft = RightToLeft.Yes;
            this.m_UserFileType.Size = new System.Drawing.Size(73, 21);
            this.m_UserFileType.TabIndex = 0;
            this.m_UserFileType.Text = "מסמך XML";
            this.m_UserFileType.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // m_UserFileTypeLabel
            // 
            this.m_UserFileTypeLabel.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            this.m_UserFileTypeLabel.Location = new System.Drawing.Point(331, 13);
            this.m_UserFileTypeLabel.Name = "m_UserFileTypeLabel";
            this.m_UserFileTypeLabel.Size = new System.Drawing.Size(102, 18);
            this.m_UserFileTypeLabel.TabIndex = 8;
            this.m_UserFileTypeLabel.Text = "סוג איחסון";
            // 
            // m_StorageSymbol
            // 
            this.m_StorageSymbol.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            this.m_StorageSymbol.Location = new System.Drawing.Point(202, 67);
            this.m_StorageSymbol.Name = "m_StorageSymbol";
            this.m_StorageSymbol.RightToLeft = RightToLeft.No;
            this.m_StorageSymbol.Size = new System.Drawing.Size(123, 20);
            this.m_StorageSymbol.TabIndex = 2;
            this.m_StorageSymbol.Validating += new System.ComponentModel.CancelEventHandler(this.HandleStorageSymbolValidating);
            // 
            // m_FieldBox
            // 
            this.m_FieldBox.BorderStyle = BorderStyle.FixedSingle;
            this.m_FieldBox.Controls.Add(this.m_FieldSymbol);
            this.m_FieldBox.Controls.Add(this.m_FieldSymbolLabel);
            this.m_FieldBox.Controls.Add(this.m_FieldFormatter);
            this.m_FieldBox.Controls.Add(this.m_FieldFormatterLabel);
            this.m_FieldBox.Controls.Add(this.m_FieldHeader);
            this.m_FieldBox.Controls.Add(this.m_FieldHeaderLabel);
            this.m_FieldBox.Controls.Add(this.m_FieldCaption);
            this.m_FieldBox.Controls.Add(this.m_FieldCaptionLabel);
            this.m_FieldBox.Location = new System.Drawing.Point(6, 114);
            this.m_FieldBox.Name = "m_FieldBox";
            this.m_FieldBox.Size = new System.Drawing.Size(451, 119);
            this.m_FieldBox.TabIndex = 2;
            this.m_FieldBox.Text = null;
            // 
            // m_FieldSymbol
            // 
            this.m_FieldSymbol.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            this.m_FieldSymbol.Location = new System.Drawing.Point(14, 9);
            this.m_FieldSymbol.Name = "m_FieldSymbol";
            this.m_FieldSymbol.RightToLeft = RightToLeft.No;
            this.m_FieldSymbol.Size = new System.Drawing.Size(311, 20);
            this.m_FieldSymbol.TabIndex = 0;
            this.m_FieldSymbol.Validating += new System.ComponentModel.CancelEventHandler(this.HandleFieldSymbolValidating);
            // 
            // m_FieldSymbolLabel
            // 
            this.m_FieldSymbolLabel.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            this.m_FieldSymbolLabel.Location = new System.Drawing.Point(331, 12);
            this.m_FieldSymbolLabel.Name = "m_FieldSymbolLabel";
            this.m_FieldSymbolLabel.Size = new System.Drawing.Size(103, 18);
            this.m_FieldSymbolLabel.TabIndex = 8;
            this.m_FieldSymbolLabel.Text = "סמל (באנגלית)";
            // 
            // m_FieldFormatter
            // 
            this.m_FieldFormatter.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            this.m_FieldFormatter.FormattingEnabled = true;
            this.m_FieldFormatter.Location = new System.Drawing.Point(202, 87);
            this.m_FieldFormatter.Name = "m_FieldFormatter";
            this.m_FieldFormatter.RightToLeft = RightToLeft.No;
            this.m_FieldFormatter.Size = new System.Drawing.Size(123, 21);
            this.m_FieldFormatter.TabIndex = 3;
            // 
            // m_FieldFormatterLabel
            // 
            this.m_FieldFormatterLabel.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            this.m_FieldFormatterLabel.Location = new System.Drawing.Point(330, 90);
            this.m_FieldFormatterLabel.Name = "m_FieldFormatterLabel";
            this.m_FieldFormatterLabel.Size = new System.Drawing.Size(103, 18);
            this.m_FieldFormatterLabel.TabIndex = 6;
            this.m_FieldFormatterLabel.Text = "פורמט";
            // 
            // m_FieldHeader
            // 
            this.m_FieldHeader.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            this.m_FieldHeader.Location = new System.Drawing.Point(14, 61);
            this.m_FieldHeader.Name = "m_FieldHeader";
            this.m_FieldHeader.Size = new System.Drawing.Size(312, 20);
            this.m_FieldHeader.TabIndex = 2;
            // 
            // m_FieldHeaderLabel
            // 
            this.m_FieldHeaderLabel.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            this.m_FieldHeaderLabel.Location = new System.Drawing.Point(330, 64);
            this.m_FieldHeaderLabel.Name = "m_FieldHeaderLabel";
            this.m_FieldHeaderLabel.Size = new System.Drawing.Size(103, 18);
            this.m_FieldHeaderLabel.TabIndex = 4;
            this.m_FieldHeaderLabel.Text = "כותרת בגריד";
            // 
            // m_FieldCaption
            // 
            this.m_FieldCaption.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            this.m_FieldCaption.Location = new System.Drawing.Point(14, 35);
            this.m_FieldCaption.Name = "m_FieldCaption";
            this.m_FieldCaption.Size = new System.Drawing.Size(311, 20);
            this.m_FieldCaption.TabIndex = 1;
            this.m_FieldCaption.Validating += new System.ComponentModel.CancelEventHandler(this.HandleFieldCaptionChanged);
            // 
            // m_FieldCaptionLabel
            // 
            this.m_FieldCaptionLabel.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
            this.m_FieldCaptionLabel.Location = new System.Drawing.Point(330, 38);
            this.m_FieldCaptionLabel.Name = "m_FieldCaptionLabel";
            this.m_FieldCaptionLabel.Size = new System.Drawing.Size(103, 18);
            this.m_FieldCaptionLabel.TabIndex = 2;
            this.m_FieldCaptionLabel.Text = "שם ( בחלון שדות)";
            // 
            // StorageForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.m_Cancel;
            this.ClientSize = new System.Drawing.Size(464, 267);
            this.Controls.Add(this.m_CreateField);
            this.Controls.Add(this.m_Cancel);
            this.Controls.Add(this.m_StorageInfoGrp);
            this.Controls.Add(this.m_FieldBox);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "StorageForm";
            this.RightToLeft = RightToLeft.Yes;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.Manual;
            this.Text = "הגדרת שדה ניתן לעריכה";
            this.TopMost = true;
            this.Load += new EventHandler(this.HandleStorageFormLoad);
            this.m_StorageInfoGrp.ResumeLayout(false);
            this.m_StorageInfoGrp.PerformLayout();
            this.m_IsLocalPanel.ResumeLayout(false);
            this.m_IsLocalPanel.PerformLayout();
            this.m_FieldBox.ResumeLayout(false);
            this.m_FieldBox.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion Form Code
    }
}
