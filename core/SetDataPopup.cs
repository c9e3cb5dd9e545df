/*
 * Lets an operator write one value into a data provider, or delete one item or all items from it,
 * using text boxes for provider, item, field, context and value. Typing an item or field looks up
 * its display name and the value the server currently returns for that item, field and context,
 * and fills an empty provider box with the provider the server maps them to. The two remove
 * checkboxes switch one button between setting and removing, and disable the inputs the chosen
 * action ignores. Each action resolves the provider by name through the server singleton and
 * reports the outcome in a message box, closing the form on success.
 */
using System;
using System.Windows.Forms;

namespace Lanralin.Core
{
    public partial class SetDataPopup : Form
    {
        public SetDataPopup()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Clears the placeholder on first focus so the user types a fresh name instead of
        /// appending to it; any other text, including a name already chosen, is kept.
        /// </summary>
        private void m_Provider_Enter(object sender, EventArgs e)
        {
            if (m_Provider.Text == "Select Provider")
            {
                m_Provider.Text = "";
            }
        }

        /// <summary>
        /// Same placeholder rule as the provider box; clearing here raises TextChanged, which runs
        /// the lookups with empty text and so blanks the name and current-value labels.
        /// </summary>
        private void m_Item_Enter(object sender, EventArgs e)
        {
            if (m_Item.Text == "Enter Item Symbol")
            {
                m_Item.Text = "";
            }
        }

        /// <summary>
        /// The checkboxes are tested in order: Remove All is handled first, then Remove Item, and a
        /// value is written only when neither is checked; checking Remove All clears Remove Item,
        /// so normally only one of them applies.
        /// </summary>
        private void m_SetButton_Click(object sender, EventArgs e)
        {
            string providerName = m_Provider.Text;
            string item = m_Item.Text;
            string field = m_Field.Text;
            string context = m_Context.Text;
            string value = m_Value.Text;

            // A name that is unknown, or that belongs to a provider which is not an
            // ExternalProvider, gives the same not-found message and nothing changes.
            ExternalProvider provider = NorvaNoServer.Instance.GetProviderByName(providerName) as ExternalProvider;
            if (provider == null)
            {
                MessageBox.Show(this, string.Format("Provider {0} Not Found", providerName));
                return;
            }

            // We can remove all items if the check is on
            if (m_CheckRemoveAll.Checked)
            {
                // Right-to-left Yes/No warning whose default button is No, so pressing Enter
                // cancels the removal.
                DialogResult result = MessageBox.Show(this, string.Format("שימו לב!!{0}פעולה זו תמחק את כל הניירות וכל הנתונים שלהם בפרוביידר שנבחר{0}האם למחוק את כל הניירות?", Environment.NewLine), "מחיקת ניירות", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
                if (result == DialogResult.No)
                {
                    return;
                }

                Logger.WriteInfo("SetDataPopup: Deleting all items for {0}", providerName);

                if (provider.RemoveAllItems())
                {
                    MessageBox.Show(this, string.Format("Success! All Items and Values REMOVED for {0}", providerName));
                    this.Close();
                }
                else
                {
                    // The form stays open on failure so the user can retry.
                    MessageBox.Show(this, string.Format("Error! Failed to remove items for {0}", providerName));
                }

                return;
            }

            //If we got here, we delete only single item and only if user wants to...
            if (m_CheckRemoveSingleItem.Checked)
            {
                // Same confirmation as for removing all, with the item symbol inserted into the
                // text.
                DialogResult result = MessageBox.Show(this, string.Format("שימו לב!!{0}פעולה זו תמחק את הנייר {1} וכל הנתונים שלו בפרוביידר שנבחר{0}האם למחוק את הנייר {1}?", Environment.NewLine, item), "מחיקת נייר", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
                if (result == DialogResult.No)
                {
                    return;
                }

                Logger.WriteInfo("SetDataPopup: Deleting item {0} for {1}", item, providerName);

                // Only the item text is used here; field, context and value are disabled while
                // this box is checked.
                if (provider.RemoveItem(new Item(item)))
                {
                    MessageBox.Show(this, string.Format("Success! Item {0} REMOVED for {1}", item, providerName));
                    Close();
                    return;
                }

                MessageBox.Show(this, string.Format("Error! Failed to remove item {0} for {1}", item, providerName));
                return;
            }


            Logger.WriteInfo("SetDataPopup: Setting Value{0} for {1}:{2}@{3}", value, item, field, providerName);

            // The value goes to the provider as the raw text of the box, with an empty string as
            // the second argument; the context may be empty text.
            if (provider.SetData(value, "", new Item(item), new Field(field), new Context(context)))
            {
                //Now set current value again and refresh...
                SetCurrentValueLabel();

                MessageBox.Show(this, string.Format("Success! Value {0} set for {1}:{2}@@{3}", value, item, field, providerName));
                Close();
            }
            else
            {
                MessageBox.Show(this, string.Format("Error! Failed setting value {0} to {1}:{2}@@{3}", value, item, field, providerName));
            }
        }

        private void m_Field_Enter(object sender, EventArgs e)
        {
            if (m_Field.Text == "Enter Field Symbol")
            {
                m_Field.Text = "";
            }
        }

        private void m_Value_Enter(object sender, EventArgs e)
        {
            if (m_Value.Text == "Enter Value Here")
            {
                m_Value.Text = "";
            }
        }

        /// <summary>
        /// Since the same button also runs both removals, an empty Value box blocks removing as
        /// well as setting; clearing the placeholder on focus disables it until something is typed.
        /// </summary>
        private void m_Value_TextChanged(object sender, EventArgs e)
        {
            // Can set the SetData button only if theres a value

            m_SetButton.Enabled = !string.IsNullOrEmpty(m_Value.Text);
        }

        /// <summary>
        /// Replaces the designer's list with "k300" plus the name of each TbcBufProvider the server
        /// currently holds; other provider types are not listed, though a typed name that resolves
        /// to an ExternalProvider still works on Set.
        /// </summary>
        private void SetDataPopup_Load(object sender, EventArgs e)
        {
            // Add all providers

            this.m_Provider.Items.Clear();
            this.m_Provider.Items.Add("k300");

            foreach (ILanralinDataProvider provider in NorvaNoServer.Instance.DataProviders)
            {
                TBufProvider.TbcBufProvider buf = provider as TBufProvider.TbcBufProvider;
                if (buf != null)
                {
                    this.m_Provider.Items.Add(buf.GetName());
                }
            }
        }

        /// <summary>
        /// Each keystroke triggers three server lookups: the item name, the current value and the
        /// provider.
        /// </summary>
        private void m_Item_TextChanged(object sender, EventArgs e)
        {
            this.m_ItemName.Text = GetItemName(m_Item.Text);

            SetCurrentValueLabel();

            SetProvider();
        }

        private string GetItemName(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }

            // Looked up with an empty second argument; no text or an unknown symbol gives an empty
            // label rather than an error.
            ItemInfo info = NorvaNoServer.Instance.GetItemInfo(text, "");
            if (info == null)
            {
                return "";
            }

            return info.Name;
        }

        private void m_Field_TextChanged(object sender, EventArgs e)
        {
            this.m_FieldName.Text = GetFieldName(m_Field.Text);

            SetCurrentValueLabel();

            SetProvider();
        }

        private string GetFieldName(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }

            FieldInfo info = NorvaNoServer.Instance.InternalGetFieldInfo(text, "");
            if (info == null)
            {
                return "";
            }

            return info.Name;
        }

        private void SetCurrentValueLabel()
        {
            this.m_CurrentValue.Text = GetCurrentValue();
        }

        private string GetCurrentValue()
        {
            // Item and field must both be present; the context may be empty and is passed as
            // typed.
            if (this.m_Item.Text == "" || this.m_Field.Text == "")
            {
                return "";
            }

            object obj = NorvaNoServer.Instance.GetData("", m_Item.Text, m_Field.Text, this.m_Context.Text);
            // Null and a core error object both show as an empty label, so the label cannot tell
            // an error from a missing value.
            if (obj == null || CoreResult.IsCoreError(obj))
            {
                return "";
            }

            return obj.ToString();
        }

        /// <summary>
        /// Auto-fills the provider only while its box is empty, that is after the placeholder was
        /// cleared on focus or the user erased it; a name already shown, including the placeholder,
        /// is never overwritten. Example: box cleared, item and field typed, the server maps them
        /// to a provider with a non-empty name, and that name appears.
        /// </summary>
        private void SetProvider()
        {
            if (m_Provider.Text != "")
            {
                return;
            }

            if (this.m_Item.Text == "" || this.m_Field.Text == "")
            {
                return;
            }

            ILanralinDataProvider provider = NorvaNoServer.Instance.GetProvider(m_Item.Text, this.m_Field.Text);

            if (provider == null)
            {
                return;
            }

            string name = provider.GetName();

            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            m_Provider.Text = name;
        }

        private void m_CheckRemoveAll_CheckedChanged(object sender, EventArgs e)
        {
            // Remove All ignores every other input, so all of them, including the Remove Item box,
            // are disabled; unchecking enables them again.
            this.m_Item.Enabled = this.m_Field.Enabled = this.m_Context.Enabled = this.m_Value.Enabled = this.m_CheckRemoveSingleItem.Enabled = !this.m_CheckRemoveAll.Checked;

            if (this.m_CheckRemoveAll.Checked)
            {
                // Setting this raises the single-item handler, which also writes the button text,
                // so the text is assigned afterwards to end up as "Remove".
                this.m_CheckRemoveSingleItem.Checked = false;
            }

            m_SetButton.Text = this.m_CheckRemoveAll.Checked ? "Remove" : "SetData";
        }

        private void m_CheckRemoveSingleItem_CheckedChanged(object sender, EventArgs e)
        {
            // Removing one item needs only the item symbol, so field, context and value are
            // disabled while this is checked.
            this.m_Field.Enabled = this.m_Context.Enabled = this.m_Value.Enabled = !this.m_CheckRemoveSingleItem.Checked;
            m_SetButton.Text = this.m_CheckRemoveSingleItem.Checked ? "Remove" : "SetData";
        }
    }
}
