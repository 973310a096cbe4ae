namespace MxA
{
  /// <summary>
  /// These enums are internal except MXA_BUFFERMODE, which callers cast to a block's Int16
  /// BUFFERMODE; the public blocks take plain Int16 codes.
  /// </summary>
  public enum MXA_BUFFERMODE
  {
    MXA_DIRECT,
    MXA_ABORTING,
    MXA_BUFFERED
  }
  internal enum MXA_CIRC_TYPE
  {
    MXA_BASE,
    MXA_PATH
  }
  internal enum MXA_CP_APO
  {
    MXA_CP_NO_APO,
    MXA_C_DIS,
    MXA_C_ORI,
    MXA_C_VEL
  }
  /// <summary>
  /// Member order fixes the implicit values, so MXA_VAR is 0, MXA_CONSTANT is 1 and MXA_JOINT is 2.
  /// </summary>
  internal enum MXA_ORI_TYPE
  {
    MXA_VAR,
    MXA_CONSTANT,
    MXA_JOINT
  }
  internal enum MXA_PTP_APO
  {
    MXA_NO_APO,
    MXA_C_PTP,
    MXA_C_PTP_C_DIS,
    MXA_C_PTP_C_ORI,
    MXA_C_PTP_C_VEL
  }
}
