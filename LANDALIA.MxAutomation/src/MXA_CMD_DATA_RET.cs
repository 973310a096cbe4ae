/*
 * Wraps an array of 13 returned float values. CopyFrom overwrites the contents in place, while
 * both implicit conversions share the array itself.
 */
namespace MxA
{
	public class MXA_CMD_DATA_RET
	{
		float [] _var = new float[13];
		public  float this[int i]
		{
			get {return _var[i];}
			set { _var[i] = value;}
		} 
		public void CopyFrom(MXA_CMD_DATA_RET rhs)
		{
			System.Array.Copy(rhs._var, _var, _var.Length);
		}

		public static implicit operator MXA_CMD_DATA_RET(float[] ary)
		{
			return new MXA_CMD_DATA_RET { _var = ary };
		}

		public static implicit operator float[](MXA_CMD_DATA_RET ary)
		{
			return ary._var;
		}
	}
}
