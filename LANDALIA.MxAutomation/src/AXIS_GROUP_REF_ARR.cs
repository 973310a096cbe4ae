/*
 * Wraps an array of axis group records that starts with six constructed entries. The indexer
 * setter and CopyFrom copy values into the existing entries, while the implicit conversions share
 * the underlying array without copying it.
 */
namespace MxA
{
    public class AXIS_GROUP_REF_ARR
    {
        private AXIS_GROUP_REF[] _var = new AXIS_GROUP_REF[6];

        public AXIS_GROUP_REF this[int i]
        {
            get { return _var[i]; }
            set { _var[i].CopyFrom(value); }
        }

        public AXIS_GROUP_REF_ARR()
        {
            for (int a = 0; a < _var.Length; a++)
            {
                _var[a] = new AXIS_GROUP_REF();
            }
        }

        public void CopyFrom(AXIS_GROUP_REF_ARR rhs)
        {
            // Walks this array's length and reads rhs through its indexer, so rhs needs at least
            // as many entries or it throws IndexOutOfRangeException.
            for (int  a = 0; a < _var.Length; a++)
            {
                _var[a].CopyFrom(rhs[a]);
            }
        }

        //Cast
        public static implicit operator AXIS_GROUP_REF_ARR(AXIS_GROUP_REF[] ary)
        {
            return new AXIS_GROUP_REF_ARR { _var = ary };
        }
        public static implicit operator AXIS_GROUP_REF[] (AXIS_GROUP_REF_ARR ary)
        {
            return ary._var;
        }
    }
}
