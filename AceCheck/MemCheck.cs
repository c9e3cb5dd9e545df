/*
 * Compares installed physical memory with a required size in megabytes by calling the Win32
 * GlobalMemoryStatusEx function through P/Invoke.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace AceCheck
{
  public class MemCheck : ComponentToCheck
  {
    private int m_SystemMemory;

    public MemCheck()
    {
      m_component = "זיכרון";
      m_SystemMemory = 2000;
      // Settings below 500 keep the 2000 default, and 0 also turns the check off; for example, 300
      // requires 2000 MB, while 4000 requires 4000 MB.
      if (Properties.Settings.Default.Memory >= 500)
      {
        m_SystemMemory = Properties.Settings.Default.Memory;
      }
      m_Ignore = Properties.Settings.Default.Memory == 0;
      m_required = m_SystemMemory.ToString() + "MB";
    }
   
    public override CheckResult RunCheck()
    {
      MemoryStatusEx status = new MemoryStatusEx();
      GlobalMemoryStatusEx(status);
      // A megabyte here is 1,000,000 bytes: 8,589,934,592 bytes of memory give 8589, which passes
      // a requirement of 8000 but not one of 8600.
      int currentMemory = (int)(status.TotalPhysical / (1000 * 1000));

      m_found = currentMemory.ToString()+"MB";

      AceCheckLogger.WriteLine(string.Format("Memory: {0}", currentMemory.ToString() + "MB"));

      if (currentMemory >= m_SystemMemory)
      {
        return CheckResult.Pass;
      }
      return CheckResult.Fail;
    }

    [DllImport("kernel32.dll")]
    public static extern void GlobalMemoryStatus(out MemoryStatus stat);

    [DllImport("kernel32.dll")]
    public static extern bool GlobalMemoryStatusEx([In, Out]MemoryStatusEx stat);

    /// <summary>
    /// This is declared as a class so it is passed by reference and filled in place; its fields
    /// follow the native MEMORYSTATUSEX layout in order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public class MemoryStatusEx
    {
      public uint Length;
      public uint MemoryLoad;
      public ulong TotalPhysical;
      public ulong AvailablePhysical;
      public ulong TotalPageFile;
      public ulong AvailablePageFile;
      public ulong TotalVirtual;
      public ulong AvailableVirtual;
      public ulong AvailableExtendedVirtual;
      public MemoryStatusEx()
      {
        // The native function requires Length to hold the structure size before the call.
        this.Length = (uint)Marshal.SizeOf(typeof(MemoryStatusEx));
      }
    }

    public struct MemoryStatus
    {
      public uint Length;
      public uint MemoryLoad;
      public uint TotalPhysical;
      public uint AvailablePhysical;
      public uint TotalPageFile;
      public uint AvailablePageFile;
      public uint TotalVirtual;
      public uint AvailableVirtual;
    }
  }
}
