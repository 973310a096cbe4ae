namespace MxA;

/// <summary>
/// Wrapper class for the MxAutomation KRC_JOG_FB
/// </summary>
public class KRC_JOG
{
    /// <summary>
    /// The axis group number. Refer to the Release notes for more information.
    /// </summary>
    public short AXISGROUPIDX;

    /// <summary>
    /// Interpolation mode during the traversing motion.
    /// </summary>
    public short MOVETYPE;

    /// <summary>
    /// The velocity in relation to the maximum velocity of the respective motion.
    /// </summary>
    public short VELOCITY;

    /// <summary>
    /// The acceleration in relation to the maximum acceleration of the respective motion axis.
    /// </summary>
    public short ACCELERATION;

    /// <summary>
    /// Wegstrecke pro 2ms
    /// </summary>
    public float INCREMENT;

    /// <summary>
    /// If set the interpolated traversing direction is equal to the positive traversing direction of the associated basic coordinate system.
    /// The orientation doesn't change.
    /// Only KrcPtp supports the positive traversing direction of the real model coordinate system
    /// (note that for A and B equal 90 deg).
    /// </summary>
    public bool A1_X_P;

    /// <summary>
    /// If set the interpolated traversing direction is equal to the negative traversing direction of the associated basic coordinate system.
    /// The orientation doesn't change.
    /// Only KrcPtp supports the positive traversing direction of the real model coordinate system
    /// (note that for A and B equal 90 deg).
    /// </summary>
    public bool A1_X_M;

    /// <summary>
    /// If set the interpolated traversing direction is equal to the positive traversing direction of the associated basic coordinate system.
    /// The orientation doesn't change.
    /// Only KrcPtp supports the positive traversing direction of the real model coordinate system
    /// (note that for A and B equal 90 deg).
    /// </summary>
    public bool A2_Y_P;

    /// <summary>
    /// If set the interpolated traversing direction is equal to the negative traversing direction of the associated basic coordinate system.
    /// The orientation doesn't change.
    /// Only KrcPtp supports the positive traversing direction of the real model coordinate system
    /// (note that for A and B equal 90 deg).
    /// </summary>
    public bool A2_Y_M;

    /// <summary>
    /// If set the interpolated traversing direction is equal to the positive traversing direction of the associated basic coordinate system.
    /// The orientation doesn't change.
    /// Only KrcPtp supports the positive traversing direction of the real model coordinate system
    /// (note that for A and B equal 90 deg).
    /// </summary>
    public bool A3_Z_P;

    /// <summary>
    /// If set the interpolated traversing direction is equal to the negative traversing direction of the associated basic coordinate system.
    /// The orientation doesn't change.
    /// Only KrcPtp supports the positive traversing direction of the real model coordinate system
    /// (note that for A and B equal 90 deg).
    /// </summary>
    public bool A3_Z_M;

    /// <summary>
    /// If set the interpolated traversing direction is equal to the positive traversing direction of the associated basic coordinate system.
    /// The orientation doesn't change.
    /// Only KrcPtp supports the positive traversing direction of the real model coordinate system
    /// (note that for A and B equal 90 deg).
    /// </summary>
    public bool A4_A_P;

    /// <summary>
    /// If set the interpolated traversing direction is equal to the negative traversing direction of the associated basic coordinate system.
    /// The orientation doesn't change.
    /// Only KrcPtp supports the positive traversing direction of the real model coordinate system
    /// (note that for A and B equal 90 deg).
    /// </summary>
    public bool A4_A_M;

    /// <summary>
    /// If set the interpolated traversing direction is equal to the positive traversing direction of the associated basic coordinate system.
    /// The orientation doesn't change.
    /// Only KrcPtp supports the positive traversing direction of the real model coordinate system
    /// (note that for A and B equal 90 deg).
    /// </summary>
    public bool A5_B_P;

    /// <summary>
    /// If set the interpolated traversing direction is equal to the negative traversing direction of the associated basic coordinate system.
    /// The orientation doesn't change.
    /// Only KrcPtp supports the positive traversing direction of the real model coordinate system
    /// (note that for A and B equal 90 deg).
    /// </summary>
    public bool A5_B_M;

    /// <summary>
    /// If set the interpolated traversing direction is equal to the positive traversing direction of the associated basic coordinate system.
    /// The orientation doesn't change.
    /// Only KrcPtp supports the positive traversing direction of the real model coordinate system
    /// (note that for A and B equal 90 deg).
    /// </summary>
    public bool A6_C_P;

    /// <summary>
    /// If set the interpolated traversing direction is equal to the negative traversing direction of the associated basic coordinate system.
    /// The orientation doesn't change.
    /// Only KrcPtp supports the positive traversing direction of the real model coordinate system
    /// (note that for A and B equal 90 deg).
    /// </summary>
    public bool A6_C_M;

    /// <summary>
    /// If set the interpolated traversing direction is equal to the positive traversing direction of the associated basic coordinate system.
    /// The orientation doesn't change.
    /// </summary>
    public bool E1_P;

    /// <summary>
    /// If set the interpolated traversing direction is equal to the negative traversing direction of the associated basic coordinate system.
    /// The orientation doesn't change.
    /// </summary>
    public bool E1_M;

    /// <summary>
    /// If set the interpolated traversing direction is equal to the positive traversing direction of the associated basic coordinate system.
    /// The orientation doesn't change.
    /// </summary>
    public bool E2_P;

    /// <summary>
    /// If set the interpolated traversing direction is equal to the negative traversing direction of the associated basic coordinate system.
    /// The orientation doesn't change.
    /// </summary>
    public bool E2_M;

    /// <summary>
    /// If set the interpolated traversing direction is equal to the positive traversing direction of the associated basic coordinate system.
    /// The orientation doesn't change.
    /// </summary>
    public bool E3_P;

    /// <summary>
    /// If set the interpolated traversing direction is equal to the negative traversing direction of the associated basic coordinate system.
    /// The orientation doesn't change.
    /// </summary>
    public bool E3_M;

    /// <summary>
    /// If set the interpolated traversing direction is equal to the positive traversing direction of the associated basic coordinate system.
    /// The orientation doesn't change.
    /// </summary>
    public bool E4_P;

    /// <summary>
    /// If set the interpolated traversing direction is equal to the negative traversing direction of the associated basic coordinate system.
    /// The orientation doesn't change.
    /// </summary>
    public bool E4_M;

    /// <summary>
    /// If set the interpolated traversing direction is equal to the positive traversing direction of the associated basic coordinate system.
    /// The orientation doesn't change.
    /// </summary>
    public bool E5_P;

    /// <summary>
    /// If set the interpolated traversing direction is equal to the negative traversing direction of the associated basic coordinate system.
    /// The orientation doesn't change.
    /// </summary>
    public bool E5_M;

    /// <summary>
    /// If set the interpolated traversing direction is equal to the positive traversing direction of the associated basic coordinate system.
    /// The orientation doesn't change.
    /// </summary>
    public bool E6_P;

    /// <summary>
    /// If set the interpolated traversing direction is equal to the negative traversing direction of the associated basic coordinate system.
    /// The orientation doesn't change.
    /// </summary>
    public bool E6_M;

    /// <summary>
    /// Addressing is done via coordinates defined in the data structure.
    /// </summary>
    public COORDSYS COORDINATESYSTEM { 
        get => _COORDINATESYSTEM; 
        // The setter copies into the existing instance instead of replacing it. Callers keep their
        // own object, and the reference given to the move block stays the same across cycles.
        set => _COORDINATESYSTEM.CopyFrom( value ); 
    }
    /// <summary>
    /// The command is being executed (as long as new commands can be
    /// processed by the "active" robot controller System).
    /// </summary>
    public bool BUSY { get; private set; }

    /// <summary>
    /// This function is currently performed. This component mustn't
    /// be evaluated by the PLC.
    /// </summary>
    public bool ACTIVE { get; private set; }

    /// <summary>
    /// Set for each function block if a processing error occurs.
    /// </summary>
    public bool ERROR { get; private set; }

    /// <summary>
    /// The error number is described in the Troubleshooting section.
    /// </summary>
    public int ERRORID { get; private set; }

    /// <summary>
    /// The sequence numeral of this function block.
    /// </summary>
    public int ORDERID { get; private set; }

    //-----------------------------
    //locals
    //-----------------------------

    private short M_MOVETYPE;
    /// <summary>
    /// Internal state kept between OnCycle calls. The *_LAST fields hold the previous cycle's
    /// inputs for edge detection.
    /// </summary>
    private bool  M_EXECUTECMD;
    private bool  M_CMDINPUTACTIVE;
    private bool  M_CMDINPUTACTIVELAST;
    private bool  M_CMDINPUTACTIVECHANGED;
    private bool  M_CMDINPUTCHANGED;
    private bool  M_INCREMENTACTIVE;
    private float M_MAXDELTA;
    private bool M_EXECUTEABORT;

    private bool A1_X_P_LAST;
    private bool A1_X_M_LAST;
    private bool A2_Y_P_LAST;
    private bool A2_Y_M_LAST;
    private bool A3_Z_P_LAST;
    private bool A3_Z_M_LAST;
    private bool A4_A_P_LAST;
    private bool A4_A_M_LAST;
    private bool A5_B_P_LAST;
    private bool A5_B_M_LAST;
    private bool A6_C_P_LAST;
    private bool A6_C_M_LAST;
    private bool E1_P_LAST;
    private bool E1_M_LAST;
    private bool E2_P_LAST;
    private bool E2_M_LAST;
    private bool E3_P_LAST;
    private bool E3_M_LAST;
    private bool E4_P_LAST;
    private bool E4_M_LAST;
    private bool E5_P_LAST;
    private bool E5_M_LAST;
    private bool E6_P_LAST;
    private bool E6_M_LAST;
    /// <summary>
    /// Set when the last button is released and cleared once the robot is reported stopped. It
    /// holds BUSY true across that gap.
    /// </summary>
    private bool EXECUTE_CMD_FINISHED;

    private E6POS M_POSITION
    {
        get => _M_POSITION;
        // Copies into the fixed backing instance, so the object passed on to the move block keeps
        // one identity.
        set => _M_POSITION.CopyFrom( value );
    }

    private E6AXIS M_AXISPOSITION
    {
        get => _M_AXISPOSITION;
        set => _M_AXISPOSITION.CopyFrom( value );
    }

    public COORDSYS _COORDINATESYSTEM = new COORDSYS();

    /// <summary>
    /// These blocks are owned and cycled only by this instance. They are created once so their
    /// internal edge state persists between cycles.
    /// </summary>
    KRC_MOVE KRC_MOVE_1 = new KRC_MOVE();
    KRC_ABORT KRC_ABORT_1 = new KRC_ABORT();

    private E6POS _M_POSITION = new E6POS();
    private E6AXIS _M_AXISPOSITION = new E6AXIS();


    /// <summary>
    /// The Cycle function of this object
    /// </summary>
    public void OnCycle()
    {
        // ORDERID and ERRORID are cleared at the start of every cycle. That way an early return
        // reports only this cycle's result. ERROR itself is not cleared here; it is recomputed
        // from the move block further down.
        ORDERID = 0;
        ERRORID = 0;

        //check axisGroupIndex 
        if ( AXISGROUPIDX < 1 || AXISGROUPIDX > 5 )
        {
            ERRORID = 506;
            ERROR   = true;
            return;
        }
        // Both directions of the same axis pressed together is rejected before any command is
        // built. Only this error is also written into the shared axis group entry, and it is
        // indexed by AXISGROUPIDX, which the range check above has already limited to 1 to 5.
        if ( A1_X_P && A1_X_M || A2_Y_P && A2_Y_M || A3_Z_P && A3_Z_M || A4_A_P && A4_A_M || A5_B_P && A5_B_M ||
             A6_C_P && A6_C_M || E1_P && E1_M || E2_P && E2_M || E3_P && E3_M || E4_P && E4_M || E5_P && E5_M ||
             E6_P && E6_M )
        {
            ERRORID                                         = 548;
            GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTFBERRORID = ERRORID;
            ERROR                                           = true;
            return;
        }

        // Zero or a negative INCREMENT selects continuous jogging, which uses M_MAXDELTA or the
        // fixed ±90 below. Only a strictly positive value makes a fixed-step move of that size.
        M_INCREMENTACTIVE = INCREMENT > 0.0f;

        // Only 0, 1 and 2 are accepted here. Each one is translated to the move type code that is
        // passed to KRC_MOVE below. Any other value returns with error 590, before the input edge
        // state is updated.
        switch ( MOVETYPE )
        {
            case 0:
                M_MOVETYPE = 9;
                break;
            case 1:
                M_MOVETYPE = 3;
                break;
            case 2:
                M_MOVETYPE = 19;
                break;
            default:
                ERRORID = 590;
                ERROR   = true;
                return;
        }

        //commands
        M_CMDINPUTACTIVE = A1_X_P || A1_X_M || A2_Y_P || A2_Y_M || A3_Z_P || A3_Z_M || A4_A_P || A4_A_M || A5_B_P || A5_B_M ||
                           A6_C_P || A6_C_M || E1_P || E1_M || E2_P || E2_M || E3_P || E3_M || E4_P || E4_M || E5_P || E5_M ||
                           E6_P || E6_M;

        // The active state is compared with the previous cycle and then stored. Every later edge
        // test in this cycle depends on this pair, so the store must stay directly after the
        // compare and before any early return that should still track edges.
        M_CMDINPUTACTIVECHANGED = M_CMDINPUTACTIVELAST != M_CMDINPUTACTIVE;
        M_CMDINPUTACTIVELAST    = M_CMDINPUTACTIVE;

        // Releasing the last button is the only event that arms an abort. The flag stays set
        // across cycles until the abort block reports DONE or ERROR, so the abort runs to
        // completion even if a button is pressed again meanwhile.
        if ( M_CMDINPUTACTIVECHANGED && !M_CMDINPUTACTIVE )
        {
            M_EXECUTEABORT       = true;
            EXECUTE_CMD_FINISHED = true;
        }

        // This flag is set if any single direction input differs from its previous-cycle value,
        // including presses and releases.
        M_CMDINPUTCHANGED = false;

        if ( A1_X_P != A1_X_P_LAST )
        {
            M_CMDINPUTCHANGED = true;
        }
        if ( A1_X_M != A1_X_M_LAST )
        {
            M_CMDINPUTCHANGED = true;
        }
        if ( A2_Y_P != A2_Y_P_LAST )
        {
            M_CMDINPUTCHANGED = true;
        }
        if ( A2_Y_M != A2_Y_M_LAST )
        {
            M_CMDINPUTCHANGED = true;
        }
        if ( A3_Z_P != A3_Z_P_LAST )
        {
            M_CMDINPUTCHANGED = true;
        }
        if ( A3_Z_M != A3_Z_M_LAST )
        {
            M_CMDINPUTCHANGED = true;
        }
        if ( A4_A_P != A4_A_P_LAST )
        {
            M_CMDINPUTCHANGED = true;
        }
        if ( A4_A_M != A4_A_M_LAST )
        {
            M_CMDINPUTCHANGED = true;
        }
        if ( A5_B_P != A5_B_P_LAST )
        {
            M_CMDINPUTCHANGED = true;
        }
        if ( A5_B_M != A5_B_M_LAST )
        {
            M_CMDINPUTCHANGED = true;
        }
        if ( A6_C_P != A6_C_P_LAST )
        {
            M_CMDINPUTCHANGED = true;
        }
        if ( A6_C_M != A6_C_M_LAST )
        {
            M_CMDINPUTCHANGED = true;
        }
        if ( E1_P != E1_P_LAST )
        {
            M_CMDINPUTCHANGED = true;
        }
        if ( E1_M != E1_M_LAST )
        {
            M_CMDINPUTCHANGED = true;
        }
        if ( E2_P != E2_P_LAST )
        {
            M_CMDINPUTCHANGED = true;
        }
        if ( E2_M != E2_M_LAST )
        {
            M_CMDINPUTCHANGED = true;
        }
        if ( E3_P != E3_P_LAST )
        {
            M_CMDINPUTCHANGED = true;
        }
        if ( E3_M != E3_M_LAST )
        {
            M_CMDINPUTCHANGED = true;
        }
        if ( E4_P != E4_P_LAST )
        {
            M_CMDINPUTCHANGED = true;
        }
        if ( E4_M != E4_M_LAST )
        {
            M_CMDINPUTCHANGED = true;
        }
        if ( E5_P != E5_P_LAST )
        {
            M_CMDINPUTCHANGED = true;
        }
        if ( E5_M != E5_M_LAST )
        {
            M_CMDINPUTCHANGED = true;
        }
        if ( E6_P != E6_P_LAST )
        {
            M_CMDINPUTCHANGED = true;
        }
        if ( E6_M != E6_M_LAST )
        {
            M_CMDINPUTCHANGED = true;
        }

        // The previous values are stored only after all change tests above have run. Moving these
        // assignments earlier would make every input appear unchanged.
        A1_X_P_LAST = A1_X_P;
        A1_X_M_LAST = A1_X_M;
        A2_Y_P_LAST = A2_Y_P;
        A2_Y_M_LAST = A2_Y_M;
        A3_Z_P_LAST = A3_Z_P;
        A3_Z_M_LAST = A3_Z_M;
        A4_A_P_LAST = A4_A_P;
        A4_A_M_LAST = A4_A_M;
        A5_B_P_LAST = A5_B_P;
        A5_B_M_LAST = A5_B_M;
        A6_C_P_LAST = A6_C_P;
        A6_C_M_LAST = A6_C_M;
        E1_P_LAST   = E1_P;
        E1_M_LAST   = E1_M;
        E2_P_LAST   = E2_P;
        E2_M_LAST   = E2_M;
        E3_P_LAST   = E3_P;
        E3_M_LAST   = E3_M;
        E4_P_LAST   = E4_P;
        E4_M_LAST   = E4_M;
        E5_P_LAST   = E5_P;
        E5_M_LAST   = E5_M;
        E6_P_LAST   = E6_P;
        E6_M_LAST   = E6_M;

        // A move is requested only when some button is held and either no button changed this
        // cycle or the overall active state just switched. Changing from one button to another
        // while still holding one gives a changed button but an unchanged active state, so the
        // request drops for one cycle. That single false cycle gives the move block a new rising
        // edge with the new direction.
        M_EXECUTECMD = M_CMDINPUTACTIVE && ( !M_CMDINPUTCHANGED || M_CMDINPUTACTIVECHANGED );

        // In continuous mode this distance is used as the target for the relative move on linear
        // and extra axes. A button held at 100000 units in the positive direction therefore moves
        // until the move is aborted on release. The distance is not meant to be reached.
        M_MAXDELTA = 100000;

        // Both target structures are zeroed every cycle, so any axis or direction that is not
        // pressed contributes no motion. When no command is built, zeros are passed on.
        M_AXISPOSITION.A1 = 0;
        M_AXISPOSITION.A2 = 0;
        M_AXISPOSITION.A3 = 0;
        M_AXISPOSITION.A4 = 0;
        M_AXISPOSITION.A5 = 0;
        M_AXISPOSITION.A6 = 0;
        M_AXISPOSITION.E1 = 0;
        M_AXISPOSITION.E2 = 0;
        M_AXISPOSITION.E3 = 0;
        M_AXISPOSITION.E4 = 0;
        M_AXISPOSITION.E5 = 0;
        M_AXISPOSITION.E6 = 0;

        M_POSITION.X = 0;
        M_POSITION.Y = 0;
        M_POSITION.Z = 0;
        M_POSITION.A = 0;
        M_POSITION.B = 0;
        M_POSITION.C = 0;
        M_POSITION.E1 = 0;
        M_POSITION.E2 = 0;
        M_POSITION.E3 = 0;
        M_POSITION.E4 = 0;
        M_POSITION.E5 = 0;
        M_POSITION.E6 = 0;

        if ( M_EXECUTECMD )
        {
            // MOVETYPE 0 and 2 build an axis-specific target in M_AXISPOSITION. MOVETYPE 1 builds
            // a Cartesian target in M_POSITION. The other structure stays zero.
            switch ( MOVETYPE )
            {
                case 0:
                case 2:
                    if ( M_INCREMENTACTIVE )
                    {
                        // Opposite directions of the same axis cannot both be set here, because
                        // that combination already returned with error 548. So at most one of each
                        // P/M pair assigns a value.
                        if ( A1_X_P )
                        {
                            M_AXISPOSITION.A1 = INCREMENT;
                        }
                        if ( A1_X_M )
                        {
                            M_AXISPOSITION.A1 = INCREMENT * -1;
                        }
                        if ( A2_Y_P )
                        {
                            M_AXISPOSITION.A2 = INCREMENT;
                        }
                        if ( A2_Y_M )
                        {
                            M_AXISPOSITION.A2 = INCREMENT * -1;
                        }
                        if ( A3_Z_P )
                        {
                            M_AXISPOSITION.A3 = INCREMENT;
                        }
                        if ( A3_Z_M )
                        {
                            M_AXISPOSITION.A3 = INCREMENT * -1;
                        }
                        if ( A4_A_P )
                        {
                            M_AXISPOSITION.A4 = INCREMENT;
                        }
                        if ( A4_A_M )
                        {
                            M_AXISPOSITION.A4 = INCREMENT * -1;
                        }
                        if ( A5_B_P )
                        {
                            M_AXISPOSITION.A5 = INCREMENT;
                        }
                        if ( A5_B_M )
                        {
                            M_AXISPOSITION.A5 = INCREMENT * -1;
                        }
                        if ( A6_C_P )
                        {
                            M_AXISPOSITION.A6 = INCREMENT;
                        }
                        if ( A6_C_M )
                        {
                            M_AXISPOSITION.A6 = INCREMENT * -1;
                        }
                        if ( E1_P )
                        {
                            M_AXISPOSITION.E1 = INCREMENT;
                        }
                        if ( E1_M )
                        {
                            M_AXISPOSITION.E1 = INCREMENT * -1;
                        }
                        if ( E2_P )
                        {
                            M_AXISPOSITION.E2 = INCREMENT;
                        }
                        if ( E2_M )
                        {
                            M_AXISPOSITION.E2 = INCREMENT * -1;
                        }
                        if ( E3_P )
                        {
                            M_AXISPOSITION.E3 = INCREMENT;
                        }
                        if ( E3_M )
                        {
                            M_AXISPOSITION.E3 = INCREMENT * -1;
                        }
                        if ( E4_P )
                        {
                            M_AXISPOSITION.E4 = INCREMENT;
                        }
                        if ( E4_M )
                        {
                            M_AXISPOSITION.E4 = INCREMENT * -1;
                        }
                        if ( E5_P )
                        {
                            M_AXISPOSITION.E5 = INCREMENT;
                        }
                        if ( E5_M )
                        {
                            M_AXISPOSITION.E5 = INCREMENT * -1;
                        }
                        if ( E6_P )
                        {
                            M_AXISPOSITION.E6 = INCREMENT;
                        }
                        if ( E6_M )
                        {
                            M_AXISPOSITION.E6 = INCREMENT * -1;
                        }
                    }
                    else
                    {
                        if ( A1_X_P )
                        {
                            M_AXISPOSITION.A1 = M_MAXDELTA;
                        }
                        if ( A1_X_M )
                        {
                            M_AXISPOSITION.A1 = M_MAXDELTA * -1;
                        }
                        if ( A2_Y_P )
                        {
                            M_AXISPOSITION.A2 = M_MAXDELTA;
                        }
                        if ( A2_Y_M )
                        {
                            M_AXISPOSITION.A2 = M_MAXDELTA * -1;
                        }
                        if ( A3_Z_P )
                        {
                            M_AXISPOSITION.A3 = M_MAXDELTA;
                        }
                        if ( A3_Z_M )
                        {
                            M_AXISPOSITION.A3 = M_MAXDELTA * -1;
                        }
                        if ( A4_A_P )
                        {
                            M_AXISPOSITION.A4 = M_MAXDELTA;
                        }
                        if ( A4_A_M )
                        {
                            M_AXISPOSITION.A4 = M_MAXDELTA * -1;
                        }
                        if ( A5_B_P )
                        {
                            M_AXISPOSITION.A5 = M_MAXDELTA;
                        }
                        if ( A5_B_M )
                        {
                            M_AXISPOSITION.A5 = M_MAXDELTA * -1;
                        }
                        if ( A6_C_P )
                        {
                            M_AXISPOSITION.A6 = M_MAXDELTA;
                        }
                        if ( A6_C_M )
                        {
                            M_AXISPOSITION.A6 = M_MAXDELTA * -1;
                        }
                        if ( E1_P )
                        {
                            M_AXISPOSITION.E1 = M_MAXDELTA;
                        }
                        if ( E1_M )
                        {
                            M_AXISPOSITION.E1 = M_MAXDELTA * -1;
                        }
                        if ( E2_P )
                        {
                            M_AXISPOSITION.E2 = M_MAXDELTA;
                        }
                        if ( E2_M )
                        {
                            M_AXISPOSITION.E2 = M_MAXDELTA * -1;
                        }
                        if ( E3_P )
                        {
                            M_AXISPOSITION.E3 = M_MAXDELTA;
                        }
                        if ( E3_M )
                        {
                            M_AXISPOSITION.E3 = M_MAXDELTA * -1;
                        }
                        if ( E4_P )
                        {
                            M_AXISPOSITION.E4 = M_MAXDELTA;
                        }
                        if ( E4_M )
                        {
                            M_AXISPOSITION.E4 = M_MAXDELTA * -1;
                        }
                        if ( E5_P )
                        {
                            M_AXISPOSITION.E5 = M_MAXDELTA;
                        }
                        if ( E5_M )
                        {
                            M_AXISPOSITION.E5 = M_MAXDELTA * -1;
                        }
                        if ( E6_P )
                        {
                            M_AXISPOSITION.E6 = M_MAXDELTA;
                        }
                        if ( E6_M )
                        {
                            M_AXISPOSITION.E6 = M_MAXDELTA * -1;
                        }
                    }
                    break;
                case 1:
                {
                    // In Cartesian mode INCREMENT is applied unchanged to both distances (X, Y, Z,
                    // E1 to E6) and orientations (A, B, C).
                    if ( M_INCREMENTACTIVE )
                    {
                        if ( A1_X_P )
                        {
                            M_POSITION.X = INCREMENT;
                        }
                        if ( A1_X_M )
                        {
                            M_POSITION.X = INCREMENT * -1;
                        }
                        if ( A2_Y_P )
                        {
                            M_POSITION.Y = INCREMENT;
                        }
                        if ( A2_Y_M )
                        {
                            M_POSITION.Y = INCREMENT * -1;
                        }
                        if ( A3_Z_P )
                        {
                            M_POSITION.Z = INCREMENT;
                        }
                        if ( A3_Z_M )
                        {
                            M_POSITION.Z = INCREMENT * -1;
                        }
                        if ( A4_A_P )
                        {
                            M_POSITION.A = INCREMENT;
                        }
                        if ( A4_A_M )
                        {
                            M_POSITION.A = INCREMENT * -1;
                        }
                        if ( A5_B_P )
                        {
                            M_POSITION.B = INCREMENT;
                        }
                        if ( A5_B_M )
                        {
                            M_POSITION.B = INCREMENT * -1;
                        }
                        if ( A6_C_P )
                        {
                            M_POSITION.C = INCREMENT;
                        }
                        if ( A6_C_M )
                        {
                            M_POSITION.C = INCREMENT * -1;
                        }
                        if ( E1_P )
                        {
                            M_POSITION.E1 = INCREMENT;
                        }
                        if ( E1_M )
                        {
                            M_POSITION.E1 = INCREMENT * -1;
                        }
                        if ( E2_P )
                        {
                            M_POSITION.E2 = INCREMENT;
                        }
                        if ( E2_M )
                        {
                            M_POSITION.E2 = INCREMENT * -1;
                        }
                        if ( E3_P )
                        {
                            M_POSITION.E3 = INCREMENT;
                        }
                        if ( E3_M )
                        {
                            M_POSITION.E3 = INCREMENT * -1;
                        }
                        if ( E4_P )
                        {
                            M_POSITION.E4 = INCREMENT;
                        }
                        if ( E4_M )
                        {
                            M_POSITION.E4 = INCREMENT * -1;
                        }
                        if ( E5_P )
                        {
                            M_POSITION.E5 = INCREMENT;
                        }
                        if ( E5_M )
                        {
                            M_POSITION.E5 = INCREMENT * -1;
                        }
                        if ( E6_P )
                        {
                            M_POSITION.E6 = INCREMENT;
                        }
                        if ( E6_M )
                        {
                            M_POSITION.E6 = INCREMENT * -1;
                        }

                    }
                    else //always maximum range
                    {
                        if ( A1_X_P )
                        {
                            M_POSITION.X = M_MAXDELTA;
                        }
                        if ( A1_X_M )
                        {
                            M_POSITION.X = M_MAXDELTA * -1;
                        }
                        if ( A2_Y_P )
                        {
                            M_POSITION.Y = M_MAXDELTA;
                        }
                        if ( A2_Y_M )
                        {
                            M_POSITION.Y = M_MAXDELTA * -1;
                        }
                        if ( A3_Z_P )
                        {
                            M_POSITION.Z = M_MAXDELTA;
                        }
                        if ( A3_Z_M )
                        {
                            M_POSITION.Z = M_MAXDELTA * -1;
                        }
                        // In continuous mode the orientation targets use a fixed ±90 instead of
                        // M_MAXDELTA. Holding A, B or C therefore gives a 90 unit relative
                        // rotation per issued move, not an effectively unlimited travel.
                        if ( A4_A_P )
                        {
                            M_POSITION.A = 90;
                        }
                        if ( A4_A_M )
                        {
                            M_POSITION.A = -90;
                        }
                        if ( A5_B_P )
                        {
                            M_POSITION.B = 90;
                        }
                        if ( A5_B_M )
                        {
                            M_POSITION.B = -90;
                        }
                        if ( A6_C_P )
                        {
                            M_POSITION.C = 90;
                        }
                        if ( A6_C_M )
                        {
                            M_POSITION.C = -90;
                        }
                        if ( E1_P )
                        {
                            M_POSITION.E1 = M_MAXDELTA;
                        }
                        if ( E1_M )
                        {
                            M_POSITION.E1 = M_MAXDELTA * -1;
                        }
                        if ( E2_P )
                        {
                            M_POSITION.E2 = M_MAXDELTA;
                        }
                        if ( E2_M )
                        {
                            M_POSITION.E2 = M_MAXDELTA * -1;
                        }
                        if ( E3_P )
                        {
                            M_POSITION.E3 = M_MAXDELTA;
                        }
                        if ( E3_M )
                        {
                            M_POSITION.E3 = M_MAXDELTA * -1;
                        }
                        if ( E4_P )
                        {
                            M_POSITION.E4 = M_MAXDELTA;
                        }
                        if ( E4_M )
                        {
                            M_POSITION.E4 = M_MAXDELTA * -1;
                        }
                        if ( E5_P )
                        {
                            M_POSITION.E5 = M_MAXDELTA;
                        }
                        if ( E5_M )
                        {
                            M_POSITION.E5 = M_MAXDELTA * -1;
                        }
                        if ( E6_P )
                        {
                            M_POSITION.E6 = M_MAXDELTA;
                        }
                        if ( E6_M )
                        {
                            M_POSITION.E6 = M_MAXDELTA * -1;
                        }
                    }
                }
                break;
            }
        }

        //Call the internal KRC_MOVE_FB
        KRC_MOVE_1.AXISGROUPIDX    = AXISGROUPIDX;
        // CMDID is fixed at 1, so each jog is sent as the same command ID. New motions are
        // distinguished only by EXECUTECMD edges.
        KRC_MOVE_1.CMDID           = 1;
        // The move request is gated three ways: a jog command must be wanted this cycle, no error
        // may be recorded so far, and no abort may be pending. While an abort is in flight the
        // move block sees a false request even if a button is pressed again.
        KRC_MOVE_1.EXECUTECMD      = M_EXECUTECMD && ERRORID == 0 && !M_EXECUTEABORT;
        KRC_MOVE_1.MOVETYPE        = M_MOVETYPE;
        // POSITION and AXISPOSITION are assigned through their setters. Whether the move block
        // keeps a reference or a copy depends on its own property implementation.
        KRC_MOVE_1.POSITION        = M_POSITION;
        KRC_MOVE_1.AXISPOSITION    = M_AXISPOSITION;
        KRC_MOVE_1.VELOCITY        = VELOCITY;
        KRC_MOVE_1.ACCELERATION    = ACCELERATION;
        KRC_MOVE_1.COORDINATESYSTEM = COORDINATESYSTEM;
        // ORITYPE is reset to 0 on every cycle.
        KRC_MOVE_1.ORITYPE         = 0; //Reset

        // in Jog Move ALL Position need to be "VALID"
        KRC_MOVE_1.POSVALIDX  = true;
        KRC_MOVE_1.POSVALIDY  = true;
        KRC_MOVE_1.POSVALIDZ  = true;
        KRC_MOVE_1.POSVALIDA  = true;
        KRC_MOVE_1.POSVALIDB  = true;
        KRC_MOVE_1.POSVALIDC  = true;
        KRC_MOVE_1.POSVALIDE1 = true;
        KRC_MOVE_1.POSVALIDE2 = true;
        KRC_MOVE_1.POSVALIDE3 = true;
        KRC_MOVE_1.POSVALIDE4 = true;
        KRC_MOVE_1.POSVALIDE5 = true;
        KRC_MOVE_1.POSVALIDE6 = true;
        KRC_MOVE_1.POSVALIDS  = false; //not available
        KRC_MOVE_1.POSVALIDT  = false; //not available
        // BUFFERMODE is fixed to 1 for every jog move.
        KRC_MOVE_1.BUFFERMODE = 1;
        KRC_MOVE_1.OnCycle();

        ACTIVE  = KRC_MOVE_1.ACTIVE;
        // ERRORID is taken from the move block. It replaces any value set earlier in this cycle,
        // and ERROR follows it.
        ERRORID = KRC_MOVE_1.ERRORID;
        ERROR   = ERRORID != 0;

        //Call internal KRC_ABORT_FB
        KRC_ABORT_1.AXISGROUPIDX = AXISGROUPIDX;
        // The abort block is cycled every time with the latched abort flag as its request. Its
        // rising edge therefore comes on the first cycle after the last button is released.
        KRC_ABORT_1.EXECUTECMD   = M_EXECUTEABORT;
        KRC_ABORT_1.OnCycle();

        //Reset M_EXECUTEABORT
        if ( KRC_ABORT_1.ERROR || KRC_ABORT_1.DONE )
        {
            M_EXECUTEABORT = false;
        }

        // ERRORID is overwritten with the abort block's value when that block reports an error.
        // ERROR is not recomputed here and still reflects the move block's result.
        if ( KRC_ABORT_1.ERRORID != 0 )
        {
            ERRORID = KRC_ABORT_1.ERRORID;
        }

        // BUSY and finish tracking change only when there is no abort error and no abort pending.
        // While an abort is outstanding, BUSY keeps its previous value.
        if ( ERRORID == 0 && !M_EXECUTEABORT )
        {
            // NOT executing CmdJogVel, because not asked to:
            if ( M_CMDINPUTACTIVECHANGED && M_EXECUTECMD )
            {
                // BUSY is set only on the cycle where the first button is pressed, because that is
                // when both the active edge and a requested move coincide.
                BUSY = true;
            }
            // Execute currently, but not required anymore!
            if ( M_CMDINPUTACTIVECHANGED && !M_CMDINPUTACTIVE )
            {
                // The finish is also noted when the abort is armed. BUSY stays true until the axis
                // group reports the robot as stopped.
                EXECUTE_CMD_FINISHED = true;
            }
        }

        //set busy false
        if ( EXECUTE_CMD_FINISHED && GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.ROB_STOPPED )
        {
            EXECUTE_CMD_FINISHED = false;
            BUSY                = false;
        }

        //Reset
        if ( M_EXECUTEABORT )
        {
            // While an abort is pending, the abort block's order ID is reported and the move's
            // order ID is skipped.
            ORDERID = KRC_ABORT_1.ORDERID;
            return;
        }

        if ( M_EXECUTECMD && ERRORID == 0 )
        {
            // The move's order ID is reported only on cycles that request a move with no error. On
            // all other cycles ORDERID stays 0 from the reset at the top.
            ORDERID = KRC_MOVE_1.ORDERID;
        }
    }
}
