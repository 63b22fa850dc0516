/*
 * Defines the protobuf messages for two revision-guarded sandbox edits: one replaces a sandbox's
 * server reference, the other its color. Each message has a sandbox id string, an optional
 * unsigned 64-bit expected revision whose presence is kept in a bit mask, and a third field (a
 * nested SandboxServerRef message or a color string). Bytes come in through the static Parser,
 * which builds an empty instance and fills it via InternalMergeFrom. They go out through WriteTo,
 * which reaches InternalWriteTo and writes only fields that are present, in field-number order,
 * followed by any unknown fields kept from parsing. CalculateSize repeats InternalWriteTo's
 * presence tests, so a change to one must be made in the other.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace PelvaZa.SandboxControl.Protocol {

  #region Messages

  /// <summary>
  /// Request carrying a sandbox id, an expected revision and a nested SandboxServerRef; a null
  /// ServerRef means the field is absent and is neither written nor hashed.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class SetSandboxServerRefRequest : pb::IMessage<SetSandboxServerRefRequest>
      , pb::IBufferMessage
  {
    /// <summary>
    /// The parser's factory yields a blank message that parsing then fills, so fields missing from
    /// the input stay unset rather than holding stale values.
    /// </summary>
    private static readonly pb::MessageParser<SetSandboxServerRefRequest> _parser = new pb::MessageParser<SetSandboxServerRefRequest>(() => new SetSandboxServerRefRequest());
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<SetSandboxServerRefRequest> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 46 is this message's position in the reflection descriptor's message list; the
      // sibling request below uses 47, so reordering the schema's messages shifts both.
      get { return global::PelvaZa.SandboxControl.Protocol.SandboxControlReflection.Descriptor.MessageTypes[46]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    /// <summary>
    /// Holds tags this class does not recognise; it stays null until parsing meets one, and it is
    /// written back after the known fields so unrecognised data survives a parse-and-write round
    /// trip.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// Bit 1 records whether ExpectedRevision is set, since a ulong cannot be null; the string and
    /// message fields use null for "unset" instead.
    /// </summary>
    private int _hasBits0;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SetSandboxServerRefRequest() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SetSandboxServerRefRequest(SetSandboxServerRefRequest other) : this() {
      // Copying the bit mask together with the raw fields keeps presence intact, so a copy of a
      // message whose revision was cleared still reports HasExpectedRevision as false.
      _hasBits0 = other._hasBits0;
      sandboxId_ = other.sandboxId_;
      expectedRevision_ = other.expectedRevision_;
      // The nested message is cloned rather than shared, so later edits to one copy's ServerRef do
      // not reach the other.
      ServerRef = other.serverRef_ != null ? other.ServerRef.Clone() : null;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SetSandboxServerRefRequest Clone() {
      return new SetSandboxServerRefRequest(this);
    }

    /// <summary>Field number for the "sandbox_id" field.</summary>
    public const int SandboxIdFieldNumber = 1;
    private static readonly string SandboxIdDefaultValue = "";

    private string sandboxId_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string SandboxId {
      // An unset id reads as the default instead of null; HasSandboxId is the only way to tell
      // unset from explicitly set.
      get { return sandboxId_ ?? SandboxIdDefaultValue; }
      set {
        // Assigning null throws instead of unsetting the field; ClearSandboxId is the way to
        // remove it.
        sandboxId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "sandbox_id" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasSandboxId {
      get { return sandboxId_ != null; }
    }
    /// <summary>Clears the value of the "sandbox_id" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearSandboxId() {
      sandboxId_ = null;
    }

    /// <summary>Field number for the "expected_revision" field.</summary>
    public const int ExpectedRevisionFieldNumber = 2;
    private static readonly ulong ExpectedRevisionDefaultValue = 0UL;

    private ulong expectedRevision_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ulong ExpectedRevision {
      // The stored value is returned only while bit 1 is set, so after ClearExpectedRevision the
      // old number is ignored even though it is still held in expectedRevision_.
      get { if ((_hasBits0 & 1) != 0) { return expectedRevision_; } else { return ExpectedRevisionDefaultValue; } }
      set {
        _hasBits0 |= 1;
        // Any assignment, zero included, sets the presence bit, so an explicit revision of 0 is
        // still serialized.
        expectedRevision_ = value;
      }
    }
    /// <summary>Gets whether the "expected_revision" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasExpectedRevision {
      get { return (_hasBits0 & 1) != 0; }
    }
    /// <summary>Clears the value of the "expected_revision" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearExpectedRevision() {
      // Only the presence bit is cleared; expectedRevision_ keeps its old value, which the getter
      // no longer returns.
      _hasBits0 &= ~1;
    }

    /// <summary>Field number for the "server_ref" field.</summary>
    public const int ServerRefFieldNumber = 3;
    private global::PelvaZa.SandboxControl.Protocol.SandboxServerRef serverRef_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::PelvaZa.SandboxControl.Protocol.SandboxServerRef ServerRef {
      get { return serverRef_; }
      set {
        // Unlike the string setters there is no null check; null is accepted and makes the field
        // absent.
        serverRef_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as SetSandboxServerRefRequest);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(SetSandboxServerRefRequest other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Fields are compared through their getters and ServerRef through object.Equals, which
      // yields true when both sides are null.
      if (SandboxId != other.SandboxId) return false;
      if (ExpectedRevision != other.ExpectedRevision) return false;
      if (!object.Equals(ServerRef, other.ServerRef)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Each field present is XORed into the hash, as are unknown fields when any were kept.
      int hash = 1;
      if (HasSandboxId) hash ^= SandboxId.GetHashCode();
      if (HasExpectedRevision) hash ^= ExpectedRevision.GetHashCode();
      if (serverRef_ != null) hash ^= ServerRef.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 10 is field 1 with the length-delimited wire type (1 << 3 | 2); each tag here is below
      // 128 and so fits in one byte.
      if (HasSandboxId) {
        output.WriteRawTag(10);
        output.WriteString(SandboxId);
      }
      if (HasExpectedRevision) {
        // Tag 16 is field 2 with the varint wire type (2 << 3 | 0).
        output.WriteRawTag(16);
        output.WriteUInt64(ExpectedRevision);
      }
      if (serverRef_ != null) {
        // Tag 26 is field 3, length-delimited; WriteMessage puts the nested message's size in
        // front of its bytes.
        output.WriteRawTag(26);
        output.WriteMessage(ServerRef);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Each present field costs one tag byte plus its encoded body. For example, id "ab" and
      // revision 300 give (1 + 1 length byte + 2) + (1 + 2 varint bytes) = 7 bytes.
      int size = 0;
      if (HasSandboxId) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(SandboxId);
      }
      if (HasExpectedRevision) {
        size += 1 + pb::CodedOutputStream.ComputeUInt64Size(ExpectedRevision);
      }
      if (serverRef_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(ServerRef);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(SetSandboxServerRefRequest other) {
      // A null source makes the merge a no-op instead of throwing.
      if (other == null) {
        return;
      }
      // Only fields set in other overwrite this instance; unset fields in other leave the current
      // values alone.
      if (other.HasSandboxId) {
        SandboxId = other.SandboxId;
      }
      if (other.HasExpectedRevision) {
        ExpectedRevision = other.ExpectedRevision;
      }
      if (other.serverRef_ != null) {
        // A nested message that is already present is merged into, field by field, instead of
        // being replaced; one is created only when this side has none.
        if (serverRef_ == null) {
          ServerRef = new global::PelvaZa.SandboxControl.Protocol.SandboxServerRef();
        }
        ServerRef.MergeFrom(other.ServerRef);
      }
      // Unknown fields from both sides are combined instead of the other side's set replacing this
      // one.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 once the input or the current length limit is used up, which ends the
      // loop.
      while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
          default:
            // Tags not listed below, including a known field number arriving with a different wire
            // type, are kept in _unknownFields instead of being dropped.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // If the id occurs more than once, the last occurrence wins.
            SandboxId = input.ReadString();
            break;
          }
          case 16: {
            // Going through the setter marks the revision as present even when the decoded value
            // is 0.
            ExpectedRevision = input.ReadUInt64();
            break;
          }
          case 26: {
            // A repeated field 3 is read into the same nested instance, so its occurrences merge
            // together.
            if (serverRef_ == null) {
              ServerRef = new global::PelvaZa.SandboxControl.Protocol.SandboxServerRef();
            }
            input.ReadMessage(ServerRef);
            break;
          }
        }
      }
    }

  }

  /// <summary>
  /// Same layout as SetSandboxServerRefRequest, except that field 3 is a color string with presence
  /// tracked by null.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class SetSandboxColorRequest : pb::IMessage<SetSandboxColorRequest>
      , pb::IBufferMessage
  {
    private static readonly pb::MessageParser<SetSandboxColorRequest> _parser = new pb::MessageParser<SetSandboxColorRequest>(() => new SetSandboxColorRequest());
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<SetSandboxColorRequest> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Position 47 in the reflection descriptor's message list, directly after the
      // server-reference request.
      get { return global::PelvaZa.SandboxControl.Protocol.SandboxControlReflection.Descriptor.MessageTypes[47]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// As in the sibling class, bit 1 is the only bit used and it tracks ExpectedRevision.
    /// </summary>
    private int _hasBits0;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SetSandboxColorRequest() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SetSandboxColorRequest(SetSandboxColorRequest other) : this() {
      _hasBits0 = other._hasBits0;
      sandboxId_ = other.sandboxId_;
      expectedRevision_ = other.expectedRevision_;
      // Strings cannot be changed in place, so copying the reference is enough; no deep clone is
      // needed, unlike the nested ServerRef above.
      color_ = other.color_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SetSandboxColorRequest Clone() {
      return new SetSandboxColorRequest(this);
    }

    /// <summary>Field number for the "sandbox_id" field.</summary>
    public const int SandboxIdFieldNumber = 1;
    private static readonly string SandboxIdDefaultValue = "";

    private string sandboxId_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string SandboxId {
      get { return sandboxId_ ?? SandboxIdDefaultValue; }
      set {
        sandboxId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "sandbox_id" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasSandboxId {
      get { return sandboxId_ != null; }
    }
    /// <summary>Clears the value of the "sandbox_id" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearSandboxId() {
      sandboxId_ = null;
    }

    /// <summary>Field number for the "expected_revision" field.</summary>
    public const int ExpectedRevisionFieldNumber = 2;
    private static readonly ulong ExpectedRevisionDefaultValue = 0UL;

    private ulong expectedRevision_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ulong ExpectedRevision {
      // Returns the default while bit 1 is clear, whatever expectedRevision_ still holds.
      get { if ((_hasBits0 & 1) != 0) { return expectedRevision_; } else { return ExpectedRevisionDefaultValue; } }
      set {
        _hasBits0 |= 1;
        expectedRevision_ = value;
      }
    }
    /// <summary>Gets whether the "expected_revision" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasExpectedRevision {
      get { return (_hasBits0 & 1) != 0; }
    }
    /// <summary>Clears the value of the "expected_revision" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearExpectedRevision() {
      _hasBits0 &= ~1;
    }

    /// <summary>Field number for the "color" field.</summary>
    public const int ColorFieldNumber = 3;
    private static readonly string ColorDefaultValue = "";

    private string color_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Color {
      get { return color_ ?? ColorDefaultValue; }
      set {
        // Null throws here as well; ClearColor is how the field is removed.
        color_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "color" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasColor {
      get { return color_ != null; }
    }
    /// <summary>Clears the value of the "color" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearColor() {
      color_ = null;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as SetSandboxColorRequest);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(SetSandboxColorRequest other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (SandboxId != other.SandboxId) return false;
      if (ExpectedRevision != other.ExpectedRevision) return false;
      // Compares through the getters, so an unset color is compared as the default value.
      if (Color != other.Color) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      if (HasSandboxId) hash ^= SandboxId.GetHashCode();
      if (HasExpectedRevision) hash ^= ExpectedRevision.GetHashCode();
      // The color joins the hash only when present.
      if (HasColor) hash ^= Color.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (HasSandboxId) {
        output.WriteRawTag(10);
        output.WriteString(SandboxId);
      }
      if (HasExpectedRevision) {
        output.WriteRawTag(16);
        output.WriteUInt64(ExpectedRevision);
      }
      if (HasColor) {
        // Tag 26 is field 3, length-delimited, written as a string this time instead of a nested
        // message.
        output.WriteRawTag(26);
        output.WriteString(Color);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (HasSandboxId) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(SandboxId);
      }
      if (HasExpectedRevision) {
        size += 1 + pb::CodedOutputStream.ComputeUInt64Size(ExpectedRevision);
      }
      if (HasColor) {
        // ComputeStringSize counts the length prefix as well as the string's bytes, so the total
        // here is tag byte plus prefix plus body.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Color);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(SetSandboxColorRequest other) {
      if (other == null) {
        return;
      }
      if (other.HasSandboxId) {
        SandboxId = other.SandboxId;
      }
      if (other.HasExpectedRevision) {
        ExpectedRevision = other.ExpectedRevision;
      }
      // A color present in other overwrites this one; an absent color in other leaves this one
      // unchanged.
      if (other.HasColor) {
        Color = other.Color;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
          default:
            // Unrecognised tags are kept so that writing the message again sends them on.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            SandboxId = input.ReadString();
            break;
          }
          case 16: {
            ExpectedRevision = input.ReadUInt64();
            break;
          }
          case 26: {
            // A repeated color field replaces the earlier value; nothing is appended.
            Color = input.ReadString();
            break;
          }
        }
      }
    }
  }

  #endregion

}

#endregion Designer generated code
