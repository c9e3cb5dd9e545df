/*
 * Reports whether the process runs under a Windows identity in the built-in Administrators role.
 * The constructor sets the display text and the ignore flag. RunCheck asks IsUserAdministrator,
 * logs the answer, sets Found to display text and returns Pass or Fail.
 */
using System;
using System.Security.Principal;
using System.Windows.Forms;

namespace AceCheck
{
  public class AdministratorCheck : ComponentToCheck
  {
    public AdministratorCheck() 
    {
        m_component = "משתמש";
        m_required = "אדמיניסטרטור";
        // The check is skipped only when the Admin setting equals "none", compared without regard
        // to case.
        m_Ignore = string.Compare(Properties.Settings.Default.Admin, "none", true) == 0;
    }

    public override CheckResult RunCheck()
    {
      bool isAdmin = IsUserAdministrator();

      AceCheckLogger.WriteLine(string.Format("Is the user an administrator? {0}", isAdmin));

      m_found = isAdmin ? "כן" : "לא";

      if (!isAdmin)
      {
        return CheckResult.Fail;
      }
      return CheckResult.Pass;
    }

    public bool IsUserAdministrator()
    {
      //bool value to hold our return value
      bool isAdmin;
      // Any error shows its message in a box and counts as not an administrator, so RunCheck
      // returns Fail rather than throwing.
      try
      {
        //get the currently logged in user
        WindowsIdentity user = WindowsIdentity.GetCurrent();
        WindowsPrincipal principal = new WindowsPrincipal(user);
        isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
      }
      catch (UnauthorizedAccessException ex)
      {
        isAdmin = false;
        MessageBox.Show(ex.Message);
      }
      catch (Exception ex)
      {
        isAdmin = false;
        MessageBox.Show(ex.Message);
      }
      return isAdmin;
    }
  }
}
