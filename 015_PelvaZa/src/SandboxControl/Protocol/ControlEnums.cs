#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace PelvaZa.SandboxControl.Protocol {

  #region Enums
  /// <summary>
  /// The file-isolation mode requested for a sandbox container layer.
  /// </summary>
  public enum IsolationMode {
    /// <summary>
    /// Zero is the protobuf default, so Unspecified is what an unset field decodes to and should
    /// not be taken as a real mode.
    /// </summary>
    [pbr::OriginalName("UNSPECIFIED")] Unspecified = 0,
    [pbr::OriginalName("VIRTUALIZED")] Virtualized = 1,
    [pbr::OriginalName("SANDBOXED")] Sandboxed = 2,
  }

  /// <summary>
  /// Per-node isolation mode selection.
  /// </summary>
  public enum LayerNodeIsolation {
    /// <summary>
    /// The numbers 2, 3 and 5 match SandboxLayerNodeIsolation, so a cast between the two keeps the
    /// meaning; 1 and 4 are not named and can still arrive as raw numbers on the wire.
    /// </summary>
    [pbr::OriginalName("LAYER_NODE_UNSPECIFIED")] LayerNodeUnspecified = 0,
    [pbr::OriginalName("LAYER_NODE_FULL")] LayerNodeFull = 2,
    [pbr::OriginalName("LAYER_NODE_HIDE")] LayerNodeHide = 3,
    [pbr::OriginalName("LAYER_NODE_SNAPSHOT")] LayerNodeSnapshot = 5,
  }

  /// <summary>
  /// Describes the intended shape of one host-to-session access.
  /// </summary>
  public enum MountShape {
    /// <summary>
    /// A field left unset decodes to MountUnspecified, which names none of the three mount shapes.
    /// </summary>
    [pbr::OriginalName("MOUNT_UNSPECIFIED")] MountUnspecified = 0,
    [pbr::OriginalName("MOUNT_READ_ONLY")] MountReadOnly = 1,
    [pbr::OriginalName("MOUNT_WRITE_COPY")] MountWriteCopy = 2,
    [pbr::OriginalName("MOUNT_WRITABLE_HOST_TREE")] MountWritableHostTree = 3,
  }

  /// <summary>
  /// Network policy for an isolated layer node.
  /// </summary>
  public enum NetworkPolicy {
    /// <summary>
    /// Unlike the other protocol enums, the zero value here is a real policy, so an unset field
    /// reads as NetworkNone.
    /// </summary>
    [pbr::OriginalName("NETWORK_NONE")] NetworkNone = 0,
    [pbr::OriginalName("NETWORK_INTERNET")] NetworkInternet = 1,
    [pbr::OriginalName("NETWORK_PRIVATE")] NetworkPrivate = 2,
    [pbr::OriginalName("NETWORK_DEFINED_BY_POLICY")] NetworkDefinedByPolicy = 3,
  }

  /// <summary>
  /// Rights granted on a resource capability.
  /// </summary>
  public enum ResourceGrantRightsWire {
    /// <summary>
    /// The numbers 1 and 2 match ResourceGrantRights, which has no member for the zero value.
    /// </summary>
    [pbr::OriginalName("GRANT_RIGHTS_UNSPECIFIED")] GrantRightsUnspecified = 0,
    [pbr::OriginalName("GRANT_READ_ONLY")] GrantReadOnly = 1,
    [pbr::OriginalName("GRANT_READ_WRITE")] GrantReadWrite = 2,
  }

  /// <summary>
  /// Rollout stage bounding selection of the layered isolation path for
  /// a compatible request.
  /// </summary>
  public enum RolloutStage {
    /// <summary>
    /// An unset field decodes to RolloutOff, so a request that names no stage stays at the off
    /// stage.
    /// </summary>
    [pbr::OriginalName("ROLLOUT_OFF")] RolloutOff = 0,
    [pbr::OriginalName("ROLLOUT_DEVELOPER_OPT_IN")] RolloutDeveloperOptIn = 1,
    [pbr::OriginalName("ROLLOUT_CANARY")] RolloutCanary = 2,
    [pbr::OriginalName("ROLLOUT_PUBLIC_OPT_IN")] RolloutPublicOptIn = 3,
    [pbr::OriginalName("ROLLOUT_DEFAULT_FOR_COMPATIBLE_APPS")] RolloutDefaultForCompatibleApps = 4,
  }

  /// <summary>
  /// Closed failure taxonomy reported in every response.
  /// </summary>
  public enum ControlErrorCode {
    /// <summary>
    /// None is zero, so a response that sets no error code reads as success; a new code needs a new
    /// number and must not reuse one of these.
    /// </summary>
    [pbr::OriginalName("NONE")] None = 0,
    [pbr::OriginalName("INVALID_REQUEST")] InvalidRequest = 1,
    [pbr::OriginalName("UNSUPPORTED_PROTOCOL")] UnsupportedProtocol = 2,
    [pbr::OriginalName("NOT_SUPPORTED")] NotSupported = 3,
    [pbr::OriginalName("UNAUTHORIZED")] Unauthorized = 4,
    [pbr::OriginalName("RESOURCE_LIMIT")] ResourceLimit = 5,
    [pbr::OriginalName("INTERNAL")] Internal = 6,
    [pbr::OriginalName("CONFLICT")] Conflict = 7,
  }

  #endregion

}

#endregion Designer generated code
