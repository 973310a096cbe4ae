/*
 * Reinterprets raw bytes as float or double and back, in machine byte order, by Buffer.BlockCopy
 * through static one-element arrays shared by every call.
 */
using System;

namespace MxA
{
  public class DataConverter
  {
    static byte[] buf = new byte[8];

    static float[] float_buf  = new float[1];
    static double[] double_buf = new double[1];
    public static void memcpy(Array dst, Array src, int len, int dstOffset = 0, int srcOffset = 0)
    {
      Buffer.BlockCopy(src, srcOffset, dst, dstOffset, len);
    }

    public static float ToSingle(byte[] buf, int offset = 0)
    {
      memcpy(float_buf, buf, 4, 0, offset);
      return float_buf[0];
    }

    public static double ToDouble(byte[] buf)
    {
      memcpy(double_buf, buf, 8, 0, 0);
      return double_buf[0];
    }

    /// <summary>
    /// Returns the shared static buf, so the next GetBytes call overwrites it, and a float fills
    /// only bytes 0 to 3 while bytes 4 to 7 keep earlier contents.
    /// </summary>
    public static byte[] GetBytes(float val)
    {
      float_buf[0] = val;
      memcpy(buf, float_buf, 4, 0, 0);
      return buf;
    }

    public static byte[] GetBytes(double val)
    {
      double_buf[0] = val;
      memcpy(buf, double_buf, 8, 0, 0);
      return buf;
    }

  }
}
