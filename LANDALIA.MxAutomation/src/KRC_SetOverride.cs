/*
 * On every cycle, writes an override value straight into the chosen axis group's KRCCONTROL
 * without queueing any command, then reads back the override the group reports in
 * KRCSTATE.OVPROACT.
 */
namespace MxA
{
    public class KRC_SETOVERRIDE
    {

        public bool VALID
        {
            get; private set;
        }
        public short ACTUALOVERRIDE
        {
            get; private set;
        }
        public bool ERROR
        {
            get; private set;
        }
        public int ERRORID
        {
            get; private set;
        }
        public short AXISGROUPIDX = 0;
        public short OVERRIDE = 0;

        public void OnCycle()
        {
            ERRORID = 0;

            if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
            {
                ERRORID = 506;
                ERROR = true;
                return;
            }

            // Only values from 0 to 100 are written. A value of 120, for example, leaves the
            // previous override in place, sets error 504 and stores it in the group's
            // INTFBERRORID.
            if (OVERRIDE >= 0 && OVERRIDE <= 100) {
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCCONTROL.OVERRIDE = OVERRIDE;
                ERRORID = 0;
            } else {
                ERRORID = 504;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTFBERRORID = ERRORID;
            }


            // This is read even after a rejected value, so ACTUALOVERRIDE still shows what the
            // group reports.
            ACTUALOVERRIDE = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.OVPROACT;

            VALID = (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INITIALIZED && GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].ONLINE);
            ERROR = (ERRORID != 0);
        }
    }
}
