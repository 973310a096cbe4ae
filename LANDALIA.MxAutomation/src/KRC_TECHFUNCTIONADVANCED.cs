/*
 * Sends a technology-function command (command ID 59) to one axis group, with up to 40 bool,
 * integer and real parameters, and reads back 12 real return values. OnCycle is meant to be called
 * every cycle. It validates the inputs and drives MXA_EXECUTECOMMAND. When that block asks, it
 * writes the parameters into the group's global COMMAND record. It copies the return data once per
 * execution and mirrors the block's status outputs.
 */
namespace MxA
{
  public class KRC_TECHFUNCTIONADVANCED
  {
    public short AXISGROUPIDX;
    public bool EXECUTECMD;
    public short TECHFUNCTIONID;
    public short PARAMETERCOUNT;
    public BOOL_ARRAY_40 BOOL_DATA;
    public INT32_ARRAY_40 INT_DATA;
    public REAL_ARRAY_40 REAL_DATA;
    private MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();
    private REAL_ARRAY_12 _RETURNVALUE = new REAL_ARRAY_12();
    private short I = 0;
    /// <summary>
    /// Is 0 until the return values have been copied for the current execution, then 1. It resets
    /// to 0 on any cycle where EXECUTECMD is false, so the next execution reads the values again.
    /// </summary>
    private int NSTATE = 0;
    public bool BUSY { get; private set; }
    public bool ACTIVE { get; private set; }
    public bool DONE { get; private set; }
    public bool ABORTED { get; private set; }
    public bool ERROR { get; private set; }
    public int ERRORID { get; private set; }
    public int ORDERID { get; private set; }
    public REAL_ARRAY_12 RETURNVALUE 
    {
      get
      {
        return _RETURNVALUE;
      }
      private set
      {
        _RETURNVALUE.CopyFrom( value );
      }
    }

    public void OnCycle()
    {
      ORDERID = 0;
      ERRORID = 0;

      // Checked before any array access, because KRC_AXISGROUPREFARR is only indexed by 1 to 5.
      // For the same reason, this error is not written to the group record, unlike 521 and 522.
      if ( ( AXISGROUPIDX < 1 ) | ( AXISGROUPIDX > 5 ) )
      {
        ERRORID = 506;
        ERROR = true;
        return;
      }

      if ( ( PARAMETERCOUNT < 1 ) | ( PARAMETERCOUNT > 40 ) )
      {
        ERRORID = 521;
        ERROR = true;
        GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTFBERRORID = ERRORID;
        return;
      }

      if ( !EXECUTECMD )
      {
        NSTATE = 0;
      }

      // Slots above PARAMETERCOUNT must be empty. With PARAMETERCOUNT 3, indices 4 to 40 are
      // checked, and any true bool, nonzero integer or nonzero real there stops the cycle with
      // 522.
      for ( I = (short)( PARAMETERCOUNT + 1 ); I <= 40; I++ )
      {
        if ( BOOL_DATA[I] | ( INT_DATA[I] != 0 ) | ( REAL_DATA[I] != 0 ) )
        {
          ERRORID = 522;
          ERROR = true;
          GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTFBERRORID = ERRORID;
          return;
        }
      }

      MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
      MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD;
      MXA_EXECUTECOMMAND_1.CMDID = 59;
      MXA_EXECUTECOMMAND_1.BUFFERMODE = 0;
      MXA_EXECUTECOMMAND_1.COMMANDSIZE = 3;
      MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
      MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = false;
      MXA_EXECUTECOMMAND_1.OnCycle();

      if ( MXA_EXECUTECOMMAND_1.WRITECMDPAR )
      {
        // The function ID goes into integer slot 41, past the 40 parameter slots. All 40 slots are
        // then copied, not just the first PARAMETERCOUNT.
        GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[41] = GLOBAL.INT_TO_DINT( TECHFUNCTIONID );
        for ( I = 1; I <= 40; I++ )
        {
          GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[I] = BOOL_DATA[I];
          GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[I] = INT_DATA[I];
          GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[I] = REAL_DATA[I];
        }
      }

      if ( MXA_EXECUTECOMMAND_1.READCMDDATARET & ( NSTATE == 0 ) )
      {
        for ( int _a = 1; _a <= 12; _a++ )
        {
          RETURNVALUE[_a] = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[_a];
        }
        
        NSTATE = 1;
      }

      BUSY = MXA_EXECUTECOMMAND_1.BUSY;
      ACTIVE = MXA_EXECUTECOMMAND_1.ACTIVE;
      DONE = MXA_EXECUTECOMMAND_1.DONE;
      ABORTED = MXA_EXECUTECOMMAND_1.ABORTED;
      ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
		ERROR =  ERRORID != 0;
      ORDERID = MXA_EXECUTECOMMAND_1.ORDERID;
    }
  }
}
