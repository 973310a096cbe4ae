using System;

namespace MxA
    {
    /// <summary>
    /// Function block that reads one digital output, selected by NUMBER, through command id 9.
    /// </summary>
    public class KRC_READDIGITALOUTPUT
        {
        public short AXISGROUPIDX ;
        public bool EXECUTECMD ;
        public short NUMBER ;
        public bool DONE 
            {
            get; private set; 
            }
        public bool VALUE 
            {
            get; private set; 
            }
        public bool ERROR 
            {
            get; private set; 
            }
        public Int32 ERRORID 
            {
            get; private set; 
            }
        public Int32 ORDERID 
            {
            get; private set; 
            }
    
        private MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();

        //=============================================================================

        public void OnCycle()
        {

        //Order is finished
        ORDERID = 0;

        //No error
        ERRORID = 0;

        //Parameter check
        //Check if AxisgroupIdx parameter is valid
        if ((AXISGROUPIDX < 1) || (AXISGROUPIDX > 5))
        {
          //Set error id and action error flag and return
          ERRORID = 506;
          // DONE and VALUE keep their previous values when the axis-group index is rejected.
          ERROR = true;
          return;
        }

        //Call KRCINTERFACE method
        MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
        MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD;
        MXA_EXECUTECOMMAND_1.CMDID = 9;
        MXA_EXECUTECOMMAND_1.BUFFERMODE = 0;
        MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
        MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
        MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = false;
        // Unlike the other read blocks, IGNOREINIT is never assigned here. The command block's own
        // value for it therefore applies.
        MXA_EXECUTECOMMAND_1.OnCycle();

        if (MXA_EXECUTECOMMAND_1.WRITECMDPAR)
        {
          //Write data from read variable struct to the command data
          GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = GLOBAL.INT_TO_DINT(NUMBER);
        }

        // VALUE is updated only in the cycle when the return data is ready; otherwise it holds the
        // last value read.
        if (MXA_EXECUTECOMMAND_1.READCMDDATARET)
        {
          //Read the result data from command data struct
          VALUE = GLOBAL.REAL_TO_BOOL(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[1]);
        }

        DONE = MXA_EXECUTECOMMAND_1.DONE;
        ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
        ERROR = ERRORID != 0;
        ORDERID = MXA_EXECUTECOMMAND_1.ORDERID;
        }
    }
}
