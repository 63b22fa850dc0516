/*
 * Defines two protobuf messages for a sandbox folder move. The first is a plan summary with an
 * entry count, a copy directory, a root volume serial, root file id bytes and a relative path. The
 * second is a move response that holds a FolderOperation and one such summary. Field presence is
 * tracked in two ways: numeric fields use bits in `_hasBits0`, while string, bytes and submessage
 * fields use null. Writing emits only present fields, in field-number order, followed by any
 * preserved unknown fields. Parsing loops over wire tags and assigns each field through its
 * setter, so parsed fields are marked present.
 */
using pb = global::Google.Protobuf;
using pbr = global::Google.Protobuf.Reflection;
namespace PelvaZa.SandboxControl.Protocol {

  #region Messages
  [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
  public sealed class SandboxFolderApplyPlanSummary : pb::IMessage<SandboxFolderApplyPlanSummary>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser whose factory yields an empty instance that parsing then fills through
    /// InternalMergeFrom.
    /// </summary>
    private static readonly pb::MessageParser<SandboxFolderApplyPlanSummary> _parser = new pb::MessageParser<SandboxFolderApplyPlanSummary>(() => new SandboxFolderApplyPlanSummary());
    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// Bit 1 marks EntryCount as present and bit 2 marks RootVolumeSerial; the string and
    /// ByteString fields show presence by being non-null instead.
    /// </summary>
    private int _hasBits0;
    public static pb::MessageParser<SandboxFolderApplyPlanSummary> Parser { get { return _parser; } }

    public static pbr::MessageDescriptor Descriptor {
      // Looks up position 123 in the message list of SandboxControlReflection.Descriptor, so the
      // reflection metadata matches this class only while that position holds this message.
      get { return SandboxControlReflection.Descriptor.MessageTypes[123]; }
    }

    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    public SandboxFolderApplyPlanSummary() {
    }

    public SandboxFolderApplyPlanSummary(SandboxFolderApplyPlanSummary other) : this() {
      // Copying the bit mask carries over presence for both numeric fields. Strings and ByteString
      // are immutable, so sharing the references gives an independent copy.
      _hasBits0 = other._hasBits0;
      entryCount_ = other.entryCount_;
      copyDirectory_ = other.copyDirectory_;
      rootVolumeSerial_ = other.rootVolumeSerial_;
      rootFileId_ = other.rootFileId_;
      relativePath_ = other.relativePath_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    public SandboxFolderApplyPlanSummary Clone() {
      return new SandboxFolderApplyPlanSummary(this);
    }

    public const int EntryCountFieldNumber = 1;
    private static readonly uint EntryCountDefaultValue = 0;

    private uint entryCount_;
    public uint EntryCount {
      // The bit is checked before the field, so a cleared count reads as 0 even though
      // `entryCount_` still holds the old number.
      get { if ((_hasBits0 & 1) != 0) { return entryCount_; } else { return EntryCountDefaultValue; } }
      set {
        _hasBits0 |= 1;
        entryCount_ = value;
      }
    }
    public bool HasEntryCount {
      get { return (_hasBits0 & 1) != 0; }
    }
    public void ClearEntryCount() {
      // Only the presence bit is dropped; the stored value stays but is masked by the getter and
      // skipped when writing.
      _hasBits0 &= ~1;
    }

    public const int CopyDirectoryFieldNumber = 2;
    private static readonly string CopyDirectoryDefaultValue = "";

    private string copyDirectory_;
    public string CopyDirectory {
      get { return copyDirectory_ ?? CopyDirectoryDefaultValue; }
      set {
        // Null is rejected with an exception, so ClearCopyDirectory is the only way to unset the
        // field. Assigning "" still marks it present, so it is written as an empty string.
        copyDirectory_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    public bool HasCopyDirectory {
      get { return copyDirectory_ != null; }
    }
    public void ClearCopyDirectory() {
      copyDirectory_ = null;
    }

    public const int RootVolumeSerialFieldNumber = 3;
    private static readonly ulong RootVolumeSerialDefaultValue = 0UL;

    private ulong rootVolumeSerial_;
    public ulong RootVolumeSerial {
      get { if ((_hasBits0 & 2) != 0) { return rootVolumeSerial_; } else { return RootVolumeSerialDefaultValue; } }
      set {
        _hasBits0 |= 2;
        rootVolumeSerial_ = value;
      }
    }
    public bool HasRootVolumeSerial {
      get { return (_hasBits0 & 2) != 0; }
    }
    public void ClearRootVolumeSerial() {
      _hasBits0 &= ~2;
    }

    public const int RootFileIdFieldNumber = 4;
    private static readonly pb::ByteString RootFileIdDefaultValue = pb::ByteString.Empty;

    private pb::ByteString rootFileId_;
    public pb::ByteString RootFileId {
      // An unset value reads as ByteString.Empty, so callers never get null.
      get { return rootFileId_ ?? RootFileIdDefaultValue; }
      set {
        // As with the strings, null is refused here; ClearRootFileId is how the field is unset.
        rootFileId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    public bool HasRootFileId {
      get { return rootFileId_ != null; }
    }
    public void ClearRootFileId() {
      rootFileId_ = null;
    }

    public const int RelativePathFieldNumber = 5;
    private static readonly string RelativePathDefaultValue = "";

    private string relativePath_;
    public string RelativePath {
      get { return relativePath_ ?? RelativePathDefaultValue; }
      set {
        // Same rule as CopyDirectory: null throws and an empty string counts as present.
        relativePath_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    public bool HasRelativePath {
      get { return relativePath_ != null; }
    }
    public void ClearRelativePath() {
      relativePath_ = null;
    }

    public override bool Equals(object other) {
      return Equals(other as SandboxFolderApplyPlanSummary);
    }
    public bool Equals(SandboxFolderApplyPlanSummary other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Each comparison goes through the getters, so an unset field compares as its default value.
      // RootFileId is compared by byte content through ByteString's equality operator.
      if (EntryCount != other.EntryCount) return false;
      if (CopyDirectory != other.CopyDirectory) return false;
      if (RootVolumeSerial != other.RootVolumeSerial) return false;
      if (RootFileId != other.RootFileId) return false;
      if (RelativePath != other.RelativePath) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    public override int GetHashCode() {
      int hash = 1;
      // Only present fields feed the hash, each XORed into a seed of 1.
      if (HasEntryCount) hash ^= EntryCount.GetHashCode();
      if (HasCopyDirectory) hash ^= CopyDirectory.GetHashCode();
      if (HasRootVolumeSerial) hash ^= RootVolumeSerial.GetHashCode();
      if (HasRootFileId) hash ^= RootFileId.GetHashCode();
      if (HasRelativePath) hash ^= RelativePath.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (HasEntryCount) {
        // Each tag is the field number shifted left by 3, ORed with the wire type. Here 8 = 1<<3 |
        // 0 (varint); likewise 18 = 2<<3 | 2 (length-delimited), 24 = 3<<3 | 0, 34 = 4<<3 | 2 and
        // 42 = 5<<3 | 2.
        output.WriteRawTag(8);
        output.WriteUInt32(EntryCount);
      }
      if (HasCopyDirectory) {
        output.WriteRawTag(18);
        output.WriteString(CopyDirectory);
      }
      if (HasRootVolumeSerial) {
        output.WriteRawTag(24);
        output.WriteUInt64(RootVolumeSerial);
      }
      if (HasRootFileId) {
        output.WriteRawTag(34);
        output.WriteBytes(RootFileId);
      }
      if (HasRelativePath) {
        output.WriteRawTag(42);
        output.WriteString(RelativePath);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    public int CalculateSize() {
      int size = 0;
      if (HasEntryCount) {
        // The 1 is the tag byte, since every field number here fits in a single tag byte. For
        // example, EntryCount = 300 is a 2-byte varint, so it adds 3 bytes.
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(EntryCount);
      }
      if (HasCopyDirectory) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(CopyDirectory);
      }
      if (HasRootVolumeSerial) {
        size += 1 + pb::CodedOutputStream.ComputeUInt64Size(RootVolumeSerial);
      }
      if (HasRootFileId) {
        // ComputeBytesSize counts the length prefix plus the content; a 16-byte id adds 1 + 1 + 16
        // = 18.
        size += 1 + pb::CodedOutputStream.ComputeBytesSize(RootFileId);
      }
      if (HasRelativePath) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(RelativePath);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    public void MergeFrom(SandboxFolderApplyPlanSummary other) {
      if (other == null) {
        return;
      }
      // Only fields present in `other` overwrite this message, so fields set only here survive the
      // merge.
      if (other.HasEntryCount) {
        EntryCount = other.EntryCount;
      }
      if (other.HasCopyDirectory) {
        CopyDirectory = other.CopyDirectory;
      }
      if (other.HasRootVolumeSerial) {
        RootVolumeSerial = other.RootVolumeSerial;
      }
      if (other.HasRootFileId) {
        RootFileId = other.RootFileId;
      }
      if (other.HasRelativePath) {
        RelativePath = other.RelativePath;
      }
      // Unknown fields from both messages are combined rather than replaced.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag yields 0 at the end of the input or at the end of the current length-limited
      // message, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            // Any tag not matched below goes to the unknown set and is written back out on
            // serialization. This includes a known field number with an unexpected wire type, such
            // as tag 10 (field 1 as length-delimited).
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            EntryCount = input.ReadUInt32();
            break;
          }
          case 18: {
            CopyDirectory = input.ReadString();
            break;
          }
          case 24: {
            RootVolumeSerial = input.ReadUInt64();
            break;
          }
          case 34: {
            RootFileId = input.ReadBytes();
            break;
          }
          case 42: {
            RelativePath = input.ReadString();
            break;
          }
        }
      }
    }

  }

  [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
  public sealed class SandboxFolderMoveResponse : pb::IMessage<SandboxFolderMoveResponse>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Parser for the response, created the same way as the summary's parser.
    /// </summary>
    private static readonly pb::MessageParser<SandboxFolderMoveResponse> _parser = new pb::MessageParser<SandboxFolderMoveResponse>(() => new SandboxFolderMoveResponse());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<SandboxFolderMoveResponse> Parser { get { return _parser; } }

    public static pbr::MessageDescriptor Descriptor {
      // Depends on the response sitting at position 124 of the same descriptor list.
      get { return SandboxControlReflection.Descriptor.MessageTypes[124]; }
    }

    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    public SandboxFolderMoveResponse() {
    }

    public SandboxFolderMoveResponse(SandboxFolderMoveResponse other) : this() {
      // Submessages are deep-cloned, so later edits to the copy's Operation or Plan do not reach
      // the source.
      operation_ = other.operation_ != null ? other.operation_.Clone() : null;
      plan_ = other.plan_ != null ? other.plan_.Clone() : null;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    public SandboxFolderMoveResponse Clone() {
      return new SandboxFolderMoveResponse(this);
    }

    public const int OperationFieldNumber = 1;
    private FolderOperation operation_;
    /// <summary>
    /// There is no presence bit for this field; null means the operation is absent, and assigning
    /// null clears it.
    /// </summary>
    public FolderOperation Operation {
      get { return operation_; }
      set {
        operation_ = value;
      }
    }

    public const int PlanFieldNumber = 2;
    private SandboxFolderApplyPlanSummary plan_;
    public SandboxFolderApplyPlanSummary Plan {
      get { return plan_; }
      set {
        plan_ = value;
      }
    }

    public override bool Equals(object other) {
      return Equals(other as SandboxFolderMoveResponse);
    }
    public bool Equals(SandboxFolderMoveResponse other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // object.Equals treats two nulls as equal and a single null as unequal, and otherwise calls
      // the submessage's own Equals.
      if (!object.Equals(Operation, other.Operation)) return false;
      if (!object.Equals(Plan, other.Plan)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    public override int GetHashCode() {
      int hash = 1;
      // The null checks keep absent submessages out of the hash.
      if (operation_ != null) hash ^= Operation.GetHashCode();
      if (plan_ != null) hash ^= Plan.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (operation_ != null) {
        // Tag 10 is field 1 as length-delimited. WriteMessage writes the submessage's size and
        // then its body, so the nested CalculateSize must agree with what its InternalWriteTo
        // emits.
        output.WriteRawTag(10);
        output.WriteMessage(Operation);
      }
      if (plan_ != null) {
        output.WriteRawTag(18);
        output.WriteMessage(Plan);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    public int CalculateSize() {
      int size = 0;
      if (operation_ != null) {
        // ComputeMessageSize covers the length prefix as well as the nested body, and the 1 is the
        // tag byte.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Operation);
      }
      if (plan_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Plan);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    public void MergeFrom(SandboxFolderMoveResponse other) {
      if (other == null) {
        return;
      }
      if (other.operation_ != null) {
        // The incoming operation is merged into the existing one field by field instead of
        // replacing it. A new instance is allocated only when none exists yet.
        if (operation_ == null) {
          Operation = new FolderOperation();
        }
        Operation.MergeFrom(other.Operation);
      }
      if (other.plan_ != null) {
        if (plan_ == null) {
          Plan = new SandboxFolderApplyPlanSummary();
        }
        Plan.MergeFrom(other.Plan);
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // When field 1 appears more than once on the wire, every occurrence merges into the
            // same FolderOperation. Fields from a later occurrence override earlier ones, and
            // fields they omit are kept.
            if (operation_ == null) {
              Operation = new FolderOperation();
            }
            input.ReadMessage(Operation);
            break;
          }
          case 18: {
            // Field 2 follows the same merge-into-existing rule, so a repeated Plan combines
            // through SandboxFolderApplyPlanSummary's own parse loop.
            if (plan_ == null) {
              Plan = new SandboxFolderApplyPlanSummary();
            }
            input.ReadMessage(Plan);
            break;
          }
        }
      }
    }

  }

  #endregion

}
