/*
 * Editors for alert parameters. Each class hands one control to SetEditor and overrides ShowValue,
 * which puts the parameter's value into the control, and ReadValue, which turns the control's
 * content back into a value. The two combo classes commit when the user picks an entry. The link
 * classes open a chooser and take its result through SetChooserData, which checks
 * ExamineSetChooserData first and then passes an info object to SetValue.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Lanralin.Core;
using Lanralin.CoreClient;

namespace Solvelin.Ace.UI
{
    /// <summary>A text parameter: a text box.</summary>
    public class AceParamTextBox : AceParamCtrlBase
    {
        private readonly TextBox m_Text = new TextBox();

        public AceParamTextBox(AlertParameter param) : base(param)
        {
            SetEditor(m_Text);
        }

        protected override void ShowValue()
        {
            // A null parameter or value shows an empty box.
            m_Text.Text = AlertParam?.Value?.ToString() ?? string.Empty;
        }

        protected override object ReadValue()
        {
            // An empty box reads as null rather than an empty string.
            return m_Text.Text.Length == 0 ? null : m_Text.Text;
        }
    }

    /// <summary>
    /// A number parameter: a text box that takes a number within the parameter's "minimum" and
    /// "maximum" properties when it has them; other text leaves the value as it was.
    /// </summary>
    public class AceParamDecimalCtrl : AceParamCtrlBase
    {
        private readonly TextBox m_Text = new TextBox();

        public AceParamDecimalCtrl(AlertParameter param) : base(param)
        {
            m_Text.TextAlign = HorizontalAlignment.Right;
            SetEditor(m_Text);
        }

        protected override void ShowValue()
        {
            // Shows FormattedValue only for a non-null value.
            m_Text.Text = AlertParam?.Value == null ? string.Empty : AlertParam.FormattedValue;
        }

        protected override object ReadValue()
        {
            decimal d;
            // Parsed in the current culture with NumberStyles.Any, which accepts group separators,
            // a currency sign and parentheses. If parsing fails, the box is reset to the current
            // value and that value is kept.
            if (!decimal.TryParse(m_Text.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out d))
            {
                ShowValue();
                return AlertParam.Value;
            }
            decimal limit;
            // Limits are parsed in the invariant culture, whatever the user's culture is, and a
            // missing or unparsable limit is ignored. With minimum "0" and maximum "100", typing
            // 150 gives 100 and typing -5 gives 0.
            if (decimal.TryParse(AlertParam.GetProperty("minimum"), NumberStyles.Any, CultureInfo.InvariantCulture, out limit) && d < limit)
                d = limit;
            if (decimal.TryParse(AlertParam.GetProperty("maximum"), NumberStyles.Any, CultureInfo.InvariantCulture, out limit) && d > limit)
                d = limit;
            return d;
        }
    }

    /// <summary>A date parameter: a date picker.</summary>
    public class AceParamDateCtrl : AceParamCtrlBase
    {
        private readonly DateTimePicker m_Picker = new DateTimePicker();

        /// <summary>
        /// Plain date parameters use the short date format.
        /// </summary>
        public AceParamDateCtrl(AlertParameter param) : this(param, DateTimePickerFormat.Short)
        {
        }

        protected AceParamDateCtrl(AlertParameter param, DateTimePickerFormat format) : base(param)
        {
            m_Picker.Format = format;
            // Only the time format shows spin buttons instead of the calendar drop-down.
            m_Picker.ShowUpDown = format == DateTimePickerFormat.Time;
            SetEditor(m_Picker);
        }

        protected override void ShowValue()
        {
            DateTime dt;
            object v = AlertParam?.Value;
            // A DateTime is used as is; other values are parsed from their text. A null or
            // unparsable value shows the current time, which ReadValue then returns.
            if (v is DateTime)
                dt = (DateTime)v;
            else if (v == null || !DateTime.TryParse(v.ToString(), out dt))
                dt = DateTime.Now;
            m_Picker.Value = dt;
        }

        protected override object ReadValue()
        {
            // Always returns a DateTime, never null.
            return m_Picker.Value;
        }
    }

    /// <summary>A time parameter: a time picker.</summary>
    public class AceParamTimeCtrl : AceParamDateCtrl
    {
        public AceParamTimeCtrl(AlertParameter param) : base(param, DateTimePickerFormat.Time)
        {
        }
    }

    /// <summary>A parameter chosen from a list, the values of the parameter's properties.</summary>
    public class AceParamCombokBox : AceParamCtrlBase
    {
        private readonly ComboBox m_Combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };

        public AceParamCombokBox(AlertParameter param) : base(param)
        {
            // SelectionChangeCommitted fires only on a user's choice, not when ShowValue sets
            // SelectedItem, so showing a value does not commit it again.
            m_Combo.SelectionChangeCommitted += (s, e) => CommitValue();
            SetEditor(m_Combo);
        }

        protected override void ShowValue()
        {
            m_Combo.Items.Clear();
            if (AlertParam?.Properties != null)
                m_Combo.Items.AddRange(AlertParam.Properties.Values.Where(v => v != null).Distinct().ToArray<object>());
            // The item is matched by the value's text.
            m_Combo.SelectedItem = AlertParam?.Value?.ToString();
        }

        protected override object ReadValue()
        {
            // With nothing selected, the old value is kept.
            return m_Combo.SelectedItem ?? AlertParam.Value;
        }
    }

    /// <summary>A comparison parameter: the operators by their Hebrew names.</summary>
    public class AceParamOperatorCtrl : AceParamCtrlBase
    {
        private readonly ComboBox m_Combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };

        public AceParamOperatorCtrl(AlertParameter param) : base(param)
        {
            // Each operator is listed by its HebName property.
            m_Combo.DisplayMember = "HebName";
            m_Combo.Items.AddRange(AceOperator.List);
            m_Combo.SelectionChangeCommitted += (s, e) => CommitValue();
            SetEditor(m_Combo);
        }

        protected override void ShowValue()
        {
            // A value that is not an AceOperator becomes null and selects nothing.
            m_Combo.SelectedItem = AlertParam?.Value as AceOperator;
        }

        protected override object ReadValue()
        {
            return m_Combo.SelectedItem ?? AlertParam.Value;
        }
    }

    /// <summary>A field parameter: the field's name as a link that opens the fields chooser.</summary>
    public class AceParamFieldCtrl : AceParamLinkCtrl
    {
        private readonly LinkLabel m_Link = new LinkLabel { TextAlign = System.Drawing.ContentAlignment.MiddleRight };

        public AceParamFieldCtrl(AlertParameter param) : base(param)
        {
            // Passes the current value as a Field, or null if it is not one.
            m_Link.LinkClicked += (s, e) => OpenChooser<FieldChooser>(this, AlertParam.Value as Field);
            SetEditor(m_Link);
        }

        protected override void ShowValue()
        {
            m_Link.Text = AlertParam?.Value == null ? "בחר שדה" : AlertParam.FormattedValue;
        }

        public override void SetLinkDrawStyle(DrawStyle style)
        {
            // The link and its pressed color both follow the style's fore color.
            m_Link.LinkColor = m_Link.ActiveLinkColor = style.ForeColor;
            m_Link.Font = style.Font;
        }

        public override bool SetChooserData(ChooserBase chooser, object previousData, object newData)
        {
            var field = newData as Field;
            if (!ExamineSetChooserData(chooser, previousData, newData))
                return false;
            // ExamineSetChooserData has already ensured that field is not null. A FieldInfo is
            // used as is; any other Field is looked up by its FullSymbol.
            SetValue(field as FieldInfo ?? CoreClient.Instance.GetFieldInfo(field.FullSymbol));
            return true;
        }

        public override bool ExamineSetChooserData(ChooserBase chooser, object previousData, object newData)
        {
            return chooser is FieldChooser && newData is Field;
        }
    }

    /// <summary>An item parameter: the item's name as a link that opens the items chooser.</summary>
    public class AceParamItemCtrl : AceParamLinkCtrl
    {
        private readonly LinkLabel m_Link = new LinkLabel { TextAlign = System.Drawing.ContentAlignment.MiddleRight };

        public AceParamItemCtrl(AlertParameter param) : base(param)
        {
            m_Link.LinkClicked += (s, e) =>
            {
                // The chooser is switched to select mode only if one was opened.
                var chooser = OpenChooser<ItemChooser>(this, AlertParam.Value as Item);
                if (chooser != null)
                    chooser.CurrentMode = ItemChooserMode.SelectMode;
            };
            SetEditor(m_Link);
        }

        protected override void ShowValue()
        {
            m_Link.Text = AlertParam?.Value == null ? "בחר נייר" : AlertParam.FormattedValue;
        }

        public override void SetLinkDrawStyle(DrawStyle style)
        {
            m_Link.LinkColor = m_Link.ActiveLinkColor = style.ForeColor;
            m_Link.Font = style.Font;
        }

        public override bool SetChooserData(ChooserBase chooser, object previousData, object newData)
        {
            if (!ExamineSetChooserData(chooser, previousData, newData))
                return false;
            // The direct cast is sound because ExamineSetChooserData requires an Item.
            var item = (Item)newData;
            SetValue(item as ItemInfo ?? CoreClient.Instance.GetItemInfo(item.FullSymbol));
            return true;
        }

        /// <summary>
        /// The chain check applies only to an ItemInfo, so a plain Item from an ItemChooser passes
        /// unchecked.
        /// </summary>
        public override bool ExamineSetChooserData(ChooserBase chooser, object previousData, object newData)
        {
            // A chain is no item of an alert.
            return chooser is ItemChooser && newData is Item && !(newData is ItemInfo info && info.IsChain);
        }
    }
}
