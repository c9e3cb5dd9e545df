using System.Configuration;

namespace Lanralin.Core.Properties
{
    /// <summary>
    /// The K300 provider's settings: the applicationSettings section Lanralin.Core.Properties.K300Provider
    /// of core.exe.config, which the provider reads by its keys (README, "Settings").
    /// </summary>
    internal sealed class K300Provider : ApplicationSettingsBase
    {
        private static readonly K300Provider defaultInstance = (K300Provider)Synchronized(new K300Provider());

        public static K300Provider Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// "host:port" of the exchange's feed.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string TaseIPAndPort
        {
            get { return (string)this["TaseIPAndPort"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string TaseUser
        {
            get { return (string)this["TaseUser"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string TasePassword
        {
            get { return (string)this["TasePassword"]; }
        }
    }
}
