using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using Lanralin;
using Microsoft.Win32;

namespace FensaVio
{
    /// <summary>
    /// Small helpers shared by the client, the core and the providers.
    /// </summary>
    public static class Misc
    {
        // ---------------- application settings

        // The program's .config, read as ConfigurationManager.GetSection reads it: under Mono, once the program uses
        // System.Web (HttpUtility), its configuration system takes over GetSection, which then throws
        // NotImplementedException for a settings section.
        static readonly Lazy<Configuration> m_Config = new Lazy<Configuration>(() => ConfigurationManager.OpenMappedExeConfiguration(
            new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile }, ConfigurationUserLevel.None));

        /// <summary>
        /// The value of a setting of an applicationSettings or userSettings section of the program's
        /// .config, e.g. ("applicationSettings/Lanralin.Core.Properties.Settings", "MaxUsers", "").
        /// </summary>
        public static string GetAppConfigString(string section, string key, string defaultValue)
        {
            try
            {
                SettingElement el;
                lock (m_Config)
                {
                    var cs = m_Config.Value.GetSection(section) as ClientSettingsSection;
                    el = cs == null ? null : cs.Settings.Get(key);
                }
                if (el != null && el.Value != null && el.Value.ValueXml != null)
                    return el.Value.ValueXml.InnerText;
            }
            catch (ConfigurationErrorsException ex)
            {
                Logger.WriteException(ex, "bad config section " + section);
            }
            return defaultValue;
        }

        public static int GetAppConfigInt(string section, string key, int defaultValue)
        {
            int v;
            return int.TryParse(GetAppConfigString(section, key, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : defaultValue;
        }

        public static bool GetAppConfigBool(string section, string key, bool defaultValue)
        {
            bool v;
            return bool.TryParse(GetAppConfigString(section, key, null), out v) ? v : defaultValue;
        }

        // ---------------- files

        public static string GetApplicationDirectory()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Loads an XML file; a missing or bad file gives null (or throws when throwOnError).
        /// </summary>
        public static XmlDocument ReadFromFile(string fileName, bool throwOnError)
        {
            try
            {
                var doc = new XmlDocument();
                doc.Load(fileName);
                return doc;
            }
            catch (Exception ex)
            {
                if (throwOnError)
                    throw;
                Logger.WriteException(ex, "fail to read XML file " + fileName);
                return null;
            }
        }

        /// <summary>
        /// UTF-8 unless the file has another byte order mark.
        /// </summary>
        public static string ReadTextFile(string fileName)
        {
            return File.ReadAllText(fileName, Encoding.UTF8);
        }

        public static void WriteTextFile(string fileName, string text)
        {
            File.WriteAllText(fileName, text, Encoding.UTF8);
        }

        /// <summary>
        /// A path in dir named prefix + number + extension that no file has yet.
        /// </summary>
        public static string GetUniqueFile(string dir, string prefix, string extension)
        {
            for (int i = 1; ; i++)
            {
                string path = Path.Combine(dir, prefix + i + extension);
                if (!File.Exists(path))
                    return path;
            }
        }

        /// <summary>
        /// Copies the tree of src into dest; files that dest already has are kept.
        /// </summary>
        public static void RecursiveCopy(string src, string dest)
        {
            Directory.CreateDirectory(dest);
            foreach (string f in Directory.GetFiles(src))
            {
                string target = Path.Combine(dest, Path.GetFileName(f));
                if (!File.Exists(target))
                    File.Copy(f, target);
            }
            foreach (string d in Directory.GetDirectories(src))
                RecursiveCopy(d, Path.Combine(dest, Path.GetFileName(d)));
        }

        /// <summary>
        /// Extracts into targetDir (without the entries' folders) the entries whose name matches one
        /// of the whiteList patterns (all entries when whiteList is null). The password "none" means
        /// none. With a signFile the archive must first pass Security.VerifyZip.
        /// </summary>
        public static bool ExtractZip(string zipFile, string password, string targetDir, string signFile, IEnumerable<string> whiteList, bool allowSelfSign)
        {
            if (password == "none" || password == "")
                password = null;
            try
            {
                string err;
                if (signFile != null && !Lanralin.Utils.Security.VerifyZip(zipFile, signFile, out err, allowSelfSign, password))
                {
                    Logger.WriteError("ExtractZip: {0} failed verification: {1}", zipFile, err);
                    return false;
                }
                Directory.CreateDirectory(targetDir);
                using (var zip = new ZipFile(zipFile))
                {
                    zip.Password = password;
                    foreach (ZipEntry entry in zip)
                    {
                        if (!entry.IsFile)
                            continue;
                        if (whiteList != null && !whiteList.Any(p => Regex.IsMatch(entry.Name, p, RegexOptions.IgnoreCase)))
                            continue;
                        string target = Path.Combine(targetDir, Path.GetFileName(entry.Name));
                        using (Stream input = zip.GetInputStream(entry))
                        using (Stream output = File.Create(target))
                            input.CopyTo(output);
                        File.SetLastWriteTime(target, entry.DateTime);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteException(ex, "ExtractZip: fail to extract " + zipFile);
                return false;
            }
        }

        // ---------------- programs

        /// <summary>
        /// Starts a program (after Security checked its signature), a document or a URL; null when
        /// it was refused or failed. external: signed by a known third party rather than by us.
        /// </summary>
        public static Process RunProcess(string file, bool external = false)
        {
            string err;
            return Started(Lanralin.Utils.Security.RunProcess(file, out err, external), file, err);
        }

        public static Process RunProcess(string file, string args, bool external = false)
        {
            string err;
            return Started(Lanralin.Utils.Security.RunProcess(file, args, out err, external), file, err);
        }

        public static Process RunProcess(ProcessStartInfo psi, bool external = false)
        {
            string err;
            return Started(Lanralin.Utils.Security.RunProcess(psi, out err, external), psi.FileName, err);
        }

        static Process Started(Process p, string file, string err)
        {
            if (p == null && err != null)
                Logger.WriteError("RunProcess {0} refused: {1}", file, err);
            return p;
        }

        /// <summary>
        /// Runs a program, without a window unless showWindow; with wait, returns its exit code,
        /// else 0 once it started. Throws when it cannot start.
        /// </summary>
        public static int RunSilentProg(string prog, string args, bool showWindow, bool wait)
        {
            var psi = new ProcessStartInfo(prog, args) { UseShellExecute = false, CreateNoWindow = !showWindow };
            using (Process p = Process.Start(psi))
            {
                if (!wait)
                    return 0;
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        /// <summary>
        /// Loads the self-signed certificates the program may trust from acecert.ace beside it; a
        /// missing file leaves only the formal ones.
        /// </summary>
        public static bool InitSecurity(string appName)
        {
            string file = Path.Combine(GetApplicationDirectory(), "acecert.ace");
            if (!File.Exists(file))
            {
                Logger.WriteWarning("{0} security: allowed certs file {1} not exist", appName, file);
                return true;
            }
            string err;
            if (Lanralin.Utils.Security.LoadAllowedSelfSignCertificates(file, out err))
                return true;
            Logger.WriteError("{0} security: failed to load allowed certs from {1} - error {2}", appName, file, err);
            return false;
        }

        /// <summary>
        /// Internet Explorer 9 or later is installed.
        /// </summary>
        public static bool IsExplorer9_Or_Later
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer"))
                {
                    string v = key == null ? null : (key.GetValue("svcVersion") ?? key.GetValue("Version")) as string;
                    Version ver;
                    return v != null && Version.TryParse(v, out ver) && ver.Major >= 9;
                }
            }
        }

        // ---------------- first run of a version

        static string m_VersionFile;

        static string VersionFile(bool perUser)
        {
            string dir = GetApplicationDirectory();
            if (perUser)
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Solvelin", ProgramVersion().Name);
            return Path.Combine(dir, "version.ace");
        }

        static AssemblyName ProgramVersion()
        {
            return (Assembly.GetEntryAssembly() ?? typeof(Misc).Assembly).GetName();
        }

        /// <summary>
        /// True when this version of the program has not run before: its version file (in the user's
        /// folder when perUser, else beside the program) is missing or names another version.
        /// </summary>
        public static bool CheckFirstRun(bool perUser)
        {
            m_VersionFile = VersionFile(perUser);
            return !File.Exists(m_VersionFile) || File.ReadAllText(m_VersionFile).Trim() != ProgramVersion().Version.ToString();
        }

        /// <summary>
        /// Marks this version as run, in the version file of the last CheckFirstRun.
        /// </summary>
        public static void WriteVersionFile()
        {
            string file = m_VersionFile ?? VersionFile(false);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, ProgramVersion().Version.ToString());
            }
            catch (Exception ex)
            {
                Logger.WriteException(ex, "fail to write version file " + file);
            }
        }

        /// <summary>
        /// Minor is padded to two digits: version 3.5 gives "3.05".
        /// </summary>
        public static string GetVersionString(this Version ver)
        {
            return string.Format("{0}.{1:00}", ver.Major, ver.Minor);
        }

        /// <summary>
        /// "ip=&lt;address&gt;,&lt;machine&gt;\&lt;user&gt;", the machine part of a token.
        /// </summary>
        public static string GetUserMachineInfo()
        {
            string ip = "";
            try
            {
                IPAddress a = Dns.GetHostAddresses(Dns.GetHostName())
                    .FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(x));
                if (a != null)
                    ip = a.ToString();
            }
            catch (SocketException)
            {
            }
            return string.Format("ip={0},{1}\\{2}", ip, Environment.MachineName, Environment.UserName);
        }

        // ---------------- text and values

        public static bool ContainsHebrew(string s)
        {
            return s != null && s.Any(c => c >= '\u0590' && c <= '\u05FF');
        }

        public static XmlElement CopyXmlElement(XmlElement element, XmlDocument doc)
        {
            return (XmlElement)doc.ImportNode(element, true);
        }

        const string XorPassword = "FensaVio.Misc";

        /// <summary>
        /// Hides a stored password; applied twice it gives the text back. Only the low five bits
        /// change, so printable characters stay printable.
        /// </summary>
        public static string XorStringWithPassword(string s)
        {
            if (string.IsNullOrEmpty(s))
                return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
                sb.Append((char)(s[i] ^ (XorPassword[i % XorPassword.Length] & 0x1F)));
            return sb.ToString();
        }

        /// <summary>
        /// NaN for null, DBNull and anything that is not a number.
        /// </summary>
        public static double ConvertToDouble(this object o)
        {
            if (o == null || o is DBNull || o is DateTime)
                return double.NaN;
            if (o is string)
            {
                double d;
                return TryParseBlind((string)o, out d) ? d : double.NaN;
            }
            try
            {
                return Convert.ToDouble(o, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return double.NaN;
            }
        }

        /// <summary>
        /// A number written in the invariant or the current culture.
        /// </summary>
        public static bool TryParseBlind(string s, out double d)
        {
            d = double.NaN;
            if (s == null)
                return false;
            return double.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out d)
                || double.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out d);
        }

        /// <summary>
        /// Gives a double for a number and a DateTime for a date of DateTimeParser's formats.
        /// </summary>
        public static bool TryParseBlind(string s, out object value)
        {
            double d;
            DateTime dt;
            value = null;
            if (TryParseBlind(s, out d))
                value = d;
            else if (s != null && DateTimeParser.TryParseExact(s, out dt))
                value = dt;
            return value != null;
        }

        /// <summary>
        /// Converts the text of a value to type t; format is the exact format of a DateTime. Blank
        /// text gives the type's default.
        /// </summary>
        public static object ConvertToType(Type t, string format, string val)
        {
            if (t == null || t == typeof(string) || val == null)
                return val;
            val = val.Trim();
            if (val.Length == 0)
                return t.IsValueType ? Activator.CreateInstance(t) : null;
            if (t == typeof(double))
            {
                double d;
                if (TryParseBlind(val, out d))
                    return d;
                throw new FormatException(string.Format("'{0}' is not a number", val));
            }
            if (t == typeof(DateTime))
            {
                DateTime dt;
                if (!string.IsNullOrEmpty(format))
                    return DateTime.ParseExact(val, format, CultureInfo.InvariantCulture);
                if (DateTimeParser.TryParseExact(val, out dt))
                    return dt;
            }
            return TypeDescriptor.GetConverter(t).ConvertFromInvariantString(val);
        }

        public static bool TryCangeType(object val, Type t, out object newVal)
        {
            newVal = null;
            try
            {
                if (val == null || t.IsInstanceOfType(val))
                    newVal = val;
                else if (val is string)
                    newVal = ConvertToType(t, null, (string)val);
                else
                    newVal = Convert.ChangeType(val, t, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Converts through the types' converters; the default of T when that fails.
        /// </summary>
        public static T SafeConvert<T>(object o)
        {
            try
            {
                if (o == null || o is T)
                    return (T)o;
                TypeConverter tc = TypeDescriptor.GetConverter(typeof(T));
                if (tc.CanConvertFrom(o.GetType()))
                    return (T)tc.ConvertFrom(null, CultureInfo.InvariantCulture, o);
                return (T)TypeDescriptor.GetConverter(o).ConvertTo(null, CultureInfo.InvariantCulture, o, typeof(T));
            }
            catch (Exception)
            {
                return default(T);
            }
        }

        /// <summary>
        /// 0 when o is not a whole number.
        /// </summary>
        public static int SafeConvertToInt32(object o)
        {
            try
            {
                return Convert.ToInt32(o, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        // ---------------- the core hub

        /// <summary>
        /// The name under which a token's or the options' services give the core hub's DNS.
        /// </summary>
        public const string CoreHubDnsName = "corehubdns";

        /// <summary>
        /// The core hub's "host:port" from appSettings "CoreHubDns" of the program's .config.
        /// </summary>
        public static string BaseCoreHubDNS
        {
            get { return ConfigurationManager.AppSettings["CoreHubDns"] ?? "corehub:133"; }
        }

        static string m_CoreHubDns;

        public static void SetCoreHubDns(string dns)
        {
            m_CoreHubDns = string.IsNullOrEmpty(dns) ? null : dns.Trim();
        }

        /// <summary>
        /// "host[:port]" or "http(s)://host[:port]"; port 80 (443 with https) when none is given.
        /// </summary>
        public static bool TryParseCoreHubDns(string dns, out string host, out int port, out bool isHttps)
        {
            host = null;
            port = 0;
            isHttps = false;
            Match m = Regex.Match(dns ?? "", @"^\s*(?:(https?)://)?([\w.-]+)(?::(\d+))?/?\s*$", RegexOptions.IgnoreCase);
            if (!m.Success)
                return false;
            isHttps = m.Groups[1].Value.ToLower() == "https";
            host = m.Groups[2].Value;
            port = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : (isHttps ? 443 : 80);
            return true;
        }

        /// <summary>
        /// The core hub's URL, from the DNS set by SetCoreHubDns or else BaseCoreHubDNS.
        /// </summary>
        public static string DefaultCoreHubUrl
        {
            get
            {
                string host; int port; bool https;
                if (!TryParseCoreHubDns(m_CoreHubDns ?? BaseCoreHubDNS, out host, out port, out https))
                    TryParseCoreHubDns(BaseCoreHubDNS, out host, out port, out https);
                return string.Format("http{2}://{0}:{1}", host, port, https ? "s" : "");
            }
        }

        /// <summary>
        /// The core hub also serves the messages (RSS) service.
        /// </summary>
        public static string DefaultCoreHubRssUrl
        {
            get { return DefaultCoreHubUrl; }
        }

        /// <summary>
        /// "*" in a services list means: use the core hub's service.
        /// </summary>
        public static bool IsToOverrideServiceUrl(string url)
        {
            return url != null && url.Trim() == "*";
        }

        public static bool IsEmptyServiceUrl(string url)
        {
            return string.IsNullOrWhiteSpace(url) || IsToOverrideServiceUrl(url);
        }
    }
}
