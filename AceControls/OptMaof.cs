/*
 * Provides two tool-strip drop-down lists that edit a control's option properties through
 * reflection, and two string converters that offer the same choices as fixed lists in a property
 * grid. The branch combo lists base-asset names from CoreClient and refills on every drop-down.
 * The type combo lists fixed period labels followed by expiration dates for the control's current
 * OptionBranch. Each combo writes its selection to the bound property only when it differs, and
 * follows the control's PropertyChanged by reading OptionBranch or OptionType by name. Every
 * refill copies the combo's items into the static OptionGlobalList arrays that the converters
 * return, so the converters offer the list from the most recently filled combo of each kind.
 */
using System;
using System.Collections;

using System.ComponentModel;
using System.Windows.Forms;
using Easychart.Finance;
using Easychart.Finance.Win;
using Lanralin.Core;
using Lanralin.CoreClient;
using Solvelin.Ace.UI.Properties;
using System.Reflection;
using System.Diagnostics;

namespace Solvelin.Ace.UI
{
    #region AceToolStripOptionBranchCombo
    public class AceToolStripOptionBranchCombo : ToolStripComboBox
    {
        private IMziControl m_MziControl;
        private PropertyInfo m_PropertyInfo;

        /// <summary>
        /// FillCombo runs before the selection handler is attached, so the first fill cannot write
        /// back to the control; SetCurrentValue then selects the property's current value from the
        /// filled list.
        /// </summary>
        public AceToolStripOptionBranchCombo(IMziControl c, PropertyInfo pi)
        {
            this.m_MziControl = c;
            this.m_PropertyInfo = pi;

            this.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            FillCombo();
            this.ComboBox.SelectedIndexChanged += new EventHandler(ComboBox_SelectedIndexChanged);
            this.ComboBox.DropDown += new EventHandler(ComboBox_DropDown);
            SetCurrentValue();
            this.m_MziControl.PropertyChanged += new EventHandler(m_MziControl_PropertyChanged);
        }

        private void ComboBox_DropDown(object sender, EventArgs e)
        {
            FillCombo();
        }
        void m_MziControl_PropertyChanged(object sender, EventArgs e)
        {
            // The property is looked up on the sender by the fixed name OptionBranch, not through
            // m_PropertyInfo; if it is missing, the assertion fails.
            PropertyInfo pi = sender.GetType().GetProperty("OptionBranch");
            Trace.Assert(pi != null, "Need to have a property OptionBranch");
            object val = pi.GetValue(sender, null);

            if (this.ComboBox.SelectedItem != val)
                this.ComboBox.SelectedItem = val;
        }

        private void ComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            object val = this.ComboBox.SelectedItem;
            object pival = m_PropertyInfo.GetValue(m_MziControl, null);
            // The property is written only when it is null or differs from the selection, so
            // choosing the value it already holds leaves it untouched.
            if (pival == null || !pival.Equals(val))
                m_PropertyInfo.SetValue(this.m_MziControl, val, null);
        }

        private void SetCurrentValue()
        {
            if (this.ComboBox == null)
                return;
            object val = m_PropertyInfo.GetValue(this.m_MziControl, null);
            this.ComboBox.SelectedItem = val;
        }

        /// <summary>
        /// A refill keeps the previous selection only if the same item is still listed; otherwise
        /// nothing stays selected after Items.Clear.
        /// </summary>
        private void FillCombo()
        {
            object oldItem = this.ComboBox.SelectedItem;
            Items.Clear();

            IList lst = CoreClient.Instance.GetAvailableBaseAssetsNames();
            foreach (string branch in lst)
            {
                Items.Add(branch);
            }
            if (oldItem != null && Items.Contains(oldItem))
                this.ComboBox.SelectedItem = oldItem;
            int c = 0;
            OptionGlobalList.optionBranchList = new string[Items.Count];
            foreach (var i in Items)
            {
                OptionGlobalList.optionBranchList[c] = i.ToString();
                c++;
            }

        }
    }

    public class OptionBranchConverter : StringConverter
    {
        public OptionBranchConverter()
            : base()
        {

        }

        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;

        }
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            //return false to make it not-exlusive
            return true;
        }
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {

            // Returns whatever the last branch-combo refill published; the exclusive setting above
            // limits editing to those values.
            return new StandardValuesCollection(OptionGlobalList.optionBranchList);

        }

    }
    #endregion

    #region AceToolStripOptionTypeCombo
    public class AceToolStripOptionTypeCombo : ToolStripComboBox
    {
        private IMziControl m_MziControl;
        private PropertyInfo m_PropertyInfo;

        public AceToolStripOptionTypeCombo(IMziControl c, PropertyInfo pi)
        {
            this.m_MziControl = c;
            this.m_PropertyInfo = pi;

            this.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            // copySelectedToControl is false here and in the PropertyChanged handler, so filling
            // never writes to the bound property.
            FillCombo(false);
            this.ComboBox.SelectedIndexChanged += new EventHandler(ComboBox_SelectedIndexChanged);
            SetCurrentValue();
            this.m_MziControl.PropertyChanged += new EventHandler(m_MziControl_PropertyChanged);
        }

        private void m_MziControl_PropertyChanged(object sender, EventArgs e)
        {
            Trace.Assert(sender != null, "sender should not be null");
            PropertyInfo pi = sender.GetType().GetProperty("OptionType");
            Trace.Assert(pi != null, "Need to have a property OptionType");
            object val = pi.GetValue(sender, null);

            // The new value is selected first and the list is refilled afterwards. The refill
            // restores the selection by its text and reloads the expiration dates for a possibly
            // changed OptionBranch. The Count guard skips selection while the list is empty.
            if (this.ComboBox.SelectedItem != val && this.ComboBox.Items.Count > 0)
                this.ComboBox.SelectedItem = val;

            FillCombo(false);
        }

        private void ComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            object val = this.ComboBox.SelectedItem;
            object pival = m_PropertyInfo.GetValue(m_MziControl, null);
            if (pival == null || !pival.Equals(val))
                m_PropertyInfo.SetValue(this.m_MziControl, val, null);

        }

        private void SetCurrentValue()
        {
            if (this.ComboBox == null)
                return;
            object val = m_PropertyInfo.GetValue(this.m_MziControl, null);
            this.ComboBox.SelectedItem = val;
        }

        private void FillCombo(bool copySelectedToControl)
        {
            // grab the last selection from the combo
            string oldItem = string.Empty;
            if (this.SelectedItem != null)
                oldItem = this.SelectedItem.ToString();

            Items.Clear();

            Items.Add("הכל");
            Items.Add("שבועיות");
            Items.Add("קצרות חודשיות");
            Items.Add("קצרות");
            Items.Add("ארוכות");

            PropertyInfo pi = m_MziControl.GetType().GetProperty("OptionBranch");
            if (pi != null)
            {
                // Dates are formatted as dd/MM/yyyy with the invariant culture, so their text does
                // not depend on the user's culture settings.
                IList lst = OptMaofGrid.GetAvailableExpirations(pi.GetValue(m_MziControl, null) as string);
                foreach (DateTime exp in lst)
                    Items.Add(exp.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture));
            }

            // The selection is restored by comparing strings, so a label or date survives a refill
            // as long as the same text is listed again.
            if (Items.Contains(oldItem))
                this.SelectedItem = oldItem;

            int c = 0;
            OptionGlobalList.optionTypeList = new string[Items.Count];
            foreach (var i in Items)
            {
                OptionGlobalList.optionTypeList[c] = i.ToString();
                c++;
            }

            if (copySelectedToControl)
                m_PropertyInfo.SetValue(m_MziControl, this.ComboBox.SelectedItem, null);

        }
    }

    /// <summary>
    /// Static arrays shared by all combos and converters of each kind; each stays null until a
    /// combo of that kind has filled.
    /// </summary>
    class OptionGlobalList
    {
        internal static string[] optionTypeList;
        internal static string[] optionBranchList;
    }

    public class OptionTypeConverter : StringConverter
    {
        public OptionTypeConverter()
            : base()
        {
        }

        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;

        }
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            //return false to make it not-exlusive
            return true;
        }
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            // Returns the list published by the most recent type-combo refill.
            return new
            StandardValuesCollection(OptionGlobalList.optionTypeList);
        }
    }
    #endregion
}
