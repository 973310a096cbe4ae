/*
 * Drives KRC_TECHFUNCTION with a fixed pattern that fills all 40 bool, integer and real parameter
 * slots, using function ID 999. Each OnCycle rebuilds the pattern, forwards the axis group and
 * EXECUTECMD, runs the inner block once and copies its status outputs back. The caller therefore
 * only supplies the group index and the execute flag.
 */
using System;

namespace MxA
{
  public class KRC_TEST_TECHFUNCTION
  {
    public short AXISGROUPIDX;
    public bool EXECUTECMD;
    private KRC_TECHFUNCTION KRC_TECHFUNCTION_1 = new KRC_TECHFUNCTION();
    /// <summary>
    /// Buffers for the pattern. The private properties below copy incoming arrays into these
    /// buffers with CopyFrom instead of replacing the array objects.
    /// </summary>
    private BOOL_ARRAY_40 _BOOL_DATA = new BOOL_ARRAY_40();
    private INT32_ARRAY_40 _INT_DATA = new INT32_ARRAY_40();
    private REAL_ARRAY_40 _REAL_DATA = new REAL_ARRAY_40();
    private short I = 0;
    public bool BUSY { get; private set; }
    public bool ACTIVE { get; private set; }
    public bool DONE { get; private set; }
    public bool ABORTED { get; private set; }
    public bool ERROR { get; private set; }
    public int ERRORID { get; private set; }
    public int ORDERID { get; private set; }
    private BOOL_ARRAY_40 BOOL_DATA 
    {
      get
      {
        return _BOOL_DATA;
      }
      set
      {
        _BOOL_DATA.CopyFrom( value );
      }
    }
    private INT32_ARRAY_40 INT_DATA 
    {
      get
      {
        return _INT_DATA;
      }
      set
      {
        _INT_DATA.CopyFrom( value );
      }
    }
    private REAL_ARRAY_40 REAL_DATA 
    {
      get
      {
        return _REAL_DATA;
      }
      set
      {
        _REAL_DATA.CopyFrom( value );
      }
    }

    public void OnCycle()
    {
      ORDERID = 0;
      ERRORID = 0;

      if ( ( AXISGROUPIDX < 1 ) | ( AXISGROUPIDX > 5 ) )
      {
        ERRORID = 506;
        ERROR = true;
        return;
      }

      // Steps through the odd indices 1, 3, ..., 39, setting each odd slot true and the even slot
      // just below it false.
      for ( I = 1; I <= 40; I = (short)( I + 2 ) )
      {
        BOOL_DATA[I] = true;
        BOOL_DATA[I - 1] = false;
      }

      for ( I = 1; I <= 40; I++ )
      {
        // Each integer slot first receives its own index, so slot 7 holds 7. Slots 2 to 5 are then
        // overwritten with zero and the INT32 extreme values.
        INT_DATA[I] = I;
      }
      
      INT_DATA[2] = 0;
      INT_DATA[3] = GLOBAL.INT32_MIN_VAL;
      INT_DATA[4] = GLOBAL.INT32_MIN_VAL + 1;
      INT_DATA[5] = GLOBAL.INT32_MAX_VAL;
      
      // Real slots 2 to 5 repeat the integer edge values. Slots 6 to 18 hold values on and just
      // either side of x.5 points, such as 1.4999999, 1.5 and 1.5000001. Slots 19 to 40 run from
      // 2.0 to 4.0 in steps of 0.1, with slots 19 and 20 both equal to 2.
      REAL_DATA[1] = 1;
      REAL_DATA[2] = 0;
      REAL_DATA[3] = GLOBAL.INT32_MIN_VAL;
      REAL_DATA[4] = GLOBAL.INT32_MIN_VAL + 1;
      REAL_DATA[5] = GLOBAL.INT32_MAX_VAL;
      REAL_DATA[6] = (float)0.4;
      REAL_DATA[7] = (float)0.5;
      REAL_DATA[8] = (float)0.6;
      REAL_DATA[9] = (float)0.9;
      REAL_DATA[10] = (float)1.4000001;
      REAL_DATA[11] = (float)1.4999999;
      REAL_DATA[12] = (float)1.4;
      REAL_DATA[13] = (float)1.5;
      REAL_DATA[14] = (float)1.5000001;
      REAL_DATA[15] = (float)1.500001;
      REAL_DATA[16] = (float)1.5;
      REAL_DATA[17] = (float)1.5000001;
      REAL_DATA[18] = (float)1.6;
      REAL_DATA[19] = 2;
      REAL_DATA[20] = (float)2.0;
      REAL_DATA[21] = (float)2.1;
      REAL_DATA[22] = (float)2.2;
      REAL_DATA[23] = (float)2.3;
      REAL_DATA[24] = (float)2.4;
      REAL_DATA[25] = (float)2.5;
      REAL_DATA[26] = (float)2.6;
      REAL_DATA[27] = (float)2.7;
      REAL_DATA[28] = (float)2.8;
      REAL_DATA[29] = (float)2.9;
      REAL_DATA[30] = (float)3.0;
      REAL_DATA[31] = (float)3.1;
      REAL_DATA[32] = (float)3.2;
      REAL_DATA[33] = (float)3.3;
      REAL_DATA[34] = (float)3.4;
      REAL_DATA[35] = (float)3.5;
      REAL_DATA[36] = (float)3.6;
      REAL_DATA[37] = (float)3.7;
      REAL_DATA[38] = (float)3.8;
      REAL_DATA[39] = (float)3.9;
      REAL_DATA[40] = (float)4.0;

      // Inputs are pushed to the inner block on every cycle before its OnCycle runs, so a change
      // in EXECUTECMD reaches it in the same cycle.
      KRC_TECHFUNCTION_1.AXISGROUPIDX = AXISGROUPIDX;
      KRC_TECHFUNCTION_1.EXECUTECMD = EXECUTECMD;
      KRC_TECHFUNCTION_1.TECHFUNCTIONID = 999;
      KRC_TECHFUNCTION_1.PARAMETERCOUNT = 40;
      KRC_TECHFUNCTION_1.BUFFERMODE = 0;
      KRC_TECHFUNCTION_1.BOOL_DATA = BOOL_DATA;
      KRC_TECHFUNCTION_1.INT_DATA = INT_DATA;
      KRC_TECHFUNCTION_1.REAL_DATA = REAL_DATA;
      KRC_TECHFUNCTION_1.OnCycle();

      BUSY = KRC_TECHFUNCTION_1.BUSY;
      DONE = KRC_TECHFUNCTION_1.DONE;
      ABORTED = KRC_TECHFUNCTION_1.ABORTED;
      ERROR = KRC_TECHFUNCTION_1.ERROR;
      ERRORID = KRC_TECHFUNCTION_1.ERRORID;
      ORDERID = KRC_TECHFUNCTION_1.ORDERID;
    }
  }
}
