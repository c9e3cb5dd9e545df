/*
 * Typed read-only accessors over the add-in's application-scoped settings, each read by name
 * through the base class indexer and cast to its declared type.
 */
namespace JalnoVan.Properties
{
    /// <summary>
    /// The add-in's settings; App.config (AceExcelAddIn.dll.config) holds the same defaults.
    /// WebProxyMode: none, default, network or empty (the proxy with the default credentials).
    /// </summary>
    public sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the one shared instance so its values can be read from several
        /// threads at once.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// An empty string is the default here, as it is for FileVerbosity.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string WebProxyMode
        {
            get { return ((string)(this["WebProxyMode"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ThreadMode
        {
            get { return ((bool)(this["ThreadMode"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string FileVerbosity
        {
            get { return ((string)(this["FileVerbosity"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("500")]
        public int DataInterval
        {
            // AceRTDServer.ServerStart uses this as both the due time and the period, in
            // milliseconds, of its update timer, so the default of 500 checks topics for changes
            // twice a second.
            get { return ((int)(this["DataInterval"])); }
        }
    }
}
