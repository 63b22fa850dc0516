/*
 * Defines the request and reply messages for seeding an isolation context in the sandbox control
 * protocol, using the Google.Protobuf runtime. Each message keeps its fields as nullable strings,
 * where null means absent, and can clone, compare, hash, size, write and parse itself in protobuf
 * wire format. To write, WriteTo hands the message to the runtime, which calls InternalWriteTo;
 * CalculateSize must count exactly the bytes that InternalWriteTo emits. To read, the static
 * Parser makes an empty instance and feeds it through MergeFrom into InternalMergeFrom. Tags the
 * messages do not recognise are kept in an unknown-field set and written back out.
 */
using pb = global::Google.Protobuf;
using pbr = global::Google.Protobuf.Reflection;

namespace PelvaZa.SandboxControl.Protocol {
  #region Messages
  /// <summary>
  /// Request message with seven optional string fields, numbered 1 to 7. Each field can be absent,
  /// which is separate from holding the default value, because the presence checks, writer, sizer
  /// and merge all test the backing field for null rather than comparing values.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class SeedIsolationContextSandboxRequest : pb::IMessage<SeedIsolationContextSandboxRequest>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser; its factory returns a new empty request, so every parse fills a blank message
    /// and no state carries over between parses.
    /// </summary>
    private static readonly pb::MessageParser<SeedIsolationContextSandboxRequest> _parser = new pb::MessageParser<SeedIsolationContextSandboxRequest>(() => new SeedIsolationContextSandboxRequest());
    /// <summary>
    /// Stays null until a tag with no matching case is read, or until a merge brings unknown fields
    /// in. Keeping them lets a parse-then-write round trip reproduce those fields instead of
    /// dropping them.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<SeedIsolationContextSandboxRequest> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Position 181 in the message list of the protocol's file descriptor. It must match where
      // this message sits in that descriptor, because reflection users such as the JsonFormatter
      // behind ToString read field names from it.
      get { return global::PelvaZa.SandboxControl.Protocol.SandboxControlReflection.Descriptor.MessageTypes[181]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      // The explicit interface member returns the same static descriptor, so a caller that holds
      // only an IMessage sees the same schema.
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SeedIsolationContextSandboxRequest() {
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SeedIsolationContextSandboxRequest(SeedIsolationContextSandboxRequest other) : this() {
      // Strings are immutable, so both messages can share these references. Assigning a new value
      // to either one later leaves the other unchanged, and a null (absent) field stays absent in
      // the copy.
      isolationContextId_ = other.isolationContextId_;
      parentIsolationContextId_ = other.parentIsolationContextId_;
      sourceDirectory_ = other.sourceDirectory_;
      expectedSourceManifestHash_ = other.expectedSourceManifestHash_;
      expectedParentIncarnation_ = other.expectedParentIncarnation_;
      operationId_ = other.operationId_;
      scopeSandboxId_ = other.scopeSandboxId_;
      // The unknown fields are cloned rather than shared, so a later merge into the copy cannot
      // change the original's set.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SeedIsolationContextSandboxRequest Clone() {
      // Gives an independent copy through the copy constructor, including presence and unknown
      // fields.
      return new SeedIsolationContextSandboxRequest(this);
    }

    /// <summary>Field number for the "isolation_context_id" field.</summary>
    public const int IsolationContextIdFieldNumber = 1;
    /// <summary>
    /// Value the getter returns while the field is absent, so readers never get null from the
    /// property.
    /// </summary>
    private readonly static string IsolationContextIdDefaultValue = "";

    /// <summary>
    /// Null here is the only presence marker for field 1. HasIsolationContextId, InternalWriteTo,
    /// CalculateSize and MergeFrom all read it.
    /// </summary>
    private string isolationContextId_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string IsolationContextId {
      get { return isolationContextId_ ?? IsolationContextIdDefaultValue; }
      set {
        // Null is rejected with an ArgumentNullException. To make the field absent again, call
        // ClearIsolationContextId.
        isolationContextId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "isolation_context_id" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasIsolationContextId {
      // True after any assignment, including an assignment of the default value. In that case the
      // field is still written to the wire.
      get { return isolationContextId_ != null; }
    }
    /// <summary>Clears the value of the "isolation_context_id" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearIsolationContextId() {
      // Makes the field absent again, so it is left out of writing, sizing and hashing, and a
      // merge from this message no longer copies it.
      isolationContextId_ = null;
    }

    /// <summary>Field number for the "parent_isolation_context_id" field.</summary>
    public const int ParentIsolationContextIdFieldNumber = 2;
    private readonly static string ParentIsolationContextIdDefaultValue = "";

    /// <summary>
    /// Field 2 follows the same null-as-absent rules as field 1. On the wire it uses tag 18.
    /// </summary>
    private string parentIsolationContextId_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string ParentIsolationContextId {
      get { return parentIsolationContextId_ ?? ParentIsolationContextIdDefaultValue; }
      set {
        parentIsolationContextId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "parent_isolation_context_id" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasParentIsolationContextId {
      get { return parentIsolationContextId_ != null; }
    }
    /// <summary>Clears the value of the "parent_isolation_context_id" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearParentIsolationContextId() {
      parentIsolationContextId_ = null;
    }

    /// <summary>Field number for the "source_directory" field.</summary>
    public const int SourceDirectoryFieldNumber = 3;
    private readonly static string SourceDirectoryDefaultValue = "";

    /// <summary>
    /// Field 3 uses tag 26 on the wire. It is held as a plain string, and this class does not check
    /// whether it forms a valid path.
    /// </summary>
    private string sourceDirectory_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string SourceDirectory {
      get { return sourceDirectory_ ?? SourceDirectoryDefaultValue; }
      set {
        sourceDirectory_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "source_directory" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasSourceDirectory {
      get { return sourceDirectory_ != null; }
    }
    /// <summary>Clears the value of the "source_directory" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearSourceDirectory() {
      sourceDirectory_ = null;
    }

    /// <summary>Field number for the "expected_source_manifest_hash" field.</summary>
    public const int ExpectedSourceManifestHashFieldNumber = 4;
    private readonly static string ExpectedSourceManifestHashDefaultValue = "";

    /// <summary>
    /// Field 4 uses tag 34 and is stored as text exactly as received. No hashing or format check
    /// happens in this class.
    /// </summary>
    private string expectedSourceManifestHash_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string ExpectedSourceManifestHash {
      get { return expectedSourceManifestHash_ ?? ExpectedSourceManifestHashDefaultValue; }
      set {
        expectedSourceManifestHash_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "expected_source_manifest_hash" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasExpectedSourceManifestHash {
      get { return expectedSourceManifestHash_ != null; }
    }
    /// <summary>Clears the value of the "expected_source_manifest_hash" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearExpectedSourceManifestHash() {
      expectedSourceManifestHash_ = null;
    }

    /// <summary>Field number for the "expected_parent_incarnation" field.</summary>
    public const int ExpectedParentIncarnationFieldNumber = 5;
    private readonly static string ExpectedParentIncarnationDefaultValue = "";

    /// <summary>
    /// Field 5 uses tag 42. It is a string like the rest, so any ordering or numeric meaning is up
    /// to the code that reads it.
    /// </summary>
    private string expectedParentIncarnation_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string ExpectedParentIncarnation {
      get { return expectedParentIncarnation_ ?? ExpectedParentIncarnationDefaultValue; }
      set {
        expectedParentIncarnation_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "expected_parent_incarnation" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasExpectedParentIncarnation {
      get { return expectedParentIncarnation_ != null; }
    }
    /// <summary>Clears the value of the "expected_parent_incarnation" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearExpectedParentIncarnation() {
      expectedParentIncarnation_ = null;
    }

    /// <summary>Field number for the "operation_id" field.</summary>
    public const int OperationIdFieldNumber = 6;
    private readonly static string OperationIdDefaultValue = "";

    /// <summary>
    /// Field 6 uses tag 50. The reply message also has an operation-id field, numbered 2 there.
    /// </summary>
    private string operationId_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string OperationId {
      get { return operationId_ ?? OperationIdDefaultValue; }
      set {
        operationId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "operation_id" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasOperationId {
      get { return operationId_ != null; }
    }
    /// <summary>Clears the value of the "operation_id" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearOperationId() {
      operationId_ = null;
    }

    /// <summary>Field number for the "scope_sandbox_id" field.</summary>
    public const int ScopeSandboxIdFieldNumber = 7;
    private readonly static string ScopeSandboxIdDefaultValue = "";

    /// <summary>
    /// Field 7 uses tag 58, the last known field. Its tag is still below 128, so every tag in this
    /// message fits in one byte.
    /// </summary>
    private string scopeSandboxId_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string ScopeSandboxId {
      get { return scopeSandboxId_ ?? ScopeSandboxIdDefaultValue; }
      set {
        scopeSandboxId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "scope_sandbox_id" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasScopeSandboxId {
      get { return scopeSandboxId_ != null; }
    }
    /// <summary>Clears the value of the "scope_sandbox_id" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearScopeSandboxId() {
      scopeSandboxId_ = null;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // If the object is not this message type, the cast yields null, and the typed overload then
      // returns false.
      return Equals(other as SeedIsolationContextSandboxRequest);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(SeedIsolationContextSandboxRequest other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // The comparisons go through the getters, so an absent field and a field set to the default
      // value count as equal here.
      if (IsolationContextId != other.IsolationContextId) return false;
      if (ParentIsolationContextId != other.ParentIsolationContextId) return false;
      if (SourceDirectory != other.SourceDirectory) return false;
      if (ExpectedSourceManifestHash != other.ExpectedSourceManifestHash) return false;
      if (ExpectedParentIncarnation != other.ExpectedParentIncarnation) return false;
      if (OperationId != other.OperationId) return false;
      if (ScopeSandboxId != other.ScopeSandboxId) return false;
      // Unknown fields take part too: two messages with the same known fields but different
      // unrecognised data are not equal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Starts from 1 and XORs in the hash of each present field. Absent fields add nothing, and
      // because XOR does not depend on order, the field order has no effect.
      int hash = 1;
      if (HasIsolationContextId) hash ^= IsolationContextId.GetHashCode();
      if (HasParentIsolationContextId) hash ^= ParentIsolationContextId.GetHashCode();
      if (HasSourceDirectory) hash ^= SourceDirectory.GetHashCode();
      if (HasExpectedSourceManifestHash) hash ^= ExpectedSourceManifestHash.GetHashCode();
      if (HasExpectedParentIncarnation) hash ^= ExpectedParentIncarnation.GetHashCode();
      if (HasOperationId) hash ^= OperationId.GetHashCode();
      if (HasScopeSandboxId) hash ^= ScopeSandboxId.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Renders the message as diagnostic JSON through the descriptor. The DebuggerDisplay
      // attribute on the class also uses this.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // The runtime sets up a write context and calls InternalWriteTo below, so the field logic
      // lives in one place.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Fields are written in ascending field-number order and absent ones are skipped. Each tag
      // is (field number << 3) | 2, where 2 is the length-delimited wire type; for field 1 that is
      // 8 + 2 = 10.
      if (HasIsolationContextId) {
        output.WriteRawTag(10);
        output.WriteString(IsolationContextId);
      }
      if (HasParentIsolationContextId) {
        // Tag for field 2: (2 << 3) | 2 = 18. Each later tag adds 8 per field number, which gives
        // 26, 34, 42, 50 and 58.
        output.WriteRawTag(18);
        output.WriteString(ParentIsolationContextId);
      }
      if (HasSourceDirectory) {
        output.WriteRawTag(26);
        output.WriteString(SourceDirectory);
      }
      if (HasExpectedSourceManifestHash) {
        output.WriteRawTag(34);
        output.WriteString(ExpectedSourceManifestHash);
      }
      if (HasExpectedParentIncarnation) {
        output.WriteRawTag(42);
        output.WriteString(ExpectedParentIncarnation);
      }
      if (HasOperationId) {
        output.WriteRawTag(50);
        output.WriteString(OperationId);
      }
      if (HasScopeSandboxId) {
        output.WriteRawTag(58);
        output.WriteString(ScopeSandboxId);
      }
      if (_unknownFields != null) {
        // Unknown fields are appended after all known fields, in the order they were collected.
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Must agree with InternalWriteTo byte for byte. Each present field costs one tag byte plus
      // a length varint plus the UTF-8 bytes, so an id of "abc" costs 1 + 1 + 3 = 5.
      int size = 0;
      if (HasIsolationContextId) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(IsolationContextId);
      }
      if (HasParentIsolationContextId) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ParentIsolationContextId);
      }
      if (HasSourceDirectory) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(SourceDirectory);
      }
      if (HasExpectedSourceManifestHash) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ExpectedSourceManifestHash);
      }
      if (HasExpectedParentIncarnation) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ExpectedParentIncarnation);
      }
      if (HasOperationId) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(OperationId);
      }
      if (HasScopeSandboxId) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ScopeSandboxId);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(SeedIsolationContextSandboxRequest other) {
      // A null source is ignored rather than throwing, so merging an optional reply-like value is
      // a no-op.
      if (other == null) {
        return;
      }
      // Only fields present in the source overwrite this message. Absent source fields leave the
      // current values as they are, so a merge cannot clear anything.
      if (other.HasIsolationContextId) {
        IsolationContextId = other.IsolationContextId;
      }
      if (other.HasParentIsolationContextId) {
        ParentIsolationContextId = other.ParentIsolationContextId;
      }
      if (other.HasSourceDirectory) {
        SourceDirectory = other.SourceDirectory;
      }
      if (other.HasExpectedSourceManifestHash) {
        ExpectedSourceManifestHash = other.ExpectedSourceManifestHash;
      }
      if (other.HasExpectedParentIncarnation) {
        ExpectedParentIncarnation = other.ExpectedParentIncarnation;
      }
      if (other.HasOperationId) {
        OperationId = other.OperationId;
      }
      if (other.HasScopeSandboxId) {
        ScopeSandboxId = other.ScopeSandboxId;
      }
      // Unknown fields from both sides are combined rather than replaced, and the result stays
      // null if both sides are null.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // The runtime wraps the stream in a parse context and calls InternalMergeFrom, so parsing
      // into a message that already has values merges into it.
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of this message's data, which ends the loop. A field that
      // appears more than once keeps its last value, because each case simply assigns.
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            // Any tag without a case, including a known field number with an unexpected wire type,
            // is stored as an unknown field, not rejected.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // The tag is 10, which is field 1 with wire type 2, and the setter's null check cannot
            // fail because ReadString returns a string.
            IsolationContextId = input.ReadString();
            break;
          }
          case 18: {
            ParentIsolationContextId = input.ReadString();
            break;
          }
          case 26: {
            SourceDirectory = input.ReadString();
            break;
          }
          case 34: {
            ExpectedSourceManifestHash = input.ReadString();
            break;
          }
          case 42: {
            ExpectedParentIncarnation = input.ReadString();
            break;
          }
          case 50: {
            OperationId = input.ReadString();
            break;
          }
          case 58: {
            ScopeSandboxId = input.ReadString();
            break;
          }
        }
      }
    }

  }

  /// <summary>
  /// Reply message with three optional string fields, numbered 1 to 3, using the same presence,
  /// copy, merge and wire rules as the request.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class SeedIsolationContextSandboxResponse : pb::IMessage<SeedIsolationContextSandboxResponse>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Factory for parsing replies; each parse starts from an empty reply.
    /// </summary>
    private static readonly pb::MessageParser<SeedIsolationContextSandboxResponse> _parser = new pb::MessageParser<SeedIsolationContextSandboxResponse>(() => new SeedIsolationContextSandboxResponse());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<SeedIsolationContextSandboxResponse> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Position 182 in the same descriptor list, directly after the request's 181. It must match
      // this message's place in the schema.
      get { return global::PelvaZa.SandboxControl.Protocol.SandboxControlReflection.Descriptor.MessageTypes[182]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SeedIsolationContextSandboxResponse() {
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SeedIsolationContextSandboxResponse(SeedIsolationContextSandboxResponse other) : this() {
      // Copies the presence state of all three fields together with the string references, then
      // clones the unknown fields so that the two replies do not share them.
      manifestHash_ = other.manifestHash_;
      operationId_ = other.operationId_;
      isolationContextIncarnation_ = other.isolationContextIncarnation_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SeedIsolationContextSandboxResponse Clone() {
      return new SeedIsolationContextSandboxResponse(this);
    }

    /// <summary>Field number for the "manifest_hash" field.</summary>
    public const int ManifestHashFieldNumber = 1;
    private readonly static string ManifestHashDefaultValue = "";

    /// <summary>
    /// Null means the reply has no manifest hash. Field 1 uses tag 10 on the wire.
    /// </summary>
    private string manifestHash_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string ManifestHash {
      get { return manifestHash_ ?? ManifestHashDefaultValue; }
      set {
        manifestHash_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "manifest_hash" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasManifestHash {
      get { return manifestHash_ != null; }
    }
    /// <summary>Clears the value of the "manifest_hash" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearManifestHash() {
      manifestHash_ = null;
    }

    /// <summary>Field number for the "operation_id" field.</summary>
    public const int OperationIdFieldNumber = 2;
    private readonly static string OperationIdDefaultValue = "";

    /// <summary>
    /// Field 2 uses tag 18. It is a separate field from the request's operation id, which is field
    /// 6 there.
    /// </summary>
    private string operationId_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string OperationId {
      get { return operationId_ ?? OperationIdDefaultValue; }
      set {
        operationId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "operation_id" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasOperationId {
      get { return operationId_ != null; }
    }
    /// <summary>Clears the value of the "operation_id" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearOperationId() {
      operationId_ = null;
    }

    /// <summary>Field number for the "isolation_context_incarnation" field.</summary>
    public const int IsolationContextIncarnationFieldNumber = 3;
    private readonly static string IsolationContextIncarnationDefaultValue = "";

    /// <summary>
    /// Field 3 uses tag 26. It is kept as opaque text, and nothing here parses or orders it.
    /// </summary>
    private string isolationContextIncarnation_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string IsolationContextIncarnation {
      get { return isolationContextIncarnation_ ?? IsolationContextIncarnationDefaultValue; }
      set {
        isolationContextIncarnation_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "isolation_context_incarnation" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasIsolationContextIncarnation {
      get { return isolationContextIncarnation_ != null; }
    }
    /// <summary>Clears the value of the "isolation_context_incarnation" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearIsolationContextIncarnation() {
      isolationContextIncarnation_ = null;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as SeedIsolationContextSandboxResponse);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(SeedIsolationContextSandboxResponse other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // The comparison uses getter values, so an absent field equals one set to the default.
      // Unknown fields must match as well.
      if (ManifestHash != other.ManifestHash) return false;
      if (OperationId != other.OperationId) return false;
      if (IsolationContextIncarnation != other.IsolationContextIncarnation) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Uses the same XOR scheme as the request: only present fields and any unknown fields
      // contribute.
      int hash = 1;
      if (HasManifestHash) hash ^= ManifestHash.GetHashCode();
      if (HasOperationId) hash ^= OperationId.GetHashCode();
      if (HasIsolationContextIncarnation) hash ^= IsolationContextIncarnation.GetHashCode();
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
      // Writes tags 10, 18 and 26 in field order, skipping absent fields, then the unknown fields.
      if (HasManifestHash) {
        output.WriteRawTag(10);
        output.WriteString(ManifestHash);
      }
      if (HasOperationId) {
        output.WriteRawTag(18);
        output.WriteString(OperationId);
      }
      if (HasIsolationContextIncarnation) {
        output.WriteRawTag(26);
        output.WriteString(IsolationContextIncarnation);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Each present field adds one tag byte plus its length-prefixed UTF-8 size. For example, a
      // hash of 64 ASCII characters adds 1 + 1 + 64 = 66 bytes.
      int size = 0;
      if (HasManifestHash) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ManifestHash);
      }
      if (HasOperationId) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(OperationId);
      }
      if (HasIsolationContextIncarnation) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(IsolationContextIncarnation);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(SeedIsolationContextSandboxResponse other) {
      // A null source leaves this reply unchanged.
      if (other == null) {
        return;
      }
      if (other.HasManifestHash) {
        ManifestHash = other.ManifestHash;
      }
      if (other.HasOperationId) {
        OperationId = other.OperationId;
      }
      if (other.HasIsolationContextIncarnation) {
        IsolationContextIncarnation = other.IsolationContextIncarnation;
      }
      // Unknown fields from the source are added to this reply's set instead of replacing it.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // Reads until ReadTag returns 0. Repeated tags overwrite earlier values, and unmatched tags
      // go to the unknown-field set.
      while ((tag = input.ReadTag()) != 0) {
        switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          // Tag 10 is field 1, the manifest hash, with length-delimited wire type 2.
          case 10: {
            ManifestHash = input.ReadString();
            break;
          }
          case 18: {
            OperationId = input.ReadString();
            break;
          }
          case 26: {
            IsolationContextIncarnation = input.ReadString();
            break;
          }
        }
      }
    }

  }

  #endregion
}
