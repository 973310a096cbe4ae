/*
 * Holds 51 int parameters. CopyFrom copies this array's length from rhs, and the implicit
 * conversions share the underlying array instead of copying it.
 */
namespace MxA
{
	public class MXA_CMD_PAR_INT
	{
		int [] _var = new int [51];
		public int this[int i]
		{
			get {return _var[i] ;}
			set { _var[i] = value ;}
		}
		public void CopyFrom(MXA_CMD_PAR_INT rhs)
		{
			System.Array.Copy(rhs._var, _var, _var.Length);
		}
		public static implicit operator MXA_CMD_PAR_INT(int []ary)
		{
			return new MXA_CMD_PAR_INT { _var = ary };
		}

		public static implicit operator int[](MXA_CMD_PAR_INT ary)
		{
			return ary._var;
		}
	}
}
