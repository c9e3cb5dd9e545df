/*
 * Exposes one field (column) description for editing: getters read the FieldInfo and return empty
 * text when there is none, while the Format and Context setters go through the owning control
 * instead of changing the FieldInfo directly.
 */
using Lanralin.Core;
using System.Windows.Forms;

namespace Solvelin.Ace.UI
{
  public class FieldObjProperties
  {
    protected IFieldObjPropertiesControl m_Ctrl;
    protected FieldInfo m_Column;

    public FieldObjProperties(IFieldObjPropertiesControl ctrl, FieldInfo fi)
    {
      m_Ctrl = ctrl;
      m_Column = fi;
    }

    public string Symbol
    {
      get
      {
        if (m_Column == null)
        {
          return "";
        }
        return m_Column.FullSymbol;
      }
    }

    public string DataType
    {
      get
      {
        if (m_Column == null)
        {
          return string.Empty;
        }
        return m_Column.DataTypeString;
      }
    }

    public string Name
    {
      get
      {
        if (m_Column == null)
        {
          return string.Empty;
        }
        return m_Column.Name;
      }
    }

    public string Source
    {
      get
      {
        if (m_Column == null)
        {
          return string.Empty;
        }
        return m_Column.Source;
      }
    }

    public virtual string Format
    {
      get
      {
        // Empty when there is no column or the column has no formatter.
        if (m_Column == null || m_Column.Formatter == null)
        {
          return "";
        }
        return m_Column.Formatter.FormatString;
      }
      set
      {
        // Without a control the assignment is dropped; the column is passed on even if it is null.
        if (m_Ctrl == null)
        {
          return;
        }
        m_Ctrl.SetFormat(m_Column, value);
      }
    }

    public virtual string Context
    {
      get
      {
        if (m_Column == null || m_Column.Context == null)
        {
          return "";
        }
        return m_Column.GetContextString();
      }
      // Same routing as Format: the control applies the context string to the column.
      set
      {
        if (m_Ctrl == null)
        {
          return;
        }
        m_Ctrl.SetContext(m_Column, value);
      }
    }

    public override string ToString()
    {
      // Shows the field symbol wherever this object is displayed as text.
      return this.Symbol;
    }
  }
}
