/*
 * Static helpers that move typed values in and out of byte arrays used as I/O images, addressed by
 * a byte offset, plus casts between the integer, real and time types those helpers use. Integer
 * values are laid out least significant byte first: bits 0-7 sit at BYTEPOS, bits 8-15 at
 * BYTEPOS+1, and so on. Readers rebuild the value bit by bit through BitUtil and then cast it to a
 * signed type; writers touch only the bytes the value covers, so several values can share one
 * array. Apart from the two REAL methods, the returned flag is false in every case, and results
 * come only through the out parameters. Callers must keep BYTEPOS plus the value's width inside
 * the array, or the indexing throws IndexOutOfRangeException.
 */
using System;

namespace MxA
{
	public class GLOBAL
	{
		public static int TESTCNT, TESTCNTR, TESTCNTW;

		/// <summary>
		/// Axis groups run from 1 to MAX_AXISGROUPS, the slots of KRC_AXISGROUPREFARR after 0.
		/// </summary>
		public const short MAX_AXISGROUPS = 5;
		public const int INT32_MIN_VAL = Int32.MinValue, INT32_MAX_VAL = Int32.MaxValue;
		
		/// <summary>
		/// Single instance shared by every caller. The KRC_AXISGROUPREFARR setter copies into it
		/// rather than replacing it, so a reference taken from the getter keeps seeing later
		/// assignments.
		/// </summary>
		private static AXIS_GROUP_REF_ARR _KRC_AXISGROUPREFARR = new AXIS_GROUP_REF_ARR();
		
		
		/// <summary>
		/// Decodes the float at BYTEPOS through DataConverter and puts it in O.
		/// </summary>
		public static bool MXA_GETIO_REAL(Int16 BYTEPOS, byte[] KRC4_INPUT, out float O)
		{
			O = DataConverter.ToSingle(KRC4_INPUT, BYTEPOS);
			return true;
		}
		
		public static bool MXA_WRITEIO_REAL(Int16 BYTEPOS, byte[] KRC4_OUTPUT, float VAL)
		{
			// Turns VAL into its byte form, then copies 4 bytes of it into the output image at
			// BYTEPOS, leaving the rest of the array as it was.
			byte[] data_in_bytes = DataConverter.GetBytes(VAL);
			DataConverter.memcpy(KRC4_OUTPUT, data_in_bytes, 4, BYTEPOS, 0);
			return true;
		}
		
		public static AXIS_GROUP_REF_ARR KRC_AXISGROUPREFARR
		{
			get {return _KRC_AXISGROUPREFARR;}
			set { _KRC_AXISGROUPREFARR.CopyFrom(value);}
		}

		/// <summary>
		/// The byte is read unsigned and widened, so O is always in 0-255; for example, 0xFF gives
		/// 255, not -1.
		/// </summary>
		public static bool MXA_GETIO_BYTE(Int16 BYTEPOS, byte[] KRC4_INPUT,  out Int16 O)
		{
			bool ret = false;
			O = BYTE_TO_INT(KRC4_INPUT[BYTEPOS]);
			return ret;
		}

		/// <summary>
		/// Rebuilds a 32-bit signed value from four bytes, low byte first. For example, bytes 0x01,
		/// 0x00, 0x00, 0x80 give TEMP 0x80000001, which becomes -2147483647.
		/// </summary>
		public static bool MXA_GETIO_DINT(Int16 BYTEPOS, byte[] KRC4_INPUT,  out int O)
		{
			uint TEMP=0;
			bool ret = false;	
			
			// Byte BYTEPOS supplies the lowest bits 0-7; each call copies one source bit into the
			// matching bit of TEMP.
			BitUtil.ChBit(ref TEMP, 0, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+0], 0));
			BitUtil.ChBit(ref TEMP, 1, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+0], 1));
			BitUtil.ChBit(ref TEMP, 2, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+0], 2));
			BitUtil.ChBit(ref TEMP, 3, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+0], 3));
			BitUtil.ChBit(ref TEMP, 4, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+0], 4));
			BitUtil.ChBit(ref TEMP, 5, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+0], 5));
			BitUtil.ChBit(ref TEMP, 6, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+0], 6));
			BitUtil.ChBit(ref TEMP, 7, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+0], 7));
			
			BitUtil.ChBit(ref TEMP, 8, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+1], 0));
			BitUtil.ChBit(ref TEMP, 9, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+1], 1));
			BitUtil.ChBit(ref TEMP, 10, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+1], 2));
			BitUtil.ChBit(ref TEMP, 11, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+1], 3));
			BitUtil.ChBit(ref TEMP, 12, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+1], 4));
			BitUtil.ChBit(ref TEMP, 13, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+1], 5));
			BitUtil.ChBit(ref TEMP, 14, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+1], 6));
			BitUtil.ChBit(ref TEMP, 15, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+1], 7));

			BitUtil.ChBit(ref TEMP, 16, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+2], 0));
			BitUtil.ChBit(ref TEMP, 17, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+2], 1));
			BitUtil.ChBit(ref TEMP, 18, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+2], 2));
			BitUtil.ChBit(ref TEMP, 19, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+2], 3));
			BitUtil.ChBit(ref TEMP, 20, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+2], 4));
			BitUtil.ChBit(ref TEMP, 21, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+2], 5));
			BitUtil.ChBit(ref TEMP, 22, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+2], 6));
			BitUtil.ChBit(ref TEMP, 23, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+2], 7));

			BitUtil.ChBit(ref TEMP, 24, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+3], 0));
			BitUtil.ChBit(ref TEMP, 25, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+3], 1));
			BitUtil.ChBit(ref TEMP, 26, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+3], 2));
			BitUtil.ChBit(ref TEMP, 27, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+3], 3));
			BitUtil.ChBit(ref TEMP, 28, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+3], 4));
			BitUtil.ChBit(ref TEMP, 29, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+3], 5));
			BitUtil.ChBit(ref TEMP, 30, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+3], 6));
			BitUtil.ChBit(ref TEMP, 31, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+3], 7));
			
			// The unsigned pattern is reinterpreted as signed, so a set bit 31 yields a negative
			// result.
			O = DWORD_TO_DINT(TEMP);
			return ret;
		}

		/// <summary>
		/// Same scheme as MXA_GETIO_DINT over two bytes. For example, 0x34, 0x12 gives 0x1234 =
		/// 4660, and 0xFF, 0xFF gives -1 after WORD_TO_INT.
		/// </summary>
		public static bool MXA_GETIO_INT(Int16 BYTEPOS, byte[] KRC4_INPUT,  out Int16 O)
		{
			UInt16 TEMP=0;
			bool ret = false;
			
			BitUtil.ChBit(ref TEMP, 0, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+0], 0));
			BitUtil.ChBit(ref TEMP, 1, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+0], 1));
			BitUtil.ChBit(ref TEMP, 2, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+0], 2));
			BitUtil.ChBit(ref TEMP, 3, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+0], 3));
			BitUtil.ChBit(ref TEMP, 4, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+0], 4));
			BitUtil.ChBit(ref TEMP, 5, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+0], 5));
			BitUtil.ChBit(ref TEMP, 6, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+0], 6));
			BitUtil.ChBit(ref TEMP, 7, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+0], 7));
			
			BitUtil.ChBit(ref TEMP, 8, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+1], 0));
			BitUtil.ChBit(ref TEMP, 9, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+1], 1));
			BitUtil.ChBit(ref TEMP, 10, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+1], 2));
			BitUtil.ChBit(ref TEMP, 11, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+1], 3));
			BitUtil.ChBit(ref TEMP, 12, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+1], 4));
			BitUtil.ChBit(ref TEMP, 13, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+1], 5));
			BitUtil.ChBit(ref TEMP, 14, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+1], 6));
			BitUtil.ChBit(ref TEMP, 15, BitUtil.IsBitSet(KRC4_INPUT[BYTEPOS+1], 7));

			O = WORD_TO_INT(TEMP);
			return ret;
		}

		/// <summary>
		/// Splits one byte into two 4-bit values: the low nibble goes to N1 and the high nibble to
		/// N2. For example, 0xA3 gives N1 = 3 and N2 = 10.
		/// </summary>
		public static bool MXA_GETIO_NIBBLE(Int16 BYTEPOS, byte[] KRC4_INPUT,  out Int16 N1, out Int16 N2)
		{
			byte TEMPBYTE=0, V1=0, V2=0;
			bool ret = false;
			
			TEMPBYTE = KRC4_INPUT[BYTEPOS];

			// V1 and V2 start at 0, and only their low four bits are ever set, so N1 and N2 always
			// lie in 0-15.
			BitUtil.ChBit(ref V1, 0, BitUtil.IsBitSet(TEMPBYTE,0));
			BitUtil.ChBit(ref V1, 1, BitUtil.IsBitSet(TEMPBYTE,1));
			BitUtil.ChBit(ref V1, 2, BitUtil.IsBitSet(TEMPBYTE,2));
			BitUtil.ChBit(ref V1, 3, BitUtil.IsBitSet(TEMPBYTE,3));

			N1 = BYTE_TO_INT(V1);
			BitUtil.ChBit(ref V2, 0, BitUtil.IsBitSet(TEMPBYTE,4));
			BitUtil.ChBit(ref V2, 1, BitUtil.IsBitSet(TEMPBYTE,5));
			BitUtil.ChBit(ref V2, 2, BitUtil.IsBitSet(TEMPBYTE,6));
			BitUtil.ChBit(ref V2, 3, BitUtil.IsBitSet(TEMPBYTE,7));
			N2 = BYTE_TO_INT(V2);

			return ret;
		}

		/// <summary>
		/// The byte is reinterpreted as signed. For example, 200 becomes -56 and 127 stays 127.
		/// </summary>
		public static bool MXA_GETIO_SINT(Int16 BYTEPOS, byte[] KRC4_INPUT,  out sbyte O)
		{
			byte TEMP = 0; 
			bool ret = false;
			TEMP = KRC4_INPUT[BYTEPOS];
			O = BYTE_TO_SINT(TEMP);

			return ret;
		}

		/// <summary>
		/// Only the low 8 bits of VAL are stored. For example, 300 is stored as 44, and -1 is
		/// stored as 255.
		/// </summary>
		public static bool MXA_WRITEIO_BYTE(Int16 BYTEPOS, byte[] KRC4_OUTPUT, Int16 VAL)
		{
			bool ret = false;
			KRC4_OUTPUT[BYTEPOS] = INT_TO_BYTE(VAL);
			return ret;

		}

		/// <summary>
		/// Writes VAL's 32 bits low byte first. Each ChBit changes one bit of the target byte
		/// through ref, so bytes outside BYTEPOS..BYTEPOS+3 are untouched. For example, -2 becomes
		/// 0xFE, 0xFF, 0xFF, 0xFF.
		/// </summary>
		public static bool MXA_WRITEIO_DINT(Int16 BYTEPOS, byte[] KRC4_OUTPUT, int VAL)
		{
			bool ret = false;			

			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+0], 0, BitUtil.IsBitSet(VAL, 0));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+0], 1, BitUtil.IsBitSet(VAL, 1));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+0], 2, BitUtil.IsBitSet(VAL, 2));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+0], 3, BitUtil.IsBitSet(VAL, 3));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+0], 4, BitUtil.IsBitSet(VAL, 4));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+0], 5, BitUtil.IsBitSet(VAL, 5));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+0], 6, BitUtil.IsBitSet(VAL, 6));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+0], 7, BitUtil.IsBitSet(VAL, 7));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+1], 0, BitUtil.IsBitSet(VAL, 8));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+1], 1, BitUtil.IsBitSet(VAL, 9));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+1], 2, BitUtil.IsBitSet(VAL, 10));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+1], 3, BitUtil.IsBitSet(VAL, 11));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+1], 4, BitUtil.IsBitSet(VAL, 12));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+1], 5, BitUtil.IsBitSet(VAL, 13));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+1], 6, BitUtil.IsBitSet(VAL, 14));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+1], 7, BitUtil.IsBitSet(VAL, 15));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+2], 0, BitUtil.IsBitSet(VAL, 16));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+2], 1, BitUtil.IsBitSet(VAL, 17));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+2], 2, BitUtil.IsBitSet(VAL, 18));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+2], 3, BitUtil.IsBitSet(VAL, 19));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+2], 4, BitUtil.IsBitSet(VAL, 20));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+2], 5, BitUtil.IsBitSet(VAL, 21));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+2], 6, BitUtil.IsBitSet(VAL, 22));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+2], 7, BitUtil.IsBitSet(VAL, 23));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+3], 0, BitUtil.IsBitSet(VAL, 24));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+3], 1, BitUtil.IsBitSet(VAL, 25));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+3], 2, BitUtil.IsBitSet(VAL, 26));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+3], 3, BitUtil.IsBitSet(VAL, 27));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+3], 4, BitUtil.IsBitSet(VAL, 28));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+3], 5, BitUtil.IsBitSet(VAL, 29));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+3], 6, BitUtil.IsBitSet(VAL, 30));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+3], 7, BitUtil.IsBitSet(VAL, 31));
			
			return ret;

		}

		/// <summary>
		/// Same layout as MXA_WRITEIO_DWORD's signed counterpart. For example, 0x12345678 lands as
		/// 0x78, 0x56, 0x34, 0x12.
		/// </summary>
		public static bool MXA_WRITEIO_DWORD(Int16 BYTEPOS, byte[] KRC4_OUTPUT, UInt32 VAL)
		{
			bool ret = false;			

			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+0], 0, BitUtil.IsBitSet(VAL, 0));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+0], 1, BitUtil.IsBitSet(VAL, 1));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+0], 2, BitUtil.IsBitSet(VAL, 2));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+0], 3, BitUtil.IsBitSet(VAL, 3));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+0], 4, BitUtil.IsBitSet(VAL, 4));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+0], 5, BitUtil.IsBitSet(VAL, 5));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+0], 6, BitUtil.IsBitSet(VAL, 6));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+0], 7, BitUtil.IsBitSet(VAL, 7));

			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+1], 0, BitUtil.IsBitSet(VAL, 8));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+1], 1, BitUtil.IsBitSet(VAL, 9));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+1], 2, BitUtil.IsBitSet(VAL, 10));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+1], 3, BitUtil.IsBitSet(VAL, 11));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+1], 4, BitUtil.IsBitSet(VAL, 12));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+1], 5, BitUtil.IsBitSet(VAL, 13));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+1], 6, BitUtil.IsBitSet(VAL, 14));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+1], 7, BitUtil.IsBitSet(VAL, 15));

			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+2], 0, BitUtil.IsBitSet(VAL, 16));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+2], 1, BitUtil.IsBitSet(VAL, 17));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+2], 2, BitUtil.IsBitSet(VAL, 18));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+2], 3, BitUtil.IsBitSet(VAL, 19));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+2], 4, BitUtil.IsBitSet(VAL, 20));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+2], 5, BitUtil.IsBitSet(VAL, 21));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+2], 6, BitUtil.IsBitSet(VAL, 22));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+2], 7, BitUtil.IsBitSet(VAL, 23));

			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+3], 0, BitUtil.IsBitSet(VAL, 24));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+3], 1, BitUtil.IsBitSet(VAL, 25));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+3], 2, BitUtil.IsBitSet(VAL, 26));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+3], 3, BitUtil.IsBitSet(VAL, 27));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+3], 4, BitUtil.IsBitSet(VAL, 28));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+3], 5, BitUtil.IsBitSet(VAL, 29));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+3], 6, BitUtil.IsBitSet(VAL, 30));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+3], 7, BitUtil.IsBitSet(VAL, 31));
			
			return ret;

		}

		/// <summary>
		/// Two-byte form of the same scheme. For example, 0xABCD puts 0xCD at BYTEPOS and 0xAB at
		/// BYTEPOS+1.
		/// </summary>
		public static bool MXA_WRITEIO_WORD(Int16 BYTEPOS, byte[] KRC4_OUTPUT, UInt16 VAL)
		{
			bool ret = false;			

			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+0], 0, BitUtil.IsBitSet(VAL, 0));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+0], 1, BitUtil.IsBitSet(VAL, 1));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+0], 2, BitUtil.IsBitSet(VAL, 2));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+0], 3, BitUtil.IsBitSet(VAL, 3));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+0], 4, BitUtil.IsBitSet(VAL, 4));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+0], 5, BitUtil.IsBitSet(VAL, 5));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+0], 6, BitUtil.IsBitSet(VAL, 6));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+0], 7, BitUtil.IsBitSet(VAL, 7));

			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+1], 0, BitUtil.IsBitSet(VAL, 8));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+1], 1, BitUtil.IsBitSet(VAL, 9));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+1], 2, BitUtil.IsBitSet(VAL, 10));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+1], 3, BitUtil.IsBitSet(VAL, 11));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+1], 4, BitUtil.IsBitSet(VAL, 12));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+1], 5, BitUtil.IsBitSet(VAL, 13));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+1], 6, BitUtil.IsBitSet(VAL, 14));
			BitUtil.ChBit(ref KRC4_OUTPUT[BYTEPOS+1], 7, BitUtil.IsBitSet(VAL, 15));
			
			return ret;

		}
		
		/// <summary>
		/// Keeps the low 16 bits. For example, 70000 becomes 4464 (70000 - 65536).
		/// </summary>
		public static Int16 DINT_TO_INT(int arg)
		{
			return (Int16) arg;
		}
		
		/// <summary>
		/// Reinterprets the bits. For example, -1 becomes 4294967295; DWORD_TO_DINT reverses this,
		/// so a round trip keeps the bit pattern.
		/// </summary>
		public static UInt32 DINT_TO_DWORD(int arg)
		{
			return (UInt32)arg;
		}

		/// <summary>
		/// TIME values here are plain ints of milliseconds, as MKTIME produces them, so the value
		/// passes through unchanged.
		/// </summary>
		public static int DINT_TO_TIME(Int32 arg)
		{
			return arg;
		}
		
		public static int DWORD_TO_DINT(UInt32 arg)
		{
			return (int) arg;
		}

		public static int INT_TO_DINT(Int16 arg)
		{
			return arg;
		}

		/// <summary>
		/// Keeps the low 8 bits, as used by MXA_WRITEIO_BYTE.
		/// </summary>
		public static byte INT_TO_BYTE(Int16 arg)
		{
			return (byte)arg;
		}
		
		/// <summary>
		/// Reinterprets the 16 bits. For example, 65535 becomes -1 and 32768 becomes -32768.
		/// </summary>
		public static Int16 WORD_TO_INT(UInt16 arg)
		{
			return (Int16) arg;
		}

		/// <summary>
		/// Math.Round with no mode rounds halves to the even neighbour. For example, 2.5 gives 2,
		/// 3.5 gives 4 and -2.5 gives -2. REAL_TO_INT and REAL_TO_DWORD round the same way before
		/// their casts.
		/// </summary>
		public static int REAL_TO_DINT(float arg)
		{
			return (int)System.Math.Round((double)arg);
		}

		public static Int16 REAL_TO_INT(float arg)
		{
			return (Int16) System.Math.Round((double)arg);
		}
		
		public static UInt32 REAL_TO_DWORD(float arg)
		{
			return (UInt32) System.Math.Round((double)arg);
		}
		
		/// <summary>
		/// Any value other than zero is true, NaN included; both 0 and -0 compare equal to 0 and
		/// give false.
		/// </summary>
		public static bool REAL_TO_BOOL(float arg)
		{
			return ( (arg == 0) ? false : true);
		}
		
		public static Int16 BYTE_TO_INT(byte arg)
		{
			return arg;
		}
		
		public static sbyte BYTE_TO_SINT(byte arg)
		{
			return (sbyte) arg;
		}
		
		/// <summary>
		/// Clamps IN to [Min, Max]. For example, LIMIT(0, 12.5, 10) is 10. If Min exceeds Max, the
		/// outer Min call makes the result Max.
		/// </summary>
		public static float LIMIT(float Min, float IN, float Max)
		{
			return Math.Min(Math.Max(IN, Min), Max);
		}
		/// <summary>
		/// Builds a duration in milliseconds. For example, sign 1, mseconds 500, seconds 2, minutes
		/// 1 gives ((1*60)+2)*1000+500 = 62500. Int arithmetic limits totals to Int32.MaxValue ms,
		/// about 24.8 days.
		/// </summary>
		public static int MKTIME(int sign, int mseconds, int seconds=0, int minutes=0, int hours=0, int days=0)
		{
			int result = mseconds + (((((days * 24 + hours) *60) + minutes) * 60) + seconds ) * 1000;
			// Only a negative sign flips the result; a sign of 0 counts as positive.
			if(sign < 0)
			{
				return (- result);
			}
			else
				return result;
		}
	}
}
