/*
 * Builds a motion command for one axis group and hands it to MXA_EXECUTECOMMAND, writing its
 * parameters into the shared COMMAND arrays of GLOBAL.KRC_AXISGROUPREFARR. Each OnCycle first
 * validates AXISGROUPIDX. While EXECUTECMD is true, it then checks the velocity and acceleration
 * inputs and derives M_VELOCITY and M_ACCELERATION. Next it sizes the command by move type and
 * runs the executor. In the cycle where the executor sets WRITECMDPAR, it fills the boolean,
 * integer and real parameter slots. Callers such as KRC_BRAKETEST choose CMDID themselves and read
 * back BUSY, ACTIVE, DONE, ABORTED, ERRORID and ORDERID.
 */
namespace MxA {
	public class KRC_MOVE {
		/// <summary>
		/// Number of command slots handed to the executor. It is 2 for the four circular move
		/// types, which carry an auxiliary point, and 1 otherwise. It is recomputed every cycle
		/// that passes validation.
		/// </summary>
		private short COMMANDSIZE; //Internal use only

		public short AXISGROUPIDX;
		public int CMDID;
		public bool EXECUTECMD;
		public short MOVETYPE;

		/// <summary>
		/// Each pose property's setter calls CopyFrom on the instance created here instead of
		/// replacing the reference, so assigning the property keeps the field's object.
		/// </summary>
		public E6POS _POSITION = new E6POS();
		public E6POS POSITION {
			get { return _POSITION; }
			set { _POSITION.CopyFrom(value); }
		}

		/// <summary>
		/// Sent only for the joint-index move types; every other move type sends POSITION in the
		/// same real slots.
		/// </summary>
		public E6AXIS _AXISPOSITION = new E6AXIS();
		public E6AXIS AXISPOSITION {
			get { return _AXISPOSITION; }
			set { _AXISPOSITION.CopyFrom(value); }
		}

		/// <summary>
		/// Auxiliary point, written to the _2 parameter slots for the four circular move types
		/// only.
		/// </summary>
		public E6POS _CIRCHP = new E6POS();
		public E6POS CIRCHP {
			get { return _CIRCHP; }
			set { _CIRCHP.CopyFrom(value); }
		}

		/// <summary>
		/// TOOL, BASE and IPO_MODE are written as integer parameters for every move type.
		/// </summary>
		public COORDSYS _COORDINATESYSTEM = new COORDSYS();
		public COORDSYS COORDINATESYSTEM {
			get { return _COORDINATESYSTEM; }
			set { _COORDINATESYSTEM.CopyFrom(value); }
		}

		public short VELOCITY;
        // There are two methods for setting the velocity\acceleration override for normal movements.
        // 1: Presents using percentages through VELOCITY and ACCELERATION. 
        //      The max velocity and acceleration for the robot manipulator is set in the dialog "Define kinematics". For safety reasons this dialog is only available by the LANDALIA Service.
        // 2: Presents using real velocity and real acceleration through ABSOLUTEVELOCITY and ABSOLUTEACCELERATION . 
        //      The Cartesian max velocity and acceleration is set in the dialog "Define kinematics" For safety reasons this dialog is only available by the LANDALIA Service.
        // NOTE: If "VELOCITY" and "ABSOLUTEVELOCITY" are both greater than zero, ERROR.
        //      If "ABSOLUTEVELOCITY" is greater than zero, "ABSOLUTEVELOCITY" is used, otherwise "VELOCITY" is used.
        public float ABSOLUTEVELOCITY;

        public short ACCELERATION;
        public float ABSOLUTEACCELERATION;

		/// <summary>
		/// ORITYPE and CIRCTYPE are sent for every move type; CIRCANGLE is sent only for the
		/// circular types.
		/// </summary>
		public short ORITYPE;
		public short CIRCTYPE;
		public float CIRCANGLE;

		/// <summary>
		/// Validity flags for the main target are copied one to one into CMDPARBOOL. The auxiliary
		/// point's flags ignore these and are all set true.
		/// </summary>
		public bool POSVALIDX;
		public bool POSVALIDY;
		public bool POSVALIDZ;
		public bool POSVALIDA;
		public bool POSVALIDB;
		public bool POSVALIDC;
		public bool POSVALIDE1;
		public bool POSVALIDE2;
		public bool POSVALIDE3;
		public bool POSVALIDE4;
		public bool POSVALIDE5;
		public bool POSVALIDE6;
		public bool POSVALIDS;
		public bool POSVALIDT;

		/// <summary>
		/// PTP_MODE, CP_MODE, CPTP and CVEL go to integer slots; CDIS and CORI go to real slots.
		/// </summary>
		public APO _APPROXIMATE = new APO();
		public APO APPROXIMATE {
			get { return _APPROXIMATE; }
			set { _APPROXIMATE.CopyFrom(value); }
		}

		public short BUFFERMODE;
		/// <summary>
		/// These are the values actually sent. They are recomputed only while EXECUTECMD is true,
		/// so in other cycles the last derived values remain.
		/// </summary>
		private int M_VELOCITY; //Internal use only
		private int M_ACCELERATION; //Internal use only

		public bool BUSY { get; private set; }
		public bool ACTIVE { get; private set; }
		public bool DONE { get; private set; }
		public bool ABORTED { get; private set; }
		public bool ERROR { get; private set; }
		public int ERRORID { get; private set; }
		private MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();

		public int ORDERID { get; private set; }

		public void OnCycle () {
			ORDERID = 0;

			// The range check comes first because every later branch indexes
			// GLOBAL.KRC_AXISGROUPREFARR. For the same reason this error is not stored in
			// INTFBERRORID: there is no valid entry to store it in.
			if (AXISGROUPIDX < 1 || AXISGROUPIDX > GLOBAL.MAX_AXISGROUPS) {
				ERRORID = (int)EKrcErrors.AXISGROUPIDX_NOT_SUPPORTED;
				ERROR = true; return;
			}

			// Any failure below records ERRORID in the group's INTFBERRORID and returns before the
			// executor runs. BUSY, ACTIVE and DONE are then not refreshed that cycle, and ORDERID
			// stays 0.
			if (EXECUTECMD == true) {
				//Method 1
				if (VELOCITY > 0 && ABSOLUTEVELOCITY > 0) {
					ERRORID = (int)EKrcErrors.MOVE_VEL_ABSVEL_BOTH_SET; //Both of VELOCITY & ABSOLUTEVELOCITY are greater than zero
					ERROR = true;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTFBERRORID = ERRORID;
					return;
				}

				// Percentage path: VELOCITY is copied unchanged and is replaced below only when
				// ABSOLUTEVELOCITY is positive.
				M_VELOCITY = VELOCITY;
				// The listed move types accept only percentage velocity; any other MOVETYPE falls
				// through the switch and may use ABSOLUTEVELOCITY.
				switch (MOVETYPE) {
					case 0:
					case 1:
					case 6:
					case 9:
					case 10:
					case 11:
					case 16:
					case 19:
					case 20:
					case 21:
						if (ABSOLUTEVELOCITY > 0) {
							ERRORID = (int)EKrcErrors.MOVE_NORMAL_USING_ABSVEL_NOT_ALLOWED;
							ERROR = true;
							GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTFBERRORID = ERRORID;
							return;
						}
						break;
				}

				//Method 2
				if (ABSOLUTEVELOCITY > 0) {
					// DEF_VEL_CP is the divisor below, so zero or a negative value is rejected
					// before dividing.
					if (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].DEF_VEL_CP <= 0) {
						ERRORID = (int)EKrcErrors.MOVE_VELOCITY_ZERO; //DEF_VEL_CP should be greater than zero
						ERROR = true;
						GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTFBERRORID = ERRORID;
						return;
					} else {
						// Example: ABSOLUTEVELOCITY 0.5 with DEF_VEL_CP 2 gives 0.5 * -100000 / 2
						// = -25000 before REAL_TO_DINT. An absolute velocity is therefore sent
						// negative, while the percentage path sends VELOCITY as it is.
						M_VELOCITY = GLOBAL.REAL_TO_DINT(ABSOLUTEVELOCITY * -100000 / GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].DEF_VEL_CP);
					}
				}

				// Same scheme as velocity: ACCELERATION is the default, and a positive
				// ABSOLUTEACCELERATION replaces it for move types outside the list.
				M_ACCELERATION = ACCELERATION;
				switch (MOVETYPE) {
					case 0:
					case 1:
					case 6:
					case 9:
					case 10:
					case 11:
					case 16:
					case 19:
					case 20:
					case 21:
						if (ABSOLUTEACCELERATION > 0) { 
							ERRORID = (int)EKrcErrors.MOVE_NORMAL_USING_ABSACC_NOT_ALLOWED;
							ERROR = true;
							GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTFBERRORID = ERRORID;
							return;
						}
						break;
				}

				// A positive ABSOLUTEACCELERATION requires DEF_ACC_CP above zero, since it is the
				// divisor below.
				if (ABSOLUTEACCELERATION > 0) {
					if (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].DEF_ACC_CP <= 0) {
						ERRORID = (int)EKrcErrors.MOVE_ACCEL_ZERO; //DEF_ACC_CP should be greater than zero
						ERROR = true;
						GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTFBERRORID = ERRORID;
						return;
					} else {
						// Example: ABSOLUTEACCELERATION 2 with DEF_ACC_CP 4 gives 2 * -100000.0 /
						// 4 = -50000. Unlike velocity, this uses an (int) cast, which truncates
						// toward zero.
						M_ACCELERATION = (int)(ABSOLUTEACCELERATION * -100000.0 / GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].DEF_ACC_CP);
					}
				}
			}


			// The circular types need room for the auxiliary point as well as the target, hence
			// two slots.
			if (MOVETYPE == (short)EKrcMovetypes.CIRC || 
				MOVETYPE == (short)EKrcMovetypes.CIRC_UNTIL_CEXT_LAST_FRAME || 
				MOVETYPE == (short)EKrcMovetypes.SPLINE_CIRC || 
				MOVETYPE == (short)EKrcMovetypes.SPLINE_CIRC_U_CEXT) {
				COMMANDSIZE = 2;
			} else {
				COMMANDSIZE = 1;
			}
			
			// Reached whenever the index is valid and no check failed, including cycles where
			// EXECUTECMD is false. Queued execution is enabled and direct execution disabled.
			MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
			MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD;
			MXA_EXECUTECOMMAND_1.CMDID = CMDID;
			MXA_EXECUTECOMMAND_1.BUFFERMODE = BUFFERMODE;
			MXA_EXECUTECOMMAND_1.COMMANDSIZE = COMMANDSIZE;
			MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = false;
			MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = true;
			MXA_EXECUTECOMMAND_1.OnCycle();


			// Parameters are written only in the cycle where the executor raises WRITECMDPAR, so
			// every input must be final by then.
			if (MXA_EXECUTECOMMAND_1.WRITECMDPAR == true) {
				GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[(int)ECommandParameter.MOVE_POSVALIDX] = POSVALIDX;
				GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[(int)ECommandParameter.MOVE_POSVALIDY] = POSVALIDY;
				GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[(int)ECommandParameter.MOVE_POSVALIDZ] = POSVALIDZ;
				GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[(int)ECommandParameter.MOVE_POSVALIDA] = POSVALIDA;
				GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[(int)ECommandParameter.MOVE_POSVALIDB] = POSVALIDB;
				GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[(int)ECommandParameter.MOVE_POSVALIDC] = POSVALIDC;
				GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[(int)ECommandParameter.MOVE_POSVALIDE1] = POSVALIDE1;
				GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[(int)ECommandParameter.MOVE_POSVALIDE2] = POSVALIDE2;
				GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[(int)ECommandParameter.MOVE_POSVALIDE3] = POSVALIDE3;
				GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[(int)ECommandParameter.MOVE_POSVALIDE4] = POSVALIDE4;
				GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[(int)ECommandParameter.MOVE_POSVALIDE5] = POSVALIDE5;
				GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[(int)ECommandParameter.MOVE_POSVALIDE6] = POSVALIDE6;
				GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[(int)ECommandParameter.MOVE_POSVALIDS] = POSVALIDS;
				GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[(int)ECommandParameter.MOVE_POSVALIDT] = POSVALIDT;

				// For the circular types, every component of the auxiliary point is marked valid,
				// regardless of the POSVALID inputs.
				if (MOVETYPE == (short)EKrcMovetypes.CIRC || 
					MOVETYPE == (short)EKrcMovetypes.CIRC_UNTIL_CEXT_LAST_FRAME || 
					MOVETYPE == (short)EKrcMovetypes.SPLINE_CIRC || 
					MOVETYPE == (short)EKrcMovetypes.SPLINE_CIRC_U_CEXT) {
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[(int)ECommandParameter.MOVE_POSVALIDX_2] = true;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[(int)ECommandParameter.MOVE_POSVALIDY_2] = true;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[(int)ECommandParameter.MOVE_POSVALIDZ_2] = true;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[(int)ECommandParameter.MOVE_POSVALIDA_2] = true;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[(int)ECommandParameter.MOVE_POSVALIDB_2] = true;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[(int)ECommandParameter.MOVE_POSVALIDC_2] = true;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[(int)ECommandParameter.MOVE_POSVALIDE1_2] = true;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[(int)ECommandParameter.MOVE_POSVALIDE2_2] = true;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[(int)ECommandParameter.MOVE_POSVALIDE3_2] = true;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[(int)ECommandParameter.MOVE_POSVALIDE4_2] = true;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[(int)ECommandParameter.MOVE_POSVALIDE5_2] = true;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[(int)ECommandParameter.MOVE_POSVALIDE6_2] = true;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[(int)ECommandParameter.MOVE_POSVALIDS_2] = true;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[(int)ECommandParameter.MOVE_POSVALIDT_2] = true;
				}

				// For the four joint-index types, STATUS and TURN are sent as 0 instead of being
				// taken from POSITION.
				if (MOVETYPE == (short)EKrcMovetypes.JOINT_IND || MOVETYPE == (short)EKrcMovetypes.SPLINE_JOINT_IND ||
					MOVETYPE == (short)EKrcMovetypes.JOINT_IND_U_CEXT || MOVETYPE == (short)EKrcMovetypes.SPLINE_JOINT_IND_U_CEXT) {
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[(int)ECommandParameter.MOVE_STATUS] = GLOBAL.INT_TO_DINT(0);
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[(int)ECommandParameter.MOVE_TURN] = GLOBAL.INT_TO_DINT(0);
				} else {
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[(int)ECommandParameter.MOVE_STATUS] = GLOBAL.INT_TO_DINT(POSITION.STATUS);
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[(int)ECommandParameter.MOVE_TURN] = GLOBAL.INT_TO_DINT(POSITION.TURN);
				}
				GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[(int)ECommandParameter.MOVE_TOOL] = GLOBAL.INT_TO_DINT(COORDINATESYSTEM.TOOL);
				GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[(int)ECommandParameter.MOVE_BASE] = GLOBAL.INT_TO_DINT(COORDINATESYSTEM.BASE);
				GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[(int)ECommandParameter.MOVE_IPO_MODE] = GLOBAL.INT_TO_DINT(COORDINATESYSTEM.IPO_MODE);

				GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[(int)ECommandParameter.MOVE_MOVETYPE] = GLOBAL.INT_TO_DINT(MOVETYPE);
				// M_VELOCITY and M_ACCELERATION are already int, so they are written without
				// INT_TO_DINT.
				GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[(int)ECommandParameter.MOVE_VELOCITY] = M_VELOCITY;
				GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[(int)ECommandParameter.MOVE_ACCELERATION] = M_ACCELERATION;

				GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[(int)ECommandParameter.MOVE_PTP_MODE] = GLOBAL.INT_TO_DINT(APPROXIMATE.PTP_MODE);
				GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[(int)ECommandParameter.MOVE_CP_MODE] = GLOBAL.INT_TO_DINT(APPROXIMATE.CP_MODE);
				GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[(int)ECommandParameter.MOVE_CPTP] = GLOBAL.INT_TO_DINT(APPROXIMATE.CPTP);
				GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[(int)ECommandParameter.MOVE_CVEL] = GLOBAL.INT_TO_DINT(APPROXIMATE.CVEL);

				GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[(int)ECommandParameter.MOVE_ORITYPE] = GLOBAL.INT_TO_DINT(ORITYPE);
				GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[(int)ECommandParameter.MOVE_CIRCTYPE] = GLOBAL.INT_TO_DINT(CIRCTYPE);

				if (MOVETYPE == (short)EKrcMovetypes.CIRC || 
					MOVETYPE == (short)EKrcMovetypes.CIRC_UNTIL_CEXT_LAST_FRAME || 
					MOVETYPE == (short)EKrcMovetypes.SPLINE_CIRC || 
					MOVETYPE == (short)EKrcMovetypes.SPLINE_CIRC_U_CEXT) {
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[(int)ECommandParameter.MOVE_STATUS_2] = GLOBAL.INT_TO_DINT(CIRCHP.STATUS);
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[(int)ECommandParameter.MOVE_TURN_2] = GLOBAL.INT_TO_DINT(CIRCHP.TURN);
				}

				// The same MOVE_A1..A6 and MOVE_E1..E6 slots carry either AXISPOSITION's joint
				// values or POSITION's X, Y, Z, A, B, C and external axes. The same four
				// joint-index types as above select which one is written.
				if (MOVETYPE == (short)EKrcMovetypes.JOINT_IND || MOVETYPE == (short)EKrcMovetypes.SPLINE_JOINT_IND ||
					MOVETYPE == (short)EKrcMovetypes.JOINT_IND_U_CEXT || MOVETYPE == (short)EKrcMovetypes.SPLINE_JOINT_IND_U_CEXT) {
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_A1] = AXISPOSITION.A1;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_A2] = AXISPOSITION.A2;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_A3] = AXISPOSITION.A3;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_A4] = AXISPOSITION.A4;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_A5] = AXISPOSITION.A5;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_A6] = AXISPOSITION.A6;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_E1] = AXISPOSITION.E1;  
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_E2] = AXISPOSITION.E2;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_E3] = AXISPOSITION.E3;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_E4] = AXISPOSITION.E4;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_E5] = AXISPOSITION.E5;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_E6] = AXISPOSITION.E6;
				} else {
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_A1] = POSITION.X;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_A2] = POSITION.Y;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_A3] = POSITION.Z;

					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_A4] = POSITION.A;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_A5] = POSITION.B;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_A6] = POSITION.C;

					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_E1] = POSITION.E1;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_E2] = POSITION.E2;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_E3] = POSITION.E3;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_E4] = POSITION.E4;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_E5] = POSITION.E5;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_E6] = POSITION.E6;
				}
				// CDIS and CORI are written for every move type.
				GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_CDIS] = APPROXIMATE.CDIS;
				GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_CORI] = APPROXIMATE.CORI;

				// For non-circular types, the _2 slots and MOVE_CIRCANGLE are not written here.
				if (MOVETYPE == (short)EKrcMovetypes.CIRC || 
					MOVETYPE == (short)EKrcMovetypes.CIRC_UNTIL_CEXT_LAST_FRAME ||
					MOVETYPE == (short)EKrcMovetypes.SPLINE_CIRC || 
					MOVETYPE == (short)EKrcMovetypes.SPLINE_CIRC_U_CEXT) {
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_A1_2] = CIRCHP.X;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_A2_2] = CIRCHP.Y;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_A3_2] = CIRCHP.Z;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_A4_2] = CIRCHP.A;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_A5_2] = CIRCHP.B;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_A6_2] = CIRCHP.C;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_E1_2] = CIRCHP.E1;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_E2_2] = CIRCHP.E2;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_E3_2] = CIRCHP.E3;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_E4_2] = CIRCHP.E4;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_E5_2] = CIRCHP.E5;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_E6_2] = CIRCHP.E6;
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[(int)ECommandParameter.MOVE_CIRCANGLE] = CIRCANGLE;
				}
			}


			// Status is mirrored from the executor in every cycle that gets this far; ERROR is
			// derived from ERRORID rather than copied.
			BUSY = MXA_EXECUTECOMMAND_1.BUSY;
			ACTIVE = MXA_EXECUTECOMMAND_1.ACTIVE;
			DONE = MXA_EXECUTECOMMAND_1.DONE;
			ABORTED = MXA_EXECUTECOMMAND_1.ABORTED;
			ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
			ERROR = (ERRORID != 0);
			ORDERID = MXA_EXECUTECOMMAND_1.ORDERID;
		}
	}
}
