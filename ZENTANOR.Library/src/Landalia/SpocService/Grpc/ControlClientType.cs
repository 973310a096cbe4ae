/*
 * Protobuf-generated enum of the control client kinds in the SPoC gRPC service, each member mapped
 * to its wire name through OriginalName.
 */
using Google.Protobuf.Reflection;
using pb=global::Google.Protobuf;
using pbc=global::Google.Protobuf.Collections;
using pbr=global::Google.Protobuf.Reflection;
using scg=global::System.Collections.Generic;
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

namespace Landalia.SpocService.Grpc {

  internal enum ControlClientType {
    /// <summary>
    /// Zero is the protobuf default, so an unset field reads as Unspecified.
    /// </summary>
    [pbr::OriginalName("CONTROL_CLIENT_TYPE_UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("LOCAL_CONTROL_STATION")] LocalControlStation = 1,
    [pbr::OriginalName("REMOTE_CONTROL_STATION")] RemoteControlStation = 2,
    [pbr::OriginalName("FIELDBUS_CONTROL_STATION")] FieldbusControlStation = 3,
    [pbr::OriginalName("HAND_GUIDING_CONTROL_DEVICE")] HandGuidingControlDevice = 4,
  }

}

#endregion Designer generated code
