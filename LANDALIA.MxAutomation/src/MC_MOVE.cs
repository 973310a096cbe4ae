/*
 * Builds one motion command per cycle for an axis group. OnCycle validates the group index and,
 * while EXECUTE is set, the velocity and acceleration inputs, which it converts to scaled
 * integers. It then configures and steps the inner MC_EXECUTECOMMAND block. Only in a cycle where
 * that block raises WRITECMDPAR does it fill the group's COMMAND parameter arrays in
 * GLOBAL.KRC_AXISGROUPREFARR, with validity flags, integer settings and either axis or Cartesian
 * target values. At the end of each cycle that passes validation, the status outputs are copied
 * back from the inner block. Callers set the public inputs and call OnCycle repeatedly.
 */
using MxA;

namespace MxA
{
    /// <summary>
    /// Inputs are public fields and copy-on-set properties that the caller sets before OnCycle.
    /// Outputs have private setters and change only inside OnCycle.
    /// </summary>
    public class MC_MOVE
    {
        /// <summary>
        /// Assignment passes the value to CopyFrom on the instance held in _POSITION instead of
        /// replacing the reference. The getter returns that held instance itself.
        /// </summary>
        public E6POS POSITION
        {
            get
            {
                return _POSITION;
            }
            set
            {
                _POSITION.CopyFrom(value);
            }
        }
        public E6AXIS AXISPOSITION
        {
            get
            {
                return _AXISPOSITION;
            }
            set
            {
                _AXISPOSITION.CopyFrom(value);
            }
        }
        /// <summary>
        /// The backing fields are public too, so writing to them directly replaces the held object
        /// instead of copying into it.
        /// </summary>
        public E6POS _POSITION = new E6POS();
        public E6AXIS _AXISPOSITION = new E6AXIS();
        public short AXISGROUPIDX;
        public int CMDID;		//Kommando-ID
        public bool EXECUTE;
        public short MOVETYPE;		//Bewegungsart
        public float VELOCITY;
        public float ABSOLUTEVELOCITY;
        public float ACCELERATION;
        public float ABSOLUTEACCELERATION;
        public short ORITYPE;		//Orientierungs-Steuerung
        public short CIRCTYPE;		//zirkuläres Bahnverhalten
        public float CIRCANGLE;
        /// <summary>
        /// When parameters are written, the fourteen POSVALID flags go, in this order, to
        /// CMDPARBOOL slots 1 to 14.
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
        /// Same copy-on-set pattern as POSITION, used here, for COORDINATESYSTEM and for
        /// APPROXIMATE.
        /// </summary>
        public E6POS CIRCHP
        {
            get
            {
                return _CIRCHP;
            }
            set
            {
                _CIRCHP.CopyFrom(value);
            }
        }
        public E6POS _CIRCHP = new E6POS();
        public short QUEUEMODE;
        public COORDSYS COORDINATESYSTEM
        {
            get
            {
                return _COORDINATESYSTEM;
            }
            set
            {
                _COORDINATESYSTEM.CopyFrom(value);
            }
        }
        public COORDSYS _COORDINATESYSTEM = new COORDSYS();
        public APO APPROXIMATE
        {
            get
            {
                return _APPROXIMATE;
            }
            set
            {
                _APPROXIMATE.CopyFrom(value);
            }
        }
        public APO _APPROXIMATE = new APO();
        public bool COMACPT{
			get;
			private set;
		}
        public bool COMBUSY{
			get;
			private set;
		}
        public bool BUSY{
			get;
			private set;
		}
        public bool ACTIVE{
			get;
			private set;
		}
        public bool DONE{
			get;
			private set;
		}
        public bool COMMANDABORTED{
			get;
			private set;
		}
        public bool ERROR{
			get;
			private set;
		}
        public int ERRORID{
			get;
			private set;
		}
        public int ORDERID{
			get;
			private set;
		}
        /// <summary>
        /// COMMANDSIZE is 2 for move types 7, 8, 17 and 18 and 1 otherwise. It is recomputed every
        /// cycle before being handed to the inner block.
        /// </summary>
        short COMMANDSIZE;
        /// <summary>
        /// M_VELOCITY and M_ACCELERATION are the integer values written to CMDPARINT slots 7 and 8.
        /// They are recomputed only in cycles with EXECUTE set and otherwise keep their last
        /// values.
        /// </summary>
        int M_VELOCITY;
        int M_ACCELERATION;
        /// <summary>
        /// Inner block that OnCycle configures and steps once per cycle. Its WRITECMDPAR output
        /// decides when the parameter arrays are filled, and its status outputs become this block's
        /// outputs.
        /// </summary>
        MC_EXECUTECOMMAND MC_EXECUTECOMMAND_1 = new MC_EXECUTECOMMAND();
        public void OnCycle()
        {
             // ORDERID is cleared first, so a cycle that returns early reports 0 rather than an
             // order number from an earlier cycle.
             ORDERID = 0;
             // Checked before anything reads KRC_AXISGROUPREFARR, so only groups 1 to 5 are
             // addressed. An out-of-range index sets error 506 and returns without stepping the
             // inner block or writing INTFBERRORID. ERROR then stays set until a later cycle
             // reaches the status copy at the end.
             if((AXISGROUPIDX < 1 || AXISGROUPIDX > 5)  )
             {
                  ERRORID = 506;
                  ERROR = true;
                  return;
              }
             if(EXECUTE )
             {
                  // Relative VELOCITY and ABSOLUTEVELOCITY exclude each other: both above zero
                  // gives error 520, which is also written to the group's INTFBERRORID. This and
                  // each early return below skip the inner block for this cycle.
                  if((VELOCITY > 0.0 && ABSOLUTEVELOCITY > 0.0)  )
                  {
                       ERRORID = 520;
                       ERROR = true;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTFBERRORID = ERRORID;
                       return;
                   }
                  // Relative velocity is negated and scaled by 1000. For example, VELOCITY 50
                  // gives REAL_TO_DINT(-50000), and zero stays zero.
                  M_VELOCITY = GLOBAL.REAL_TO_DINT(VELOCITY * -1000);
                  // Move types 0, 1, 6, 9, 10, 11, 16 and 19 accept no absolute velocity, and a
                  // positive ABSOLUTEVELOCITY for them gives error 519. All other types pass
                  // through the switch unchanged.
                  switch((int)MOVETYPE)
                  {
                      case 0:
                      case 1:
                      case 6:
                      case 9:
                      case 10:
                      case 11:
                      case 16:
                      case 19:
                          if((ABSOLUTEVELOCITY > 0.0)  )
                          {
                               ERRORID = 519;
                               ERROR = true;
                               GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTFBERRORID = ERRORID;
                               return;
                           }
                          break;
                  }
                  // A positive absolute velocity replaces the relative value just computed and is
                  // scaled against the group's DEF_VEL_CP.
                  if((ABSOLUTEVELOCITY > 0.0)  )
                  {
                       // A DEF_VEL_CP of zero or less gives error 544 and returns before it would
                       // be used as the divisor.
                       if((GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].DEF_VEL_CP <= 0.0)  )
                       {
                            ERRORID = 544;
                            ERROR = true;
                            GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTFBERRORID = ERRORID;
                            return;
                        }
                       // Example: ABSOLUTEVELOCITY 0.5 and DEF_VEL_CP 2 give (0.5 * -100000) / 2 =
                       // -25000 before REAL_TO_DINT.
                       M_VELOCITY = GLOBAL.REAL_TO_DINT((ABSOLUTEVELOCITY * -100000)/GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].DEF_VEL_CP);
                   }
                  // Acceleration follows the same two paths as velocity. By default it is negated
                  // and scaled by 1000, so ACCELERATION 20 gives REAL_TO_DINT(-20000).
                  M_ACCELERATION = GLOBAL.REAL_TO_DINT(ACCELERATION * -1000);
                  // Same move types as the velocity switch; here a positive ABSOLUTEACCELERATION
                  // for any of them gives error 545.
                  switch((int)MOVETYPE)
                  {
                      case 0:
                      case 1:
                      case 6:
                      case 9:
                      case 10:
                      case 11:
                      case 16:
                      case 19:
                          if((ABSOLUTEACCELERATION > 0.0)  )
                          {
                               ERRORID = 545;
                               ERROR = true;
                               GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTFBERRORID = ERRORID;
                               return;
                           }
                          break;
                  }
                  if((ABSOLUTEACCELERATION > 0.0)  )
                  {
                       // A DEF_ACC_CP of zero or less gives error 546 before the division.
                       // Otherwise, ABSOLUTEACCELERATION 1 with DEF_ACC_CP 4 gives (1 * -100000) /
                       // 4 = -25000.
                       if((GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].DEF_ACC_CP <= 0.0)  )
                       {
                            ERRORID = 546;
                            ERROR = true;
                            GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTFBERRORID = ERRORID;
                            return;
                        }
                       M_ACCELERATION = GLOBAL.REAL_TO_DINT((ABSOLUTEACCELERATION * -100000)/GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].DEF_ACC_CP);
                   }
               }
             // Runs whether or not EXECUTE is set, so the inner block always receives a size that
             // matches the current MOVETYPE.
             if((MOVETYPE == 7 || MOVETYPE == 8 || MOVETYPE == 17 || MOVETYPE == 18)  )
             {
                  COMMANDSIZE = 2;
              }
             else
             {
                  COMMANDSIZE = 1;
              }
             // Inputs are handed to the inner block on every cycle that passes the index check,
             // EXECUTE included, along with fixed flags: queued execution on, direct execution
             // off, IGNOREINIT off.
             MC_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
             MC_EXECUTECOMMAND_1.EXECUTE = EXECUTE;
             MC_EXECUTECOMMAND_1.CMDID = CMDID;
             MC_EXECUTECOMMAND_1.QUEUEMODE = QUEUEMODE;
             MC_EXECUTECOMMAND_1.COMMANDSIZE = COMMANDSIZE;
             MC_EXECUTECOMMAND_1.ENABLEDIRECTEXE = false;
             MC_EXECUTECOMMAND_1.ENABLEQUEUEEXE = true;
             MC_EXECUTECOMMAND_1.IGNOREINIT = false;
             MC_EXECUTECOMMAND_1.OnCycle();
             // Parameters are written only in a cycle where the inner block, after its OnCycle,
             // reports WRITECMDPAR. Every slot written indexes the COMMAND arrays of the already
             // validated group.
             if(MC_EXECUTECOMMAND_1.WRITECMDPAR )
             {
                  GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[1] = POSVALIDX;
                  GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[2] = POSVALIDY;
                  GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[3] = POSVALIDZ;
                  GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[4] = POSVALIDA;
                  GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[5] = POSVALIDB;
                  GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[6] = POSVALIDC;
                  GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[7] = POSVALIDE1;
                  GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[8] = POSVALIDE2;
                  GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[9] = POSVALIDE3;
                  GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[10] = POSVALIDE4;
                  GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[11] = POSVALIDE5;
                  GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[12] = POSVALIDE6;
                  GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[13] = POSVALIDS;
                  GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[14] = POSVALIDT;
                  // For move types 7, 8, 17 and 18, flags 15 to 28 are all set true, so CIRCHP is
                  // always marked fully valid. For other types this method leaves those slots as
                  // they were.
                  if((MOVETYPE == 7 || MOVETYPE == 8 || MOVETYPE == 17 || MOVETYPE == 18)  )
                  {
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[15] = true;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[16] = true;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[17] = true;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[18] = true;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[19] = true;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[20] = true;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[21] = true;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[22] = true;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[23] = true;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[24] = true;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[25] = true;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[26] = true;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[27] = true;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[28] = true;
                   }
                  // Move types 0, 9, 10 and 19 send zeros in CMDPARINT slots 1 to 5. All other
                  // types send POSITION's STATUS and TURN and the coordinate system's TOOL, BASE
                  // and IPO_MODE there.
                  if((MOVETYPE == 0 || MOVETYPE == 10 || MOVETYPE == 9 || MOVETYPE == 19)  )
                  {
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = GLOBAL.INT_TO_DINT(0);
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[2] = GLOBAL.INT_TO_DINT(0);
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[3] = GLOBAL.INT_TO_DINT(0);
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[4] = GLOBAL.INT_TO_DINT(0);
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[5] = GLOBAL.INT_TO_DINT(0);
                   }
                  else
                  {
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = GLOBAL.INT_TO_DINT(POSITION.STATUS);
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[2] = GLOBAL.INT_TO_DINT(POSITION.TURN);
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[3] = GLOBAL.INT_TO_DINT(COORDINATESYSTEM.TOOL);
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[4] = GLOBAL.INT_TO_DINT(COORDINATESYSTEM.BASE);
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[5] = GLOBAL.INT_TO_DINT(COORDINATESYSTEM.IPO_MODE);
                   }
                  // Slots 6 to 14 are written for every move type: MOVETYPE, the scaled velocity
                  // and acceleration, the four APPROXIMATE integers, ORITYPE and CIRCTYPE.
                  GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[6] = GLOBAL.INT_TO_DINT(MOVETYPE);
                  GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[7] = M_VELOCITY;
                  GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[8] = M_ACCELERATION;
                  GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[9] = GLOBAL.INT_TO_DINT(APPROXIMATE.PTP_MODE);
                  GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[10] = GLOBAL.INT_TO_DINT(APPROXIMATE.CP_MODE);
                  GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[11] = GLOBAL.INT_TO_DINT(APPROXIMATE.CPTP);
                  GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[12] = GLOBAL.INT_TO_DINT(APPROXIMATE.CVEL);
                  GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[13] = GLOBAL.INT_TO_DINT(ORITYPE);
                  GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[14] = GLOBAL.INT_TO_DINT(CIRCTYPE);
                  // CIRCHP's STATUS and TURN follow in slots 15 and 16, only for the types whose
                  // COMMANDSIZE is 2.
                  if((MOVETYPE == 7 || MOVETYPE == 8 || MOVETYPE == 17 || MOVETYPE == 18)  )
                  {
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[15] = GLOBAL.INT_TO_DINT(CIRCHP.STATUS);
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[16] = GLOBAL.INT_TO_DINT(CIRCHP.TURN);
                   }
                  // The same types that zeroed the integer slots send AXISPOSITION's A1 to A6 and
                  // E1 to E6 as REAL slots 1 to 12. The others send POSITION's X, Y, Z, A, B, C
                  // and E1 to E6 in the same slots. So POSITION and COORDINATESYSTEM do not reach
                  // the command for types 0, 9, 10 and 19, and AXISPOSITION does not reach it for
                  // the rest.
                  if((MOVETYPE == 0 || MOVETYPE == 10 || MOVETYPE == 9 || MOVETYPE == 19)  )
                  {
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[1] = AXISPOSITION.A1;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[2] = AXISPOSITION.A2;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[3] = AXISPOSITION.A3;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[4] = AXISPOSITION.A4;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[5] = AXISPOSITION.A5;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[6] = AXISPOSITION.A6;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[7] = AXISPOSITION.E1;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[8] = AXISPOSITION.E2;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[9] = AXISPOSITION.E3;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[10] = AXISPOSITION.E4;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[11] = AXISPOSITION.E5;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[12] = AXISPOSITION.E6;
                   }
                  else
                  {
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[1] = POSITION.X;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[2] = POSITION.Y;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[3] = POSITION.Z;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[4] = POSITION.A;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[5] = POSITION.B;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[6] = POSITION.C;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[7] = POSITION.E1;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[8] = POSITION.E2;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[9] = POSITION.E3;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[10] = POSITION.E4;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[11] = POSITION.E5;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[12] = POSITION.E6;
                   }
                  // CDIS and CORI go to REAL slots 13 and 14 for every move type.
                  GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[13] = APPROXIMATE.CDIS;
                  GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[14] = APPROXIMATE.CORI;
                  // Slots 15 to 26 hold CIRCHP in the same order as POSITION above, and slot 27
                  // holds CIRCANGLE, again only for types 7, 8, 17 and 18.
                  if((MOVETYPE == 7 || MOVETYPE == 8 || MOVETYPE == 17 || MOVETYPE == 18)  )
                  {
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[15] = CIRCHP.X;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[16] = CIRCHP.Y;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[17] = CIRCHP.Z;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[18] = CIRCHP.A;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[19] = CIRCHP.B;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[20] = CIRCHP.C;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[21] = CIRCHP.E1;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[22] = CIRCHP.E2;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[23] = CIRCHP.E3;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[24] = CIRCHP.E4;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[25] = CIRCHP.E5;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[26] = CIRCHP.E6;
                       GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[27] = CIRCANGLE;
                   }
               }
             // Status is copied from the inner block on every cycle that passes the checks above,
             // which overwrites any error set by this block in an earlier cycle. COMACPT mirrors
             // the inner block's COMDONE.
             COMACPT = MC_EXECUTECOMMAND_1.COMDONE;
             COMBUSY = MC_EXECUTECOMMAND_1.COMBUSY;
             BUSY = MC_EXECUTECOMMAND_1.BUSY;
             ACTIVE = MC_EXECUTECOMMAND_1.ACTIVE;
             DONE = MC_EXECUTECOMMAND_1.DONE;
             COMMANDABORTED = MC_EXECUTECOMMAND_1.COMMANDABORTED;
             ERRORID = MC_EXECUTECOMMAND_1.ERRORID;
             // ERROR is derived here rather than read from the inner block, so it is true exactly
             // when the copied ERRORID is nonzero.
             ERROR = ERRORID != 0;
             ORDERID = MC_EXECUTECOMMAND_1.ORDERID;
         }
    }
}
