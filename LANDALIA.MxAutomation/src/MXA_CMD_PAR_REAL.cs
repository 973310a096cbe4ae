/*
 * Holds 101 float parameters. CopyFrom overwrites them in place, and the implicit conversions hand
 * the same array back and forth without copying it.
 */
namespace MxA
{
	public class MXA_CMD_PAR_REAL
	{
		float [] _var = new float[101];
		public  float this[int i]
		{
			get {return _var[i];}
			set { _var[i] = value;}
		}

		public void CopyFrom(MXA_CMD_PAR_REAL rhs)
		{
			System.Array.Copy(rhs._var, _var, _var.Length);
		}

		public static implicit operator MXA_CMD_PAR_REAL(float[] ary)
		{
			return new MXA_CMD_PAR_REAL { _var = ary };
		}

		public static implicit operator float[](MXA_CMD_PAR_REAL ary)
		{
			return ary._var;
		}
	}
}
