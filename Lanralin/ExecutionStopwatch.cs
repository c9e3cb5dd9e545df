using System;
using System.Runtime.InteropServices;

namespace Lanralin
{
    /// <summary>
    /// Measures CPU time used by the calling thread, next to wall-clock time. Start and Stop must
    /// run on the same thread.
    /// </summary>
    public class ExecutionStopwatch
    {
        long m_endTimeStamp;
        long m_startTimeStamp;
        bool m_isRunning;

        // Returns the thread time measured between Start and Stop
        public TimeSpan Elapsed
        {
            get
            {
                // Thread times are in 100 ns units; dividing by 10000 gives milliseconds,
                // truncated, so 25000 units is 2 ms.
                return TimeSpan.FromMilliseconds((m_endTimeStamp - m_startTimeStamp) / 10000);
            }
        }

        public TimeSpan RealElapsed
        {
            get
            {
                return sw.Elapsed;
            }
        }

        // Handle used to retrieve the current thread
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentThread();

        // Used to get the timestamps for the current thread
        [DllImport("kernel32.dll")]
        private static extern long GetThreadTimes(IntPtr threadHandle, out long createionTime, out long exitTime,
        out long kernelTime, out long userTime);

        // Starts the timer
        public void Start()
        {
            // Indicate the timer is running
            m_isRunning = true;

            // Restarts the wall-clock stopwatch from zero on each Start.
            sw.Stop();
            sw.Reset();
            sw.Start();

            long time = GetThreadTimes();

            // Store that as our start timestamp
            m_startTimeStamp = time;
        }

        // Stops the timer
        public void Stop()
        {
            // Indicate the timer is no longer running
            m_isRunning = false;

            long time = GetThreadTimes();

            // Store that as our end timestamp
            m_endTimeStamp = time;

            sw.Stop();
        }

        // Resets the timer
        public void Reset()
        {
            m_startTimeStamp = 0;
            m_endTimeStamp = 0;

            sw.Reset();
        }

        public bool IsRunning
        {
            get
            {
                return m_isRunning;
            }
        }

        System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();

        // Returns the time for the current thread
        private long GetThreadTimes()
        {
            // These are the timestamps we aren't interested in
            long a; // Creation time
            long b; // Exit time

            // These are the timestamps we are interested in and will use when calculating run-time
            long kernelModeTime; // Amount of time the thread has executed in 
            // kernel mode (in 100-nanosecond time units)
            long userModeTime; // Amount of time the thread has executed in 
            // user mode (in 100-nanosecond time units)

            // Retrieve the handle for our running thread
            IntPtr threadHandle = GetCurrentThread();

            // The handle from GetCurrentThread is a pseudo-handle for the calling thread and needs
            // no closing.
            long result = GetThreadTimes(threadHandle, out a, out b, out kernelModeTime, out userModeTime);

            // Check to see if the call succeeded
            if (!Convert.ToBoolean(result))
            {
                throw new Exception(string.Format("failed to get timestamp. error code: {0}", result));
            }

            // The time the thread has run for is kernelModeTime + userModeTime
            // Return this value
            return kernelModeTime + userModeTime;
        }
    }
}
