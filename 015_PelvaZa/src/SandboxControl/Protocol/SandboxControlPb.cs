/*
 * Defines two protobuf messages for the sandbox control protocol: a request holding one optional
 * string workspace id and a response holding one optional bool, each with cloning, equality,
 * hashing, sizing, serialization and parsing. Presence is tracked per field: the string counts as
 * absent while its backing field is null, and the bool keeps a flag bit in _hasBits0 because a
 * bool cannot be null. Writing goes WriteTo, then WriteRawMessage, then InternalWriteTo, and
 * reading goes MergeFrom(CodedInputStream), then ReadRawMessage, then InternalMergeFrom. Fields a
 * message does not recognize are kept in _unknownFields, so they survive a read-then-write round
 * trip.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace PelvaZa.SandboxControl.Protocol {
#region Messages
[global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
public sealed partial class DestroyWorkspaceIfEmptyRequest : pb::IMessage<DestroyWorkspaceIfEmptyRequest>
    , pb::IBufferMessage
{

    /// <summary>
    /// One shared parser per type; its factory makes an empty instance that parsing then fills
    /// through InternalMergeFrom.
    /// </summary>
    private static readonly pb::MessageParser<DestroyWorkspaceIfEmptyRequest> _parser = new pb::MessageParser<DestroyWorkspaceIfEmptyRequest>(() => new DestroyWorkspaceIfEmptyRequest());
    /// <summary>
    /// Stays null until the first unrecognized field is read, and is then written out, compared and
    /// hashed with the known field, so such data is kept rather than dropped.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// Returned by the getter while the id is unset, so callers reading WorkspaceId get an empty
    /// string rather than null.
    /// </summary>
    private static readonly string WorkspaceIdDefaultValue = "";

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<DestroyWorkspaceIfEmptyRequest> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 38 is this message's position in the protocol file's message list, so it must match
      // the order of types in SandboxControlReflection.Descriptor.
      get { return global::PelvaZa.SandboxControl.Protocol.SandboxControlReflection.Descriptor.MessageTypes[38]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public DestroyWorkspaceIfEmptyRequest() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public DestroyWorkspaceIfEmptyRequest(DestroyWorkspaceIfEmptyRequest other) : this() {
      // Copying the null state as well as the value keeps HasWorkspaceId the same on the copy;
      // sharing the reference is fine because strings are immutable.
      workspaceId_ = other.workspaceId_;
      // The unknown-field set is cloned so that changing it on the copy does not alter the
      // original.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public DestroyWorkspaceIfEmptyRequest Clone() {
      return new DestroyWorkspaceIfEmptyRequest(this);
    }

    /// <summary>Field number for the "workspace_id" field.</summary>
    public const int WorkspaceIdFieldNumber = 1;
    /// <summary>
    /// Null means the field is absent; an explicitly assigned empty string counts as present and is
    /// serialized.
    /// </summary>
    private string workspaceId_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string WorkspaceId {
      get { return workspaceId_ ?? WorkspaceIdDefaultValue; }
      set {
        // Null is rejected with an exception, so ClearWorkspaceId is the only way to make the
        // field absent again.
        workspaceId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "workspace_id" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasWorkspaceId {
      get { return workspaceId_ != null; }
    }
    /// <summary>Clears the value of the "workspace_id" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearWorkspaceId() {
      workspaceId_ = null;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as DestroyWorkspaceIfEmptyRequest);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(DestroyWorkspaceIfEmptyRequest other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Compares getter values, so an unset id and an id explicitly set to an empty string are
      // treated as equal here.
      if (WorkspaceId != other.WorkspaceId) return false;
      // The static object Equals treats two null sets as equal, so messages without unknown fields
      // compare on WorkspaceId alone.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Starts from 1 and XORs in only the fields that are present, followed by the unknown fields
      // if there are any.
      int hash = 1;
      if (HasWorkspaceId) hash ^= WorkspaceId.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Produces the JSON diagnostic form of the message, which the debugger display attribute
      // above the class also uses.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // WriteRawMessage hands control to InternalWriteTo below, which does the actual field
      // encoding.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (HasWorkspaceId) {
        // Tag 10 is field number 1 shifted left by 3, OR wire type 2 (length-delimited): (1 << 3)
        // | 2 = 10. It is written whenever the field is present, so an explicit empty string still
        // goes out as the tag plus a zero length.
        output.WriteRawTag(10);
        output.WriteString(WorkspaceId);
      }
      if (_unknownFields != null) {
        // Unknown fields are appended after the known field, in the form they were read.
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (HasWorkspaceId) {
        // One byte for tag 10 plus the length prefix and UTF-8 bytes; for example, "ws-1" gives 1
        // + (1 + 4) = 6 bytes. The result must match what InternalWriteTo writes.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(WorkspaceId);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(DestroyWorkspaceIfEmptyRequest other) {
      // Merging from null leaves this message unchanged.
      if (other == null) {
        return;
      }
      // Only a field present in other overwrites this one; an absent field leaves the current
      // value in place.
      if (other.HasWorkspaceId) {
        WorkspaceId = other.WorkspaceId;
      }
      // Unknown fields from both messages are combined rather than replaced.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Parsed values are merged into the current contents, not written over a reset message, so
      // reuse an instance only after clearing it.
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of input, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            // Any tag other than 10 is stored, including field 1 sent with a different wire type.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // If field 1 appears more than once, each read overwrites the previous value, so the
            // last one wins.
            WorkspaceId = input.ReadString();
            break;
          }
        }
      }
    }
}

[global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
public sealed partial class DestroyWorkspaceIfEmptyResponse : pb::IMessage<DestroyWorkspaceIfEmptyResponse>
    , pb::IBufferMessage
{

    /// <summary>
    /// Shared parser whose factory builds an empty response for InternalMergeFrom to fill.
    /// </summary>
    private static readonly pb::MessageParser<DestroyWorkspaceIfEmptyResponse> _parser = new pb::MessageParser<DestroyWorkspaceIfEmptyResponse>(() => new DestroyWorkspaceIfEmptyResponse());
    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// Bit 0 records whether Destroyed has been set, which lets an explicit false be told apart
    /// from an absent field.
    /// </summary>
    private int _hasBits0;
    private static readonly bool DestroyedDefaultValue = false;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<DestroyWorkspaceIfEmptyResponse> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 39 is this message's position in the protocol file's message list, right after the
      // request at 38.
      get { return global::PelvaZa.SandboxControl.Protocol.SandboxControlReflection.Descriptor.MessageTypes[39]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public DestroyWorkspaceIfEmptyResponse() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public DestroyWorkspaceIfEmptyResponse(DestroyWorkspaceIfEmptyResponse other) : this() {
      // The presence bits are copied together with the value, so the clone reports HasDestroyed
      // the same way.
      _hasBits0 = other._hasBits0;
      destroyed_ = other.destroyed_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public DestroyWorkspaceIfEmptyResponse Clone() {
      return new DestroyWorkspaceIfEmptyResponse(this);
    }

    /// <summary>Field number for the "destroyed" field.</summary>
    public const int DestroyedFieldNumber = 1;
    private bool destroyed_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Destroyed {
      // When bit 0 is clear this returns the default false, even if destroyed_ still holds true
      // from before a ClearDestroyed call.
      get { if ((_hasBits0 & 1) != 0) { return destroyed_; } else { return DestroyedDefaultValue; } }
      set {
        // Setting any value, including false, marks the field present.
        _hasBits0 |= 1;
        destroyed_ = value;
      }
    }
    /// <summary>Gets whether the "destroyed" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasDestroyed {
      get { return (_hasBits0 & 1) != 0; }
    }
    /// <summary>Clears the value of the "destroyed" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearDestroyed() {
      // Only the presence bit is cleared; destroyed_ keeps its old value, but the getter hides it.
      _hasBits0 &= ~1;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as DestroyWorkspaceIfEmptyResponse);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(DestroyWorkspaceIfEmptyResponse other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Compares getter values, so an unset field and an explicit false are treated as equal here.
      if (Destroyed != other.Destroyed) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // The value is hashed only when the field is present; otherwise the hash depends only on the
      // unknown fields.
      if (HasDestroyed) hash ^= Destroyed.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (HasDestroyed) {
        // Tag 8 is field number 1 with wire type 0 (varint): (1 << 3) | 0 = 8. An explicitly set
        // false is still written, as tag 8 followed by a 0 byte.
        output.WriteRawTag(8);
        output.WriteBool(Destroyed);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (HasDestroyed) {
        // One byte for the tag plus one byte for the bool varint, which is 0 or 1, so a present
        // field always takes 2 bytes.
        size += 1 + 1;
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(DestroyWorkspaceIfEmptyResponse other) {
      if (other == null) {
        return;
      }
      if (other.HasDestroyed) {
        // Copies only when other has the field set, so an unset Destroyed in other does not
        // overwrite a true here.
        Destroyed = other.Destroyed;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGeneratedAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            // Unrecognized tags, including field 1 sent with a non-varint wire type, are stored
            // for round-tripping.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            // Sets the presence bit through the property setter; a repeated field 1 leaves the
            // last value read.
            Destroyed = input.ReadBool();
            break;
          }
        }
      }
    }
}

#endregion

}

#endregion Designer generated code
