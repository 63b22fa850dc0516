/*
 * Holds a capabilities reply as a protobuf message of fifty optional scalar fields: mostly
 * booleans, plus a protocol number, a contract number, a byte budget, a rollout enum and a Windows
 * version string. Each non-string field keeps its value in a private backing field and its
 * presence in one bit of _hasBits0 or _hasBits1, while the string marks absence with null; getters
 * fall back to a static default when presence is missing. Parsing runs through InternalMergeFrom,
 * which calls the setters and so raises the presence bits. InternalWriteTo and CalculateSize emit
 * only present fields, and tags the parser does not recognize are kept in _unknownFields and
 * written back out.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace PelvaZa.SandboxControl.Protocol {

#region Messages
/// <summary>
/// Host capabilities, version compatibility, and isolation-contract support.
/// </summary>
[global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
public sealed partial class GetCapabilitiesResponse : pb::IMessage<GetCapabilitiesResponse>
    , pb::IBufferMessage
{
  /// <summary>
  /// One parser instance serves all callers. Its factory builds a fresh, empty message for each
  /// parse, so parsed messages share no field or presence state with each other or with the parser.
  /// </summary>
  private static readonly pb::MessageParser<GetCapabilitiesResponse> _parser = new pb::MessageParser<GetCapabilitiesResponse>(() => new GetCapabilitiesResponse());
  /// <summary>
  /// Stays null until the parser meets a tag with no case in InternalMergeFrom, or until a merge
  /// brings unknown fields from another message. InternalWriteTo, CalculateSize, Equals,
  /// GetHashCode and the copy constructor all cope with null. The stored bytes are written back
  /// after the known fields, so data this class cannot name survives a parse-and-write round trip.
  /// </summary>
  private pb::UnknownFieldSet _unknownFields;
  /// <summary>
  /// Presence bits for 32 fields, from ProtocolVersion at bit 0 (value 1) to AgentChannelSupported
  /// at bit 31. Field 8 is the string and takes no bit, so from field 9 on the bit index is no
  /// longer the field number minus one. For example, WriteCopyMountsSupported is field 9 but uses
  /// value 128, which is bit 7.
  /// </summary>
  private int _hasBits0;
  /// <summary>
  /// Takes over once every bit of _hasBits0 is in use. Bits 0 to 16 (values 1 through 65536) mark
  /// ServiceSecretsSupported through ProgramInstallFolderSupported, which are fields 35 to 51 in
  /// order.
  /// </summary>
  private int _hasBits1;

  /// <summary>
  /// Callers parse incoming bytes through this shared parser, for example Parser.ParseFrom(bytes).
  /// The result is a new message whose presence bits reflect exactly the fields that were on the
  /// wire.
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public static pb::MessageParser<GetCapabilitiesResponse> Parser { get { return _parser; } }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public static pbr::MessageDescriptor Descriptor {
    // Reflection metadata comes from the file-level descriptor, where this message is entry 2 of
    // MessageTypes. That index follows the order in which message types appear in the descriptor,
    // so it must move with any reordering there.
    get { return global::PelvaZa.SandboxControl.Protocol.SandboxControlReflection.Descriptor.MessageTypes[2]; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  pbr::MessageDescriptor pb::IMessage.Descriptor {
    // Lets code that holds the message only as an IMessage reach the same static descriptor as the
    // typed Descriptor property.
    get { return Descriptor; }
  }

  /// <summary>
  /// A new instance has both presence words at zero and _unknownFields null. Every getter therefore
  /// returns its default, and every Has property is false, until a setter, MergeFrom or the parser
  /// runs.
  /// </summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public GetCapabilitiesResponse() {
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public GetCapabilitiesResponse(GetCapabilitiesResponse other) : this() {
    // The two presence words are copied as raw integers rather than rebuilt through the setters.
    // Going through the setters would mark every field present and change which tags WriteTo
    // emits. Copying them directly keeps an unset field unset even though its backing value is
    // copied too.
    _hasBits0 = other._hasBits0;
    _hasBits1 = other._hasBits1;
    protocolVersion_ = other.protocolVersion_;
    hardenedLaunchSupported_ = other.hardenedLaunchSupported_;
    appContainerSupported_ = other.appContainerSupported_;
    jobContainmentSupported_ = other.jobContainmentSupported_;
    networkPolicySupported_ = other.networkPolicySupported_;
    readOnlyMountsSupported_ = other.readOnlyMountsSupported_;
    lpacSupported_ = other.lpacSupported_;
    // Only the string reference is assigned, which is enough because strings are immutable. A null
    // here carries the unset state of the version field over to the copy.
    effectiveWindowsVersion_ = other.effectiveWindowsVersion_;
    writeCopyMountsSupported_ = other.writeCopyMountsSupported_;
    writableHostTreeMountsSupported_ = other.writableHostTreeMountsSupported_;
    rolloutStage_ = other.rolloutStage_;
    svmDependencyPayloadsSupported_ = other.svmDependencyPayloadsSupported_;
    configurationSvmSupported_ = other.configurationSvmSupported_;
    startupSvmSupported_ = other.startupSvmSupported_;
    explicitStartupSupported_ = other.explicitStartupSupported_;
    sessionControlSupported_ = other.sessionControlSupported_;
    writeCopyIsolationSupported_ = other.writeCopyIsolationSupported_;
    environmentOverridesSupported_ = other.environmentOverridesSupported_;
    policyDefinedNetworkSupported_ = other.policyDefinedNetworkSupported_;
    sandboxCatalogueAvailable_ = other.sandboxCatalogueAvailable_;
    isolatedLaunchSupported_ = other.isolatedLaunchSupported_;
    sandboxContentOperationsSupported_ = other.sandboxContentOperationsSupported_;
    sandboxContentOperationsContractVersion_ = other.sandboxContentOperationsContractVersion_;
    sandboxScopedContextsSupported_ = other.sandboxScopedContextsSupported_;
    sandboxFoldersSupported_ = other.sandboxFoldersSupported_;
    folderByteBudgetRemaining_ = other.folderByteBudgetRemaining_;
    nativeModeSupported_ = other.nativeModeSupported_;
    sandboxSharedStorageMountsSupported_ = other.sandboxSharedStorageMountsSupported_;
    sandboxSharedStorageQuerySupported_ = other.sandboxSharedStorageQuerySupported_;
    sessionAuditTailSupported_ = other.sessionAuditTailSupported_;
    sandboxRebindSupported_ = other.sandboxRebindSupported_;
    sandboxChangeSetsSupported_ = other.sandboxChangeSetsSupported_;
    agentChannelSupported_ = other.agentChannelSupported_;
    serviceSecretsSupported_ = other.serviceSecretsSupported_;
    resetSessionStorageSupported_ = other.resetSessionStorageSupported_;
    readOnlySitesSupported_ = other.readOnlySitesSupported_;
    sandboxLaunchInstancesSupported_ = other.sandboxLaunchInstancesSupported_;
    launchProductSupported_ = other.launchProductSupported_;
    secretStandInsSupported_ = other.secretStandInsSupported_;
    secretFreezeSupported_ = other.secretFreezeSupported_;
    secretGatewaySupported_ = other.secretGatewaySupported_;
    agentPillPreferenceSupported_ = other.agentPillPreferenceSupported_;
    promoteUncommittedEditsSupported_ = other.promoteUncommittedEditsSupported_;
    linkDeliverySupported_ = other.linkDeliverySupported_;
    webLinkDeliverySupported_ = other.webLinkDeliverySupported_;
    runJobRegistrationSupported_ = other.runJobRegistrationSupported_;
    execCredentialsSupported_ = other.execCredentialsSupported_;
    agentPermissionHoldSupported_ = other.agentPermissionHoldSupported_;
    declaredSnapshotNodesSupported_ = other.declaredSnapshotNodesSupported_;
    programInstallFolderSupported_ = other.programInstallFolderSupported_;
    // The unknown-field set is cloned rather than assigned. Unknown fields merged into either
    // message later therefore do not show up in the other.
    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public GetCapabilitiesResponse Clone() {
    // Routes through the copy constructor, so the clone matches the source under Equals. It holds
    // the same presence bits and unknown fields, so it writes the same tags as the source.
    return new GetCapabilitiesResponse(this);
  }

  /// <summary>Field number for the "protocol_version" field.</summary>
  public const int ProtocolVersionFieldNumber = 1;
  /// <summary>
  /// Read only when bit value 1 of _hasBits0 is clear. A fresh message therefore reports version
  /// 0U, whatever protocolVersion_ holds.
  /// </summary>
  private static readonly uint ProtocolVersionDefaultValue = 0U;

  private uint protocolVersion_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public uint ProtocolVersion {
    // Tests the presence bit before the backing field. After ClearProtocolVersion, the old value
    // still sits in protocolVersion_ but is no longer returned.
    get { if ((_hasBits0 & 1) != 0) { return protocolVersion_; } else { return ProtocolVersionDefaultValue; } }
    set {
      // Any assignment marks the field present, including 0. HasProtocolVersion then turns true,
      // and InternalWriteTo emits tag 8 and a one-byte varint even for zero.
      _hasBits0 |= 1;
      protocolVersion_ = value;
    }
  }
  /// <summary>Gets whether the "protocol_version" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasProtocolVersion {
    // The only way to tell a peer that sent version 0 from one that left the field out, since the
    // getter returns 0 in both cases.
    get { return (_hasBits0 & 1) != 0; }
  }
  /// <summary>Clears the value of the "protocol_version" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearProtocolVersion() {
    // Drops only this field's bit. For example, with _hasBits0 = 3 (version and hardened launch
    // present), the result is 2, so the hardened-launch flag is still reported as present.
    _hasBits0 &= ~1;
  }

  /// <summary>Field number for the "hardened_launch_supported" field.</summary>
  public const int HardenedLaunchSupportedFieldNumber = 2;
  /// <summary>
  /// Reported by the getter whenever bit value 2 is clear, so an unset flag reads exactly like a
  /// peer that sent false.
  /// </summary>
  private static readonly bool HardenedLaunchSupportedDefaultValue = false;

  /// <summary>
  /// Stays at the CLR default until a setter runs, but it is never read while its presence bit is
  /// clear.
  /// </summary>
  private bool hardenedLaunchSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HardenedLaunchSupported {
    // Bit value 2 is bit 1 of _hasBits0. With _hasBits0 = 2 the test gives 2 & 2 = 2, which is
    // non-zero, so the stored flag is returned.
    get { if ((_hasBits0 & 2) != 0) { return hardenedLaunchSupported_; } else { return HardenedLaunchSupportedDefaultValue; } }
    set {
      // The OR leaves the other 31 presence bits untouched, so setting several flags in any order
      // builds up the same word.
      _hasBits0 |= 2;
      hardenedLaunchSupported_ = value;
    }
  }
  /// <summary>Gets whether the "hardened_launch_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasHardenedLaunchSupported {
    // Lets callers separate "reported false" from "not reported", which the boolean getter alone
    // cannot show.
    get { return (_hasBits0 & 2) != 0; }
  }
  /// <summary>Clears the value of the "hardened_launch_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearHardenedLaunchSupported() {
    // ~2 has every bit set except bit 1, so the AND clears this field's presence alone and keeps
    // the backing value in place.
    _hasBits0 &= ~2;
  }

  /// <summary>Field number for the "app_container_supported" field.</summary>
  public const int AppContainerSupportedFieldNumber = 3;
  private static readonly bool AppContainerSupportedDefaultValue = false;

  private bool appContainerSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool AppContainerSupported {
    // With _hasBits0 = 6 (hardened launch and app container set), 6 & 4 = 4, which is non-zero, so
    // the stored value is returned. With _hasBits0 = 3, 3 & 4 = 0, so the getter reads false.
    get { if ((_hasBits0 & 4) != 0) { return appContainerSupported_; } else { return AppContainerSupportedDefaultValue; } }
    set {
      _hasBits0 |= 4;
      appContainerSupported_ = value;
    }
  }
  /// <summary>Gets whether the "app_container_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasAppContainerSupported {
    get { return (_hasBits0 & 4) != 0; }
  }
  /// <summary>Clears the value of the "app_container_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearAppContainerSupported() {
    _hasBits0 &= ~4;
  }

  /// <summary>Field number for the "job_containment_supported" field.</summary>
  public const int JobContainmentSupportedFieldNumber = 4;
  private static readonly bool JobContainmentSupportedDefaultValue = false;

  private bool jobContainmentSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool JobContainmentSupported {
    // With _hasBits0 = 7, the three flags before this one are present, but 7 & 8 = 0, so
    // JobContainmentSupported still reads false until its own setter or tag 32 arrives.
    get { if ((_hasBits0 & 8) != 0) { return jobContainmentSupported_; } else { return JobContainmentSupportedDefaultValue; } }
    set {
      _hasBits0 |= 8;
      jobContainmentSupported_ = value;
    }
  }
  /// <summary>Gets whether the "job_containment_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasJobContainmentSupported {
    get { return (_hasBits0 & 8) != 0; }
  }
  /// <summary>Clears the value of the "job_containment_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearJobContainmentSupported() {
    _hasBits0 &= ~8;
  }

  /// <summary>Field number for the "network_policy_supported" field.</summary>
  public const int NetworkPolicySupportedFieldNumber = 5;
  private static readonly bool NetworkPolicySupportedDefaultValue = false;

  private bool networkPolicySupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool NetworkPolicySupported {
    // For fields 1 to 7, the bit value is 2 raised to the field number minus one: field 5 gets 2^4
    // = 16.
    get { if ((_hasBits0 & 16) != 0) { return networkPolicySupported_; } else { return NetworkPolicySupportedDefaultValue; } }
    set {
      _hasBits0 |= 16;
      networkPolicySupported_ = value;
    }
  }
  /// <summary>Gets whether the "network_policy_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasNetworkPolicySupported {
    get { return (_hasBits0 & 16) != 0; }
  }
  /// <summary>Clears the value of the "network_policy_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearNetworkPolicySupported() {
    _hasBits0 &= ~16;
  }

  /// <summary>Field number for the "read_only_mounts_supported" field.</summary>
  public const int ReadOnlyMountsSupportedFieldNumber = 6;
  private static readonly bool ReadOnlyMountsSupportedDefaultValue = false;

  private bool readOnlyMountsSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool ReadOnlyMountsSupported {
    // Parsing tag 48 calls this setter, which is how the bit gets raised when the message is read
    // from the wire.
    get { if ((_hasBits0 & 32) != 0) { return readOnlyMountsSupported_; } else { return ReadOnlyMountsSupportedDefaultValue; } }
    set {
      _hasBits0 |= 32;
      readOnlyMountsSupported_ = value;
    }
  }
  /// <summary>Gets whether the "read_only_mounts_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasReadOnlyMountsSupported {
    get { return (_hasBits0 & 32) != 0; }
  }
  /// <summary>Clears the value of the "read_only_mounts_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearReadOnlyMountsSupported() {
    _hasBits0 &= ~32;
  }

  /// <summary>Field number for the "lpac_supported" field.</summary>
  public const int LpacSupportedFieldNumber = 7;
  private static readonly bool LpacSupportedDefaultValue = false;

  private bool lpacSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool LpacSupported {
    // Value 64 (bit 6) is the last bit that lines up with its field number. Field 8 is the string,
    // which uses null for presence, so every later field sits one bit lower than its number would
    // suggest.
    get { if ((_hasBits0 & 64) != 0) { return lpacSupported_; } else { return LpacSupportedDefaultValue; } }
    set {
      _hasBits0 |= 64;
      lpacSupported_ = value;
    }
  }
  /// <summary>Gets whether the "lpac_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasLpacSupported {
    get { return (_hasBits0 & 64) != 0; }
  }
  /// <summary>Clears the value of the "lpac_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearLpacSupported() {
    _hasBits0 &= ~64;
  }

  /// <summary>Field number for the "effective_windows_version" field.</summary>
  public const int EffectiveWindowsVersionFieldNumber = 8;
  /// <summary>
  /// The getter returns this when the backing string is null. An explicitly set empty string reads
  /// the same, so only HasEffectiveWindowsVersion tells the two apart.
  /// </summary>
  private static readonly string EffectiveWindowsVersionDefaultValue = "";

  private string effectiveWindowsVersion_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public string EffectiveWindowsVersion {
    // Presence for this field is the non-null state of effectiveWindowsVersion_; no bit in
    // _hasBits0 or _hasBits1 belongs to it.
    get { return effectiveWindowsVersion_ ?? EffectiveWindowsVersionDefaultValue; }
    set {
      // CheckNotNull throws on null, so the setter never stores null. ClearEffectiveWindowsVersion
      // is the way to make the field absent again.
      effectiveWindowsVersion_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }
  /// <summary>Gets whether the "effective_windows_version" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasEffectiveWindowsVersion {
    // True even when the stored string is empty, because only null means absent.
    get { return effectiveWindowsVersion_ != null; }
  }
  /// <summary>Clears the value of the "effective_windows_version" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearEffectiveWindowsVersion() {
    // Setting the backing field to null makes the getter fall back to the default, and makes
    // InternalWriteTo and CalculateSize skip tag 66.
    effectiveWindowsVersion_ = null;
  }

  /// <summary>Field number for the "write_copy_mounts_supported" field.</summary>
  public const int WriteCopyMountsSupportedFieldNumber = 9;
  private static readonly bool WriteCopyMountsSupportedDefaultValue = false;

  private bool writeCopyMountsSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool WriteCopyMountsSupported {
    // Field 9 but bit 7 (value 128). The numbering shifts by one here because field 8 needs no
    // presence bit.
    get { if ((_hasBits0 & 128) != 0) { return writeCopyMountsSupported_; } else { return WriteCopyMountsSupportedDefaultValue; } }
    set {
      _hasBits0 |= 128;
      writeCopyMountsSupported_ = value;
    }
  }
  /// <summary>Gets whether the "write_copy_mounts_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasWriteCopyMountsSupported {
    get { return (_hasBits0 & 128) != 0; }
  }
  /// <summary>Clears the value of the "write_copy_mounts_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearWriteCopyMountsSupported() {
    _hasBits0 &= ~128;
  }

  /// <summary>Field number for the "writable_host_tree_mounts_supported" field.</summary>
  public const int WritableHostTreeMountsSupportedFieldNumber = 10;
  private static readonly bool WritableHostTreeMountsSupportedDefaultValue = false;

  private bool writableHostTreeMountsSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool WritableHostTreeMountsSupported {
    // Bit 8 (value 256) is the first presence bit above the low byte of _hasBits0.
    get { if ((_hasBits0 & 256) != 0) { return writableHostTreeMountsSupported_; } else { return WritableHostTreeMountsSupportedDefaultValue; } }
    set {
      _hasBits0 |= 256;
      writableHostTreeMountsSupported_ = value;
    }
  }
  /// <summary>Gets whether the "writable_host_tree_mounts_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasWritableHostTreeMountsSupported {
    get { return (_hasBits0 & 256) != 0; }
  }
  /// <summary>Clears the value of the "writable_host_tree_mounts_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearWritableHostTreeMountsSupported() {
    _hasBits0 &= ~256;
  }

  /// <summary>Field number for the "rollout_stage" field.</summary>
  public const int RolloutStageFieldNumber = 11;
  /// <summary>
  /// The enum value returned while bit value 512 is clear, so a reply that says nothing about
  /// rollout reads as this stage.
  /// </summary>
  private static readonly global::PelvaZa.SandboxControl.Protocol.RolloutStage RolloutStageDefaultValue = global::PelvaZa.SandboxControl.Protocol.RolloutStage.RolloutOff;

  private global::PelvaZa.SandboxControl.Protocol.RolloutStage rolloutStage_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public global::PelvaZa.SandboxControl.Protocol.RolloutStage RolloutStage {
    // Presence is tracked apart from the enum value. A peer that explicitly sends the default
    // stage still shows HasRolloutStage as true, while an absent field shows it as false.
    get { if ((_hasBits0 & 512) != 0) { return rolloutStage_; } else { return RolloutStageDefaultValue; } }
    set {
      _hasBits0 |= 512;
      // Stores whatever RolloutStage value it is given. The parser casts the wire integer straight
      // into the enum type, so numbers without a named member can be held and written back.
      rolloutStage_ = value;
    }
  }
  /// <summary>Gets whether the "rollout_stage" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasRolloutStage {
    get { return (_hasBits0 & 512) != 0; }
  }
  /// <summary>Clears the value of the "rollout_stage" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearRolloutStage() {
    _hasBits0 &= ~512;
  }

  /// <summary>Field number for the "svm_dependency_payloads_supported" field.</summary>
  public const int SvmDependencyPayloadsSupportedFieldNumber = 12;
  private static readonly bool SvmDependencyPayloadsSupportedDefaultValue = false;

  private bool svmDependencyPayloadsSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool SvmDependencyPayloadsSupported {
    // Bit 10 (value 1024). As with every flag here, the setter raises the bit even for false, so
    // an explicit false is written on output.
    get { if ((_hasBits0 & 1024) != 0) { return svmDependencyPayloadsSupported_; } else { return SvmDependencyPayloadsSupportedDefaultValue; } }
    set {
      _hasBits0 |= 1024;
      svmDependencyPayloadsSupported_ = value;
    }
  }
  /// <summary>Gets whether the "svm_dependency_payloads_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasSvmDependencyPayloadsSupported {
    get { return (_hasBits0 & 1024) != 0; }
  }
  /// <summary>Clears the value of the "svm_dependency_payloads_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearSvmDependencyPayloadsSupported() {
    _hasBits0 &= ~1024;
  }

  /// <summary>Field number for the "configuration_svm_supported" field.</summary>
  public const int ConfigurationSvmSupportedFieldNumber = 13;
  private static readonly bool ConfigurationSvmSupportedDefaultValue = false;

  private bool configurationSvmSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool ConfigurationSvmSupported {
    // Bit 11 (value 2048). A reply carrying tag 104 raises it through the setter called in
    // InternalMergeFrom.
    get { if ((_hasBits0 & 2048) != 0) { return configurationSvmSupported_; } else { return ConfigurationSvmSupportedDefaultValue; } }
    set {
      _hasBits0 |= 2048;
      configurationSvmSupported_ = value;
    }
  }
  /// <summary>Gets whether the "configuration_svm_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasConfigurationSvmSupported {
    get { return (_hasBits0 & 2048) != 0; }
  }
  /// <summary>Clears the value of the "configuration_svm_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearConfigurationSvmSupported() {
    _hasBits0 &= ~2048;
  }

  /// <summary>Field number for the "startup_svm_supported" field.</summary>
  public const int StartupSvmSupportedFieldNumber = 14;
  private static readonly bool StartupSvmSupportedDefaultValue = false;

  private bool startupSvmSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool StartupSvmSupported {
    // Bit 12 (value 4096). The getter falls back to false when the bit is clear, whatever
    // startupSvmSupported_ holds.
    get { if ((_hasBits0 & 4096) != 0) { return startupSvmSupported_; } else { return StartupSvmSupportedDefaultValue; } }
    set {
      _hasBits0 |= 4096;
      startupSvmSupported_ = value;
    }
  }
  /// <summary>Gets whether the "startup_svm_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasStartupSvmSupported {
    get { return (_hasBits0 & 4096) != 0; }
  }
  /// <summary>Clears the value of the "startup_svm_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearStartupSvmSupported() {
    _hasBits0 &= ~4096;
  }

  /// <summary>Field number for the "explicit_startup_supported" field.</summary>
  public const int ExplicitStartupSupportedFieldNumber = 15;
  private static readonly bool ExplicitStartupSupportedDefaultValue = false;

  private bool explicitStartupSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool ExplicitStartupSupported {
    // Bit 13 (value 8192). ClearExplicitStartupSupported below removes only this bit.
    get { if ((_hasBits0 & 8192) != 0) { return explicitStartupSupported_; } else { return ExplicitStartupSupportedDefaultValue; } }
    set {
      _hasBits0 |= 8192;
      explicitStartupSupported_ = value;
    }
  }
  /// <summary>Gets whether the "explicit_startup_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasExplicitStartupSupported {
    get { return (_hasBits0 & 8192) != 0; }
  }
  /// <summary>Clears the value of the "explicit_startup_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearExplicitStartupSupported() {
    _hasBits0 &= ~8192;
  }

  /// <summary>Field number for the "session_control_supported" field.</summary>
  public const int SessionControlSupportedFieldNumber = 16;
  private static readonly bool SessionControlSupportedDefaultValue = false;

  private bool sessionControlSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool SessionControlSupported {
    // Field 16 keeps bit 14 (value 16384) in _hasBits0. On the wire, though, it is the first field
    // whose tag needs two bytes, 128 then 1.
    get { if ((_hasBits0 & 16384) != 0) { return sessionControlSupported_; } else { return SessionControlSupportedDefaultValue; } }
    set {
      _hasBits0 |= 16384;
      sessionControlSupported_ = value;
    }
  }
  /// <summary>Gets whether the "session_control_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasSessionControlSupported {
    get { return (_hasBits0 & 16384) != 0; }
  }
  /// <summary>Clears the value of the "session_control_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearSessionControlSupported() {
    _hasBits0 &= ~16384;
  }

  /// <summary>Field number for the "write_copy_isolation_supported" field.</summary>
  public const int WriteCopyIsolationSupportedFieldNumber = 17;
  private static readonly bool WriteCopyIsolationSupportedDefaultValue = false;

  private bool writeCopyIsolationSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool WriteCopyIsolationSupported {
    // Bit 15 (value 32768) is the highest bit of the low 16 bits of _hasBits0.
    get { if ((_hasBits0 & 32768) != 0) { return writeCopyIsolationSupported_; } else { return WriteCopyIsolationSupportedDefaultValue; } }
    set {
      _hasBits0 |= 32768;
      writeCopyIsolationSupported_ = value;
    }
  }
  /// <summary>Gets whether the "write_copy_isolation_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasWriteCopyIsolationSupported {
    get { return (_hasBits0 & 32768) != 0; }
  }
  /// <summary>Clears the value of the "write_copy_isolation_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearWriteCopyIsolationSupported() {
    _hasBits0 &= ~32768;
  }

  /// <summary>Field number for the "environment_overrides_supported" field.</summary>
  public const int EnvironmentOverridesSupportedFieldNumber = 18;
  private static readonly bool EnvironmentOverridesSupportedDefaultValue = false;

  private bool environmentOverridesSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool EnvironmentOverridesSupported {
    // Bit 16 (value 65536) begins the upper half of _hasBits0.
    get { if ((_hasBits0 & 65536) != 0) { return environmentOverridesSupported_; } else { return EnvironmentOverridesSupportedDefaultValue; } }
    set {
      _hasBits0 |= 65536;
      environmentOverridesSupported_ = value;
    }
  }
  /// <summary>Gets whether the "environment_overrides_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasEnvironmentOverridesSupported {
    get { return (_hasBits0 & 65536) != 0; }
  }
  /// <summary>Clears the value of the "environment_overrides_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearEnvironmentOverridesSupported() {
    _hasBits0 &= ~65536;
  }

  /// <summary>Field number for the "policy_defined_network_supported" field.</summary>
  public const int PolicyDefinedNetworkSupportedFieldNumber = 19;
  private static readonly bool PolicyDefinedNetworkSupportedDefaultValue = false;

  private bool policyDefinedNetworkSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool PolicyDefinedNetworkSupported {
    // Bit 17 (value 131072), set when tag 152 is parsed or the setter is called directly.
    get { if ((_hasBits0 & 131072) != 0) { return policyDefinedNetworkSupported_; } else { return PolicyDefinedNetworkSupportedDefaultValue; } }
    set {
      _hasBits0 |= 131072;
      policyDefinedNetworkSupported_ = value;
    }
  }
  /// <summary>Gets whether the "policy_defined_network_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasPolicyDefinedNetworkSupported {
    get { return (_hasBits0 & 131072) != 0; }
  }
  /// <summary>Clears the value of the "policy_defined_network_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearPolicyDefinedNetworkSupported() {
    _hasBits0 &= ~131072;
  }

  /// <summary>Field number for the "sandbox_catalogue_available" field.</summary>
  public const int SandboxCatalogueAvailableFieldNumber = 20;
  private static readonly bool SandboxCatalogueAvailableDefaultValue = false;

  private bool sandboxCatalogueAvailable_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool SandboxCatalogueAvailable {
    // Bit 18 (value 262144). Like the others, it reads false until the peer sends the field or a
    // setter runs.
    get { if ((_hasBits0 & 262144) != 0) { return sandboxCatalogueAvailable_; } else { return SandboxCatalogueAvailableDefaultValue; } }
    set {
      _hasBits0 |= 262144;
      sandboxCatalogueAvailable_ = value;
    }
  }
  /// <summary>Gets whether the "sandbox_catalogue_available" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasSandboxCatalogueAvailable {
    get { return (_hasBits0 & 262144) != 0; }
  }
  /// <summary>Clears the value of the "sandbox_catalogue_available" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearSandboxCatalogueAvailable() {
    _hasBits0 &= ~262144;
  }

  /// <summary>Field number for the "isolated_launch_supported" field.</summary>
  public const int IsolatedLaunchSupportedFieldNumber = 21;
  private static readonly bool IsolatedLaunchSupportedDefaultValue = false;

  private bool isolatedLaunchSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool IsolatedLaunchSupported {
    // Bit 19 (value 524288), copied as part of the whole word by the copy constructor.
    get { if ((_hasBits0 & 524288) != 0) { return isolatedLaunchSupported_; } else { return IsolatedLaunchSupportedDefaultValue; } }
    set {
      _hasBits0 |= 524288;
      isolatedLaunchSupported_ = value;
    }
  }
  /// <summary>Gets whether the "isolated_launch_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasIsolatedLaunchSupported {
    get { return (_hasBits0 & 524288) != 0; }
  }
  /// <summary>Clears the value of the "isolated_launch_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearIsolatedLaunchSupported() {
    _hasBits0 &= ~524288;
  }

  /// <summary>Field number for the "sandbox_content_operations_supported" field.</summary>
  public const int SandboxContentOperationsSupportedFieldNumber = 22;
  private static readonly bool SandboxContentOperationsSupportedDefaultValue = false;

  private bool sandboxContentOperationsSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool SandboxContentOperationsSupported {
    // Bit 20 (value 1048576). This flag and the contract number after it have separate presence
    // bits, so either can appear without the other.
    get { if ((_hasBits0 & 1048576) != 0) { return sandboxContentOperationsSupported_; } else { return SandboxContentOperationsSupportedDefaultValue; } }
    set {
      _hasBits0 |= 1048576;
      sandboxContentOperationsSupported_ = value;
    }
  }
  /// <summary>Gets whether the "sandbox_content_operations_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasSandboxContentOperationsSupported {
    get { return (_hasBits0 & 1048576) != 0; }
  }
  /// <summary>Clears the value of the "sandbox_content_operations_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearSandboxContentOperationsSupported() {
    _hasBits0 &= ~1048576;
  }

  /// <summary>Field number for the "sandbox_content_operations_contract_version" field.</summary>
  public const int SandboxContentOperationsContractVersionFieldNumber = 23;
  /// <summary>
  /// Read as 0 when the field is absent, so a reported contract number of 0 and a missing one look
  /// alike unless HasSandboxContentOperationsContractVersion is checked.
  /// </summary>
  private static readonly uint SandboxContentOperationsContractVersionDefaultValue = 0U;

  private uint sandboxContentOperationsContractVersion_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public uint SandboxContentOperationsContractVersion {
    // Bit 21 (value 2097152). The value is sent as a varint, so its encoded size grows with it:
    // 127 takes one byte and 128 takes two.
    get { if ((_hasBits0 & 2097152) != 0) { return sandboxContentOperationsContractVersion_; } else { return SandboxContentOperationsContractVersionDefaultValue; } }
    set {
      _hasBits0 |= 2097152;
      sandboxContentOperationsContractVersion_ = value;
    }
  }
  /// <summary>Gets whether the "sandbox_content_operations_contract_version" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasSandboxContentOperationsContractVersion {
    get { return (_hasBits0 & 2097152) != 0; }
  }
  /// <summary>Clears the value of the "sandbox_content_operations_contract_version" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearSandboxContentOperationsContractVersion() {
    _hasBits0 &= ~2097152;
  }

  /// <summary>Field number for the "sandbox_scoped_contexts_supported" field.</summary>
  public const int SandboxScopedContextsSupportedFieldNumber = 24;
  private static readonly bool SandboxScopedContextsSupportedDefaultValue = false;

  private bool sandboxScopedContextsSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool SandboxScopedContextsSupported {
    // Bit 22 (value 4194304), merged from another message only when that message has it present.
    get { if ((_hasBits0 & 4194304) != 0) { return sandboxScopedContextsSupported_; } else { return SandboxScopedContextsSupportedDefaultValue; } }
    set {
      _hasBits0 |= 4194304;
      sandboxScopedContextsSupported_ = value;
    }
  }
  /// <summary>Gets whether the "sandbox_scoped_contexts_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasSandboxScopedContextsSupported {
    get { return (_hasBits0 & 4194304) != 0; }
  }
  /// <summary>Clears the value of the "sandbox_scoped_contexts_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearSandboxScopedContextsSupported() {
    _hasBits0 &= ~4194304;
  }

  /// <summary>Field number for the "sandbox_folders_supported" field.</summary>
  public const int SandboxFoldersSupportedFieldNumber = 25;
  private static readonly bool SandboxFoldersSupportedDefaultValue = false;

  private bool sandboxFoldersSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool SandboxFoldersSupported {
    // Bit 23 (value 8388608). The XOR in GetHashCode includes this flag only while the bit is set.
    get { if ((_hasBits0 & 8388608) != 0) { return sandboxFoldersSupported_; } else { return SandboxFoldersSupportedDefaultValue; } }
    set {
      _hasBits0 |= 8388608;
      sandboxFoldersSupported_ = value;
    }
  }
  /// <summary>Gets whether the "sandbox_folders_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasSandboxFoldersSupported {
    get { return (_hasBits0 & 8388608) != 0; }
  }
  /// <summary>Clears the value of the "sandbox_folders_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearSandboxFoldersSupported() {
    _hasBits0 &= ~8388608;
  }

  /// <summary>Field number for the "folder_byte_budget_remaining" field.</summary>
  public const int FolderByteBudgetRemainingFieldNumber = 26;
  /// <summary>
  /// An absent budget reads as 0. Use HasFolderByteBudgetRemaining to tell a reported 0 from a
  /// budget the peer did not send.
  /// </summary>
  private static readonly ulong FolderByteBudgetRemainingDefaultValue = 0UL;

  private ulong folderByteBudgetRemaining_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public ulong FolderByteBudgetRemaining {
    // Bit 24 (value 16777216) guards a 64-bit value, which goes over the wire as a varint of up to
    // ten bytes.
    get { if ((_hasBits0 & 16777216) != 0) { return folderByteBudgetRemaining_; } else { return FolderByteBudgetRemainingDefaultValue; } }
    set {
      _hasBits0 |= 16777216;
      folderByteBudgetRemaining_ = value;
    }
  }
  /// <summary>Gets whether the "folder_byte_budget_remaining" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasFolderByteBudgetRemaining {
    get { return (_hasBits0 & 16777216) != 0; }
  }
  /// <summary>Clears the value of the "folder_byte_budget_remaining" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearFolderByteBudgetRemaining() {
    _hasBits0 &= ~16777216;
  }

  /// <summary>Field number for the "native_mode_supported" field.</summary>
  public const int NativeModeSupportedFieldNumber = 28;
  private static readonly bool NativeModeSupportedDefaultValue = false;

  private bool nativeModeSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool NativeModeSupported {
    // Field 28 sits at bit 25 (value 33554432), right after the budget at bit 24. Bits are handed
    // out in declaration order, not by field number, so no bit corresponds to field 27.
    get { if ((_hasBits0 & 33554432) != 0) { return nativeModeSupported_; } else { return NativeModeSupportedDefaultValue; } }
    set {
      _hasBits0 |= 33554432;
      nativeModeSupported_ = value;
    }
  }
  /// <summary>Gets whether the "native_mode_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasNativeModeSupported {
    get { return (_hasBits0 & 33554432) != 0; }
  }
  /// <summary>Clears the value of the "native_mode_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearNativeModeSupported() {
    _hasBits0 &= ~33554432;
  }

  /// <summary>Field number for the "sandbox_shared_storage_mounts_supported" field.</summary>
  public const int SandboxSharedStorageMountsSupportedFieldNumber = 29;
  private static readonly bool SandboxSharedStorageMountsSupportedDefaultValue = false;

  private bool sandboxSharedStorageMountsSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool SandboxSharedStorageMountsSupported {
    // Bit 26 (value 67108864), written under the two-byte tag 232, 1.
    get { if ((_hasBits0 & 67108864) != 0) { return sandboxSharedStorageMountsSupported_; } else { return SandboxSharedStorageMountsSupportedDefaultValue; } }
    set {
      _hasBits0 |= 67108864;
      sandboxSharedStorageMountsSupported_ = value;
    }
  }
  /// <summary>Gets whether the "sandbox_shared_storage_mounts_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasSandboxSharedStorageMountsSupported {
    get { return (_hasBits0 & 67108864) != 0; }
  }
  /// <summary>Clears the value of the "sandbox_shared_storage_mounts_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearSandboxSharedStorageMountsSupported() {
    _hasBits0 &= ~67108864;
  }

  /// <summary>Field number for the "sandbox_shared_storage_query_supported" field.</summary>
  public const int SandboxSharedStorageQuerySupportedFieldNumber = 30;
  private static readonly bool SandboxSharedStorageQuerySupportedDefaultValue = false;

  private bool sandboxSharedStorageQuerySupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool SandboxSharedStorageQuerySupported {
    // Bit 27 (value 134217728). The shared-storage mount and query flags are independent and can
    // be present or absent separately.
    get { if ((_hasBits0 & 134217728) != 0) { return sandboxSharedStorageQuerySupported_; } else { return SandboxSharedStorageQuerySupportedDefaultValue; } }
    set {
      _hasBits0 |= 134217728;
      sandboxSharedStorageQuerySupported_ = value;
    }
  }
  /// <summary>Gets whether the "sandbox_shared_storage_query_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasSandboxSharedStorageQuerySupported {
    get { return (_hasBits0 & 134217728) != 0; }
  }
  /// <summary>Clears the value of the "sandbox_shared_storage_query_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearSandboxSharedStorageQuerySupported() {
    _hasBits0 &= ~134217728;
  }

  /// <summary>Field number for the "session_audit_tail_supported" field.</summary>
  public const int SessionAuditTailSupportedFieldNumber = 31;
  private static readonly bool SessionAuditTailSupportedDefaultValue = false;

  private bool sessionAuditTailSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool SessionAuditTailSupported {
    // Bit 28 (value 268435456), read from tag 248, the last tag whose second byte is 1.
    get { if ((_hasBits0 & 268435456) != 0) { return sessionAuditTailSupported_; } else { return SessionAuditTailSupportedDefaultValue; } }
    set {
      _hasBits0 |= 268435456;
      sessionAuditTailSupported_ = value;
    }
  }
  /// <summary>Gets whether the "session_audit_tail_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasSessionAuditTailSupported {
    get { return (_hasBits0 & 268435456) != 0; }
  }
  /// <summary>Clears the value of the "session_audit_tail_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearSessionAuditTailSupported() {
    _hasBits0 &= ~268435456;
  }

  /// <summary>Field number for the "sandbox_rebind_supported" field.</summary>
  public const int SandboxRebindSupportedFieldNumber = 32;
  private static readonly bool SandboxRebindSupportedDefaultValue = false;

  private bool sandboxRebindSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool SandboxRebindSupported {
    // Bit 29 (value 536870912). On the wire, this field 32 opens the range of tags whose second
    // byte is 2.
    get { if ((_hasBits0 & 536870912) != 0) { return sandboxRebindSupported_; } else { return SandboxRebindSupportedDefaultValue; } }
    set {
      _hasBits0 |= 536870912;
      sandboxRebindSupported_ = value;
    }
  }
  /// <summary>Gets whether the "sandbox_rebind_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasSandboxRebindSupported {
    get { return (_hasBits0 & 536870912) != 0; }
  }
  /// <summary>Clears the value of the "sandbox_rebind_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearSandboxRebindSupported() {
    _hasBits0 &= ~536870912;
  }

  /// <summary>Field number for the "sandbox_change_sets_supported" field.</summary>
  public const int SandboxChangeSetsSupportedFieldNumber = 33;
  private static readonly bool SandboxChangeSetsSupportedDefaultValue = false;

  private bool sandboxChangeSetsSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool SandboxChangeSetsSupported {
    // Bit 30 (value 1073741824), the last positive single-bit mask in a signed int.
    get { if ((_hasBits0 & 1073741824) != 0) { return sandboxChangeSetsSupported_; } else { return SandboxChangeSetsSupportedDefaultValue; } }
    set {
      _hasBits0 |= 1073741824;
      sandboxChangeSetsSupported_ = value;
    }
  }
  /// <summary>Gets whether the "sandbox_change_sets_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasSandboxChangeSetsSupported {
    get { return (_hasBits0 & 1073741824) != 0; }
  }
  /// <summary>Clears the value of the "sandbox_change_sets_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearSandboxChangeSetsSupported() {
    _hasBits0 &= ~1073741824;
  }

  /// <summary>Field number for the "agent_channel_supported" field.</summary>
  public const int AgentChannelSupportedFieldNumber = 34;
  private static readonly bool AgentChannelSupportedDefaultValue = false;

  private bool agentChannelSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool AgentChannelSupported {
    // Bit 31 of a signed int is the sign bit, so the mask is written as -2147483648
    // (int.MinValue). The test still works because any non-zero AND result, negative included,
    // means present.
    get { if ((_hasBits0 & -2147483648) != 0) { return agentChannelSupported_; } else { return AgentChannelSupportedDefaultValue; } }
    set {
      // ORing in int.MinValue makes _hasBits0 negative, which is expected. No code here compares
      // the word with zero except through a mask.
      _hasBits0 |= -2147483648;
      agentChannelSupported_ = value;
    }
  }
  /// <summary>Gets whether the "agent_channel_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasAgentChannelSupported {
    get { return (_hasBits0 & -2147483648) != 0; }
  }
  /// <summary>Clears the value of the "agent_channel_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearAgentChannelSupported() {
    // ~-2147483648 is 2147483647 (int.MaxValue). The AND therefore clears only the sign bit and
    // keeps the other 31 presence bits.
    _hasBits0 &= ~-2147483648;
  }

  /// <summary>Field number for the "service_secrets_supported" field.</summary>
  public const int ServiceSecretsSupportedFieldNumber = 35;
  private static readonly bool ServiceSecretsSupportedDefaultValue = false;

  private bool serviceSecretsSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool ServiceSecretsSupported {
    // The first field tracked in _hasBits1, at value 1, because _hasBits0 has no bits left after
    // AgentChannelSupported.
    get { if ((_hasBits1 & 1) != 0) { return serviceSecretsSupported_; } else { return ServiceSecretsSupportedDefaultValue; } }
    set {
      _hasBits1 |= 1;
      serviceSecretsSupported_ = value;
    }
  }
  /// <summary>Gets whether the "service_secrets_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasServiceSecretsSupported {
    get { return (_hasBits1 & 1) != 0; }
  }
  /// <summary>Clears the value of the "service_secrets_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearServiceSecretsSupported() {
    // Touches only _hasBits1. Each mask must stay paired with the word it was assigned to;
    // otherwise this method would clear another field's presence.
    _hasBits1 &= ~1;
  }

  /// <summary>Field number for the "reset_session_storage_supported" field.</summary>
  public const int ResetSessionStorageSupportedFieldNumber = 36;
  private static readonly bool ResetSessionStorageSupportedDefaultValue = false;

  private bool resetSessionStorageSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool ResetSessionStorageSupported {
    // Bit 1 of _hasBits1 (value 2). Field 36 lines up as field number minus 35, which holds for
    // every field in this word.
    get { if ((_hasBits1 & 2) != 0) { return resetSessionStorageSupported_; } else { return ResetSessionStorageSupportedDefaultValue; } }
    set {
      _hasBits1 |= 2;
      resetSessionStorageSupported_ = value;
    }
  }
  /// <summary>Gets whether the "reset_session_storage_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasResetSessionStorageSupported {
    get { return (_hasBits1 & 2) != 0; }
  }
  /// <summary>Clears the value of the "reset_session_storage_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearResetSessionStorageSupported() {
    _hasBits1 &= ~2;
  }

  /// <summary>Field number for the "read_only_sites_supported" field.</summary>
  public const int ReadOnlySitesSupportedFieldNumber = 37;
  private static readonly bool ReadOnlySitesSupportedDefaultValue = false;

  private bool readOnlySitesSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool ReadOnlySitesSupported {
    // Bit 2 of _hasBits1 (value 4), set when tag 296 is parsed.
    get { if ((_hasBits1 & 4) != 0) { return readOnlySitesSupported_; } else { return ReadOnlySitesSupportedDefaultValue; } }
    set {
      _hasBits1 |= 4;
      readOnlySitesSupported_ = value;
    }
  }
  /// <summary>Gets whether the "read_only_sites_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasReadOnlySitesSupported {
    get { return (_hasBits1 & 4) != 0; }
  }
  /// <summary>Clears the value of the "read_only_sites_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearReadOnlySitesSupported() {
    _hasBits1 &= ~4;
  }

  /// <summary>Field number for the "sandbox_launch_instances_supported" field.</summary>
  public const int SandboxLaunchInstancesSupportedFieldNumber = 38;
  private static readonly bool SandboxLaunchInstancesSupportedDefaultValue = false;

  private bool sandboxLaunchInstancesSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool SandboxLaunchInstancesSupported {
    // Bit 3 of _hasBits1 (value 8). This flag and the launch-product flag after it are tracked
    // apart.
    get { if ((_hasBits1 & 8) != 0) { return sandboxLaunchInstancesSupported_; } else { return SandboxLaunchInstancesSupportedDefaultValue; } }
    set {
      _hasBits1 |= 8;
      sandboxLaunchInstancesSupported_ = value;
    }
  }
  /// <summary>Gets whether the "sandbox_launch_instances_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasSandboxLaunchInstancesSupported {
    get { return (_hasBits1 & 8) != 0; }
  }
  /// <summary>Clears the value of the "sandbox_launch_instances_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearSandboxLaunchInstancesSupported() {
    _hasBits1 &= ~8;
  }

  /// <summary>Field number for the "launch_product_supported" field.</summary>
  public const int LaunchProductSupportedFieldNumber = 39;
  private static readonly bool LaunchProductSupportedDefaultValue = false;

  private bool launchProductSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool LaunchProductSupported {
    // Bit 4 of _hasBits1 (value 16). The getter falls back to false when the bit is clear.
    get { if ((_hasBits1 & 16) != 0) { return launchProductSupported_; } else { return LaunchProductSupportedDefaultValue; } }
    set {
      _hasBits1 |= 16;
      launchProductSupported_ = value;
    }
  }
  /// <summary>Gets whether the "launch_product_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasLaunchProductSupported {
    get { return (_hasBits1 & 16) != 0; }
  }
  /// <summary>Clears the value of the "launch_product_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearLaunchProductSupported() {
    _hasBits1 &= ~16;
  }

  /// <summary>Field number for the "secret_stand_ins_supported" field.</summary>
  public const int SecretStandInsSupportedFieldNumber = 40;
  private static readonly bool SecretStandInsSupportedDefaultValue = false;

  private bool secretStandInsSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool SecretStandInsSupported {
    get { if ((_hasBits1 & 32) != 0) { return secretStandInsSupported_; } else { return SecretStandInsSupportedDefaultValue; } }
    set {
      _hasBits1 |= 32;
      secretStandInsSupported_ = value;
    }
  }
  /// <summary>Gets whether the "secret_stand_ins_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasSecretStandInsSupported {
    get { return (_hasBits1 & 32) != 0; }
  }
  /// <summary>Clears the value of the "secret_stand_ins_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearSecretStandInsSupported() {
    _hasBits1 &= ~32;
  }

  /// <summary>Field number for the "secret_freeze_supported" field.</summary>
  public const int SecretFreezeSupportedFieldNumber = 41;
  private static readonly bool SecretFreezeSupportedDefaultValue = false;

  private bool secretFreezeSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool SecretFreezeSupported {
    // Bit 6 of _hasBits1 (value 64), read from tag 328.
    get { if ((_hasBits1 & 64) != 0) { return secretFreezeSupported_; } else { return SecretFreezeSupportedDefaultValue; } }
    set {
      _hasBits1 |= 64;
      secretFreezeSupported_ = value;
    }
  }
  /// <summary>Gets whether the "secret_freeze_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasSecretFreezeSupported {
    get { return (_hasBits1 & 64) != 0; }
  }
  /// <summary>Clears the value of the "secret_freeze_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearSecretFreezeSupported() {
    _hasBits1 &= ~64;
  }

  /// <summary>Field number for the "secret_gateway_supported" field.</summary>
  public const int SecretGatewaySupportedFieldNumber = 42;
  private static readonly bool SecretGatewaySupportedDefaultValue = false;

  private bool secretGatewaySupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool SecretGatewaySupported {
    // Bit 7 of _hasBits1 (value 128), the top bit of the word's low byte.
    get { if ((_hasBits1 & 128) != 0) { return secretGatewaySupported_; } else { return SecretGatewaySupportedDefaultValue; } }
    set {
      _hasBits1 |= 128;
      secretGatewaySupported_ = value;
    }
  }
  /// <summary>Gets whether the "secret_gateway_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasSecretGatewaySupported {
    get { return (_hasBits1 & 128) != 0; }
  }
  /// <summary>Clears the value of the "secret_gateway_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearSecretGatewaySupported() {
    _hasBits1 &= ~128;
  }

  /// <summary>Field number for the "agent_pill_preference_supported" field.</summary>
  public const int AgentPillPreferenceSupportedFieldNumber = 43;
  private static readonly bool AgentPillPreferenceSupportedDefaultValue = false;

  private bool agentPillPreferenceSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool AgentPillPreferenceSupported {
    // Bit 8 of _hasBits1 (value 256). Merging copies it only when the source message has it
    // present.
    get { if ((_hasBits1 & 256) != 0) { return agentPillPreferenceSupported_; } else { return AgentPillPreferenceSupportedDefaultValue; } }
    set {
      _hasBits1 |= 256;
      agentPillPreferenceSupported_ = value;
    }
  }
  /// <summary>Gets whether the "agent_pill_preference_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasAgentPillPreferenceSupported {
    get { return (_hasBits1 & 256) != 0; }
  }
  /// <summary>Clears the value of the "agent_pill_preference_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearAgentPillPreferenceSupported() {
    _hasBits1 &= ~256;
  }

  /// <summary>Field number for the "promote_uncommitted_edits_supported" field.</summary>
  public const int PromoteUncommittedEditsSupportedFieldNumber = 44;
  private static readonly bool PromoteUncommittedEditsSupportedDefaultValue = false;

  private bool promoteUncommittedEditsSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool PromoteUncommittedEditsSupported {
    // Bit 9 of _hasBits1 (value 512), read from tag 352.
    get { if ((_hasBits1 & 512) != 0) { return promoteUncommittedEditsSupported_; } else { return PromoteUncommittedEditsSupportedDefaultValue; } }
    set {
      _hasBits1 |= 512;
      promoteUncommittedEditsSupported_ = value;
    }
  }
  /// <summary>Gets whether the "promote_uncommitted_edits_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasPromoteUncommittedEditsSupported {
    get { return (_hasBits1 & 512) != 0; }
  }
  /// <summary>Clears the value of the "promote_uncommitted_edits_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearPromoteUncommittedEditsSupported() {
    _hasBits1 &= ~512;
  }

  /// <summary>Field number for the "link_delivery_supported" field.</summary>
  public const int LinkDeliverySupportedFieldNumber = 45;
  private static readonly bool LinkDeliverySupportedDefaultValue = false;

  private bool linkDeliverySupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool LinkDeliverySupported {
    // Bit 10 of _hasBits1 (value 1024). The link and web-link delivery flags are independent
    // fields.
    get { if ((_hasBits1 & 1024) != 0) { return linkDeliverySupported_; } else { return LinkDeliverySupportedDefaultValue; } }
    set {
      _hasBits1 |= 1024;
      linkDeliverySupported_ = value;
    }
  }
  /// <summary>Gets whether the "link_delivery_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasLinkDeliverySupported {
    get { return (_hasBits1 & 1024) != 0; }
  }
  /// <summary>Clears the value of the "link_delivery_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearLinkDeliverySupported() {
    _hasBits1 &= ~1024;
  }

  /// <summary>Field number for the "web_link_delivery_supported" field.</summary>
  public const int WebLinkDeliverySupportedFieldNumber = 46;
  private static readonly bool WebLinkDeliverySupportedDefaultValue = false;

  private bool webLinkDeliverySupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool WebLinkDeliverySupported {
    get { if ((_hasBits1 & 2048) != 0) { return webLinkDeliverySupported_; } else { return WebLinkDeliverySupportedDefaultValue; } }
    set {
      _hasBits1 |= 2048;
      webLinkDeliverySupported_ = value;
    }
  }
  /// <summary>Gets whether the "web_link_delivery_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasWebLinkDeliverySupported {
    get { return (_hasBits1 & 2048) != 0; }
  }
  /// <summary>Clears the value of the "web_link_delivery_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearWebLinkDeliverySupported() {
    _hasBits1 &= ~2048;
  }

  /// <summary>Field number for the "run_job_registration_supported" field.</summary>
  public const int RunJobRegistrationSupportedFieldNumber = 47;
  private static readonly bool RunJobRegistrationSupportedDefaultValue = false;

  private bool runJobRegistrationSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool RunJobRegistrationSupported {
    // Bit 12 of _hasBits1 (value 4096), read from tag 376, the last tag whose second byte is 2.
    get { if ((_hasBits1 & 4096) != 0) { return runJobRegistrationSupported_; } else { return RunJobRegistrationSupportedDefaultValue; } }
    set {
      _hasBits1 |= 4096;
      runJobRegistrationSupported_ = value;
    }
  }
  /// <summary>Gets whether the "run_job_registration_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasRunJobRegistrationSupported {
    get { return (_hasBits1 & 4096) != 0; }
  }
  /// <summary>Clears the value of the "run_job_registration_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearRunJobRegistrationSupported() {
    _hasBits1 &= ~4096;
  }

  /// <summary>Field number for the "exec_credentials_supported" field.</summary>
  public const int ExecCredentialsSupportedFieldNumber = 48;
  private static readonly bool ExecCredentialsSupportedDefaultValue = false;

  private bool execCredentialsSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool ExecCredentialsSupported {
    // Bit 13 of _hasBits1 (value 8192). On the wire, field 48 opens the tags whose second byte is
    // 3.
    get { if ((_hasBits1 & 8192) != 0) { return execCredentialsSupported_; } else { return ExecCredentialsSupportedDefaultValue; } }
    set {
      _hasBits1 |= 8192;
      execCredentialsSupported_ = value;
    }
  }
  /// <summary>Gets whether the "exec_credentials_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasExecCredentialsSupported {
    get { return (_hasBits1 & 8192) != 0; }
  }
  /// <summary>Clears the value of the "exec_credentials_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearExecCredentialsSupported() {
    _hasBits1 &= ~8192;
  }

  /// <summary>Field number for the "agent_permission_hold_supported" field.</summary>
  public const int AgentPermissionHoldSupportedFieldNumber = 49;
  private static readonly bool AgentPermissionHoldSupportedDefaultValue = false;

  private bool agentPermissionHoldSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool AgentPermissionHoldSupported {
    // Bit 14 of _hasBits1 (value 16384), read from tag 392.
    get { if ((_hasBits1 & 16384) != 0) { return agentPermissionHoldSupported_; } else { return AgentPermissionHoldSupportedDefaultValue; } }
    set {
      _hasBits1 |= 16384;
      agentPermissionHoldSupported_ = value;
    }
  }
  /// <summary>Gets whether the "agent_permission_hold_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasAgentPermissionHoldSupported {
    get { return (_hasBits1 & 16384) != 0; }
  }
  /// <summary>Clears the value of the "agent_permission_hold_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearAgentPermissionHoldSupported() {
    _hasBits1 &= ~16384;
  }

  /// <summary>Field number for the "declared_snapshot_nodes_supported" field.</summary>
  public const int DeclaredSnapshotNodesSupportedFieldNumber = 50;
  private static readonly bool DeclaredSnapshotNodesSupportedDefaultValue = false;

  private bool declaredSnapshotNodesSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool DeclaredSnapshotNodesSupported {
    // Bit 15 of _hasBits1 (value 32768), read from tag 400.
    get { if ((_hasBits1 & 32768) != 0) { return declaredSnapshotNodesSupported_; } else { return DeclaredSnapshotNodesSupportedDefaultValue; } }
    set {
      _hasBits1 |= 32768;
      declaredSnapshotNodesSupported_ = value;
    }
  }
  /// <summary>Gets whether the "declared_snapshot_nodes_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasDeclaredSnapshotNodesSupported {
    get { return (_hasBits1 & 32768) != 0; }
  }
  /// <summary>Clears the value of the "declared_snapshot_nodes_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearDeclaredSnapshotNodesSupported() {
    _hasBits1 &= ~32768;
  }

  /// <summary>Field number for the "program_install_folder_supported" field.</summary>
  public const int ProgramInstallFolderSupportedFieldNumber = 51;
  private static readonly bool ProgramInstallFolderSupportedDefaultValue = false;

  private bool programInstallFolderSupported_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool ProgramInstallFolderSupported {
    // Bit 16 of _hasBits1 (value 65536) belongs to field 51, the highest field number this class
    // knows. Tags for higher numbers go to the unknown-field set.
    get { if ((_hasBits1 & 65536) != 0) { return programInstallFolderSupported_; } else { return ProgramInstallFolderSupportedDefaultValue; } }
    set {
      _hasBits1 |= 65536;
      programInstallFolderSupported_ = value;
    }
  }
  /// <summary>Gets whether the "program_install_folder_supported" field is set</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool HasProgramInstallFolderSupported {
    get { return (_hasBits1 & 65536) != 0; }
  }
  /// <summary>Clears the value of the "program_install_folder_supported" field</summary>
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void ClearProgramInstallFolderSupported() {
    _hasBits1 &= ~65536;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public override bool Equals(object other) {
    // The as cast turns any object of another type into null, which the typed overload treats as
    // not equal.
    return Equals(other as GetCapabilitiesResponse);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool Equals(GetCapabilitiesResponse other) {
    // Null is never equal to an existing message, so comparing against null returns false instead
    // of throwing.
    if (ReferenceEquals(other, null)) {
      return false;
    }
    // A message is equal to itself without comparing its fields; this shortcut also covers the
    // comparison a clone's source makes with itself.
    if (ReferenceEquals(other, this)) {
      return true;
    }
    // Every comparison goes through the getters, so presence bits are never compared. A field
    // absent on one side and explicitly set to its default on the other compares equal.
    if (ProtocolVersion != other.ProtocolVersion) return false;
    if (HardenedLaunchSupported != other.HardenedLaunchSupported) return false;
    if (AppContainerSupported != other.AppContainerSupported) return false;
    if (JobContainmentSupported != other.JobContainmentSupported) return false;
    if (NetworkPolicySupported != other.NetworkPolicySupported) return false;
    if (ReadOnlyMountsSupported != other.ReadOnlyMountsSupported) return false;
    if (LpacSupported != other.LpacSupported) return false;
    // String != compares by content, so two versions parsed separately with the same text count as
    // equal.
    if (EffectiveWindowsVersion != other.EffectiveWindowsVersion) return false;
    if (WriteCopyMountsSupported != other.WriteCopyMountsSupported) return false;
    if (WritableHostTreeMountsSupported != other.WritableHostTreeMountsSupported) return false;
    // Enum values are compared as their underlying numbers, including numbers with no named member
    // that came from the wire.
    if (RolloutStage != other.RolloutStage) return false;
    if (SvmDependencyPayloadsSupported != other.SvmDependencyPayloadsSupported) return false;
    if (ConfigurationSvmSupported != other.ConfigurationSvmSupported) return false;
    if (StartupSvmSupported != other.StartupSvmSupported) return false;
    if (ExplicitStartupSupported != other.ExplicitStartupSupported) return false;
    if (SessionControlSupported != other.SessionControlSupported) return false;
    if (WriteCopyIsolationSupported != other.WriteCopyIsolationSupported) return false;
    if (EnvironmentOverridesSupported != other.EnvironmentOverridesSupported) return false;
    if (PolicyDefinedNetworkSupported != other.PolicyDefinedNetworkSupported) return false;
    if (SandboxCatalogueAvailable != other.SandboxCatalogueAvailable) return false;
    if (IsolatedLaunchSupported != other.IsolatedLaunchSupported) return false;
    if (SandboxContentOperationsSupported != other.SandboxContentOperationsSupported) return false;
    if (SandboxContentOperationsContractVersion != other.SandboxContentOperationsContractVersion) return false;
    if (SandboxScopedContextsSupported != other.SandboxScopedContextsSupported) return false;
    if (SandboxFoldersSupported != other.SandboxFoldersSupported) return false;
    // A full 64-bit comparison, so budgets that differ only above 2^32 still count as different.
    if (FolderByteBudgetRemaining != other.FolderByteBudgetRemaining) return false;
    if (NativeModeSupported != other.NativeModeSupported) return false;
    if (SandboxSharedStorageMountsSupported != other.SandboxSharedStorageMountsSupported) return false;
    if (SandboxSharedStorageQuerySupported != other.SandboxSharedStorageQuerySupported) return false;
    if (SessionAuditTailSupported != other.SessionAuditTailSupported) return false;
    if (SandboxRebindSupported != other.SandboxRebindSupported) return false;
    if (SandboxChangeSetsSupported != other.SandboxChangeSetsSupported) return false;
    if (AgentChannelSupported != other.AgentChannelSupported) return false;
    if (ServiceSecretsSupported != other.ServiceSecretsSupported) return false;
    if (ResetSessionStorageSupported != other.ResetSessionStorageSupported) return false;
    if (ReadOnlySitesSupported != other.ReadOnlySitesSupported) return false;
    if (SandboxLaunchInstancesSupported != other.SandboxLaunchInstancesSupported) return false;
    if (LaunchProductSupported != other.LaunchProductSupported) return false;
    if (SecretStandInsSupported != other.SecretStandInsSupported) return false;
    if (SecretFreezeSupported != other.SecretFreezeSupported) return false;
    if (SecretGatewaySupported != other.SecretGatewaySupported) return false;
    if (AgentPillPreferenceSupported != other.AgentPillPreferenceSupported) return false;
    if (PromoteUncommittedEditsSupported != other.PromoteUncommittedEditsSupported) return false;
    if (LinkDeliverySupported != other.LinkDeliverySupported) return false;
    if (WebLinkDeliverySupported != other.WebLinkDeliverySupported) return false;
    if (RunJobRegistrationSupported != other.RunJobRegistrationSupported) return false;
    if (ExecCredentialsSupported != other.ExecCredentialsSupported) return false;
    if (AgentPermissionHoldSupported != other.AgentPermissionHoldSupported) return false;
    if (DeclaredSnapshotNodesSupported != other.DeclaredSnapshotNodesSupported) return false;
    if (ProgramInstallFolderSupported != other.ProgramInstallFolderSupported) return false;
    // Unknown fields decide last. The static object.Equals counts two nulls as equal and one null
    // as not equal before it asks the set itself.
    return Equals(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public override int GetHashCode() {
    // Starts at 1 and XORs in the hash of each present field. XOR ignores order, and a present
    // false or zero contributes 0, leaving the running value unchanged.
    int hash = 1;
    // If only ProtocolVersion = 5 is set, the uint hashes to 5, so the result is 1 ^ 5 = 4.
    if (HasProtocolVersion) hash ^= ProtocolVersion.GetHashCode();
    // true hashes to 1. A message whose only field is HardenedLaunchSupported = true therefore
    // hashes to 1 ^ 1 = 0, and two true flags cancel each other.
    if (HasHardenedLaunchSupported) hash ^= HardenedLaunchSupported.GetHashCode();
    if (HasAppContainerSupported) hash ^= AppContainerSupported.GetHashCode();
    if (HasJobContainmentSupported) hash ^= JobContainmentSupported.GetHashCode();
    if (HasNetworkPolicySupported) hash ^= NetworkPolicySupported.GetHashCode();
    if (HasReadOnlyMountsSupported) hash ^= ReadOnlyMountsSupported.GetHashCode();
    if (HasLpacSupported) hash ^= LpacSupported.GetHashCode();
    // Only the string's content feeds in, so equal text from separate parses adds the same amount.
    if (HasEffectiveWindowsVersion) hash ^= EffectiveWindowsVersion.GetHashCode();
    if (HasWriteCopyMountsSupported) hash ^= WriteCopyMountsSupported.GetHashCode();
    if (HasWritableHostTreeMountsSupported) hash ^= WritableHostTreeMountsSupported.GetHashCode();
    // The enum hashes through its underlying value, so the stage number decides what it adds.
    if (HasRolloutStage) hash ^= RolloutStage.GetHashCode();
    if (HasSvmDependencyPayloadsSupported) hash ^= SvmDependencyPayloadsSupported.GetHashCode();
    if (HasConfigurationSvmSupported) hash ^= ConfigurationSvmSupported.GetHashCode();
    if (HasStartupSvmSupported) hash ^= StartupSvmSupported.GetHashCode();
    if (HasExplicitStartupSupported) hash ^= ExplicitStartupSupported.GetHashCode();
    if (HasSessionControlSupported) hash ^= SessionControlSupported.GetHashCode();
    if (HasWriteCopyIsolationSupported) hash ^= WriteCopyIsolationSupported.GetHashCode();
    if (HasEnvironmentOverridesSupported) hash ^= EnvironmentOverridesSupported.GetHashCode();
    if (HasPolicyDefinedNetworkSupported) hash ^= PolicyDefinedNetworkSupported.GetHashCode();
    if (HasSandboxCatalogueAvailable) hash ^= SandboxCatalogueAvailable.GetHashCode();
    if (HasIsolatedLaunchSupported) hash ^= IsolatedLaunchSupported.GetHashCode();
    if (HasSandboxContentOperationsSupported) hash ^= SandboxContentOperationsSupported.GetHashCode();
    if (HasSandboxContentOperationsContractVersion) hash ^= SandboxContentOperationsContractVersion.GetHashCode();
    if (HasSandboxScopedContextsSupported) hash ^= SandboxScopedContextsSupported.GetHashCode();
    if (HasSandboxFoldersSupported) hash ^= SandboxFoldersSupported.GetHashCode();
    // The ulong hash folds the upper and lower 32 bits together, so budgets above the int range
    // still change the result.
    if (HasFolderByteBudgetRemaining) hash ^= FolderByteBudgetRemaining.GetHashCode();
    if (HasNativeModeSupported) hash ^= NativeModeSupported.GetHashCode();
    if (HasSandboxSharedStorageMountsSupported) hash ^= SandboxSharedStorageMountsSupported.GetHashCode();
    if (HasSandboxSharedStorageQuerySupported) hash ^= SandboxSharedStorageQuerySupported.GetHashCode();
    if (HasSessionAuditTailSupported) hash ^= SessionAuditTailSupported.GetHashCode();
    if (HasSandboxRebindSupported) hash ^= SandboxRebindSupported.GetHashCode();
    if (HasSandboxChangeSetsSupported) hash ^= SandboxChangeSetsSupported.GetHashCode();
    if (HasAgentChannelSupported) hash ^= AgentChannelSupported.GetHashCode();
    if (HasServiceSecretsSupported) hash ^= ServiceSecretsSupported.GetHashCode();
    if (HasResetSessionStorageSupported) hash ^= ResetSessionStorageSupported.GetHashCode();
    if (HasReadOnlySitesSupported) hash ^= ReadOnlySitesSupported.GetHashCode();
    if (HasSandboxLaunchInstancesSupported) hash ^= SandboxLaunchInstancesSupported.GetHashCode();
    if (HasLaunchProductSupported) hash ^= LaunchProductSupported.GetHashCode();
    if (HasSecretStandInsSupported) hash ^= SecretStandInsSupported.GetHashCode();
    if (HasSecretFreezeSupported) hash ^= SecretFreezeSupported.GetHashCode();
    if (HasSecretGatewaySupported) hash ^= SecretGatewaySupported.GetHashCode();
    if (HasAgentPillPreferenceSupported) hash ^= AgentPillPreferenceSupported.GetHashCode();
    if (HasPromoteUncommittedEditsSupported) hash ^= PromoteUncommittedEditsSupported.GetHashCode();
    if (HasLinkDeliverySupported) hash ^= LinkDeliverySupported.GetHashCode();
    if (HasWebLinkDeliverySupported) hash ^= WebLinkDeliverySupported.GetHashCode();
    if (HasRunJobRegistrationSupported) hash ^= RunJobRegistrationSupported.GetHashCode();
    if (HasExecCredentialsSupported) hash ^= ExecCredentialsSupported.GetHashCode();
    if (HasAgentPermissionHoldSupported) hash ^= AgentPermissionHoldSupported.GetHashCode();
    if (HasDeclaredSnapshotNodesSupported) hash ^= DeclaredSnapshotNodesSupported.GetHashCode();
    if (HasProgramInstallFolderSupported) hash ^= ProgramInstallFolderSupported.GetHashCode();
    // Checked for null because the set exists only after unknown tags were read or merged in.
    if (_unknownFields != null) {
      hash ^= _unknownFields.GetHashCode();
    }
    return hash;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public override string ToString() {
    // Renders the message as JSON text through the library formatter. The DebuggerDisplay
    // attribute on the class calls ToString, so a debugger shows the same text.
    return pb::JsonFormatter.ToDiagnosticString(this);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void WriteTo(pb::CodedOutputStream output) {
    // Passes the stream to the buffer-based writer, which ends up in InternalWriteTo below.
    output.WriteRawMessage(this);
  }
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
    // Each present field is written as its tag and then its value, in ascending field number. A
    // tag is the field number shifted left three bits with the wire type in the low bits, so field
    // 1 as a varint gives 1 << 3 | 0 = 8.
    if (HasProtocolVersion) {
      output.WriteRawTag(8);
      output.WriteUInt32(ProtocolVersion);
    }
    if (HasHardenedLaunchSupported) {
      output.WriteRawTag(16);
      output.WriteBool(HardenedLaunchSupported);
    }
    if (HasAppContainerSupported) {
      output.WriteRawTag(24);
      output.WriteBool(AppContainerSupported);
    }
    if (HasJobContainmentSupported) {
      output.WriteRawTag(32);
      output.WriteBool(JobContainmentSupported);
    }
    if (HasNetworkPolicySupported) {
      output.WriteRawTag(40);
      output.WriteBool(NetworkPolicySupported);
    }
    if (HasReadOnlyMountsSupported) {
      output.WriteRawTag(48);
      output.WriteBool(ReadOnlyMountsSupported);
    }
    if (HasLpacSupported) {
      output.WriteRawTag(56);
      output.WriteBool(LpacSupported);
    }
    if (HasEffectiveWindowsVersion) {
      // Field 8 is length-delimited (wire type 2), so its tag is 8 << 3 | 2 = 66. WriteString then
      // emits the UTF-8 byte count before the bytes.
      output.WriteRawTag(66);
      output.WriteString(EffectiveWindowsVersion);
    }
    if (HasWriteCopyMountsSupported) {
      output.WriteRawTag(72);
      output.WriteBool(WriteCopyMountsSupported);
    }
    if (HasWritableHostTreeMountsSupported) {
      output.WriteRawTag(80);
      output.WriteBool(WritableHostTreeMountsSupported);
    }
    if (HasRolloutStage) {
      output.WriteRawTag(88);
      // The enum goes out as its int value in a varint, the same encoding CalculateSize measures
      // with ComputeEnumSize.
      output.WriteEnum((int) RolloutStage);
    }
    if (HasSvmDependencyPayloadsSupported) {
      output.WriteRawTag(96);
      output.WriteBool(SvmDependencyPayloadsSupported);
    }
    if (HasConfigurationSvmSupported) {
      output.WriteRawTag(104);
      output.WriteBool(ConfigurationSvmSupported);
    }
    if (HasStartupSvmSupported) {
      output.WriteRawTag(112);
      output.WriteBool(StartupSvmSupported);
    }
    if (HasExplicitStartupSupported) {
      output.WriteRawTag(120);
      output.WriteBool(ExplicitStartupSupported);
    }
    if (HasSessionControlSupported) {
      // From field 16 on, the tag no longer fits in seven bits. 16 << 3 = 128 is sent as the
      // varint bytes 128 (low seven bits 0 plus the continuation bit) and 1.
      output.WriteRawTag(128, 1);
      output.WriteBool(SessionControlSupported);
    }
    if (HasWriteCopyIsolationSupported) {
      output.WriteRawTag(136, 1);
      output.WriteBool(WriteCopyIsolationSupported);
    }
    if (HasEnvironmentOverridesSupported) {
      output.WriteRawTag(144, 1);
      output.WriteBool(EnvironmentOverridesSupported);
    }
    if (HasPolicyDefinedNetworkSupported) {
      output.WriteRawTag(152, 1);
      output.WriteBool(PolicyDefinedNetworkSupported);
    }
    if (HasSandboxCatalogueAvailable) {
      output.WriteRawTag(160, 1);
      output.WriteBool(SandboxCatalogueAvailable);
    }
    if (HasIsolatedLaunchSupported) {
      output.WriteRawTag(168, 1);
      output.WriteBool(IsolatedLaunchSupported);
    }
    if (HasSandboxContentOperationsSupported) {
      output.WriteRawTag(176, 1);
      output.WriteBool(SandboxContentOperationsSupported);
    }
    if (HasSandboxContentOperationsContractVersion) {
      output.WriteRawTag(184, 1);
      // The contract number uses wire type 0 like the flags, so field 23 gets tag 184, sent as
      // bytes 184 and 1.
      output.WriteUInt32(SandboxContentOperationsContractVersion);
    }
    if (HasSandboxScopedContextsSupported) {
      output.WriteRawTag(192, 1);
      output.WriteBool(SandboxScopedContextsSupported);
    }
    if (HasSandboxFoldersSupported) {
      output.WriteRawTag(200, 1);
      output.WriteBool(SandboxFoldersSupported);
    }
    if (HasFolderByteBudgetRemaining) {
      output.WriteRawTag(208, 1);
      // The 64-bit budget is written as a varint under field 26: 26 << 3 = 208, sent as 208 and 1.
      output.WriteUInt64(FolderByteBudgetRemaining);
    }
    if (HasNativeModeSupported) {
      // Field 28 gives 28 << 3 = 224, which needs the two bytes 224 and 1.
      output.WriteRawTag(224, 1);
      output.WriteBool(NativeModeSupported);
    }
    if (HasSandboxSharedStorageMountsSupported) {
      output.WriteRawTag(232, 1);
      output.WriteBool(SandboxSharedStorageMountsSupported);
    }
    if (HasSandboxSharedStorageQuerySupported) {
      output.WriteRawTag(240, 1);
      output.WriteBool(SandboxSharedStorageQuerySupported);
    }
    if (HasSessionAuditTailSupported) {
      output.WriteRawTag(248, 1);
      output.WriteBool(SessionAuditTailSupported);
    }
    if (HasSandboxRebindSupported) {
      // Field 32 gives 32 << 3 = 256. Its low seven bits are 0 and the rest is 2, hence the bytes
      // 128 and 2.
      output.WriteRawTag(128, 2);
      output.WriteBool(SandboxRebindSupported);
    }
    if (HasSandboxChangeSetsSupported) {
      output.WriteRawTag(136, 2);
      output.WriteBool(SandboxChangeSetsSupported);
    }
    if (HasAgentChannelSupported) {
      output.WriteRawTag(144, 2);
      output.WriteBool(AgentChannelSupported);
    }
    if (HasServiceSecretsSupported) {
      output.WriteRawTag(152, 2);
      output.WriteBool(ServiceSecretsSupported);
    }
    if (HasResetSessionStorageSupported) {
      output.WriteRawTag(160, 2);
      output.WriteBool(ResetSessionStorageSupported);
    }
    if (HasReadOnlySitesSupported) {
      output.WriteRawTag(168, 2);
      output.WriteBool(ReadOnlySitesSupported);
    }
    if (HasSandboxLaunchInstancesSupported) {
      output.WriteRawTag(176, 2);
      output.WriteBool(SandboxLaunchInstancesSupported);
    }
    if (HasLaunchProductSupported) {
      output.WriteRawTag(184, 2);
      output.WriteBool(LaunchProductSupported);
    }
    if (HasSecretStandInsSupported) {
      output.WriteRawTag(192, 2);
      output.WriteBool(SecretStandInsSupported);
    }
    if (HasSecretFreezeSupported) {
      output.WriteRawTag(200, 2);
      output.WriteBool(SecretFreezeSupported);
    }
    if (HasSecretGatewaySupported) {
      output.WriteRawTag(208, 2);
      output.WriteBool(SecretGatewaySupported);
    }
    if (HasAgentPillPreferenceSupported) {
      output.WriteRawTag(216, 2);
      output.WriteBool(AgentPillPreferenceSupported);
    }
    if (HasPromoteUncommittedEditsSupported) {
      output.WriteRawTag(224, 2);
      output.WriteBool(PromoteUncommittedEditsSupported);
    }
    if (HasLinkDeliverySupported) {
      output.WriteRawTag(232, 2);
      output.WriteBool(LinkDeliverySupported);
    }
    if (HasWebLinkDeliverySupported) {
      output.WriteRawTag(240, 2);
      output.WriteBool(WebLinkDeliverySupported);
    }
    if (HasRunJobRegistrationSupported) {
      output.WriteRawTag(248, 2);
      output.WriteBool(RunJobRegistrationSupported);
    }
    if (HasExecCredentialsSupported) {
      // Field 48 gives 384 = 3 × 128, so the bytes are 128 and 3.
      output.WriteRawTag(128, 3);
      output.WriteBool(ExecCredentialsSupported);
    }
    if (HasAgentPermissionHoldSupported) {
      output.WriteRawTag(136, 3);
      output.WriteBool(AgentPermissionHoldSupported);
    }
    if (HasDeclaredSnapshotNodesSupported) {
      output.WriteRawTag(144, 3);
      output.WriteBool(DeclaredSnapshotNodesSupported);
    }
    if (HasProgramInstallFolderSupported) {
      // Field 51 gives 408 = 3 × 128 + 24. The first byte is 24 | 128 = 152 and the second is 3.
      output.WriteRawTag(152, 3);
      output.WriteBool(ProgramInstallFolderSupported);
    }
    if (_unknownFields != null) {
      // Unknown fields go after all known ones. A round trip keeps their bytes but can move them
      // relative to the known fields.
      _unknownFields.WriteTo(ref output);
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public int CalculateSize() {
    // Must agree byte for byte with InternalWriteTo, since serialization relies on this count.
    // Each term is the tag's byte count plus the value's.
    int size = 0;
    if (HasProtocolVersion) {
      // ProtocolVersion = 300 needs two varint bytes because 300 ≥ 128, so this adds 1 + 2 = 3.
      size += 1 + pb::CodedOutputStream.ComputeUInt32Size(ProtocolVersion);
    }
    if (HasHardenedLaunchSupported) {
      // Each bool is counted as one byte. With a one-byte tag, each present flag costs 2 bytes,
      // whether it holds true or false.
      size += 1 + 1;
    }
    if (HasAppContainerSupported) {
      size += 1 + 1;
    }
    if (HasJobContainmentSupported) {
      size += 1 + 1;
    }
    if (HasNetworkPolicySupported) {
      size += 1 + 1;
    }
    if (HasReadOnlyMountsSupported) {
      size += 1 + 1;
    }
    if (HasLpacSupported) {
      size += 1 + 1;
    }
    if (HasEffectiveWindowsVersion) {
      // ComputeStringSize counts the length prefix and the UTF-8 bytes. A three-character ASCII
      // version gives 1 + 3 = 4, plus 1 for tag 66, so 5 in all.
      size += 1 + pb::CodedOutputStream.ComputeStringSize(EffectiveWindowsVersion);
    }
    if (HasWriteCopyMountsSupported) {
      size += 1 + 1;
    }
    if (HasWritableHostTreeMountsSupported) {
      size += 1 + 1;
    }
    if (HasRolloutStage) {
      // The enum is sized as an int varint: small non-negative stage numbers take one byte, giving
      // 2 here.
      size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) RolloutStage);
    }
    if (HasSvmDependencyPayloadsSupported) {
      size += 1 + 1;
    }
    if (HasConfigurationSvmSupported) {
      size += 1 + 1;
    }
    if (HasStartupSvmSupported) {
      size += 1 + 1;
    }
    if (HasExplicitStartupSupported) {
      size += 1 + 1;
    }
    if (HasSessionControlSupported) {
      // Fields 16 and up carry a two-byte tag, so each present flag from here on adds 3.
      size += 2 + 1;
    }
    if (HasWriteCopyIsolationSupported) {
      size += 2 + 1;
    }
    if (HasEnvironmentOverridesSupported) {
      size += 2 + 1;
    }
    if (HasPolicyDefinedNetworkSupported) {
      size += 2 + 1;
    }
    if (HasSandboxCatalogueAvailable) {
      size += 2 + 1;
    }
    if (HasIsolatedLaunchSupported) {
      size += 2 + 1;
    }
    if (HasSandboxContentOperationsSupported) {
      size += 2 + 1;
    }
    if (HasSandboxContentOperationsContractVersion) {
      // A contract number of 200 needs two varint bytes, so this field adds 2 + 2 = 4.
      size += 2 + pb::CodedOutputStream.ComputeUInt32Size(SandboxContentOperationsContractVersion);
    }
    if (HasSandboxScopedContextsSupported) {
      size += 2 + 1;
    }
    if (HasSandboxFoldersSupported) {
      size += 2 + 1;
    }
    if (HasFolderByteBudgetRemaining) {
      // A budget of 1,000,000 lies between 2^14 and 2^21, so its varint takes 3 bytes and the
      // field adds 2 + 3 = 5.
      size += 2 + pb::CodedOutputStream.ComputeUInt64Size(FolderByteBudgetRemaining);
    }
    if (HasNativeModeSupported) {
      size += 2 + 1;
    }
    if (HasSandboxSharedStorageMountsSupported) {
      size += 2 + 1;
    }
    if (HasSandboxSharedStorageQuerySupported) {
      size += 2 + 1;
    }
    if (HasSessionAuditTailSupported) {
      size += 2 + 1;
    }
    if (HasSandboxRebindSupported) {
      size += 2 + 1;
    }
    if (HasSandboxChangeSetsSupported) {
      size += 2 + 1;
    }
    if (HasAgentChannelSupported) {
      size += 2 + 1;
    }
    if (HasServiceSecretsSupported) {
      size += 2 + 1;
    }
    if (HasResetSessionStorageSupported) {
      size += 2 + 1;
    }
    if (HasReadOnlySitesSupported) {
      size += 2 + 1;
    }
    if (HasSandboxLaunchInstancesSupported) {
      size += 2 + 1;
    }
    if (HasLaunchProductSupported) {
      size += 2 + 1;
    }
    if (HasSecretStandInsSupported) {
      size += 2 + 1;
    }
    if (HasSecretFreezeSupported) {
      size += 2 + 1;
    }
    if (HasSecretGatewaySupported) {
      size += 2 + 1;
    }
    if (HasAgentPillPreferenceSupported) {
      size += 2 + 1;
    }
    if (HasPromoteUncommittedEditsSupported) {
      size += 2 + 1;
    }
    if (HasLinkDeliverySupported) {
      size += 2 + 1;
    }
    if (HasWebLinkDeliverySupported) {
      size += 2 + 1;
    }
    if (HasRunJobRegistrationSupported) {
      size += 2 + 1;
    }
    if (HasExecCredentialsSupported) {
      size += 2 + 1;
    }
    if (HasAgentPermissionHoldSupported) {
      size += 2 + 1;
    }
    if (HasDeclaredSnapshotNodesSupported) {
      size += 2 + 1;
    }
    if (HasProgramInstallFolderSupported) {
      size += 2 + 1;
    }
    if (_unknownFields != null) {
      // Unknown fields add the size they will take when InternalWriteTo writes them at the end.
      size += _unknownFields.CalculateSize();
    }
    // A message with only ProtocolVersion = 1 and SessionControlSupported = true comes to (1 + 1)
    // + (2 + 1) = 5 bytes.
    return size;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void MergeFrom(GetCapabilitiesResponse other) {
    // A null source leaves this message unchanged instead of throwing.
    if (other == null) {
      return;
    }
    // Only fields present in other overwrite this message, and through the setters, so they also
    // become present here. For example, merging a source that has only LpacSupported = false into
    // a target with LpacSupported = true and AppContainerSupported = true leaves
    // AppContainerSupported true and turns LpacSupported false.
    if (other.HasProtocolVersion) {
      ProtocolVersion = other.ProtocolVersion;
    }
    if (other.HasHardenedLaunchSupported) {
      HardenedLaunchSupported = other.HardenedLaunchSupported;
    }
    if (other.HasAppContainerSupported) {
      AppContainerSupported = other.AppContainerSupported;
    }
    if (other.HasJobContainmentSupported) {
      JobContainmentSupported = other.JobContainmentSupported;
    }
    if (other.HasNetworkPolicySupported) {
      NetworkPolicySupported = other.NetworkPolicySupported;
    }
    if (other.HasReadOnlyMountsSupported) {
      ReadOnlyMountsSupported = other.ReadOnlyMountsSupported;
    }
    if (other.HasLpacSupported) {
      LpacSupported = other.LpacSupported;
    }
    if (other.HasEffectiveWindowsVersion) {
      // The version is copied only when the source holds a non-null string, so a merge never
      // clears the version already held here.
      EffectiveWindowsVersion = other.EffectiveWindowsVersion;
    }
    if (other.HasWriteCopyMountsSupported) {
      WriteCopyMountsSupported = other.WriteCopyMountsSupported;
    }
    if (other.HasWritableHostTreeMountsSupported) {
      WritableHostTreeMountsSupported = other.WritableHostTreeMountsSupported;
    }
    if (other.HasRolloutStage) {
      // An explicitly sent default stage in the source still overwrites this side's stage, because
      // the test is presence, not value.
      RolloutStage = other.RolloutStage;
    }
    if (other.HasSvmDependencyPayloadsSupported) {
      SvmDependencyPayloadsSupported = other.SvmDependencyPayloadsSupported;
    }
    if (other.HasConfigurationSvmSupported) {
      ConfigurationSvmSupported = other.ConfigurationSvmSupported;
    }
    if (other.HasStartupSvmSupported) {
      StartupSvmSupported = other.StartupSvmSupported;
    }
    if (other.HasExplicitStartupSupported) {
      ExplicitStartupSupported = other.ExplicitStartupSupported;
    }
    if (other.HasSessionControlSupported) {
      SessionControlSupported = other.SessionControlSupported;
    }
    if (other.HasWriteCopyIsolationSupported) {
      WriteCopyIsolationSupported = other.WriteCopyIsolationSupported;
    }
    if (other.HasEnvironmentOverridesSupported) {
      EnvironmentOverridesSupported = other.EnvironmentOverridesSupported;
    }
    if (other.HasPolicyDefinedNetworkSupported) {
      PolicyDefinedNetworkSupported = other.PolicyDefinedNetworkSupported;
    }
    if (other.HasSandboxCatalogueAvailable) {
      SandboxCatalogueAvailable = other.SandboxCatalogueAvailable;
    }
    if (other.HasIsolatedLaunchSupported) {
      IsolatedLaunchSupported = other.IsolatedLaunchSupported;
    }
    if (other.HasSandboxContentOperationsSupported) {
      SandboxContentOperationsSupported = other.SandboxContentOperationsSupported;
    }
    if (other.HasSandboxContentOperationsContractVersion) {
      SandboxContentOperationsContractVersion = other.SandboxContentOperationsContractVersion;
    }
    if (other.HasSandboxScopedContextsSupported) {
      SandboxScopedContextsSupported = other.SandboxScopedContextsSupported;
    }
    if (other.HasSandboxFoldersSupported) {
      SandboxFoldersSupported = other.SandboxFoldersSupported;
    }
    if (other.HasFolderByteBudgetRemaining) {
      FolderByteBudgetRemaining = other.FolderByteBudgetRemaining;
    }
    if (other.HasNativeModeSupported) {
      NativeModeSupported = other.NativeModeSupported;
    }
    if (other.HasSandboxSharedStorageMountsSupported) {
      SandboxSharedStorageMountsSupported = other.SandboxSharedStorageMountsSupported;
    }
    if (other.HasSandboxSharedStorageQuerySupported) {
      SandboxSharedStorageQuerySupported = other.SandboxSharedStorageQuerySupported;
    }
    if (other.HasSessionAuditTailSupported) {
      SessionAuditTailSupported = other.SessionAuditTailSupported;
    }
    if (other.HasSandboxRebindSupported) {
      SandboxRebindSupported = other.SandboxRebindSupported;
    }
    if (other.HasSandboxChangeSetsSupported) {
      SandboxChangeSetsSupported = other.SandboxChangeSetsSupported;
    }
    if (other.HasAgentChannelSupported) {
      AgentChannelSupported = other.AgentChannelSupported;
    }
    if (other.HasServiceSecretsSupported) {
      ServiceSecretsSupported = other.ServiceSecretsSupported;
    }
    if (other.HasResetSessionStorageSupported) {
      ResetSessionStorageSupported = other.ResetSessionStorageSupported;
    }
    if (other.HasReadOnlySitesSupported) {
      ReadOnlySitesSupported = other.ReadOnlySitesSupported;
    }
    if (other.HasSandboxLaunchInstancesSupported) {
      SandboxLaunchInstancesSupported = other.SandboxLaunchInstancesSupported;
    }
    if (other.HasLaunchProductSupported) {
      LaunchProductSupported = other.LaunchProductSupported;
    }
    if (other.HasSecretStandInsSupported) {
      SecretStandInsSupported = other.SecretStandInsSupported;
    }
    if (other.HasSecretFreezeSupported) {
      SecretFreezeSupported = other.SecretFreezeSupported;
    }
    if (other.HasSecretGatewaySupported) {
      SecretGatewaySupported = other.SecretGatewaySupported;
    }
    if (other.HasAgentPillPreferenceSupported) {
      AgentPillPreferenceSupported = other.AgentPillPreferenceSupported;
    }
    if (other.HasPromoteUncommittedEditsSupported) {
      PromoteUncommittedEditsSupported = other.PromoteUncommittedEditsSupported;
    }
    if (other.HasLinkDeliverySupported) {
      LinkDeliverySupported = other.LinkDeliverySupported;
    }
    if (other.HasWebLinkDeliverySupported) {
      WebLinkDeliverySupported = other.WebLinkDeliverySupported;
    }
    if (other.HasRunJobRegistrationSupported) {
      RunJobRegistrationSupported = other.RunJobRegistrationSupported;
    }
    if (other.HasExecCredentialsSupported) {
      ExecCredentialsSupported = other.ExecCredentialsSupported;
    }
    if (other.HasAgentPermissionHoldSupported) {
      AgentPermissionHoldSupported = other.AgentPermissionHoldSupported;
    }
    if (other.HasDeclaredSnapshotNodesSupported) {
      DeclaredSnapshotNodesSupported = other.DeclaredSnapshotNodesSupported;
    }
    if (other.HasProgramInstallFolderSupported) {
      ProgramInstallFolderSupported = other.ProgramInstallFolderSupported;
    }
    // Unknown fields from other are added to this message's set, and a set is created when this
    // side had none.
    _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void MergeFrom(pb::CodedInputStream input) {
    // Reads from the stream into this existing instance through InternalMergeFrom. Fields already
    // set keep their values unless the input carries them again.
    input.ReadRawMessage(this);
  }
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
    uint tag;
    // Reads tags until ReadTag returns 0, which ends the input. Each case matches the full tag,
    // wire type included, so a known field number sent with another wire type falls to the default
    // branch.
    while ((tag = input.ReadTag()) != 0) {
    switch(tag) {
        default:
          // Any tag without a case, including field 27 and every number above 51, is stored in
          // _unknownFields. That data is kept and written back on serialization.
          _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
          break;
        case 8: {
          // Going through the setter raises the presence bit. If the same tag appears twice, the
          // later value wins.
          ProtocolVersion = input.ReadUInt32();
          break;
        }
        case 16: {
          HardenedLaunchSupported = input.ReadBool();
          break;
        }
        case 24: {
          AppContainerSupported = input.ReadBool();
          break;
        }
        case 32: {
          JobContainmentSupported = input.ReadBool();
          break;
        }
        case 40: {
          NetworkPolicySupported = input.ReadBool();
          break;
        }
        case 48: {
          ReadOnlyMountsSupported = input.ReadBool();
          break;
        }
        case 56: {
          LpacSupported = input.ReadBool();
          break;
        }
        case 66: {
          // ReadString reads the length prefix and decodes that many UTF-8 bytes, and the setter
          // marks the version present even if it is empty.
          EffectiveWindowsVersion = input.ReadString();
          break;
        }
        case 72: {
          WriteCopyMountsSupported = input.ReadBool();
          break;
        }
        case 80: {
          WritableHostTreeMountsSupported = input.ReadBool();
          break;
        }
        case 88: {
          // The int read from the wire is cast without checking it against the declared members of
          // RolloutStage.
          RolloutStage = (global::PelvaZa.SandboxControl.Protocol.RolloutStage) input.ReadEnum();
          break;
        }
        case 96: {
          SvmDependencyPayloadsSupported = input.ReadBool();
          break;
        }
        case 104: {
          ConfigurationSvmSupported = input.ReadBool();
          break;
        }
        case 112: {
          StartupSvmSupported = input.ReadBool();
          break;
        }
        case 120: {
          ExplicitStartupSupported = input.ReadBool();
          break;
        }
        case 128: {
          // case 128 is the decoded tag value, not the first wire byte. ReadTag assembles the
          // bytes 128, 1 into 16 << 3 = 128.
          SessionControlSupported = input.ReadBool();
          break;
        }
        case 136: {
          WriteCopyIsolationSupported = input.ReadBool();
          break;
        }
        case 144: {
          EnvironmentOverridesSupported = input.ReadBool();
          break;
        }
        case 152: {
          PolicyDefinedNetworkSupported = input.ReadBool();
          break;
        }
        case 160: {
          SandboxCatalogueAvailable = input.ReadBool();
          break;
        }
        case 168: {
          IsolatedLaunchSupported = input.ReadBool();
          break;
        }
        case 176: {
          SandboxContentOperationsSupported = input.ReadBool();
          break;
        }
        case 184: {
          // Read as a 32-bit varint to match WriteUInt32 on the writing side.
          SandboxContentOperationsContractVersion = input.ReadUInt32();
          break;
        }
        case 192: {
          SandboxScopedContextsSupported = input.ReadBool();
          break;
        }
        case 200: {
          SandboxFoldersSupported = input.ReadBool();
          break;
        }
        case 208: {
          // Read as a 64-bit varint, matching WriteUInt64 and ComputeUInt64Size.
          FolderByteBudgetRemaining = input.ReadUInt64();
          break;
        }
        case 224: {
          // Tag 224 is field 28. No case here handles field 27, so a value sent under that number
          // ends up among the unknown fields.
          NativeModeSupported = input.ReadBool();
          break;
        }
        case 232: {
          SandboxSharedStorageMountsSupported = input.ReadBool();
          break;
        }
        case 240: {
          SandboxSharedStorageQuerySupported = input.ReadBool();
          break;
        }
        case 248: {
          SessionAuditTailSupported = input.ReadBool();
          break;
        }
        case 256: {
          // Tag 256 is field 32, sent on the wire as bytes 128 and 2.
          SandboxRebindSupported = input.ReadBool();
          break;
        }
        case 264: {
          SandboxChangeSetsSupported = input.ReadBool();
          break;
        }
        case 272: {
          AgentChannelSupported = input.ReadBool();
          break;
        }
        case 280: {
          ServiceSecretsSupported = input.ReadBool();
          break;
        }
        case 288: {
          ResetSessionStorageSupported = input.ReadBool();
          break;
        }
        case 296: {
          ReadOnlySitesSupported = input.ReadBool();
          break;
        }
        case 304: {
          SandboxLaunchInstancesSupported = input.ReadBool();
          break;
        }
        case 312: {
          LaunchProductSupported = input.ReadBool();
          break;
        }
        case 320: {
          SecretStandInsSupported = input.ReadBool();
          break;
        }
        case 328: {
          SecretFreezeSupported = input.ReadBool();
          break;
        }
        case 336: {
          SecretGatewaySupported = input.ReadBool();
          break;
        }
        case 344: {
          AgentPillPreferenceSupported = input.ReadBool();
          break;
        }
        case 352: {
          PromoteUncommittedEditsSupported = input.ReadBool();
          break;
        }
        case 360: {
          LinkDeliverySupported = input.ReadBool();
          break;
        }
        case 368: {
          WebLinkDeliverySupported = input.ReadBool();
          break;
        }
        case 376: {
          RunJobRegistrationSupported = input.ReadBool();
          break;
        }
        case 384: {
          // Tag 384 is field 48, the first field whose tag's second byte is 3.
          ExecCredentialsSupported = input.ReadBool();
          break;
        }
        case 392: {
          AgentPermissionHoldSupported = input.ReadBool();
          break;
        }
        case 400: {
          DeclaredSnapshotNodesSupported = input.ReadBool();
          break;
        }
        case 408: {
          // Tag 408 is field 51, the highest field this parser maps to a property.
          ProgramInstallFolderSupported = input.ReadBool();
          break;
        }
      }
    }
  }

}

#endregion

}

#endregion Designer generated code
