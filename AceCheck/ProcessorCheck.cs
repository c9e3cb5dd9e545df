/*
 * Warns when the machine has fewer logical processors than required. The Processor setting
 * replaces the default of 2 when it is positive, and a setting of 0 turns the check off.
 */
using System;
namespace AceCheck
{
  public class ProcessorCheck : ComponentToCheck
  {
    public ProcessorCheck() 
    {
      m_component = "מעבדים";
      m_required = 2;
      if (Properties.Settings.Default.Processor > 0)
      {
        m_required = Properties.Settings.Default.Processor;
      }
      m_Ignore = Properties.Settings.Default.Processor == 0;
    }

    public override CheckResult RunCheck()
    {
      int processorCount = Environment.ProcessorCount;
      AceCheckLogger.WriteLine(string.Format("Processor count: {0}", processorCount));
      m_found = processorCount;
      if ((int)m_required > processorCount)
      {
        // Too few processors give a Warning, not a Fail; for example, a requirement of 4 with 2
        // processors found gives a Warning.
        return CheckResult.Warning;
      }
      return CheckResult.Pass;
    }
  }
}
