/*
 * Carries a query for resource grants: an isolation context id, a resource id, a result limit and
 * a sandbox id for scope, each of them optional on the wire. The three strings track presence by
 * being null when unset, while the unsigned limit uses bit 0 of _hasBits0. Only present fields are
 * hashed, sized and written, and MergeFrom copies only fields present in the source, so clearing a
 * field and setting it to its default give different wire output. Writing runs WriteTo into
 * InternalWriteTo, and reading runs MergeFrom(CodedInputStream) into InternalMergeFrom, which
 * keeps unrecognised tags in _unknownFields.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;

namespace PelvaZa.SandboxControl.Protocol {

    [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
    public sealed class ListResourceGrantsRequest : pb::IMessage<ListResourceGrantsRequest>
        , pb::IBufferMessage
    {
        /// <summary>
        /// Shared parser whose factory builds an empty request that InternalMergeFrom then fills.
        /// </summary>
        private static readonly pb::MessageParser<ListResourceGrantsRequest> _parser = new pb::MessageParser<ListResourceGrantsRequest>(() => new ListResourceGrantsRequest());
        /// <summary>
        /// Fields whose tags this type does not match; null until one is read or merged, and
        /// written back after the known fields.
        /// </summary>
        private pb::UnknownFieldSet _unknownFields;
        /// <summary>
        /// Only bit 0 is used, recording whether MaxResults has been assigned; the string fields
        /// need no bit because null marks them unset.
        /// </summary>
        private int _hasBits0;

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public static pb::MessageParser<ListResourceGrantsRequest> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public static pbr::MessageDescriptor Descriptor {
            // Index 25 selects this message from the schema descriptor's message list and has to
            // match its position there.
            get { return global::PelvaZa.SandboxControl.Protocol.SandboxControlReflection.Descriptor.MessageTypes[25]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor {
            get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public ListResourceGrantsRequest() {
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public ListResourceGrantsRequest(ListResourceGrantsRequest other) : this() {
          // Presence bits travel with the values; strings are immutable, so sharing their
          // references still yields an independent copy.
          _hasBits0 = other._hasBits0;
          isolationContextId_ = other.isolationContextId_;
          resourceId_ = other.resourceId_;
          maxResults_ = other.maxResults_;
          scopeSandboxId_ = other.scopeSandboxId_;
          // The unknown field set is cloned so later merges into the copy leave the source's set
          // unchanged.
          _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public ListResourceGrantsRequest Clone() {
          return new ListResourceGrantsRequest(this);
        }

        /// <summary>Field number for the "isolation_context_id" field.</summary>
        public const int IsolationContextIdFieldNumber = 1;
        /// <summary>
        /// Returned by the getter while the field is unset; never stored in isolationContextId_
        /// itself.
        /// </summary>
        private readonly static string IsolationContextIdDefaultValue = "";

        private string isolationContextId_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public string IsolationContextId {
          get { return isolationContextId_ ?? IsolationContextIdDefaultValue; }
          set {
            // CheckNotNull throws ArgumentNullException on null, so null cannot be used to unset
            // the field; ClearIsolationContextId does that instead.
            isolationContextId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
          }
        }
        /// <summary>Gets whether the "isolation_context_id" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public bool HasIsolationContextId {
          // Presence is exactly non-null, so an assigned empty string counts as present and is
          // written to the wire.
          get { return isolationContextId_ != null; }
        }
        /// <summary>Clears the value of the "isolation_context_id" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public void ClearIsolationContextId() {
          isolationContextId_ = null;
        }

        /// <summary>Field number for the "resource_id" field.</summary>
        public const int ResourceIdFieldNumber = 2;
        private readonly static string ResourceIdDefaultValue = "";

        private string resourceId_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public string ResourceId {
          get { return resourceId_ ?? ResourceIdDefaultValue; }
          set {
            // Same null rule as IsolationContextId; an empty string is a valid present value.
            resourceId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
          }
        }
        /// <summary>Gets whether the "resource_id" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public bool HasResourceId {
          get { return resourceId_ != null; }
        }
        /// <summary>Clears the value of the "resource_id" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public void ClearResourceId() {
          resourceId_ = null;
        }

        /// <summary>Field number for the "max_results" field.</summary>
        public const int MaxResultsFieldNumber = 3;
        /// <summary>
        /// Returned while bit 0 is clear, so an unset limit and an explicit 0 read the same but
        /// only the explicit 0 is serialized.
        /// </summary>
        private readonly static uint MaxResultsDefaultValue = 0;

        private uint maxResults_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public uint MaxResults {
          get { if ((_hasBits0 & 1) != 0) { return maxResults_; } else { return MaxResultsDefaultValue; } }
          set {
            // Marks presence even when the value is 0.
            _hasBits0 |= 1;
            maxResults_ = value;
          }
        }
        /// <summary>Gets whether the "max_results" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public bool HasMaxResults {
          get { return (_hasBits0 & 1) != 0; }
        }
        /// <summary>Clears the value of the "max_results" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public void ClearMaxResults() {
          // Clears only the bit; maxResults_ keeps its old value, hidden by the getter until the
          // next assignment.
          _hasBits0 &= ~1;
        }

        /// <summary>Field number for the "scope_sandbox_id" field.</summary>
        public const int ScopeSandboxIdFieldNumber = 4;
        private readonly static string ScopeSandboxIdDefaultValue = "";

        private string scopeSandboxId_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public string ScopeSandboxId {
          get { return scopeSandboxId_ ?? ScopeSandboxIdDefaultValue; }
          set {
            // Null is rejected here as well; ClearScopeSandboxId is the only way back to the unset
            // state.
            scopeSandboxId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
          }
        }
        /// <summary>Gets whether the "scope_sandbox_id" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public bool HasScopeSandboxId {
          get { return scopeSandboxId_ != null; }
        }
        /// <summary>Clears the value of the "scope_sandbox_id" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public void ClearScopeSandboxId() {
          scopeSandboxId_ = null;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public override bool Equals(object other) {
          return Equals(other as ListResourceGrantsRequest);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public bool Equals(ListResourceGrantsRequest other) {
          if (ReferenceEquals(other, null)) {
            return false;
          }
          if (ReferenceEquals(other, this)) {
            return true;
          }
          // Strings compare by value through the getters, which return the empty default when a
          // field is unset.
          if (IsolationContextId != other.IsolationContextId) return false;
          if (ResourceId != other.ResourceId) return false;
          // Unset and 0 compare equal here; the hash agrees because 0u.GetHashCode() is 0 and
          // XORing it changes nothing.
          if (MaxResults != other.MaxResults) return false;
          if (ScopeSandboxId != other.ScopeSandboxId) return false;
          return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public override int GetHashCode() {
          int hash = 1;
          // Starts at 1 and XORs in only present fields; for example a request holding only
          // MaxResults = 5 hashes to 1 ^ 5 = 4.
          if (HasIsolationContextId) hash ^= IsolationContextId.GetHashCode();
          if (HasResourceId) hash ^= ResourceId.GetHashCode();
          if (HasMaxResults) hash ^= MaxResults.GetHashCode();
          if (HasScopeSandboxId) hash ^= ScopeSandboxId.GetHashCode();
          if (_unknownFields != null) {
            hash ^= _unknownFields.GetHashCode();
          }
          return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public override string ToString() {
          return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output) {
          output.WriteRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
          if (HasIsolationContextId) {
            // Tag 10 is field 1 with wire type 2, a length-delimited string.
            output.WriteRawTag(10);
            output.WriteString(IsolationContextId);
          }
          if (HasResourceId) {
            // Tag 18 is 2 << 3 | 2, a length-delimited string for field 2.
            output.WriteRawTag(18);
            output.WriteString(ResourceId);
          }
          if (HasMaxResults) {
            // Tag 24 is 3 << 3 | 0, a varint for field 3.
            output.WriteRawTag(24);
            output.WriteUInt32(MaxResults);
          }
          if (HasScopeSandboxId) {
            // Tag 34 is 4 << 3 | 2, a length-delimited string for field 4.
            output.WriteRawTag(34);
            output.WriteString(ScopeSandboxId);
          }
          if (_unknownFields != null) {
            // Unknown fields are written last so they come back unchanged after a round trip.
            _unknownFields.WriteTo(ref output);
          }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public int CalculateSize() {
          int size = 0;
          if (HasIsolationContextId) {
            // One byte per tag since every field number here is below 16, plus the string's length
            // prefix and its UTF-8 bytes.
            size += 1 + pb::CodedOutputStream.ComputeStringSize(IsolationContextId);
          }
          if (HasResourceId) {
            size += 1 + pb::CodedOutputStream.ComputeStringSize(ResourceId);
          }
          if (HasMaxResults) {
            // Varint size of the limit: 100 takes 1 byte and 300 takes 2, giving 2 or 3 bytes with
            // the tag.
            size += 1 + pb::CodedOutputStream.ComputeUInt32Size(MaxResults);
          }
          if (HasScopeSandboxId) {
            size += 1 + pb::CodedOutputStream.ComputeStringSize(ScopeSandboxId);
          }
          if (_unknownFields != null) {
            size += _unknownFields.CalculateSize();
          }
          return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public void MergeFrom(ListResourceGrantsRequest other) {
          if (other == null) {
            return;
          }
          // Only fields present in other are copied; absent ones leave this request's values
          // untouched.
          if (other.HasIsolationContextId) {
            IsolationContextId = other.IsolationContextId;
          }
          if (other.HasResourceId) {
            ResourceId = other.ResourceId;
          }
          if (other.HasMaxResults) {
            MaxResults = other.MaxResults;
          }
          if (other.HasScopeSandboxId) {
            ScopeSandboxId = other.ScopeSandboxId;
          }
          // Unknown fields from other are added to this request's set.
          _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input) {
          input.ReadRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
          uint tag;
          // ReadTag returns 0 at the end of the input or the current length limit, ending the
          // loop.
          while ((tag = input.ReadTag()) != 0) {
            switch(tag) {
              default:
                // Unmatched tags, including a known field number with a different wire type, are
                // kept instead of dropped.
                _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                break;
              case 10: {
                // A repeated tag overwrites the earlier string; ReadString decodes the
                // length-prefixed UTF-8 bytes.
                IsolationContextId = input.ReadString();
                break;
              }
              case 18: {
                ResourceId = input.ReadString();
                break;
              }
              case 24: {
                // ReadUInt32 decodes a varint, and the setter also sets bit 0 so the limit becomes
                // present.
                MaxResults = input.ReadUInt32();
                break;
              }
              case 34: {
                ScopeSandboxId = input.ReadString();
                break;
              }
            }
          }
        }
    }

}
