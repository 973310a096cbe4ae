/*
 * Groups twenty-nine boolean flags as public fields whose only behaviour is being copied as a
 * whole block from one instance to another.
 */
namespace MxA
{
    public class MXA_AUTEXT_STATE
    {
        /// <summary>
        /// Every flag is false on construction until a caller assigns it or CopyFrom overwrites it.
        /// </summary>
        public bool RC_RDY1;
        public bool ALARM_STOP;
        public bool USER_SAFE;
        public bool PERI_RDY;
        public bool ROB_CAL;
        public bool IO_ACTCONF;
        public bool STOPMESS;
        public bool PGNO_FBIT_REFL;
        public bool INTNOTAUS;
        public bool PRO_ACT;
        public bool PGNO_REQ;
        public bool APPL_RUN;
        public bool PRO_MOVE;
        public bool IN_HOME;
        public bool ON_PATH;
        public bool NEAR_POSRET;
        public bool ROB_STOPPED;
        public bool T1;
        public bool T2;
        public bool AUT;
        public bool EXT;
        public bool KCP_CONNECT;
        public bool BRAKETEST_MONTIME;
        public bool BRAKETEST_REQ_INT;
        public bool BRAKETEST_WORK;
        public bool BRAKES_OK;
        public bool BRAKETEST_WARN;
        public bool MASTERINGTEST_REQ_INT;
        public bool MASTERINGTESTSWITCH_OK;

        /// <summary>
        /// Assigns each of the twenty-nine flags from rhs in declaration order. Because all fields
        /// are value types, the two instances remain independent afterwards, and a null rhs throws
        /// NullReferenceException at the first assignment. A field added to the class needs its own
        /// line here too, or copies leave it at its previous value.
        /// </summary>
        public void CopyFrom(MXA_AUTEXT_STATE rhs)
        {
            RC_RDY1 = rhs.RC_RDY1;
            ALARM_STOP = rhs.ALARM_STOP;
            USER_SAFE = rhs.USER_SAFE;
            PERI_RDY = rhs.PERI_RDY;
            ROB_CAL = rhs.ROB_CAL;
            IO_ACTCONF = rhs.IO_ACTCONF;
            STOPMESS = rhs.STOPMESS;
            PGNO_FBIT_REFL = rhs.PGNO_FBIT_REFL;
            INTNOTAUS = rhs.INTNOTAUS;
            PRO_ACT = rhs.PRO_ACT;
            PGNO_REQ = rhs.PGNO_REQ;
            APPL_RUN = rhs.APPL_RUN;
            PRO_MOVE = rhs.PRO_MOVE;
            IN_HOME = rhs.IN_HOME;
            ON_PATH = rhs.ON_PATH;
            NEAR_POSRET = rhs.NEAR_POSRET;
            ROB_STOPPED = rhs.ROB_STOPPED;
            T1 = rhs.T1;
            T2 = rhs.T2;
            AUT = rhs.AUT;
            EXT = rhs.EXT;
            KCP_CONNECT = rhs.KCP_CONNECT;
            BRAKETEST_MONTIME = rhs.BRAKETEST_MONTIME;
            BRAKETEST_REQ_INT = rhs.BRAKETEST_REQ_INT;
            BRAKETEST_WORK = rhs.BRAKETEST_WORK;
            BRAKES_OK = rhs.BRAKES_OK;
            BRAKETEST_WARN = rhs.BRAKETEST_WARN;
            MASTERINGTEST_REQ_INT = rhs.MASTERINGTEST_REQ_INT;
            MASTERINGTESTSWITCH_OK = rhs.MASTERINGTESTSWITCH_OK;
        }
    }
}
