/*
 * On the rising edge of EXECUTECMD, records the axis group's current tool, base, interpolation
 * mode, Cartesian pose and axis values into POSITIONARRAY[INDEX]. It then sends command 34,
 * carrying that index, to the group. OnCycle validates first, captures on the edge, then drives
 * MXA_EXECUTECOMMAND and mirrors its result.
 */
namespace MxA
{
  public class KRC_TOUCHUP
  {
    public short AXISGROUPIDX;
    public bool EXECUTECMD;
    public short INDEX;
    public POSITION_ARRAY POSITIONARRAY;
    private MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();
    private R_TRIG R_TRIG_1 = new R_TRIG();
    /// <summary>
    /// Holds the index captured at the rising edge. This value, not the live INDEX, is written as
    /// the command parameter, so a later change to INDEX does not change what is sent.
    /// </summary>
    private short M_POSINDEX = 0;
    public bool DONE { get; private set; }
    public bool ERROR { get; private set; }
    public int ERRORID { get; private set; }
    public int ORDERID { get; private set; }

    public void OnCycle()
    {
      ORDERID = 0;
      ERRORID = 0;
      ERROR = true;

      if ( ( AXISGROUPIDX < 1 ) | ( AXISGROUPIDX > 5 ) )
      {
        ERRORID = 506;
        ERROR = true;
        return;
      }

      // These checks run only while EXECUTECMD is true, and a later failing check overwrites an
      // earlier one. With INDEX 0 and the group offline, ERRORID ends as 509. Precedence from
      // highest is 514, 508, 509, 513.
      if ( EXECUTECMD )
      {
        if ( ( INDEX < 1 ) | ( INDEX > 100 ) )
        {
          ERRORID = 513;
        }

        if ( !GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].ONLINE )
        {
          ERRORID = 509;
        }

        if ( !GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INITIALIZED )
        {
          ERRORID = 508;
        }

        if ( !GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.POSACTVALID )
        {
          ERRORID = 514;
        }
      }

      if ( ERRORID != 0 )
      {
        ERROR = true;
        return;
      }

      // The R_TRIG output Q is true only on the cycle where EXECUTECMD goes from false to true, so
      // the pose is sampled once per execution.
      R_TRIG_1.CLK = EXECUTECMD;
      R_TRIG_1.OnCycle();

      if ( R_TRIG_1.Q )
      {
        POSITIONARRAY[INDEX].COORDSYS_1.TOOL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.TOOLACT;
        POSITIONARRAY[INDEX].COORDSYS_1.BASE = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.BASEACT;
        POSITIONARRAY[INDEX].COORDSYS_1.IPO_MODE = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.IPOMODEACT;
        POSITIONARRAY[INDEX].E6POS_1 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.POSACT;
        POSITIONARRAY[INDEX].E6AXIS_1 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.AXISACT;
        M_POSINDEX = INDEX;
      }

      MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
      MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD;
      MXA_EXECUTECOMMAND_1.CMDID = 34;
      MXA_EXECUTECOMMAND_1.BUFFERMODE = 0;
      MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
      MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
      MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = false;
      MXA_EXECUTECOMMAND_1.OnCycle();

      if ( MXA_EXECUTECOMMAND_1.WRITECMDPAR )
      {
        GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = GLOBAL.INT_TO_DINT( M_POSINDEX );
      }

      DONE = MXA_EXECUTECOMMAND_1.DONE;
      ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
		ERROR =  ERRORID != 0;
      ORDERID = MXA_EXECUTECOMMAND_1.ORDERID;
    }
  }
}
