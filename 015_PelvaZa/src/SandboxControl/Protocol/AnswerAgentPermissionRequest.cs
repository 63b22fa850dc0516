/*
 * Holds one answer to a pending permission prompt as four optional string fields and converts it
 * to and from the protobuf wire format. A field counts as set when its backing string is non-null,
 * getters return "" while a field is unset, and setters refuse null. Parsing runs from the static
 * parser or MergeFrom(CodedInputStream) into InternalMergeFrom, which reads tags until the input
 * ends and keeps any field it does not recognize. Writing runs from WriteTo into InternalWriteTo,
 * which emits set fields in field-number order and then the kept unknown fields. There is no
 * numeric field, so unlike AgentPendingRequest it keeps no presence bit mask.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;

namespace PelvaZa.SandboxControl.Protocol {

  /// <summary>
  /// The client's answer to one ask_once prompt, keyed by request_id.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class AnswerAgentPermissionRequest : pb::IMessage<AnswerAgentPermissionRequest>
      , pb::IBufferMessage
  {
    /// <summary>
    /// One shared parser whose factory hands InternalMergeFrom a fresh empty message for each
    /// parse.
    /// </summary>
    private static readonly pb::MessageParser<AnswerAgentPermissionRequest> _parser = new pb::MessageParser<AnswerAgentPermissionRequest>(() => new AnswerAgentPermissionRequest());
    /// <summary>
    /// Holds fields read with tags this class does not handle; they are written back after the
    /// known fields, and null means none were seen.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<AnswerAgentPermissionRequest> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Picks this message's descriptor by its position in the containing file's message list; it
      // serves reflection over the fields.
      get { return global::PelvaZa.SandboxControl.Protocol.SandboxControlReflection.Descriptor.MessageTypes[91]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public AnswerAgentPermissionRequest() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public AnswerAgentPermissionRequest(AnswerAgentPermissionRequest other) : this() {
      // Strings are immutable, so copying the references gives the copy its own values; null stays
      // null, which keeps a field's unset state.
      sessionId_ = other.sessionId_;
      requestId_ = other.requestId_;
      verdict_ = other.verdict_;
      origin_ = other.origin_;
      // Unknown fields are cloned rather than shared, so a later merge into the copy leaves the
      // source untouched.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public AnswerAgentPermissionRequest Clone() {
      // Returns an independent copy through the copy constructor above.
      return new AnswerAgentPermissionRequest(this);
    }

    /// <summary>Field number for the "session_id" field.</summary>
    public const int SessionIdFieldNumber = 1;
    private static readonly string SessionIdDefaultValue = "";
    private string sessionId_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string SessionId {
      // Unset reads as "", so only HasSessionId can tell unset apart from an explicit empty id.
      get { return sessionId_ ?? SessionIdDefaultValue; }
      set {
        // Null is refused with an ArgumentNullException; ClearSessionId is the way back to unset.
        sessionId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "session_id" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasSessionId {
      // Even "" counts as set here and is written to the wire.
      get { return sessionId_ != null; }
    }
    /// <summary>Clears the value of the "session_id" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearSessionId() {
      sessionId_ = null;
    }

    /// <summary>Field number for the "request_id" field.</summary>
    public const int RequestIdFieldNumber = 2;
    private static readonly string RequestIdDefaultValue = "";
    private string requestId_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string RequestId {
      // This is the id that ties the answer to one prompt; like the other fields, it reads as ""
      // when unset.
      get { return requestId_ ?? RequestIdDefaultValue; }
      set {
        requestId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "request_id" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasRequestId {
      get { return requestId_ != null; }
    }
    /// <summary>Clears the value of the "request_id" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearRequestId() {
      requestId_ = null;
    }

    /// <summary>Field number for the "verdict" field.</summary>
    public const int VerdictFieldNumber = 3;
    private static readonly string VerdictDefaultValue = "";
    private string verdict_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Verdict {
      // The verdict is free text; nothing in this class checks it against a fixed list of values.
      get { return verdict_ ?? VerdictDefaultValue; }
      set {
        verdict_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "verdict" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasVerdict {
      get { return verdict_ != null; }
    }
    /// <summary>Clears the value of the "verdict" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearVerdict() {
      verdict_ = null;
    }

    /// <summary>Field number for the "origin" field.</summary>
    public const int OriginFieldNumber = 4;
    private static readonly string OriginDefaultValue = "";
    private string origin_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Origin {
      get { return origin_ ?? OriginDefaultValue; }
      set {
        origin_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "origin" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasOrigin {
      get { return origin_ != null; }
    }
    /// <summary>Clears the value of the "origin" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearOrigin() {
      origin_ = null;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // Any object that is not an AnswerAgentPermissionRequest becomes null through the cast and
      // so compares unequal.
      return Equals(other as AnswerAgentPermissionRequest);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(AnswerAgentPermissionRequest other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Comparison goes through the getters, so an unset field and one set to "" compare equal;
      // the unknown fields must match as well.
      if (SessionId != other.SessionId) return false;
      if (RequestId != other.RequestId) return false;
      if (Verdict != other.Verdict) return false;
      if (Origin != other.Origin) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Starts at 1 and XORs in the hash of each set field; unset fields add nothing.
      int hash = 1;
      if (HasSessionId) hash ^= SessionId.GetHashCode();
      if (HasRequestId) hash ^= RequestId.GetHashCode();
      if (HasVerdict) hash ^= Verdict.GetHashCode();
      if (HasOrigin) hash ^= Origin.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Renders the message as JSON text for diagnostics; the debugger display on the class shows
      // this same text.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // Hands off to InternalWriteTo through the buffer-based writer.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (HasSessionId) {
        // Tag 10 is (1 << 3) | 2, meaning field 1, length-delimited; 18, 26 and 34 are fields 2 to
        // 4 with the same wire type.
        output.WriteRawTag(10);
        output.WriteString(SessionId);
      }
      if (HasRequestId) {
        output.WriteRawTag(18);
        output.WriteString(RequestId);
      }
      if (HasVerdict) {
        output.WriteRawTag(26);
        output.WriteString(Verdict);
      }
      if (HasOrigin) {
        output.WriteRawTag(34);
        output.WriteString(Origin);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Each tag fits in one byte because every field number is below 16, so an Origin of "cli"
      // adds 1 + 1 + 3 = 5 bytes: tag, length prefix and text.
      int size = 0;
      if (HasSessionId) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(SessionId);
      }
      if (HasRequestId) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(RequestId);
      }
      if (HasVerdict) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Verdict);
      }
      if (HasOrigin) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Origin);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(AnswerAgentPermissionRequest other) {
      // A null source is ignored and does not throw.
      if (other == null) {
        return;
      }
      // Only fields set in the source overwrite this message; fields unset there keep their
      // current values here.
      if (other.HasSessionId) {
        SessionId = other.SessionId;
      }
      if (other.HasRequestId) {
        RequestId = other.RequestId;
      }
      if (other.HasVerdict) {
        Verdict = other.Verdict;
      }
      if (other.HasOrigin) {
        Origin = other.Origin;
      }
      // Unknown fields from both messages are combined, not replaced.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Fills this message through InternalMergeFrom; current values stay unless the input carries
      // the same field.
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input, which ends the loop; a field that repeats in
      // the input keeps the last value read.
      while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
          default:
            // Any tag not listed below, including a known field number that arrives with a
            // different wire type, is kept as an unknown field rather than failing the parse.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            SessionId = input.ReadString();
            break;
          }
          case 18: {
            RequestId = input.ReadString();
            break;
          }
          case 26: {
            Verdict = input.ReadString();
            break;
          }
          case 34: {
            Origin = input.ReadString();
            break;
          }
        }
      }
    }

  }
}
