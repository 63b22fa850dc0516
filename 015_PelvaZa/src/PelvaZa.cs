/*
 * Defines three protobuf message classes: a network configuration holding an optional name and a
 * list of RuntimeNetworkHost messages, a launch command carrying four optional byte-string fields
 * and a repeated byte-string list, and a launch result carrying an optional unsigned pid. Each
 * class follows the same path: a static parser builds an empty instance and fills it through
 * InternalMergeFrom, which reads tags until the input ends. InternalWriteTo emits the set fields
 * in field-number order, followed by any preserved unknown fields, and CalculateSize must count
 * exactly what that writer emits. Presence is tracked per field: a null backing reference marks an
 * unset string or byte string, and a bit in _hasBits0 marks an unset pid. An unset field therefore
 * reads as its default but is skipped on the wire.
 */
#pragma warning disable 1591, 0612, 3021, 8981

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;

namespace PelvaZa {

  #region Messages
  /// <summary>
  /// Makes the debugger show the JSON diagnostic text from ToString instead of the bare type name.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class NetworkConfiguration : pb::IMessage<NetworkConfiguration>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser whose factory yields a fresh empty instance that parsing then fills, so every
    /// parsed message starts with no fields set.
    /// </summary>
    private static readonly pb::MessageParser<NetworkConfiguration> _parser = new pb::MessageParser<NetworkConfiguration>(() => new NetworkConfiguration());
    /// <summary>
    /// Holds fields read with tags this class does not recognise; it stays null until one appears,
    /// and it is written back after the known fields, so such data survives a parse-and-write round
    /// trip.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<NetworkConfiguration> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 11 is this message's position among the message types of the VmApiReflection file
      // descriptor; it must stay in step with that descriptor, because reflection and ToString
      // rely on it.
      get { return global::PelvaZa.VmApiReflection.Descriptor.MessageTypes[11]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public NetworkConfiguration() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public NetworkConfiguration(NetworkConfiguration other) : this() {
      // Copying the reference is enough because strings are immutable; a null here keeps the name
      // unset in the copy as well.
      networkNameA_ = other.networkNameA_;
      // The copy gets its own list, so adding or removing hosts on one object does not change the
      // other.
      hosts_ = other.hosts_.Clone();
      // Unknown fields are cloned too, so the copy serialises the same bytes as the original.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public NetworkConfiguration Clone() {
      return new NetworkConfiguration(this);
    }

    /// <summary>Field number for the "network_name_a" field.</summary>
    public const int NetworkNameAFieldNumber = 1;
    private static readonly string NetworkNameADefaultValue = "";

    private string networkNameA_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string NetworkNameA {
      // Reading an unset name returns the empty string rather than null, so HasNetworkNameA is the
      // only way to tell unset from set-to-empty.
      get { return networkNameA_ ?? NetworkNameADefaultValue; }
      set {
        // Null is rejected with an exception, so a null backing field can only mean unset, reached
        // through ClearNetworkNameA or a fresh instance.
        networkNameA_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the network_name_a field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasNetworkNameA {
      get { return networkNameA_ != null; }
    }
    /// <summary>Clears the value of the network_name_a field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearNetworkNameA() {
      networkNameA_ = null;
    }

    /// <summary>Field number for the "hosts" field.</summary>
    public const int HostsFieldNumber = 2;
    /// <summary>
    /// Tag 18 is field 2 shifted left three bits, ORed with wire type 2 (length-delimited): (2
    /// &lt;&lt; 3) | 2 = 18. The codec uses it for each host, and it must match case 18 in
    /// InternalMergeFrom.
    /// </summary>
    private static readonly pb::FieldCodec<global::PelvaZa.RuntimeNetworkHost> _repeated_hosts_codec
        = pb::FieldCodec.ForMessage(18, global::PelvaZa.RuntimeNetworkHost.Parser);
    /// <summary>
    /// Readonly and never null, so callers change the hosts through Hosts rather than replacing the
    /// list; an empty list writes nothing.
    /// </summary>
    private readonly pbc::RepeatedField<global::PelvaZa.RuntimeNetworkHost> hosts_ = new pbc::RepeatedField<global::PelvaZa.RuntimeNetworkHost>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<global::PelvaZa.RuntimeNetworkHost> Hosts {
      get { return hosts_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as NetworkConfiguration);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(NetworkConfiguration other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Compares through the getter, so an unset name and a name set to the empty string count as
      // equal here.
      if (NetworkNameA != other.NetworkNameA) return false;
      // RepeatedField equality compares hosts element by element in order, so the same hosts in
      // another order make the messages unequal.
      if(!hosts_.Equals(other.hosts_)) return false;
      // Unknown fields take part in equality: two messages with the same known fields differ if
      // only one kept extra unrecognised data.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Starts at 1 and XORs in the hash of the name when set, the hosts list, and any unknown
      // fields.
      int hash = 1;
      if (HasNetworkNameA) hash ^= NetworkNameA.GetHashCode();
      hash ^= hosts_.GetHashCode();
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
      // Hands off to the library, which calls InternalWriteTo below through IBufferMessage.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // The name is written only when set; tag 10 is (1 << 3) | 2, and it is followed by a length
      // prefix and the string's UTF-8 bytes.
      if (HasNetworkNameA) {
        output.WriteRawTag(10);
        output.WriteString(NetworkNameA);
      }
      // Writes one tag-18 record per host, each a length prefix followed by that host's own bytes;
      // an empty list writes nothing.
      hosts_.WriteTo(ref output, _repeated_hosts_codec);
      // Unknown fields go last, after all known fields.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (HasNetworkNameA) {
        // A set name costs one tag byte, since tags under 128 fit in one varint byte, plus
        // ComputeStringSize, which counts the length prefix and the bytes: "abc" gives 1 + 1 + 3 =
        // 5.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(NetworkNameA);
      }
      // Must add exactly what InternalWriteTo emits; a mismatch corrupts the length prefix
      // whenever this message is nested inside another.
      size += hosts_.CalculateSize(_repeated_hosts_codec);
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(NetworkConfiguration other) {
      // A null source merges nothing rather than throwing.
      if (other == null) {
        return;
      }
      // Only a set name overwrites this one; an unset name in other leaves the current value in
      // place.
      if (other.HasNetworkNameA) {
        NetworkNameA = other.NetworkNameA;
      }
      // Hosts are appended, not replaced, so merging two configurations with one host each yields
      // two hosts.
      hosts_.Add(other.hosts_);
      // Unknown fields from other are combined with this object's own rather than replacing them.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Delegates to the library, which calls InternalMergeFrom below; values already set here
      // stay unless the input carries the same field.
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input or of the current length-limited message, which
      // ends the loop.
      while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
          default:
            // Any other tag is kept in _unknownFields rather than dropped, including a known field
            // number with an unexpected wire type, such as field 1 as varint tag 8.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // If the name appears more than once, the last value read wins.
            NetworkNameA = input.ReadString();
            break;
          }
          case 18: {
            // Each tag-18 record appends one host, parsed by RuntimeNetworkHost.Parser.
            hosts_.AddEntriesFrom(ref input, _repeated_hosts_codec);
            break;
          }
        }
      }
    }
  }

  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class LaunchInSandboxCommand : pb::IMessage<LaunchInSandboxCommand>
      , pb::IBufferMessage
  {
    private static readonly pb::MessageParser<LaunchInSandboxCommand> _parser = new pb::MessageParser<LaunchInSandboxCommand>(() => new LaunchInSandboxCommand());
    /// <summary>
    /// Collects unrecognised tags during parsing so they are written back unchanged.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<LaunchInSandboxCommand> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 12 is this message's position in the same VmApiReflection descriptor and must match
      // it.
      get { return global::PelvaZa.VmApiReflection.Descriptor.MessageTypes[12]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public LaunchInSandboxCommand() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public LaunchInSandboxCommand(LaunchInSandboxCommand other) : this() {
      // ByteString is immutable, so the original and the copy can share references; a null stays
      // null, so presence carries over to the copy.
      verbW_ = other.verbW_;
      fileW_ = other.fileW_;
      parametersW_ = other.parametersW_;
      directoryW_ = other.directoryW_;
      // The copy gets its own list of entries, separate from the original's.
      mergeFilesW_ = other.mergeFilesW_.Clone();
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public LaunchInSandboxCommand Clone() {
      return new LaunchInSandboxCommand(this);
    }

    /// <summary>Field number for the "verb_w" field.</summary>
    public const int VerbWFieldNumber = 1;
    /// <summary>
    /// An unset field reads as ByteString.Empty; for all four byte fields, presence lives only in
    /// whether the backing reference is null.
    /// </summary>
    private static readonly pb::ByteString VerbWDefaultValue = pb::ByteString.Empty;

    private pb::ByteString verbW_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pb::ByteString VerbW {
      get { return verbW_ ?? VerbWDefaultValue; }
      set {
        // Null is rejected with an exception, so only ClearVerbW or a fresh instance leaves the
        // field unset.
        verbW_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the verb_w field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasVerbW {
      get { return verbW_ != null; }
    }
    /// <summary>Clears the value of the verb_w field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearVerbW() {
      verbW_ = null;
    }

    /// <summary>Field number for the "file_w" field.</summary>
    public const int FileWFieldNumber = 2;
    private static readonly pb::ByteString FileWDefaultValue = pb::ByteString.Empty;

    private pb::ByteString fileW_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pb::ByteString FileW {
      get { return fileW_ ?? FileWDefaultValue; }
      set {
        fileW_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the file_w field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasFileW {
      get { return fileW_ != null; }
    }
    /// <summary>Clears the value of the file_w field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearFileW() {
      fileW_ = null;
    }

    /// <summary>Field number for the "parameters_w" field.</summary>
    public const int ParametersWFieldNumber = 3;
    private static readonly pb::ByteString ParametersWDefaultValue = pb::ByteString.Empty;

    private pb::ByteString parametersW_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pb::ByteString ParametersW {
      get { return parametersW_ ?? ParametersWDefaultValue; }
      set {
        parametersW_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the parameters_w field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasParametersW {
      get { return parametersW_ != null; }
    }
    /// <summary>Clears the value of the parameters_w field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearParametersW() {
      parametersW_ = null;
    }

    /// <summary>Field number for the "directory_w" field.</summary>
    public const int DirectoryWFieldNumber = 4;
    private static readonly pb::ByteString DirectoryWDefaultValue = pb::ByteString.Empty;

    private pb::ByteString directoryW_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pb::ByteString DirectoryW {
      get { return directoryW_ ?? DirectoryWDefaultValue; }
      set {
        directoryW_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the directory_w field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasDirectoryW {
      get { return directoryW_ != null; }
    }
    /// <summary>Clears the value of the directory_w field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearDirectoryW() {
      directoryW_ = null;
    }

    /// <summary>Field number for the "merge_files_w" field.</summary>
    public const int MergeFilesWFieldNumber = 5;
    /// <summary>
    /// Tag 42 is (5 &lt;&lt; 3) | 2; each entry is written as its own tag-42 record.
    /// </summary>
    private static readonly pb::FieldCodec<pb::ByteString> _repeated_mergeFilesW_codec
        = pb::FieldCodec.ForBytes(42);
    /// <summary>
    /// Readonly list that is never null; callers add or remove entries through MergeFilesW.
    /// </summary>
    private readonly pbc::RepeatedField<pb::ByteString> mergeFilesW_ = new pbc::RepeatedField<pb::ByteString>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<pb::ByteString> MergeFilesW {
      get { return mergeFilesW_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as LaunchInSandboxCommand);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(LaunchInSandboxCommand other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // ByteString equality compares contents, not references, so two separately read byte strings
      // holding the same bytes match.
      if (VerbW != other.VerbW) return false;
      if (FileW != other.FileW) return false;
      if (ParametersW != other.ParametersW) return false;
      if (DirectoryW != other.DirectoryW) return false;
      // Entries are compared in order, so the same entries in another order make the commands
      // unequal.
      if(!mergeFilesW_.Equals(other.mergeFilesW_)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // Each optional field adds to the hash only when set; the list and any unknown fields always
      // take part.
      if (HasVerbW) hash ^= VerbW.GetHashCode();
      if (HasFileW) hash ^= FileW.GetHashCode();
      if (HasParametersW) hash ^= ParametersW.GetHashCode();
      if (HasDirectoryW) hash ^= DirectoryW.GetHashCode();
      hash ^= mergeFilesW_.GetHashCode();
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
      // Writes the four optional fields in field-number order with tags 10, 18, 26 and 34, each
      // being n << 3 | 2. Unset fields are skipped, while a field set to empty is still written as
      // a tag and a zero length.
      if (HasVerbW) {
        output.WriteRawTag(10);
        output.WriteBytes(VerbW);
      }
      if (HasFileW) {
        output.WriteRawTag(18);
        output.WriteBytes(FileW);
      }
      if (HasParametersW) {
        output.WriteRawTag(26);
        output.WriteBytes(ParametersW);
      }
      if (HasDirectoryW) {
        output.WriteRawTag(34);
        output.WriteBytes(DirectoryW);
      }
      // Each entry becomes one tag-42 record; an empty list writes nothing.
      mergeFilesW_.WriteTo(ref output, _repeated_mergeFilesW_codec);
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (HasVerbW) {
        // A set 4-byte field costs 1 tag byte, 1 length byte and 4 data bytes, 6 in all; a set but
        // empty field still costs 2.
        size += 1 + pb::CodedOutputStream.ComputeBytesSize(VerbW);
      }
      if (HasFileW) {
        size += 1 + pb::CodedOutputStream.ComputeBytesSize(FileW);
      }
      if (HasParametersW) {
        size += 1 + pb::CodedOutputStream.ComputeBytesSize(ParametersW);
      }
      if (HasDirectoryW) {
        size += 1 + pb::CodedOutputStream.ComputeBytesSize(DirectoryW);
      }
      // Adds one tag byte, one length prefix and the data for every list entry, matching what the
      // writer emits.
      size += mergeFilesW_.CalculateSize(_repeated_mergeFilesW_codec);
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(LaunchInSandboxCommand other) {
      if (other == null) {
        return;
      }
      // Each optional field from other overwrites this one only when set there, so merging a
      // command that sets only FileW keeps this object's verb, parameters and directory.
      if (other.HasVerbW) {
        VerbW = other.VerbW;
      }
      if (other.HasFileW) {
        FileW = other.FileW;
      }
      if (other.HasParametersW) {
        ParametersW = other.ParametersW;
      }
      if (other.HasDirectoryW) {
        DirectoryW = other.DirectoryW;
      }
      // Entries from other are appended after this object's own, keeping their order.
      mergeFilesW_.Add(other.mergeFilesW_);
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
          // Singular fields overwrite on repeat, so a later tag 10 replaces an earlier verb.
          case 10: {
            VerbW = input.ReadBytes();
            break;
          }
          case 18: {
            FileW = input.ReadBytes();
            break;
          }
          case 26: {
            ParametersW = input.ReadBytes();
            break;
          }
          case 34: {
            DirectoryW = input.ReadBytes();
            break;
          }
          case 42: {
            // Each tag-42 record appends one entry, in the order read.
            mergeFilesW_.AddEntriesFrom(ref input, _repeated_mergeFilesW_codec);
            break;
          }
        }
      }
    }
  }

  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class LaunchInSandboxResult : pb::IMessage<LaunchInSandboxResult>
      , pb::IBufferMessage
  {
    private static readonly pb::MessageParser<LaunchInSandboxResult> _parser = new pb::MessageParser<LaunchInSandboxResult>(() => new LaunchInSandboxResult());
    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// Bit 0 marks Pid as set; a uint cannot be null, so its presence needs this separate bit.
    /// </summary>
    private int _hasBits0;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<LaunchInSandboxResult> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 13 is this message's position in the VmApiReflection descriptor and must match it.
      get { return global::PelvaZa.VmApiReflection.Descriptor.MessageTypes[13]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public LaunchInSandboxResult() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public LaunchInSandboxResult(LaunchInSandboxResult other) : this() {
      // Copies the presence bits along with the value; without them, the copy would report Pid as
      // unset.
      _hasBits0 = other._hasBits0;
      pid_ = other.pid_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public LaunchInSandboxResult Clone() {
      return new LaunchInSandboxResult(this);
    }

    /// <summary>Field number for the "pid" field.</summary>
    public const int PidFieldNumber = 1;
    private static readonly uint PidDefaultValue = 0;

    private uint pid_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint Pid {
      // Returns the stored value only when bit 0 is set and 0 otherwise; after ClearPid the old
      // value remains in pid_ but is hidden.
      get { if ((_hasBits0 & 1) != 0) { return pid_; } else { return PidDefaultValue; } }
      set {
        // Setting any value, 0 included, marks the field present.
        _hasBits0 |= 1;
        pid_ = value;
      }
    }
    /// <summary>Gets whether the "pid" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasPid {
      get { return (_hasBits0 & 1) != 0; }
    }
    /// <summary>Clears the value of the "pid" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearPid() {
      // Clears only bit 0, leaving the other bits of _hasBits0 untouched; pid_ keeps its old value
      // until the next set.
      _hasBits0 &= ~1;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as LaunchInSandboxResult);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(LaunchInSandboxResult other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Compares through the getter, so an unset pid and one explicitly set to 0 count as equal
      // here.
      if (Pid != other.Pid) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      if (HasPid) hash ^= Pid.GetHashCode();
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
      if (HasPid) {
        // Tag 8 is (1 << 3) | 0, a varint field. A pid explicitly set to 0 is still written,
        // because the check is on presence, not on value.
        output.WriteRawTag(8);
        output.WriteUInt32(Pid);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (HasPid) {
        // A varint takes one byte per seven bits: pid 300 needs 2 bytes, so the field costs 1 + 2
        // = 3, while a pid set to 0 costs 2.
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(Pid);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(LaunchInSandboxResult other) {
      if (other == null) {
        return;
      }
      if (other.HasPid) {
        // Only a set pid in other overwrites this one.
        Pid = other.Pid;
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
          case 8: {
            // Assigning through Pid also sets bit 0, so a parsed pid of 0 still reports HasPid as
            // true.
            Pid = input.ReadUInt32();
            break;
          }
        }
      }
    }
  }

  #endregion

}
