using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#region Designer generated code
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace PelvaZa {
    /// <summary>
    ///  represents a around mapping.
    /// </summary>
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class RuntimeObjectMapping : pb::IMessage<RuntimeObjectMapping>
        , pb::IBufferMessage
    {
        private pb::UnknownFieldSet _unknownFields;
        private int _hasBits0;

        private static readonly pb::MessageParser<RuntimeObjectMapping> _parser = new pb::MessageParser<RuntimeObjectMapping>(() => new RuntimeObjectMapping());

        private static readonly int TypeDefaultValue = 0;
        private static readonly pb::ByteString NameWDefaultValue = pb::ByteString.Empty;
        private static readonly pb::ByteString MappedNameWDefaultValue = pb::ByteString.Empty;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static pb::MessageParser<RuntimeObjectMapping> Parser { get { return _parser; } }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static pbr::MessageDescriptor Descriptor {
            get { return global::PelvaZa.VmApiReflection.Descriptor.MessageTypes[2]; }
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor {
            get { return Descriptor; }
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public RuntimeObjectMapping() {
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public RuntimeObjectMapping(RuntimeObjectMapping other) : this() {
            _hasBits0 = other._hasBits0;
            type_ = other.type_;
            nameW_ = other.nameW_;
            mappedNameW_ = other.mappedNameW_;
            _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public RuntimeObjectMapping Clone() {
            return new RuntimeObjectMapping(this);
        }

        /// <summary>Field number for the "type" field.</summary>
        public const int TypeFieldNumber = 1;
        private int type_;
        /// <summary>
        ///  the object type, defined by TripleObjectTypeEnum.
        /// </summary>
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int Type {
            get { if ((_hasBits0 & 1) != 0) { return type_; } else { return TypeDefaultValue; } }
            set {
                _hasBits0 |= 1;
                type_ = value;
            }
        }
        /// <summary>Gets whether the "type" field is set</summary>
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool HasType {
            get { return (_hasBits0 & 1) != 0; }
        }
        /// <summary>Clears the value of the "type" field</summary>
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void ClearType() {
            _hasBits0 &= ~1;
        }

        /// <summary>Field number for the "name_w" field.</summary>
        public const int NameWFieldNumber = 2;
        private pb::ByteString nameW_;
        /// <summary>
        ///  the webassembly name or number.
        /// </summary>
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public pb::ByteString NameW {
            get { return nameW_ ?? NameWDefaultValue; }
            set {
                nameW_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }
        /// <summary>Gets whether the "name_w" field is set</summary>
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool HasNameW {
            get { return nameW_ != null; }
        }
        /// <summary>Clears the value of the "name_w" field</summary>
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void ClearNameW() {
            nameW_ = null;
        }

        /// <summary>Field number for the "mapped_name_w" field.</summary>
        public const int MappedNameWFieldNumber = 3;
        private pb::ByteString mappedNameW_;
        /// <summary>
        ///  the mapped linux name or number.
        /// </summary>
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public pb::ByteString MappedNameW {
            get { return mappedNameW_ ?? MappedNameWDefaultValue; }
            set {
                mappedNameW_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }
        /// <summary>Gets whether the "mapped_name_w" field is set</summary>
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool HasMappedNameW {
            get { return mappedNameW_ != null; }
        }
        /// <summary>Clears the value of the "mapped_name_w" field</summary>
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void ClearMappedNameW() {
            mappedNameW_ = null;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override bool Equals(object other) {
            return Equals(other as RuntimeObjectMapping);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool Equals(RuntimeObjectMapping other) {
            if (ReferenceEquals(other, null)) {
                return false;
            }
            if (ReferenceEquals(other, this)) {
                return true;
            }
            if (Type != other.Type) return false;
            if (NameW != other.NameW) return false;
            if (MappedNameW != other.MappedNameW) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override int GetHashCode() {
            int hash = 1;
            if (HasType) hash ^= Type.GetHashCode();
            if (HasNameW) hash ^= NameW.GetHashCode();
            if (HasMappedNameW) hash ^= MappedNameW.GetHashCode();
            if (_unknownFields != null) {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override string ToString() {
            return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output) {
            output.WriteRawMessage(this);
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
            if (HasType) {
                output.WriteRawTag(8);
                output.WriteInt32(Type);
            }
            if (HasNameW) {
                output.WriteRawTag(18);
                output.WriteBytes(NameW);
            }
            if (HasMappedNameW) {
                output.WriteRawTag(26);
                output.WriteBytes(MappedNameW);
            }
            if (_unknownFields != null) {
                _unknownFields.WriteTo(ref output);
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int CalculateSize() {
            int size = 0;
            if (HasType) {
                size += 1 + pb::CodedOutputStream.ComputeInt32Size(Type);
            }
            if (HasNameW) {
                size += 1 + pb::CodedOutputStream.ComputeBytesSize(NameW);
            }
            if (HasMappedNameW) {
                size += 1 + pb::CodedOutputStream.ComputeBytesSize(MappedNameW);
            }
            if (_unknownFields != null) {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(RuntimeObjectMapping other) {
            if (other == null) {
                return;
            }
            if (other.HasType) {
                Type = other.Type;
            }
            if (other.HasNameW) {
                NameW = other.NameW;
            }
            if (other.HasMappedNameW) {
                MappedNameW = other.MappedNameW;
            }
            _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input) {
            input.ReadRawMessage(this);
        }
        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
            uint tag;
            while ((tag = input.ReadTag()) != 0) {
                switch(tag) {
                    default:
                        _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 8: {
                        Type = input.ReadInt32();
                        break;
                    }
                    case 18: {
                        NameW = input.ReadBytes();
                        break;
                    }
                    case 26: {
                        MappedNameW = input.ReadBytes();
                        break;
                    }
                }
            }
        }

        public string ToProtocolString() 
        {
            return string.Format("{0}://{1}:{2}",ObjectTypeEnum,NameString,MappedNameString);
        }

        public string NameString 
        {
            get
            {
                 return this.NameW.ToStringUtf8();
            }
               
            
        }

        public string MappedNameString 
        {
            get
            {
                 return this.MappedNameW.ToStringUtf8();
            }
               
            
        }

        public  ObjectType ObjectTypeEnum 
        {
            get 
            {
                return (ObjectType)this.Type;
            }
            set
            {
                this.Type =(int)value;
            }
            
        }


        public  enum ObjectType : int
        {
            Unknown=0,
            Pipe=1,
            Kernel=2,
            File=3
        }

    }

    #endregion Designer generated code
}
