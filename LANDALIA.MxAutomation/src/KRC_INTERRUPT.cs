/*
 * Requests a brake on one axis group by setting a flag in the group's shared control record while
 * EXECUTE is on. It sets BRAKEF when FAST is on and BRAKE otherwise, and reports the group's
 * BRAKEACTIVE state back on each cycle.
 */
namespace MxA
{
    public class KRC_INTERRUPT
    {
        #region Application Properties

        // Inputs
        public short AXISGROUPIDX;
        public bool EXECUTE;
        public bool FAST;

        // Outputs
        public bool BRAKEACTIVE { get; private set; }
        public bool ERROR { get; private set; }
        public int ERRORID { get; private set; }

        #endregion

        public void OnCycle()
        {

            if ((AXISGROUPIDX < 1) || (AXISGROUPIDX > 5))
            {
                ERRORID = 506;
                ERROR = true;
                return;
            }

            ERRORID = 0;
            ERROR = false;

            // This block only sets the flag. Turning EXECUTE off does not clear it.
            if (EXECUTE)
            {
                if (FAST)
                {
                    GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCCONTROL.BRAKEF = true;
                }
                else
                {
                    GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCCONTROL.BRAKE = true;
                }
            }

            BRAKEACTIVE = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.BRAKEACTIVE;
        }
    }
}
