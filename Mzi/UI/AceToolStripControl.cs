/*
 * Provides tool strip items that stay in two-way sync with an outside value: a checkable button
 * bound to a boolean command, and a combo box and drop-down buttons bound by reflection to an enum
 * property of an IMziControl. Each item reads the current value when built, writes a new choice
 * back through the command or the PropertyInfo, and listens to the source's change event to
 * refresh what it shows. Enum entries come from Enum.GetValues, with text, images and descriptions
 * looked up per value through Reflection helpers and EnumDisplayNameAttribute.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;

using Lanralin;
using Solvelin.Ace;
using Solvelin.Ace.Util;

namespace Solvelin.Ace.UI
{
  public class AceToolStripCommandCheckBox : CommandToolStripButton
  {
    AceSimpleBoolCommand m_Command;

    Bitmap m_ImageChecked;
    Bitmap m_ImageUnchecked;

    public AceToolStripCommandCheckBox(AceSimpleBoolCommand cmd)
      : base(cmd)
    {
      m_Command = cmd;
      // The unchecked image is whatever image is present after the base constructor, and a checked
      // image is built only when that image exists; with no base image, neither state has an
      // image.
      if (Image != null)
      {
        m_ImageUnchecked = Image as Bitmap;
        if (m_Command.ImageTrue != null)
        {
          m_ImageChecked = new Bitmap(m_Command.ImageTrue);
        }
      }

      CheckOnClick = true;
      // The initial state is copied from the command before subscribing, so the first display
      // matches it without waiting for an event.
      Checked = m_Command.Checked;
      SetImageAndText(Checked);
      m_Command.CheckedChanged += new EventHandler(HandleCheckedChanged);
    }

    private void HandleCheckedChanged(object sender, EventArgs e)
    {
      Checked = m_Command.Checked;
      SetImageAndText(Checked);
    }
    private void SetImageAndText(bool check)
    {
      // The tooltip falls back to Caption when unchecked or when CaptionTrue is null. In Text
      // style the same string becomes the label, while in Image style the checked image is used
      // only if one was built.
      ToolTipText = check && m_Command.CaptionTrue != null ? m_Command.CaptionTrue : m_Command.Caption;
      if (DisplayStyle == ToolStripItemDisplayStyle.Image)
      {
        Image = check && m_ImageChecked != null ? m_ImageChecked : m_ImageUnchecked;
      }
      else if (DisplayStyle == ToolStripItemDisplayStyle.Text)
      {
        Text = ToolTipText;
      }
    }
  }
  public class AceToolStripEnumComboBox : ToolStripComboBox
  {
    #region member fields

    private IMziControl m_MziControl;
    private System.Reflection.PropertyInfo m_PropertyInfo;

    #endregion

    #region delegates

    private delegate void SetDelegate();

    #endregion 
 
    public AceToolStripEnumComboBox(IMziControl c, System.Reflection.PropertyInfo pi)
    {

      m_MziControl = c;
      m_PropertyInfo = pi;
      // DropDownList limits the choice to the EnumPair items added below, so the selection handler
      // can cast SelectedItem to EnumPair.
      ComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      ComboBox.SelectedIndexChanged += new EventHandler(ComboBox_SelectedIndexChanged);

      if (!pi.PropertyType.IsEnum)
        throw new AceException("Given property is not of type enum");

      // Adds one EnumPair per enum value, shown through EnumPair.ToString as the value's
      // description.
      foreach (object o in Enum.GetValues(pi.PropertyType))
      {
        string s = Reflection.GetEnumValueDescription(o);
        EnumPair p = new EnumPair(o, s);
        ComboBox.Items.Add(p);
      }

      // Called directly rather than through SetCurrentValue, which returns early while the combo
      // box is not yet created.
      SetCurrentValueMethod();

      m_MziControl.PropertyChanged += new EventHandler(m_MziControl_PropertiesChanged);
    }

    private void ComboBox_SelectedIndexChanged(object sender, EventArgs e)
    {
      object o = (ComboBox.SelectedItem as EnumPair).Value1;

      // Writes only when the value differs, so a selection made by SetCurrentValueMethod after a
      // property change does not set the property again.
      if (!m_PropertyInfo.GetValue(m_MziControl, null).Equals(o))
      {
        m_PropertyInfo.SetValue(m_MziControl, o, null);
      }
    }

    private void m_MziControl_PropertiesChanged(object sender, System.EventArgs e)
    {
      SetCurrentValue();
    }

    private void SetCurrentValue()
    {
      // Waits until the combo box has been created, since Invoke needs its window. Invoke then
      // runs the refresh on the control's own thread, even when PropertyChanged was raised on
      // another thread.
      if (ComboBox == null || !ComboBox.Created)
        return;

      SetDelegate del = new SetDelegate(SetCurrentValueMethod);
      ComboBox.Invoke(del);
    }
    private void SetCurrentValueMethod()
    {
      if (ComboBox == null)
        return;

      object o = m_PropertyInfo.GetValue(m_MziControl, null);
      // Selects the first item whose enum value equals the property; if none matches, the previous
      // selection stays.
      foreach (EnumPair ep in ComboBox.Items)
      {
        if (ep.Value1.Equals(o))
        {
          ComboBox.SelectedItem = ep;
          return;
        }
      }
    }

    #region EnumPair class

    /// <summary>
    /// Pairs an enum value (Value1) with its display string (Value2); ToString supplies the text
    /// the combo box shows.
    /// </summary>
    public class EnumPair
    {
      public readonly object Value1;
      public readonly string Value2;

      public EnumPair(object o, string s)
      {
        Value1 = o;
        Value2 = s;
      }

      public override string ToString()
      {
        return Value2.ToString();
      }
    }

    #endregion

  }

  /// <summary>
  /// Represents a toolstripbutton that shows a dropdown menu of the values of an enum property;
  /// choosing one of them sets the associated property
  /// </summary>
  public class AceToolStripEnumDropDownButton : ToolStripDropDownButton
  {
    #region member fields

    protected IMziControl m_MziControl;
    protected System.Reflection.PropertyInfo m_PropertyInfo;

    #endregion


    public AceToolStripEnumDropDownButton(IMziControl c, System.Reflection.PropertyInfo pi)
    {
      m_MziControl = c;
      m_PropertyInfo = pi;
      if (!pi.PropertyType.IsEnum)
        throw new AceException("Given property is not of type enum");

      DisplayStyle = ToolStripItemDisplayStyle.Image;
      foreach (object o in Enum.GetValues(pi.PropertyType))
      {
        ToolStripMenuItem mi = new ToolStripMenuItem();
        mi.Text = GetEnumValueDisplayName(o);
        // Values without an EnumDisplayNameAttribute get an empty name and are left out of the
        // menu.
        if (mi.Text == string.Empty)
          continue;

        mi.Image = Reflection.GetEnumValueImage(o);
        mi.ImageScaling = ToolStripItemImageScaling.None;
        // The item's Name keeps the enum member name so menuItem_Click can turn it back into the
        // value with Enum.Parse.
        mi.Name = o.ToString();
        mi.ToolTipText = Reflection.GetEnumValueDescription(o);
        mi.Click += new EventHandler(menuItem_Click);

        DropDownItems.Add(mi);
      }

      SetCurrentValue();

      m_MziControl.PropertyChanged += new EventHandler(m_MziControl_PropertyChanged);
    }
    protected string GetEnumValueDisplayName(object val)
    {
        Type enumType = val.GetType();
        // Reads the attribute from the enum's field for this value's name; returns an empty string
        // when the field has none.
        object[] enumDispAtts = enumType.GetField(Enum.GetName(enumType, val)).GetCustomAttributes(typeof(EnumDisplayNameAttribute), false);

        if (enumDispAtts == null || enumDispAtts.Length == 0)
            return string.Empty;

        return (enumDispAtts[0] as EnumDisplayNameAttribute).EnumDisplayName;
    }
    /// <summary>
    /// Virtual so the text subclass can also refresh its label; this version shows only the value's
    /// image.
    /// </summary>
    protected virtual void SetCurrentValue()
    {
      object o = m_PropertyInfo.GetValue(m_MziControl, null);
      Image = Reflection.GetEnumValueImage(o);
    }
    private void m_MziControl_PropertyChanged(object sender, EventArgs e)
    {
      SetCurrentValue();
    }
    private void menuItem_Click(object sender, EventArgs e)
    {
      ToolStripDropDownItem mi = sender as ToolStripDropDownItem;
      object o = Enum.Parse(m_PropertyInfo.PropertyType, mi.Name);
      // Acts only when the choice differs from the current value. The button image is set from the
      // clicked item before SetValue, and the text changes only in ImageAndText style.
      if (!m_PropertyInfo.GetValue(m_MziControl, null).Equals(o))
      {
        Image = mi.Image;
        m_PropertyInfo.SetValue(m_MziControl, o, null);

        if (DisplayStyle == ToolStripItemDisplayStyle.ImageAndText)
          Text = GetEnumValueDisplayName(o);
      }
    }
  }
  public class AceToolStripEnumDropDownButtonText : AceToolStripEnumDropDownButton
  {
    public AceToolStripEnumDropDownButtonText(IMziControl c, System.Reflection.PropertyInfo pi)
        : base(c, pi)
    {
      DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
    }

    /// <summary>
    /// This override also runs from the base constructor, before DisplayStyle becomes ImageAndText,
    /// so the initial label is set there; afterwards it keeps the label in step with property
    /// changes.
    /// </summary>
    protected override void SetCurrentValue()
    {
      base.SetCurrentValue();
      object o = m_PropertyInfo.GetValue(m_MziControl, null);
      Text = GetEnumValueDisplayName(o);
    }
  }
}
