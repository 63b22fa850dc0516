/*
 * Holds one pending request as six optional fields and converts it to and from the protobuf wire
 * format: five strings and one unsigned 64-bit counter. Each string field counts as set when its
 * backing field is non-null. The counter counts as set when bit 0 of a shared mask is on, and
 * every getter returns the default ("" or 0) while its field is unset. Parsing runs from the
 * static parser or MergeFrom into InternalMergeFrom, which reads tags until the input ends and
 * keeps any field it does not recognize. Writing runs from WriteTo into InternalWriteTo, which
 * emits only set fields in field-number order and then the kept unknown fields. CalculateSize
 * walks the same presence checks as InternalWriteTo, so the two stay in step.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;

namespace PelvaZa.SandboxControl.Protocol {

  /// <summary>
  /// One inbound request id whose verdict is still outstanding.
  /// <c>subject</c> carries the path/command the request concerns.
  /// <c>tool_name</c> defaults to empty when it is not set.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class AgentPendingRequest : pb::IMessage<AgentPendingRequest>
      , pb::IBufferMessage
  {
    /// <summary>
    /// One parser instance is shared by all callers; its factory builds a fresh empty message for
    /// each parse, which InternalMergeFrom then fills.
    /// </summary>
    private static readonly pb::MessageParser<AgentPendingRequest> _parser = new pb::MessageParser<AgentPendingRequest>(() => new AgentPendingRequest());
    /// <summary>
    /// Fields read with tags this class does not handle are stored here and written back after the
    /// known fields, so they survive a parse-and-write round trip; null means none were seen.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// Only bit 0 is used, and it marks Seq as set; the string fields track presence through null
    /// instead.
    /// </summary>
    private int _hasBits0;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<AgentPendingRequest> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Picks this message's descriptor by its position in the containing file's message list; it
      // serves reflection over the fields.
      get { return global::PelvaZa.SandboxControl.Protocol.SandboxControlReflection.Descriptor.MessageTypes[90]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public AgentPendingRequest() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public AgentPendingRequest(AgentPendingRequest other) : this() {
      // Copying the mask carries over Seq's presence along with its value; strings are immutable,
      // so sharing their references is enough for the copy.
      _hasBits0 = other._hasBits0;
      requestId_ = other.requestId_;
      toolName_ = other.toolName_;
      subject_ = other.subject_;
      expiresAt_ = other.expiresAt_;
      sessionEpoch_ = other.sessionEpoch_;
      seq_ = other.seq_;
      // Unknown fields are cloned rather than shared, so a later merge into the copy leaves the
      // source untouched.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public AgentPendingRequest Clone() {
      // Returns an independent copy through the copy constructor above.
      return new AgentPendingRequest(this);
    }

    /// <summary>Field number for the "request_id" field.</summary>
    public const int RequestIdFieldNumber = 1;
    private static readonly string RequestIdDefaultValue = "";
    private string requestId_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string RequestId {
      // An unset value reads as "", so only HasRequestId can tell unset apart from an explicit
      // empty string.
      get { return requestId_ ?? RequestIdDefaultValue; }
      set {
        // Null is refused with an ArgumentNullException; ClearRequestId is the way back to unset.
        requestId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "request_id" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasRequestId {
      // Presence is only whether the backing string is non-null, so a value of "" still counts as
      // set and is still written to the wire.
      get { return requestId_ != null; }
    }
    /// <summary>Clears the value of the "request_id" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearRequestId() {
      // After this the getter returns "" again, and the field is left out of writing, sizing and
      // hashing.
      requestId_ = null;
    }

    /// <summary>Field number for the "tool_name" field.</summary>
    public const int ToolNameFieldNumber = 2;
    private static readonly string ToolNameDefaultValue = "";
    private string toolName_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string ToolName {
      // Works like RequestId: unset reads as "", and HasToolName tells unset apart from an empty
      // name.
      get { return toolName_ ?? ToolNameDefaultValue; }
      set {
        toolName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "tool_name" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasToolName {
      get { return toolName_ != null; }
    }
    /// <summary>Clears the value of the "tool_name" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearToolName() {
      toolName_ = null;
    }

    /// <summary>Field number for the "subject" field.</summary>
    public const int SubjectFieldNumber = 3;
    private static readonly string SubjectDefaultValue = "";
    private string subject_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Subject {
      // Path or command text is kept exactly as given; this class does no checking or normalising
      // of it.
      get { return subject_ ?? SubjectDefaultValue; }
      set {
        subject_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "subject" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasSubject {
      get { return subject_ != null; }
    }
    /// <summary>Clears the value of the "subject" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearSubject() {
      subject_ = null;
    }

    /// <summary>Field number for the "expires_at" field.</summary>
    public const int ExpiresAtFieldNumber = 4;
    private static readonly string ExpiresAtDefaultValue = "";
    private string expiresAt_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string ExpiresAt {
      // The expiry is stored as plain text; nothing in this class parses it as a time or compares
      // it against the clock.
      get { return expiresAt_ ?? ExpiresAtDefaultValue; }
      set {
        expiresAt_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "expires_at" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasExpiresAt {
      get { return expiresAt_ != null; }
    }
    /// <summary>Clears the value of the "expires_at" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearExpiresAt() {
      expiresAt_ = null;
    }

    /// <summary>Field number for the "session_epoch" field.</summary>
    public const int SessionEpochFieldNumber = 5;
    private static readonly string SessionEpochDefaultValue = "";
    private string sessionEpoch_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string SessionEpoch {
      // Held as a string and compared by exact text in Equals, not as a number.
      get { return sessionEpoch_ ?? SessionEpochDefaultValue; }
      set {
        sessionEpoch_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "session_epoch" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasSessionEpoch {
      get { return sessionEpoch_ != null; }
    }
    /// <summary>Clears the value of the "session_epoch" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearSessionEpoch() {
      sessionEpoch_ = null;
    }

    /// <summary>Field number for the "seq" field.</summary>
    public const int SeqFieldNumber = 6;
    private static readonly ulong SeqDefaultValue = 0UL;
    private ulong seq_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ulong Seq {
      // Returns 0 whenever bit 0 is clear, even if seq_ still holds an older number, as it does
      // after ClearSeq.
      get { if ((_hasBits0 & 1) != 0) { return seq_; } else { return SeqDefaultValue; } }
      set {
        // Any assignment, 0 included, marks the field present, so an explicit 0 is still written
        // to the wire.
        _hasBits0 |= 1;
        seq_ = value;
      }
    }
    /// <summary>Gets whether the "seq" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasSeq {
      get { return (_hasBits0 & 1) != 0; }
    }
    /// <summary>Clears the value of the "seq" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearSeq() {
      // Only the presence bit is cleared; seq_ keeps its old number, but the getter hides it.
      _hasBits0 &= ~1;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // Any object that is not an AgentPendingRequest becomes null through the cast and so
      // compares unequal.
      return Equals(other as AgentPendingRequest);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(AgentPendingRequest other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Each comparison goes through the getters, so an unset field and one set to its default (""
      // or 0) compare equal here; the unknown fields must match as well.
      if (RequestId != other.RequestId) return false;
      if (ToolName != other.ToolName) return false;
      if (Subject != other.Subject) return false;
      if (ExpiresAt != other.ExpiresAt) return false;
      if (SessionEpoch != other.SessionEpoch) return false;
      if (Seq != other.Seq) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Starts at 1 and XORs in the hash of each set field; unset fields add nothing.
      int hash = 1;
      if (HasRequestId) hash ^= RequestId.GetHashCode();
      if (HasToolName) hash ^= ToolName.GetHashCode();
      if (HasSubject) hash ^= Subject.GetHashCode();
      if (HasExpiresAt) hash ^= ExpiresAt.GetHashCode();
      if (HasSessionEpoch) hash ^= SessionEpoch.GetHashCode();
      if (HasSeq) hash ^= Seq.GetHashCode();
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
      if (HasRequestId) {
        // Tag 10 is (1 << 3) | 2, meaning field 1 with the length-delimited wire type that all
        // five strings use; tags 18, 26, 34 and 42 follow the same rule for fields 2 to 5.
        output.WriteRawTag(10);
        output.WriteString(RequestId);
      }
      if (HasToolName) {
        output.WriteRawTag(18);
        output.WriteString(ToolName);
      }
      if (HasSubject) {
        output.WriteRawTag(26);
        output.WriteString(Subject);
      }
      if (HasExpiresAt) {
        output.WriteRawTag(34);
        output.WriteString(ExpiresAt);
      }
      if (HasSessionEpoch) {
        output.WriteRawTag(42);
        output.WriteString(SessionEpoch);
      }
      if (HasSeq) {
        // Tag 48 is (6 << 3) | 0, meaning field 6 with wire type 0, so Seq is sent as a varint.
        output.WriteRawTag(48);
        output.WriteUInt64(Seq);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Every field number here is below 16, so each tag fits in one byte, hence the 1 added per
      // field; ComputeStringSize counts the length prefix plus the UTF-8 bytes, so RequestId "abc"
      // adds 1 + 1 + 3 = 5.
      int size = 0;
      if (HasRequestId) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(RequestId);
      }
      if (HasToolName) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ToolName);
      }
      if (HasSubject) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Subject);
      }
      if (HasExpiresAt) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ExpiresAt);
      }
      if (HasSessionEpoch) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(SessionEpoch);
      }
      if (HasSeq) {
        // A Seq of 300 needs a two-byte varint and adds 1 + 2 = 3; a Seq explicitly set to 0 still
        // adds 1 + 1 = 2.
        size += 1 + pb::CodedOutputStream.ComputeUInt64Size(Seq);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(AgentPendingRequest other) {
      // A null source is ignored and does not throw.
      if (other == null) {
        return;
      }
      // Only fields set in the source overwrite this message; fields unset there keep their
      // current values here.
      if (other.HasRequestId) {
        RequestId = other.RequestId;
      }
      if (other.HasToolName) {
        ToolName = other.ToolName;
      }
      if (other.HasSubject) {
        Subject = other.Subject;
      }
      if (other.HasExpiresAt) {
        ExpiresAt = other.ExpiresAt;
      }
      if (other.HasSessionEpoch) {
        SessionEpoch = other.SessionEpoch;
      }
      if (other.HasSeq) {
        // Goes through the setter, which also turns on the presence bit.
        Seq = other.Seq;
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
      // ReadTag returns 0 at the end of the input, which ends the loop; when a field appears more
      // than once, the last value read wins.
      while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
          default:
            // Any tag not listed below, including a known field number that arrives with a
            // different wire type, is kept as an unknown field rather than failing the parse.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            RequestId = input.ReadString();
            break;
          }
          case 18: {
            ToolName = input.ReadString();
            break;
          }
          case 26: {
            Subject = input.ReadString();
            break;
          }
          case 34: {
            ExpiresAt = input.ReadString();
            break;
          }
          case 42: {
            SessionEpoch = input.ReadString();
            break;
          }
          case 48: {
            // The varint is stored through the setter, so Seq counts as present even when the
            // value read is 0.
            Seq = input.ReadUInt64();
            break;
          }
        }
      }
    }

  }
}
