/*
 * Sends command 44 to one axis group with nine real parameters: a six-component vector X, Y, Z, A,
 * B, C followed by VECTORLIMIT, MAXDURATION and TORQUEOFFSETVALUE. OnCycle validates the group
 * index, drives MXA_EXECUTECOMMAND with the caller's BUFFERMODE and both execution modes enabled,
 * and copies its status back.
 */
namespace MxA
{
  public class KRC_VECTORMOVEON
  {
    public short AXISGROUPIDX;
    public bool EXECUTECMD;
    public float X;
    public float Y;
    public float Z;
    public float A;
    public float B;
    public float C;
    public float VECTORLIMIT;
    public float MAXDURATION;
    public float TORQUEOFFSETVALUE;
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

      // The group index is checked first because it selects the KRC_AXISGROUPREFARR entry written
      // below. On failure, BUSY, DONE and ABORTED keep their values from the previous cycle.
      if ( ( AXISGROUPIDX < 1 ) | ( AXISGROUPIDX > 5 ) )
      {
        ERRORID = 506;
        ERROR = true;
        return;
      }

      MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
      MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD;
      MXA_EXECUTECOMMAND_1.CMDID = 44;
      MXA_EXECUTECOMMAND_1.BUFFERMODE = BUFFERMODE;
      MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
      MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
      MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = true;
      MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
      MXA_EXECUTECOMMAND_1.OnCycle();

      // The parameters go into CMDPARREAL slots 1 to 9 in the order listed. They are written only
      // on cycles where the command block raises WRITECMDPAR, so values set on other cycles are
      // not written.
      if ( MXA_EXECUTECOMMAND_1.WRITECMDPAR )
      {
        GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[1] = X;
        GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[2] = Y;
        GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[3] = Z;
        GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[4] = A;
        GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[5] = B;
        GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[6] = C;
        GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[7] = VECTORLIMIT;
        GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[8] = MAXDURATION;
        GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[9] = TORQUEOFFSETVALUE;
      }

      BUSY = MXA_EXECUTECOMMAND_1.BUSY;
      DONE = MXA_EXECUTECOMMAND_1.DONE;
      ABORTED = MXA_EXECUTECOMMAND_1.ABORTED;
      ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
		ERROR =  ERRORID != 0;
      ORDERID = MXA_EXECUTECOMMAND_1.ORDERID;
    }
  }
}
