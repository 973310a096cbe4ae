/*
 * Function-block style readers for one axis group, each driven by setting its public inputs and
 * then calling OnCycle once per cycle. Each class checks AXISGROUPIDX against the range 1 to 5
 * before touching the shared GLOBAL.KRC_AXISGROUPREFARR entry. KRC_READACTUALPOSITION and
 * KRC_READACTUALVELOCITY copy state already held in that entry. The other three drive a private
 * MXA_EXECUTECOMMAND with a fixed command id, copy its DONE, ERRORID and ORDERID out, and take
 * results from the group's CMDSTATE.CMDDATARETURN only on cycles where it raises READCMDDATARET;
 * otherwise those results keep their last values.
 */
namespace MxA
{
    public class KRC_READACTUALAXISVELOCITY
    {
        /// <summary>
        /// Created once per reader and reused on every OnCycle call, so whatever state it carries
        /// persists from cycle to cycle.
        /// </summary>
        private MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();

        public short AXISGROUPIDX;
        public bool EXECUTECMD;

        public bool DONE { get; private set; }

        public bool ERROR { get; private set; }

        public int ERRORID { get; private set; }

        public short A1 { get; private set; }

        public short A2 { get; private set; }

        public short A3 { get; private set; }

        public short A4 { get; private set; }

        public short A5 { get; private set; }

        public short A6 { get; private set; }

        public short E1 { get; private set; }

        public short E2 { get; private set; }

        public short E3 { get; private set; }

        public short E4 { get; private set; }

        public short E5 { get; private set; }

        public short E6 { get; private set; }

        public int ORDERID { get; private set; }

        public void OnCycle()
        {
            // ORDERID and ERRORID are cleared at the start of every cycle, so they only hold
            // values from this cycle; DONE and the axis outputs are not cleared here.
            this.ORDERID = 0;
            this.ERRORID = 0;
            // Checked before indexing KRC_AXISGROUPREFARR; for example, AXISGROUPIDX 0 or 6 takes
            // this branch, and the command object is not called at all.
            if (this.AXISGROUPIDX < 1 || this.AXISGROUPIDX > 5)
            {
                this.ERRORID = 506;
                // ERROR stays true until a later cycle with a valid index recomputes it from
                // ERRORID.
                this.ERROR = true;
            }
            else
            {
                this.MXA_EXECUTECOMMAND_1.AXISGROUPIDX = this.AXISGROUPIDX;
                this.MXA_EXECUTECOMMAND_1.EXECUTE = this.EXECUTECMD;
                // Command id 25 with size 1, direct execution on and queue execution off; all
                // inputs are rewritten before OnCycle every cycle, so the command object sees the
                // current EXECUTECMD.
                this.MXA_EXECUTECOMMAND_1.CMDID = 25;
                this.MXA_EXECUTECOMMAND_1.BUFFERMODE = 0;
                this.MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
                this.MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
                this.MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = false;
                this.MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
                this.MXA_EXECUTECOMMAND_1.OnCycle();
                // The flag is read after this cycle's OnCycle call; when it is false, A1 to E6
                // keep the values from the last cycle that read them.
                if (this.MXA_EXECUTECOMMAND_1.READCMDDATARET)
                {
                    // Return slots 1 to 6 feed A1 to A6 and slots 7 to 12 feed E1 to E6, each
                    // passed through REAL_TO_INT into a short.
                    this.A1 = GLOBAL.REAL_TO_INT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[1]);
                    this.A2 = GLOBAL.REAL_TO_INT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[2]);
                    this.A3 = GLOBAL.REAL_TO_INT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[3]);
                    this.A4 = GLOBAL.REAL_TO_INT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[4]);
                    this.A5 = GLOBAL.REAL_TO_INT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[5]);
                    this.A6 = GLOBAL.REAL_TO_INT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[6]);
                    this.E1 = GLOBAL.REAL_TO_INT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[7]);
                    this.E2 = GLOBAL.REAL_TO_INT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[8]);
                    this.E3 = GLOBAL.REAL_TO_INT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[9]);
                    this.E4 = GLOBAL.REAL_TO_INT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[10]);
                    this.E5 = GLOBAL.REAL_TO_INT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[11]);
                    this.E6 = GLOBAL.REAL_TO_INT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[12]);
                }
                this.DONE = this.MXA_EXECUTECOMMAND_1.DONE;
                this.ERRORID = this.MXA_EXECUTECOMMAND_1.ERRORID;
                // ERROR is derived only from ERRORID, so any nonzero code from the command object
                // sets it.
                this.ERROR = this.ERRORID != 0;
                this.ORDERID = this.MXA_EXECUTECOMMAND_1.ORDERID;
            }
        }
    }

    /// <summary>
    /// Reads the actual pose straight from the shared group state without issuing a command, so no
    /// handshake or EXECUTE input is involved.
    /// </summary>
    public class KRC_READACTUALPOSITION
    {
        public short AXISGROUPIDX;

        public bool VALID { get; private set; }

        /// <summary>
        /// The setter copies into the existing _POSITION object with CopyFrom instead of replacing
        /// the reference, so a caller holding POSITION sees later cycles' values through the same
        /// instance.
        /// </summary>
        public E6POS POSITION
        {
            get
            {
                return this._POSITION;
            }
            private set
            {
                this._POSITION.CopyFrom(value);
            }
        }

        public float X { get; private set; }

        public float Y { get; private set; }

        public float Z { get; private set; }

        public float A { get; private set; }

        public float B { get; private set; }

        public float C { get; private set; }

        public short STATUS { get; private set; }

        public short TURN { get; private set; }

        public short TOOL { get; private set; }

        public short BASE { get; private set; }

        public short IPOMODE { get; private set; }

        public E6POS _POSITION = new E6POS();

        public void OnCycle()
        {
            // With an invalid index only VALID is cleared; every other output keeps its last
            // value.
            if (this.AXISGROUPIDX < 1 || this.AXISGROUPIDX > 5)
            {
                this.VALID = false;
            }
            else
            {
                // POSITION receives the whole POSACT record, while X to TURN repeat its fields as
                // separate outputs.
                this.POSITION = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.POSACT;
                this.X = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.POSACT.X;
                this.Y = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.POSACT.Y;
                this.Z = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.POSACT.Z;
                this.A = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.POSACT.A;
                this.B = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.POSACT.B;
                this.C = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.POSACT.C;
                this.STATUS = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.POSACT.STATUS;
                this.TURN = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.POSACT.TURN;
                this.TOOL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.TOOLACT;
                this.BASE = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.BASEACT;
                this.IPOMODE = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.IPOMODEACT;
                // VALID needs POSACTVALID, INITIALIZED and ONLINE all true; the values above are
                // copied even when VALID ends up false.
                this.VALID = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.POSACTVALID && GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INITIALIZED && GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].ONLINE;
            }
        }
    }

    /// <summary>
    /// Reads the group's VELACT each cycle without issuing a command.
    /// </summary>
    public class KRC_READACTUALVELOCITY
    {
        public short AXISGROUPIDX;

        public bool VALID { get; private set; }

        public float VALUE { get; private set; }

        public void OnCycle()
        {
            if (this.AXISGROUPIDX < 1 || this.AXISGROUPIDX > 5)
            {
                this.VALID = false;
            }
            else
            {
                this.VALUE = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.VELACT;
                // Unlike the position reader, VALID here ignores POSACTVALID and checks only
                // INITIALIZED and ONLINE.
                this.VALID = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INITIALIZED && GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].ONLINE;
            }
        }
    }

    /// <summary>
    /// Reads one analog value selected by NUMBER through command id 11, using the same handshake
    /// flow as the axis velocity reader.
    /// </summary>
    public class KRC_READANALOGINPUT
    {
        private MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();

        public short AXISGROUPIDX;
        public bool EXECUTECMD;
        public short NUMBER;

        public bool DONE { get; private set; }

        public float VALUE { get; private set; }

        public bool ERROR { get; private set; }

        public int ERRORID { get; private set; }

        public int ORDERID { get; private set; }

        public void OnCycle()
        {
            this.ORDERID = 0;
            this.ERRORID = 0;
            if (this.AXISGROUPIDX < 1 || this.AXISGROUPIDX > 5)
            {
                this.ERRORID = 506;
                this.ERROR = true;
            }
            else
            {
                this.MXA_EXECUTECOMMAND_1.AXISGROUPIDX = this.AXISGROUPIDX;
                this.MXA_EXECUTECOMMAND_1.EXECUTE = this.EXECUTECMD;
                this.MXA_EXECUTECOMMAND_1.CMDID = 11;
                this.MXA_EXECUTECOMMAND_1.BUFFERMODE = 0;
                this.MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
                this.MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
                this.MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = false;
                this.MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
                this.MXA_EXECUTECOMMAND_1.OnCycle();
                // The parameter is written only on cycles where this cycle's OnCycle raised
                // WRITECMDPAR. NUMBER is therefore taken from whatever it holds on that cycle,
                // widened with INT_TO_DINT into CMDPARINT[1] of the group's shared COMMAND area.
                if (this.MXA_EXECUTECOMMAND_1.WRITECMDPAR)
                {
                    GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = GLOBAL.INT_TO_DINT(this.NUMBER);
                }
                if (this.MXA_EXECUTECOMMAND_1.READCMDDATARET)
                {
                    // Only return slot 1 is used; VALUE keeps its previous value on cycles without
                    // READCMDDATARET.
                    this.VALUE = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[1];
                }
                this.DONE = this.MXA_EXECUTECOMMAND_1.DONE;
                this.ERRORID = this.MXA_EXECUTECOMMAND_1.ERRORID;
                this.ERROR = this.ERRORID != 0;
                this.ORDERID = this.MXA_EXECUTECOMMAND_1.ORDERID;
            }
        }
    }

    /// <summary>
    /// Same flow as KRC_READANALOGINPUT, but with command id 12; NUMBER goes to the same parameter
    /// slot and VALUE comes from the same return slot.
    /// </summary>
    public class KRC_READANALOGOUTPUT
    {
        private MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();

        public short AXISGROUPIDX;
        public bool EXECUTECMD;
        public short NUMBER;

        public bool DONE { get; private set; }

        public float VALUE { get; private set; }

        public bool ERROR { get; private set; }

        public int ERRORID { get; private set; }

        public int ORDERID { get; private set; }

        public void OnCycle()
        {
            this.ORDERID = 0;
            this.ERRORID = 0;
            // As in the other command readers, an out-of-range index sets ERRORID 506 and ERROR
            // without calling the command object, and DONE keeps its last value.
            if (this.AXISGROUPIDX < 1 || this.AXISGROUPIDX > 5)
            {
                this.ERRORID = 506;
                this.ERROR = true;
            }
            else
            {
                this.MXA_EXECUTECOMMAND_1.AXISGROUPIDX = this.AXISGROUPIDX;
                this.MXA_EXECUTECOMMAND_1.EXECUTE = this.EXECUTECMD;
                this.MXA_EXECUTECOMMAND_1.CMDID = 12;
                this.MXA_EXECUTECOMMAND_1.BUFFERMODE = 0;
                this.MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
                this.MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
                this.MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = false;
                this.MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
                this.MXA_EXECUTECOMMAND_1.OnCycle();
                // The write happens after OnCycle, so the flag checked is the one produced in this
                // same cycle.
                if (this.MXA_EXECUTECOMMAND_1.WRITECMDPAR)
                {
                    GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = GLOBAL.INT_TO_DINT(this.NUMBER);
                }
                if (this.MXA_EXECUTECOMMAND_1.READCMDDATARET)
                {
                    // The return value is cast to float; on other cycles VALUE is left unchanged.
                    this.VALUE = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[1];
                }
                this.DONE = this.MXA_EXECUTECOMMAND_1.DONE;
                this.ERRORID = this.MXA_EXECUTECOMMAND_1.ERRORID;
                this.ERROR = this.ERRORID != 0;
                this.ORDERID = this.MXA_EXECUTECOMMAND_1.ORDERID;
            }
        }
    }
}
