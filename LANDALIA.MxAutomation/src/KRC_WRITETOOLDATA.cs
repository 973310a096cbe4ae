/*
 * Sends one tool-data write command for an axis group. Each OnCycle checks the group index and
 * feeds the inputs plus a fixed command id to an MXA_EXECUTECOMMAND instance. When that block
 * raises WRITECMDPAR, it fills the group's shared parameter slots in GLOBAL.KRC_AXISGROUPREFARR,
 * and it then mirrors the block's status outputs.
 */
namespace MxA;

public class KRC_WRITETOOLDATA
{
    #region Inputs

    public short AXISGROUPIDX;

    public bool EXECUTECMD;
      
    public short TOOLNO;

    public short BUFFERMODE;

    #endregion


    #region Outputs

    public bool BUSY { get; private set; }

    public bool DONE { get; private set; }

    public bool ABORTED { get; private set; }

    public bool ERROR { get; private set; }

    public int ERRORID { get; private set; }

    public int ORDERID { get; private set; }

    #endregion


    #region InputsType

    public FRAME _TOOLDATA = new();

    /// <summary>
    /// The setter calls CopyFrom on the existing instance instead of swapping the reference, so
    /// _TOOLDATA stays the same object.
    /// </summary>
    public FRAME TOOLDATA
    {
        get => _TOOLDATA;
        set => _TOOLDATA.CopyFrom(value);
    }

    #endregion


    #region FunctionBlocks

    MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new();

    #endregion


    public void OnCycle()
    {
        ORDERID = 0;
        ERRORID = 0;

        //input checks
        if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
        {
            // The index is checked first because it selects an entry of KRC_AXISGROUPREFARR.
            // Returning here skips the inner block, so BUSY, DONE and ABORTED keep their last
            // values.
            ERRORID = 506;
            ERROR = true;
            return;  //return is allowed here
        }

        MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
        MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD;

        MXA_EXECUTECOMMAND_1.CMDID = 21;
        MXA_EXECUTECOMMAND_1.BUFFERMODE = BUFFERMODE;

        MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
        MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
        MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = true;
        MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
        MXA_EXECUTECOMMAND_1.OnCycle();

        // The parameters are written after the inner OnCycle, in the cycle the flag rises:
        // CMDPARINT 1 gets TOOLNO via INT_TO_DINT, and CMDPARREAL 1 to 6 get X, Y, Z, A, B, C.
        if (MXA_EXECUTECOMMAND_1.WRITECMDPAR)
        {
            //command dependent part
            GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = GLOBAL.INT_TO_DINT(TOOLNO);

            GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[1] = TOOLDATA.X;
            GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[2] = TOOLDATA.Y;
            GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[3] = TOOLDATA.Z;
            GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[4] = TOOLDATA.A;
            GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[5] = TOOLDATA.B;
            GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[6] = TOOLDATA.C;
        }
           
        BUSY = MXA_EXECUTECOMMAND_1.BUSY;
        DONE = MXA_EXECUTECOMMAND_1.DONE;
        ABORTED = MXA_EXECUTECOMMAND_1.ABORTED;
        ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
        ERROR = ERRORID != 0;
        ORDERID = MXA_EXECUTECOMMAND_1.ORDERID;
    }
}
