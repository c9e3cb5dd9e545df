/*
 * Exposes the requirements the checks read as read-only, application-scoped settings through one
 * shared instance, Default. Each property looks up its value by name in the settings store, which
 * falls back to the property's DefaultSettingValue attribute when the configuration has no entry
 * for it.
 */
namespace AceCheck.Properties
{
    /// <summary>
    /// The requirements the checks read; App.config holds the same values. 0 or "none" ignores a check.
    /// </summary>
    public sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that reads from several threads go through one locked
        /// store, and every caller shares it through Default.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// Application scope makes these values read-only at run time: there are no setters, and
        /// Save does not write them.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        public int Screens
        {
            // The indexer key must match the property name exactly, because a misspelled key
            // throws SettingsPropertyNotFoundException.
            get { return ((int)(this["Screens"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        public int Processor
        {
            get { return ((int)(this["Processor"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2000")]
        public int Memory
        {
            get { return ((int)(this["Memory"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("4.0")]
        public string DotNet
        {
            get { return ((string)(this["DotNet"])); }
        }

        /// <summary>
        /// This is a comma-separated list, and the default holds four entries.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Win10,Win8,Win7,WinXP")]
        public string OS
        {
            get { return ((string)(this["OS"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string Internet
        {
            get { return ((string)(this["Internet"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string Admin
        {
            get { return ((string)(this["Admin"])); }
        }
    }
}
