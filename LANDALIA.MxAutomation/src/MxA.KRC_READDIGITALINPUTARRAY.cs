/*
 * Each call to OnCycle checks the axis group index, then drives a private MXA_EXECUTECOMMAND with
 * a fixed command id and direct execution. In the cycle where the executor raises WRITECMDPAR,
 * STARTNUMBER and LENGTH are written into that axis group's global command parameter slots. In the
 * cycle where it raises READCMDDATARET, ten return values are converted to 32-bit words, and the
 * low 20 bits of each are unpacked into entries 1 to 200 of the boolean array. DONE, ERRORID and
 * ORDERID are then copied from the executor, so the caller calls this block once per cycle until
 * DONE or ERROR is set.
 */
using System;

namespace MxA
    {
    /// <summary>
    /// The caller sets the public input fields before each OnCycle call and reads the properties
    /// after it. The executor field is created once with the block, so its state carries over from
    /// one OnCycle call to the next.
    /// </summary>
    public class KRC_READDIGITALINPUTARRAY
        {
        /// <summary>
        /// Valid range is 1 to 5. Any other value makes OnCycle set ERRORID to 506 and set ERROR,
        /// then return without touching the executor. The value is also used directly as the index
        /// into GLOBAL.KRC_AXISGROUPREFARR.
        /// </summary>
        public short AXISGROUPIDX ;
        /// <summary>
        /// Copied unchanged to the executor's EXECUTE input on every cycle that has a valid group
        /// index.
        /// </summary>
        public bool EXECUTECMD ;
        /// <summary>
        /// Widened with GLOBAL.INT_TO_DINT into CMDPARINT[1], and only in a cycle where WRITECMDPAR
        /// is true. Changing it in other cycles has no effect on what is written.
        /// </summary>
        public short STARTNUMBER ;
        /// <summary>
        /// Written to CMDPARINT[2] under the same condition as STARTNUMBER. OnCycle does not use it
        /// to limit the unpacking: all 200 entries are overwritten whenever return data is read.
        /// </summary>
        public short LENGTH ;
        /// <summary>
        /// Copied from the executor's DONE at the end of each valid cycle. An invalid group index
        /// leaves the previous value in place.
        /// </summary>
        public bool DONE 
            {
            get; private set; 
            }
        /// <summary>
        /// The getter returns the _VALUES array itself, so the per-bit assignments in OnCycle write
        /// straight into _VALUES, and any caller holding the reference sees them. Entry 0 is never
        /// written by OnCycle.
        /// </summary>
        public bool[] VALUES 
            {
            get
                {
                return _VALUES;
                }
            private set
                {
                // Copies only as many elements as both arrays have. A 50-element array fills
                // indices 0 to 49 and leaves 50 to 200 unchanged, while a 300-element array has
                // only its first 201 elements copied.
                Array.Copy(value, _VALUES, Math.Min(value.Length, _VALUES.Length));
                }
            }
        /// <summary>
        /// DW1 to DW10 each hold one return slot after REAL_TO_DWORD. Only bits 0 to 19 of each
        /// word are read, so bits 20 to 31 are dropped. The words keep their values between cycles
        /// but are used only in the cycle that fills them.
        /// </summary>
        private UInt32 DW1 ;
        private UInt32 DW2 ;
        private UInt32 DW3 ;
        private UInt32 DW4 ;
        private UInt32 DW5 ;
        private UInt32 DW6 ;
        private UInt32 DW7 ;
        private UInt32 DW8 ;
        private UInt32 DW9 ;
        private UInt32 DW10 ;
        /// <summary>
        /// Set true directly on an invalid group index; otherwise derived from ERRORID at the end
        /// of OnCycle.
        /// </summary>
        public bool ERROR 
            {
            get; private set; 
            }
        /// <summary>
        /// Reset to 0 at the start of every OnCycle, then either set to 506 by the index check or
        /// copied from the executor.
        /// </summary>
        public Int32 ERRORID 
            {
            get; private set; 
            }
        /// <summary>
        /// Reset to 0 at the start of each cycle, so it reads 0 after an invalid-index cycle even
        /// if a request was in progress.
        /// </summary>
        public Int32 ORDERID 
            {
            get; private set; 
            }
    
        /// <summary>
        /// Sized 201 so that the 1-based indices 1 to 200 used by the unpacking fit; 10 words times
        /// 20 bits gives exactly those 200 entries.
        /// </summary>
        public bool[] _VALUES = new bool[200 + 1];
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
          // Returning here skips the executor, so DONE, VALUES and the DW words keep their values
          // from the last valid cycle.
          ERROR = true;
          return;
        }

        //Call KRCINTERFACE method
        MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
        // Set every cycle, so the executor sees the caller's current EXECUTECMD rather than a
        // latched copy.
        MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD;
        // The command id and the settings below are constants for this block; only the group index
        // and EXECUTE vary between calls.
        MXA_EXECUTECOMMAND_1.CMDID = 38;
        MXA_EXECUTECOMMAND_1.BUFFERMODE = 0;
        MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
        MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
        MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = false;
        MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
        // WRITECMDPAR, READCMDDATARET, DONE, ERRORID and ORDERID are read only after this call, so
        // they reflect the inputs just assigned in this cycle.
        MXA_EXECUTECOMMAND_1.OnCycle();

        // The parameters go into this axis group's shared global command area only in a cycle
        // where the executor asks for them.
        if (MXA_EXECUTECOMMAND_1.WRITECMDPAR)
        {
          //Write data from read variable struct to the command data
          GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = GLOBAL.INT_TO_DINT(STARTNUMBER);
          GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[2] = GLOBAL.INT_TO_DINT(LENGTH);
        }

        // Return data is unpacked only in a cycle where the executor reports it readable, and in
        // other cycles VALUES keeps the last unpacked bits. Slots 1 to 10 of CMDDATARETURN map in
        // order to DW1 to DW10.
        if (MXA_EXECUTECOMMAND_1.READCMDDATARET)
        {
          //Read the result data from command data struct
          DW1 = GLOBAL.REAL_TO_DWORD(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[1]);
          DW2 = GLOBAL.REAL_TO_DWORD(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[2]);
          DW3 = GLOBAL.REAL_TO_DWORD(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[3]);
          DW4 = GLOBAL.REAL_TO_DWORD(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[4]);
          DW5 = GLOBAL.REAL_TO_DWORD(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[5]);
          DW6 = GLOBAL.REAL_TO_DWORD(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[6]);
          DW7 = GLOBAL.REAL_TO_DWORD(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[7]);
          DW8 = GLOBAL.REAL_TO_DWORD(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[8]);
          DW9 = GLOBAL.REAL_TO_DWORD(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[9]);
          DW10 = GLOBAL.REAL_TO_DWORD(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[10]);
          // Bit b of word DWk goes to VALUES[20*(k-1)+b+1], with b from 0 to 19. For example, DW3
          // bit 6 gives 20*2+6+1 = 47.
          VALUES[1] = BitUtil.IsBitSet(DW1, 0);
          VALUES[2] = BitUtil.IsBitSet(DW1, 1);
          VALUES[3] = BitUtil.IsBitSet(DW1, 2);
          VALUES[4] = BitUtil.IsBitSet(DW1, 3);
          VALUES[5] = BitUtil.IsBitSet(DW1, 4);
          VALUES[6] = BitUtil.IsBitSet(DW1, 5);
          VALUES[7] = BitUtil.IsBitSet(DW1, 6);
          VALUES[8] = BitUtil.IsBitSet(DW1, 7);
          VALUES[9] = BitUtil.IsBitSet(DW1, 8);
          VALUES[10] = BitUtil.IsBitSet(DW1, 9);
          VALUES[11] = BitUtil.IsBitSet(DW1, 10);
          VALUES[12] = BitUtil.IsBitSet(DW1, 11);
          VALUES[13] = BitUtil.IsBitSet(DW1, 12);
          VALUES[14] = BitUtil.IsBitSet(DW1, 13);
          VALUES[15] = BitUtil.IsBitSet(DW1, 14);
          VALUES[16] = BitUtil.IsBitSet(DW1, 15);
          VALUES[17] = BitUtil.IsBitSet(DW1, 16);
          VALUES[18] = BitUtil.IsBitSet(DW1, 17);
          VALUES[19] = BitUtil.IsBitSet(DW1, 18);
          VALUES[20] = BitUtil.IsBitSet(DW1, 19);
          // DW2 supplies entries 21 to 40, continuing right after DW1's bit 19 at entry 20.
          VALUES[21] = BitUtil.IsBitSet(DW2, 0);
          VALUES[22] = BitUtil.IsBitSet(DW2, 1);
          VALUES[23] = BitUtil.IsBitSet(DW2, 2);
          VALUES[24] = BitUtil.IsBitSet(DW2, 3);
          VALUES[25] = BitUtil.IsBitSet(DW2, 4);
          VALUES[26] = BitUtil.IsBitSet(DW2, 5);
          VALUES[27] = BitUtil.IsBitSet(DW2, 6);
          VALUES[28] = BitUtil.IsBitSet(DW2, 7);
          VALUES[29] = BitUtil.IsBitSet(DW2, 8);
          VALUES[30] = BitUtil.IsBitSet(DW2, 9);
          VALUES[31] = BitUtil.IsBitSet(DW2, 10);
          VALUES[32] = BitUtil.IsBitSet(DW2, 11);
          VALUES[33] = BitUtil.IsBitSet(DW2, 12);
          VALUES[34] = BitUtil.IsBitSet(DW2, 13);
          VALUES[35] = BitUtil.IsBitSet(DW2, 14);
          VALUES[36] = BitUtil.IsBitSet(DW2, 15);
          VALUES[37] = BitUtil.IsBitSet(DW2, 16);
          VALUES[38] = BitUtil.IsBitSet(DW2, 17);
          VALUES[39] = BitUtil.IsBitSet(DW2, 18);
          VALUES[40] = BitUtil.IsBitSet(DW2, 19);
          // DW3 covers entries 41 to 60, with its bit 0 at 20*2+0+1 = 41.
          VALUES[41] = BitUtil.IsBitSet(DW3, 0);
          VALUES[42] = BitUtil.IsBitSet(DW3, 1);
          VALUES[43] = BitUtil.IsBitSet(DW3, 2);
          VALUES[44] = BitUtil.IsBitSet(DW3, 3);
          VALUES[45] = BitUtil.IsBitSet(DW3, 4);
          VALUES[46] = BitUtil.IsBitSet(DW3, 5);
          VALUES[47] = BitUtil.IsBitSet(DW3, 6);
          VALUES[48] = BitUtil.IsBitSet(DW3, 7);
          VALUES[49] = BitUtil.IsBitSet(DW3, 8);
          VALUES[50] = BitUtil.IsBitSet(DW3, 9);
          VALUES[51] = BitUtil.IsBitSet(DW3, 10);
          VALUES[52] = BitUtil.IsBitSet(DW3, 11);
          VALUES[53] = BitUtil.IsBitSet(DW3, 12);
          VALUES[54] = BitUtil.IsBitSet(DW3, 13);
          VALUES[55] = BitUtil.IsBitSet(DW3, 14);
          VALUES[56] = BitUtil.IsBitSet(DW3, 15);
          VALUES[57] = BitUtil.IsBitSet(DW3, 16);
          VALUES[58] = BitUtil.IsBitSet(DW3, 17);
          VALUES[59] = BitUtil.IsBitSet(DW3, 18);
          VALUES[60] = BitUtil.IsBitSet(DW3, 19);
          VALUES[61] = BitUtil.IsBitSet(DW4, 0);
          VALUES[62] = BitUtil.IsBitSet(DW4, 1);
          VALUES[63] = BitUtil.IsBitSet(DW4, 2);
          VALUES[64] = BitUtil.IsBitSet(DW4, 3);
          VALUES[65] = BitUtil.IsBitSet(DW4, 4);
          VALUES[66] = BitUtil.IsBitSet(DW4, 5);
          VALUES[67] = BitUtil.IsBitSet(DW4, 6);
          VALUES[68] = BitUtil.IsBitSet(DW4, 7);
          VALUES[69] = BitUtil.IsBitSet(DW4, 8);
          VALUES[70] = BitUtil.IsBitSet(DW4, 9);
          VALUES[71] = BitUtil.IsBitSet(DW4, 10);
          VALUES[72] = BitUtil.IsBitSet(DW4, 11);
          VALUES[73] = BitUtil.IsBitSet(DW4, 12);
          VALUES[74] = BitUtil.IsBitSet(DW4, 13);
          VALUES[75] = BitUtil.IsBitSet(DW4, 14);
          VALUES[76] = BitUtil.IsBitSet(DW4, 15);
          VALUES[77] = BitUtil.IsBitSet(DW4, 16);
          VALUES[78] = BitUtil.IsBitSet(DW4, 17);
          VALUES[79] = BitUtil.IsBitSet(DW4, 18);
          VALUES[80] = BitUtil.IsBitSet(DW4, 19);
          // DW5 covers entries 81 to 100; its bit 19 lands on entry 100, halfway through the 200
          // entries.
          VALUES[81] = BitUtil.IsBitSet(DW5, 0);
          VALUES[82] = BitUtil.IsBitSet(DW5, 1);
          VALUES[83] = BitUtil.IsBitSet(DW5, 2);
          VALUES[84] = BitUtil.IsBitSet(DW5, 3);
          VALUES[85] = BitUtil.IsBitSet(DW5, 4);
          VALUES[86] = BitUtil.IsBitSet(DW5, 5);
          VALUES[87] = BitUtil.IsBitSet(DW5, 6);
          VALUES[88] = BitUtil.IsBitSet(DW5, 7);
          VALUES[89] = BitUtil.IsBitSet(DW5, 8);
          VALUES[90] = BitUtil.IsBitSet(DW5, 9);
          VALUES[91] = BitUtil.IsBitSet(DW5, 10);
          VALUES[92] = BitUtil.IsBitSet(DW5, 11);
          VALUES[93] = BitUtil.IsBitSet(DW5, 12);
          VALUES[94] = BitUtil.IsBitSet(DW5, 13);
          VALUES[95] = BitUtil.IsBitSet(DW5, 14);
          VALUES[96] = BitUtil.IsBitSet(DW5, 15);
          VALUES[97] = BitUtil.IsBitSet(DW5, 16);
          VALUES[98] = BitUtil.IsBitSet(DW5, 17);
          VALUES[99] = BitUtil.IsBitSet(DW5, 18);
          VALUES[100] = BitUtil.IsBitSet(DW5, 19);
          VALUES[101] = BitUtil.IsBitSet(DW6, 0);
          VALUES[102] = BitUtil.IsBitSet(DW6, 1);
          VALUES[103] = BitUtil.IsBitSet(DW6, 2);
          VALUES[104] = BitUtil.IsBitSet(DW6, 3);
          VALUES[105] = BitUtil.IsBitSet(DW6, 4);
          VALUES[106] = BitUtil.IsBitSet(DW6, 5);
          VALUES[107] = BitUtil.IsBitSet(DW6, 6);
          VALUES[108] = BitUtil.IsBitSet(DW6, 7);
          VALUES[109] = BitUtil.IsBitSet(DW6, 8);
          VALUES[110] = BitUtil.IsBitSet(DW6, 9);
          VALUES[111] = BitUtil.IsBitSet(DW6, 10);
          VALUES[112] = BitUtil.IsBitSet(DW6, 11);
          VALUES[113] = BitUtil.IsBitSet(DW6, 12);
          VALUES[114] = BitUtil.IsBitSet(DW6, 13);
          VALUES[115] = BitUtil.IsBitSet(DW6, 14);
          VALUES[116] = BitUtil.IsBitSet(DW6, 15);
          VALUES[117] = BitUtil.IsBitSet(DW6, 16);
          VALUES[118] = BitUtil.IsBitSet(DW6, 17);
          VALUES[119] = BitUtil.IsBitSet(DW6, 18);
          VALUES[120] = BitUtil.IsBitSet(DW6, 19);
          VALUES[121] = BitUtil.IsBitSet(DW7, 0);
          VALUES[122] = BitUtil.IsBitSet(DW7, 1);
          VALUES[123] = BitUtil.IsBitSet(DW7, 2);
          VALUES[124] = BitUtil.IsBitSet(DW7, 3);
          VALUES[125] = BitUtil.IsBitSet(DW7, 4);
          VALUES[126] = BitUtil.IsBitSet(DW7, 5);
          VALUES[127] = BitUtil.IsBitSet(DW7, 6);
          VALUES[128] = BitUtil.IsBitSet(DW7, 7);
          VALUES[129] = BitUtil.IsBitSet(DW7, 8);
          VALUES[130] = BitUtil.IsBitSet(DW7, 9);
          VALUES[131] = BitUtil.IsBitSet(DW7, 10);
          VALUES[132] = BitUtil.IsBitSet(DW7, 11);
          VALUES[133] = BitUtil.IsBitSet(DW7, 12);
          VALUES[134] = BitUtil.IsBitSet(DW7, 13);
          VALUES[135] = BitUtil.IsBitSet(DW7, 14);
          VALUES[136] = BitUtil.IsBitSet(DW7, 15);
          VALUES[137] = BitUtil.IsBitSet(DW7, 16);
          VALUES[138] = BitUtil.IsBitSet(DW7, 17);
          VALUES[139] = BitUtil.IsBitSet(DW7, 18);
          VALUES[140] = BitUtil.IsBitSet(DW7, 19);
          VALUES[141] = BitUtil.IsBitSet(DW8, 0);
          VALUES[142] = BitUtil.IsBitSet(DW8, 1);
          VALUES[143] = BitUtil.IsBitSet(DW8, 2);
          VALUES[144] = BitUtil.IsBitSet(DW8, 3);
          VALUES[145] = BitUtil.IsBitSet(DW8, 4);
          VALUES[146] = BitUtil.IsBitSet(DW8, 5);
          VALUES[147] = BitUtil.IsBitSet(DW8, 6);
          VALUES[148] = BitUtil.IsBitSet(DW8, 7);
          VALUES[149] = BitUtil.IsBitSet(DW8, 8);
          VALUES[150] = BitUtil.IsBitSet(DW8, 9);
          VALUES[151] = BitUtil.IsBitSet(DW8, 10);
          VALUES[152] = BitUtil.IsBitSet(DW8, 11);
          VALUES[153] = BitUtil.IsBitSet(DW8, 12);
          VALUES[154] = BitUtil.IsBitSet(DW8, 13);
          VALUES[155] = BitUtil.IsBitSet(DW8, 14);
          VALUES[156] = BitUtil.IsBitSet(DW8, 15);
          VALUES[157] = BitUtil.IsBitSet(DW8, 16);
          VALUES[158] = BitUtil.IsBitSet(DW8, 17);
          VALUES[159] = BitUtil.IsBitSet(DW8, 18);
          VALUES[160] = BitUtil.IsBitSet(DW8, 19);
          VALUES[161] = BitUtil.IsBitSet(DW9, 0);
          VALUES[162] = BitUtil.IsBitSet(DW9, 1);
          VALUES[163] = BitUtil.IsBitSet(DW9, 2);
          VALUES[164] = BitUtil.IsBitSet(DW9, 3);
          VALUES[165] = BitUtil.IsBitSet(DW9, 4);
          VALUES[166] = BitUtil.IsBitSet(DW9, 5);
          VALUES[167] = BitUtil.IsBitSet(DW9, 6);
          VALUES[168] = BitUtil.IsBitSet(DW9, 7);
          VALUES[169] = BitUtil.IsBitSet(DW9, 8);
          VALUES[170] = BitUtil.IsBitSet(DW9, 9);
          VALUES[171] = BitUtil.IsBitSet(DW9, 10);
          VALUES[172] = BitUtil.IsBitSet(DW9, 11);
          VALUES[173] = BitUtil.IsBitSet(DW9, 12);
          VALUES[174] = BitUtil.IsBitSet(DW9, 13);
          VALUES[175] = BitUtil.IsBitSet(DW9, 14);
          VALUES[176] = BitUtil.IsBitSet(DW9, 15);
          VALUES[177] = BitUtil.IsBitSet(DW9, 16);
          VALUES[178] = BitUtil.IsBitSet(DW9, 17);
          VALUES[179] = BitUtil.IsBitSet(DW9, 18);
          VALUES[180] = BitUtil.IsBitSet(DW9, 19);
          // DW10 fills the last entries, 181 to 200. Entry 200 is bit 19, the highest bit read
          // from any word.
          VALUES[181] = BitUtil.IsBitSet(DW10, 0);
          VALUES[182] = BitUtil.IsBitSet(DW10, 1);
          VALUES[183] = BitUtil.IsBitSet(DW10, 2);
          VALUES[184] = BitUtil.IsBitSet(DW10, 3);
          VALUES[185] = BitUtil.IsBitSet(DW10, 4);
          VALUES[186] = BitUtil.IsBitSet(DW10, 5);
          VALUES[187] = BitUtil.IsBitSet(DW10, 6);
          VALUES[188] = BitUtil.IsBitSet(DW10, 7);
          VALUES[189] = BitUtil.IsBitSet(DW10, 8);
          VALUES[190] = BitUtil.IsBitSet(DW10, 9);
          VALUES[191] = BitUtil.IsBitSet(DW10, 10);
          VALUES[192] = BitUtil.IsBitSet(DW10, 11);
          VALUES[193] = BitUtil.IsBitSet(DW10, 12);
          VALUES[194] = BitUtil.IsBitSet(DW10, 13);
          VALUES[195] = BitUtil.IsBitSet(DW10, 14);
          VALUES[196] = BitUtil.IsBitSet(DW10, 15);
          VALUES[197] = BitUtil.IsBitSet(DW10, 16);
          VALUES[198] = BitUtil.IsBitSet(DW10, 17);
          VALUES[199] = BitUtil.IsBitSet(DW10, 18);
          VALUES[200] = BitUtil.IsBitSet(DW10, 19);
        }

        // These are copied even when no return data arrived this cycle, so DONE can be checked
        // every cycle.
        DONE = MXA_EXECUTECOMMAND_1.DONE;
        ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
        // ERROR follows ERRORID, so it clears once the executor reports 0, even after an earlier
        // invalid-index cycle had set it.
        ERROR = ERRORID != 0;
        ORDERID = MXA_EXECUTECOMMAND_1.ORDERID;
        }
    }
}
