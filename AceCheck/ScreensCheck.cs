/*
 * Warns when fewer display screens are attached than required, and logs each screen's width and
 * height. The Screens setting replaces the default of 2 when it is positive, and a setting of 0
 * turns the check off.
 */
using System.Drawing;
using System.Windows.Forms;
namespace AceCheck
{
  public class ScreensCheck : ComponentToCheck
  {
    public ScreensCheck() 
    {
      m_component = "מסכים";
      m_required = 2;
      if (Properties.Settings.Default.Screens > 0)
      {
        m_required = Properties.Settings.Default.Screens;
      }
      m_Ignore = Properties.Settings.Default.Screens == 0;
    }

    public override CheckResult RunCheck()
    {
      Rectangle primaryBounds = Screen.PrimaryScreen.Bounds;
      int screensCount = 0;
      foreach (Screen screen in Screen.AllScreens)
      {
        screensCount++;
        AceCheckLogger.WriteLine(string.Format("System screen {2} bounds: {0}, {1}",screen.Bounds.Width,screen.Bounds.Height,screensCount));
     }

      m_found = screensCount;
      // One screen against the default requirement of 2 gives a Warning, not a Fail.
      if (screensCount < (int)m_required)
      {
        return CheckResult.Warning;
      }
      return CheckResult.Pass;
    }
  }
}
