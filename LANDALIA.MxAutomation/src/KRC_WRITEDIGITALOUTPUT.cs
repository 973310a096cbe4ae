/*
 * Each cycle, the block checks the axis group index and then drives its own command executor with
 * command 10. When the executor reports WRITECMDPAR, it fills the group's command parameter slots
 * with the continue flag, the value and the output number. Finally it copies the executor's status
 * out. An index outside 1 to 5 sets error 506 and returns before the executor runs.
 */
namespace MxA
{
  /// <summary>
  /// Sets a digital output with command 10, sending the number, value and continue flag.
  /// </summary>
  public class KRC_WRITEDIGITALOUTPUT
  {
    public short AXISGROUPIDX;
    public bool EXECUTECMD;
    public short NUMBER;
    public bool VALUE;
    public bool BCONTINUE;
    public short BUFFERMODE;
    private MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();
    public bool BUSY { get; private set; }
    public bool DONE { get; private set; }
    public bool ABORTED { get; private set; }
    public bool ERROR { get; private set; }
    public int ERRORID { get; private set; }
    public int ORDERID { get; private set; }

    public void OnCycle()
    {
      ORDERID = 0;
      ERRORID = 0;

      // For example, 0 or 6 fails the check, so the group array is never indexed with it.
      if ( ( AXISGROUPIDX < 1 ) | ( AXISGROUPIDX > 5 ) )
      {
        ERRORID = 506;
        ERROR = true;
        return;
      }

      MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
      MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD;
      MXA_EXECUTECOMMAND_1.CMDID = 10;
      MXA_EXECUTECOMMAND_1.BUFFERMODE = BUFFERMODE;
      MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
      MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
      MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = true;
      MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
      MXA_EXECUTECOMMAND_1.OnCycle();

      // The executor is cycled first, and this reads the WRITECMDPAR flag it reports for the same
      // cycle.
      if ( MXA_EXECUTECOMMAND_1.WRITECMDPAR )
      {
        // Same slots as KRC_WAITFORINPUT: bool 1 for BCONTINUE, bool 2 for the value, int 1 for
        // the output number.
        GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[1] = BCONTINUE;
        GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[2] = VALUE;
        GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = GLOBAL.INT_TO_DINT( NUMBER );
      }

      BUSY = MXA_EXECUTECOMMAND_1.BUSY;
      DONE = MXA_EXECUTECOMMAND_1.DONE;
      ABORTED = MXA_EXECUTECOMMAND_1.ABORTED;
      ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
      ERROR = ERRORID != 0;
      ORDERID = MXA_EXECUTECOMMAND_1.ORDERID;
    }
  }
}
