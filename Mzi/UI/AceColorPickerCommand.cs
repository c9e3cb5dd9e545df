/*
 * Stores a chosen color and an "auto" color for a command built on AceSimpleCommand. Both
 * constructors hand caption, image, target object and method name to the base, then assign Color
 * before AutoColor. Setting Color to a new value replaces the inherited Parameters with a
 * one-element array holding that color and raises ColorChanged.
 */
using System;
using Lanralin;
using Solvelin.Ace;
using Solvelin.Ace.Util;
using System.Drawing;

namespace Solvelin.Ace.UI
{
  /// <summary>
  /// This command show a color picker and executes a method when picking is done
  /// </summary>
  public class AceColorPickerCommand : AceSimpleCommand
  {
    private Color m_AutoColor = System.Drawing.Color.Empty;
    private Color m_Color = System.Drawing.Color.Empty;

    public AceColorPickerCommand(string caption, System.Drawing.Image image, Color autoColor, Color color, object obj, string methodName)
      : base (caption, image, obj, methodName)
    {
      // Goes through the setter so that Parameters gets the initial color; passing Color.Empty
      // matches the field's starting value, so the setter returns early and neither Parameters nor
      // ColorChanged is touched.
      this.Color = color;
      this.AutoColor = autoColor;
    }

    public AceColorPickerCommand(string caption, string imageString, Color autoColor, Color color, object obj, string methodName)
      : base(caption, imageString, obj, methodName, null)
    {
      this.Color = color;
      this.AutoColor = autoColor;
    }

    public Color AutoColor
    {
      get { return m_AutoColor; }
      set
      {
        if (m_AutoColor == value)
          return;
        m_AutoColor = value;
      }
    }

    public Color Color
    {
      get { return m_Color; }
      set
      {
        if (m_Color == value)
          return;
        m_Color = value;
        // Parameters always holds exactly the current color, so it is rebuilt on every real
        // change.
        Parameters = new object[] { m_Color };
        if (this.ColorChanged != null)
          ColorChanged(this, EventArgs.Empty);
      }
    }

    public event EventHandler ColorChanged;
  }
}
