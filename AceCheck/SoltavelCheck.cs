/*
 * Decides whether the software is present, first by finding m2k.exe directly in c:\m2k, then, if
 * that file is not found, by whether the Path variable contains "M2K". Ignore is never set here,
 * so it keeps its default of false and this check always runs.
 */
using System;
using System.Net.NetworkInformation;
using System.IO;
namespace AceCheck
{
  public class SoltavelCheck : ComponentToCheck
  {
    public SoltavelCheck() 
    {
      m_component = "תוכנה";
      m_required = "מגמה";
    }

    public override CheckResult RunCheck()
    {
      string[] fileNames = new string[0];
      try
      {
        // A missing folder throws here; the error is logged and the search falls through to the
        // Path test.
        fileNames = Directory.GetFiles(@"c:\m2k\", @"m2k.exe", SearchOption.TopDirectoryOnly);
      }
      catch (Exception)
      {
        AceCheckLogger.WriteLine("No c:\\m2k\\m2k.exe");
      }
      if (fileNames.Length != 0) {
        AceCheckLogger.WriteLine("Found c:\\m2k\\m2k.exe");
        m_found = "כן";
        return CheckResult.Pass;
      }

      try
      {
        string pathVariable = Environment.GetEnvironmentVariable("Path");
        if (pathVariable == null)
        {
          m_found = "לא";
          return CheckResult.Fail;
        }

        // The match is case-sensitive, so a path entry spelled "m2k" does not count.
        bool isMagama = pathVariable.Contains("M2K");
        AceCheckLogger.WriteLine("Could not find c:\\m2k.exe");
        AceCheckLogger.WriteLine(string.Format("Is soltavel installed? {0}", isMagama));
        m_found = isMagama ? "כן" : "לא";
        return isMagama ? CheckResult.Pass : CheckResult.Fail;
      }
      catch (Exception)
      {
        // Errors while reading Path give a Warning and leave Found unset.
        AceCheckLogger.WriteLine("Could not check soltavel.");
        return CheckResult.Warning;
      }
    }

  }
}
