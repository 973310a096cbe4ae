/*
 * Sends command id 60 for one axis group through an owned MXA_EXECUTECOMMAND block and turns the
 * reply into an error id. Each OnCycle call checks the group index and drives the command block
 * with EXECUTECMD. When that block signals WRITECMDPAR, the call writes the integer setting and
 * eleven real values into the group's shared COMMAND parameter arrays. When it signals
 * READCMDDATARET, a status value is read from CMDDATARETURN[9] and latched in NSTATE until
 * EXECUTECMD drops, and DONE needs both the command block's DONE and that latch.
 */
namespace MxA
{
    public class KRC_LDDCONFIG
    {
        public KRC_LDDCONFIG()
        {
        }
        /// <summary>
        /// Handles the command handshake; this class only fills in parameters and reads the
        /// returned status.
        /// </summary>
        private MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();
        public short AXISGROUPIDX = 0;
        public bool EXECUTECMD = false;
        public short LOADA3SETTINGS = 0;
        public float M_A3 = 0;
        public float X_A3 = 0;
        public float Y_A3 = 0;
        public float Z_A3 = 0;
        public float A_A3 = 0;
        public float B_A3 = 0;
        public float C_A3 = 0;
        public float JX_A3 = 0;
        public float JY_A3 = 0;
        public float JZ_A3 = 0;
        public float MASS = 0;
        public bool BUSY
        {
            get;
            private set;
        }
        public bool DONE
        {
            get;
            private set;
        }
        public bool ERROR
        {
            get;
            private set;
        }
        public int ERRORID
        {
            get;
            private set;
        }
        public int ORDERID
        {
            get;
            private set;
        }
        /// <summary>
        /// Status read from the reply as a float; it is converted and mapped each cycle while
        /// NSTATE is 1.
        /// </summary>
        private float ERR_STATUS = 0;
        private short NERR = 0;
        /// <summary>
        /// Becomes 1 once a reply has been read, and is reset to 0 whenever EXECUTECMD is false, so
        /// a new command starts without the old status.
        /// </summary>
        private short NSTATE = 0;
        private int NORDERID = 0;
        public void OnCycle()
        {
            this.ORDERID = 0;
            this.ERRORID = 0;
            if (((this.AXISGROUPIDX < 1) || (this.AXISGROUPIDX > 5)))
            {
                this.ERRORID = 506;
                this.ERROR = true;
                return;
            }
            // The reset happens before the command block runs, so dropping EXECUTECMD clears the
            // latched reply in the same cycle.
            if (!this.EXECUTECMD)
            {
                this.NSTATE = 0;
            }
            this.MXA_EXECUTECOMMAND_1.AXISGROUPIDX = this.AXISGROUPIDX;
            this.MXA_EXECUTECOMMAND_1.EXECUTE = this.EXECUTECMD;
            this.MXA_EXECUTECOMMAND_1.CMDID = 60;
            // One command slot, buffer mode 0, direct execution only and no queueing.
            this.MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
            this.MXA_EXECUTECOMMAND_1.BUFFERMODE = 0;
            this.MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
            this.MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = false;
            this.MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
            this.MXA_EXECUTECOMMAND_1.OnCycle();
            if (this.MXA_EXECUTECOMMAND_1.WRITECMDPAR)
            {
                // The setting goes to CMDPARINT[1] and the reals fill CMDPARREAL[1] to [11] in
                // field order; index 0 of either array is not written.
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARINT[1] = GLOBAL.INT_TO_DINT(this.LOADA3SETTINGS);
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARREAL[1] = this.M_A3;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARREAL[2] = this.X_A3;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARREAL[3] = this.Y_A3;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARREAL[4] = this.Z_A3;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARREAL[5] = this.A_A3;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARREAL[6] = this.B_A3;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARREAL[7] = this.C_A3;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARREAL[8] = this.JX_A3;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARREAL[9] = this.JY_A3;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARREAL[10] = this.JZ_A3;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARREAL[11] = this.MASS;
                // Order id captured at the moment the parameters are written.
                this.NORDERID = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.ORDERID;
            }
            if (this.MXA_EXECUTECOMMAND_1.READCMDDATARET)
            {
                this.ERR_STATUS = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[9];
                this.NSTATE = 1;
            }
            if ((this.NSTATE == 1))
            {
                // Reply codes -108 to -114 map one to one to error ids 550 to 556, so -108 gives
                // 550 and -114 gives 556; any other code, such as 0, gives 0.
                this.NERR = GLOBAL.REAL_TO_INT(this.ERR_STATUS);
                switch (this.NERR)
                {
                    case -108:
                        this.ERRORID = 550;
                        break;
                    case -109:
                        this.ERRORID = 551;
                        break;
                    case -110:
                        this.ERRORID = 552;
                        break;
                    case -111:
                        this.ERRORID = 553;
                        break;
                    case -112:
                        this.ERRORID = 554;
                        break;
                    case -113:
                        this.ERRORID = 555;
                        break;
                    case -114:
                        this.ERRORID = 556;
                        break;
                    default:
                        this.ERRORID = 0;
                        break;
                }
            }
            // A command block error overrides the translated reply error.
            if ((this.MXA_EXECUTECOMMAND_1.ERRORID != 0))
            {
                this.ERRORID = this.MXA_EXECUTECOMMAND_1.ERRORID;
            }
            this.BUSY = this.MXA_EXECUTECOMMAND_1.BUSY;
            // DONE requires the reply to have been read; a finished command without a read reply
            // does not report DONE.
            this.DONE = (this.MXA_EXECUTECOMMAND_1.DONE && this.NSTATE == 1);
            this.ERROR = (this.ERRORID != 0);
            this.ORDERID = this.MXA_EXECUTECOMMAND_1.ORDERID;
        }
    }
}
