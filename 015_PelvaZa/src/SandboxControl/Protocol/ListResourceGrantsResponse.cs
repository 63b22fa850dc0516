/*
 * Returns the grants found by a list query as a repeated nested message field, plus an optional
 * truncated flag whose presence lives in bit 0 of _hasBits0. The grants list is created once, is
 * readonly and is exposed directly, so callers add to it or clear it in place and it is never
 * null. Writing, sizing and parsing of the list all go through the shared _repeated_grants_codec,
 * which pairs tag 10 with the grant parser, while the flag is handled inline. MergeFrom appends
 * grants rather than replacing them, and unrecognised tags are kept in _unknownFields and written
 * back after the known fields.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;

namespace PelvaZa.SandboxControl.Protocol {

    [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
    public sealed class ListResourceGrantsResponse : pb::IMessage<ListResourceGrantsResponse>
        , pb::IBufferMessage
    {
        private static readonly pb::MessageParser<ListResourceGrantsResponse> _parser = new pb::MessageParser<ListResourceGrantsResponse>(() => new ListResourceGrantsResponse());
        private pb::UnknownFieldSet _unknownFields;
        /// <summary>
        /// Bit 0 records whether Truncated was assigned; the repeated grants field needs no bit.
        /// </summary>
        private int _hasBits0;

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public static pb::MessageParser<ListResourceGrantsResponse> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public static pbr::MessageDescriptor Descriptor {
            // Index 26 selects this message from the schema descriptor's message list and has to
            // match its position there.
            get { return global::PelvaZa.SandboxControl.Protocol.SandboxControlReflection.Descriptor.MessageTypes[26]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor {
            get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public ListResourceGrantsResponse() {
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public ListResourceGrantsResponse(ListResourceGrantsResponse other) : this() {
          _hasBits0 = other._hasBits0;
          // RepeatedField.Clone also clones each message element, so the copy shares no grant
          // objects with the source.
          grants_ = other.grants_.Clone();
          truncated_ = other.truncated_;
          _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public ListResourceGrantsResponse Clone() {
          return new ListResourceGrantsResponse(this);
        }

        /// <summary>Field number for the "grants" field.</summary>
        public const int GrantsFieldNumber = 1;
        /// <summary>
        /// Pairs tag 10 (field 1, wire type 2) with the grant parser; each element is written as
        /// its own tag followed by a length-prefixed message.
        /// </summary>
        private static readonly pb::FieldCodec<global::PelvaZa.SandboxControl.Protocol.ResourceGrantDescriptor> _repeated_grants_codec
            = pb::FieldCodec.ForMessage(10, global::PelvaZa.SandboxControl.Protocol.ResourceGrantDescriptor.Parser);
        /// <summary>
        /// Readonly and initialised here, so Grants never returns null and an empty list writes
        /// nothing.
        /// </summary>
        private readonly pbc::RepeatedField<global::PelvaZa.SandboxControl.Protocol.ResourceGrantDescriptor> grants_ = new pbc::RepeatedField<global::PelvaZa.SandboxControl.Protocol.ResourceGrantDescriptor>();
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public pbc::RepeatedField<global::PelvaZa.SandboxControl.Protocol.ResourceGrantDescriptor> Grants {
          get { return grants_; }
        }

        /// <summary>Field number for the "truncated" field.</summary>
        public const int TruncatedFieldNumber = 2;
        private readonly static bool TruncatedDefaultValue = false;

        private bool truncated_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public bool Truncated {
          // Returns false while bit 0 is clear, even if a value set earlier is still stored.
          get { if ((_hasBits0 & 1) != 0) { return truncated_; } else { return TruncatedDefaultValue; } }
          set {
            _hasBits0 |= 1;
            truncated_ = value;
          }
        }
        /// <summary>Gets whether the "truncated" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public bool HasTruncated {
          get { return (_hasBits0 & 1) != 0; }
        }
        /// <summary>Clears the value of the "truncated" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public void ClearTruncated() {
          // Clears only the bit; truncated_ keeps its old value, hidden by the getter.
          _hasBits0 &= ~1;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public override bool Equals(object other) {
          return Equals(other as ListResourceGrantsResponse);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public bool Equals(ListResourceGrantsResponse other) {
          if (ReferenceEquals(other, null)) {
            return false;
          }
          if (ReferenceEquals(other, this)) {
            return true;
          }
          // RepeatedField.Equals compares count and each element in order, so the same grants in a
          // different order are unequal.
          if(!grants_.Equals(other.grants_)) return false;
          if (Truncated != other.Truncated) return false;
          return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public override int GetHashCode() {
          int hash = 1;
          // The list's hash is mixed in even when it is empty, because a repeated field has no
          // presence bit.
          hash ^= grants_.GetHashCode();
          if (HasTruncated) hash ^= Truncated.GetHashCode();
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
          // Writes one tag-10 record per grant in list order; an empty list writes nothing.
          grants_.WriteTo(ref output, _repeated_grants_codec);
          if (HasTruncated) {
            // Tag 16 is field 2 with wire type 0, a varint.
            output.WriteRawTag(16);
            output.WriteBool(Truncated);
          }
          if (_unknownFields != null) {
            _unknownFields.WriteTo(ref output);
          }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public int CalculateSize() {
          int size = 0;
          // Sums the tag byte, length prefix and body of each grant through the same codec that
          // writes them, keeping size and output in step.
          size += grants_.CalculateSize(_repeated_grants_codec);
          if (HasTruncated) {
            // One tag byte plus one varint byte for the bool.
            size += 1 + 1;
          }
          if (_unknownFields != null) {
            size += _unknownFields.CalculateSize();
          }
          return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public void MergeFrom(ListResourceGrantsResponse other) {
          if (other == null) {
            return;
          }
          // Appends other's grants after the existing ones, so merging the same response twice
          // lists its grants twice.
          grants_.Add(other.grants_);
          if (other.HasTruncated) {
            // Copied only when present in other, so an unset flag there never overwrites this one.
            Truncated = other.Truncated;
          }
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
                _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                break;
              case 10: {
                // Each tag-10 record parses one grant and appends it, so grants arrive in wire
                // order and repeated records accumulate.
                grants_.AddEntriesFrom(ref input, _repeated_grants_codec);
                break;
              }
              case 16: {
                // A later tag 16 overwrites an earlier one, and the setter marks the flag present.
                Truncated = input.ReadBool();
                break;
              }
            }
          }
        }
    }

}
