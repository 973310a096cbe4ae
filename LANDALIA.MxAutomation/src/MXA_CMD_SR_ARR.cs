/*
 * Holds eleven MXA_CMD_STATE_RET entries, all created in the constructor, so that assignment and
 * CopyFrom copy field values into existing objects.
 */
namespace MxA
{
	public class MXA_CMD_SR_ARR
	{
		MXA_CMD_STATE_RET [] _var = new MXA_CMD_STATE_RET[11];
		public MXA_CMD_SR_ARR()
		{
			for (int i = 0; i < _var.Length; i++)
			{
				_var[i] = new MXA_CMD_STATE_RET();
			}
		}
		public MXA_CMD_STATE_RET this[int i]
		{
			get { return _var[i]; }
			// Assigning copies into the stored entry, so references obtained earlier see the new
			// values.
			set { _var[i].CopyFrom(value); }
		}
		public void CopyFrom(MXA_CMD_SR_ARR rhs)
		{
			for (int i = 0; i < _var.Length; i++)
			{
				_var[i].CopyFrom (rhs[i]);
			}
		}
		public static implicit operator MXA_CMD_SR_ARR(MXA_CMD_STATE_RET[] ary)
		{
			return new MXA_CMD_SR_ARR { _var = ary };
		}

		public static implicit operator MXA_CMD_STATE_RET[](MXA_CMD_SR_ARR ary)
		{
			return ary._var;
		}
	}
}
