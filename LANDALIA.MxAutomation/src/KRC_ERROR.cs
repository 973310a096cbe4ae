/*
 * Collects the error and status picture of one axis group once per cycle. OnCycle checks the group
 * index, runs the message-reset block and then the MXA error reader, and adds error 801 for an
 * active stop message. While MESSAGERESET is held, it also pulses the confirm-message request
 * through two chained on-delay timers. It watches the KRC and PCOS heartbeat counters and raises a
 * flag when one stops changing for a timer's preset. It also mirrors the group's online, init,
 * mode and drive state into inverted status outputs. State between calls lives in the timers and
 * the last heartbeat values, so the outputs are only meaningful when OnCycle runs every cycle.
 */
namespace MxA
{
    public class KRC_ERROR
    {
        /// <summary>
        /// Index into GLOBAL.KRC_AXISGROUPREFARR; only 1 to 5 are accepted, any other value makes
        /// OnCycle report 506 and leave every status output at its previous value.
        /// </summary>
        public short AXISGROUPIDX;
        public bool MESSAGERESET;
        readonly KRC_READMXAERROR KRC_READMXAERROR_1 = new KRC_READMXAERROR();
        readonly KRC_MESSAGERESET KRC_MESSAGERESET_1 = new KRC_MESSAGERESET();
        /// <summary>
        /// TON_ON and TON_OFF gate each other's IN, so holding MESSAGERESET makes them alternate
        /// instead of latching.
        /// </summary>
        readonly TON TON_ON = new TON();
        readonly TON TON_OFF = new TON();
        /// <summary>
        /// Heartbeat watchdogs: each runs only while its counter is unchanged since the previous
        /// cycle.
        /// </summary>
        readonly TON TON_HBSUB = new TON();
        readonly TON TON_HBPCOS = new TON();
        private bool ENABLETONSUBMIT;
        private bool ENABLETONPCOS;
        /// <summary>
        /// Heartbeat values from the previous OnCycle call, compared against the current ones
        /// before being overwritten.
        /// </summary>
        private short M_HEARTBEATLAST;
        private short M_HEARTBEATLASTPCOS;

        /// <summary>
        /// output: Fehlermeldung aktiv
        /// </summary>
        public bool ERROR { get; private set; }
        /// <summary>
        /// output: aktueller Fehler ID
        /// </summary>
        public int ERRORID { get; private set; }
        /// <summary>
        /// output: Interface Teilnehmer KRC nicht versorgt
        /// </summary>
        public bool NOHEARTBEATKRC { get; private set; }
        /// <summary>
        /// output: Interface Teilnehmer Sensor nicht versorgt
        /// </summary>
        public bool NOHEARTBEATPCOS { get; private set; }
        /// <summary>
        /// output: Teilnehmer online nicht ok
        /// </summary>
        public bool NOTONLINE { get; private set; }
        /// <summary>
        /// output: Teilnehmer nicht initialisiert
        /// </summary>
        public bool NOTINITIALIZED { get; private set; }
        /// <summary>
        /// output: Externer Modus Freigabe fehlt
        /// </summary>
        public bool NOOPMODEEXT { get; private set; }
        /// <summary>
        /// output: OperateMode Enable nicht ok
        /// </summary>
        public bool NOMOVEENABLE { get; private set; }
        /// <summary>
        /// output: Quittung User safe nicht ok
        /// </summary>
        public bool USERSAFENOTOK { get; private set; }
        /// <summary>
        /// output: Stop Meldung aktiv
        /// </summary>
        public bool KRCERRORACTIVE { get; private set; }
        /// <summary>
        /// output: Antriebe kommen nicht BereitZ
        /// </summary>
        public bool DRIVESNOTREADY { get; private set; }
        /// <summary>
        /// output: kein PRO aktiv wenn extern aktiv
        /// </summary>
        public bool NOPROGACTIVE { get; private set; }

        /// <summary>
        /// This function block is intended for the call in the CYCLE PROGRAM. 
        /// It is a problem-specific block with KRC-specific conversion of the input and output information.
        /// </summary>
        public void OnCycle()
        {
            if (this.AXISGROUPIDX < 1 || this.AXISGROUPIDX > 5)
            {
                // Returning here skips the sub-blocks, the timers and the heartbeat bookkeeping
                // for this cycle.
                this.ERRORID = 506;
                this.ERROR = true;
                return;
            }
            this.ERRORID = 0;
            this.ERROR = false;
            this.KRC_MESSAGERESET_1.AXISGROUPIDX = this.AXISGROUPIDX;
            this.KRC_MESSAGERESET_1.MESSAGERESET = this.MESSAGERESET;
            // The reset block runs before the error reader, so a reset issued in this cycle can
            // already affect what KRC_READMXAERROR_1 returns.
            this.KRC_MESSAGERESET_1.OnCycle();
            this.KRC_READMXAERROR_1.AXISGROUPIDX = this.AXISGROUPIDX;
            this.KRC_READMXAERROR_1.OnCycle();
            this.ERRORID = this.KRC_READMXAERROR_1.ERRORID;
            // Reset pulsing and the stop-message check run only without an interface error, so an
            // interface error id is never replaced by 801.
            if (this.ERRORID == 0)
            {
                // With MESSAGERESET held, TON_ON times out first, then TON_OFF times, and once
                // TON_OFF.Q is set, TON_ON.IN drops on the next cycle. That resets both timers and
                // restarts the cycle. TON_OFF sees this cycle's TON_ON.Q but TON_ON sees last
                // cycle's TON_OFF.Q.
                this.TON_ON.IN = this.MESSAGERESET && !this.TON_OFF.Q;
                this.TON_ON.PT = GLOBAL.MKTIME(1, 200, 0, 0, 0, 0);
                this.TON_ON.OnCycle();
                this.TON_OFF.IN = this.MESSAGERESET && this.TON_ON.Q;
                this.TON_OFF.PT = GLOBAL.MKTIME(1, 100, 0, 0, 0, 0);
                this.TON_OFF.OnCycle();
                // CONF_MESS is written only during the TON_ON timing phase of each pulse, and
                // nothing here clears it.
                if (this.MESSAGERESET && !this.TON_ON.Q)
                {
                    GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTCONTROL.CONF_MESS = true;
                    // Drives are requested only while PERI_RDY is false.
                    if (!GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTSTATE.PERI_RDY)
                    {
                        GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTCONTROL.DRIVESON = true;
                    }
                }
                if (GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTSTATE.STOPMESS)
                {
                    this.ERRORID = 801;
                }
            }
            this.ERROR = this.ERRORID != 0;
            // True when the counter has not changed since last cycle and is not negative. For
            // example, with 7 read last cycle and 7 again now, the timer runs. A negative value
            // always resets it. On the first call the stored value is 0.
            this.ENABLETONSUBMIT = this.M_HEARTBEATLAST == GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.HEARTBEAT && !(GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.HEARTBEAT < 0);
            this.ENABLETONPCOS = this.M_HEARTBEATLASTPCOS == GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.HEARTBEATPCOS && !(GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.HEARTBEATPCOS < 0);
            this.TON_HBSUB.IN = this.ENABLETONSUBMIT;
            this.TON_HBSUB.PT = GLOBAL.MKTIME(1, 0, 1, 0, 0, 0);
            this.TON_HBSUB.OnCycle();
            this.TON_HBPCOS.IN = this.ENABLETONPCOS;
            this.TON_HBPCOS.PT = GLOBAL.MKTIME(1, 0, 1, 0, 0, 0);
            this.TON_HBPCOS.OnCycle();
            // Stored after the comparison so the next cycle compares against this one.
            this.M_HEARTBEATLAST = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.HEARTBEAT;
            this.M_HEARTBEATLASTPCOS = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.HEARTBEATPCOS;
            this.NOHEARTBEATKRC = this.TON_HBSUB.Q;
            this.NOHEARTBEATPCOS = this.TON_HBPCOS.Q;
            this.NOTONLINE = !GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].ONLINE;
            this.NOTINITIALIZED = !GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].INITIALIZED;
            this.NOOPMODEEXT = !GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTSTATE.EXT;
            // Read from the control side (AUTEXTCONTROL), not from AUTEXTSTATE; a set MOVE_DISABLE
            // counts as missing enable even when MOVE_ENABLE is true.
            this.NOMOVEENABLE = !GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTCONTROL.MOVE_ENABLE || GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTCONTROL.MOVE_DISABLE;
            this.USERSAFENOTOK = !GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTSTATE.USER_SAFE;
            this.KRCERRORACTIVE = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTSTATE.STOPMESS;
            this.DRIVESNOTREADY = !GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTSTATE.PERI_RDY;
            this.NOPROGACTIVE = !GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTSTATE.PRO_ACT;
        }
    }
}
