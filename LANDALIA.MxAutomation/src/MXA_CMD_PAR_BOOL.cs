/*
 * Holds 51 bool parameters. CopyFrom fills this array from rhs in place, and the implicit
 * conversions wrap or expose the same array instance.
 */
namespace MxA
{
	public class MXA_CMD_PAR_BOOL
	{
		bool[] _var = new bool[51];
		public  bool this[int i]
		{
			get { return _var[i]; }
			set { _var[i] = value; }
		}
		public void CopyFrom(MXA_CMD_PAR_BOOL rhs)
		{
			System.Array.Copy(rhs._var, _var, _var.Length);
		}

		public static implicit operator MXA_CMD_PAR_BOOL(bool[] ary)
		{
			return new MXA_CMD_PAR_BOOL { _var = ary };
		}

		public static implicit operator bool[](MXA_CMD_PAR_BOOL ary)
		{
			return ary._var;
		}
	}
}
