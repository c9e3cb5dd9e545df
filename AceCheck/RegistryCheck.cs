using System;
using Microsoft.Win32;

namespace AceCheck
{
    /// <summary>
    /// Check write permision to registry.
    /// </summary>
    public class RegistryCheck : ComponentToCheck
    {
        /// <summary>
        /// Registry key, under the base registry key.
        /// </summary>
        private const string m_RegKey = "SOFTWARE\\AceCheck";

        /// <summary>
        /// Parameterless form checks the current user hive, matching the field's default.
        /// </summary>
        public RegistryCheck()
            : this(false)
        {
        }

        /// <summary>
        /// Base registry key.
        /// </summary>
        private RegistryKey BaseRegistryKey = Registry.CurrentUser;

        /// <summary>
        /// Component constructor.
        /// </summary>
        /// <param name="localM">If true, checks HKLM, else HKCU.</param>
        public RegistryCheck(bool localM)
        {
            // The hive chosen here decides both the displayed title and the key that RunCheck
            // writes under.
            if (localM) {
                m_component = "HKEY_HKLM";
                BaseRegistryKey = Registry.LocalMachine;
            }
            else {
                m_component = "HKEY_HKCU";
                BaseRegistryKey = Registry.CurrentUser;
            }
            // Pass is reported only when a value is actually written, so a read-only open never
            // counts as success.
            m_required = "כן";
            m_IsCritical= true;
        }

        /// <summary>
        /// Run check. Opens a subkey and writes the time to it.
        /// </summary>
        /// <returns>Pass (with no error) else Fail.</returns>
        public override CheckResult RunCheck()
        {
            //Check for permission to write to registry
            string key = m_RegKey;
            string currentTime = DateTime.Now.ToShortTimeString();
            string valueName = "CheckTime";

            try
            {
                // Opens for write first so an existing key is reused; a null here means the key is
                // absent and we fall through to create it.
                RegistryKey regSubKey = BaseRegistryKey.OpenSubKey(key, true);
                if (regSubKey == null)
                {
                    // Creation is the real permission test when the key does not yet exist; a null
                    // result is treated as a failure.
                    regSubKey = BaseRegistryKey.CreateSubKey(key);
                    if (regSubKey == null)
                    {
                        m_found = "לא";
                        return CheckResult.Fail;
                    }
                }
                // Writing the time proves write access even when the key already existed, and a
                // denied write lands in the catch below.
                regSubKey.SetValue(valueName, currentTime);
                regSubKey.Close();
                AceCheckLogger.WriteLine(String.Format("Write to {0} - ok", m_component));
                m_found = "כן";
                return CheckResult.Pass;
            }
            catch (Exception ex)
            {
                // Any exception, including access denied on HKLM without elevation, is reported as
                // a plain failure rather than propagated.
                m_found = "לא";
                AceCheckLogger.WriteLine(
                    String.Format("Write to {0} - failed: {1}", m_component, ex.Message));
                return CheckResult.Fail;
            }
        }
    }
}
