/*
 * Holds the reply to a resource grant creation: an optional nested grant message and an optional
 * already-existed flag, with presence tracked for each field. Serialization goes through WriteTo,
 * which hands the message to the buffer writer that calls InternalWriteTo, and CalculateSize must
 * agree byte for byte with that output. Parsing runs from MergeFrom(CodedInputStream) into
 * InternalMergeFrom, which dispatches on wire tags and keeps any unrecognised field in
 * _unknownFields so it is written back out unchanged. Equality, hashing, cloning and message
 * merging all read the same presence state, so an unset flag is not serialized while an explicit
 * false is.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;

namespace PelvaZa.SandboxControl.Protocol {

    [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
    public sealed class CreateResourceGrantResponse : pb::IMessage<CreateResourceGrantResponse>
        , pb::IBufferMessage
    {
        /// <summary>
        /// Shared parser whose factory builds an empty instance that parsing then fills through
        /// InternalMergeFrom.
        /// </summary>
        private static readonly pb::MessageParser<CreateResourceGrantResponse> _parser = new pb::MessageParser<CreateResourceGrantResponse>(() => new CreateResourceGrantResponse());
        /// <summary>
        /// Fields whose tags this type does not match; stays null until one is read or merged, and
        /// is written after the known fields.
        /// </summary>
        private pb::UnknownFieldSet _unknownFields;
        /// <summary>
        /// Presence bits for scalar fields; bit 0 (value 1) records whether AlreadyExisted has been
        /// assigned.
        /// </summary>
        private int _hasBits0;

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public static pb::MessageParser<CreateResourceGrantResponse> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public static pbr::MessageDescriptor Descriptor {
            // Index 24 selects this message from the message list of the schema descriptor, so it
            // has to match this message's position there for reflection and JSON formatting to
            // describe this type.
            get { return global::PelvaZa.SandboxControl.Protocol.SandboxControlReflection.Descriptor.MessageTypes[24]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor {
            get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public CreateResourceGrantResponse() {
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public CreateResourceGrantResponse(CreateResourceGrantResponse other) : this() {
          // Presence bits are copied along with the values so a clone reports the same Has state
          // as its source.
          _hasBits0 = other._hasBits0;
          // The nested grant is deep-cloned so edits to the copy do not reach the source; a null
          // grant stays null.
          grant_ = other.grant_ != null ? other.grant_.Clone() : null;
          alreadyExisted_ = other.alreadyExisted_;
          _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public CreateResourceGrantResponse Clone() {
          return new CreateResourceGrantResponse(this);
        }

        /// <summary>Field number for the "grant" field.</summary>
        public const int GrantFieldNumber = 1;
        private global::PelvaZa.SandboxControl.Protocol.ResourceGrantDescriptor grant_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public global::PelvaZa.SandboxControl.Protocol.ResourceGrantDescriptor Grant {
          get { return grant_; }
          set {
            grant_ = value;
          }
        }

        /// <summary>Field number for the "already_existed" field.</summary>
        public const int AlreadyExistedFieldNumber = 2;
        private readonly static bool AlreadyExistedDefaultValue = false;

        private bool alreadyExisted_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public bool AlreadyExisted {
          // Returns false whenever the presence bit is clear, even if an older value is still
          // stored in alreadyExisted_ after ClearAlreadyExisted.
          get { if ((_hasBits0 & 1) != 0) { return alreadyExisted_; } else { return AlreadyExistedDefaultValue; } }
          set {
            // Setting any value, including false, marks the field present, so false is then
            // written to the wire.
            _hasBits0 |= 1;
            alreadyExisted_ = value;
          }
        }
        /// <summary>Gets whether the "already_existed" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public bool HasAlreadyExisted {
          get { return (_hasBits0 & 1) != 0; }
        }
        /// <summary>Clears the value of the "already_existed" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public void ClearAlreadyExisted() {
          // Only the presence bit is cleared; the stored value stays in place but is hidden by the
          // getter.
          _hasBits0 &= ~1;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public override bool Equals(object other) {
          return Equals(other as CreateResourceGrantResponse);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public bool Equals(CreateResourceGrantResponse other) {
          if (ReferenceEquals(other, null)) {
            return false;
          }
          if (ReferenceEquals(other, this)) {
            return true;
          }
          // object.Equals handles null on either side and otherwise compares the nested messages
          // by value.
          if (!object.Equals(Grant, other.Grant)) return false;
          // Compares through the getters, so an unset flag and an explicitly set false compare
          // equal.
          if (AlreadyExisted != other.AlreadyExisted) return false;
          return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public override int GetHashCode() {
          int hash = 1;
          // Starts at 1 and XORs in each present part; false.GetHashCode() is 0, so a set false
          // leaves the hash exactly as if the flag were unset.
          if (grant_ != null) hash ^= Grant.GetHashCode();
          if (HasAlreadyExisted) hash ^= AlreadyExisted.GetHashCode();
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
          // Delegates to the library, which calls InternalWriteTo below through the IBufferMessage
          // interface.
          output.WriteRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
          if (grant_ != null) {
            // Tag 10 is field 1 with wire type 2 (1 << 3 | 2), a length-delimited nested message.
            output.WriteRawTag(10);
            output.WriteMessage(Grant);
          }
          if (HasAlreadyExisted) {
            // Tag 16 is field 2 with wire type 0 (2 << 3 | 0), a varint.
            output.WriteRawTag(16);
            output.WriteBool(AlreadyExisted);
          }
          if (_unknownFields != null) {
            // Unknown fields go last, after the known fields in field-number order.
            _unknownFields.WriteTo(ref output);
          }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public int CalculateSize() {
          int size = 0;
          if (grant_ != null) {
            // One byte for tag 10 plus the length prefix and body of the nested grant.
            size += 1 + pb::CodedOutputStream.ComputeMessageSize(Grant);
          }
          if (HasAlreadyExisted) {
            // One tag byte and one varint byte, since a bool encodes as 0 or 1.
            size += 1 + 1;
          }
          if (_unknownFields != null) {
            size += _unknownFields.CalculateSize();
          }
          return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public void MergeFrom(CreateResourceGrantResponse other) {
          if (other == null) {
            return;
          }
          if (other.grant_ != null) {
            if (grant_ == null) {
              // A missing grant is created first so the incoming one merges into it field by field
              // rather than replacing it.
              Grant = new global::PelvaZa.SandboxControl.Protocol.ResourceGrantDescriptor();
            }
            Grant.MergeFrom(other.Grant);
          }
          if (other.HasAlreadyExisted) {
            // Copied only when present in other, so an unset flag there never overwrites a value
            // here.
            AlreadyExisted = other.AlreadyExisted;
          }
          // Unknown fields from other are added to this message's set.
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
          // ReadTag returns 0 at the end of the input or the current length limit, which ends the
          // loop.
          while ((tag = input.ReadTag()) != 0) {
            switch(tag) {
              default:
                // Unmatched tags, including a known field number arriving with a different wire
                // type, are kept rather than dropped.
                _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                break;
              case 10: {
                // A repeated tag 10 merges into the existing grant instead of replacing it,
                // following protobuf merge rules for embedded messages.
                if (grant_ == null) {
                  Grant = new global::PelvaZa.SandboxControl.Protocol.ResourceGrantDescriptor();
                }
                input.ReadMessage(Grant);
                break;
              }
              case 16: {
                // A later occurrence of tag 16 overwrites an earlier one, and the setter also
                // marks the field present.
                AlreadyExisted = input.ReadBool();
                break;
              }
            }
          }
        }
    }

}
