// The settings classes of core.exe, as the settings designer writes them: each property reads its
// section of core.exe.config (applicationSettings or userSettings), or the default below.
using System.Configuration;

namespace Lanralin.Core.Properties {

    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [SettingsProvider(typeof(ExeUserSettingsProvider))]
    internal sealed partial class Settings : ApplicationSettingsBase {
        /// <summary>
        /// Each class has one shared instance, and every read of Default returns it. Synchronized
        /// makes reads and writes of its values take a lock, so all threads share one copy of each
        /// user-scoped value.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(Synchronized(new Settings())));
        public static Settings Default { get { return defaultInstance; } }

        /// <summary>
        /// Application-scoped properties have only getters. The value is the entry in
        /// core.exe.config's applicationSettings, or the default text when that entry is absent.
        /// </summary>
        [ApplicationScopedSetting()]
        [DefaultSettingValue("False")]
        public bool AllowRss { get { return ((bool)(this["AllowRss"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("")]
        public string AppDataFolder { get { return ((string)(this["AppDataFolder"])); } }

        /// <summary>
        /// The default text is converted to the property's type, so "1000" becomes the int 1000.
        /// The getter's cast must name that same type, because unboxing a boxed int as any other
        /// type throws.
        /// </summary>
        [ApplicationScopedSetting()]
        [DefaultSettingValue("1000")]
        public int BondFieldsValDur { get { return ((int)(this["BondFieldsValDur"])); } }

        /// <summary>
        /// No int here has a range check, so zero or a negative value in the config reaches the
        /// caller unchanged.
        /// </summary>
        [ApplicationScopedSetting()]
        [DefaultSettingValue("3600")]
        public int CheckMemoryInterval { get { return ((int)(this["CheckMemoryInterval"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("")]
        public string ClientDown { get { return ((string)(this["ClientDown"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("1")]
        public int ClusterIdSeed { get { return ((int)(this["ClusterIdSeed"])); } }

        /// <summary>
        /// User-scoped properties also have setters. An assignment changes the value held by the
        /// shared Default instance for the rest of the process, and it is written to a file only if
        /// Save is called.
        /// </summary>
        [UserScopedSetting()]
        [DefaultSettingValue("Normal")]
        public string CoreMode { get { return ((string)(this["CoreMode"])); } set { this["CoreMode"] = value; } }

        /// <summary>
        /// Debug is a settable user-scoped string, separate from DebugMode below, an
        /// application-scoped bool that cannot be set at run time.
        /// </summary>
        [UserScopedSetting()]
        [DefaultSettingValue("")]
        public string Debug { get { return ((string)(this["Debug"])); } set { this["Debug"] = value; } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("False")]
        public bool DebugMode { get { return ((bool)(this["DebugMode"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("False")]
        public bool DebugUdfCalc { get { return ((bool)(this["DebugUdfCalc"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("False")]
        public bool DisplayMessageBoxOnError { get { return ((bool)(this["DisplayMessageBoxOnError"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("False")]
        public bool ExtraLogVerbosity { get { return ((bool)(this["ExtraLogVerbosity"])); } }

        /// <summary>
        /// The default False is what makes ExeUserSettingsProvider look for this value in
        /// core.exe.config's userSettings. A stored value equal to the default is treated as unset.
        /// </summary>
        [UserScopedSetting()]
        [DefaultSettingValue("False")]
        public bool FieldsStats { get { return ((bool)(this["FieldsStats"])); } set { this["FieldsStats"] = value; } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("30")]
        public int FileCleanupDays { get { return ((int)(this["FileCleanupDays"])); } }

        /// <summary>
        /// The default is the text *.log. Because the property is a string, any text in the config
        /// is accepted as it is.
        /// </summary>
        [ApplicationScopedSetting()]
        [DefaultSettingValue("*.log")]
        public string FileCleanupNames { get { return ((string)(this["FileCleanupNames"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("False")]
        public bool FileCleanupSubdirectories { get { return ((bool)(this["FileCleanupSubdirectories"])); } }

        /// <summary>
        /// FileVerbosity is user-scoped and settable, while ScreenVerbosity further down is
        /// application-scoped and read-only. Both hold plain text that no enum checks.
        /// </summary>
        [UserScopedSetting()]
        [DefaultSettingValue("Information")]
        public string FileVerbosity { get { return ((string)(this["FileVerbosity"])); } set { this["FileVerbosity"] = value; } }

        /// <summary>
        /// The text given to the indexer must match the property's name, because the value is
        /// looked up by that exact name.
        /// </summary>
        [ApplicationScopedSetting()]
        [DefaultSettingValue("1000")]
        public int FilterdClusterSlowMSeconds { get { return ((int)(this["FilterdClusterSlowMSeconds"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("")]
        public string HttpCORS { get { return ((string)(this["HttpCORS"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("")]
        public string HttpServerAddress { get { return ((string)(this["HttpServerAddress"])); } }

        /// <summary>
        /// The default is None. ExeUserSettingsProvider replaces it with core.exe.config's
        /// userSettings value when that section holds one, so a HubMode set in that file is seen
        /// even when no per-user value exists.
        /// </summary>
        [UserScopedSetting()]
        [DefaultSettingValue("None")]
        public string HubMode { get { return ((string)(this["HubMode"])); } set { this["HubMode"] = value; } }

        /// <summary>
        /// The K300 feed's own address and credentials are not kept here but in the separate
        /// K300Provider settings class.
        /// </summary>
        [ApplicationScopedSetting()]
        [DefaultSettingValue("False")]
        public bool K300Enabled { get { return ((bool)(this["K300Enabled"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("False")]
        public bool M2kEnabled { get { return ((bool)(this["M2kEnabled"])); } }

        [UserScopedSetting()]
        [DefaultSettingValue("")]
        public string LanralinDownloadServer { get { return ((string)(this["LanralinDownloadServer"])); } set { this["LanralinDownloadServer"] = value; } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("Off")]
        public string LogDebugMem { get { return ((string)(this["LogDebugMem"])); } }

        /// <summary>
        /// MaxClustersCount defaults to ten times the default of MaxClustersForFilterWait. Nothing
        /// in this class ties the two together, so each is set on its own.
        /// </summary>
        [ApplicationScopedSetting()]
        [DefaultSettingValue("1000")]
        public int MaxClustersCount { get { return ((int)(this["MaxClustersCount"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("100")]
        public int MaxClustersForFilterWait { get { return ((int)(this["MaxClustersForFilterWait"])); } }

        /// <summary>
        /// Typed long, unlike the int limits around it, so the getter must unbox to long.
        /// </summary>
        [ApplicationScopedSetting()]
        [DefaultSettingValue("0")]
        public long MaxMemoryMB { get { return ((long)(this["MaxMemoryMB"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("10")]
        public int MaxUsers { get { return ((int)(this["MaxUsers"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("")]
        public string MutexName { get { return ((string)(this["MutexName"])); } }

        [UserScopedSetting()]
        [DefaultSettingValue("False")]
        public bool NoUserData { get { return ((bool)(this["NoUserData"])); } set { this["NoUserData"] = value; } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("False")]
        public bool NullIsEmpty { get { return ((bool)(this["NullIsEmpty"])); } }

        /// <summary>
        /// RenameType defaults to the text EveryDay. No enum checks it here, so a misspelt value
        /// loads as it is.
        /// </summary>
        [ApplicationScopedSetting()]
        [DefaultSettingValue("EveryDay")]
        public string RenameType { get { return ((string)(this["RenameType"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("")]
        public string ResetCache { get { return ((string)(this["ResetCache"])); } }

        /// <summary>
        /// RestoreFileVerbosity and RestoreFileVerbosityTime are settable strings, both empty by
        /// default; this class sets no format for either.
        /// </summary>
        [UserScopedSetting()]
        [DefaultSettingValue("")]
        public string RestoreFileVerbosity { get { return ((string)(this["RestoreFileVerbosity"])); } set { this["RestoreFileVerbosity"] = value; } }

        [UserScopedSetting()]
        [DefaultSettingValue("")]
        public string RestoreFileVerbosityTime { get { return ((string)(this["RestoreFileVerbosityTime"])); } set { this["RestoreFileVerbosityTime"] = value; } }

        [UserScopedSetting()]
        [DefaultSettingValue("")]
        public string RssUrl { get { return ((string)(this["RssUrl"])); } set { this["RssUrl"] = value; } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("Information")]
        public string ScreenVerbosity { get { return ((string)(this["ScreenVerbosity"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("False")]
        public bool TbcBufEnable { get { return ((bool)(this["TbcBufEnable"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("")]
        public string TokenPassKey { get { return ((string)(this["TokenPassKey"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("")]
        public string UseUdfCacheOnLogin { get { return ((string)(this["UseUdfCacheOnLogin"])); } }
    }

    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class WCFService : ApplicationSettingsBase {
        /// <summary>
        /// WCFService names no SettingsProvider, so it uses the standard LocalFileSettingsProvider.
        /// All its properties are application-scoped, so every value comes from its
        /// applicationSettings section or from these defaults.
        /// </summary>
        private static WCFService defaultInstance = ((WCFService)(Synchronized(new WCFService())));
        public static WCFService Default { get { return defaultInstance; } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("True")]
        public bool allowHTTP { get { return ((bool)(this["allowHTTP"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("False")]
        public bool EnableDebug { get { return ((bool)(this["EnableDebug"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("False")]
        public bool EnableInspection { get { return ((bool)(this["EnableInspection"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("4071")]
        public int httpPort { get { return ((int)(this["httpPort"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("False")]
        public bool SSL { get { return ((bool)(this["SSL"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("4070")]
        public int tcpPort { get { return ((int)(this["tcpPort"])); } }
    }

    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class HubServer : ApplicationSettingsBase {
        /// <summary>
        /// HubServer, HubClient, Yahoo, Google and Indx follow the same pattern as WCFService: a
        /// shared synchronized Default and read-only values from their own sections.
        /// </summary>
        private static HubServer defaultInstance = ((HubServer)(Synchronized(new HubServer())));
        public static HubServer Default { get { return defaultInstance; } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("60")]
        public int DisconnectDelay { get { return ((int)(this["DisconnectDelay"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("100")]
        public int HubListenBacklog { get { return ((int)(this["HubListenBacklog"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("")]
        public string HubListenerPrefix { get { return ((string)(this["HubListenerPrefix"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("133")]
        public int HubListenPort { get { return ((int)(this["HubListenPort"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("120")]
        public int NoDisconnectOnStart { get { return ((int)(this["NoDisconnectOnStart"])); } }
    }

    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class HubClient : ApplicationSettingsBase {
        private static HubClient defaultInstance = ((HubClient)(Synchronized(new HubClient())));
        public static HubClient Default { get { return defaultInstance; } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("")]
        public string DownloadDir { get { return ((string)(this["DownloadDir"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("")]
        public string HttpURL { get { return ((string)(this["HttpURL"])); } }

        /// <summary>
        /// MaxKeepAliveFails is a count with default 3. Timeout and UpdatesTimeout below are
        /// separate ints, and the second defaults to twice the first.
        /// </summary>
        [ApplicationScopedSetting()]
        [DefaultSettingValue("3")]
        public int MaxKeepAliveFails { get { return ((int)(this["MaxKeepAliveFails"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("30000")]
        public int Timeout { get { return ((int)(this["Timeout"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("60000")]
        public int UpdatesTimeout { get { return ((int)(this["UpdatesTimeout"])); } }
    }

    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [SettingsProvider(typeof(ExeUserSettingsProvider))]
    internal sealed partial class Connection : ApplicationSettingsBase {
        /// <summary>
        /// Every Connection property is user-scoped and settable, and the class uses
        /// ExeUserSettingsProvider. So each one left at its empty default is filled from
        /// core.exe.config's userSettings section when that section holds it.
        /// </summary>
        private static Connection defaultInstance = ((Connection)(Synchronized(new Connection())));
        public static Connection Default { get { return defaultInstance; } }

        [UserScopedSetting()]
        [DefaultSettingValue("")]
        public string DealerUrl { get { return ((string)(this["DealerUrl"])); } set { this["DealerUrl"] = value; } }

        [UserScopedSetting()]
        [DefaultSettingValue("")]
        public string Password { get { return ((string)(this["Password"])); } set { this["Password"] = value; } }

        [UserScopedSetting()]
        [DefaultSettingValue("")]
        public string ProxyMode { get { return ((string)(this["ProxyMode"])); } set { this["ProxyMode"] = value; } }

        [UserScopedSetting()]
        [DefaultSettingValue("")]
        public string ProxyUrl { get { return ((string)(this["ProxyUrl"])); } set { this["ProxyUrl"] = value; } }

        [UserScopedSetting()]
        [DefaultSettingValue("")]
        public string UserName { get { return ((string)(this["UserName"])); } set { this["UserName"] = value; } }
    }

    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [SettingsProvider(typeof(ExeUserSettingsProvider))]
    internal sealed partial class Secure : ApplicationSettingsBase {
        /// <summary>
        /// Secure mixes scopes: ServerId and ServiceType are user-scoped and settable, and the rest
        /// are read-only.
        /// </summary>
        private static Secure defaultInstance = ((Secure)(Synchronized(new Secure())));
        public static Secure Default { get { return defaultInstance; } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("False")]
        public bool BackwardCompability { get { return ((bool)(this["BackwardCompability"])); } }

        /// <summary>
        /// A custom .NET date format: two-digit day and month, four-digit year, 24-hour time, and
        /// two fractional digits giving hundredths of a second.
        /// </summary>
        [ApplicationScopedSetting()]
        [DefaultSettingValue("dd/MM/yyyy HH:mm:ss.ff")]
        public string BackwardDateFormat { get { return ((string)(this["BackwardDateFormat"])); } }

        /// <summary>
        /// The default is the four-letter text NULL, not a null reference, so a check against null
        /// does not catch an unset DealerKey.
        /// </summary>
        [ApplicationScopedSetting()]
        [DefaultSettingValue("NULL")]
        public string DealerKey { get { return ((string)(this["DealerKey"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("")]
        public string Dealers { get { return ((string)(this["Dealers"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("False")]
        public bool IgnoreCheckIp { get { return ((bool)(this["IgnoreCheckIp"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("")]
        public string Redirections { get { return ((string)(this["Redirections"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("False")]
        public bool Secured { get { return ((bool)(this["Secured"])); } }

        /// <summary>
        /// ServerId starts empty and can be assigned while the process runs; Save would write it to
        /// the per-user file.
        /// </summary>
        [UserScopedSetting()]
        [DefaultSettingValue("")]
        public string ServerId { get { return ((string)(this["ServerId"])); } set { this["ServerId"] = value; } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("")]
        public string Services { get { return ((string)(this["Services"])); } }

        /// <summary>
        /// Defaults to the text core. Because it is user-scoped, it can be changed at run time and
        /// can be taken from userSettings through the provider.
        /// </summary>
        [UserScopedSetting()]
        [DefaultSettingValue("core")]
        public string ServiceType { get { return ((string)(this["ServiceType"])); } set { this["ServiceType"] = value; } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("")]
        public string TokenDateFormat { get { return ((string)(this["TokenDateFormat"])); } }
    }

    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Yahoo : ApplicationSettingsBase {
        private static Yahoo defaultInstance = ((Yahoo)(Synchronized(new Yahoo())));
        public static Yahoo Default { get { return defaultInstance; } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("")]
        public string DownloadMode { get { return ((string)(this["DownloadMode"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("False")]
        public bool Enabled { get { return ((bool)(this["Enabled"])); } }

        /// <summary>
        /// Yahoo's MinimalTimer is a long while the FetchTimer of Google and Indx is an int, so
        /// each getter unboxes to its own type.
        /// </summary>
        [ApplicationScopedSetting()]
        [DefaultSettingValue("60000")]
        public long MinimalTimer { get { return ((long)(this["MinimalTimer"])); } }
    }

    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Google : ApplicationSettingsBase {
        private static Google defaultInstance = ((Google)(Synchronized(new Google())));
        public static Google Default { get { return defaultInstance; } }

        /// <summary>
        /// Google and Yahoo default to disabled, and Indx defaults to enabled.
        /// </summary>
        [ApplicationScopedSetting()]
        [DefaultSettingValue("False")]
        public bool Enabled { get { return ((bool)(this["Enabled"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("60000")]
        public int FetchTimer { get { return ((int)(this["FetchTimer"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("")]
        public string Url { get { return ((string)(this["Url"])); } }
    }

    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Indx : ApplicationSettingsBase {
        private static Indx defaultInstance = ((Indx)(Synchronized(new Indx())));
        public static Indx Default { get { return defaultInstance; } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("True")]
        public bool Enabled { get { return ((bool)(this["Enabled"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("10000")]
        public int FetchTimer { get { return ((int)(this["FetchTimer"])); } }

        [ApplicationScopedSetting()]
        [DefaultSettingValue("http://127.0.0.1:17400/")]
        public string Url { get { return ((string)(this["Url"])); } }
    }

    /// <summary>
    /// The provider of the classes with user-scoped settings. Mono's LocalFileSettingsProvider reads a
    /// user-scoped value of core.exe.config's userSettings and then puts the default in its place at
    /// the per-user levels, whose copy of the section holds no value: a setting that comes back at its
    /// default takes core.exe.config's value.
    /// </summary>
    internal class ExeUserSettingsProvider : LocalFileSettingsProvider {
        /// <summary>
        /// Takes the base provider's values and edits them. For each setting named in this group's
        /// userSettings section of core.exe.config, the file's text replaces any value still equal
        /// to the default. For example, if HubMode comes back as its default None while the section
        /// holds Server, Server is returned.
        /// </summary>
        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection) {
            // This call must come first: it builds the values for the collection's properties, and
            // the loop below only edits them.
            var values = base.GetPropertyValues(context, collection);
            // GroupName is the settings class's group, by default its full type name, so each
            // class reads only its own userSettings subsection. ClientSettingsSection is the type
            // that such a subsection loads as.
            var section = ConfigurationManager.GetSection("userSettings/" + context["GroupName"]) as ClientSettingsSection;
            // With no userSettings section for this group, or a section of another type, the base
            // values are returned unchanged.
            if (section == null)
                return values;
            // Only settings named in the section are visited; a property not listed there keeps
            // the base provider's value.
            foreach (SettingElement element in section.Settings) {
                var value = values[element.Name];
                // Three conditions must hold: the element names a property of this class, it has a
                // value element, and the current serialized form is exactly the default text. A
                // per-user value equal to the default cannot be told apart from an absent one, so
                // the file's value replaces it too. InnerText is trimmed to drop the whitespace
                // around the value in the file.
                if (value != null && element.Value.ValueXml != null && Equals(value.SerializedValue, value.Property.DefaultValue))
                    value.SerializedValue = element.Value.ValueXml.InnerText.Trim();
            }
            return values;
        }
    }
}
