/*
 * Computes joint positions for a Cartesian target on one axis group as a sequence of three
 * controller commands, stepped by NSTATE. A queued command 54 sends the target pose, the start
 * axis values and the check flags, and records its order ID. Two direct command 55 requests then
 * fetch the result using that order ID: first the six robot axes with a status value, then the six
 * external axes. When both replies are in, the axes are published in AXISPOSITION and the status
 * is turned into ERRORID. EXECUTECMD is held from start to finish; dropping it resets the
 * sequence.
 */
namespace MxA
{
    public class KRC_INVERSE
    {
        #region Internal Subroutine(s)

        MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_0 = new MXA_EXECUTECOMMAND();
        MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();
        MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_2 = new MXA_EXECUTECOMMAND();

        #endregion

        #region Internal Properties

        /// <summary>
        /// Step of the sequence: 0 sends the pose, 1 reads the robot axes, 2 reads the external
        /// axes, 3 is finished, and 9 means a command error stopped it. Only a low EXECUTECMD
        /// brings it back to 0.
        /// </summary>
        private short NSTATE;
        /// <summary>
        /// Order ID of the queued command 54. It is passed as CMDPARINT[2] of both command 55
        /// requests.
        /// </summary>
        private int NORDERID;
        /// <summary>
        /// Status from return slot 9 of the first read. It is held here because the second read
        /// reuses the shared CMDDATARETURN before the status is evaluated in step 3.
        /// </summary>
        private float ERR_STATUS;
        private short NERR;

        #endregion

        #region Application Properties

        // Inputs
        public short AXISGROUPIDX;
        public bool EXECUTECMD;
        public E6POS _POSITION = new E6POS();

        /// <summary>
        /// The setter calls CopyFrom on the existing object instead of replacing the reference, so
        /// _POSITION keeps the same instance.
        /// </summary>
        public E6POS POSITION
        {
            get { return _POSITION; }
            set { _POSITION.CopyFrom(value); }
        }
        public bool POSVALIDS;
        public bool POSVALIDT;
        public E6AXIS _START_AXIS = new E6AXIS();

        public E6AXIS START_AXIS
        {
            get { return _START_AXIS; }
            set { _START_AXIS.CopyFrom(value); }
        }
        public bool CHECKSOFTEND;
        public short BUFFERMODE;

        // Outputs
        public bool BUSY { get; private set; }
        public bool DONE { get; private set; }
        public E6AXIS _AXISPOSITION = new E6AXIS();

        public E6AXIS AXISPOSITION
        {
            get { return _AXISPOSITION; }
            private set { _AXISPOSITION.CopyFrom(value); }
        }
        public bool ABORTED { get; private set; }
        public bool ERROR { get; private set; }
        public int ERRORID { get; private set; }
        public int ORDERID { get; private set; }

        #endregion

        /// <summary>
        /// Working copy filled piece by piece from the two replies. Because the getter returns the
        /// backing object, assignments such as M_POSITION.A1 write straight into it. It is copied
        /// to AXISPOSITION only in step 3 or on a reset.
        /// </summary>
        private E6AXIS _M_POSITION = new E6AXIS();

        private E6AXIS M_POSITION
        {
            get { return _M_POSITION; }
            set { _M_POSITION.CopyFrom(value); }
        }

        public void OnCycle()
        {
            ORDERID = 0;

            if ((AXISGROUPIDX < 1) || (AXISGROUPIDX > 5))
            {
                ERRORID = 506;
                ERROR = true;
                return;
            }

            // With EXECUTECMD low, the error code is cleared and the step, the stored order ID and
            // both joint sets are reset to zero. The next rising EXECUTECMD therefore starts a
            // fresh request from step 0.
            if (!EXECUTECMD)
            {
                ERRORID = 0;
            }

            if (!EXECUTECMD)
            {
                NSTATE = 0;
                NORDERID = 0;
                M_POSITION.A1 = 0.0f;
                M_POSITION.A2 = 0.0f;
                M_POSITION.A3 = 0.0f;
                M_POSITION.A4 = 0.0f;
                M_POSITION.A5 = 0.0f;
                M_POSITION.A6 = 0.0f;
                M_POSITION.E1 = 0.0f;
                M_POSITION.E2 = 0.0f;
                M_POSITION.E3 = 0.0f;
                M_POSITION.E4 = 0.0f;
                M_POSITION.E5 = 0.0f;
                M_POSITION.E6 = 0.0f;
                AXISPOSITION = M_POSITION;
            }

            MXA_EXECUTECOMMAND_0.AXISGROUPIDX = AXISGROUPIDX;
            // The queued command runs only in step 0. When its parameters may be written, the pose
            // goes to CMDPARREAL 1 to 12 and the start axes to CMDPARREAL 13 to 24. The three
            // flags go to the boolean slots, and STATUS and TURN go to the integer slots.
            MXA_EXECUTECOMMAND_0.EXECUTE = EXECUTECMD && NSTATE == 0;
            MXA_EXECUTECOMMAND_0.CMDID = 54;
            MXA_EXECUTECOMMAND_0.BUFFERMODE = BUFFERMODE;
            MXA_EXECUTECOMMAND_0.COMMANDSIZE = 2;
            MXA_EXECUTECOMMAND_0.ENABLEDIRECTEXE = false;
            MXA_EXECUTECOMMAND_0.ENABLEQUEUEEXE = true;
            MXA_EXECUTECOMMAND_0.IGNOREINIT = false;
            MXA_EXECUTECOMMAND_0.OnCycle();

            if (MXA_EXECUTECOMMAND_0.WRITECMDPAR && NSTATE == 0)
            {
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[1] = CHECKSOFTEND;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[2] = POSVALIDS;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[3] = POSVALIDT;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = POSITION.STATUS;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[2] = POSITION.TURN;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[1] = POSITION.X;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[2] = POSITION.Y;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[3] = POSITION.Z;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[4] = POSITION.A;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[5] = POSITION.B;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[6] = POSITION.C;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[7] = POSITION.E1;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[8] = POSITION.E2;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[9] = POSITION.E3;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[10] = POSITION.E4;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[11] = POSITION.E5;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[12] = POSITION.E6;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[13] = START_AXIS.A1;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[14] = START_AXIS.A2;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[15] = START_AXIS.A3;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[16] = START_AXIS.A4;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[17] = START_AXIS.A5;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[18] = START_AXIS.A6;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[19] = START_AXIS.E1;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[20] = START_AXIS.E2;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[21] = START_AXIS.E3;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[22] = START_AXIS.E4;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[23] = START_AXIS.E5;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[24] = START_AXIS.E6;

                // The order ID is read from the shared command record in the same cycle that the
                // parameters are written.
                NORDERID = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.ORDERID;
            }

            // Step 1 is entered in the same cycle that the queued command reports DONE. The first
            // read block comes further down in this method, so it starts without waiting for
            // another cycle; steps 2 and 3 chain the same way.
            if (MXA_EXECUTECOMMAND_0.DONE && NSTATE == 0)
            {
                NSTATE = 1;
            }

            // An error from any of the three command blocks moves the sequence to step 9. There
            // every EXECUTE condition is false, so the sequence stays stopped until EXECUTECMD
            // goes low.
            if (MXA_EXECUTECOMMAND_0.ERROR)
            {
                NSTATE = 9;
                ERROR = true;
                ERRORID = MXA_EXECUTECOMMAND_0.ERRORID;
            }

            MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
            MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD && NSTATE == 1;
            MXA_EXECUTECOMMAND_1.CMDID = 55;
            MXA_EXECUTECOMMAND_1.BUFFERMODE = 0;
            MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
            MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
            MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = false;
            MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
            MXA_EXECUTECOMMAND_1.OnCycle();

            if (MXA_EXECUTECOMMAND_1.WRITECMDPAR && NSTATE == 1)
            {
                // Parameter 1 is 1 here and 2 in the second request, which reads the external
                // axes. Parameter 2 names the queued order.
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = 1;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[2] = NORDERID;
            }

            // Return slots 1 to 6 hold A1 to A6 and slot 9 holds the status; slots 7 and 8 are not
            // read.
            if (MXA_EXECUTECOMMAND_1.READCMDDATARET && NSTATE == 1)
            {
                M_POSITION.A1 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[1];
                M_POSITION.A2 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[2];
                M_POSITION.A3 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[3];
                M_POSITION.A4 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[4];
                M_POSITION.A5 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[5];
                M_POSITION.A6 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[6];
                ERR_STATUS = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[9];
                NSTATE = 2;
            }

            if (MXA_EXECUTECOMMAND_1.ERROR)
            {
                NSTATE = 9;
                ERROR = true;
                ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
            }

            MXA_EXECUTECOMMAND_2.AXISGROUPIDX = AXISGROUPIDX;
            // This second instance stays enabled in step 3 as well, so it keeps being executed
            // after the sequence finishes. Its DONE is what the DONE output follows.
            MXA_EXECUTECOMMAND_2.EXECUTE = EXECUTECMD && (NSTATE == 2 || NSTATE == 3);
            MXA_EXECUTECOMMAND_2.CMDID = 55;
            MXA_EXECUTECOMMAND_2.BUFFERMODE = 0;
            MXA_EXECUTECOMMAND_2.COMMANDSIZE = 1;
            MXA_EXECUTECOMMAND_2.ENABLEDIRECTEXE = true;
            MXA_EXECUTECOMMAND_2.ENABLEQUEUEEXE = false;
            MXA_EXECUTECOMMAND_2.IGNOREINIT = false;
            MXA_EXECUTECOMMAND_2.OnCycle();

            if (MXA_EXECUTECOMMAND_2.WRITECMDPAR && NSTATE == 2)
            {
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = 2;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[2] = NORDERID;
            }

            if (MXA_EXECUTECOMMAND_2.READCMDDATARET && NSTATE == 2)
            {
                M_POSITION.E1 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[1];
                M_POSITION.E2 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[2];
                M_POSITION.E3 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[3];
                M_POSITION.E4 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[4];
                M_POSITION.E5 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[5];
                M_POSITION.E6 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[6];
                NSTATE = 3;
            }

            if (MXA_EXECUTECOMMAND_2.ERROR)
            {
                NSTATE = 9;
                ERROR = true;
                ERRORID = MXA_EXECUTECOMMAND_2.ERRORID;
            }

            // Step 3 copies the gathered axes out on every cycle and maps the status. For example,
            // a status of -3.0 gives NERR -3 and error 539, which is also stored in the group's
            // shared INTFBERRORID. A status of 0 clears ERRORID, and a value not listed, such as
            // -2, leaves ERRORID as it was.
            if (NSTATE == 3)
            {
                AXISPOSITION = M_POSITION;
                NERR = GLOBAL.REAL_TO_INT(ERR_STATUS);

                switch (NERR)
                {
                    case -1:
                        ERRORID = 538;
                        GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTFBERRORID = ERRORID;
                        break;
                    case -3:
                        ERRORID = 539;
                        GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTFBERRORID = ERRORID;
                        break;
                    case -4:
                        ERRORID = 540;
                        GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTFBERRORID = ERRORID;
                        break;
                    case 1:
                        ERRORID = 541;
                        GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTFBERRORID = ERRORID;
                        break;
                    case 2:
                        ERRORID = 542;
                        GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTFBERRORID = ERRORID;
                        break;
                    case 3:
                        ERRORID = 547;
                        GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTFBERRORID = ERRORID;
                        break;
                    case 0:
                        ERRORID = 0;
                        break;
                }
            }

            // ERROR is recomputed from ERRORID here, so it matches the code chosen above. DONE is
            // the second read's DONE only when no error is set, and BUSY is true while any of the
            // three blocks is busy.
            ERROR = ERRORID != 0;
            BUSY = MXA_EXECUTECOMMAND_0.BUSY || MXA_EXECUTECOMMAND_1.BUSY || MXA_EXECUTECOMMAND_2.BUSY;
            DONE = MXA_EXECUTECOMMAND_2.DONE && !ERROR;

            // ORDERID reports the order of the block active in the current step. In step 9, or
            // with EXECUTECMD low, it stays at the 0 set at the start.
            if (EXECUTECMD && NSTATE == 0)
            {
                ORDERID = MXA_EXECUTECOMMAND_0.ORDERID;
            }
            else if (EXECUTECMD && NSTATE == 1)
            {
                ORDERID = MXA_EXECUTECOMMAND_1.ORDERID;
            }
            else if (EXECUTECMD && (NSTATE == 2 || NSTATE == 3))
            {
                ORDERID = MXA_EXECUTECOMMAND_2.ORDERID;
            }
        }
    }
}
