/*
 * A command record: an id, an order id, a buffer mode, a size, and arrays of real, integer and
 * bool parameters. The parameter properties' setters copy into the existing arrays, so anyone
 * holding one of them sees the new values.
 */
namespace MxA
{
	public class MXA_COMMAND
	{
		public int COMMANDID;

		MXA_CMD_PAR_REAL _CMDPARREAL = new MXA_CMD_PAR_REAL();
		public MXA_CMD_PAR_REAL CMDPARREAL
		{
			get {return _CMDPARREAL;}
			set { _CMDPARREAL.CopyFrom(value);}
		}

		MXA_CMD_PAR_INT _CMDPARINT = new MXA_CMD_PAR_INT();
		public MXA_CMD_PAR_INT CMDPARINT
		{
			get {return _CMDPARINT;}
			set { _CMDPARINT.CopyFrom (value); }
		}
		
		MXA_CMD_PAR_BOOL _CMDPARBOOL = new MXA_CMD_PAR_BOOL ();
		public MXA_CMD_PAR_BOOL CMDPARBOOL
		{
			get {return _CMDPARBOOL;}
			set { _CMDPARBOOL.CopyFrom(value);}
		}

		public int ORDERID;
		public int BUFFERMODE;
		public short COMMANDSIZE;

		/// <summary>
		/// Deep copy: the scalars are assigned, and the three parameter arrays are copied element
		/// by element into this object's own arrays.
		/// </summary>
		public void CopyFrom (MXA_COMMAND rhs)
		{
			COMMANDID = rhs.COMMANDID;
			ORDERID = rhs.ORDERID;
			BUFFERMODE = rhs.BUFFERMODE;
			COMMANDSIZE = rhs.COMMANDSIZE;
			CMDPARREAL.CopyFrom(rhs.CMDPARREAL);
			CMDPARINT.CopyFrom (rhs.CMDPARINT);
			CMDPARBOOL.CopyFrom(rhs.CMDPARBOOL);
		}
	}
}
