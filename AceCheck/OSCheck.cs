/*
 * Checks that the running Windows version is in a comma-separated list of allowed names. getOSInfo
 * turns Environment.OSVersion into a short name such as "Win7", and IsWindows10 reads the registry
 * product name to tell Windows 10 from Windows 8. RunCheck looks that name up in the list from the
 * OS setting or the built-in default, and reports the name with the service pack as Found.
 */
using System;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;
namespace AceCheck
{
  public class OSCheck : ComponentToCheck
  {
    public OSCheck() 
    {
      m_component = "מערכת הפעלה";
      m_required = "Win10,Win8,Win7,WinXP";
      if(!String.IsNullOrEmpty(Properties.Settings.Default.OS))
      {
        m_required = Properties.Settings.Default.OS;
      }
      // A setting of "none" also replaces the list, but the check is then ignored.
      m_Ignore = String.Compare(Properties.Settings.Default.OS,"none",true) == 0;
    }

    public override CheckResult RunCheck()
    {
      OperatingSystem osInfo = Environment.OSVersion;
      Version myVersion = osInfo.Version;
      String myOsVersion = getOSInfo();
      AceCheckLogger.WriteLine(string.Format("Operating System: {0} ({1})", osInfo.VersionString, myVersion.Major.ToString()));
      m_found = myOsVersion+" "+osInfo.ServicePack;
      // Names are split on commas without trimming and are compared exactly, so "Win10, Win7"
      // yields " Win7", which never equals "Win7".
      String[] systemOSList = ((String)m_required).Split(',');
      bool found = false;
      foreach(String versionString in systemOSList)
      {
        if(versionString.Equals(myOsVersion))
        {
          found = true;
          break;
   }
   }
   if(found == false)
   {
    return CheckResult.Fail;
   }
      return CheckResult.Pass;
    }

    public static String getOSInfo()
    {
      //Get Operating system information.
      OperatingSystem os = Environment.OSVersion;

      //Get version information about the os.
      Version vs = os.Version;

      //Variable to hold our return value.
      String operatingSystem = "";

      // The Win32Windows family (95, 98 and Me) is told apart by minor version, and Win32NT by
      // major and minor. Any version not listed, such as major 10, leaves the name empty.
      if (os.Platform == PlatformID.Win32Windows)
      {
        //This is a pre-NT version of Windows
        switch (vs.Minor)
        {
          case 0:
            operatingSystem = "95";
            break;
          case 10:
            if (vs.Revision.ToString() == "2222A")
              operatingSystem = "98SE";
            else
              operatingSystem = "98";
            break;
          case 90:
            operatingSystem = "Me";
            break;
          default:
            break;
        }
      }
      else if (os.Platform == PlatformID.Win32NT)
      {
        switch (vs.Major)
        {
          case 3:
            operatingSystem = "NT 3.51";
            break;
          case 4:
            operatingSystem = "NT 4.0";
            break;
          case 5:
            if (vs.Minor == 0)
              operatingSystem = "2000";
            else if(vs.Minor == 1)
              operatingSystem = "WinXP";
            else
              operatingSystem = "2003";
            break;
          case 6:
            switch(vs.Minor)
            {
              case 0:
                operatingSystem = "Vista";
                break;
              case 1:
                operatingSystem = "Win7";
                break;
              case 2:
              case 3:
             // Minor versions 2 and 3 are both reported as Win8 unless the registry product name
             // begins with "Windows 10".
             if (IsWindows10())
                operatingSystem = "Win10";
             else
                operatingSystem = "Win8";
                break;
            }
            break;
        }
      }
   return operatingSystem;
  }

    /// <summary>
    /// Only the prefix is tested, so any product name starting with "Windows 10" counts, whatever
    /// its edition.
    /// </summary>
    static bool IsWindows10()
    {
        RegistryKey reg = 
           Registry.LocalMachine;
        reg = reg.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        string ProductName = (string)reg.GetValue("ProductName");

        return ProductName.StartsWith("Windows 10");
    }

  }
  
}
