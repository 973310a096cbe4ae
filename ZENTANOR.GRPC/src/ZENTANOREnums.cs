#pragma warning disable 1591, 0612, 3021

#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace ZENTANOR.GRPC {

  #region Enums
  /// <summary>
  /// Renumbering a member changes what existing peers decode. SimulateTask, at zero, is also what
  /// default(TaskType) yields.
  /// </summary>
  public enum TaskType {
    [pbr::OriginalName("SIMULATE_TASK")] SimulateTask = 0,
    [pbr::OriginalName("EXECUTE_TASK")] ExecuteTask = 1,
    [pbr::OriginalName("EXECUTE_ON_SIMULATION_SUCCESS_TASK")] ExecuteOnSimulationSuccessTask = 2,
    [pbr::OriginalName("SIMULATE_AND_EXECUTE_TASK")] SimulateAndExecuteTask = 3,
    [pbr::OriginalName("CONTAINER")] Container = 4,
  }

  /// <summary>
  /// Idle is the zero member, so default(RobotStatus) reads as Idle and not as Error.
  /// </summary>
  public enum RobotStatus {
    [pbr::OriginalName("IDLE")] Idle = 0,
    [pbr::OriginalName("ACTIVE")] Active = 1,
    [pbr::OriginalName("ERROR")] Error = 2,
  }

  public enum MotionGroupType {
    [pbr::OriginalName("CP")] Cp = 0,
    [pbr::OriginalName("PTP")] Ptp = 1,
    [pbr::OriginalName("SPLINE")] Spline = 2,
  }

  /// <summary>
  /// A1 to A7 take 0 to 6, and E1 to E4 continue at 7 to 10, so casting E1 to int gives 7, not 0.
  /// </summary>
  public enum AxisName {
    [pbr::OriginalName("A1")] A1 = 0,
    [pbr::OriginalName("A2")] A2 = 1,
    [pbr::OriginalName("A3")] A3 = 2,
    [pbr::OriginalName("A4")] A4 = 3,
    [pbr::OriginalName("A5")] A5 = 4,
    [pbr::OriginalName("A6")] A6 = 5,
    [pbr::OriginalName("A7")] A7 = 6,
    [pbr::OriginalName("E1")] E1 = 7,
    [pbr::OriginalName("E2")] E2 = 8,
    [pbr::OriginalName("E3")] E3 = 9,
    [pbr::OriginalName("E4")] E4 = 10,
  }

  public enum CartesianReference {
    [pbr::OriginalName("ABSOLUTE")] Absolute = 0,
    [pbr::OriginalName("RELATIVE")] Relative = 1,
    [pbr::OriginalName("PARENT")] Parent = 2,
  }

  public enum SettingKind {
    [pbr::OriginalName("SETTING_TEXT")] SettingText = 0,
    [pbr::OriginalName("SETTING_NUMBER")] SettingNumber = 1,
    [pbr::OriginalName("SETTING_OPTION")] SettingOption = 2,
    [pbr::OriginalName("SETTING_TOGGLE")] SettingToggle = 3,
    [pbr::OriginalName("SETTING_FILE")] SettingFile = 4,
    [pbr::OriginalName("SETTING_TEXT_AREA")] SettingTextArea = 5,
    [pbr::OriginalName("SETTING_IMAGE")] SettingImage = 6,
  }

  public enum ExternalAxisType {
    [pbr::OriginalName("LINEAR_RAIL")] LinearRail = 0,
    [pbr::OriginalName("LINEAR_DOUBLE")] LinearDouble = 1,
    [pbr::OriginalName("LINEAR_TRIPLE")] LinearTriple = 2,
    [pbr::OriginalName("ROTARY_SINGLE")] RotarySingle = 3,
    [pbr::OriginalName("ROTARY_DOUBLE")] RotaryDouble = 4,
    [pbr::OriginalName("AGV")] Agv = 5,
  }

  public enum EulerFormat {
    [pbr::OriginalName("ZYX")] Zyx = 0,
    [pbr::OriginalName("AXISANGLE")] Axisangle = 1,
    [pbr::OriginalName("RPY")] Rpy = 2,
  }

  /// <summary>
  /// Fixed is zero, so default(FrameType) is Fixed.
  /// </summary>
  public enum FrameType {
    [pbr::OriginalName("FIXED")] Fixed = 0,
    [pbr::OriginalName("EXTERNAL")] External = 1,
  }

  #endregion

}

#endregion Designer generated code
