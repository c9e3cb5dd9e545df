/*
 * Measures what share of wall-clock time the calling thread spends on the CPU. Start stores a
 * stopwatch timestamp and the thread's kernel and user times as a baseline. Once thresh
 * milliseconds have passed, Update turns the CPU time used since the last reading into CPU and
 * resets both baselines.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Lanralin
{
  public class ThreadPerfCPU
  {
    /// <summary>
    /// The stopwatch is static, so every instance reads the same clock; it is started once and
    /// never stopped.
    /// </summary>
    private static Stopwatch m_StopWatch = new Stopwatch();

    private long m_startTimeStamp;
    private double m_CpuPercent;
    private bool isStarted;

    private long startKernelTime;
    private long startUserTime;

    /// <seealso href="http://msdn.microsoft.com/en-us/library/windows/desktop/ms683235(v=vs.85).aspx"/>
    [DllImport("kernel32.dll")]
    private static extern bool GetThreadTimes(
      IntPtr threadHandle,
      out long createionTime,
      out long exitTime,
      out long kernelTime,
      out long userTime);

    /// <seealso href="http://msdn.microsoft.com/en-us/library/windows/desktop/ms683182(v=vs.85).aspx"/>
    [DllImport("kernel32.dll")]
    public static extern IntPtr GetCurrentThread();

    private IntPtr threadHandle = IntPtr.Zero;

    public ThreadPerfCPU()
    {
    }

    public double CPU { get { return m_CpuPercent; } }

    public void Start()
    {
      if (!m_StopWatch.IsRunning)
      {
        m_StopWatch.Start();
      }

      m_startTimeStamp = m_StopWatch.ElapsedMilliseconds;
      // GetCurrentThread returns a pseudo-handle that means whichever thread uses it, so Update
      // must run on the thread being measured.
      threadHandle = GetCurrentThread();
      GetThreadTimes();
      isStarted = true;
    }

    public void Update(long thresh = 1000)
    {
      if (!isStarted)
      {
        Start();
        return;
      }
      long t = m_StopWatch.ElapsedMilliseconds - m_startTimeStamp;
      if (t < thresh)
      {
        return;
      }

      double sum = GetThreadTimes();

      m_CpuPercent = sum / t;
      m_startTimeStamp = m_StopWatch.ElapsedMilliseconds;
    }

    private double GetThreadTimes()
    {
      long timeIgnore_;
      long kernelTime;
      long userTime;

      if (!GetThreadTimes(threadHandle, out timeIgnore_, out timeIgnore_, out kernelTime, out userTime))
      {
        throw new Exception("Failed to GetThreadTimes()");
      }

      long usedKernelTime = kernelTime - startKernelTime;
      startKernelTime = kernelTime;
      long usedUserTime = userTime - startUserTime;
      startUserTime = userTime;

      long usedTimeInTotal = usedKernelTime + usedUserTime;

      // Thread times come in 100-nanosecond units, so dividing by 10000 gives milliseconds;
      // 5,000,000 units over t = 1000 ms in Update gives CPU = 0.5.
      return usedTimeInTotal / 10000.0;
    }
  }
}
