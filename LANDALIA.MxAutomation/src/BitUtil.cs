/*
 * Sets, clears and tests one bit by index in unsigned 8, 16 and 32 bit values, plus Int32 for
 * testing, where idx 0 is the least significant bit.
 */
using System;

namespace MxA
{
  public class BitUtil
  {
    /// <summary>
    /// With condition true the bit is ORed in, otherwise it is masked out: dword 0x05 with idx 1
    /// and true gives 0x07, and with idx 0 and false gives 0x04.
    /// </summary>
    public static void ChBit(ref UInt32 dword, Int32 idx, bool condition) { dword = condition != false ? (UInt32)(dword | (1 << idx)) : (UInt32)(dword &~(1 << idx)); }
    public static void ChBit(ref UInt16 word, Int32 idx, bool condition) { word = condition != false ? (UInt16)(word | (1 << idx)) : (UInt16)(word & ~(1 << idx)); }
    /// <summary>
    /// An idx of 8 or more sets a bit above the byte, which the Byte cast drops, so sword is left
    /// unchanged.
    /// </summary>
    public static void ChBit(ref Byte sword, Int32 idx, bool condition) { sword = condition != false ? (Byte)(sword | (1 << idx)) : (Byte)(sword & ~(1 << idx)); }

    public static bool IsBitSet(UInt32 dword, Int32 idx) { return (dword & (1 << idx)) != 0; } 
    public static bool IsBitSet(Int32 dword, Int32 idx) { return (dword & (1 << idx)) != 0; } 
    public static bool IsBitSet(UInt16 word, Int32 idx) { return (word & (1 << idx)) != 0; } 
    public static bool IsBitSet(Byte sword, Int32 idx) { return (sword & (1 << idx)) != 0; } 
  }
}
