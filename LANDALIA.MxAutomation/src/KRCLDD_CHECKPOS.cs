/*
 * Runs command 61 for one axis group through an embedded MXA_EXECUTECOMMAND, with direct execution
 * enabled, and turns the status number it returns into an ERRORID. Each Oncycle call first checks
 * AXISGROUPIDX, then passes the inputs to the inner block and steps it once. On the first cycle
 * that reports READCMDDATARET, it reads return slot 9 and latches NSTATE at 1. While the latch is
 * set, the status is remapped on every cycle, and any error from the inner block overrides that
 * mapping. Dropping EXECUTECMD clears the latch, so the next command reads fresh return data.
 */
namespace MxA
{
    public class KRCLDD_CHECKPOS
    {
        public short AXISGROUPIDX;

        public bool EXECUTECMD;

        public bool BUSY;

        public bool DONE;

        public bool ERROR;

        public int ERRORID;

        /// <summary>
        /// Holds return slot 9 as read on the latching cycle, so the mapping below sees the same
        /// value on every cycle until the latch is cleared.
        /// </summary>
        private float ERR_STATUS;

        private short NERR;

        /// <summary>
        /// 0 means no return data has been captured for the current command, and 1 means ERR_STATUS
        /// holds it; only the EXECUTECMD reset and the read below change it.
        /// </summary>
        private short NSTATE;

        public void Oncycle()
        {
            // Cleared first, so a command that has not latched yet, or a status that maps to
            // nothing, does not carry the previous code; on the invalid-index path it is set again
            // straight away.
            ERRORID = 0;

            // Indices outside 1..5 are rejected before KRC_AXISGROUPREFARR is indexed. For
            // example, 0 gives ERRORID 506 and ERROR true, the inner block is not stepped, and
            // BUSY and DONE keep their last values.
            if ((AXISGROUPIDX < 1) || (AXISGROUPIDX > 5))
            {
                ERRORID = 0x1FA;//506;
                ERROR = true;
            }
            else
            {
                // Runs before the read check, so releasing and raising EXECUTECMD again lets the
                // next command latch its own return data.
                if (!EXECUTECMD) NSTATE = 0;

                MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
                MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD;
                MXA_EXECUTECOMMAND_1.CMDID = 61;
                MXA_EXECUTECOMMAND_1.BUFFERMODE = 0;
                MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;

                MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
                MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = false;
                MXA_EXECUTECOMMAND_1.IGNOREINIT = false;

                MXA_EXECUTECOMMAND_1.OnCycle();

                // The NSTATE == 0 test makes the capture happen once per command; later cycles
                // with READCMDDATARET still set leave ERR_STATUS unchanged.
                if (MXA_EXECUTECOMMAND_1.READCMDDATARET && NSTATE == 0)
                {
                    ERR_STATUS = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[9];
                    NSTATE = 1;
                }

                if (NSTATE == 1)
                {
                    NERR = GLOBAL.REAL_TO_INT(ERR_STATUS);

                    // Maps the converted status to this block's error numbers. For example, a
                    // returned -2 gives ERRORID 0x227 (551) and 3 gives 579, while 0 or any
                    // unlisted value falls to default and gives 0. Codes 1..4 also raise ERROR,
                    // because ERROR follows ERRORID.
                    switch (NERR)
                    {
                        case -1:
                            ERRORID = 0x226;
                            break;
                        case -2:
                            ERRORID = 0x227;
                            break;
                        case -3:
                            ERRORID = 0x228;
                            break;
                        case -4:
                            ERRORID = 574;
                            break;
                        case -5:
                            ERRORID = 575;
                            break;
                        case -6:
                            ERRORID = 576;
                            break;
                        case 1:
                            ERRORID = 577;
                            break;
                        case 2:
                            ERRORID = 578;
                            break;
                        case 3:
                            ERRORID = 579;
                            break;
                        case 4:
                            ERRORID = 580;
                            break;

                        case -40:
                            ERRORID = 553;
                            break;
                        case -41:
                            ERRORID = 554;
                            break;
                        case -42:
                            ERRORID = 555;
                            break;
                        case -45:
                            ERRORID = 556;
                            break;
                        case -46:
                            ERRORID = 557;
                            break;

                        case -102:
                            ERRORID = 558;
                            break;
                        case -103:
                            ERRORID = 559;
                            break;
                        case -104:
                            ERRORID = 560;
                            break;
                        case -105:
                            ERRORID = 561;
                            break;
                        case -106:
                            ERRORID = 562;
                            break;

                        case -111:
                            ERRORID = 563;
                            break;
                        case -112:
                            ERRORID = 564;
                            break;
                        case -113:
                            ERRORID = 565;
                            break;
                        case -115:
                            ERRORID = 566;
                            break;
                        case -116:
                            ERRORID = 567;
                            break;

                        case -121:
                            ERRORID = 568;
                            break;
                        case -122:
                            ERRORID = 569;
                            break;
                        case -123:
                            ERRORID = 570;
                            break;
                        case -125:
                            ERRORID = 571;
                            break;
                        case -126:
                            ERRORID = 572;
                            break;

                        default:
                            ERRORID = 0;
                            break;
                    }
                }

                // A non-zero error from the inner block replaces any mapped status code.
                if (MXA_EXECUTECOMMAND_1.ERRORID != 0)
                {
                    ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
                }

                BUSY = MXA_EXECUTECOMMAND_1.BUSY;
                // Gated on NSTATE, so DONE is not shown before the status has been read and
                // mapped.
                DONE = (MXA_EXECUTECOMMAND_1.DONE) && (NSTATE == 1);
                ERROR = ERRORID != 0;
            }
        }

        private MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();
    }
}
