using Google.Protobuf.Reflection;
using pb=global::Google.Protobuf;
using pbc=global::Google.Protobuf.Collections;
using pbr=global::Google.Protobuf.Reflection;
using scg=global::System.Collections.Generic;
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

namespace Landalia.SpocService.Grpc {

  /// <summary>
  /// Generated from a protobuf definition, so the numbers are wire values. Unspecified (0) is what
  /// an unset field reads as and names no particular denial.
  /// </summary>
  internal enum DenyReasonErrorCode {
    [pbr::OriginalName("DENY_REASON_ERROR_CODE_UNSPECIFIED")] Unspecified = 0,
    /// <summary>previous active SPoC approach denies the current one</summary>
    [pbr::OriginalName("DENIED_BY_ACTIVE_CONTROL_CLIENT")] DeniedByActiveControlClient = 1,
    /// <summary>denied  because a higher priority SPoC forbids a successful response</summary>
    [pbr::OriginalName("HIGHER_PRIORITY_REQUEST_PENDING")] HigherPriorityRequestPending = 2,
    /// <summary>denied since the SPoC request is currently not allowed</summary>
    [pbr::OriginalName("NOT_PERMITTED_IN_CURRENT_OPERATION_MODE")] NotPermittedInCurrentOperationMode = 3,
    /// <summary>another  client is currently in control</summary>
    [pbr::OriginalName("OTHER_CONTROL_CLIENT_WAS_GRANTED_SPOC")] OtherControlClientWasGrantedSpoc = 4,
    /// <summary>no control ever acquired</summary>
    [pbr::OriginalName("NO_ACTIVE_CONTROL_CLIENT")] NoActiveControlClient = 5,
  }

}

#endregion Designer generated code
