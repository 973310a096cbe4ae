/*
 * Status returned for a command: the echoed command and order ids, a transmission number, eleven
 * state entries, thirteen data values and two further int fields. The nested arrays are created
 * once and only ever overwritten.
 */
namespace MxA
{
	public class MXA_COMMAND_STATUS
	{
		public int CMDIDRET;
		public int ORDERIDRET;
		public short TRANSMISSIONNORET;


		private MXA_CMD_SR_ARR _STATERETURN = new MXA_CMD_SR_ARR();
		public MXA_CMD_SR_ARR STATERETURN
		{
			get {return _STATERETURN;}
			set { _STATERETURN.CopyFrom(value) ; }
		}
		
		private MXA_CMD_DATA_RET _CMDDATARETURN = new MXA_CMD_DATA_RET();
		public MXA_CMD_DATA_RET CMDDATARETURN
		{
			get {return _CMDDATARETURN;}
			set { _CMDDATARETURN.CopyFrom(value);}
		}
		public int CMDDATARETCSKRC;
		public int CMDDATARETCSPLC;
		/// <summary>
		/// Assigns the scalars and copies the contents of the state and data arrays, keeping this
		/// object's own instances.
		/// </summary>
		public void CopyFrom(MXA_COMMAND_STATUS rhs)
		{
			CMDIDRET = rhs.CMDIDRET;
			ORDERIDRET = rhs.ORDERIDRET;
			TRANSMISSIONNORET = rhs.TRANSMISSIONNORET;
			STATERETURN.CopyFrom( rhs.STATERETURN);
			CMDDATARETURN.CopyFrom(rhs.CMDDATARETURN);
			CMDDATARETCSKRC = rhs.CMDDATARETCSKRC;
			CMDDATARETCSPLC = rhs.CMDDATARETCSPLC;
		}
	}
}
