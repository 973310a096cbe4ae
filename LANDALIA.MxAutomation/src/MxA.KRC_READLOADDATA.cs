/*
 * Sends a fixed command carrying a tool number to the axis group through a private
 * MXA_EXECUTECOMMAND. Once return data is readable, it copies ten return slots into the float
 * outputs M, X, Y, Z, A, B, C, JX, JY and JZ. An invalid group index stops the cycle before the
 * executor runs. Otherwise DONE, ERRORID, ERROR and ORDERID follow the executor at the end of each
 * cycle.
 */
using System;

namespace MxA
    {
    public class KRC_READLOADDATA
        {
        public short AXISGROUPIDX ;
        public bool EXECUTECMD ;
        /// <summary>
        /// Written as a 32-bit value into CMDPARINT[1], only in a cycle where the executor raises
        /// WRITECMDPAR. It is the only parameter sent.
        /// </summary>
        public short TOOL ;
        public bool DONE 
            {
            get; private set; 
            }
        /// <summary>
        /// M and the other float outputs are set only when return data is read. Otherwise they keep
        /// their last values, including across an invalid-index cycle.
        /// </summary>
        public float M 
            {
            get; private set; 
            }
        public float X 
            {
            get; private set; 
            }
        public float Y 
            {
            get; private set; 
            }
        public float Z 
            {
            get; private set; 
            }
        public float A 
            {
            get; private set; 
            }
        public float B 
            {
            get; private set; 
            }
        public float C 
            {
            get; private set; 
            }
        public float JX 
            {
            get; private set; 
            }
        public float JY 
            {
            get; private set; 
            }
        public float JZ 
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
          ERROR = true;
          // Leaves DONE and the float outputs as they were. ERROR stays true until a later valid
          // cycle derives it again from ERRORID.
          return;
        }

        //Call KRCINTERFACE method
        MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
        MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD;
        MXA_EXECUTECOMMAND_1.CMDID = 14;
        MXA_EXECUTECOMMAND_1.BUFFERMODE = 0;
        MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
        MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
        MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = false;
        MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
        // Runs after every executor input is assigned, since WRITECMDPAR, READCMDDATARET and DONE
        // are results of this call.
        MXA_EXECUTECOMMAND_1.OnCycle();

        if (MXA_EXECUTECOMMAND_1.WRITECMDPAR)
        {
          //Write data from read variable struct to the command data
          GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = GLOBAL.INT_TO_DINT(TOOL);
        }

        // The slots are cast directly to float, with no GLOBAL conversion helper. Slots 1 to 10
        // map in order to M, X, Y, Z, A, B, C, JX, JY and JZ.
        if (MXA_EXECUTECOMMAND_1.READCMDDATARET)
        {
          //Read the result data from command data struct
          M = (float) GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[1];
          X = (float) GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[2];
          Y = (float) GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[3];
          Z = (float) GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[4];
          A = (float) GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[5];
          B = (float) GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[6];
          C = (float) GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[7];
          JX = (float) GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[8];
          JY = (float) GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[9];
          JZ = (float) GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[10];
        }

        // Copied on every valid cycle, so a caller can check DONE each cycle until it turns true.
        DONE = MXA_EXECUTECOMMAND_1.DONE;
        ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
        ERROR = ERRORID != 0;
        ORDERID = MXA_EXECUTECOMMAND_1.ORDERID;
        }
    }
}
