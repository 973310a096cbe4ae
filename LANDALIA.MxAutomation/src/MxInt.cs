namespace MxInt
{
    /// <summary>
    /// Slot numbers in the command's CMDPARBOOL, CMDPARINT and CMDPARREAL arrays. Each array is
    /// numbered on its own from 1, so members of different arrays share values; the move slots
    /// are the ones MC_MOVE writes by number.
    /// </summary>
    internal enum ECommandParameter
    {
        // CMDPARBOOL
        MOVE_POSVALIDX = 1, MOVE_POSVALIDY, MOVE_POSVALIDZ, MOVE_POSVALIDA, MOVE_POSVALIDB, MOVE_POSVALIDC,
        MOVE_POSVALIDE1, MOVE_POSVALIDE2, MOVE_POSVALIDE3, MOVE_POSVALIDE4, MOVE_POSVALIDE5, MOVE_POSVALIDE6,
        MOVE_POSVALIDS, MOVE_POSVALIDT,
        MOVE_POSVALIDX_2, MOVE_POSVALIDY_2, MOVE_POSVALIDZ_2, MOVE_POSVALIDA_2, MOVE_POSVALIDB_2, MOVE_POSVALIDC_2,
        MOVE_POSVALIDE1_2, MOVE_POSVALIDE2_2, MOVE_POSVALIDE3_2, MOVE_POSVALIDE4_2, MOVE_POSVALIDE5_2, MOVE_POSVALIDE6_2,
        MOVE_POSVALIDS_2, MOVE_POSVALIDT_2,
        // CMDPARINT
        MOVE_STATUS = 1, MOVE_TURN, MOVE_TOOL, MOVE_BASE, MOVE_IPO_MODE, MOVE_MOVETYPE, MOVE_VELOCITY,
        MOVE_ACCELERATION, MOVE_PTP_MODE, MOVE_CP_MODE, MOVE_CPTP, MOVE_CVEL, MOVE_ORITYPE, MOVE_CIRCTYPE,
        MOVE_STATUS_2, MOVE_TURN_2,
        CDACTIVATEDATASET_DATASETINDEX = 1,
        // CMDPARREAL
        MOVE_A1 = 1, MOVE_A2, MOVE_A3, MOVE_A4, MOVE_A5, MOVE_A6, MOVE_E1, MOVE_E2, MOVE_E3, MOVE_E4, MOVE_E5, MOVE_E6,
        MOVE_CDIS, MOVE_CORI,
        MOVE_A1_2, MOVE_A2_2, MOVE_A3_2, MOVE_A4_2, MOVE_A5_2, MOVE_A6_2,
        MOVE_E1_2, MOVE_E2_2, MOVE_E3_2, MOVE_E4_2, MOVE_E5_2, MOVE_E6_2,
        MOVE_CIRCANGLE
    }

    /// <summary>
    /// Slot numbers in CMDSTATE.CMDDATARETURN, in the order the status block reads them.
    /// </summary>
    internal enum ECommandDataReturn
    {
        CDREADSTATUS_ACTIVECOM = 1,
        CDREADSTATUS_ACTIVEPRO,
        CDREADSTATUS_IMPROVEDCOLLMON,
        CDREADSTATUS_ACTIVEDATASETINDEX,
        CDREADSTATUS_COLLISIONOCCURRED
    }

    /// <summary>
    /// MOVETYPE codes. The spline variant of a type is the type plus 10, as the move blocks set
    /// them (axis 0/10, circular 7/17, relative circular 8/18, axis jog 9/19).
    /// </summary>
    internal enum EKrcMovetypes
    {
        JOINT_IND = 0,
        CIRC = 7,
        CIRC_UNTIL_CEXT_LAST_FRAME = 8,
        JOINT_IND_U_CEXT = 9,
        SPLINE_JOINT_IND = 10,
        SPLINE_CIRC = 17,
        SPLINE_CIRC_U_CEXT = 18,
        SPLINE_JOINT_IND_U_CEXT = 19
    }

    /// <summary>
    /// Error ids of the KRC_* blocks, as MC_MOVE sets them by number.
    /// </summary>
    internal enum EKrcErrors
    {
        AXISGROUPIDX_NOT_SUPPORTED = 506,
        MOVE_NORMAL_USING_ABSVEL_NOT_ALLOWED = 519,
        MOVE_VEL_ABSVEL_BOTH_SET = 520,
        MOVE_VELOCITY_ZERO = 544,
        MOVE_NORMAL_USING_ABSACC_NOT_ALLOWED = 545,
        MOVE_ACCEL_ZERO = 546
    }

    /// <summary>
    /// Error ids of the load data blocks. Only 506 is given by number elsewhere; the others take
    /// distinct free ids after the load data check codes 550 to 580.
    /// </summary>
    internal enum ERR
    {
        MXA_WRONGAXISGRPIDX = 506,
        MXA_NOSTART = 581,
        MXA_NOTESTRUN,
        KRC_ACTIVE,
        KRC_CANCELED,
        KRC_INTERRUPTED,
        KRC_PATH_LOGIC_MISSING,
        MXA_CMD_DEFAULT
    }
}
