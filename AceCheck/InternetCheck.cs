/*
 * Tests internet access by pinging a host and, if that reply is not a success, a second host; only
 * the last reply decides the result.
 */
using System.Net.NetworkInformation;
namespace AceCheck
{
  public class InternetCheck : ComponentToCheck
  {
    public InternetCheck() 
    {
      m_component = "אינטרנט";
      m_required = "מחובר";
      m_Ignore = string.Compare(Properties.Settings.Default.Internet, "none", true) == 0;
    }

    public override CheckResult RunCheck()
    {
      Ping pingSender = new Ping();
      PingReply reply;
      try
      {
        reply = pingSender.Send("www.google.com");
        if (reply != null && reply.Status != IPStatus.Success)
          reply = pingSender.Send("www.mivzak.com");
      }
      catch
      {
        // An exception, such as a host name that cannot be resolved, ends the check as Fail, and
        // the second host is not tried when the first throws.
        AceCheckLogger.WriteLine("Could not connect to the internet.");
        m_found = "אין חיבור";
        return CheckResult.Fail;
      }
      if (reply == null)
        return CheckResult.Fail;

      AceCheckLogger.WriteLine(string.Format("Connected to the internet? {0}",reply.Status));
      m_found = reply.Status == IPStatus.Success ? "מחובר" : "אין חיבור";
      // A reply that is not a success gives only a Warning, while a null reply above gives Fail
      // without setting Found.
      if (reply.Status != IPStatus.Success)
      {
        return CheckResult.Warning;
      }
      return CheckResult.Pass;
    }
  }
}
