/*
 * Passes when a .NET Framework version at or above the required one is registered under the NDP
 * registry key. The constructor takes the requirement from the DotNet setting, defaulting to 4.0,
 * and ignores the check when the setting is "none". RunCheck walks the "v" subkeys, prefers each
 * one's Full\Version value over its name, and stops at the first version that meets the
 * requirement.
 */
using System;
using Microsoft.Win32;
namespace AceCheck
{
  public class DotNetCheck : ComponentToCheck
  {
    public DotNetCheck()
    {
      m_component = String.Format("גרסת {0}", ".Net");
      m_required = new Version("4.0");
      m_Ignore = String.Compare(Properties.Settings.Default.DotNet,"none",true) == 0;
      // The Version parse is skipped for "none", which it could not read; an empty setting keeps
      // 4.0.
      if(!String.IsNullOrEmpty(Properties.Settings.Default.DotNet) && !m_Ignore)
      {
        m_required = new Version(Properties.Settings.Default.DotNet);
      }
    }

    public override CheckResult RunCheck()
    {
      string registryKey = "SOFTWARE\\Microsoft\\NET Framework Setup\\NDP";
      RegistryKey ndpKey;
      int servicePack = 0;

      try
      {
        ndpKey = Registry.LocalMachine.OpenSubKey(registryKey);
      }
       catch(Exception)
      {
        AceCheckLogger.WriteLine(".Net framework wasn't found in the registry");
        m_found = "לא נמצא";
        return CheckResult.Fail;
      }
      // A new Version is 0.0, and it becomes Found when the NDP key is missing, since OpenSubKey
      // then returns null and the loop is skipped.
      Version highestDotNetVersion = new Version();
      if (ndpKey != null)
      {
        //Loop through our sub keys and print all of our values.
        foreach (string subkey in ndpKey.GetSubKeyNames())
        {
          if (subkey.StartsWith("v"))
          {
            // "v2.0.50727" becomes "2.0.50727". "v4" becomes "4", which Version rejects because it
            // needs a minor part; 4.5 and later keep the name v4 and write their version to the
            // Version value of its Full subkey, which is read in its place.
            string version = subkey.Trim("v".ToCharArray());
            RegistryKey tmpRegistryKey = ndpKey.OpenSubKey(subkey);
            if (tmpRegistryKey != null)
            {
              var SPKey = tmpRegistryKey.GetValue("SP");
              if (SPKey != null)
              {
                servicePack = (int)SPKey;
              }
              RegistryKey fullKey = tmpRegistryKey.OpenSubKey("Full");
              if (fullKey != null && fullKey.GetValue("Version") != null)
              {
                version = fullKey.GetValue("Version").ToString();
              }
            }
            AceCheckLogger.WriteLine(string.Format(".Net version: {0}, service pack: {1}", version, servicePack));
            try
            {
              // This holds the latest parsed version, not a maximum, and names that cannot be
              // parsed keep the previous value. With required 4.5, "4.0" fails the test below,
              // while "4.8.04084" from a Full subkey passes.
              highestDotNetVersion = new Version(version);
            }
            catch
            {
              continue;
            }
            if (highestDotNetVersion >= (Version)m_required)
            {
              m_found = highestDotNetVersion;
              return CheckResult.Pass;
            }
          }
        }
      }

      m_found = highestDotNetVersion;
      return CheckResult.Fail;
    }
  }
}
