/*
 * Defines the parameter value types: flat blocks of floats or shorts, fixed-length array wrappers,
 * and a position record with its array. Every type offers CopyFrom, which writes another
 * instance's values into this one without swapping any reference it holds. The wrappers add
 * implicit conversions to and from a plain array that hand over the array itself. In types whose
 * name ends in a number, the array is one element longer than that number, e.g. 41 for a _40 type,
 * so index 0 and indices 1 through the number are all valid.
 */
using System;

namespace MxA
{
    public class APO
    {
        public short PTP_MODE;
        public short CP_MODE;

        public short CPTP;
        public float CDIS;
        public float CORI;
        public short CVEL;

        /// <summary>
        /// Copies all six fields by value.
        /// </summary>
        public void CopyFrom(APO rhs)
        {
            PTP_MODE = rhs.PTP_MODE;
            CP_MODE = rhs.CP_MODE;
            CPTP = rhs.CPTP;
            CDIS = rhs.CDIS;
            CORI = rhs.CORI;
            CVEL = rhs.CVEL;
        }
    }

    /// <summary>
    /// Holds twenty-four floats, an _N and a _P value for each of A1 to A6 and E1 to E6; CopyFrom
    /// copies all of them.
    /// </summary>
    public class AXBOX
    {
        public float A1_N;
        public float A2_N;
        public float A3_N;
        public float A4_N;
        public float A5_N;
        public float A6_N;
        public float A1_P;
        public float A2_P;
        public float A3_P;
        public float A4_P;
        public float A5_P;
        public float A6_P;
        public float E1_N;
        public float E2_N;
        public float E3_N;
        public float E4_N;
        public float E5_N;
        public float E6_N;
        public float E1_P;
        public float E2_P;
        public float E3_P;
        public float E4_P;
        public float E5_P;
        public float E6_P;

        public void CopyFrom(AXBOX rhs)
        {
            A1_N = rhs.A1_N;
            A2_N = rhs.A2_N;
            A3_N = rhs.A3_N;
            A4_N = rhs.A4_N;
            A5_N = rhs.A5_N;
            A6_N = rhs.A6_N;
            A1_P = rhs.A1_P;
            A2_P = rhs.A2_P;
            A3_P = rhs.A3_P;
            A4_P = rhs.A4_P;
            A5_P = rhs.A5_P;
            A6_P = rhs.A6_P;
            E1_N = rhs.E1_N;
            E2_N = rhs.E2_N;
            E3_N = rhs.E3_N;
            E4_N = rhs.E4_N;
            E5_N = rhs.E5_N;
            E6_N = rhs.E6_N;
            E1_P = rhs.E1_P;
            E2_P = rhs.E2_P;
            E3_P = rhs.E3_P;
            E4_P = rhs.E4_P;
            E5_P = rhs.E5_P;
            E6_P = rhs.E6_P;
        }
    }

    public class AXIS_VEL
    {
        /// <summary>
        /// Thirteen elements, indices 0 to 12; other indices throw IndexOutOfRangeException.
        /// </summary>
        private short[] _var = new short[13];
        public short this[int i]
        {
            get { return _var[i]; }
            set { _var[i] = value; }
        }

        public void CopyFrom(AXIS_VEL rhs)
        {
            // rhs must hold at least as many elements as this instance or Array.Copy throws
            // ArgumentException, which matters once either side was built from a plain array of
            // another length.
            Array.Copy(rhs._var, _var, _var.Length);
        }

        //Cast
        public static implicit operator AXIS_VEL(short[] ary)
        {
            // The new wrapper uses the caller's array directly, so it takes that array's length
            // and later writes through either one are seen by both.
            return new AXIS_VEL { _var = ary };
        }
        public static implicit operator short[] (AXIS_VEL ary)
        {
            return ary._var;
        }
    }

    public class BOOL_ARRAY_40
    {
        /// <summary>
        /// 41 elements, indices 0 to 40.
        /// </summary>
        private bool[] _var = new bool[41];
        public bool this[int i]
        {
            get { return _var[i]; }
            set { _var[i] = value; }
        }

        public void CopyFrom(BOOL_ARRAY_40 rhs)
        {
            Array.Copy(rhs._var, _var, _var.Length);
        }

        //Cast
        public static implicit operator BOOL_ARRAY_40(bool[] ary)
        {
            // A null array gives a wrapper whose indexer and CopyFrom throw
            // NullReferenceException.
            return new BOOL_ARRAY_40 { _var = ary };
        }
        public static implicit operator bool[] (BOOL_ARRAY_40 ary)
        {
            return ary._var;
        }
    }

    public class BOX
    {
        public float X;
        public float Y;
        public float Z;
        public float A;
        public float B;
        public float C;
        public float X1;
        public float X2;
        public float Y1;
        public float Y2;
        public float Z1;
        public float Z2;

        /// <summary>
        /// Copies all twelve fields by value.
        /// </summary>
        public void CopyFrom(BOX rhs)
        {
            X = rhs.X;
            Y = rhs.Y;
            Z = rhs.Z;
            A = rhs.A;
            B = rhs.B;
            C = rhs.C;
            X1 = rhs.X1;
            X2 = rhs.X2;
            Y1 = rhs.Y1;
            Y2 = rhs.Y2;
            Z1 = rhs.Z1;
            Z2 = rhs.Z2;
        }
    }

    public class COORDSYS
    {
        public short TOOL;
        public short BASE;
        public short IPO_MODE;
        
        /// <summary>
        /// Copies the three fields by value.
        /// </summary>
        public void CopyFrom(COORDSYS rhs)
        {
            TOOL = rhs.TOOL;
            BASE = rhs.BASE;
            IPO_MODE = rhs.IPO_MODE;
        }
    }

    public class FRAME
    {
        public float X;
        public float Y;
        public float Z;
        public float A;
        public float B;
        public float C;

        /// <summary>
        /// Copies all six fields by value.
        /// </summary>
        public void CopyFrom(FRAME rhs)
        {
            X = rhs.X;
            Y = rhs.Y;
            Z = rhs.Z;
            A = rhs.A;
            B = rhs.B;
            C = rhs.C;
        }
    }

    public class INT32_ARRAY_40
    {
        /// <summary>
        /// 41 elements, indices 0 to 40; CopyFrom and the conversions follow the same length and
        /// sharing rules as the other wrappers.
        /// </summary>
        private int[] _var = new int[41];
        public int this[int i]
        {
            get { return _var[i]; }
            set { _var[i] = value; }
        }

        public void CopyFrom(INT32_ARRAY_40 rhs)
        {
            Array.Copy(rhs._var, _var, _var.Length);
        }

        //Cast
        public static implicit operator INT32_ARRAY_40(int[] ary)
        {
            return new INT32_ARRAY_40 { _var = ary };
        }
        public static implicit operator int[] (INT32_ARRAY_40 ary)
        {
            return ary._var;
        }
    }

    public class MXA_SYNC_IO
    {
        /// <summary>
        /// 2033 elements, indices 0 to 2032; CopyFrom moves all 2033 on every call.
        /// </summary>
        private bool[] _var = new bool[2033];
        public bool this[int i]
        {
            get { return _var[i]; }
            set { _var[i] = value; }
        }

        public void CopyFrom(MXA_SYNC_IO rhs)
        {
            Array.Copy(rhs._var, _var, _var.Length);
        }

        //Cast
        public static implicit operator MXA_SYNC_IO(bool[] ary)
        {
            return new MXA_SYNC_IO { _var = ary };
        }
        public static implicit operator bool[] (MXA_SYNC_IO ary)
        {
            return ary._var;
        }
    }

    /// <summary>
    /// Combines a COORDSYS, an E6POS and an E6AXIS, each created with the object; setters copy into
    /// these instances, so references taken from the getters remain attached to this position.
    /// </summary>
    public class POSITION
    {
        private COORDSYS _COORDSYS_1 = new COORDSYS();
        public COORDSYS COORDSYS_1
        {
            get { return _COORDSYS_1; }
            set { _COORDSYS_1.CopyFrom(value); }
        }
        private E6POS _E6POS_1 = new E6POS();
        public E6POS E6POS_1
        {
            get { return _E6POS_1; }
            set { _E6POS_1.CopyFrom(value); }
        }
        private E6AXIS _E6AXIS_1 = new E6AXIS();
        public E6AXIS E6AXIS_1
        {
            get { return _E6AXIS_1; }
            set { _E6AXIS_1.CopyFrom(value); }
        }
        /// <summary>
        /// Delegates to each part's CopyFrom, giving a full value copy of all three parts.
        /// </summary>
        public void CopyFrom(POSITION rhs)
        {
            COORDSYS_1.CopyFrom(rhs.COORDSYS_1);
            E6POS_1.CopyFrom(rhs.E6POS_1);
            E6AXIS_1.CopyFrom(rhs.E6AXIS_1);
        }
    }

    public class POSITION_ARRAY
    {
        /// <summary>
        /// 101 entries, indices 0 to 100; for an instance built by the constructor, each entry
        /// exists, so the indexer setter and CopyFrom have a target to copy into.
        /// </summary>
        private POSITION[] _var = new POSITION[101];

        public POSITION this[int i]
        {
            get { return _var[i]; }
            // Copies into the stored POSITION rather than storing value, so later changes to value
            // do not reach this array; a null value throws NullReferenceException.
            set { _var[i].CopyFrom(value); }
        }

        public POSITION_ARRAY()
        {
            for (int i = 0; i < _var.Length; i++)
            {
                _var[i] = new POSITION();
            }
        }

        public void CopyFrom(POSITION_ARRAY rhs)
        {
            // Loops over this array's length and reads rhs through its indexer, so a shorter rhs
            // throws IndexOutOfRangeException.
            for (int i = 0; i < _var.Length; i++)
            {
                _var[i].CopyFrom(rhs[i]);
            }
        }

        //Cast
        public static implicit operator POSITION_ARRAY(POSITION[] ary)
        {
            // Entries of the caller's array are used as they are, so a null entry makes the
            // indexer setter and CopyFrom throw NullReferenceException at that index.
            return new POSITION_ARRAY { _var = ary };
        }
        public static implicit operator POSITION[] (POSITION_ARRAY ary)
        {
            return ary._var;
        }
    }

    public class REAL_ARRAY_40
    {
        /// <summary>
        /// 41 elements, indices 0 to 40.
        /// </summary>
        private float[] _var = new float[41];
        public float this[int i]
        {
            get { return _var[i]; }
            set { _var[i] = value; }
        }

        public void CopyFrom(REAL_ARRAY_40 rhs)
        {
            Array.Copy(rhs._var, _var, _var.Length);
        }

        //Cast
        public static implicit operator REAL_ARRAY_40(float[] ary)
        {
            return new REAL_ARRAY_40 { _var = ary };
        }
        public static implicit operator float[] (REAL_ARRAY_40 ary)
        {
            return ary._var;
        }
    }

    public class REAL_ARRAY_12
    {
        /// <summary>
        /// 13 elements, indices 0 to 12, the same length as AXIS_VEL.
        /// </summary>
        private float[] _var = new float[13];
        public float this[int i]
        {
            get { return _var[i]; }
            set { _var[i] = value; }
        }

        public void CopyFrom(REAL_ARRAY_12 rhs)
        {
            Array.Copy(rhs._var, _var, _var.Length);
        }

        //Cast
        public static implicit operator REAL_ARRAY_12(float[] ary)
        {
            return new REAL_ARRAY_12 { _var = ary };
        }
        public static implicit operator float[] (REAL_ARRAY_12 ary)
        {
            return ary._var;
        }
    }
}
