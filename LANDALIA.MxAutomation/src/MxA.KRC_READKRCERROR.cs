/*
 * Sends a fixed command to the axis group with OFFSET as its parameter and, once return data is
 * readable, unpacks a message count and ten message values from the return slots. Progress, errors
 * and order id are copied from a private MXA_EXECUTECOMMAND. STOPMESS is read from the group's
 * global state on every valid cycle, independent of the command.
 */
using System;

namespace MxA
    {
    public class KRC_READKRCERROR
        {
        public short AXISGROUPIDX ;
        public bool EXECUTECMD ;
        /// <summary>
        /// Widened with INT_TO_DINT into CMDPARINT[1], and only in a cycle where the executor
        /// raises WRITECMDPAR.
        /// </summary>
        public short OFFSET ;
        public bool DONE 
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
        /// <summary>
        /// Read from AUTEXTSTATE on every cycle with a valid group index, whether or not the
        /// command has run or finished.
        /// </summary>
        public bool STOPMESS 
            {
            get; private set; 
            }
        /// <summary>
        /// Taken from return slot 1 via REAL_TO_INT. The ten messages come from slots 2 to 11, each
        /// via REAL_TO_DINT.
        /// </summary>
        public Int16 MESSAGECOUNT 
            {
            get; private set; 
            }
        public Int32 MESSAGE1 
            {
            get; private set; 
            }
        public Int32 MESSAGE2 
            {
            get; private set; 
            }
        public Int32 MESSAGE3 
            {
            get; private set; 
            }
        public Int32 MESSAGE4 
            {
            get; private set; 
            }
        public Int32 MESSAGE5 
            {
            get; private set; 
            }
        public Int32 MESSAGE6 
            {
            get; private set; 
            }
        public Int32 MESSAGE7 
            {
            get; private set; 
            }
        public Int32 MESSAGE8 
            {
            get; private set; 
            }
        public Int32 MESSAGE9 
            {
            get; private set; 
            }
        public Int32 MESSAGE10 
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
        //Check axis group index of current Axisgroup
        if ((AXISGROUPIDX < 1) || (AXISGROUPIDX > 5))
        {
          //Set error id and action error flag and return
          ERRORID = 506;
          ERROR = true;
          // Returns before the executor and STOPMESS are updated, so those outputs, DONE and the
          // messages keep their last values.
          return;
        }

        //Call KRC axisgroup method
        MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
        MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD;
        MXA_EXECUTECOMMAND_1.CMDID = 24;
        MXA_EXECUTECOMMAND_1.BUFFERMODE = 0;
        MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
        MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
        MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = false;
        MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
        // The flags checked below are outputs of this call, so it must run after all executor
        // inputs are assigned.
        MXA_EXECUTECOMMAND_1.OnCycle();

        if (MXA_EXECUTECOMMAND_1.WRITECMDPAR)
        {
          //Write the offset to the command data
          GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = GLOBAL.INT_TO_DINT(OFFSET);
        }

        // The message fields change only in a cycle where return data is readable; otherwise they
        // hold the last values read.
        if (MXA_EXECUTECOMMAND_1.READCMDDATARET)
        {
          //Read the result data from cmd state and write it into read variable struct
          MESSAGECOUNT = GLOBAL.REAL_TO_INT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[1]);
          // MESSAGEn comes from slot n+1, because slot 1 carries the count. For example, MESSAGE10
          // comes from slot 11.
          MESSAGE1 = GLOBAL.REAL_TO_DINT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[2]);
          MESSAGE2 = GLOBAL.REAL_TO_DINT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[3]);
          MESSAGE3 = GLOBAL.REAL_TO_DINT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[4]);
          MESSAGE4 = GLOBAL.REAL_TO_DINT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[5]);
          MESSAGE5 = GLOBAL.REAL_TO_DINT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[6]);
          MESSAGE6 = GLOBAL.REAL_TO_DINT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[7]);
          MESSAGE7 = GLOBAL.REAL_TO_DINT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[8]);
          MESSAGE8 = GLOBAL.REAL_TO_DINT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[9]);
          MESSAGE9 = GLOBAL.REAL_TO_DINT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[10]);
          MESSAGE10 = GLOBAL.REAL_TO_DINT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[11]);
        }

        DONE = MXA_EXECUTECOMMAND_1.DONE;
        STOPMESS = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.STOPMESS;
        ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
        // Any nonzero executor ERRORID sets ERROR; zero clears it.
        ERROR = ERRORID != 0;
        ORDERID = MXA_EXECUTECOMMAND_1.ORDERID;
        }
    }
}
