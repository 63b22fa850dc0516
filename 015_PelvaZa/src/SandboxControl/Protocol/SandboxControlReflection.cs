/*
 * Exposes the protobuf file descriptor for the sandbox control schema through a static read-only
 * property, with compiler warnings such as missing XML docs and obsolete-member use switched off
 * for the whole file.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace PelvaZa.SandboxControl.Protocol {

  /// <summary>Holder for reflection information generated from SandboxControl.proto</summary>
  public static partial class SandboxControlReflection {
    #region Descriptor
    /// <summary>
    /// Static, so one descriptor value is shared by every caller of Descriptor.
    /// </summary>
    private static pbr::FileDescriptor descriptor;
    /// <summary>File descriptor for SandboxControl.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    #endregion
  }
}
#endregion Designer generated code
