namespace MxA;

/// <summary>
/// Generic command block: issues an order ID per rising edge of EXECUTE, hands the command over,
/// polls its state and maps the result to outputs. Must be called every cycle so edges are seen.
/// </summary>
public class MC_EXECUTECOMMAND
{
    #region Inputs

    public short AXISGROUPIDX;

    public bool EXECUTE;

    public int CMDID;

    public short QUEUEMODE;

    public short COMMANDSIZE;

    public bool ENABLEDIRECTEXE;

    public bool ENABLEQUEUEEXE;

    public bool IGNOREINIT;

    #endregion


    #region Outputs

    public bool WRITECMDPAR { get; private set; }

    public bool COMDONE { get; private set; }

    public bool COMBUSY { get; private set; }

    public bool BUSY { get; private set; }

    public bool ACTIVE { get; private set; }

    public bool DONE { get; private set; }

    public bool COMMANDABORTED { get; private set; }

    public bool ERROR { get; private set; }

    public int ERRORID { get; private set; }

    public bool READCMDDATARET { get; private set; }

    public int ORDERID { get; private set; }

    #endregion

    #region Mems

    private short M_STATE;

    private int M_ORDERID;

    private bool M_EXECUTELAST;

    private bool M_RE_EXECUTE;

    private bool M_FE_EXECUTE;

    private short M_COMMANDSIZE;

    private int M_INTERRORID;

    private int M_GLOBALERRORID;

    #endregion

    #region FunctionBlocks

    MXA_RESETCOMMAND RESETCOMMAND_1 = new();
        
    MXA_GETORDERSTATE GETORDERSTATE_1 = new();

    KRC_ERROR KRC_ERROR_1 = new();

    #endregion


    public void OnCycle()
    {
        // RE/FE flip-flop
        if (EXECUTE && !M_EXECUTELAST)
        {
            //restart blocked when still executing
            if (M_STATE == 1)
            {
                M_INTERRORID = 543;
            }
            else
            {
                M_STATE = 0;
                M_ORDERID = 0;
                M_INTERRORID = 0;
            }

            M_RE_EXECUTE = true;
        }

        // Falling edge is remembered for this cycle only and used at the end to clear latched
        // result outputs.
        if (!EXECUTE && M_EXECUTELAST)
        {
            M_FE_EXECUTE = true;
        }

        M_EXECUTELAST = EXECUTE;

        WRITECMDPAR = false;
        READCMDDATARET = false;

        // general checks
        if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
        {
            M_INTERRORID = 506;
        }
        else
        {
            //user has to wait until reference data are read
            if (!GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].READDONE)
            {
                M_INTERRORID = 507;
            }

            //typically the group is initialized by PLC
            if (!GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].READAXISGROUPINIT)
            {
                M_INTERRORID = 508;
            }
        }

        // new execution start
        if (M_RE_EXECUTE && M_INTERRORID == 0)
        {
            M_STATE = 1;

            //queue mode selected
            //enabled by PLC
            if ((QUEUEMODE == 0 && !ENABLEDIRECTEXE) || (QUEUEMODE > 0 && !ENABLEQUEUEEXE))
            {
                M_INTERRORID = 502;
            }

            //initialized by PLC
            if (!GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INITIALIZED && !IGNOREINIT)
            {
                M_INTERRORID = 508;
            }

            if (!GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].ONLINE)
            {
                M_INTERRORID = 509;
            }
        }

        //execute command when no error (not executing, no error, re_execute)
        if (M_STATE == 1 && M_INTERRORID == 0)
        {
            if (M_RE_EXECUTE)
            {
                // Order IDs are counted per axis group and shared by all blocks on that group;
                // wrapping back to 1 keeps 0 free as the idle marker.
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].LASTORDERID = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].LASTORDERID + 1;

                if (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].LASTORDERID >= int.MaxValue)
                {
                    GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].LASTORDERID = 1;
                }

                M_ORDERID = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].LASTORDERID;
            }
            
            //check if the KRC is idle or finished (STATE_FINISHED)
            if (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.ORDERIDRET == M_ORDERID)
            {
                if (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDIDRET == CMDID)
                {
                    if (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETCSPLC == GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETCSKRC)
                    {
                        // Direct orders finish on the reply itself (state 15); queued orders move
                        // to state 5 and are then tracked by polling.
                        if (QUEUEMODE == 0)
                        {
                            M_STATE = 15;

                            READCMDDATARET = true;
                        }
                        else
                        {
                            M_STATE = 5;
                        }
                    }
                    else
                    {
                        M_INTERRORID = 512;
                    }
                }
                else
                {
                    M_INTERRORID = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDIDRET * -1;
                }
                   
                //reset command structure
                RESETCOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
                RESETCOMMAND_1.OnCycle();
            }
            else
            {
                //the HMI has to be in command state
                if (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.ORDERID == 0 && GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.COMMANDID == 0 && GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].ONLINE)
                {
                    if (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INITIALIZED || IGNOREINIT)
                    {
                        // For QUEUEMODE 2 and above the handover waits while the controller queue
                        // holds 80 or more entries.
                        if (QUEUEMODE < 2 || GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.QUEUECOUNT < 80)
                        {
                            //reset command state 
                            RESETCOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
                            RESETCOMMAND_1.OnCycle();
                                
                            GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.ORDERID = M_ORDERID;
                            GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.COMMANDID = CMDID;
                            GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.BUFFERMODE = GLOBAL.INT_TO_DINT(QUEUEMODE);

                            M_COMMANDSIZE = COMMANDSIZE;
                            // Size outside 1..3 is reported as 517 but the slot is still written
                            // with 3.
                            if (COMMANDSIZE < 1 || COMMANDSIZE > 3)
                            {
                                M_INTERRORID = 517;
                                M_COMMANDSIZE = 3;
                            }

                            GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.COMMANDSIZE = M_COMMANDSIZE;

                            //command dependent part
                            WRITECMDPAR = true;
                        }
                    }
                }
            }
        }

        // wait for command sent to KRC
        if (M_STATE > 1 && M_STATE < 15 && M_INTERRORID == 0)
        {
            //poll the order state from KRC
            GETORDERSTATE_1.AXISGROUPIDX = AXISGROUPIDX;
            GETORDERSTATE_1.ORDERID = M_ORDERID;
            GETORDERSTATE_1.OnCycle();

            if (GETORDERSTATE_1.ORDERSTATE > 0)
            {
                if (GETORDERSTATE_1.ORDERSTATE == 5 && M_STATE < 10)
                {
                    M_STATE = 10;
                }
                   
                if (GETORDERSTATE_1.ORDERSTATE == 6 && M_STATE < 15)
                {
                    M_STATE = 15;
                }

                if (GETORDERSTATE_1.ORDERSTATE == 8 && M_STATE < 20)
                {
                    M_STATE = 20;
                }
            }
        }

        // set state on error
        if (M_INTERRORID != 0)
        {
            // Negative state encodes the error, e.g. 509 gives state -509, which keeps BUSY and
            // DONE false.
            M_STATE = (short)(GLOBAL.DINT_TO_INT(M_INTERRORID) * -1);
            if (AXISGROUPIDX >= 1 && AXISGROUPIDX <= 5)
            {
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTFBERRORID = M_INTERRORID;
            }
        }

        //get error id
        KRC_ERROR_1.AXISGROUPIDX = AXISGROUPIDX;
        KRC_ERROR_1.MESSAGERESET = false;
        KRC_ERROR_1.OnCycle();

        M_GLOBALERRORID = KRC_ERROR_1.ERRORID;    //this is NOT an interface error id (stop message -> group not initialized)

        //show interface error id first (e.g. busy or group not inizialized)
        ERRORID = M_INTERRORID;
        // Controller errors are shown only when there is no interface error and the order is not
        // finished or aborted.
        if (ERRORID == 0 && M_STATE < 15 && M_GLOBALERRORID != 0)
        {
            ERRORID = M_GLOBALERRORID;
        }

        //output states
        BUSY = M_STATE > 0 && M_STATE < 15 && ERRORID == 0;
        ACTIVE = M_STATE == 10 && ERRORID == 0;
        DONE = M_STATE == 15;
        COMMANDABORTED = M_STATE == 20;
        COMBUSY = M_STATE > 1 && M_STATE < 15;
        // COMDONE stays true from handover on, including done and aborted states.
        COMDONE = M_STATE > 1;
        ERROR = ERRORID != 0;

        // reset if done, error or abort (like FB Timer)  
        // execute must be set to false to confirm the reset - then the block is ready for the next order
        // alternative: executeCmd = false in PLC application (if done, errorid = 0)
        if (DONE || ERROR || COMMANDABORTED)
        {
            // Internal state is kept until EXECUTE is low, so outputs stay latched while the PLC
            // holds EXECUTE high.
            if (!EXECUTE)
            {
                M_STATE = 0;
                M_ORDERID = 0;
                M_INTERRORID = 0;
            }
        }

        // optional: reset outputs when execute is set to false, so the PLC application detect rising signals       
        // error id has to be checked after done output signal to diagnose the last order
        if (DONE && M_FE_EXECUTE)
        {
            DONE = false;
            COMDONE = false;
        }

        if (ERROR && M_FE_EXECUTE)
        {
            ERROR = false;
        }

        if (COMMANDABORTED && M_FE_EXECUTE)
        {
            COMMANDABORTED = false;
        }

        if (ERRORID != 0 && M_FE_EXECUTE)
        {
            ERRORID = 0;
        }
           
        M_RE_EXECUTE = false;
        M_FE_EXECUTE = false;

        ORDERID = M_ORDERID;
    }
}
