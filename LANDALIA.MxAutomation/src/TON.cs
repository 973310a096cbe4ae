/*
 * On-delay timer driven by OnCycle. A rising IN records the time, then each later call while IN
 * stays true adds the elapsed milliseconds to ET. Q is set once ET exceeds PT, and a falling IN
 * clears Q and ET.
 */
using System;

namespace MxA
{
  public class TON
  {
    bool m_PrevIn;
    UInt32 m_PrevTime;
    bool m_Active;

    public bool IN { private get; set; }
    public Int32 PT { private get; set; }
    public bool Q { get; private set; }
    public Int32 ET { get; private set; }

    private CrossPlatformTime crossPlatformTime;

    public void OnCycle()
    {
      // ET is not cleared here; it is 0 either from construction or from the last falling edge.
      if (this.IN && !m_PrevIn)
      {
        m_PrevTime = CURTIME();
        m_Active = true;
        m_PrevIn = IN;
      }
      else if (!this.IN && m_PrevIn)
      {
        m_Active = Q = false;
        ET = 0;
        m_PrevIn = IN;
      }
      else if (this.m_Active)
      {
        UInt32 curTime = CURTIME();
        // The subtraction is done in UInt32, so a clock wrap past 2^32 ms still yields the true
        // difference.
        ET += (Int32)(curTime - m_PrevTime);
        m_PrevTime = curTime;

        // The test is strict: with PT 500, an ET of exactly 500 leaves Q false.
        if (ET > PT)
        {
          Q = true;
        }
      }
    }

    /// <summary>
    /// Starts the stopwatch on first use, so times count from the first rising IN.
    /// </summary>
    private UInt32 CURTIME()  
    {
      if(crossPlatformTime == null)
      {
        crossPlatformTime = new CrossPlatformTime();
      }
      return crossPlatformTime.GetCurrentTime();
    }       

    private class CrossPlatformTime
    {
      private readonly System.Diagnostics.Stopwatch stopwatch;

      public CrossPlatformTime()
      {
          stopwatch = new System.Diagnostics.Stopwatch();
          stopwatch.Start();
      }

      public UInt32 GetCurrentTime()
      {
          return (UInt32)stopwatch.ElapsedMilliseconds;
      }
  }
}
}
