/*
 * Compact timestamp counting whole 0.1-second steps (1,000,000 ticks) from a shared origin one
 * week before the type is first used. The default value and times before the origin read back as
 * the origin.
 */
using System;
using System.Xml.Serialization;

namespace Solvelin.Ace
{
  public struct AceTimeStamp
  {
    private const long Factor = 1000000;
    private int m_Value;

    public static DateTime StartTime;

    static AceTimeStamp()
    {
      StartTime = DateTime.Now.AddDays(-7);
    }

    public static AceTimeStamp Now
    {
      get
      {
        AceTimeStamp st = new AceTimeStamp();
        st.DateTime = DateTime.Now;
        return st;
      }
    }

    public DateTime DateTime
    {
      get
      {
        if (m_Value <= 0)
        {
          return StartTime;
        }
        TimeSpan ts = new TimeSpan(m_Value * Factor);
        return StartTime + ts;

      }
      set
      {
        if (value < StartTime)
        {
          m_Value = -1;
        }
        TimeSpan ts = value - StartTime;
        // Integer division truncates: 90.05 s after the origin is 900,500,000 ticks, which is
        // stored as 900.
        m_Value = (int)(ts.Ticks / Factor);
      }
    }



  }
}
