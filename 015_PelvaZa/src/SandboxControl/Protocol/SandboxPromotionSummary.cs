/*
 * Holds one promotion summary as a protobuf message with twelve fields, and converts it to and
 * from the protobuf wire format. String fields count as set when their backing field is non-null,
 * while the five numeric and boolean fields record presence as bits in _hasBits0, so a field set
 * to its default can still be told apart from an unset one. Bytes come in through Parser or
 * MergeFrom, which reach InternalMergeFrom and dispatch on each wire tag. Output goes through
 * WriteTo to InternalWriteTo, and CalculateSize must add up exactly the bytes InternalWriteTo
 * emits. Clone, Equals, GetHashCode and MergeFrom work over the same field set, including fields
 * with unrecognized tags.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace PelvaZa.SandboxControl.Protocol {

  /// <summary>
  ///sandbox promotion summary: file-content promotion that may carry an undo window.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class SandboxPromotionSummary : pb::IMessage<SandboxPromotionSummary>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Each parse runs the factory lambda to get a fresh, empty instance and merges the input bytes
    /// into it, so parsed messages never share state.
    /// </summary>
    private static readonly pb::MessageParser<SandboxPromotionSummary> _parser = new pb::MessageParser<SandboxPromotionSummary>(() => new SandboxPromotionSummary());
    /// <summary>
    /// Keeps fields whose tags this class does not handle, so they survive a read-then-write round
    /// trip; it stays null until the first such field is read or merged in.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// Presence bits for the scalar fields: 1 is at_unix_ms, 2 is finished_at_unix_ms, 4 is
    /// undo_until_unix_ms, 8 is file_count and 16 is by_person. For example, setting AtUnixMs to 0
    /// sets bit 1, so HasAtUnixMs is true and the 0 is written out.
    /// </summary>
    private int _hasBits0;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<SandboxPromotionSummary> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pbr::MessageDescriptor Descriptor {
      // The descriptor is fetched by position from the shared reflection descriptor, so this index
      // must keep matching the message's place in that list.
      get { return global::PelvaZa.SandboxControl.Protocol.SandboxControlReflection.Descriptor.MessageTypes[158]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public SandboxPromotionSummary() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public SandboxPromotionSummary(SandboxPromotionSummary other) : this() {
      // Copying the bit mask carries over presence for every scalar field. String references can
      // be shared because strings are immutable.
      _hasBits0 = other._hasBits0;
      id_ = other.id_;
      sandboxId_ = other.sandboxId_;
      changeSetId_ = other.changeSetId_;
      atUnixMs_ = other.atUnixMs_;
      finishedAtUnixMs_ = other.finishedAtUnixMs_;
      state_ = other.state_;
      // The list is cloned so that adding to or removing from the copy's Entries leaves the
      // source's list untouched.
      entries_ = other.entries_.Clone();
      undoUntilUnixMs_ = other.undoUntilUnixMs_;
      fileCount_ = other.fileCount_;
      errorMessage_ = other.errorMessage_;
      byPerson_ = other.byPerson_;
      runningOperationId_ = other.runningOperationId_;
      // Unknown fields are cloned too, so the copy writes the same extra bytes as the source.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public SandboxPromotionSummary Clone() {
      // Goes through the copy constructor, so presence bits, entries and unknown fields all carry
      // over.
      return new SandboxPromotionSummary(this);
    }

    /// <summary>Field number for the "id" field.</summary>
    public const int IdFieldNumber = 1;
    private readonly static string IdDefaultValue = "";

    private string id_;
    /// <summary>
    ///promotion operation id; empty when unknown
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string Id {
      // An unset Id reads as "", so the getter alone cannot tell unset from empty; use HasId for
      // that.
      get { return id_ ?? IdDefaultValue; }
      set {
        // Null is rejected with an ArgumentNullException; call ClearId to unset the field instead.
        id_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "id" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasId {
      // Presence means non-null, so assigning "" makes HasId true, and InternalWriteTo will then
      // emit an empty string for field 1.
      get { return id_ != null; }
    }
    /// <summary>Clears the value of the "id" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearId() {
      id_ = null;
    }

    /// <summary>Field number for the "sandbox_id" field.</summary>
    public const int SandboxIdFieldNumber = 2;
    private readonly static string SandboxIdDefaultValue = "";

    private string sandboxId_;
    /// <summary>
    ///sandbox whose promotion state this is
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string SandboxId {
      // Same scheme as Id: unset reads as "", assigning null throws, and ClearSandboxId is the way
      // to unset.
      get { return sandboxId_ ?? SandboxIdDefaultValue; }
      set {
        sandboxId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "sandbox_id" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasSandboxId {
      get { return sandboxId_ != null; }
    }
    /// <summary>Clears the value of the "sandbox_id" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearSandboxId() {
      sandboxId_ = null;
    }

    /// <summary>Field number for the "change_set_id" field.</summary>
    public const int ChangeSetIdFieldNumber = 3;
    private readonly static string ChangeSetIdDefaultValue = "";

    private string changeSetId_;
    /// <summary>
    ///change set applied by the promotion
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string ChangeSetId {
      // Unset and "" read the same here; HasChangeSetId shows which case applies.
      get { return changeSetId_ ?? ChangeSetIdDefaultValue; }
      set {
        changeSetId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "change_set_id" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasChangeSetId {
      get { return changeSetId_ != null; }
    }
    /// <summary>Clears the value of the "change_set_id" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearChangeSetId() {
      changeSetId_ = null;
    }

    /// <summary>Field number for the "at_unix_ms" field.</summary>
    public const int AtUnixMsFieldNumber = 4;
    private readonly static long AtUnixMsDefaultValue = 0L;

    private long atUnixMs_;
    /// <summary>
    ///when the promotion began, Unix milliseconds; 0 when unknown
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public long AtUnixMs {
      // The value is returned only while bit 1 is set. After ClearAtUnixMs the old number stays in
      // atUnixMs_, but the getter masks it and returns 0.
      get { if ((_hasBits0 & 1) != 0) { return atUnixMs_; } else { return AtUnixMsDefaultValue; } }
      set {
        _hasBits0 |= 1;
        atUnixMs_ = value;
      }
    }
    /// <summary>Gets whether the "at_unix_ms" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasAtUnixMs {
      get { return (_hasBits0 & 1) != 0; }
    }
    /// <summary>Clears the value of the "at_unix_ms" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearAtUnixMs() {
      // Only the presence bit is dropped; the backing field keeps its old value, which the getter
      // hides.
      _hasBits0 &= ~1;
    }

    /// <summary>Field number for the "finished_at_unix_ms" field.</summary>
    public const int FinishedAtUnixMsFieldNumber = 5;
    private readonly static long FinishedAtUnixMsDefaultValue = 0L;

    private long finishedAtUnixMs_;
    /// <summary>
    ///when the promotion finished or failed, Unix milliseconds; 0 while still in progress
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public long FinishedAtUnixMs {
      // Bit 2 guards this value. A stored 0 and an unset field both read as 0, so
      // HasFinishedAtUnixMs is the only way to tell them apart.
      get { if ((_hasBits0 & 2) != 0) { return finishedAtUnixMs_; } else { return FinishedAtUnixMsDefaultValue; } }
      set {
        _hasBits0 |= 2;
        finishedAtUnixMs_ = value;
      }
    }
    /// <summary>Gets whether the "finished_at_unix_ms" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasFinishedAtUnixMs {
      get { return (_hasBits0 & 2) != 0; }
    }
    /// <summary>Clears the value of the "finished_at_unix_ms" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearFinishedAtUnixMs() {
      _hasBits0 &= ~2;
    }

    /// <summary>Field number for the "state" field.</summary>
    public const int StateFieldNumber = 6;
    private readonly static string StateDefaultValue = "";

    private string state_;
    /// <summary>
    ///"pending" | "applied" | "failed" | "undone"
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string State {
      // Any string is accepted here and from the wire; nothing checks it against the listed
      // states.
      get { return state_ ?? StateDefaultValue; }
      set {
        state_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "state" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasState {
      get { return state_ != null; }
    }
    /// <summary>Clears the value of the "state" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearState() {
      state_ = null;
    }

    /// <summary>Field number for the "entries" field.</summary>
    public const int EntriesFieldNumber = 7;
    /// <summary>
    /// Tag 58 is field 7 shifted left by 3, OR wire type 2 (length-delimited): 56 + 2 = 58. This
    /// matches case 58 in InternalMergeFrom.
    /// </summary>
    private static readonly pb::FieldCodec<global::PelvaZa.SandboxControl.Protocol.SandboxPromotionEntrySummary> _repeated_entries_codec
        = pb::FieldCodec.ForMessage(58, global::PelvaZa.SandboxControl.Protocol.SandboxPromotionEntrySummary.Parser);
    /// <summary>
    /// The list is readonly and never null. Callers change it in place through Entries, since the
    /// property has no setter.
    /// </summary>
    private readonly pbc::RepeatedField<global::PelvaZa.SandboxControl.Protocol.SandboxPromotionEntrySummary> entries_ = new pbc::RepeatedField<global::PelvaZa.SandboxControl.Protocol.SandboxPromotionEntrySummary>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public pbc::RepeatedField<global::PelvaZa.SandboxControl.Protocol.SandboxPromotionEntrySummary> Entries {
      get { return entries_; }
    }

    /// <summary>Field number for the "undo_until_unix_ms" field.</summary>
    public const int UndoUntilUnixMsFieldNumber = 8;
    private readonly static long UndoUntilUnixMsDefaultValue = 0L;

    private long undoUntilUnixMs_;
    /// <summary>
    ///deadline up to which the promotion can be undone in-app, Unix milliseconds; 0 when there is no undo window
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public long UndoUntilUnixMs {
      // Bit 4 guards this value. With the bit clear it reads 0, the same as an explicit 0, so use
      // HasUndoUntilUnixMs to tell which one was sent.
      get { if ((_hasBits0 & 4) != 0) { return undoUntilUnixMs_; } else { return UndoUntilUnixMsDefaultValue; } }
      set {
        _hasBits0 |= 4;
        undoUntilUnixMs_ = value;
      }
    }
    /// <summary>Gets whether the "undo_until_unix_ms" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasUndoUntilUnixMs {
      get { return (_hasBits0 & 4) != 0; }
    }
    /// <summary>Clears the value of the "undo_until_unix_ms" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearUndoUntilUnixMs() {
      _hasBits0 &= ~4;
    }

    /// <summary>Field number for the "file_count" field.</summary>
    public const int FileCountFieldNumber = 9;
    private readonly static uint FileCountDefaultValue = 0;

    private uint fileCount_;
    /// <summary>
    ///number of affected files; 0 when unknown
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public uint FileCount {
      // Bit 8 guards this value. An unsigned 32-bit count read while unset gives 0.
      get { if ((_hasBits0 & 8) != 0) { return fileCount_; } else { return FileCountDefaultValue; } }
      set {
        _hasBits0 |= 8;
        fileCount_ = value;
      }
    }
    /// <summary>Gets whether the "file_count" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasFileCount {
      get { return (_hasBits0 & 8) != 0; }
    }
    /// <summary>Clears the value of the "file_count" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearFileCount() {
      _hasBits0 &= ~8;
    }

    /// <summary>Field number for the "error_message" field.</summary>
    public const int ErrorMessageFieldNumber = 10;
    private readonly static string ErrorMessageDefaultValue = "";

    private string errorMessage_;
    /// <summary>
    ///failure reason when the promotion did not apply; empty when unknown or not failed
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string ErrorMessage {
      get { return errorMessage_ ?? ErrorMessageDefaultValue; }
      set {
        errorMessage_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "error_message" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasErrorMessage {
      get { return errorMessage_ != null; }
    }
    /// <summary>Clears the value of the "error_message" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearErrorMessage() {
      errorMessage_ = null;
    }

    /// <summary>Field number for the "by_person" field.</summary>
    public const int ByPersonFieldNumber = 11;
    private readonly static bool ByPersonDefaultValue = false;

    private bool byPerson_;
    /// <summary>
    ///true when the promotion was initiated by a person
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool ByPerson {
      // Bit 16 guards this value. Unset reads false, so only HasByPerson shows whether false was
      // actually sent.
      get { if ((_hasBits0 & 16) != 0) { return byPerson_; } else { return ByPersonDefaultValue; } }
      set {
        _hasBits0 |= 16;
        byPerson_ = value;
      }
    }
    /// <summary>Gets whether the "by_person" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasByPerson {
      get { return (_hasBits0 & 16) != 0; }
    }
    /// <summary>Clears the value of the "by_person" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearByPerson() {
      _hasBits0 &= ~16;
    }

    /// <summary>Field number for the "running_operation_id" field.</summary>
    public const int RunningOperationIdFieldNumber = 12;
    private readonly static string RunningOperationIdDefaultValue = "";

    private string runningOperationId_;
    /// <summary>
    ///id of the running operation linked to this promotion
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public string RunningOperationId {
      // Unset reads as ""; assigning null throws, and ClearRunningOperationId is the way to unset.
      get { return runningOperationId_ ?? RunningOperationIdDefaultValue; }
      set {
        runningOperationId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "running_operation_id" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasRunningOperationId {
      get { return runningOperationId_ != null; }
    }
    /// <summary>Clears the value of the "running_operation_id" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearRunningOperationId() {
      runningOperationId_ = null;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override bool Equals(object other) {
      // A non-matching type becomes null through the as cast, which the typed overload treats as
      // not equal.
      return Equals(other as SandboxPromotionSummary);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Equals(SandboxPromotionSummary other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Fields are compared through their getters, so an unset Id and an Id set to "" count as
      // equal even though their presence differs.
      if (Id != other.Id) return false;
      if (SandboxId != other.SandboxId) return false;
      if (ChangeSetId != other.ChangeSetId) return false;
      if (AtUnixMs != other.AtUnixMs) return false;
      if (FinishedAtUnixMs != other.FinishedAtUnixMs) return false;
      if (State != other.State) return false;
      // RepeatedField equality compares the elements pairwise, in order.
      if(!entries_.Equals(other.entries_)) return false;
      if (UndoUntilUnixMs != other.UndoUntilUnixMs) return false;
      if (FileCount != other.FileCount) return false;
      if (ErrorMessage != other.ErrorMessage) return false;
      if (ByPerson != other.ByPerson) return false;
      if (RunningOperationId != other.RunningOperationId) return false;
      // The static object.Equals treats two null unknown-field sets as equal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override int GetHashCode() {
      // Starts at 1 and XORs in the hash of each present field, the entries list, and any unknown
      // fields. Because XOR is order-independent, the order of these lines does not change the
      // result.
      int hash = 1;
      if (HasId) hash ^= Id.GetHashCode();
      if (HasSandboxId) hash ^= SandboxId.GetHashCode();
      if (HasChangeSetId) hash ^= ChangeSetId.GetHashCode();
      if (HasAtUnixMs) hash ^= AtUnixMs.GetHashCode();
      if (HasFinishedAtUnixMs) hash ^= FinishedAtUnixMs.GetHashCode();
      if (HasState) hash ^= State.GetHashCode();
      hash ^= entries_.GetHashCode();
      if (HasUndoUntilUnixMs) hash ^= UndoUntilUnixMs.GetHashCode();
      if (HasFileCount) hash ^= FileCount.GetHashCode();
      if (HasErrorMessage) hash ^= ErrorMessage.GetHashCode();
      if (HasByPerson) hash ^= ByPerson.GetHashCode();
      if (HasRunningOperationId) hash ^= RunningOperationId.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override string ToString() {
      // Produces a JSON-style diagnostic text; the DebuggerDisplay attribute on the class also
      // shows this.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void WriteTo(pb::CodedOutputStream output) {
      // WriteRawMessage ends up in InternalWriteTo below, so serialization logic lives in one
      // place.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Each present field is written as a one-byte tag followed by its value, in field-number
      // order. A tag is field number shifted left by 3, OR the wire type; for example, 10 is 1 <<
      // 3 | 2, a length-delimited string.
      if (HasId) {
        output.WriteRawTag(10);
        output.WriteString(Id);
      }
      if (HasSandboxId) {
        output.WriteRawTag(18);
        output.WriteString(SandboxId);
      }
      if (HasChangeSetId) {
        output.WriteRawTag(26);
        output.WriteString(ChangeSetId);
      }
      if (HasAtUnixMs) {
        // Tag 32 is 4 << 3 | 0, a varint. Negative longs take ten bytes as varints.
        output.WriteRawTag(32);
        output.WriteInt64(AtUnixMs);
      }
      if (HasFinishedAtUnixMs) {
        output.WriteRawTag(40);
        output.WriteInt64(FinishedAtUnixMs);
      }
      if (HasState) {
        output.WriteRawTag(50);
        output.WriteString(State);
      }
      // One tagged element is written per entry, and nothing at all if the list is empty; there is
      // no presence bit for the list.
      entries_.WriteTo(ref output, _repeated_entries_codec);
      if (HasUndoUntilUnixMs) {
        output.WriteRawTag(64);
        output.WriteInt64(UndoUntilUnixMs);
      }
      if (HasFileCount) {
        output.WriteRawTag(72);
        // Tag 72 is 9 << 3 | 0, so the count goes out as a varint.
        output.WriteUInt32(FileCount);
      }
      if (HasErrorMessage) {
        output.WriteRawTag(82);
        output.WriteString(ErrorMessage);
      }
      if (HasByPerson) {
        // Tag 88 is 11 << 3 | 0, so the boolean goes out as a one-byte varint.
        output.WriteRawTag(88);
        output.WriteBool(ByPerson);
      }
      if (HasRunningOperationId) {
        output.WriteRawTag(98);
        output.WriteString(RunningOperationId);
      }
      // Unknown fields are written last, so bytes this class did not recognize pass through
      // unchanged.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int CalculateSize() {
      // Mirrors InternalWriteTo field for field, and must stay in step with it. Each "1 +" is the
      // tag byte; every field number here is 12 or lower, so each tag fits in a single byte. For
      // example, 12 << 3 | 2 = 98, which is below 128.
      int size = 0;
      if (HasId) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Id);
      }
      if (HasSandboxId) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(SandboxId);
      }
      if (HasChangeSetId) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ChangeSetId);
      }
      if (HasAtUnixMs) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(AtUnixMs);
      }
      if (HasFinishedAtUnixMs) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(FinishedAtUnixMs);
      }
      if (HasState) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(State);
      }
      size += entries_.CalculateSize(_repeated_entries_codec);
      if (HasUndoUntilUnixMs) {
        size += 1 + pb::CodedOutputStream.ComputeInt64Size(UndoUntilUnixMs);
      }
      if (HasFileCount) {
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(FileCount);
      }
      if (HasErrorMessage) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ErrorMessage);
      }
      if (HasByPerson) {
        // One byte for tag 88 and one byte for the boolean varint, whichever value it holds.
        size += 1 + 1;
      }
      if (HasRunningOperationId) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(RunningOperationId);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(SandboxPromotionSummary other) {
      // A null source leaves this message unchanged.
      if (other == null) {
        return;
      }
      // Only fields present in the source are copied, and they overwrite this message's values.
      // Fields the source lacks keep their current values here.
      if (other.HasId) {
        Id = other.Id;
      }
      if (other.HasSandboxId) {
        SandboxId = other.SandboxId;
      }
      if (other.HasChangeSetId) {
        ChangeSetId = other.ChangeSetId;
      }
      if (other.HasAtUnixMs) {
        AtUnixMs = other.AtUnixMs;
      }
      if (other.HasFinishedAtUnixMs) {
        FinishedAtUnixMs = other.FinishedAtUnixMs;
      }
      if (other.HasState) {
        State = other.State;
      }
      // Entries are appended rather than replaced: merging a summary with 3 entries into one with
      // 2 leaves 5.
      entries_.Add(other.entries_);
      if (other.HasUndoUntilUnixMs) {
        UndoUntilUnixMs = other.UndoUntilUnixMs;
      }
      if (other.HasFileCount) {
        FileCount = other.FileCount;
      }
      if (other.HasErrorMessage) {
        ErrorMessage = other.ErrorMessage;
      }
      if (other.HasByPerson) {
        ByPerson = other.ByPerson;
      }
      if (other.HasRunningOperationId) {
        RunningOperationId = other.RunningOperationId;
      }
      // Unknown fields from both messages are combined instead of one set replacing the other.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(pb::CodedInputStream input) {
      // Reads into the existing state without resetting it first, so fields already set here stay
      // set unless the input overwrites them.
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            // This catches unrecognized field numbers and also a known field sent with another
            // wire type. For example, field 1 sent as a varint has tag 8, so it lands in the
            // unknown fields rather than in Id.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // If a field appears more than once, each read overwrites the last, so the final
            // occurrence wins.
            Id = input.ReadString();
            break;
          }
          case 18: {
            SandboxId = input.ReadString();
            break;
          }
          case 26: {
            ChangeSetId = input.ReadString();
            break;
          }
          case 32: {
            AtUnixMs = input.ReadInt64();
            break;
          }
          case 40: {
            FinishedAtUnixMs = input.ReadInt64();
            break;
          }
          case 50: {
            State = input.ReadString();
            break;
          }
          case 58: {
            // Each element read under tag 58 is appended, so repeated occurrences add up instead
            // of replacing earlier ones.
            entries_.AddEntriesFrom(ref input, _repeated_entries_codec);
            break;
          }
          case 64: {
            UndoUntilUnixMs = input.ReadInt64();
            break;
          }
          case 72: {
            FileCount = input.ReadUInt32();
            break;
          }
          case 82: {
            ErrorMessage = input.ReadString();
            break;
          }
          case 88: {
            ByPerson = input.ReadBool();
            break;
          }
          case 98: {
            RunningOperationId = input.ReadString();
            break;
          }
        }
      }
    }

  }

}

#endregion Designer generated code
