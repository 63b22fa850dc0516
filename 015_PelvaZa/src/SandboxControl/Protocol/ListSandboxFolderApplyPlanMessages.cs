/*
 * Defines three protobuf messages: a request with an operation id and a cursor, a response with
 * repeated plan entries, a next cursor and two optional sub-messages, and a per-step report with
 * an ordinal, outcome text and a Win32 error value. Optional scalars track presence in one of two
 * ways: strings use null, and uints use a bit in _hasBits0. An unset field therefore reads as its
 * default but is left off the wire. Writing goes WriteTo, then WriteRawMessage, then
 * InternalWriteTo, and parsing goes MergeFrom(CodedInputStream), then ReadRawMessage, then
 * InternalMergeFrom, which switches on the tag. CalculateSize has to predict exactly the bytes
 * InternalWriteTo emits, and any tag that isn't recognised is kept in _unknownFields and written
 * back out.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;

namespace PelvaZa.SandboxControl.Protocol
{
/// <summary>
/// Request message holding an operation id string and a uint cursor; both are optional and carry
/// explicit presence, so "set to the default" and "not set" are distinct states on the wire.
/// </summary>
[System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
public sealed class ListSandboxFolderApplyPlanRequest : pb::IMessage<ListSandboxFolderApplyPlanRequest>, pb::IMessage, global::System.IEquatable<ListSandboxFolderApplyPlanRequest>, pb::IDeepCloneable<ListSandboxFolderApplyPlanRequest>, pb::IBufferMessage
{
    /// <summary>
    /// One shared parser whose factory builds a fresh empty instance, so each ParseFrom call
    /// produces a new message rather than reusing one.
    /// </summary>
    private static readonly pb::MessageParser<ListSandboxFolderApplyPlanRequest> _parser = new pb::MessageParser<ListSandboxFolderApplyPlanRequest>(() => new ListSandboxFolderApplyPlanRequest());
    /// <summary>
    /// Null until an unrecognised tag is read or merged in; Equals, GetHashCode, CalculateSize and
    /// InternalWriteTo all treat null as "no unknown fields".
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// Bit value 1 marks Cursor as present; OperationId does not use this field because its
    /// presence is the non-null state of operationId_.
    /// </summary>
    private int _hasBits0;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<ListSandboxFolderApplyPlanRequest> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // The index picks this message's descriptor out of SandboxControlReflection's message list,
      // so it has to stay aligned with that list's order or reflection and JSON formatting would
      // describe the wrong type.
      get { return global::PelvaZa.SandboxControl.Protocol.SandboxControlReflection.Descriptor.MessageTypes[126]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ListSandboxFolderApplyPlanRequest() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ListSandboxFolderApplyPlanRequest(ListSandboxFolderApplyPlanRequest other) : this() {
      // Presence bits are copied together with the values so HasCursor matches on the copy; the
      // unknown-field set is cloned so the two instances share no mutable state.
      _hasBits0 = other._hasBits0;
      operationId_ = other.operationId_;
      cursor_ = other.cursor_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ListSandboxFolderApplyPlanRequest Clone() {
      return new ListSandboxFolderApplyPlanRequest(this);
    }

    /// <summary>Field number for the "operation_id" field.</summary>
    public const int OperationIdFieldNumber = 1;
    /// <summary>
    /// Returned by the getter while the field is unset; it is never stored in operationId_, which
    /// keeps HasOperationId false.
    /// </summary>
    private readonly static string OperationIdDefaultValue = "";

    private string operationId_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string OperationId {
      get { return operationId_ ?? OperationIdDefaultValue; }
      set {
        // CheckNotNull throws on null, so assigning null cannot unset the field; only
        // ClearOperationId does that, and assigning "" still counts as present and is serialized.
        operationId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "operation_id" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasOperationId {
      // Presence is "reference is non-null", so an explicitly assigned empty string reports true
      // here.
      get { return operationId_ != null; }
    }
    /// <summary>Clears the value of the "operation_id" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearOperationId() {
      operationId_ = null;
    }

    /// <summary>Field number for the "cursor" field.</summary>
    public const int CursorFieldNumber = 2;
    private readonly static uint CursorDefaultValue = 0;

    private uint cursor_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint Cursor {
      // Reads through the presence bit, so after ClearCursor the getter returns 0 even though
      // cursor_ may still hold the old number.
      get { if ((_hasBits0 & 1) != 0) { return cursor_; } else { return CursorDefaultValue; } }
      set {
        // Setting the bit on every assignment means Cursor = 0 is still marked present and written
        // as tag 16 followed by a zero varint.
        _hasBits0 |= 1;
        cursor_ = value;
      }
    }
    /// <summary>Gets whether the "cursor" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasCursor {
      get { return (_hasBits0 & 1) != 0; }
    }
    /// <summary>Clears the value of the "cursor" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearCursor() {
      // Only the bit is cleared; cursor_ keeps its stale value, which the getter hides.
      _hasBits0 &= ~1;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // The as-cast turns any other type into null, which the typed overload then reports as not
      // equal.
      return Equals(other as ListSandboxFolderApplyPlanRequest);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(ListSandboxFolderApplyPlanRequest other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Compares through the getters, so an unset field and one explicitly set to its default
      // compare equal here, e.g. no cursor versus Cursor = 0, although HasCursor differs and only
      // the latter is serialized.
      if (OperationId != other.OperationId) return false;
      if (Cursor != other.Cursor) return false;
      // Static object.Equals treats two null unknown-field sets as equal and a null set against a
      // non-null one as different.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // Only fields marked present contribute to the hash, XORed onto a starting value of 1.
      if (HasOperationId) hash ^= OperationId.GetHashCode();
      if (HasCursor) hash ^= Cursor.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Produces the diagnostic JSON form, which the DebuggerDisplay attribute on the class also
      // shows.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // WriteRawMessage calls back into InternalWriteTo through IBufferMessage, which is where the
      // actual field encoding happens.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (HasOperationId) {
        // Tag 10 is (field 1 << 3) | wire type 2, the length-delimited type used for strings.
        output.WriteRawTag(10);
        output.WriteString(OperationId);
      }
      if (HasCursor) {
        // Tag 16 is (field 2 << 3) | wire type 0, a varint.
        output.WriteRawTag(16);
        output.WriteUInt32(Cursor);
      }
      if (_unknownFields != null) {
        // Unknown fields are written after the known ones, so data this type cannot interpret
        // survives a parse-and-write round trip.
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Must match InternalWriteTo byte for byte. Each "1 +" is the one-byte tag, since field
      // numbers up to 15 with any wire type fit in one varint byte; e.g. OperationId "abc" costs 1
      // + (1 length byte + 3) = 5 bytes.
      int size = 0;
      if (HasOperationId) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(OperationId);
      }
      if (HasCursor) {
        // ComputeUInt32Size counts 7 payload bits per varint byte, so Cursor 300 takes 2 bytes and
        // the field 3 in total.
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(Cursor);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(ListSandboxFolderApplyPlanRequest other) {
      // Merging null is a no-op rather than an error.
      if (other == null) {
        return;
      }
      // Only fields present on the other message overwrite this one; absent fields leave the
      // current values and presence untouched.
      if (other.HasOperationId) {
        OperationId = other.OperationId;
      }
      if (other.HasCursor) {
        Cursor = other.Cursor;
      }
      // Unknown fields from both messages are combined rather than replaced.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Parsing merges into whatever this instance already holds; it does not reset fields first,
      // so parse into a new instance for a clean result.
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of input or at the end of the current nested message's limit,
      // which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            // Any tag without a case lands here, including a known field sent with another wire
            // type: field 2 as length-delimited has tag 18, not 16, so it is kept as unknown
            // instead of setting Cursor.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // If the tag occurs more than once, each read overwrites the last, so the final
            // occurrence wins.
            OperationId = input.ReadString();
            break;
          }
          case 16: {
            Cursor = input.ReadUInt32();
            break;
          }
        }
      }
    }
}

/// <summary>
/// Response message with repeated plan entries, an optional next cursor, and optional Operation and
/// Plan sub-messages whose presence is a non-null reference.
/// </summary>
[global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
public sealed class ListSandboxFolderApplyPlanResponse : pb::IMessage<ListSandboxFolderApplyPlanResponse>, pb::IMessage, global::System.IEquatable<ListSandboxFolderApplyPlanResponse>, pb::IDeepCloneable<ListSandboxFolderApplyPlanResponse>, pb::IBufferMessage
{
    private static readonly pb::MessageParser<ListSandboxFolderApplyPlanResponse> _parser = new pb::MessageParser<ListSandboxFolderApplyPlanResponse>(() => new ListSandboxFolderApplyPlanResponse());
    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// Bit value 1 marks NextCursor as present; the sub-messages use null for absence and the
    /// repeated field has no presence at all.
    /// </summary>
    private int _hasBits0;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<ListSandboxFolderApplyPlanResponse> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Same indexing scheme as the request's descriptor, selecting the next entry in
      // SandboxControlReflection's message list.
      get { return global::PelvaZa.SandboxControl.Protocol.SandboxControlReflection.Descriptor.MessageTypes[127]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ListSandboxFolderApplyPlanResponse() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ListSandboxFolderApplyPlanResponse(ListSandboxFolderApplyPlanResponse other) : this() {
      _hasBits0 = other._hasBits0;
      // RepeatedField.Clone deep-clones message elements, so editing an entry on the copy does not
      // touch the original.
      entries_ = other.entries_.Clone();
      nextCursor_ = other.nextCursor_;
      // Sub-messages are cloned rather than shared; a null reference stays null, preserving
      // absence.
      operation_ = other.operation_ != null ? other.operation_.Clone() : null;
      plan_ = other.plan_ != null ? other.plan_.Clone() : null;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ListSandboxFolderApplyPlanResponse Clone() {
      return new ListSandboxFolderApplyPlanResponse(this);
    }

    /// <summary>Field number for the "entries" field.</summary>
    public const int EntriesFieldNumber = 1;
    /// <summary>
    /// Each entry is written under tag 10 (field 1, length-delimited) as its own record, and the
    /// codec's parser reads it back as a SandboxFolderApplyPlanEntry.
    /// </summary>
    private static readonly pb::FieldCodec<global::PelvaZa.SandboxControl.Protocol.SandboxFolderApplyPlanEntry> _repeated_entries_codec
        = pb::FieldCodec.ForMessage(10, global::PelvaZa.SandboxControl.Protocol.SandboxFolderApplyPlanEntry.Parser);
    /// <summary>
    /// Readonly and never null; there is no setter, so callers change the list in place through
    /// Entries.
    /// </summary>
    private readonly pbc::RepeatedField<global::PelvaZa.SandboxControl.Protocol.SandboxFolderApplyPlanEntry> entries_ = new pbc::RepeatedField<global::PelvaZa.SandboxControl.Protocol.SandboxFolderApplyPlanEntry>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<global::PelvaZa.SandboxControl.Protocol.SandboxFolderApplyPlanEntry> Entries {
      get { return entries_; }
    }

    /// <summary>Field number for the "next_cursor" field.</summary>
    public const int NextCursorFieldNumber = 2;
    private readonly static uint NextCursorDefaultValue = 0;

    private uint nextCursor_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint NextCursor {
      // As with Cursor on the request, the value reads as 0 whenever bit 1 is clear.
      get { if ((_hasBits0 & 1) != 0) { return nextCursor_; } else { return NextCursorDefaultValue; } }
      set {
        _hasBits0 |= 1;
        nextCursor_ = value;
      }
    }
    /// <summary>Gets whether the "next_cursor" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasNextCursor {
      get { return (_hasBits0 & 1) != 0; }
    }
    /// <summary>Clears the value of the "next_cursor" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearNextCursor() {
      // Clears presence only; nextCursor_ keeps its old value behind the getter.
      _hasBits0 &= ~1;
    }

    /// <summary>Field number for the "operation" field.</summary>
    public const int OperationFieldNumber = 3;
    /// <summary>
    /// Null means absent; there is no HasOperation, so callers test the property against null.
    /// </summary>
    private global::PelvaZa.SandboxControl.Protocol.FolderOperation operation_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::PelvaZa.SandboxControl.Protocol.FolderOperation Operation {
      get { return operation_; }
      set {
        // The setter accepts null, which is how the field is cleared.
        operation_ = value;
      }
    }

    /// <summary>Field number for the "plan" field.</summary>
    public const int PlanFieldNumber = 4;
    private global::PelvaZa.SandboxControl.Protocol.SandboxFolderApplyPlanSummary plan_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::PelvaZa.SandboxControl.Protocol.SandboxFolderApplyPlanSummary Plan {
      get { return plan_; }
      set {
        plan_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as ListSandboxFolderApplyPlanResponse);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(ListSandboxFolderApplyPlanResponse other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // RepeatedField equality compares counts and then elements pairwise in order, so the same
      // entries in another order are not equal.
      if(!entries_.Equals(other.entries_)) return false;
      if (NextCursor != other.NextCursor) return false;
      // A null sub-message and an empty non-null one are not equal, matching the fact that only
      // the latter is serialized.
      if (!object.Equals(Operation, other.Operation)) return false;
      if (!object.Equals(Plan, other.Plan)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // Entries are hashed unconditionally, since an empty list is a valid value rather than an
      // absent one.
      hash ^= entries_.GetHashCode();
      if (HasNextCursor) hash ^= NextCursor.GetHashCode();
      if (operation_ != null) hash ^= Operation.GetHashCode();
      if (plan_ != null) hash ^= Plan.GetHashCode();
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
      // Writes one tag 10 record per entry, so an empty list emits nothing.
      entries_.WriteTo(ref output, _repeated_entries_codec);
      if (HasNextCursor) {
        output.WriteRawTag(16);
        output.WriteUInt32(NextCursor);
      }
      if (operation_ != null) {
        // 26 is (field 3 << 3) | wire type 2.
        output.WriteRawTag(26);
        output.WriteMessage(Operation);
      }
      if (plan_ != null) {
        // 34 is (field 4 << 3) | wire type 2.
        output.WriteRawTag(34);
        output.WriteMessage(Plan);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      // Covers every entry's tag, length prefix and body, using the same codec as the writer.
      size += entries_.CalculateSize(_repeated_entries_codec);
      if (HasNextCursor) {
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(NextCursor);
      }
      if (operation_ != null) {
        // ComputeMessageSize adds the length prefix to the sub-message's own CalculateSize, so
        // sizing recurses through nested messages.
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

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(ListSandboxFolderApplyPlanResponse other) {
      if (other == null) {
        return;
      }
      // Entries are appended, not replaced: merging a response with 2 entries into one holding 3
      // leaves 5.
      entries_.Add(other.entries_);
      if (other.HasNextCursor) {
        NextCursor = other.NextCursor;
      }
      if (other.operation_ != null) {
        // A missing sub-message is created empty first so the other's fields can be merged into it
        // field by field instead of being replaced wholesale.
        if (operation_ == null) {
          Operation = new global::PelvaZa.SandboxControl.Protocol.FolderOperation();
        }
        Operation.MergeFrom(other.Operation);
      }
      if (other.plan_ != null) {
        if (plan_ == null) {
          Plan = new global::PelvaZa.SandboxControl.Protocol.SandboxFolderApplyPlanSummary();
        }
        Plan.MergeFrom(other.Plan);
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
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // Each tag 10 occurrence appends one parsed entry, so entries spread across the input
            // accumulate in order.
            entries_.AddEntriesFrom(ref input, _repeated_entries_codec);
            break;
          }
          case 16: {
            NextCursor = input.ReadUInt32();
            break;
          }
          case 26: {
            // A repeated occurrence of field 3 merges into the existing Operation rather than
            // replacing it; the sub-message is only created when first seen.
            if (operation_ == null) {
              Operation = new global::PelvaZa.SandboxControl.Protocol.FolderOperation();
            }
            input.ReadMessage(Operation);
            break;
          }
          case 34: {
            if (plan_ == null) {
              Plan = new global::PelvaZa.SandboxControl.Protocol.SandboxFolderApplyPlanSummary();
            }
            input.ReadMessage(Plan);
            break;
          }
        }
      }
    }
}

/// <summary>
/// Report message with a uint ordinal, an outcome string and a uint Win32 error value, each
/// optional with explicit presence.
/// </summary>
[global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
public sealed class SandboxFolderApplyStepReport : pb::IMessage<SandboxFolderApplyStepReport>, pb::IMessage, global::System.IEquatable<SandboxFolderApplyStepReport>, pb::IDeepCloneable<SandboxFolderApplyStepReport>, pb::IBufferMessage
{
    private static readonly pb::MessageParser<SandboxFolderApplyStepReport> _parser = new pb::MessageParser<SandboxFolderApplyStepReport>(() => new SandboxFolderApplyStepReport());
    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// Bit value 1 tracks Ordinal and bit value 2 tracks Win32Error, so the two uints can be set or
    /// cleared independently; Outcome uses null instead.
    /// </summary>
    private int _hasBits0;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<SandboxFolderApplyStepReport> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      get { return global::PelvaZa.SandboxControl.Protocol.SandboxControlReflection.Descriptor.MessageTypes[128]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SandboxFolderApplyStepReport() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SandboxFolderApplyStepReport(SandboxFolderApplyStepReport other) : this() {
      _hasBits0 = other._hasBits0;
      ordinal_ = other.ordinal_;
      outcome_ = other.outcome_;
      // The copy takes the raw backing values along with _hasBits0, so presence and values stay
      // consistent on the new instance.
      win32Error_ = other.win32Error_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SandboxFolderApplyStepReport Clone() {
      return new SandboxFolderApplyStepReport(this);
    }

    /// <summary>Field number for the "ordinal" field.</summary>
    public const int OrdinalFieldNumber = 1;
    private readonly static uint OrdinalDefaultValue = 0;

    private uint ordinal_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint Ordinal {
      // Returns 0 unless bit 1 is set, whatever ordinal_ holds.
      get { if ((_hasBits0 & 1) != 0) { return ordinal_; } else { return OrdinalDefaultValue; } }
      set {
        _hasBits0 |= 1;
        ordinal_ = value;
      }
    }
    /// <summary>Gets whether the "ordinal" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasOrdinal {
      get { return (_hasBits0 & 1) != 0; }
    }
    /// <summary>Clears the value of the "ordinal" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearOrdinal() {
      _hasBits0 &= ~1;
    }

    /// <summary>Field number for the "outcome" field.</summary>
    public const int OutcomeFieldNumber = 2;
    private readonly static string OutcomeDefaultValue = "";

    private string outcome_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Outcome {
      get { return outcome_ ?? OutcomeDefaultValue; }
      set {
        // Null is rejected, so an outcome can only be unset through ClearOutcome.
        outcome_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "outcome" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasOutcome {
      get { return outcome_ != null; }
    }
    /// <summary>Clears the value of the "outcome" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearOutcome() {
      outcome_ = null;
    }

    /// <summary>Field number for the "win32_error" field.</summary>
    public const int Win32ErrorFieldNumber = 3;
    private readonly static uint Win32ErrorDefaultValue = 0;

    private uint win32Error_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint Win32Error {
      // Uses bit 2, which is independent of bit 1; e.g. setting Win32Error on a fresh report gives
      // _hasBits0 = 2 and leaves HasOrdinal false.
      get { if ((_hasBits0 & 2) != 0) { return win32Error_; } else { return Win32ErrorDefaultValue; } }
      set {
        _hasBits0 |= 2;
        win32Error_ = value;
      }
    }
    /// <summary>Gets whether the "win32_error" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasWin32Error {
      get { return (_hasBits0 & 2) != 0; }
    }
    /// <summary>Clears the value of the "win32_error" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearWin32Error() {
      // ~2 clears only the Win32Error bit and leaves Ordinal's presence intact.
      _hasBits0 &= ~2;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as SandboxFolderApplyStepReport);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(SandboxFolderApplyStepReport other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Compares through the getters, so unset and default-valued fields compare equal, as in the
      // other messages.
      if (Ordinal != other.Ordinal) return false;
      if (Outcome != other.Outcome) return false;
      if (Win32Error != other.Win32Error) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      if (HasOrdinal) hash ^= Ordinal.GetHashCode();
      if (HasOutcome) hash ^= Outcome.GetHashCode();
      if (HasWin32Error) hash ^= Win32Error.GetHashCode();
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
      if (HasOrdinal) {
        // 8 is (field 1 << 3) | wire type 0.
        output.WriteRawTag(8);
        output.WriteUInt32(Ordinal);
      }
      if (HasOutcome) {
        // 18 is (field 2 << 3) | wire type 2.
        output.WriteRawTag(18);
        output.WriteString(Outcome);
      }
      if (HasWin32Error) {
        // 24 is (field 3 << 3) | wire type 0.
        output.WriteRawTag(24);
        output.WriteUInt32(Win32Error);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (HasOrdinal) {
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(Ordinal);
      }
      if (HasOutcome) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Outcome);
      }
      if (HasWin32Error) {
        // Varint sizing, e.g. Win32Error 200 needs 2 bytes because it exceeds 127, so 3 with its
        // tag; the largest uint values take 5 bytes, 6 in total.
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(Win32Error);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(SandboxFolderApplyStepReport other) {
      if (other == null) {
        return;
      }
      // Only present fields are copied across, so a report merged with one carrying just an
      // Outcome keeps its own Ordinal and Win32Error.
      if (other.HasOrdinal) {
        Ordinal = other.Ordinal;
      }
      if (other.HasOutcome) {
        Outcome = other.Outcome;
      }
      if (other.HasWin32Error) {
        Win32Error = other.Win32Error;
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
            // Unrecognised tags, or known fields sent with an unexpected wire type, are stored
            // rather than dropped, so they are written back out on the next serialization.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          // Repeated scalar occurrences overwrite one another, so the last value in the input wins
          // and the presence bit is set on each read.
          case 8: {
            Ordinal = input.ReadUInt32();
            break;
          }
          case 18: {
            Outcome = input.ReadString();
            break;
          }
          case 24: {
            Win32Error = input.ReadUInt32();
            break;
          }
        }
      }
    }
}
}
