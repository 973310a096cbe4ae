/*
 * Sends one workspace write command for an axis group. Each OnCycle checks the group index and
 * drives an MXA_EXECUTECOMMAND instance with a fixed command id. When that block raises
 * WRITECMDPAR, it writes the workspace number, mode and box values into the group's entry of
 * GLOBAL.KRC_AXISGROUPREFARR, then copies the block's status to the outputs.
 */
namespace MxA;

public class KRC_WRITEWORKSPACE
{
    #region Inputs

    public short AXISGROUPIDX;

    public bool EXECUTECMD;

    public short WORKSPACENO;

    public short WORKSPACEMODE;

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

    public BOX _WORKSPACEDATA = new();

    public BOX WORKSPACEDATA
    {
        get => _WORKSPACEDATA;
        // Assigning WORKSPACEDATA passes the value to CopyFrom on the existing BOX, so
        // _WORKSPACEDATA keeps the same object.
        set => _WORKSPACEDATA.CopyFrom(value);
    }

    #endregion

    
    #region FunctionBlocks

    MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new();

    #endregion

    
    public void OnCycle()
    {
        ORDERID = 0;
        // Both ids are cleared each cycle, so a cycle rejected below reports order id 0 with error
        // 506.
        ERRORID = 0;

        //input checks
        if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
        {
            ERRORID = 506;
            ERROR = true;
            // Returning before the inner block runs leaves BUSY, DONE and ABORTED at their
            // previous values. ERROR stays true until a cycle with a valid index reaches the
            // status copy at the end.
            return;  //return is allowed here
        }

        MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
        MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD;

        MXA_EXECUTECOMMAND_1.CMDID = 48;
        MXA_EXECUTECOMMAND_1.BUFFERMODE = BUFFERMODE;

        MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
        MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
        MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = true;
        MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
        MXA_EXECUTECOMMAND_1.OnCycle();

        // Parameters are filled only in a cycle where the inner block raised WRITECMDPAR, after
        // its OnCycle; CMDPARINT 1 and 2 take WORKSPACENO and WORKSPACEMODE as given.
        if (MXA_EXECUTECOMMAND_1.WRITECMDPAR)
        {
            //command dependent part
            GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = WORKSPACENO;
            GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[2] = WORKSPACEMODE;

            GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[1] = WORKSPACEDATA.X;
            GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[2] = WORKSPACEDATA.Y;
            GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[3] = WORKSPACEDATA.Z;
            GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[4] = WORKSPACEDATA.A;
            GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[5] = WORKSPACEDATA.B;
            GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[6] = WORKSPACEDATA.C;
            // CMDPARREAL 7 to 12 continue after the X to C values with X1, X2, Y1, Y2, Z1, Z2, in
            // that order.
            GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[7] = WORKSPACEDATA.X1;
            GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[8] = WORKSPACEDATA.X2;
            GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[9] = WORKSPACEDATA.Y1;
            GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[10] = WORKSPACEDATA.Y2;
            GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[11] = WORKSPACEDATA.Z1;
            GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[12] = WORKSPACEDATA.Z2;
        }

        BUSY = MXA_EXECUTECOMMAND_1.BUSY;
        DONE = MXA_EXECUTECOMMAND_1.DONE;
        ABORTED = MXA_EXECUTECOMMAND_1.ABORTED;
        ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
        // ERROR is derived from the copied id rather than read from the inner block: an id of 0
        // gives false, and any other value gives true.
        ERROR = ERRORID != 0;
        ORDERID = MXA_EXECUTECOMMAND_1.ORDERID;
    }
}
