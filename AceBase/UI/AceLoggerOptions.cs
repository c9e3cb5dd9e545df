using System;
using System.ComponentModel;
using System.Diagnostics;
using Lanralin;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// The client's log level, and the level it goes back to at RestoreVerbosityTime after the logger
    /// dialog raised it for a while (DateTime.MinValue: no restore pending).
    /// </summary>
    [SaveAsElement]
    [AceObjectImage("Solvelin.Ace.UI.Resources.log.png;Mzi")]
    public class AceLoggerOptions : MziObjectNoId
    {
        private SourceLevels m_FileVerbosity = SourceLevels.Information;

        [Saveable]
        [GlobalizedCategory("Properties")]
        [GlobalizedDisplayName("רמת כתיבה ללוג")]
        [DefaultValue(SourceLevels.Information)]
        public SourceLevels FileVerbosity
        {
            get { return m_FileVerbosity; }
            set
            {
                if (m_FileVerbosity == value)
                    return;
                m_FileVerbosity = value;
                OnPropertyChanged();
            }
        }

        [Saveable]
        [Browsable(false)]
        [DefaultValue(SourceLevels.Information)]
        public SourceLevels RestoreVerbosity { get; set; } = SourceLevels.Information;

        [Browsable(false)]
        public DateTime RestoreVerbosityTime { get; set; } = DateTime.MinValue;

        /// <summary>RestoreVerbosityTime as it is saved (round-trip format, empty for none).</summary>
        [Saveable]
        [Browsable(false)]
        [DefaultValue("")]
        public string RestoreVerbosityTimeString
        {
            get { return RestoreVerbosityTime == DateTime.MinValue ? "" : RestoreVerbosityTime.ToString("o"); }
            set
            {
                DateTime t;
                RestoreVerbosityTime = DateTime.TryParse(value, null, System.Globalization.DateTimeStyles.RoundtripKind, out t) ? t : DateTime.MinValue;
            }
        }

        public override string ToString()
        {
            return Util.Locale.GetString("כתיבה ללוג");
        }

        public override string Caption { get { return ToString(); } set { } }
    }
}
