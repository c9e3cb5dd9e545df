/*
 * Holds saveable spreadsheet export settings shown in a property grid, with setters that enforce
 * ranges and keep related flags consistent. Out-of-range or malformed values are ignored silently
 * or with a log entry rather than raising an error, so the previous value stays.
 */
using Solvelin.Ace.Util;
using System;
using System.ComponentModel;
using System.Drawing.Design;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Solvelin.Ace.UI
{
  [AceObjectImage("Solvelin.Ace.UI.Resources.log.png;Mzi")]
  [SaveAsElement]
  public class SpreadOptions : MziObjectNoId
  {
    [GlobalizedCategory("Properties")]
    [GlobalizedDisplayName("ספריה לשמירת קבצי אקסל")]
    [Saveable]
    public string XlsFileFolder
    {
      // Defaults to an AceExcel folder under the user's Personal folder and creates the folder on
      // every read if it is missing; a failed creation is logged and the path is still returned.
      get
      {
        if (this.m_XlsFileFolder == null)
        {
          this.m_XlsFileFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "AceExcel");
        }
        if (!Directory.Exists(this.m_XlsFileFolder))
        {
          try
          {
            Directory.CreateDirectory(this.m_XlsFileFolder);
            Lanralin.Logger.WriteInfo("Create new folder: " + m_XlsFileFolder, Array.Empty<object>());
          }
          catch
          {
            Lanralin.Logger.WriteInfo("fail to create folder: " + m_XlsFileFolder, Array.Empty<object>());
          }
        }
        return this.m_XlsFileFolder;
      }
      set
      {
        this.m_XlsFileFolder = value;
      }
    }

    private bool m_CopySpreadFileToLayout = true;

    [GlobalizedCategory("Properties")]
    [GlobalizedDisplayName("שמור העתק לפרישה")]
    [Saveable]
    [DefaultValue(true)]
    public bool CopySpreadFileToLayout
    {
      get
      {
        return this.m_CopySpreadFileToLayout;
      }
      set
      {
        this.m_CopySpreadFileToLayout = value;
      }
    }

    private string m_DefaultActiveItem = "629014";

    [GlobalizedCategory("Properties")]
    [GlobalizedDisplayName("נייר ערך ברירת מחדל")]
    [Saveable]
    [DefaultValue("Solvelin:629014")]
    public string DefaultActiveItem
    {
      get
      {
        return this.m_DefaultActiveItem;
      }
      set
      {
        if ((value == this.m_DefaultActiveItem))
        {
          return;
        }
        this.m_DefaultActiveItem = value;
      }
    }

    private bool m_CheckExcelFileBeforeOpen = true;

    [GlobalizedCategory("Properties")]
    [GlobalizedDisplayName("בדוק קבצי אקסל לפני פתיחה")]
    [Saveable]
    [DefaultValue("true")]
    public bool CheckExcelFileBeforeOpen
    {
      get
      {
        return this.m_CheckExcelFileBeforeOpen;
      }
      set
      {
        // Turning the check off also turns conversion off, since conversion requires the check;
        // the two setters call each other only when states conflict, so the recursion ends after
        // one step.
        this.m_CheckExcelFileBeforeOpen = value;
        if ((!this.m_CheckExcelFileBeforeOpen && this.m_ConvertM2kFormulas))
        {
          this.ConvertM2kFormulas = false;
        }
      }
    }

    private bool m_ConvertM2kFormulas = true;

    [GlobalizedCategory("Properties")]
    [GlobalizedDisplayName("הרץ תוכנית להמרת קבצים")]
    [Saveable]
    [DefaultValue("true")]
    public bool ConvertM2kFormulas
    {
      get
      {
        return this.m_ConvertM2kFormulas;
      }
      set
      {
        // Turning conversion on forces the check on, keeping the rule that conversion never runs
        // without checking.
        this.m_ConvertM2kFormulas = value;
        if ((this.m_ConvertM2kFormulas && !this.m_CheckExcelFileBeforeOpen))
        {
          this.CheckExcelFileBeforeOpen = true;
        }
      }
    }

    private int m_ExportValuesTimeout = 20;

    [GlobalizedCategory("Properties")]
    [GlobalizedDisplayName("זמן המתנה מקסימלי ליצוא תמונת מצב בשניות")]
    [Saveable]
    [DefaultValue(20)]
    public int ExportValuesTimeout
    {
      get
      {
        return this.m_ExportValuesTimeout;
      }
      set
      {
        // Values outside 5..3600 seconds are dropped and the previous timeout remains.
        if ((value < 5 || value > 3600))
        {
          return;
        }
        this.m_ExportValuesTimeout = value;
      }
    }

    private string m_ExportCapsMatch = @"\|";

    public string ExportCapsMatch
    {
      get
      {
        return this.m_ExportCapsMatch;
      }
    }

    private string m_ExportCapsReplace = " ";

    public string ExportCapsReplace
    {
      get
      {
        return this.m_ExportCapsReplace;
      }
    }

    [GlobalizedCategory("Properties")]
    [GlobalizedDisplayName("החלפת כותרות ביצוא תמונת מצב")]
    [Saveable]
    [DefaultValue(@"\|:: ")]
    public string ExportCapsRegex
    {
      // Combined form "match::replace"; with the defaults this gives "\|:: ", i.e. replace "|" by
      // a space.
      get
      {
        return (this.m_ExportCapsMatch + ("::" + this.m_ExportCapsReplace));
      }
      set
      {
        if ((value == null))
        {
          return;
        }
        // A value without "::" is ignored; the text before it becomes the pattern and the text
        // after it the replacement.
        if ((value != (Lanralin.rx)"::"))
        {
          return;
        }
        string pre = Lanralin.rx.Pre;
        string post = Lanralin.rx.Post;
        try
        {
          // Matching against an empty string is only a way to compile the pattern; an
          // ArgumentException means it is not a valid regex and both parts are kept unchanged.
          Regex.Match("", pre);
        }
        catch (ArgumentException)
        {
          Lanralin.AceLogger.WriteError("SpreadOptions.ExportCapsRegex: {0} is an invalid regex - ignoring ({1})", new object[]
          {
                    pre,
                    value
          });
          return;
        }
        this.m_ExportCapsMatch = pre;
        this.m_ExportCapsReplace = post;
      }
    }

    [Saveable]
    [DefaultValue(0)]
    public int NicDuration
    {
      get
      {
        return this.m_NicDuration;
      }
      set
      {
        // Accepts 0..60000; anything else is ignored.
        if ((value < 0 || value > 60000))
        {
          return;
        }
        this.m_NicDuration = value;
      }
    }

    private int m_NicDuration;

    private int m_SpreadRequestsCount = 1000;

    [Saveable]
    [DefaultValue(1000)]
    public int SpreadRequestsCount
    {
      get
      {
        return this.m_SpreadRequestsCount;
      }
      set
      {
        this.m_SpreadRequestsCount = value;
      }
    }

    private string m_XlsFileFolder;

    public override string ToString()
    {
      return Locale.GetString("גליון אלקטרוני");
    }

    /// <summary>
    /// The caption is always the localized ToString text; assignments are discarded.
    /// </summary>
    public override string Caption
    {
      get
      {
        return this.ToString();
      }
      set
      {
      }
    }
  }
}
