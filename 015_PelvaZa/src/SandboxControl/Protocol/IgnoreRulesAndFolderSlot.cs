/*
 * Defines two protobuf messages for the sandbox control protocol. IgnoreRules holds two repeated
 * string lists. FolderSlot holds five optional strings, an optional bool and an optional nested
 * IgnoreRules. Each message writes itself through WriteTo, which routes through the stream into
 * InternalWriteTo, and reads through MergeFrom(CodedInputStream), which reaches InternalMergeFrom
 * and consumes tags until tag 0. Unrecognized tags are kept in an unknown-field set and written
 * back out after the known fields. FolderSlot tracks presence per field, and only fields that are
 * set are written, sized and merged; CalculateSize must match InternalWriteTo byte for byte.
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
  public sealed partial class IgnoreRules : pb::IMessage<IgnoreRules>
      , pb::IBufferMessage
  {
    /// <summary>
    /// One static parser is shared by every parse of this type; its factory creates an empty
    /// IgnoreRules for each message read.
    /// </summary>
    private static readonly pb::MessageParser<IgnoreRules> _parser = new pb::MessageParser<IgnoreRules>(() => new IgnoreRules());
    /// <summary>
    /// Holds fields whose tags this type does not recognize. It stays null until one is read or
    /// merged, which is why every use checks for null first.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<IgnoreRules> Parser { get { return _parser; } }

    /// <summary>Field number for the "local" field.</summary>
    public const int LocalFieldNumber = 1;
    /// <summary>
    /// Tag 10 is field 1 shifted left by 3, ORed with wire type 2 (length-delimited), so each entry
    /// goes out as its own tagged, length-prefixed string.
    /// </summary>
    private static readonly pb::FieldCodec<string> _repeated_local_codec
        = pb::FieldCodec.ForString(10);
    /// <summary>
    /// The list has no setter; callers change its contents in place, and only the copy constructor
    /// swaps in a different instance.
    /// </summary>
    private readonly pbc::RepeatedField<string> local_ = new pbc::RepeatedField<string>();
    public pbc::RepeatedField<string> Local {
      get { return local_; }
    }

    /// <summary>Field number for the "exclude" field.</summary>
    public const int ExcludeFieldNumber = 2;
    /// <summary>
    /// Tag 18 is field 2 shifted left by 3, ORed with wire type 2, so exclude entries are framed
    /// the same way as local entries.
    /// </summary>
    private static readonly pb::FieldCodec<string> _repeated_exclude_codec
        = pb::FieldCodec.ForString(18);
    private readonly pbc::RepeatedField<string> exclude_ = new pbc::RepeatedField<string>();
    public pbc::RepeatedField<string> Exclude {
      get { return exclude_; }
    }

    public static pbr::MessageDescriptor Descriptor {
      // Index 103 must match this message's position in SandboxControlReflection's file
      // descriptor, or reflection and JSON formatting would describe the wrong message.
      get { return global::PelvaZa.SandboxControl.Protocol.SandboxControlReflection.Descriptor.MessageTypes[103]; }
    }

    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public IgnoreRules() {
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public IgnoreRules(IgnoreRules other) : this() {
      // Cloning the lists means adding to or removing from the copy leaves the original's entries
      // unchanged.
      local_ = other.local_.Clone();
      exclude_ = other.exclude_.Clone();
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public IgnoreRules Clone() {
      return new IgnoreRules(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override bool Equals(object other) {
      return Equals(other as IgnoreRules);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Equals(IgnoreRules other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Lists compare element by element in order, so ["a","b"] and ["b","a"] are unequal.
      if(!local_.Equals(other.local_)) return false;
      if(!exclude_.Equals(other.exclude_)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override int GetHashCode() {
      // The hash starts at 1 and XORs in each part, so it is stable for equal contents.
      int hash = 1;
      hash ^= local_.GetHashCode();
      hash ^= exclude_.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void WriteTo(pb::CodedOutputStream output) {
      // WriteRawMessage calls back into InternalWriteTo through the IBufferMessage interface.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Writes all field 1 entries, then all field 2 entries, then unknown fields; an empty list
      // contributes no bytes.
      local_.WriteTo(ref output, _repeated_local_codec);
      exclude_.WriteTo(ref output, _repeated_exclude_codec);
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int CalculateSize() {
      int size = 0;
      // Each entry costs a one-byte tag, a length prefix and the UTF-8 bytes. For example, Local =
      // ["ab"] gives 1 + 1 + 2 = 4 bytes.
      size += local_.CalculateSize(_repeated_local_codec);
      size += exclude_.CalculateSize(_repeated_exclude_codec);
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(IgnoreRules other) {
      if (other == null) {
        return;
      }
      // Merging appends the other message's entries rather than replacing them, so merging the
      // same message twice duplicates every entry.
      local_.Add(other.local_);
      exclude_.Add(other.exclude_);
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag yields 0 at the end of this message's input, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            // Unrecognized tags are stored, not dropped, so a later WriteTo emits them again.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Entries are appended, so several occurrences of tag 10 in the input all land in
            // Local in arrival order.
            local_.AddEntriesFrom(ref input, _repeated_local_codec);
            break;
          }
          case 18: {
            exclude_.AddEntriesFrom(ref input, _repeated_exclude_codec);
            break;
          }
        }
      }
    }

  }

  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class FolderSlot : pb::IMessage<FolderSlot>
      , pb::IBufferMessage
  {
    private static readonly pb::MessageParser<FolderSlot> _parser = new pb::MessageParser<FolderSlot>(() => new FolderSlot());
    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// Bit 0 records whether UseGitignore was set, since a bool field has no null value to mark
    /// absence.
    /// </summary>
    private int _hasBits0;
    public static pb::MessageParser<FolderSlot> Parser { get { return _parser; } }

    /// <summary>Field number for the "slot_id" field.</summary>
    public const int SlotIdFieldNumber = 1;
    /// <summary>
    /// Returned by the getter when the field is unset, so SlotId never yields null.
    /// </summary>
    private readonly static string SlotIdDefaultValue = "";

    private string slotId_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string SlotId {
      get { return slotId_ ?? SlotIdDefaultValue; }
      set {
        // Null is rejected; use ClearSlotId to unset. Assigning "" still marks the field present,
        // so it is written as an empty string.
        slotId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "slot_id" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasSlotId {
      // For string fields, presence is exactly whether the backing field is non-null.
      get { return slotId_ != null; }
    }
    /// <summary>Clears the value of the "slot_id" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearSlotId() {
      slotId_ = null;
    }

    /// <summary>Field number for the "name" field.</summary>
    public const int NameFieldNumber = 2;
    private readonly static string NameDefaultValue = "";

    private string name_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string Name {
      get { return name_ ?? NameDefaultValue; }
      set {
        name_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "name" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasName {
      get { return name_ != null; }
    }
    /// <summary>Clears the value of the "name" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearName() {
      name_ = null;
    }

    /// <summary>Field number for the "root" field.</summary>
    public const int RootFieldNumber = 3;
    private readonly static string RootDefaultValue = "";

    private string root_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string Root {
      get { return root_ ?? RootDefaultValue; }
      set {
        root_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "root" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasRoot {
      get { return root_ != null; }
    }
    /// <summary>Clears the value of the "root" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearRoot() {
      root_ = null;
    }

    /// <summary>Field number for the "relative_path" field.</summary>
    public const int RelativePathFieldNumber = 4;
    private readonly static string RelativePathDefaultValue = "";

    private string relativePath_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string RelativePath {
      get { return relativePath_ ?? RelativePathDefaultValue; }
      set {
        relativePath_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "relative_path" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasRelativePath {
      get { return relativePath_ != null; }
    }
    /// <summary>Clears the value of the "relative_path" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearRelativePath() {
      relativePath_ = null;
    }

    /// <summary>Field number for the "apply_back" field.</summary>
    public const int ApplyBackFieldNumber = 5;
    private readonly static string ApplyBackDefaultValue = "";

    private string applyBack_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string ApplyBack {
      get { return applyBack_ ?? ApplyBackDefaultValue; }
      set {
        applyBack_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "apply_back" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasApplyBack {
      get { return applyBack_ != null; }
    }
    /// <summary>Clears the value of the "apply_back" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearApplyBack() {
      applyBack_ = null;
    }

    /// <summary>Field number for the "use_gitignore" field.</summary>
    public const int UseGitignoreFieldNumber = 6;
    private readonly static bool UseGitignoreDefaultValue = false;

    private bool useGitignore_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool UseGitignore {
      // When bit 0 is clear this returns false, even if useGitignore_ still holds true from before
      // a ClearUseGitignore call.
      get { if ((_hasBits0 & 1) != 0) { return useGitignore_; } else { return UseGitignoreDefaultValue; } }
      set {
        // Assigning false still sets the presence bit, so the field is written with tag 48 and
        // value 0.
        _hasBits0 |= 1;
        useGitignore_ = value;
      }
    }
    /// <summary>Gets whether the "use_gitignore" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasUseGitignore {
      get { return (_hasBits0 & 1) != 0; }
    }
    /// <summary>Clears the value of the "use_gitignore" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearUseGitignore() {
      // Only the presence bit is cleared; the stale value in useGitignore_ stays but is hidden by
      // the getter.
      _hasBits0 &= ~1;
    }

    /// <summary>Field number for the "ignore_rules" field.</summary>
    public const int IgnoreRulesFieldNumber = 7;
    /// <summary>
    /// The nested message has no presence bit: null means absent, and the setter accepts null to
    /// clear it.
    /// </summary>
    private global::PelvaZa.SandboxControl.Protocol.IgnoreRules ignoreRules_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.IgnoreRules IgnoreRules {
      get { return ignoreRules_; }
      set {
        ignoreRules_ = value;
      }
    }

    public static pbr::MessageDescriptor Descriptor {
      // Index 104 must match this message's position in the reflection descriptor, right after
      // IgnoreRules at 103.
      get { return global::PelvaZa.SandboxControl.Protocol.SandboxControlReflection.Descriptor.MessageTypes[104]; }
    }

    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public FolderSlot() {
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public FolderSlot(FolderSlot other) : this() {
      // The presence bits are copied with the values so an unset UseGitignore stays unset in the
      // clone.
      _hasBits0 = other._hasBits0;
      slotId_ = other.slotId_;
      name_ = other.name_;
      root_ = other.root_;
      relativePath_ = other.relativePath_;
      applyBack_ = other.applyBack_;
      useGitignore_ = other.useGitignore_;
      // The nested rules are deep-copied, so editing the clone's lists does not touch the
      // original's.
      ignoreRules_ = other.ignoreRules_ != null ? other.ignoreRules_.Clone() : null;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public FolderSlot Clone() {
      return new FolderSlot(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override bool Equals(object other) {
      return Equals(other as FolderSlot);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Equals(FolderSlot other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Strings compare through their getters, so an unset field and a field set to "" compare
      // equal here.
      if (SlotId != other.SlotId) return false;
      if (Name != other.Name) return false;
      if (Root != other.Root) return false;
      if (RelativePath != other.RelativePath) return false;
      if (ApplyBack != other.ApplyBack) return false;
      if (UseGitignore != other.UseGitignore) return false;
      // object.Equals covers the case where one or both sides are null, then defers to
      // IgnoreRules.Equals.
      if (!object.Equals(IgnoreRules, other.IgnoreRules)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override int GetHashCode() {
      int hash = 1;
      if (HasSlotId) hash ^= SlotId.GetHashCode();
      if (HasName) hash ^= Name.GetHashCode();
      if (HasRoot) hash ^= Root.GetHashCode();
      if (HasRelativePath) hash ^= RelativePath.GetHashCode();
      if (HasApplyBack) hash ^= ApplyBack.GetHashCode();
      if (HasUseGitignore) hash ^= UseGitignore.GetHashCode();
      if (ignoreRules_ != null) hash ^= IgnoreRules.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Only present fields are written, in field-number order. Each tag is the field number
      // shifted left by 3 ORed with the wire type; for example, Root is 3 shifted left by 3, ORed
      // with 2, giving 26.
      if (HasSlotId) {
        output.WriteRawTag(10);
        output.WriteString(SlotId);
      }
      if (HasName) {
        output.WriteRawTag(18);
        output.WriteString(Name);
      }
      if (HasRoot) {
        output.WriteRawTag(26);
        output.WriteString(Root);
      }
      if (HasRelativePath) {
        output.WriteRawTag(34);
        output.WriteString(RelativePath);
      }
      if (HasApplyBack) {
        output.WriteRawTag(42);
        output.WriteString(ApplyBack);
      }
      if (HasUseGitignore) {
        // Tag 48 is field 6 shifted left by 3 with wire type 0 (varint), followed by a single 0 or
        // 1 byte.
        output.WriteRawTag(48);
        output.WriteBool(UseGitignore);
      }
      if (ignoreRules_ != null) {
        // Tag 58 is field 7 with wire type 2; WriteMessage writes the nested message's length and
        // then its bytes.
        output.WriteRawTag(58);
        output.WriteMessage(IgnoreRules);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int CalculateSize() {
      int size = 0;
      if (HasSlotId) {
        // Every tag in this message is below 128, so each costs one byte. ComputeStringSize counts
        // the length prefix plus the UTF-8 bytes, so SlotId "abc" adds 1 + 1 + 3 = 5.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(SlotId);
      }
      if (HasName) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Name);
      }
      if (HasRoot) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Root);
      }
      if (HasRelativePath) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(RelativePath);
      }
      if (HasApplyBack) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ApplyBack);
      }
      if (HasUseGitignore) {
        // One tag byte plus one varint byte, which is all a bool ever needs.
        size += 1 + 1;
      }
      if (ignoreRules_ != null) {
        // ComputeMessageSize adds the length prefix to the nested CalculateSize, matching what
        // WriteMessage emits.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(IgnoreRules);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(FolderSlot other) {
      if (other == null) {
        return;
      }
      // Only fields set on the other message overwrite this one; unset fields keep their current
      // values.
      if (other.HasSlotId) {
        SlotId = other.SlotId;
      }
      if (other.HasName) {
        Name = other.Name;
      }
      if (other.HasRoot) {
        Root = other.Root;
      }
      if (other.HasRelativePath) {
        RelativePath = other.RelativePath;
      }
      if (other.HasApplyBack) {
        ApplyBack = other.ApplyBack;
      }
      if (other.HasUseGitignore) {
        UseGitignore = other.UseGitignore;
      }
      // The nested rules are merged field by field, not replaced, so their lists append. An empty
      // instance is created first so this message never shares the other's object.
      if (other.ignoreRules_ != null) {
        if (ignoreRules_ == null) {
          IgnoreRules = new global::PelvaZa.SandboxControl.Protocol.IgnoreRules();
        }
        IgnoreRules.MergeFrom(other.IgnoreRules);
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // For singular fields the last occurrence in the input wins, because each read simply
            // overwrites.
            SlotId = input.ReadString();
            break;
          }
          case 18: {
            Name = input.ReadString();
            break;
          }
          case 26: {
            Root = input.ReadString();
            break;
          }
          case 34: {
            RelativePath = input.ReadString();
            break;
          }
          case 42: {
            ApplyBack = input.ReadString();
            break;
          }
          case 48: {
            UseGitignore = input.ReadBool();
            break;
          }
          case 58: {
            // Repeated occurrences of tag 58 merge into the same IgnoreRules instance rather than
            // replacing it.
            if (ignoreRules_ == null) {
              IgnoreRules = new global::PelvaZa.SandboxControl.Protocol.IgnoreRules();
            }
            input.ReadMessage(IgnoreRules);
            break;
          }
        }
      }
    }

  }

  #endregion

}

#endregion Designer generated code
