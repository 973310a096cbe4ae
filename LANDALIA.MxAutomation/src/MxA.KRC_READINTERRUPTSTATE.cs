/*
 * Reads one interrupt state straight from the global axis group state each cycle without sending a
 * command. VALID is true only when INTERRUPT is 1 to 8 and the group is both initialized and
 * online.
 */
using System;

namespace MxA
    {
    public class KRC_READINTERRUPTSTATE
        {
        public short AXISGROUPIDX ;
        public short INTERRUPT ;
        public bool VALID 
            {
            get; private set; 
            }
        public Int16 VALUE 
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
    
        //=============================================================================

        public void OnCycle()
        {

        //Parameter check
        if ((AXISGROUPIDX < 1) || (AXISGROUPIDX > 5))
        {
          //Set error id and action error flag and return
          ERRORID = 506;
          // VALUE and VALID are not touched on this path and keep their previous values.
          ERROR = true;
          return;
        }

        ERRORID = 0;
        ERROR = false;
        if ((INTERRUPT >= 1) && (INTERRUPT <= 8))
        {
          VALUE = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.INTERRUPTSTATE[INTERRUPT];
          VALID = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INITIALIZED && GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].ONLINE;
        }
        else
        {
          // An interrupt number outside 1 to 8 is not an error; it just gives 0 and not valid.
          VALUE = 0;
          VALID = false;
        }
        }
    }
}
