/*
 * Drives commands and operating-mode control for robot axis groups held in
 * GLOBAL.KRC_AXISGROUPREFARR, with valid indices 1 to 5. Each block is stepped by OnCycle, which
 * reads its public inputs, updates its outputs and keeps edge and state fields between calls, so
 * an instance must be called again and again with its inputs set first. MXA_EXECUTECOMMAND is the
 * shared engine: on a rising EXECUTE edge it claims a new order number, writes the command header
 * into the group's COMMAND area once that slot is free, then follows the controller's reply and
 * order state. KRC_ABORT, KRC_ABORTADVANCED and KRC_ACTIVATEINTERRUPT each wrap one instance with
 * a fixed command number. KRC_AUTOMATICEXTERNAL mirrors status and writes control bits,
 * KRC_READMXAERROR and KRC_MESSAGERESET read and clear the group's error slots, and KRC_AUTOSTART
 * sequences them into a start-up routine.
 */
using System;

namespace MxA
{
	#region Systemfunktionen

	#region KRCSYS

	#region MXA_EXECUTECOMMAND
	/// <summary>
	/// Progress lives in M_STATE: 0 idle, 1 waiting to send or for the reply, 5 acknowledged in a
	/// buffered mode, 10 active, 15 done, 20 aborted, 25 command-specific, and negative for an
	/// error.
	/// </summary>
	public class MXA_EXECUTECOMMAND
	{
		/// <summary>
		/// RESETCOMMAND_1 is run after a reply for this order and again just before a new header is
		/// written; GETORDERSTATE_1 polls progress of buffered orders.
		/// </summary>
		MXA_RESETCOMMAND RESETCOMMAND_1 = new MXA_RESETCOMMAND();
		MXA_GETORDERSTATE GETORDERSTATE_1 = new MXA_GETORDERSTATE();

		public short AXISGROUPIDX;
		public bool EXECUTE;
		public int CMDID;
		public short BUFFERMODE;
		public short COMMANDSIZE;
		public bool ENABLEDIRECTEXE;
		public bool ENABLEQUEUEEXE;
		public bool IGNOREINIT;

		private short M_STATE;
		private int M_ORDERID;
		private bool M_EXECUTELAST;
		private bool M_RE_EXECUTE;
		private short M_COMMANDSIZE;

		/// <summary>
		/// WRITECMDPAR is true only in the cycle the header is written, so a wrapper must fill its
		/// CMDPAR values right after calling OnCycle in that same cycle. READCMDDATARET is true
		/// only in the cycle a direct command completes.
		/// </summary>
		public bool WRITECMDPAR { get; private set; }
		public bool BUSY { get; private set; }
		public bool ACTIVE { get; private set; }
		public bool DONE { get; private set; }
		public bool CMDSPECIFIC1 { get; private set; }
		public bool ABORTED { get; private set; }
		public bool ERROR { get; private set; }
		public int ERRORID { get; private set; }
		public bool READCMDDATARET { get; private set; }
		public int ORDERID { get; private set; }

		public void OnCycle()
		{
			// Rising edge of EXECUTE, true for exactly one call.
			M_RE_EXECUTE = EXECUTE && !M_EXECUTELAST;
			M_EXECUTELAST = EXECUTE;

			WRITECMDPAR = false;
			READCMDDATARET = false;

			// Dropping EXECUTE is the only path back to idle; while it stays high ERRORID is never
			// cleared, so a failed command needs EXECUTE low and then high again.
			if (!EXECUTE)
			{
				M_STATE = 0;
				M_ORDERID = 0;
				ERRORID = 0;
			}

			// These checks run on every call. When both read flags are missing the later
			// assignment wins, leaving 508.
			if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
			{
				ERRORID = 506; //MXA_Invalid_AxisGroupIdx
			}
			else
			{
				if (!GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].READDONE) { ERRORID = 507; } //MXA_ReadData_NotDone
				if (!GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].READAXISGROUPINIT) { ERRORID = 508; } //MXA_ReadData_InitDataMissing
			}

			// Checked only on the edge. Buffer mode 0 needs ENABLEDIRECTEXE and any higher mode
			// needs ENABLEQUEUEEXE, so a wrapper that enables only queue execution gets 502 when
			// given buffer mode 0.
			if (M_RE_EXECUTE && ERRORID == 0)
			{
				M_STATE = 1;
				if ((BUFFERMODE == 0 && !ENABLEDIRECTEXE) || (BUFFERMODE > 0 && !ENABLEQUEUEEXE)) { ERRORID = 502; } //MXA_Invalid_Instruction
				if (!GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INITIALIZED && !IGNOREINIT) { ERRORID = 508; } //MXA_ReadData_InitDataMissing
				if (!GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].ONLINE) { ERRORID = 509; } //MXA_AxisGroup_NotOnline
			}

			if (M_STATE == 1 && ERRORID == 0)
			{
				if (M_RE_EXECUTE)
				{
					// One new order number per edge from the group's shared counter, e.g. 41
					// becomes 42. When the count reaches Int32.MaxValue it restarts at 1, keeping
					// clear of the 0 that the free-slot check below looks for.
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].LASTORDERID = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].LASTORDERID + 1;
					if (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].LASTORDERID >= Int32.MaxValue)
					{
						GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].LASTORDERID = 1;
					}
					M_ORDERID = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].LASTORDERID;
				}

				// A reply for this order is accepted only if its command id and checksums match; a
				// wrong command id becomes the negated returned id as ERRORID.
				if (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.ORDERIDRET == M_ORDERID)
				{
					if (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDIDRET == CMDID)
					{
						if (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETCSPLC == GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETCSKRC)
						{
							// A direct command is finished by this reply; a buffered one moves to
							// 5 and its progress is then taken from GETORDERSTATE_1.
							if (BUFFERMODE == 0)
							{
								//DIRECT
								M_STATE = 15;
								READCMDDATARET = true;
							}
							else
							{
								M_STATE = 5;
							}
						}
						else
						{
							ERRORID = 512; //MXA_ReadCommand_ChecksumError
						}
					}
					else
					{
						ERRORID = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDIDRET * -1;
					}
					RESETCOMMAND_1.AXISGROUPIDX = this.AXISGROUPIDX;
					RESETCOMMAND_1.OnCycle();
				}
				else if (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.ORDERID == 0 && GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.COMMANDID == 0)
				{
					if (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].ONLINE)
					{
						if (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INITIALIZED || IGNOREINIT)
						{
							if (BUFFERMODE < 2 || GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.QUEUECOUNT < 80)
							{
								RESETCOMMAND_1.AXISGROUPIDX = this.AXISGROUPIDX;
								RESETCOMMAND_1.OnCycle();
								GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.ORDERID = M_ORDERID;
								GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.COMMANDID = CMDID;
								GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.BUFFERMODE = GLOBAL.INT_TO_DINT(BUFFERMODE);
								M_COMMANDSIZE = COMMANDSIZE;
								// An out-of-range size is still written, as 3, and WRITECMDPAR
								// still goes true this cycle, but 517 puts the block into error at
								// the end of the call.
								if (COMMANDSIZE < 1 || COMMANDSIZE > 3) { ERRORID = 517; M_COMMANDSIZE = 3; } //MXA_Cmd_CommandSizeTooBig
								GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.COMMANDSIZE = M_COMMANDSIZE;
								WRITECMDPAR = true;
							}
						}
					}
				}
			}
			// Order states map 5 to 10, 6 to 15, 8 to 20 and 9 to 25, and the state only moves
			// upward. From 5, order state 5 gives 10 and a later 6 gives 15; polling then stops
			// and the outputs hold until EXECUTE drops.
			if (M_STATE > 1 && M_STATE < 15 && ERRORID == 0)
			{
				GETORDERSTATE_1.AXISGROUPIDX = this.AXISGROUPIDX;
				GETORDERSTATE_1.ORDERID = M_ORDERID;
				GETORDERSTATE_1.OnCycle();
				if (GETORDERSTATE_1.ORDERSTATE > 0)
				{
					if (GETORDERSTATE_1.ORDERSTATE == 5 && M_STATE < 10) { M_STATE = 10; }
					if (GETORDERSTATE_1.ORDERSTATE == 6 && M_STATE < 15) { M_STATE = 15; }
					if (GETORDERSTATE_1.ORDERSTATE == 8 && M_STATE < 20) { M_STATE = 20; }
					if (GETORDERSTATE_1.ORDERSTATE == 9 && M_STATE < 25) { M_STATE = 25; }
				}
			}
			if (ERRORID != 0)
			{
				// The error is stored negated in M_STATE so that ERROR follows from M_STATE < 0.
				// For a valid group it is also copied to INTFBERRORID, where KRC_READMXAERROR can read it.
				M_STATE = (short) (GLOBAL.DINT_TO_INT(ERRORID) * -1);
				if (AXISGROUPIDX >= 1 && AXISGROUPIDX <= 5) { GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTFBERRORID = ERRORID; }
			}

			// Every output comes from M_STATE alone; BUSY covers states 1, 5 and 10.
			BUSY = M_STATE > 0 && M_STATE < 15;
			ACTIVE = M_STATE == 10;
			DONE = M_STATE == 15;
			CMDSPECIFIC1 = M_STATE == 25;
			ABORTED = M_STATE == 20;
			ERROR = M_STATE < 0;
			ORDERID = M_ORDERID;
		}
	}
	#endregion

	#region KRC_ABORT
	/// <summary>
	/// Sends command 2 in buffer mode 1 with queue execution enabled, which passes the 502 check
	/// and, being below mode 2, skips the queue-length limit. DONE is also set when the command
	/// reports aborted, and ACTIVE is the controller's ABORTACTIVE flag, not the command state.
	/// </summary>
	public class KRC_ABORT
	{
		MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();

		public short AXISGROUPIDX;
		public bool EXECUTECMD;

		public bool BUSY { get; private set; }
		public bool DONE { get; private set; }
		public bool ERROR { get; private set; }
		public bool ACTIVE { get; private set; }
		public int ERRORID { get; private set; }
		public int ORDERID { get; private set; }

		public void OnCycle()
		{
			ORDERID = 0;

			// On an invalid index the inner block is not run, so BUSY, DONE and ACTIVE keep their
			// previous values.
			if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
			{
				ERRORID = 506; //MXA_Invalid_AxisGroupIdx
				ERROR = true; return;
			}

			ERRORID = 0;
			ERROR = false;

			MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
			MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD;
			MXA_EXECUTECOMMAND_1.CMDID = 2;
			MXA_EXECUTECOMMAND_1.BUFFERMODE = 1; //PRIO
			MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
			MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = false;
			MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = true;
			MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
			MXA_EXECUTECOMMAND_1.OnCycle();

			BUSY = MXA_EXECUTECOMMAND_1.BUSY;
			ACTIVE = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.ABORTACTIVE;
			DONE = MXA_EXECUTECOMMAND_1.DONE || MXA_EXECUTECOMMAND_1.ABORTED;
			ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
			ERROR = (ERRORID != 0);
			ORDERID = MXA_EXECUTECOMMAND_1.ORDERID;
		}
	}
	#endregion

	#region KRC_ABORTADVANCED
	/// <summary>
	/// Same flow as KRC_ABORT, but sends command 58 with BRAKEREACTION as its first integer
	/// parameter.
	/// </summary>
	public class KRC_ABORTADVANCED
	{
		MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();

		public short AXISGROUPIDX;
		public bool EXECUTECMD;
		public int BRAKEREACTION;

		public bool BUSY { get; private set; }
		public bool DONE { get; private set; }
		public bool ERROR { get; private set; }
		public bool ACTIVE { get; private set; }
		public int ERRORID { get; private set; }
		public int ORDERID { get; private set; }

		public void OnCycle()
		{
			ORDERID = 0;

			if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
			{
				ERRORID = 506; //MXA_Invalid_AxisGroupIdx
				ERROR = true; return;
			}

			ERRORID = 0;
			ERROR = false;

			MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
			MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD;
			MXA_EXECUTECOMMAND_1.CMDID = 58;
			MXA_EXECUTECOMMAND_1.BUFFERMODE = 1; //PRIO
			MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
			MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = false;
			MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = true;
			MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
			MXA_EXECUTECOMMAND_1.OnCycle();

			// The inner OnCycle must run first: it writes the header and raises WRITECMDPAR in the
			// same call, and the parameter has to be in place in that cycle.
			if (MXA_EXECUTECOMMAND_1.WRITECMDPAR)
			{
				GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = BRAKEREACTION;
			}

			BUSY = MXA_EXECUTECOMMAND_1.BUSY;
			ACTIVE = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.ABORTACTIVE;
			DONE = MXA_EXECUTECOMMAND_1.DONE || MXA_EXECUTECOMMAND_1.ABORTED;
			ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
			ERROR = (ERRORID != 0);
			ORDERID = MXA_EXECUTECOMMAND_1.ORDERID;
		}
	}
	#endregion

	#region KRC_ACTIVATEINTERRUPT
	/// <summary>
	/// Sends command 6 in the caller's buffer mode. Because direct execution is disabled, buffer
	/// mode 0 ends in error 502, and mode 2 or higher waits while QUEUECOUNT is 80 or more.
	/// </summary>
	public class KRC_ACTIVATEINTERRUPT
	{
		MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();

		public short AXISGROUPIDX;
		public bool EXECUTECMD;
		public short INTERRUPT;
		public short BUFFERMODE;

		public bool BUSY { get; private set; }
		public bool DONE { get; private set; }
		public bool ABORTED { get; private set; }
		public bool ERROR { get; private set; }
		public int ERRORID { get; private set; }
		public int ORDERID { get; private set; }

		public void OnCycle()
		{
			ORDERID = 0;

			if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
			{
				ERRORID = 506; //MXA_Invalid_AxisGroupIdx
				ERROR = true; return;
			}

			ERRORID = 0;
			ERROR = false;

			MXA_EXECUTECOMMAND_1.AXISGROUPIDX = this.AXISGROUPIDX;
			MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD;
			MXA_EXECUTECOMMAND_1.CMDID = 6;
			MXA_EXECUTECOMMAND_1.BUFFERMODE = this.BUFFERMODE;
			MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
			MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = false;
			MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = true;
			MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
			MXA_EXECUTECOMMAND_1.OnCycle();

			if (MXA_EXECUTECOMMAND_1.WRITECMDPAR)
			{
				GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = GLOBAL.INT_TO_DINT(INTERRUPT);
			}

			BUSY = MXA_EXECUTECOMMAND_1.BUSY;
			DONE = MXA_EXECUTECOMMAND_1.DONE;
			ABORTED = MXA_EXECUTECOMMAND_1.ABORTED;
			ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
			ERROR = (ERRORID != 0);
			ORDERID = MXA_EXECUTECOMMAND_1.ORDERID;
		}
	}
	#endregion

	#region KRC_AUTOMATICEXTERNAL
	/// <summary>
	/// Copies the group's automatic-external status bits to outputs and writes the matching control
	/// bits from the inputs.
	/// </summary>
	public class KRC_AUTOMATICEXTERNAL
	{
		public short AXISGROUPIDX;
		public bool MOVE_ENABLE;
		public bool CONF_MESS;
		public bool DRIVES_ON;
		public bool DRIVES_OFF;
		public bool EXT_START;
		public bool RESET;
		public bool ENABLE_T1;
		public bool ENABLE_T2;
		public bool ENABLE_AUT;
		public bool ENABLE_EXT;

		public bool VALID { get; private set; }
		public bool RC_RDY1 { get; private set; }
		public bool ALARM_STOP { get; private set; }
		public bool USER_SAFE { get; private set; }
		public bool PERI_RDY { get; private set; }
		public bool ROB_CAL { get; private set; }
		public bool IO_ACTCONF { get; private set; }
		public bool STOPMESS { get; private set; }
		public bool INT_E_STOP { get; private set; }
		public bool PRO_ACT { get; private set; }
		public bool APPL_RUN { get; private set; }
		public bool PRO_MOVE { get; private set; }
		public bool ON_PATH { get; private set; }
		public bool NEAR_POSRET { get; private set; }
		public bool ROB_STOPPED { get; private set; }
		public bool T1 { get; private set; }
		public bool T2 { get; private set; }
		public bool AUT { get; private set; }
		public bool EXT { get; private set; }

		public void OnCycle()
		{
			// With an invalid index only VALID is cleared; other outputs keep their last values
			// and nothing is written.
			if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5) { VALID = false; return; }

			ALARM_STOP = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.ALARM_STOP;
			APPL_RUN = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.APPL_RUN;
			AUT = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.AUT;
			EXT = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.EXT;
			INT_E_STOP = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.INTNOTAUS;
			IO_ACTCONF = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.IO_ACTCONF;
			NEAR_POSRET = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.NEAR_POSRET;
			ON_PATH = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.ON_PATH;
			PERI_RDY = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.PERI_RDY;
			PRO_ACT = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.PRO_ACT;
			PRO_MOVE = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.PRO_MOVE;
			RC_RDY1 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.RC_RDY1;
			ROB_CAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.ROB_CAL;
			ROB_STOPPED = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.ROB_STOPPED;
			STOPMESS = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.STOPMESS;
			T1 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.T1;
			T2 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.T2;
			USER_SAFE = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.USER_SAFE;
			VALID = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INITIALIZED && GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].ONLINE;

			// CONF_MESS, DRIVESON and RESET are only ever set to true here, so a false input
			// leaves them as they are. DRIVESOFF, EXT_START and MOVE_ENABLE follow their inputs on
			// every call.
			if (CONF_MESS) { GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTCONTROL.CONF_MESS = true; }
			GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTCONTROL.DRIVESOFF = DRIVES_OFF;
			if (DRIVES_ON) { GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTCONTROL.DRIVESON = true; }
			GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTCONTROL.EXT_START = EXT_START;
			if (RESET) { GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCCONTROL.RESET = true; }
			// Each mode term reduces to "mode not active, or its enable set", using T1 to EXT as
			// refreshed above. With MOVE_ENABLE true, AUT active and ENABLE_AUT false, the result
			// is false; with only T1 active and ENABLE_T1 true, it is true.
			GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTCONTROL.MOVE_ENABLE = MOVE_ENABLE && ((ENABLE_T1 && T1) || !T1) && ((ENABLE_T2 && T2) || !T2) && ((ENABLE_AUT && AUT) || !AUT) && ((ENABLE_EXT && EXT) || !EXT);
		}
	}
	#endregion

	#region KRC_READMXAERROR
	/// <summary>
	/// Reports the first nonzero of five error slots in fixed priority: controller error, sub
	/// error, PCOS error, INTERRORID, then the block error INTFBERRORID.
	/// </summary>
	public class KRC_READMXAERROR
	{
		public short AXISGROUPIDX;

		public bool ERROR { get; private set; }
		public int ERRORID { get; private set;}

		public void OnCycle()
		{
			ERRORID = 0;

			if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
			{
				ERRORID = 506; //MXA_Invalid_AxisGroupIdx
				ERROR = true; return;
			}

			// E.g. with the three controller slots and INTERRORID all 0 and INTFBERRORID 512,
			// ERRORID is 512.
			ERRORID = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.ERRORID;
			if (ERRORID == 0) { ERRORID = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.ERRORIDSUB; }
			if (ERRORID == 0) { ERRORID = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.ERRORIDPCOS; }
			if (ERRORID == 0) { ERRORID = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTERRORID; }
			if (ERRORID == 0) { ERRORID = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTFBERRORID; }
			ERROR = (ERRORID != 0);
		}
	}
	#endregion

	#region KRC_MESSAGERESET
	public class KRC_MESSAGERESET
	{
		public short AXISGROUPIDX;
		public bool MESSAGERESET;

		public bool ERROR { get; private set; }
		public int ERRORID { get; private set; }

		private short I;

		public void OnCycle()
		{
			if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
			{
				ERRORID = 506; //MXA_Invalid_AxisGroupIdx
				ERROR = true; return;
			}

			ERRORID = 0;
			ERROR = false;

			// Nothing is written while MESSAGERESET is false, so KRCCONTROL.MESSAGERESET is only
			// ever set to true by this block.
			if (MESSAGERESET)
			{
				// For error 565, real parameters 1 to 100 are zeroed; index 0 is left as it is.
				if (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTERRORID == 565) //MakroMessageToLoad_MxA_NOT_FOUND
				{
					I = 1;
					while (I <= 100)
					{
						GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[I] = 0;
						I = (short) (I + 1);
					}
				}

				GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCCONTROL.MESSAGERESET = MESSAGERESET;
				// Clears the two internal slots that KRC_READMXAERROR falls back to, so afterwards
				// it sees only controller errors.
				GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTERRORID = 0;
				GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTFBERRORID = 0;
			}
		}
	}
	#endregion

	#region KRC_AUTOSTART
	/// <summary>
	/// On a rising EXECUTERESET edge it checks preconditions, then steps through message reset (1),
	/// drives on (2), message acknowledge (3) and start reset (4) to done (5). Each of steps 1 to 4
	/// has its own timeout.
	/// </summary>
	public class KRC_AUTOSTART
	{
		KRC_READMXAERROR KRC_READMXAERROR_1 = new KRC_READMXAERROR();
		KRC_MESSAGERESET KRC_MESSAGERESET_1 = new KRC_MESSAGERESET();
		TON TON_ON = new TON();
		TON TON_OFF = new TON();
		TON TON_1 = new TON();
		TON TON_2 = new TON();
		TON TON_3 = new TON();
		TON TON_4 = new TON();

		public short AXISGROUPIDX;
		public bool EXECUTERESET;

		private int M_STATE;
		private bool M_CONFMESS;
		private bool M_RESET;
		private bool M_RE_EXECUTERESET;
		private bool M_EXECUTERESETLAST;

		public bool BUSY { get; private set; }
		public bool DONE { get; private set; }
		public bool DISPACTIVE { get; private set; }
		public bool RESETVALID { get; private set; }
		public bool ERROR { get; private set; }
		public int ERRORID { get; private set; }

		public void OnCycle()
		{
			if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
			{
				ERRORID = 506; //MXA_Invalid_AxisGroupIdx
				ERROR = true; return;
			}

			DISPACTIVE = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.PRO_ACT;
			// RESETVALID mirrors the edge-time checks below except MOVE_ENABLE.
			RESETVALID = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.EXT && GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INITIALIZED && GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].ONLINE && !DISPACTIVE && GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.ALARM_STOP && GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.USER_SAFE;

			// Dropping EXECUTERESET returns to idle from any state and clears the latched error.
			if (!EXECUTERESET)
			{
				M_STATE = 0;
				ERRORID = 0;
			}

			M_RE_EXECUTERESET = EXECUTERESET && !M_EXECUTERESETLAST;
			M_EXECUTERESETLAST = EXECUTERESET;

			KRC_READMXAERROR_1.AXISGROUPIDX = AXISGROUPIDX;
			KRC_READMXAERROR_1.OnCycle();

			// Acknowledge and reset requests are rebuilt each call from the current state.
			M_CONFMESS = false;
			M_RESET = false;
			DONE = false;

			switch (M_STATE)
			{
				case 0:
					// Every check runs and the last failing one wins, e.g. not online together
					// with PRO_ACT gives 526. The 532 check reads the MOVE_ENABLE control bit that
					// KRC_AUTOMATICEXTERNAL writes, so that block has to grant it first.
					if (M_RE_EXECUTERESET)
					{
						if (!GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INITIALIZED) { ERRORID = 508; } //MXA_ReadData_InitDataMissing
						if (!GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].ONLINE) { ERRORID = 509; } //MXA_AxisGroup_NotOnline
						if (!GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.EXT) { ERRORID = 523; } //MXA_AutomaticNotExternal
						if (!GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.USER_SAFE) { ERRORID = 524; } //MXA_SafeliesNotOk
						if (!GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.ALARM_STOP) { ERRORID = 525; } //MXA_AlarmStopNotOk
						if (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.PRO_ACT) { ERRORID = 526; } //MXA_Startsignal
						if (!GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTCONTROL.MOVE_ENABLE) { ERRORID = 532; } //MXA_MOVE_ENABLE_FALSE

						if (ERRORID == 0)
						{
							M_STATE = 1;
						}
						else
						{
							GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTFBERRORID = ERRORID;
						}
					}
					break;

				case 1:
					// Message reset is asserted on every call in this state. The error read above
					// ran before it, so its clearing shows up in the next call's read; the state
					// moves on only when all five error slots read 0.
					if (KRC_READMXAERROR_1.ERRORID == 0) { M_STATE = 2; }
					KRC_MESSAGERESET_1.AXISGROUPIDX = AXISGROUPIDX;
					KRC_MESSAGERESET_1.MESSAGERESET = true;
					KRC_MESSAGERESET_1.OnCycle();
					break;

				case 2:
					// DRIVESON is set on every call until PERI_RDY reports ready.
					if (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.PERI_RDY)
					{
						M_STATE = 3;
					}
					else
					{
						GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTCONTROL.DRIVESON = true;
					}
					break;

				case 3:
					// Acknowledge is requested while a stop message is present.
					if (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.STOPMESS)
					{
						M_CONFMESS = true;
					}
					else
					{
						M_STATE = 4;
					}
					break;

				case 4:
					// Reset is requested until PRO_ACT reports the program running.
					if (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.PRO_ACT)
					{
						M_STATE = 5;
					}
					else
					{
						M_RESET = true;
					}
					break;

				case 5:
					if (!EXECUTERESET) { M_STATE = 0; }
					break;
			}

			// The two on-delay timers form a pulse generator while a request is pending. TON_ON
			// runs first and the signal is written true until it expires; TON_OFF then runs, and
			// when it expires TON_ON's input drops, restarting both timers so the pulse repeats.
			TON_ON.IN = (M_CONFMESS || M_RESET) && !TON_OFF.Q;
			TON_ON.PT = GLOBAL.MKTIME(1, 200, 0, 0, 0, 0);
			TON_ON.OnCycle();
			TON_OFF.IN = (M_CONFMESS || M_RESET) && TON_ON.Q;
			TON_OFF.PT = GLOBAL.MKTIME(1, 100, 0, 0, 0, 0);
			TON_OFF.OnCycle();

			if (M_CONFMESS && !TON_ON.Q) { GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTCONTROL.CONF_MESS = true; }
			if (M_RESET && !TON_ON.Q) { GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCCONTROL.RESET = true; }

			// One watchdog per step, each running only while its state is current and restarting
			// when the state changes.
			TON_1.IN = (M_STATE == 1);
			TON_1.PT = GLOBAL.MKTIME(1, 0, 5, 0, 0, 0);
			TON_1.OnCycle();
			TON_2.IN = (M_STATE == 2);
			TON_2.PT = GLOBAL.MKTIME(1, 0, 5, 0, 0, 0);
			TON_2.OnCycle();
			TON_3.IN = (M_STATE == 3);
			TON_3.PT = GLOBAL.MKTIME(1, 0, 5, 0, 0, 0);
			TON_3.OnCycle();
			TON_4.IN = (M_STATE == 4);
			TON_4.PT = GLOBAL.MKTIME(1, 0, 5, 0, 0, 0);
			TON_4.OnCycle();

			// A timeout sets ERRORID but leaves M_STATE unchanged, so BUSY can stay true alongside
			// ERROR. The error stays latched until EXECUTERESET drops.
			if (TON_1.Q) { ERRORID = 528; } //MXA_SM_TO1
			if (TON_2.Q) { ERRORID = 527; } //MXA_SM_TO2
			if (TON_3.Q) { ERRORID = 529; } //MXA_SM_TO3
			if (TON_4.Q) { ERRORID = 531; } //MXA_SM_TO9
			if (ERRORID != 0) { GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTFBERRORID = ERRORID; }

			ERROR = (ERRORID != 0);
			BUSY = (M_STATE > 0 && M_STATE < 5);
			DONE = (M_STATE == 5);
		}
	}
	#endregion

	#endregion KRCSYS

	#endregion Systemfunktionen
} //End_Namespace
