/*
 * Holds auto-save settings: save day, start and end time, interval, time-based file naming, target
 * folder and file type. Each setter ignores an assignment equal to the stored field; otherwise it
 * stores the value and calls OnOptionsChanged, which forwards to AutoSaveUser when one is
 * attached. The StartTime, EndTime and Interval getters report DateTime.MinValue or TimeSpan.Zero
 * as null.
 */
using System;
using System.ComponentModel;

using Lanralin.Core;
using Solvelin.Ace.Util;
using Solvelin.Ace.UI;
using fastJSON;

namespace Solvelin.Ace
{
    [SaveAsElement]
	public class AutoSaveOptions : MziObjectNoId
	{
        private AutoSaveDay m_SaveDay;
        private DateTime? m_StartTime;
        private DateTime? m_EndTime;
        private TimeSpan? m_Interval;
        private bool m_TimeFileName;
        private string m_AutoSaveFolder;
        /// <summary>
        /// Starts as "Csv", so the getter returns a file type even if the setter never runs.
        /// </summary>
        private string m_DefaultFileType = "Csv";

        public AutoSaveOptions()
        {
        }

        /// <summary>
        /// Receives OnOptionChanged after each effective setting change; while it is null, changes
        /// are stored without any notification.
        /// </summary>
        public IAutoSaveOptionsUser AutoSaveUser { get; set; }

        [GlobalizedDisplayName("שמירה אוטומטית יום שמירה")]
        [GlobalizedCategory("Properties")]
        [Saveable]
        [DefaultValue(AutoSaveDay.None)]
        public AutoSaveDay SaveDay
        {
            get { return m_SaveDay; }
            set
            {
                // The early return keeps the listener from being notified when the same value is
                // assigned again.
                if (m_SaveDay == value)
                    return;

                m_SaveDay = value;
                OnOptionsChanged();
            }
        }

        [GlobalizedDisplayName("שמירה אוטומטית זמן התחלה")]
        [GlobalizedCategory("Properties")]
        [Saveable]
        [DefaultValue(null)]
        public DateTime? StartTime
        {
            get
            {
                var ret = m_StartTime;
                // A stored DateTime.MinValue reads as null, so callers see MinValue and null alike
                // as unset; a null field stays null because the lifted comparison with MinValue is
                // false.
                if (ret == DateTime.MinValue) ret = null;
                return ret;
            }
            set
            {
                // The guard compares the raw field, so going from null to DateTime.MinValue still
                // counts as a change and notifies, even though the getter returns null both times.
                if (m_StartTime == value)
                    return;

                m_StartTime = value;
                OnOptionsChanged();
            }
        }

        [GlobalizedDisplayName("שמירה אוטומטית זמן סיום")]
        [GlobalizedCategory("Properties")]
        [Saveable]
        [DefaultValue(null)]
        public DateTime? EndTime
        {
            get
            {
                var ret = m_EndTime;
                if (ret == DateTime.MinValue) ret = null;
                return ret;
            }
            set
            {
                if (m_EndTime == value)
                    return;

                m_EndTime = value;
                OnOptionsChanged();
            }
        }

        [GlobalizedDisplayName("שמירה אוטומטית תדירות")]
        [GlobalizedCategory("Properties")]
        [Saveable]
        [DefaultValue(null)]
        public TimeSpan? Interval
        {
            get
            {
                var ret = m_Interval;
                // A zero interval reads as null, so 00:00:00 and null both mean no interval.
                if (ret == TimeSpan.Zero) ret = null;
                return ret;
            }
            set
            {
                if (m_Interval == value)
                    return;

                m_Interval = value;
                OnOptionsChanged();
            }
        }

        [GlobalizedDisplayName("שם הקובץ לפי זמן")]
        [GlobalizedCategory("Properties")]
        [Saveable]
        [DefaultValue(false)]
        public bool TimeFileName
        {
            get { return m_TimeFileName; }
            set
            {
                if (m_TimeFileName == value)
                    return;

                m_TimeFileName = value;
                OnOptionsChanged();
            }
        }

        [GlobalizedDisplayName("מחיצת שמירה")]
        [GlobalizedCategory("Properties")]
        [Saveable]
        [DefaultValue(null)]
        public string AutoSaveFolder
        {
            get { return m_AutoSaveFolder; }
            set
            {
                if (m_AutoSaveFolder == value)
                    return;

                m_AutoSaveFolder = value;
                OnOptionsChanged();
            }
        }

        /// <summary>
        /// Csv | Xlsx
        /// </summary>
        [GlobalizedDisplayName("סוג קובץ")]
        [GlobalizedCategory("Properties")]
        [Saveable]
        [DefaultValue(null)]
        public string DefaultFileType
        {
            get { return m_DefaultFileType; }
            set
            {
                if (m_DefaultFileType == value)
                    return;
                // Null or empty input is dropped silently, so the file type can never be cleared
                // back to nothing.
                if (string.IsNullOrEmpty(value))
                    return;
                // Input that compares unequal to the Lanralin.rx pattern for Xlsx or Csv is
                // ignored, keeping the previous type.
                if (value != (Lanralin.rx)"^(Xlsx|Csv)$") return;

                m_DefaultFileType = value;
                OnOptionsChanged();
            }
        }
        #region MziObjectNoId members

		public override string ToString()
		{
            // Caption also returns this localized text, so both show the same label.
            return Util.Locale.GetString("שמירה אוטומטית");
        }

        public override string Caption
        {
            get { return ToString(); }
            // Assignments are discarded, so the caption stays the localized label.
            set { }
        }
        #endregion

        #region private methods
        private void OnOptionsChanged()
        {
            // Without a listener the change is only stored.
            if (AutoSaveUser != null)
            {
                AutoSaveUser.OnOptionChanged();
            }
        }
        #endregion
	}
}
