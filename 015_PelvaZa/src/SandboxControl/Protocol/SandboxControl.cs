/*
 * Defines two protocol-buffer message types. SessionAuditTarget has four strings and three
 * unsigned integers that track whether each was set, a repeated string list and a repeated list of
 * SessionAuditProcess entries; SessionAuditProcess holds one unsigned integer and two strings.
 * Bytes come in through Parser or MergeFrom(CodedInputStream), which hand off to InternalMergeFrom
 * to dispatch each wire tag to a field. Output goes through WriteTo into InternalWriteTo, and
 * CalculateSize must predict the same byte count. String fields treat null as unset, integer
 * fields use bits in _hasBits0, and unrecognised fields are kept in _unknownFields and written
 * back on output.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;

namespace PelvaZa.SandboxControl.Protocol {
  /// <summary>
  /// Message with field numbers 1 to 9, each with a public FieldNumber constant. The debugger shows
  /// the JSON text from ToString instead of raw fields.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
  public sealed class SessionAuditTarget : pb::IMessage<SessionAuditTarget>, pb::IMessage, global::System.IEquatable<SessionAuditTarget>, pb::IDeepCloneable<SessionAuditTarget>, pb::IBufferMessage {
    /// <summary>
    /// One parser is shared by all callers; its factory makes an empty instance that the parse then
    /// fills through InternalMergeFrom.
    /// </summary>
    private static readonly pb::MessageParser<SessionAuditTarget> _parser = new pb::MessageParser<SessionAuditTarget>(() => new SessionAuditTarget());
    /// <summary>
    /// Stays null until parsing meets a tag with no matching case. Kept so that writing the message
    /// again reproduces those bytes.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// Presence bits for the integer fields: 1 is ProcessId, 2 is ArgumentCount, 4 is
    /// ArgumentCharactersOmitted. String fields need no bit because null already means unset.
    /// </summary>
    private int _hasBits0;

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<SessionAuditTarget> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 58 into the reflection descriptor's message list. ToString's JSON output relies on
      // this descriptor to find field names.
      get { return SandboxControlReflection.Descriptor.MessageTypes[58]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SessionAuditTarget() {
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SessionAuditTarget(SessionAuditTarget other) : this() {
      // Presence bits and raw values are copied as they are. A cleared integer may still hold an
      // old value, but its bit is off, so the copy's getter also returns 0.
      _hasBits0 = other._hasBits0;
      resourceType_ = other.resourceType_;
      resolvedExe_ = other.resolvedExe_;
      // Clone gives the copy its own list, so appending to one message's Arguments or Lineage does
      // not change the other.
      arguments_ = other.arguments_.Clone();
      processId_ = other.processId_;
      argumentCount_ = other.argumentCount_;
      argumentCharactersOmitted_ = other.argumentCharactersOmitted_;
      executionLocation_ = other.executionLocation_;
      shortcut_ = other.shortcut_;
      lineage_ = other.lineage_.Clone();
      // A null unknown-field set stays null in the copy.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SessionAuditTarget Clone() {
      return new SessionAuditTarget(this);
    }

    public const int ResourceTypeFieldNumber = 1;
    /// <summary>
    /// Returned by the getter while the field is unset. HasResourceType is the only way to tell
    /// unset apart from an explicitly set empty string.
    /// </summary>
    private static readonly string ResourceTypeDefaultValue = "";
    private string resourceType_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string ResourceType {
      get { return resourceType_ ?? ResourceTypeDefaultValue; }
      // A null value throws ArgumentNullException, so ClearResourceType is the only way back to
      // the unset state.
      set { resourceType_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasResourceType {
      // An explicitly set empty string counts as present. It is still written as tag 10 plus a
      // zero length byte, which is 2 bytes.
      get { return resourceType_ != null; }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearResourceType() {
      // After clearing, the getter returns "" again and InternalWriteTo skips the field.
      resourceType_ = null;
    }

    public const int ResolvedExeFieldNumber = 2;
    private static readonly string ResolvedExeDefaultValue = "";
    private string resolvedExe_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string ResolvedExe {
      get { return resolvedExe_ ?? ResolvedExeDefaultValue; }
      set { resolvedExe_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasResolvedExe {
      get { return resolvedExe_ != null; }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearResolvedExe() {
      resolvedExe_ = null;
    }

    public const int ArgumentsFieldNumber = 3;
    /// <summary>
    /// Tag 26 is (3 &lt;&lt; 3) | 2, a length-delimited field 3. Each list element is written as
    /// its own tagged entry.
    /// </summary>
    private static readonly pb::FieldCodec<string> _repeated_arguments_codec
        = pb::FieldCodec.ForString(26);
    /// <summary>
    /// Read-only reference: the list object is never replaced. Callers, MergeFrom and parsing
    /// change its contents in place.
    /// </summary>
    private readonly pbc::RepeatedField<string> arguments_ = new pbc::RepeatedField<string>();
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<string> Arguments {
      get { return arguments_; }
    }

    public const int ProcessIdFieldNumber = 4;
    private static readonly uint ProcessIdDefaultValue = 0;
    private uint processId_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint ProcessId {
      // Tests the presence bit instead of the stored value, so a stale value left by
      // ClearProcessId is never returned.
      get { return HasProcessId ? processId_ : ProcessIdDefaultValue; }
      // Setting 0 still sets bit 1. An explicit 0 is therefore written as tag 32 plus one byte,
      // while an unset value writes nothing.
      set { _hasBits0 |= 1; processId_ = value; }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasProcessId {
      get { return (_hasBits0 & 1) != 0; }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearProcessId() {
      // Only the presence bit is cleared; processId_ keeps its old value, hidden by the getter.
      _hasBits0 &= ~1;
    }

    public const int ArgumentCountFieldNumber = 5;
    private static readonly uint ArgumentCountDefaultValue = 0;
    private uint argumentCount_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint ArgumentCount {
      get { return HasArgumentCount ? argumentCount_ : ArgumentCountDefaultValue; }
      // Uses presence bit 2; it works like ProcessId in every other way.
      set { _hasBits0 |= 2; argumentCount_ = value; }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasArgumentCount {
      get { return (_hasBits0 & 2) != 0; }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearArgumentCount() {
      _hasBits0 &= ~2;
    }

    public const int ArgumentCharactersOmittedFieldNumber = 6;
    private static readonly uint ArgumentCharactersOmittedDefaultValue = 0;
    private uint argumentCharactersOmitted_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint ArgumentCharactersOmitted {
      get { return HasArgumentCharactersOmitted ? argumentCharactersOmitted_ : ArgumentCharactersOmittedDefaultValue; }
      // Uses presence bit 4; it works like ProcessId in every other way.
      set { _hasBits0 |= 4; argumentCharactersOmitted_ = value; }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasArgumentCharactersOmitted {
      get { return (_hasBits0 & 4) != 0; }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearArgumentCharactersOmitted() {
      _hasBits0 &= ~4;
    }

    public const int ExecutionLocationFieldNumber = 7;
    private static readonly string ExecutionLocationDefaultValue = "";
    private string executionLocation_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string ExecutionLocation {
      get { return executionLocation_ ?? ExecutionLocationDefaultValue; }
      set { executionLocation_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasExecutionLocation {
      get { return executionLocation_ != null; }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearExecutionLocation() {
      executionLocation_ = null;
    }

    public const int ShortcutFieldNumber = 8;
    private static readonly string ShortcutDefaultValue = "";
    private string shortcut_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Shortcut {
      get { return shortcut_ ?? ShortcutDefaultValue; }
      set { shortcut_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasShortcut {
      get { return shortcut_ != null; }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearShortcut() {
      shortcut_ = null;
    }

    public const int LineageFieldNumber = 9;
    /// <summary>
    /// Tag 74 is (9 &lt;&lt; 3) | 2. The codec uses SessionAuditProcess.Parser to build one element
    /// from each occurrence.
    /// </summary>
    private static readonly pb::FieldCodec<SessionAuditProcess> _repeated_lineage_codec
        = pb::FieldCodec.ForMessage(74, SessionAuditProcess.Parser);
    private readonly pbc::RepeatedField<SessionAuditProcess> lineage_ = new pbc::RepeatedField<SessionAuditProcess>();
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<SessionAuditProcess> Lineage {
      get { return lineage_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // The "as" cast yields null for objects of any other type, and the typed Equals then returns
      // false.
      return Equals(other as SessionAuditTarget);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(SessionAuditTarget other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Compares getter values, so an unset string and an explicit "" compare equal here. Strings
      // are compared ordinally.
      if (ResourceType != other.ResourceType) return false;
      if (ResolvedExe != other.ResolvedExe) return false;
      // List comparison checks the count and then each element in order, so the same entries in
      // another order are not equal.
      if (!arguments_.Equals(other.arguments_)) return false;
      if (ProcessId != other.ProcessId) return false;
      if (ArgumentCount != other.ArgumentCount) return false;
      if (ArgumentCharactersOmitted != other.ArgumentCharactersOmitted) return false;
      if (ExecutionLocation != other.ExecutionLocation) return false;
      if (Shortcut != other.Shortcut) return false;
      if (!lineage_.Equals(other.lineage_)) return false;
      // Unknown fields also take part. Two null sets count as equal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Starts at 1 and XORs in each present scalar field. The two lists are always mixed in, even
      // when empty.
      int hash = 1;
      if (HasResourceType) hash ^= ResourceType.GetHashCode();
      if (HasResolvedExe) hash ^= ResolvedExe.GetHashCode();
      hash ^= arguments_.GetHashCode();
      if (HasProcessId) hash ^= ProcessId.GetHashCode();
      if (HasArgumentCount) hash ^= ArgumentCount.GetHashCode();
      if (HasArgumentCharactersOmitted) hash ^= ArgumentCharactersOmitted.GetHashCode();
      if (HasExecutionLocation) hash ^= ExecutionLocation.GetHashCode();
      if (HasShortcut) hash ^= Shortcut.GetHashCode();
      hash ^= lineage_.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Produces the diagnostic JSON text from the descriptor; it is also what the debugger
      // display shows.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // WriteRawMessage calls back into InternalWriteTo through a WriteContext.
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Fields are written in ascending field-number order, and only when present. Tag 10 is (1 <<
      // 3) | 2, a length-delimited field 1.
      if (HasResourceType) {
        output.WriteRawTag(10);
        output.WriteString(ResourceType);
      }
      if (HasResolvedExe) {
        output.WriteRawTag(18);
        output.WriteString(ResolvedExe);
      }
      // An empty list writes no bytes at all.
      arguments_.WriteTo(ref output, _repeated_arguments_codec);
      if (HasProcessId) {
        // Tag 32 is (4 << 3) | 0, a varint field 4. Tags 40 and 48 follow the same pattern for
        // fields 5 and 6.
        output.WriteRawTag(32);
        output.WriteUInt32(ProcessId);
      }
      if (HasArgumentCount) {
        output.WriteRawTag(40);
        output.WriteUInt32(ArgumentCount);
      }
      if (HasArgumentCharactersOmitted) {
        output.WriteRawTag(48);
        output.WriteUInt32(ArgumentCharactersOmitted);
      }
      if (HasExecutionLocation) {
        output.WriteRawTag(58);
        output.WriteString(ExecutionLocation);
      }
      if (HasShortcut) {
        output.WriteRawTag(66);
        output.WriteString(Shortcut);
      }
      lineage_.WriteTo(ref output, _repeated_lineage_codec);
      // Unknown fields always come after every known field, whatever their position in the input.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Each branch must mirror the matching condition in InternalWriteTo. Every tag costs one
      // byte because all field numbers are below 16. For example, ResourceType "abc" adds 1 + (1 +
      // 3) = 5 bytes.
      int size = 0;
      if (HasResourceType) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ResourceType);
      }
      if (HasResolvedExe) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ResolvedExe);
      }
      size += arguments_.CalculateSize(_repeated_arguments_codec);
      if (HasProcessId) {
        // A ProcessId of 300 needs a two-byte varint, so it adds 1 + 2 = 3 bytes; values below 128
        // add 2.
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(ProcessId);
      }
      if (HasArgumentCount) {
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(ArgumentCount);
      }
      if (HasArgumentCharactersOmitted) {
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(ArgumentCharactersOmitted);
      }
      if (HasExecutionLocation) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ExecutionLocation);
      }
      if (HasShortcut) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Shortcut);
      }
      size += lineage_.CalculateSize(_repeated_lineage_codec);
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(SessionAuditTarget other) {
      // A null source leaves this message unchanged.
      if (other == null) {
        return;
      }
      // Only fields set on the source overwrite this message. Unset source fields leave the
      // current values alone.
      if (other.HasResourceType) {
        ResourceType = other.ResourceType;
      }
      if (other.HasResolvedExe) {
        ResolvedExe = other.ResolvedExe;
      }
      // Lists are appended, not replaced: Arguments ["a"] merged with ["b"] becomes ["a", "b"].
      arguments_.Add(other.arguments_);
      if (other.HasProcessId) {
        ProcessId = other.ProcessId;
      }
      if (other.HasArgumentCount) {
        ArgumentCount = other.ArgumentCount;
      }
      if (other.HasArgumentCharactersOmitted) {
        ArgumentCharactersOmitted = other.ArgumentCharactersOmitted;
      }
      if (other.HasExecutionLocation) {
        ExecutionLocation = other.ExecutionLocation;
      }
      if (other.HasShortcut) {
        Shortcut = other.Shortcut;
      }
      lineage_.Add(other.lineage_);
      // Unknown fields from both messages are combined into this message's set.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Adds to the existing contents rather than starting from a fresh message. Call Clone first,
      // or parse into a new instance, to avoid mixing data.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input or of the enclosing nested message, which ends
      // the loop.
      while ((tag = input.ReadTag()) != 0) {
        switch (tag) {
          // Any tag with no case lands here, including a known field number sent with another wire
          // type. For example, field 4 sent length-delimited has tag 34 rather than 32, so it is
          // kept as unknown.
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // If a scalar field appears more than once, the last value read wins.
            ResourceType = input.ReadString();
            break;
          }
          case 18: {
            ResolvedExe = input.ReadString();
            break;
          }
          case 26: {
            // Each occurrence appends its string, so repeated entries build up the list in input
            // order.
            arguments_.AddEntriesFrom(ref input, _repeated_arguments_codec);
            break;
          }
          case 32: {
            ProcessId = input.ReadUInt32();
            break;
          }
          case 40: {
            ArgumentCount = input.ReadUInt32();
            break;
          }
          case 48: {
            ArgumentCharactersOmitted = input.ReadUInt32();
            break;
          }
          case 58: {
            ExecutionLocation = input.ReadString();
            break;
          }
          case 66: {
            Shortcut = input.ReadString();
            break;
          }
          case 74: {
            // Each occurrence parses one nested SessionAuditProcess and appends it to Lineage.
            lineage_.AddEntriesFrom(ref input, _repeated_lineage_codec);
            break;
          }
        }
      }
    }
  }
}
namespace PelvaZa.SandboxControl.Protocol {
  /// <summary>
  /// Message with three fields: an unsigned process id tracked by presence bit 1, and two strings
  /// that use null for unset. SessionAuditTarget.Lineage holds entries of this type.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
  public sealed class SessionAuditProcess : pb::IMessage<SessionAuditProcess>, pb::IMessage, global::System.IEquatable<SessionAuditProcess>, pb::IDeepCloneable<SessionAuditProcess>, pb::IBufferMessage {
    private static readonly pb::MessageParser<SessionAuditProcess> _parser = new pb::MessageParser<SessionAuditProcess>(() => new SessionAuditProcess());
    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// Only bit 1 is used, and it marks ProcessId as set.
    /// </summary>
    private int _hasBits0;

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<SessionAuditProcess> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 59, the next entry after SessionAuditTarget in the descriptor's message list.
      get { return SandboxControlReflection.Descriptor.MessageTypes[59]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SessionAuditProcess() {
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SessionAuditProcess(SessionAuditProcess other) : this() {
      // Copies the presence bit and all three stored values. Unknown fields are cloned on the next
      // step, with null staying null.
      _hasBits0 = other._hasBits0;
      processId_ = other.processId_;
      executable_ = other.executable_;
      startedAt_ = other.startedAt_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SessionAuditProcess Clone() {
      return new SessionAuditProcess(this);
    }

    public const int ProcessIdFieldNumber = 1;
    private static readonly uint ProcessIdDefaultValue = 0;
    private uint processId_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint ProcessId {
      get { return HasProcessId ? processId_ : ProcessIdDefaultValue; }
      // Setting any value, including 0, turns on bit 1, so the field is then written.
      set { _hasBits0 |= 1; processId_ = value; }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasProcessId {
      get { return (_hasBits0 & 1) != 0; }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearProcessId() {
      _hasBits0 &= ~1;
    }

    public const int ExecutableFieldNumber = 2;
    private static readonly string ExecutableDefaultValue = "";
    private string executable_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Executable {
      get { return executable_ ?? ExecutableDefaultValue; }
      // A null value throws ArgumentNullException; use ClearExecutable to return to unset.
      set { executable_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasExecutable {
      // An explicitly set empty string counts as present and is serialised.
      get { return executable_ != null; }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearExecutable() {
      executable_ = null;
    }

    public const int StartedAtFieldNumber = 3;
    private static readonly string StartedAtDefaultValue = "";
    /// <summary>
    /// Held and sent exactly as given; nothing here parses or checks its contents.
    /// </summary>
    private string startedAt_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string StartedAt {
      get { return startedAt_ ?? StartedAtDefaultValue; }
      set { startedAt_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasStartedAt {
      get { return startedAt_ != null; }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearStartedAt() {
      startedAt_ = null;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as SessionAuditProcess);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(SessionAuditProcess other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Compares getter values, so an unset field and its explicit default compare equal.
      if (ProcessId != other.ProcessId) return false;
      if (Executable != other.Executable) return false;
      if (StartedAt != other.StartedAt) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Starts at 1 and XORs in only the present fields and any unknown fields.
      int hash = 1;
      if (HasProcessId) hash ^= ProcessId.GetHashCode();
      if (HasExecutable) hash ^= Executable.GetHashCode();
      if (HasStartedAt) hash ^= StartedAt.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 8 is (1 << 3) | 0, a varint; tags 18 and 26 are length-delimited fields 2 and 3.
      if (HasProcessId) {
        output.WriteRawTag(8);
        output.WriteUInt32(ProcessId);
      }
      if (HasExecutable) {
        output.WriteRawTag(18);
        output.WriteString(Executable);
      }
      if (HasStartedAt) {
        output.WriteRawTag(26);
        output.WriteString(StartedAt);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Mirrors InternalWriteTo branch by branch. ProcessId 5 and Executable "x" give (1 + 1) + (1
      // + 1 + 1) = 5 bytes.
      int size = 0;
      if (HasProcessId) {
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(ProcessId);
      }
      if (HasExecutable) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Executable);
      }
      if (HasStartedAt) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(StartedAt);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(SessionAuditProcess other) {
      // A null source is ignored. Only fields set on the source overwrite this message's values.
      if (other == null) {
        return;
      }
      if (other.HasProcessId) {
        ProcessId = other.ProcessId;
      }
      if (other.HasExecutable) {
        Executable = other.Executable;
      }
      if (other.HasStartedAt) {
        StartedAt = other.StartedAt;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // Runs until ReadTag returns 0 at the end of this message's bytes.
      while ((tag = input.ReadTag()) != 0) {
        switch (tag) {
          // Tags with no case, including known numbers with another wire type, are kept as unknown
          // fields.
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          // A repeated ProcessId in the input keeps the last value read and sets presence bit 1.
          case 8: {
            ProcessId = input.ReadUInt32();
            break;
          }
          case 18: {
            Executable = input.ReadString();
            break;
          }
          case 26: {
            StartedAt = input.ReadString();
            break;
          }
        }
      }
    }
  }
}
