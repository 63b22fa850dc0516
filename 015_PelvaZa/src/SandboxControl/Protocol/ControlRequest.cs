/*
 * Defines the request envelope of the sandbox control protocol as a Google.Protobuf message: two
 * scalar header fields (a version number and an opaque request id) plus a long list of optional
 * sub-request messages numbered 10 through 84. Reading goes through MergeFrom(CodedInputStream),
 * which hands off to InternalMergeFrom; that method dispatches each wire tag either into a field
 * or into the unknown-field set. Writing goes through WriteTo, which hands off to InternalWriteTo,
 * and CalculateSize computes the byte count those writes produce. Presence is tracked by one bit
 * in _hasBits0 for the version and by null for the id and for every sub-request, and Equals,
 * GetHashCode, MergeFrom and the copy constructor all follow those same presence rules. The
 * sub-requests are not declared as a oneof here, so any number of them may be set at once and
 * every set one is written.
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
  /// The DebuggerDisplay attribute makes the debugger show ToString(), which renders the message as
  /// diagnostic JSON, and the nq specifier drops the surrounding quotes. Implementing
  /// IBufferMessage alongside IMessage lets the library call InternalWriteTo and InternalMergeFrom
  /// directly on span-based contexts. The stream-based entry points WriteTo and
  /// MergeFrom(CodedInputStream) reach the same code through those interface methods, so
  /// serialization logic exists in one place per direction.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class ControlRequest : pb::IMessage<ControlRequest>
      , pb::IBufferMessage
  {
    /// <summary>
    /// One parser is shared by the whole type. Its factory lambda creates a blank ControlRequest,
    /// and parsing merges the input into that fresh instance, so a parsed request starts with
    /// nothing set and holds only what the input carried. The lambda is the parser's only source of
    /// instances, which is why the parameterless constructor has to stay public and free of side
    /// effects.
    /// </summary>
    private static readonly pb::MessageParser<ControlRequest> _parser = new pb::MessageParser<ControlRequest>(() => new ControlRequest());
    /// <summary>
    /// Holds fields whose tag this class does not recognize. That includes field numbers 3 to 9 and
    /// numbers above 84, which nothing here declares, and a declared number that arrives with an
    /// unexpected wire type. The field stays null until the first such field is read. The hash,
    /// write and size paths test it for null before use, so a request parsed from recognized fields
    /// only carries no unknown-field object at all.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// Presence bits for scalar fields that cannot use null as their absence marker. Only mask 1 is
    /// used in this class, for protocol_version, and the other bits are never set or cleared here.
    /// The copy constructor copies the whole int, so presence travels with the value through Clone.
    /// </summary>
    private int _hasBits0;
    /// <summary>
    /// Static entry point callers use to decode a request, for example
    /// ControlRequest.Parser.ParseFrom(bytes). It returns the shared _parser, and decoding through
    /// it lands in InternalMergeFrom below.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pb::MessageParser<ControlRequest> Parser { get { return _parser; } }

    /// <summary>
    /// Looks up this message's reflection descriptor by its position 197 in the message list of
    /// SandboxControlReflection's file descriptor. The index is positional. If messages were
    /// reordered or inserted ahead of this one in that descriptor, the lookup would return another
    /// type's descriptor, and descriptor-driven code such as the JSON formatter used by ToString
    /// would then read the wrong field layout.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public static pbr::MessageDescriptor Descriptor {
      get { return global::PelvaZa.SandboxControl.Protocol.SandboxControlReflection.Descriptor.MessageTypes[197]; }
    }

    /// <summary>
    /// Explicit interface implementation, so code that holds the request as a plain IMessage
    /// reaches the same static descriptor.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    /// <summary>
    /// Leaves every field at its CLR default: _hasBits0 is zero and all references are null. A
    /// fresh request therefore reports no protocol version, no request id and no sub-request, and
    /// it serializes to zero bytes. The parser's factory and the copy constructor's chained this()
    /// both depend on that blank starting state.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public ControlRequest() {
    }

    /// <summary>
    /// Deep-copy constructor behind Clone. After it runs, the copy and the original share only the
    /// request id, and ByteString is immutable, so changes to either request never show up in the
    /// other.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public ControlRequest(ControlRequest other) : this() {
      // Copying the bit field together with the value carries presence across. If protocolVersion_
      // were copied without _hasBits0, the copy would report HasProtocolVersion as false and read
      // back 0 even when the source held, say, 7.
      _hasBits0 = other._hasBits0;
      protocolVersion_ = other.protocolVersion_;
      // The request id is shared by reference rather than duplicated. ByteString is immutable, so
      // neither request can change the other's id through it.
      requestId_ = other.requestId_;
      // Each sub-request is copied through its own Clone, and null stays null. Later edits to a
      // nested message in the copy never reach the original. The null test is needed because
      // calling Clone on an absent field would throw a NullReferenceException.
      getCapabilities_ = other.getCapabilities_ != null ? other.getCapabilities_.Clone() : null;
      createSession_ = other.createSession_ != null ? other.createSession_.Clone() : null;
      launchProcess_ = other.launchProcess_ != null ? other.launchProcess_.Clone() : null;
      querySession_ = other.querySession_ != null ? other.querySession_.Clone() : null;
      terminateSession_ = other.terminateSession_ != null ? other.terminateSession_.Clone() : null;
      destroyIsolationContext_ = other.destroyIsolationContext_ != null ? other.destroyIsolationContext_.Clone() : null;
      createResourceGrant_ = other.createResourceGrant_ != null ? other.createResourceGrant_.Clone() : null;
      listResourceGrants_ = other.listResourceGrants_ != null ? other.listResourceGrants_.Clone() : null;
      revokeResourceGrant_ = other.revokeResourceGrant_ != null ? other.revokeResourceGrant_.Clone() : null;
      createWorkspace_ = other.createWorkspace_ != null ? other.createWorkspace_.Clone() : null;
      listWorkspaces_ = other.listWorkspaces_ != null ? other.listWorkspaces_.Clone() : null;
      associateContextWorkspace_ = other.associateContextWorkspace_ != null ? other.associateContextWorkspace_.Clone() : null;
      disassociateContextWorkspace_ = other.disassociateContextWorkspace_ != null ? other.disassociateContextWorkspace_.Clone() : null;
      destroyWorkspaceIfEmpty_ = other.destroyWorkspaceIfEmpty_ != null ? other.destroyWorkspaceIfEmpty_.Clone() : null;
      queryRecoveryStatus_ = other.queryRecoveryStatus_ != null ? other.queryRecoveryStatus_.Clone() : null;
      repairIsolationContext_ = other.repairIsolationContext_ != null ? other.repairIsolationContext_.Clone() : null;
      repairStorageRoot_ = other.repairStorageRoot_ != null ? other.repairStorageRoot_.Clone() : null;
      abandonIsolationContext_ = other.abandonIsolationContext_ != null ? other.abandonIsolationContext_.Clone() : null;
      listResidualGrants_ = other.listResidualGrants_ != null ? other.listResidualGrants_.Clone() : null;
      queryIsolationContext_ = other.queryIsolationContext_ != null ? other.queryIsolationContext_.Clone() : null;
      createCataloguedWorkspace_ = other.createCataloguedWorkspace_ != null ? other.createCataloguedWorkspace_.Clone() : null;
      listCataloguedWorkspaces_ = other.listCataloguedWorkspaces_ != null ? other.listCataloguedWorkspaces_.Clone() : null;
      renameCataloguedWorkspace_ = other.renameCataloguedWorkspace_ != null ? other.renameCataloguedWorkspace_.Clone() : null;
      removeEmptyCataloguedWorkspace_ = other.removeEmptyCataloguedWorkspace_ != null ? other.removeEmptyCataloguedWorkspace_.Clone() : null;
      prepareSandboxLaunch_ = other.prepareSandboxLaunch_ != null ? other.prepareSandboxLaunch_.Clone() : null;
      cancelSandboxLaunch_ = other.cancelSandboxLaunch_ != null ? other.cancelSandboxLaunch_.Clone() : null;
      seedIsolationContextSandbox_ = other.seedIsolationContextSandbox_ != null ? other.seedIsolationContextSandbox_.Clone() : null;
      replaceIsolationContextSandbox_ = other.replaceIsolationContextSandbox_ != null ? other.replaceIsolationContextSandbox_.Clone() : null;
      removeSandbox_ = other.removeSandbox_ != null ? other.removeSandbox_.Clone() : null;
      getDevice_ = other.getDevice_ != null ? other.getDevice_.Clone() : null;
      listRoots_ = other.listRoots_ != null ? other.listRoots_.Clone() : null;
      setRoot_ = other.setRoot_ != null ? other.setRoot_.Clone() : null;
      clearRoot_ = other.clearRoot_ != null ? other.clearRoot_.Clone() : null;
      setServerRef_ = other.setServerRef_ != null ? other.setServerRef_.Clone() : null;
      setColor_ = other.setColor_ != null ? other.setColor_.Clone() : null;
      setSandboxing_ = other.setSandboxing_ != null ? other.setSandboxing_.Clone() : null;
      setFolders_ = other.setFolders_ != null ? other.setFolders_.Clone() : null;
      importFolder_ = other.importFolder_ != null ? other.importFolder_.Clone() : null;
      bindFolder_ = other.bindFolder_ != null ? other.bindFolder_.Clone() : null;
      folderStatus_ = other.folderStatus_ != null ? other.folderStatus_.Clone() : null;
      listChanges_ = other.listChanges_ != null ? other.listChanges_.Clone() : null;
      readChange_ = other.readChange_ != null ? other.readChange_.Clone() : null;
      applyToHost_ = other.applyToHost_ != null ? other.applyToHost_.Clone() : null;
      refreshFromHost_ = other.refreshFromHost_ != null ? other.refreshFromHost_.Clone() : null;
      operationStatus_ = other.operationStatus_ != null ? other.operationStatus_.Clone() : null;
      cancelOperation_ = other.cancelOperation_ != null ? other.cancelOperation_.Clone() : null;
      listSlotDirectory_ = other.listSlotDirectory_ != null ? other.listSlotDirectory_.Clone() : null;
      readSlotFile_ = other.readSlotFile_ != null ? other.readSlotFile_.Clone() : null;
      completeApply_ = other.completeApply_ != null ? other.completeApply_.Clone() : null;
      listApplyPlan_ = other.listApplyPlan_ != null ? other.listApplyPlan_.Clone() : null;
      querySandboxSharedStorage_ = other.querySandboxSharedStorage_ != null ? other.querySandboxSharedStorage_.Clone() : null;
      setApplyMode_ = other.setApplyMode_ != null ? other.setApplyMode_.Clone() : null;
      sessionEndStatus_ = other.sessionEndStatus_ != null ? other.sessionEndStatus_.Clone() : null;
      sessionAuditTail_ = other.sessionAuditTail_ != null ? other.sessionAuditTail_.Clone() : null;
      rebindSandbox_ = other.rebindSandbox_ != null ? other.rebindSandbox_.Clone() : null;
      buildChangeSet_ = other.buildChangeSet_ != null ? other.buildChangeSet_.Clone() : null;
      promote_ = other.promote_ != null ? other.promote_.Clone() : null;
      listPromotions_ = other.listPromotions_ != null ? other.listPromotions_.Clone() : null;
      undoPromotion_ = other.undoPromotion_ != null ? other.undoPromotion_.Clone() : null;
      stageResolution_ = other.stageResolution_ != null ? other.stageResolution_.Clone() : null;
      clearReview_ = other.clearReview_ != null ? other.clearReview_.Clone() : null;
      listPromotionPlan_ = other.listPromotionPlan_ != null ? other.listPromotionPlan_.Clone() : null;
      completePromotion_ = other.completePromotion_ != null ? other.completePromotion_.Clone() : null;
      agentSessionStates_ = other.agentSessionStates_ != null ? other.agentSessionStates_.Clone() : null;
      readAgentConversation_ = other.readAgentConversation_ != null ? other.readAgentConversation_.Clone() : null;
      stageAgentInstruction_ = other.stageAgentInstruction_ != null ? other.stageAgentInstruction_.Clone() : null;
      setSessionHandle_ = other.setSessionHandle_ != null ? other.setSessionHandle_.Clone() : null;
      setSessionWindowNames_ = other.setSessionWindowNames_ != null ? other.setSessionWindowNames_.Clone() : null;
      resetIsolationContextStorage_ = other.resetIsolationContextStorage_ != null ? other.resetIsolationContextStorage_.Clone() : null;
      setAgentPillShown_ = other.setAgentPillShown_ != null ? other.setAgentPillShown_.Clone() : null;
      setSandboxLinkHandlers_ = other.setSandboxLinkHandlers_ != null ? other.setSandboxLinkHandlers_.Clone() : null;
      waitSandboxLinkRequests_ = other.waitSandboxLinkRequests_ != null ? other.waitSandboxLinkRequests_.Clone() : null;
      releaseSandboxLinkRequest_ = other.releaseSandboxLinkRequest_ != null ? other.releaseSandboxLinkRequest_.Clone() : null;
      registerRunJob_ = other.registerRunJob_ != null ? other.registerRunJob_.Clone() : null;
      answerAgentPermission_ = other.answerAgentPermission_ != null ? other.answerAgentPermission_.Clone() : null;
      // Unknown fields are cloned too, so a copy writes out the same unrecognized data as the
      // original when serialized.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public ControlRequest Clone() {
      // Returns a deep copy through the copy constructor. Use it before handing a request to code
      // that may modify it, since MergeFrom and the property setters change the instance in place.
      return new ControlRequest(this);
    }

    /// <summary>Field number for the "protocol_version" field.</summary>
    public const int ProtocolVersionFieldNumber = 1;
    /// <summary>
    /// The value the getter reports while bit 0 of _hasBits0 is clear. It equals the uint default,
    /// so reading ProtocolVersion alone cannot tell unset from explicitly set to 0;
    /// HasProtocolVersion makes that distinction.
    /// </summary>
    private readonly static uint ProtocolVersionDefaultValue = 0;

    /// <summary>
    /// The backing store is meaningful only while bit 0 of _hasBits0 is set. ClearProtocolVersion
    /// leaves the old value here, which is why the getter tests the bit instead of trusting this
    /// field.
    /// </summary>
    private uint protocolVersion_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public uint ProtocolVersion {
      // Worked case: after ProtocolVersion = 3 and then ClearProtocolVersion(), protocolVersion_
      // still holds 3, but the bit test fails and the getter returns 0.
      get { if ((_hasBits0 & 1) != 0) { return protocolVersion_; } else { return ProtocolVersionDefaultValue; } }
      set {
        // Setting the property marks the field present even for 0. An explicit 0 is therefore
        // still written on the wire (tag 8 plus a one-byte varint, two bytes in all), while an
        // unset version writes nothing.
        _hasBits0 |= 1;
        protocolVersion_ = value;
      }
    }
    /// <summary>Gets whether the "protocol_version" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasProtocolVersion {
      // Presence test used by GetHashCode, InternalWriteTo, CalculateSize and MergeFrom. These
      // methods rely on it rather than comparing the value with 0, which is what lets an explicit
      // 0 survive a round trip.
      get { return (_hasBits0 & 1) != 0; }
    }
    /// <summary>Clears the value of the "protocol_version" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearProtocolVersion() {
      // Clears only the presence bit. The mask ~1 keeps every other bit of _hasBits0 as it was,
      // and the stale value in protocolVersion_ is ignored from then on.
      _hasBits0 &= ~1;
    }

    /// <summary>Field number for the "request_id" field.</summary>
    public const int RequestIdFieldNumber = 2;
    /// <summary>
    /// The shared value the getter reports while requestId_ is null.
    /// </summary>
    private readonly static pb::ByteString RequestIdDefaultValue = pb::ByteString.Empty;

    /// <summary>
    /// Unlike protocol_version, the request id tracks presence by null versus non-null rather than
    /// by a bit in _hasBits0.
    /// </summary>
    private pb::ByteString requestId_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public pb::ByteString RequestId {
      // An unset id reads back as RequestIdDefaultValue and never as null, so callers can read
      // Length or compare it without a null check. HasRequestId is the presence test.
      get { return requestId_ ?? RequestIdDefaultValue; }
      set {
        // Null is rejected by ProtoPreconditions.CheckNotNull, which throws ArgumentNullException.
        // Null is the internal marker for absence, so ClearRequestId is the only way back to the
        // unset state.
        requestId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "request_id" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool HasRequestId {
      // Reports true as soon as any value has been assigned, including a value equal to
      // RequestIdDefaultValue. Such an id is therefore still written on the wire under tag 18.
      get { return requestId_ != null; }
    }
    /// <summary>Clears the value of the "request_id" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void ClearRequestId() {
      // Setting the backing field to null makes HasRequestId false and stops InternalWriteTo and
      // CalculateSize from emitting tag 18.
      requestId_ = null;
    }

    /// <summary>Field number for the "get_capabilities" field.</summary>
    public const int GetCapabilitiesFieldNumber = 10;
    /// <summary>
    /// Sub-request fields carry no presence bit and no Has property. Null means absent, and any
    /// instance, even one with no fields set, means present and is written. Field 10 with wire type
    /// 2 (length-delimited) gives tag 10 &lt;&lt; 3 | 2 = 82, which fits in one byte; compare
    /// WriteRawTag(82) and case 82 below.
    /// </summary>
    private global::PelvaZa.SandboxControl.Protocol.GetCapabilitiesRequest getCapabilities_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.GetCapabilitiesRequest GetCapabilities {
      get { return getCapabilities_; }
      set {
        // The setter assigns null straight through, so assigning null is how a caller removes this
        // sub-request. Setting one sub-request clears no other, so several can be present in one
        // request, and this class leaves it to the receiver to decide what that means.
        getCapabilities_ = value;
      }
    }

    /// <summary>Field number for the "create_session" field.</summary>
    public const int CreateSessionFieldNumber = 11;
    /// <summary>
    /// Field 11 gives tag 11 &lt;&lt; 3 | 2 = 90, still a single byte, so this field also costs one
    /// tag byte in CalculateSize.
    /// </summary>
    private global::PelvaZa.SandboxControl.Protocol.CreateSessionRequest createSession_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.CreateSessionRequest CreateSession {
      get { return createSession_; }
      set {
        createSession_ = value;
      }
    }

    /// <summary>Field number for the "launch_process" field.</summary>
    public const int LaunchProcessFieldNumber = 12;
    private global::PelvaZa.SandboxControl.Protocol.LaunchProcessRequest launchProcess_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.LaunchProcessRequest LaunchProcess {
      get { return launchProcess_; }
      set {
        launchProcess_ = value;
      }
    }

    /// <summary>Field number for the "query_session" field.</summary>
    public const int QuerySessionFieldNumber = 13;
    private global::PelvaZa.SandboxControl.Protocol.QuerySessionRequest querySession_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.QuerySessionRequest QuerySession {
      get { return querySession_; }
      set {
        querySession_ = value;
      }
    }

    /// <summary>Field number for the "terminate_session" field.</summary>
    public const int TerminateSessionFieldNumber = 14;
    private global::PelvaZa.SandboxControl.Protocol.TerminateSessionRequest terminateSession_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.TerminateSessionRequest TerminateSession {
      get { return terminateSession_; }
      set {
        terminateSession_ = value;
      }
    }

    /// <summary>Field number for the "destroy_isolation_context" field.</summary>
    public const int DestroyIsolationContextFieldNumber = 15;
    /// <summary>
    /// Field 15 is the last number whose tag fits in one varint byte: 15 &lt;&lt; 3 | 2 = 122,
    /// below 128. Fields 1 to 15 therefore cost one tag byte in CalculateSize, and fields 16 and up
    /// cost two.
    /// </summary>
    private global::PelvaZa.SandboxControl.Protocol.DestroyIsolationContextRequest destroyIsolationContext_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.DestroyIsolationContextRequest DestroyIsolationContext {
      get { return destroyIsolationContext_; }
      set {
        destroyIsolationContext_ = value;
      }
    }

    /// <summary>Field number for the "create_resource_grant" field.</summary>
    public const int CreateResourceGrantFieldNumber = 16;
    /// <summary>
    /// Field 16 gives tag 16 &lt;&lt; 3 | 2 = 130, which needs two varint bytes. The low seven bits
    /// (2) with the continuation bit set give 130, and 130 &gt;&gt; 7 = 1. It is written as bytes
    /// 130, 1, and ReadTag turns those back into the single value 130.
    /// </summary>
    private global::PelvaZa.SandboxControl.Protocol.CreateResourceGrantRequest createResourceGrant_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.CreateResourceGrantRequest CreateResourceGrant {
      get { return createResourceGrant_; }
      set {
        createResourceGrant_ = value;
      }
    }

    /// <summary>Field number for the "list_resource_grants" field.</summary>
    public const int ListResourceGrantsFieldNumber = 17;
    private global::PelvaZa.SandboxControl.Protocol.ListResourceGrantsRequest listResourceGrants_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.ListResourceGrantsRequest ListResourceGrants {
      get { return listResourceGrants_; }
      set {
        listResourceGrants_ = value;
      }
    }

    /// <summary>Field number for the "revoke_resource_grant" field.</summary>
    public const int RevokeResourceGrantFieldNumber = 18;
    private global::PelvaZa.SandboxControl.Protocol.RevokeResourceGrantRequest revokeResourceGrant_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.RevokeResourceGrantRequest RevokeResourceGrant {
      get { return revokeResourceGrant_; }
      set {
        revokeResourceGrant_ = value;
      }
    }

    /// <summary>Field number for the "create_workspace" field.</summary>
    public const int CreateWorkspaceFieldNumber = 19;
    /// <summary>
    /// Field 19 gives tag 19 &lt;&lt; 3 | 2 = 154. As a varint that is 154 &amp; 127 = 26, plus 128
    /// for continuation = 154, then 154 &gt;&gt; 7 = 1, so the wire bytes are (154, 1).
    /// </summary>
    private global::PelvaZa.SandboxControl.Protocol.CreateWorkspaceRequest createWorkspace_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.CreateWorkspaceRequest CreateWorkspace {
      get { return createWorkspace_; }
      set {
        createWorkspace_ = value;
      }
    }

    /// <summary>Field number for the "list_workspaces" field.</summary>
    public const int ListWorkspacesFieldNumber = 20;
    /// <summary>
    /// Field 20 gives tag 162. Its first varint byte is 162 &amp; 127 = 34 plus the continuation
    /// bit, which is again 162, and the second byte is 162 &gt;&gt; 7 = 1, giving WriteRawTag(162,
    /// 1).
    /// </summary>
    private global::PelvaZa.SandboxControl.Protocol.ListWorkspacesRequest listWorkspaces_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.ListWorkspacesRequest ListWorkspaces {
      get { return listWorkspaces_; }
      set {
        listWorkspaces_ = value;
      }
    }

    /// <summary>Field number for the "associate_context_workspace" field.</summary>
    public const int AssociateContextWorkspaceFieldNumber = 21;
    private global::PelvaZa.SandboxControl.Protocol.AssociateContextWorkspaceRequest associateContextWorkspace_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.AssociateContextWorkspaceRequest AssociateContextWorkspace {
      get { return associateContextWorkspace_; }
      set {
        associateContextWorkspace_ = value;
      }
    }

    /// <summary>Field number for the "disassociate_context_workspace" field.</summary>
    public const int DisassociateContextWorkspaceFieldNumber = 22;
    private global::PelvaZa.SandboxControl.Protocol.DisassociateContextWorkspaceRequest disassociateContextWorkspace_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.DisassociateContextWorkspaceRequest DisassociateContextWorkspace {
      get { return disassociateContextWorkspace_; }
      set {
        disassociateContextWorkspace_ = value;
      }
    }

    /// <summary>Field number for the "destroy_workspace_if_empty" field.</summary>
    public const int DestroyWorkspaceIfEmptyFieldNumber = 23;
    private global::PelvaZa.SandboxControl.Protocol.DestroyWorkspaceIfEmptyRequest destroyWorkspaceIfEmpty_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.DestroyWorkspaceIfEmptyRequest DestroyWorkspaceIfEmpty {
      get { return destroyWorkspaceIfEmpty_; }
      set {
        destroyWorkspaceIfEmpty_ = value;
      }
    }

    /// <summary>Field number for the "query_recovery_status" field.</summary>
    public const int QueryRecoveryStatusFieldNumber = 24;
    /// <summary>
    /// Field 24 gives tag 24 &lt;&lt; 3 | 2 = 194. The low seven bits are 66, which become 194 with
    /// the continuation bit, and 194 &gt;&gt; 7 = 1, so the wire bytes are (194, 1).
    /// </summary>
    private global::PelvaZa.SandboxControl.Protocol.QueryRecoveryStatusRequest queryRecoveryStatus_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.QueryRecoveryStatusRequest QueryRecoveryStatus {
      get { return queryRecoveryStatus_; }
      set {
        queryRecoveryStatus_ = value;
      }
    }

    /// <summary>Field number for the "repair_isolation_context" field.</summary>
    public const int RepairIsolationContextFieldNumber = 25;
    private global::PelvaZa.SandboxControl.Protocol.RepairIsolationContextRequest repairIsolationContext_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.RepairIsolationContextRequest RepairIsolationContext {
      get { return repairIsolationContext_; }
      set {
        repairIsolationContext_ = value;
      }
    }

    /// <summary>Field number for the "repair_storage_root" field.</summary>
    public const int RepairStorageRootFieldNumber = 26;
    private global::PelvaZa.SandboxControl.Protocol.RepairStorageRootRequest repairStorageRoot_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.RepairStorageRootRequest RepairStorageRoot {
      get { return repairStorageRoot_; }
      set {
        repairStorageRoot_ = value;
      }
    }

    /// <summary>Field number for the "abandon_isolation_context" field.</summary>
    public const int AbandonIsolationContextFieldNumber = 27;
    private global::PelvaZa.SandboxControl.Protocol.AbandonIsolationContextRequest abandonIsolationContext_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.AbandonIsolationContextRequest AbandonIsolationContext {
      get { return abandonIsolationContext_; }
      set {
        abandonIsolationContext_ = value;
      }
    }

    /// <summary>Field number for the "list_residual_grants" field.</summary>
    public const int ListResidualGrantsFieldNumber = 28;
    /// <summary>
    /// Field 28 gives tag 226. Its bytes are (226 &amp; 127) | 128 = 226 and 226 &gt;&gt; 7 = 1,
    /// matching WriteRawTag(226, 1) and case 226 below.
    /// </summary>
    private global::PelvaZa.SandboxControl.Protocol.ListResidualGrantsRequest listResidualGrants_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.ListResidualGrantsRequest ListResidualGrants {
      get { return listResidualGrants_; }
      set {
        listResidualGrants_ = value;
      }
    }

    /// <summary>Field number for the "query_isolation_context" field.</summary>
    public const int QueryIsolationContextFieldNumber = 29;
    private global::PelvaZa.SandboxControl.Protocol.QueryIsolationContextRequest queryIsolationContext_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.QueryIsolationContextRequest QueryIsolationContext {
      get { return queryIsolationContext_; }
      set {
        queryIsolationContext_ = value;
      }
    }

    /// <summary>Field number for the "create_catalogued_workspace" field.</summary>
    public const int CreateCataloguedWorkspaceFieldNumber = 30;
    private global::PelvaZa.SandboxControl.Protocol.CreateCataloguedWorkspaceRequest createCataloguedWorkspace_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.CreateCataloguedWorkspaceRequest CreateCataloguedWorkspace {
      get { return createCataloguedWorkspace_; }
      set {
        createCataloguedWorkspace_ = value;
      }
    }

    /// <summary>Field number for the "list_catalogued_workspaces" field.</summary>
    public const int ListCataloguedWorkspacesFieldNumber = 31;
    private global::PelvaZa.SandboxControl.Protocol.ListCataloguedWorkspacesRequest listCataloguedWorkspaces_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.ListCataloguedWorkspacesRequest ListCataloguedWorkspaces {
      get { return listCataloguedWorkspaces_; }
      set {
        listCataloguedWorkspaces_ = value;
      }
    }

    /// <summary>Field number for the "rename_catalogued_workspace" field.</summary>
    public const int RenameCataloguedWorkspaceFieldNumber = 32;
    /// <summary>
    /// Field 32 gives tag 32 &lt;&lt; 3 | 2 = 258. The first byte is (258 &amp; 127) | 128 = 130
    /// and the second is 258 &gt;&gt; 7 = 2, so the wire bytes are (130, 2).
    /// </summary>
    private global::PelvaZa.SandboxControl.Protocol.RenameCataloguedWorkspaceRequest renameCataloguedWorkspace_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.RenameCataloguedWorkspaceRequest RenameCataloguedWorkspace {
      get { return renameCataloguedWorkspace_; }
      set {
        renameCataloguedWorkspace_ = value;
      }
    }

    /// <summary>Field number for the "remove_empty_catalogued_workspace" field.</summary>
    public const int RemoveEmptyCataloguedWorkspaceFieldNumber = 33;
    private global::PelvaZa.SandboxControl.Protocol.RemoveEmptyCataloguedWorkspaceRequest removeEmptyCataloguedWorkspace_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.RemoveEmptyCataloguedWorkspaceRequest RemoveEmptyCataloguedWorkspace {
      get { return removeEmptyCataloguedWorkspace_; }
      set {
        removeEmptyCataloguedWorkspace_ = value;
      }
    }

    /// <summary>Field number for the "prepare_sandbox_launch" field.</summary>
    public const int PrepareSandboxLaunchFieldNumber = 34;
    private global::PelvaZa.SandboxControl.Protocol.PrepareSandboxLaunchRequest prepareSandboxLaunch_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.PrepareSandboxLaunchRequest PrepareSandboxLaunch {
      get { return prepareSandboxLaunch_; }
      set {
        prepareSandboxLaunch_ = value;
      }
    }

    /// <summary>Field number for the "cancel_sandbox_launch" field.</summary>
    public const int CancelSandboxLaunchFieldNumber = 35;
    private global::PelvaZa.SandboxControl.Protocol.CancelSandboxLaunchRequest cancelSandboxLaunch_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.CancelSandboxLaunchRequest CancelSandboxLaunch {
      get { return cancelSandboxLaunch_; }
      set {
        cancelSandboxLaunch_ = value;
      }
    }

    /// <summary>Field number for the "seed_isolation_context_sandbox" field.</summary>
    public const int SeedIsolationContextSandboxFieldNumber = 36;
    /// <summary>
    /// Field 36 gives tag 290. The first byte is (290 &amp; 127) | 128 = 34 + 128 = 162 and the
    /// second is 290 &gt;&gt; 7 = 2, giving WriteRawTag(162, 2).
    /// </summary>
    private global::PelvaZa.SandboxControl.Protocol.SeedIsolationContextSandboxRequest seedIsolationContextSandbox_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.SeedIsolationContextSandboxRequest SeedIsolationContextSandbox {
      get { return seedIsolationContextSandbox_; }
      set {
        seedIsolationContextSandbox_ = value;
      }
    }

    /// <summary>Field number for the "replace_isolation_context_sandbox" field.</summary>
    public const int ReplaceIsolationContextSandboxFieldNumber = 37;
    private global::PelvaZa.SandboxControl.Protocol.ReplaceIsolationContextSandboxRequest replaceIsolationContextSandbox_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.ReplaceIsolationContextSandboxRequest ReplaceIsolationContextSandbox {
      get { return replaceIsolationContextSandbox_; }
      set {
        replaceIsolationContextSandbox_ = value;
      }
    }

    /// <summary>Field number for the "remove_sandbox" field.</summary>
    public const int RemoveSandboxFieldNumber = 38;
    private global::PelvaZa.SandboxControl.Protocol.RemoveSandboxRequest removeSandbox_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.RemoveSandboxRequest RemoveSandbox {
      get { return removeSandbox_; }
      set {
        removeSandbox_ = value;
      }
    }

    /// <summary>Field number for the "get_device" field.</summary>
    public const int GetDeviceFieldNumber = 39;
    private global::PelvaZa.SandboxControl.Protocol.GetDeviceRequest getDevice_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.GetDeviceRequest GetDevice {
      get { return getDevice_; }
      set {
        getDevice_ = value;
      }
    }

    /// <summary>Field number for the "list_roots" field.</summary>
    public const int ListRootsFieldNumber = 40;
    /// <summary>
    /// The property is named ListRoots while its type is ListSandboxRootsRequest. Code that matches
    /// on names should use the property or the field-number constant. Field 40 gives tag 322,
    /// written as (194, 2), because 322 &amp; 127 = 66 and 322 &gt;&gt; 7 = 2.
    /// </summary>
    private global::PelvaZa.SandboxControl.Protocol.ListSandboxRootsRequest listRoots_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.ListSandboxRootsRequest ListRoots {
      get { return listRoots_; }
      set {
        listRoots_ = value;
      }
    }

    /// <summary>Field number for the "set_root" field.</summary>
    public const int SetRootFieldNumber = 41;
    private global::PelvaZa.SandboxControl.Protocol.SetSandboxRootRequest setRoot_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.SetSandboxRootRequest SetRoot {
      get { return setRoot_; }
      set {
        setRoot_ = value;
      }
    }

    /// <summary>Field number for the "clear_root" field.</summary>
    public const int ClearRootFieldNumber = 42;
    private global::PelvaZa.SandboxControl.Protocol.ClearSandboxRootRequest clearRoot_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.ClearSandboxRootRequest ClearRoot {
      get { return clearRoot_; }
      set {
        clearRoot_ = value;
      }
    }

    /// <summary>Field number for the "set_server_ref" field.</summary>
    public const int SetServerRefFieldNumber = 43;
    private global::PelvaZa.SandboxControl.Protocol.SetSandboxServerRefRequest setServerRef_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.SetSandboxServerRefRequest SetServerRef {
      get { return setServerRef_; }
      set {
        setServerRef_ = value;
      }
    }

    /// <summary>Field number for the "set_color" field.</summary>
    public const int SetColorFieldNumber = 44;
    /// <summary>
    /// Field 44 gives tag 354. The first byte is (354 &amp; 127) | 128 = 98 + 128 = 226 and the
    /// second is 354 &gt;&gt; 7 = 2, giving (226, 2).
    /// </summary>
    private global::PelvaZa.SandboxControl.Protocol.SetSandboxColorRequest setColor_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.SetSandboxColorRequest SetColor {
      get { return setColor_; }
      set {
        setColor_ = value;
      }
    }

    /// <summary>Field number for the "set_sandboxing" field.</summary>
    public const int SetSandboxingFieldNumber = 45;
    private global::PelvaZa.SandboxControl.Protocol.SetSandboxingRequest setSandboxing_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.SetSandboxingRequest SetSandboxing {
      get { return setSandboxing_; }
      set {
        setSandboxing_ = value;
      }
    }

    /// <summary>Field number for the "set_folders" field.</summary>
    public const int SetFoldersFieldNumber = 46;
    private global::PelvaZa.SandboxControl.Protocol.SetSandboxFoldersRequest setFolders_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.SetSandboxFoldersRequest SetFolders {
      get { return setFolders_; }
      set {
        setFolders_ = value;
      }
    }

    /// <summary>Field number for the "import_folder" field.</summary>
    public const int ImportFolderFieldNumber = 47;
    private global::PelvaZa.SandboxControl.Protocol.ImportSandboxFolderRequest importFolder_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.ImportSandboxFolderRequest ImportFolder {
      get { return importFolder_; }
      set {
        importFolder_ = value;
      }
    }

    /// <summary>Field number for the "bind_folder" field.</summary>
    public const int BindFolderFieldNumber = 48;
    /// <summary>
    /// Field 48 gives tag 386. The low seven bits are 2 and the high part is 3, so it is written as
    /// (130, 3). The first byte repeats every 16 fields, because each field adds 8 to the tag and
    /// the low seven bits wrap at 128.
    /// </summary>
    private global::PelvaZa.SandboxControl.Protocol.BindSandboxFolderRequest bindFolder_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.BindSandboxFolderRequest BindFolder {
      get { return bindFolder_; }
      set {
        bindFolder_ = value;
      }
    }

    /// <summary>Field number for the "folder_status" field.</summary>
    public const int FolderStatusFieldNumber = 49;
    private global::PelvaZa.SandboxControl.Protocol.QuerySandboxFolderStatusRequest folderStatus_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.QuerySandboxFolderStatusRequest FolderStatus {
      get { return folderStatus_; }
      set {
        folderStatus_ = value;
      }
    }

    /// <summary>Field number for the "list_changes" field.</summary>
    public const int ListChangesFieldNumber = 50;
    private global::PelvaZa.SandboxControl.Protocol.ListSandboxFolderChangesRequest listChanges_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.ListSandboxFolderChangesRequest ListChanges {
      get { return listChanges_; }
      set {
        listChanges_ = value;
      }
    }

    /// <summary>Field number for the "read_change" field.</summary>
    public const int ReadChangeFieldNumber = 51;
    private global::PelvaZa.SandboxControl.Protocol.ReadSandboxFolderChangeRequest readChange_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.ReadSandboxFolderChangeRequest ReadChange {
      get { return readChange_; }
      set {
        readChange_ = value;
      }
    }

    /// <summary>Field number for the "apply_to_host" field.</summary>
    public const int ApplyToHostFieldNumber = 52;
    /// <summary>
    /// applyToHost_ and refreshFromHost_ share the type SandboxFolderMoveRequest, and only the
    /// field number tells them apart on the wire. Field 52 gives tag 418, written as (162, 3);
    /// field 53 gives tag 426, written as (170, 3). A message read under one tag lands only in the
    /// matching property.
    /// </summary>
    private global::PelvaZa.SandboxControl.Protocol.SandboxFolderMoveRequest applyToHost_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.SandboxFolderMoveRequest ApplyToHost {
      get { return applyToHost_; }
      set {
        applyToHost_ = value;
      }
    }

    /// <summary>Field number for the "refresh_from_host" field.</summary>
    public const int RefreshFromHostFieldNumber = 53;
    /// <summary>
    /// Each setter stores the reference it is given. If one SandboxFolderMoveRequest instance is
    /// assigned to both ApplyToHost and RefreshFromHost, the two fields share it until Clone, which
    /// copies each field separately.
    /// </summary>
    private global::PelvaZa.SandboxControl.Protocol.SandboxFolderMoveRequest refreshFromHost_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.SandboxFolderMoveRequest RefreshFromHost {
      get { return refreshFromHost_; }
      set {
        refreshFromHost_ = value;
      }
    }

    /// <summary>Field number for the "operation_status" field.</summary>
    public const int OperationStatusFieldNumber = 54;
    private global::PelvaZa.SandboxControl.Protocol.QuerySandboxFolderOperationRequest operationStatus_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.QuerySandboxFolderOperationRequest OperationStatus {
      get { return operationStatus_; }
      set {
        operationStatus_ = value;
      }
    }

    /// <summary>Field number for the "cancel_operation" field.</summary>
    public const int CancelOperationFieldNumber = 55;
    private global::PelvaZa.SandboxControl.Protocol.CancelSandboxFolderOperationRequest cancelOperation_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.CancelSandboxFolderOperationRequest CancelOperation {
      get { return cancelOperation_; }
      set {
        cancelOperation_ = value;
      }
    }

    /// <summary>Field number for the "list_slot_directory" field.</summary>
    public const int ListSlotDirectoryFieldNumber = 56;
    /// <summary>
    /// Field 56 gives tag 450. The first byte is (450 &amp; 127) | 128 = 66 + 128 = 194 and the
    /// second is 450 &gt;&gt; 7 = 3, giving (194, 3).
    /// </summary>
    private global::PelvaZa.SandboxControl.Protocol.ListSandboxSlotDirectoryRequest listSlotDirectory_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.ListSandboxSlotDirectoryRequest ListSlotDirectory {
      get { return listSlotDirectory_; }
      set {
        listSlotDirectory_ = value;
      }
    }

    /// <summary>Field number for the "read_slot_file" field.</summary>
    public const int ReadSlotFileFieldNumber = 57;
    private global::PelvaZa.SandboxControl.Protocol.ReadSandboxSlotFileRequest readSlotFile_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.ReadSandboxSlotFileRequest ReadSlotFile {
      get { return readSlotFile_; }
      set {
        readSlotFile_ = value;
      }
    }

    /// <summary>Field number for the "complete_apply" field.</summary>
    public const int CompleteApplyFieldNumber = 58;
    private global::PelvaZa.SandboxControl.Protocol.CompleteSandboxFolderApplyRequest completeApply_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.CompleteSandboxFolderApplyRequest CompleteApply {
      get { return completeApply_; }
      set {
        completeApply_ = value;
      }
    }

    /// <summary>Field number for the "list_apply_plan" field.</summary>
    public const int ListApplyPlanFieldNumber = 59;
    private global::PelvaZa.SandboxControl.Protocol.ListSandboxFolderApplyPlanRequest listApplyPlan_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.ListSandboxFolderApplyPlanRequest ListApplyPlan {
      get { return listApplyPlan_; }
      set {
        listApplyPlan_ = value;
      }
    }

    /// <summary>Field number for the "query_sandbox_shared_storage" field.</summary>
    public const int QuerySandboxSharedStorageFieldNumber = 60;
    /// <summary>
    /// Field 60 gives tag 482. The first byte is (482 &amp; 127) | 128 = 98 + 128 = 226 and the
    /// second is 482 &gt;&gt; 7 = 3, giving (226, 3).
    /// </summary>
    private global::PelvaZa.SandboxControl.Protocol.QuerySandboxSharedStorageRequest querySandboxSharedStorage_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.QuerySandboxSharedStorageRequest QuerySandboxSharedStorage {
      get { return querySandboxSharedStorage_; }
      set {
        querySandboxSharedStorage_ = value;
      }
    }

    /// <summary>Field number for the "set_apply_mode" field.</summary>
    public const int SetApplyModeFieldNumber = 61;
    private global::PelvaZa.SandboxControl.Protocol.SetSandboxApplyModeRequest setApplyMode_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.SetSandboxApplyModeRequest SetApplyMode {
      get { return setApplyMode_; }
      set {
        setApplyMode_ = value;
      }
    }

    /// <summary>Field number for the "session_end_status" field.</summary>
    public const int SessionEndStatusFieldNumber = 62;
    private global::PelvaZa.SandboxControl.Protocol.QuerySandboxSessionEndStatusRequest sessionEndStatus_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.QuerySandboxSessionEndStatusRequest SessionEndStatus {
      get { return sessionEndStatus_; }
      set {
        sessionEndStatus_ = value;
      }
    }

    /// <summary>Field number for the "session_audit_tail" field.</summary>
    public const int SessionAuditTailFieldNumber = 63;
    private global::PelvaZa.SandboxControl.Protocol.QuerySessionAuditTailRequest sessionAuditTail_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.QuerySessionAuditTailRequest SessionAuditTail {
      get { return sessionAuditTail_; }
      set {
        sessionAuditTail_ = value;
      }
    }

    /// <summary>Field number for the "rebind_sandbox" field.</summary>
    public const int RebindSandboxFieldNumber = 64;
    /// <summary>
    /// Field 64 gives tag 514. The first byte is (514 &amp; 127) | 128 = 130 and the second is 514
    /// &gt;&gt; 7 = 4, giving (130, 4).
    /// </summary>
    private global::PelvaZa.SandboxControl.Protocol.RebindSandboxRequest rebindSandbox_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.RebindSandboxRequest RebindSandbox {
      get { return rebindSandbox_; }
      set {
        rebindSandbox_ = value;
      }
    }

    /// <summary>Field number for the "build_change_set" field.</summary>
    public const int BuildChangeSetFieldNumber = 65;
    private global::PelvaZa.SandboxControl.Protocol.BuildSandboxChangeSetRequest buildChangeSet_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.BuildSandboxChangeSetRequest BuildChangeSet {
      get { return buildChangeSet_; }
      set {
        buildChangeSet_ = value;
      }
    }

    /// <summary>Field number for the "promote" field.</summary>
    public const int PromoteFieldNumber = 66;
    /// <summary>
    /// Field 66 gives tag 530. The first byte is (530 &amp; 127) | 128 = 18 + 128 = 146 and the
    /// second is 530 &gt;&gt; 7 = 4, giving (146, 4).
    /// </summary>
    private global::PelvaZa.SandboxControl.Protocol.PromoteSandboxChangesRequest promote_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.PromoteSandboxChangesRequest Promote {
      get { return promote_; }
      set {
        promote_ = value;
      }
    }

    /// <summary>Field number for the "list_promotions" field.</summary>
    public const int ListPromotionsFieldNumber = 67;
    private global::PelvaZa.SandboxControl.Protocol.ListSandboxPromotionsRequest listPromotions_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.ListSandboxPromotionsRequest ListPromotions {
      get { return listPromotions_; }
      set {
        listPromotions_ = value;
      }
    }

    /// <summary>Field number for the "undo_promotion" field.</summary>
    public const int UndoPromotionFieldNumber = 68;
    private global::PelvaZa.SandboxControl.Protocol.UndoSandboxPromotionRequest undoPromotion_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.UndoSandboxPromotionRequest UndoPromotion {
      get { return undoPromotion_; }
      set {
        undoPromotion_ = value;
      }
    }

    /// <summary>Field number for the "stage_resolution" field.</summary>
    public const int StageResolutionFieldNumber = 69;
    private global::PelvaZa.SandboxControl.Protocol.StageSandboxResolutionRequest stageResolution_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.StageSandboxResolutionRequest StageResolution {
      get { return stageResolution_; }
      set {
        stageResolution_ = value;
      }
    }

    /// <summary>Field number for the "clear_review" field.</summary>
    public const int ClearReviewFieldNumber = 70;
    private global::PelvaZa.SandboxControl.Protocol.ClearSandboxReviewRequest clearReview_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.ClearSandboxReviewRequest ClearReview {
      get { return clearReview_; }
      set {
        clearReview_ = value;
      }
    }

    /// <summary>Field number for the "list_promotion_plan" field.</summary>
    public const int ListPromotionPlanFieldNumber = 71;
    private global::PelvaZa.SandboxControl.Protocol.ListSandboxPromotionPlanRequest listPromotionPlan_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.ListSandboxPromotionPlanRequest ListPromotionPlan {
      get { return listPromotionPlan_; }
      set {
        listPromotionPlan_ = value;
      }
    }

    /// <summary>Field number for the "complete_promotion" field.</summary>
    public const int CompletePromotionFieldNumber = 72;
    /// <summary>
    /// Field 72 gives tag 578. The first byte is (578 &amp; 127) | 128 = 66 + 128 = 194 and the
    /// second is 578 &gt;&gt; 7 = 4, giving (194, 4).
    /// </summary>
    private global::PelvaZa.SandboxControl.Protocol.CompleteSandboxPromotionRequest completePromotion_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.CompleteSandboxPromotionRequest CompletePromotion {
      get { return completePromotion_; }
      set {
        completePromotion_ = value;
      }
    }

    /// <summary>Field number for the "agent_session_states" field.</summary>
    public const int AgentSessionStatesFieldNumber = 73;
    private global::PelvaZa.SandboxControl.Protocol.AgentSessionStatesRequest agentSessionStates_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.AgentSessionStatesRequest AgentSessionStates {
      get { return agentSessionStates_; }
      set {
        agentSessionStates_ = value;
      }
    }

    /// <summary>Field number for the "read_agent_conversation" field.</summary>
    public const int ReadAgentConversationFieldNumber = 74;
    private global::PelvaZa.SandboxControl.Protocol.ReadAgentConversationRequest readAgentConversation_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.ReadAgentConversationRequest ReadAgentConversation {
      get { return readAgentConversation_; }
      set {
        readAgentConversation_ = value;
      }
    }

    /// <summary>Field number for the "stage_agent_instruction" field.</summary>
    public const int StageAgentInstructionFieldNumber = 75;
    private global::PelvaZa.SandboxControl.Protocol.StageAgentInstructionRequest stageAgentInstruction_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.StageAgentInstructionRequest StageAgentInstruction {
      get { return stageAgentInstruction_; }
      set {
        stageAgentInstruction_ = value;
      }
    }

    /// <summary>Field number for the "set_session_handle" field.</summary>
    public const int SetSessionHandleFieldNumber = 76;
    /// <summary>
    /// Field 76 gives tag 610. The first byte is (610 &amp; 127) | 128 = 98 + 128 = 226 and the
    /// second is 610 &gt;&gt; 7 = 4, giving (226, 4).
    /// </summary>
    private global::PelvaZa.SandboxControl.Protocol.SetSessionHandleRequest setSessionHandle_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.SetSessionHandleRequest SetSessionHandle {
      get { return setSessionHandle_; }
      set {
        setSessionHandle_ = value;
      }
    }

    /// <summary>Field number for the "set_session_window_names" field.</summary>
    public const int SetSessionWindowNamesFieldNumber = 77;
    private global::PelvaZa.SandboxControl.Protocol.SetSessionWindowNamesRequest setSessionWindowNames_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.SetSessionWindowNamesRequest SetSessionWindowNames {
      get { return setSessionWindowNames_; }
      set {
        setSessionWindowNames_ = value;
      }
    }

    /// <summary>Field number for the "reset_isolation_context_storage" field.</summary>
    public const int ResetIsolationContextStorageFieldNumber = 78;
    private global::PelvaZa.SandboxControl.Protocol.ResetIsolationContextStorageRequest resetIsolationContextStorage_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.ResetIsolationContextStorageRequest ResetIsolationContextStorage {
      get { return resetIsolationContextStorage_; }
      set {
        resetIsolationContextStorage_ = value;
      }
    }

    /// <summary>Field number for the "set_agent_pill_shown" field.</summary>
    public const int SetAgentPillShownFieldNumber = 79;
    private global::PelvaZa.SandboxControl.Protocol.SetAgentPillShownRequest setAgentPillShown_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.SetAgentPillShownRequest SetAgentPillShown {
      get { return setAgentPillShown_; }
      set {
        setAgentPillShown_ = value;
      }
    }

    /// <summary>Field number for the "set_sandbox_link_handlers" field.</summary>
    public const int SetSandboxLinkHandlersFieldNumber = 80;
    /// <summary>
    /// Field 80 gives tag 642. The first byte is (642 &amp; 127) | 128 = 130 and the second is 642
    /// &gt;&gt; 7 = 5, giving (130, 5).
    /// </summary>
    private global::PelvaZa.SandboxControl.Protocol.SetSandboxLinkHandlersRequest setSandboxLinkHandlers_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.SetSandboxLinkHandlersRequest SetSandboxLinkHandlers {
      get { return setSandboxLinkHandlers_; }
      set {
        setSandboxLinkHandlers_ = value;
      }
    }

    /// <summary>Field number for the "wait_sandbox_link_requests" field.</summary>
    public const int WaitSandboxLinkRequestsFieldNumber = 81;
    private global::PelvaZa.SandboxControl.Protocol.WaitSandboxLinkRequestsRequest waitSandboxLinkRequests_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.WaitSandboxLinkRequestsRequest WaitSandboxLinkRequests {
      get { return waitSandboxLinkRequests_; }
      set {
        waitSandboxLinkRequests_ = value;
      }
    }

    /// <summary>Field number for the "release_sandbox_link_request" field.</summary>
    public const int ReleaseSandboxLinkRequestFieldNumber = 82;
    private global::PelvaZa.SandboxControl.Protocol.ReleaseSandboxLinkRequestRequest releaseSandboxLinkRequest_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.ReleaseSandboxLinkRequestRequest ReleaseSandboxLinkRequest {
      get { return releaseSandboxLinkRequest_; }
      set {
        releaseSandboxLinkRequest_ = value;
      }
    }

    /// <summary>Field number for the "register_run_job" field.</summary>
    public const int RegisterRunJobFieldNumber = 83;
    /// <summary>
    /// Field 83 gives tag 666. The first byte is (666 &amp; 127) | 128 = 26 + 128 = 154 and the
    /// second is 666 &gt;&gt; 7 = 5, giving (154, 5).
    /// </summary>
    private global::PelvaZa.SandboxControl.Protocol.RegisterRunJobRequest registerRunJob_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.RegisterRunJobRequest RegisterRunJob {
      get { return registerRunJob_; }
      set {
        registerRunJob_ = value;
      }
    }

    /// <summary>Field number for the "answer_agent_permission" field.</summary>
    public const int AnswerAgentPermissionFieldNumber = 84;
    /// <summary>
    /// Field 84 is the highest number declared here: 84 &lt;&lt; 3 | 2 = 674, written as (162, 5).
    /// Two varint bytes hold tags up to 16383, so the constant 2 that CalculateSize adds for fields
    /// 16 and up holds for every field in this class.
    /// </summary>
    private global::PelvaZa.SandboxControl.Protocol.AnswerAgentPermissionRequest answerAgentPermission_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::PelvaZa.SandboxControl.Protocol.AnswerAgentPermissionRequest AnswerAgentPermission {
      get { return answerAgentPermission_; }
      set {
        answerAgentPermission_ = value;
      }
    }

    /// <summary>
    /// The object overload casts with as. An argument of any other type becomes null, and the typed
    /// overload then returns false.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override bool Equals(object other) {
      return Equals(other as ControlRequest);
    }

    /// <summary>
    /// Compares the fields by value through their getters in field-number order and returns at the
    /// first difference, then compares the unknown fields. Any field added to the class must also
    /// be added here, or two requests that differ only in that field would compare equal.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public bool Equals(ControlRequest other) {
      // Comparing with null gives false rather than throwing.
      if (ReferenceEquals(other, null)) {
        return false;
      }
      // The same reference is equal without walking any fields, which also saves comparing deep
      // sub-message trees.
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // The comparison goes through the getter, so an unset version and one explicitly set to 0
      // compare equal, even though only the second is serialized.
      if (ProtocolVersion != other.ProtocolVersion) return false;
      // The ByteString != operator compares contents, not references. An unset id reads as the
      // default value and so compares equal to an id explicitly set to that same value.
      if (RequestId != other.RequestId) return false;
      // object.Equals treats two nulls as equal and null against an instance as unequal; otherwise
      // it calls the sub-message's own Equals. An absent sub-request and a present one with no
      // fields set are therefore unequal, just as only the second is written.
      if (!object.Equals(GetCapabilities, other.GetCapabilities)) return false;
      if (!object.Equals(CreateSession, other.CreateSession)) return false;
      if (!object.Equals(LaunchProcess, other.LaunchProcess)) return false;
      if (!object.Equals(QuerySession, other.QuerySession)) return false;
      if (!object.Equals(TerminateSession, other.TerminateSession)) return false;
      if (!object.Equals(DestroyIsolationContext, other.DestroyIsolationContext)) return false;
      if (!object.Equals(CreateResourceGrant, other.CreateResourceGrant)) return false;
      if (!object.Equals(ListResourceGrants, other.ListResourceGrants)) return false;
      if (!object.Equals(RevokeResourceGrant, other.RevokeResourceGrant)) return false;
      if (!object.Equals(CreateWorkspace, other.CreateWorkspace)) return false;
      if (!object.Equals(ListWorkspaces, other.ListWorkspaces)) return false;
      if (!object.Equals(AssociateContextWorkspace, other.AssociateContextWorkspace)) return false;
      if (!object.Equals(DisassociateContextWorkspace, other.DisassociateContextWorkspace)) return false;
      if (!object.Equals(DestroyWorkspaceIfEmpty, other.DestroyWorkspaceIfEmpty)) return false;
      if (!object.Equals(QueryRecoveryStatus, other.QueryRecoveryStatus)) return false;
      if (!object.Equals(RepairIsolationContext, other.RepairIsolationContext)) return false;
      if (!object.Equals(RepairStorageRoot, other.RepairStorageRoot)) return false;
      if (!object.Equals(AbandonIsolationContext, other.AbandonIsolationContext)) return false;
      if (!object.Equals(ListResidualGrants, other.ListResidualGrants)) return false;
      if (!object.Equals(QueryIsolationContext, other.QueryIsolationContext)) return false;
      if (!object.Equals(CreateCataloguedWorkspace, other.CreateCataloguedWorkspace)) return false;
      if (!object.Equals(ListCataloguedWorkspaces, other.ListCataloguedWorkspaces)) return false;
      if (!object.Equals(RenameCataloguedWorkspace, other.RenameCataloguedWorkspace)) return false;
      if (!object.Equals(RemoveEmptyCataloguedWorkspace, other.RemoveEmptyCataloguedWorkspace)) return false;
      if (!object.Equals(PrepareSandboxLaunch, other.PrepareSandboxLaunch)) return false;
      if (!object.Equals(CancelSandboxLaunch, other.CancelSandboxLaunch)) return false;
      if (!object.Equals(SeedIsolationContextSandbox, other.SeedIsolationContextSandbox)) return false;
      if (!object.Equals(ReplaceIsolationContextSandbox, other.ReplaceIsolationContextSandbox)) return false;
      if (!object.Equals(RemoveSandbox, other.RemoveSandbox)) return false;
      if (!object.Equals(GetDevice, other.GetDevice)) return false;
      // The comparison is by property, not by message type. Each sub-request is checked only
      // against the same property of the other request.
      if (!object.Equals(ListRoots, other.ListRoots)) return false;
      if (!object.Equals(SetRoot, other.SetRoot)) return false;
      if (!object.Equals(ClearRoot, other.ClearRoot)) return false;
      if (!object.Equals(SetServerRef, other.SetServerRef)) return false;
      if (!object.Equals(SetColor, other.SetColor)) return false;
      if (!object.Equals(SetSandboxing, other.SetSandboxing)) return false;
      if (!object.Equals(SetFolders, other.SetFolders)) return false;
      if (!object.Equals(ImportFolder, other.ImportFolder)) return false;
      if (!object.Equals(BindFolder, other.BindFolder)) return false;
      if (!object.Equals(FolderStatus, other.FolderStatus)) return false;
      if (!object.Equals(ListChanges, other.ListChanges)) return false;
      if (!object.Equals(ReadChange, other.ReadChange)) return false;
      // ApplyToHost and RefreshFromHost have the same type, but equality is positional. Suppose
      // one request holds a given move request under ApplyToHost and another holds an equal move
      // request under RefreshFromHost. The two requests differ at this line.
      if (!object.Equals(ApplyToHost, other.ApplyToHost)) return false;
      if (!object.Equals(RefreshFromHost, other.RefreshFromHost)) return false;
      if (!object.Equals(OperationStatus, other.OperationStatus)) return false;
      if (!object.Equals(CancelOperation, other.CancelOperation)) return false;
      if (!object.Equals(ListSlotDirectory, other.ListSlotDirectory)) return false;
      if (!object.Equals(ReadSlotFile, other.ReadSlotFile)) return false;
      if (!object.Equals(CompleteApply, other.CompleteApply)) return false;
      if (!object.Equals(ListApplyPlan, other.ListApplyPlan)) return false;
      if (!object.Equals(QuerySandboxSharedStorage, other.QuerySandboxSharedStorage)) return false;
      if (!object.Equals(SetApplyMode, other.SetApplyMode)) return false;
      if (!object.Equals(SessionEndStatus, other.SessionEndStatus)) return false;
      if (!object.Equals(SessionAuditTail, other.SessionAuditTail)) return false;
      if (!object.Equals(RebindSandbox, other.RebindSandbox)) return false;
      if (!object.Equals(BuildChangeSet, other.BuildChangeSet)) return false;
      if (!object.Equals(Promote, other.Promote)) return false;
      if (!object.Equals(ListPromotions, other.ListPromotions)) return false;
      if (!object.Equals(UndoPromotion, other.UndoPromotion)) return false;
      if (!object.Equals(StageResolution, other.StageResolution)) return false;
      if (!object.Equals(ClearReview, other.ClearReview)) return false;
      if (!object.Equals(ListPromotionPlan, other.ListPromotionPlan)) return false;
      if (!object.Equals(CompletePromotion, other.CompletePromotion)) return false;
      if (!object.Equals(AgentSessionStates, other.AgentSessionStates)) return false;
      if (!object.Equals(ReadAgentConversation, other.ReadAgentConversation)) return false;
      if (!object.Equals(StageAgentInstruction, other.StageAgentInstruction)) return false;
      if (!object.Equals(SetSessionHandle, other.SetSessionHandle)) return false;
      if (!object.Equals(SetSessionWindowNames, other.SetSessionWindowNames)) return false;
      if (!object.Equals(ResetIsolationContextStorage, other.ResetIsolationContextStorage)) return false;
      if (!object.Equals(SetAgentPillShown, other.SetAgentPillShown)) return false;
      if (!object.Equals(SetSandboxLinkHandlers, other.SetSandboxLinkHandlers)) return false;
      if (!object.Equals(WaitSandboxLinkRequests, other.WaitSandboxLinkRequests)) return false;
      if (!object.Equals(ReleaseSandboxLinkRequest, other.ReleaseSandboxLinkRequest)) return false;
      if (!object.Equals(RegisterRunJob, other.RegisterRunJob)) return false;
      if (!object.Equals(AnswerAgentPermission, other.AnswerAgentPermission)) return false;
      // Unknown fields are part of equality. Two requests that agree on every declared field but
      // were parsed from inputs with different extra fields compare unequal. The static Equals
      // also copes with either side being null.
      return Equals(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// The hash starts at 1 and XORs in the hash of each present field, so the order in which
    /// contributions are folded in does not affect the result. Presence is tested the same way as
    /// in InternalWriteTo: the bit for the version and non-null for everything else.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override int GetHashCode() {
      int hash = 1;
      // A version explicitly set to 0 contributes 0u.GetHashCode(), which is 0, so the hash is
      // unchanged. It hashes the same as an unset version, in line with Equals treating the two as
      // equal.
      if (HasProtocolVersion) hash ^= ProtocolVersion.GetHashCode();
      if (HasRequestId) hash ^= RequestId.GetHashCode();
      // The backing field is tested before the property is used. Calling GetHashCode on an absent
      // sub-request would throw, because the property returns null.
      if (getCapabilities_ != null) hash ^= GetCapabilities.GetHashCode();
      if (createSession_ != null) hash ^= CreateSession.GetHashCode();
      if (launchProcess_ != null) hash ^= LaunchProcess.GetHashCode();
      if (querySession_ != null) hash ^= QuerySession.GetHashCode();
      if (terminateSession_ != null) hash ^= TerminateSession.GetHashCode();
      if (destroyIsolationContext_ != null) hash ^= DestroyIsolationContext.GetHashCode();
      if (createResourceGrant_ != null) hash ^= CreateResourceGrant.GetHashCode();
      if (listResourceGrants_ != null) hash ^= ListResourceGrants.GetHashCode();
      if (revokeResourceGrant_ != null) hash ^= RevokeResourceGrant.GetHashCode();
      if (createWorkspace_ != null) hash ^= CreateWorkspace.GetHashCode();
      if (listWorkspaces_ != null) hash ^= ListWorkspaces.GetHashCode();
      if (associateContextWorkspace_ != null) hash ^= AssociateContextWorkspace.GetHashCode();
      if (disassociateContextWorkspace_ != null) hash ^= DisassociateContextWorkspace.GetHashCode();
      if (destroyWorkspaceIfEmpty_ != null) hash ^= DestroyWorkspaceIfEmpty.GetHashCode();
      if (queryRecoveryStatus_ != null) hash ^= QueryRecoveryStatus.GetHashCode();
      if (repairIsolationContext_ != null) hash ^= RepairIsolationContext.GetHashCode();
      if (repairStorageRoot_ != null) hash ^= RepairStorageRoot.GetHashCode();
      if (abandonIsolationContext_ != null) hash ^= AbandonIsolationContext.GetHashCode();
      if (listResidualGrants_ != null) hash ^= ListResidualGrants.GetHashCode();
      if (queryIsolationContext_ != null) hash ^= QueryIsolationContext.GetHashCode();
      if (createCataloguedWorkspace_ != null) hash ^= CreateCataloguedWorkspace.GetHashCode();
      if (listCataloguedWorkspaces_ != null) hash ^= ListCataloguedWorkspaces.GetHashCode();
      if (renameCataloguedWorkspace_ != null) hash ^= RenameCataloguedWorkspace.GetHashCode();
      if (removeEmptyCataloguedWorkspace_ != null) hash ^= RemoveEmptyCataloguedWorkspace.GetHashCode();
      if (prepareSandboxLaunch_ != null) hash ^= PrepareSandboxLaunch.GetHashCode();
      if (cancelSandboxLaunch_ != null) hash ^= CancelSandboxLaunch.GetHashCode();
      if (seedIsolationContextSandbox_ != null) hash ^= SeedIsolationContextSandbox.GetHashCode();
      if (replaceIsolationContextSandbox_ != null) hash ^= ReplaceIsolationContextSandbox.GetHashCode();
      if (removeSandbox_ != null) hash ^= RemoveSandbox.GetHashCode();
      if (getDevice_ != null) hash ^= GetDevice.GetHashCode();
      if (listRoots_ != null) hash ^= ListRoots.GetHashCode();
      if (setRoot_ != null) hash ^= SetRoot.GetHashCode();
      if (clearRoot_ != null) hash ^= ClearRoot.GetHashCode();
      if (setServerRef_ != null) hash ^= SetServerRef.GetHashCode();
      if (setColor_ != null) hash ^= SetColor.GetHashCode();
      if (setSandboxing_ != null) hash ^= SetSandboxing.GetHashCode();
      if (setFolders_ != null) hash ^= SetFolders.GetHashCode();
      if (importFolder_ != null) hash ^= ImportFolder.GetHashCode();
      if (bindFolder_ != null) hash ^= BindFolder.GetHashCode();
      if (folderStatus_ != null) hash ^= FolderStatus.GetHashCode();
      if (listChanges_ != null) hash ^= ListChanges.GetHashCode();
      if (readChange_ != null) hash ^= ReadChange.GetHashCode();
      // ApplyToHost and RefreshFromHost each contribute their own nested hash. Which property
      // holds a move request is not mixed into the hash, so it is Equals that tells two such
      // requests apart.
      if (applyToHost_ != null) hash ^= ApplyToHost.GetHashCode();
      if (refreshFromHost_ != null) hash ^= RefreshFromHost.GetHashCode();
      if (operationStatus_ != null) hash ^= OperationStatus.GetHashCode();
      if (cancelOperation_ != null) hash ^= CancelOperation.GetHashCode();
      if (listSlotDirectory_ != null) hash ^= ListSlotDirectory.GetHashCode();
      if (readSlotFile_ != null) hash ^= ReadSlotFile.GetHashCode();
      if (completeApply_ != null) hash ^= CompleteApply.GetHashCode();
      if (listApplyPlan_ != null) hash ^= ListApplyPlan.GetHashCode();
      if (querySandboxSharedStorage_ != null) hash ^= QuerySandboxSharedStorage.GetHashCode();
      if (setApplyMode_ != null) hash ^= SetApplyMode.GetHashCode();
      if (sessionEndStatus_ != null) hash ^= SessionEndStatus.GetHashCode();
      if (sessionAuditTail_ != null) hash ^= SessionAuditTail.GetHashCode();
      if (rebindSandbox_ != null) hash ^= RebindSandbox.GetHashCode();
      if (buildChangeSet_ != null) hash ^= BuildChangeSet.GetHashCode();
      if (promote_ != null) hash ^= Promote.GetHashCode();
      if (listPromotions_ != null) hash ^= ListPromotions.GetHashCode();
      if (undoPromotion_ != null) hash ^= UndoPromotion.GetHashCode();
      if (stageResolution_ != null) hash ^= StageResolution.GetHashCode();
      if (clearReview_ != null) hash ^= ClearReview.GetHashCode();
      if (listPromotionPlan_ != null) hash ^= ListPromotionPlan.GetHashCode();
      if (completePromotion_ != null) hash ^= CompletePromotion.GetHashCode();
      if (agentSessionStates_ != null) hash ^= AgentSessionStates.GetHashCode();
      if (readAgentConversation_ != null) hash ^= ReadAgentConversation.GetHashCode();
      if (stageAgentInstruction_ != null) hash ^= StageAgentInstruction.GetHashCode();
      if (setSessionHandle_ != null) hash ^= SetSessionHandle.GetHashCode();
      if (setSessionWindowNames_ != null) hash ^= SetSessionWindowNames.GetHashCode();
      if (resetIsolationContextStorage_ != null) hash ^= ResetIsolationContextStorage.GetHashCode();
      if (setAgentPillShown_ != null) hash ^= SetAgentPillShown.GetHashCode();
      if (setSandboxLinkHandlers_ != null) hash ^= SetSandboxLinkHandlers.GetHashCode();
      if (waitSandboxLinkRequests_ != null) hash ^= WaitSandboxLinkRequests.GetHashCode();
      if (releaseSandboxLinkRequest_ != null) hash ^= ReleaseSandboxLinkRequest.GetHashCode();
      if (registerRunJob_ != null) hash ^= RegisterRunJob.GetHashCode();
      if (answerAgentPermission_ != null) hash ^= AnswerAgentPermission.GetHashCode();
      // The unknown-field set is hashed only when it exists. A request with no unrecognized data
      // keeps the hash built from its declared fields alone.
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    /// <summary>
    /// Renders the request with JsonFormatter.ToDiagnosticString, the formatter meant for logs and
    /// debugging, which walks the fields through the message descriptor. Its output depends on
    /// Descriptor above resolving to this message type.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    /// <summary>
    /// Stream entry point. WriteRawMessage routes into InternalWriteTo through the IBufferMessage
    /// interface. The library's ToByteArray helper sizes its buffer with CalculateSize before
    /// writing, so the two methods have to agree exactly.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }
    /// <summary>
    /// Writes the present fields in ascending field-number order, each as its tag bytes followed by
    /// its value, and appends the unknown fields last. The byte count written here must equal what
    /// CalculateSize adds up, because buffers and nested length prefixes are sized from
    /// CalculateSize before any bytes are emitted.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Presence, not value, decides whether the version is written: an explicit 0 is emitted and
      // an unset version is skipped.
      if (HasProtocolVersion) {
        // Tag 8 is field 1 << 3 with wire type 0 (varint). For example, version 300 is written as
        // 8 followed by the varint bytes 172, 2: 300 = 2·128 + 44, and 44 + 128 = 172. That is
        // three bytes in all.
        output.WriteRawTag(8);
        output.WriteUInt32(ProtocolVersion);
      }
      if (HasRequestId) {
        // Tag 18 is field 2 << 3 with wire type 2. WriteBytes then writes a varint length followed
        // by the raw bytes, so a 16-byte id takes 1 + 1 + 16 = 18 bytes.
        output.WriteRawTag(18);
        output.WriteBytes(RequestId);
      }
      if (getCapabilities_ != null) {
        // Tag 82 is 10 << 3 | 2. WriteMessage writes the nested message's length as a varint, then
        // its fields. That is why a nested message's size has to be known before its bytes go out.
        output.WriteRawTag(82);
        output.WriteMessage(GetCapabilities);
      }
      if (createSession_ != null) {
        output.WriteRawTag(90);
        output.WriteMessage(CreateSession);
      }
      if (launchProcess_ != null) {
        output.WriteRawTag(98);
        output.WriteMessage(LaunchProcess);
      }
      if (querySession_ != null) {
        output.WriteRawTag(106);
        output.WriteMessage(QuerySession);
      }
      if (terminateSession_ != null) {
        output.WriteRawTag(114);
        output.WriteMessage(TerminateSession);
      }
      if (destroyIsolationContext_ != null) {
        output.WriteRawTag(122);
        output.WriteMessage(DestroyIsolationContext);
      }
      if (createResourceGrant_ != null) {
        // From field 16 on, tags need two varint bytes. The pair (130, 1) encodes 2 + 1·128 = 130,
        // the tag of field 16.
        output.WriteRawTag(130, 1);
        output.WriteMessage(CreateResourceGrant);
      }
      if (listResourceGrants_ != null) {
        output.WriteRawTag(138, 1);
        output.WriteMessage(ListResourceGrants);
      }
      if (revokeResourceGrant_ != null) {
        output.WriteRawTag(146, 1);
        output.WriteMessage(RevokeResourceGrant);
      }
      if (createWorkspace_ != null) {
        output.WriteRawTag(154, 1);
        output.WriteMessage(CreateWorkspace);
      }
      if (listWorkspaces_ != null) {
        output.WriteRawTag(162, 1);
        output.WriteMessage(ListWorkspaces);
      }
      if (associateContextWorkspace_ != null) {
        output.WriteRawTag(170, 1);
        output.WriteMessage(AssociateContextWorkspace);
      }
      if (disassociateContextWorkspace_ != null) {
        output.WriteRawTag(178, 1);
        output.WriteMessage(DisassociateContextWorkspace);
      }
      if (destroyWorkspaceIfEmpty_ != null) {
        output.WriteRawTag(186, 1);
        output.WriteMessage(DestroyWorkspaceIfEmpty);
      }
      if (queryRecoveryStatus_ != null) {
        output.WriteRawTag(194, 1);
        output.WriteMessage(QueryRecoveryStatus);
      }
      if (repairIsolationContext_ != null) {
        output.WriteRawTag(202, 1);
        output.WriteMessage(RepairIsolationContext);
      }
      if (repairStorageRoot_ != null) {
        output.WriteRawTag(210, 1);
        output.WriteMessage(RepairStorageRoot);
      }
      if (abandonIsolationContext_ != null) {
        output.WriteRawTag(218, 1);
        output.WriteMessage(AbandonIsolationContext);
      }
      if (listResidualGrants_ != null) {
        output.WriteRawTag(226, 1);
        output.WriteMessage(ListResidualGrants);
      }
      if (queryIsolationContext_ != null) {
        output.WriteRawTag(234, 1);
        output.WriteMessage(QueryIsolationContext);
      }
      if (createCataloguedWorkspace_ != null) {
        output.WriteRawTag(242, 1);
        output.WriteMessage(CreateCataloguedWorkspace);
      }
      if (listCataloguedWorkspaces_ != null) {
        output.WriteRawTag(250, 1);
        output.WriteMessage(ListCataloguedWorkspaces);
      }
      if (renameCataloguedWorkspace_ != null) {
        // Field 32 gives tag 258, written as (130, 2), which is 2 + 2·128. The first byte matches
        // field 16's because the low seven bits cycle every 16 fields, while the second byte
        // counts groups of 128.
        output.WriteRawTag(130, 2);
        output.WriteMessage(RenameCataloguedWorkspace);
      }
      if (removeEmptyCataloguedWorkspace_ != null) {
        output.WriteRawTag(138, 2);
        output.WriteMessage(RemoveEmptyCataloguedWorkspace);
      }
      if (prepareSandboxLaunch_ != null) {
        output.WriteRawTag(146, 2);
        output.WriteMessage(PrepareSandboxLaunch);
      }
      if (cancelSandboxLaunch_ != null) {
        output.WriteRawTag(154, 2);
        output.WriteMessage(CancelSandboxLaunch);
      }
      if (seedIsolationContextSandbox_ != null) {
        output.WriteRawTag(162, 2);
        output.WriteMessage(SeedIsolationContextSandbox);
      }
      if (replaceIsolationContextSandbox_ != null) {
        output.WriteRawTag(170, 2);
        output.WriteMessage(ReplaceIsolationContextSandbox);
      }
      if (removeSandbox_ != null) {
        output.WriteRawTag(178, 2);
        output.WriteMessage(RemoveSandbox);
      }
      if (getDevice_ != null) {
        output.WriteRawTag(186, 2);
        output.WriteMessage(GetDevice);
      }
      if (listRoots_ != null) {
        output.WriteRawTag(194, 2);
        output.WriteMessage(ListRoots);
      }
      if (setRoot_ != null) {
        output.WriteRawTag(202, 2);
        output.WriteMessage(SetRoot);
      }
      if (clearRoot_ != null) {
        output.WriteRawTag(210, 2);
        output.WriteMessage(ClearRoot);
      }
      if (setServerRef_ != null) {
        output.WriteRawTag(218, 2);
        output.WriteMessage(SetServerRef);
      }
      if (setColor_ != null) {
        output.WriteRawTag(226, 2);
        output.WriteMessage(SetColor);
      }
      if (setSandboxing_ != null) {
        output.WriteRawTag(234, 2);
        output.WriteMessage(SetSandboxing);
      }
      if (setFolders_ != null) {
        output.WriteRawTag(242, 2);
        output.WriteMessage(SetFolders);
      }
      if (importFolder_ != null) {
        output.WriteRawTag(250, 2);
        output.WriteMessage(ImportFolder);
      }
      if (bindFolder_ != null) {
        output.WriteRawTag(130, 3);
        output.WriteMessage(BindFolder);
      }
      if (folderStatus_ != null) {
        output.WriteRawTag(138, 3);
        output.WriteMessage(FolderStatus);
      }
      if (listChanges_ != null) {
        output.WriteRawTag(146, 3);
        output.WriteMessage(ListChanges);
      }
      if (readChange_ != null) {
        output.WriteRawTag(154, 3);
        output.WriteMessage(ReadChange);
      }
      if (applyToHost_ != null) {
        // ApplyToHost (field 52, tag 418, bytes (162, 3)) and RefreshFromHost (field 53, tag 426,
        // bytes (170, 3)) write the same message type under different tags. A reader tells them
        // apart only by these bytes.
        output.WriteRawTag(162, 3);
        output.WriteMessage(ApplyToHost);
      }
      if (refreshFromHost_ != null) {
        output.WriteRawTag(170, 3);
        output.WriteMessage(RefreshFromHost);
      }
      if (operationStatus_ != null) {
        output.WriteRawTag(178, 3);
        output.WriteMessage(OperationStatus);
      }
      if (cancelOperation_ != null) {
        output.WriteRawTag(186, 3);
        output.WriteMessage(CancelOperation);
      }
      if (listSlotDirectory_ != null) {
        output.WriteRawTag(194, 3);
        output.WriteMessage(ListSlotDirectory);
      }
      if (readSlotFile_ != null) {
        output.WriteRawTag(202, 3);
        output.WriteMessage(ReadSlotFile);
      }
      if (completeApply_ != null) {
        output.WriteRawTag(210, 3);
        output.WriteMessage(CompleteApply);
      }
      if (listApplyPlan_ != null) {
        output.WriteRawTag(218, 3);
        output.WriteMessage(ListApplyPlan);
      }
      if (querySandboxSharedStorage_ != null) {
        output.WriteRawTag(226, 3);
        output.WriteMessage(QuerySandboxSharedStorage);
      }
      if (setApplyMode_ != null) {
        output.WriteRawTag(234, 3);
        output.WriteMessage(SetApplyMode);
      }
      if (sessionEndStatus_ != null) {
        output.WriteRawTag(242, 3);
        output.WriteMessage(SessionEndStatus);
      }
      if (sessionAuditTail_ != null) {
        output.WriteRawTag(250, 3);
        output.WriteMessage(SessionAuditTail);
      }
      if (rebindSandbox_ != null) {
        // Field 64 gives tag 514, written as (130, 4). This is the first field whose second tag
        // byte is 4, because 514 is the first tag of this class at or above 4·128.
        output.WriteRawTag(130, 4);
        output.WriteMessage(RebindSandbox);
      }
      if (buildChangeSet_ != null) {
        output.WriteRawTag(138, 4);
        output.WriteMessage(BuildChangeSet);
      }
      if (promote_ != null) {
        output.WriteRawTag(146, 4);
        output.WriteMessage(Promote);
      }
      if (listPromotions_ != null) {
        output.WriteRawTag(154, 4);
        output.WriteMessage(ListPromotions);
      }
      if (undoPromotion_ != null) {
        output.WriteRawTag(162, 4);
        output.WriteMessage(UndoPromotion);
      }
      if (stageResolution_ != null) {
        output.WriteRawTag(170, 4);
        output.WriteMessage(StageResolution);
      }
      if (clearReview_ != null) {
        output.WriteRawTag(178, 4);
        output.WriteMessage(ClearReview);
      }
      if (listPromotionPlan_ != null) {
        output.WriteRawTag(186, 4);
        output.WriteMessage(ListPromotionPlan);
      }
      if (completePromotion_ != null) {
        output.WriteRawTag(194, 4);
        output.WriteMessage(CompletePromotion);
      }
      if (agentSessionStates_ != null) {
        output.WriteRawTag(202, 4);
        output.WriteMessage(AgentSessionStates);
      }
      if (readAgentConversation_ != null) {
        output.WriteRawTag(210, 4);
        output.WriteMessage(ReadAgentConversation);
      }
      if (stageAgentInstruction_ != null) {
        output.WriteRawTag(218, 4);
        output.WriteMessage(StageAgentInstruction);
      }
      if (setSessionHandle_ != null) {
        output.WriteRawTag(226, 4);
        output.WriteMessage(SetSessionHandle);
      }
      if (setSessionWindowNames_ != null) {
        output.WriteRawTag(234, 4);
        output.WriteMessage(SetSessionWindowNames);
      }
      if (resetIsolationContextStorage_ != null) {
        output.WriteRawTag(242, 4);
        output.WriteMessage(ResetIsolationContextStorage);
      }
      if (setAgentPillShown_ != null) {
        output.WriteRawTag(250, 4);
        output.WriteMessage(SetAgentPillShown);
      }
      if (setSandboxLinkHandlers_ != null) {
        output.WriteRawTag(130, 5);
        output.WriteMessage(SetSandboxLinkHandlers);
      }
      if (waitSandboxLinkRequests_ != null) {
        output.WriteRawTag(138, 5);
        output.WriteMessage(WaitSandboxLinkRequests);
      }
      if (releaseSandboxLinkRequest_ != null) {
        output.WriteRawTag(146, 5);
        output.WriteMessage(ReleaseSandboxLinkRequest);
      }
      if (registerRunJob_ != null) {
        output.WriteRawTag(154, 5);
        output.WriteMessage(RegisterRunJob);
      }
      if (answerAgentPermission_ != null) {
        // Highest declared field, tag 674, written as (162, 5): 674 = 34 + 5·128, and 34 plus the
        // continuation bit is 162.
        output.WriteRawTag(162, 5);
        output.WriteMessage(AnswerAgentPermission);
      }
      // Unknown fields are written after every declared field. A request that is parsed and then
      // serialized again keeps data this class does not understand, but that data moves to the end
      // of the output.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    /// <summary>
    /// Sums, for each present field, its tag length plus the encoded length of its value, mirroring
    /// InternalWriteTo field by field. ComputeMessageSize asks the nested message for its own size
    /// and adds the varint length prefix, so each call walks the whole tree of present
    /// sub-requests.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public int CalculateSize() {
      int size = 0;
      if (HasProtocolVersion) {
        // One tag byte for tag 8, plus the varint length of the value. Values 0 to 127 take 1
        // byte, 300 takes 2, and uint.MaxValue takes 5.
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(ProtocolVersion);
      }
      if (HasRequestId) {
        // ComputeBytesSize covers both the length prefix and the content. A 16-byte id gives 1 +
        // (1 + 16) = 18, which matches the write example.
        size += 1 + pb::CodedOutputStream.ComputeBytesSize(RequestId);
      }
      if (getCapabilities_ != null) {
        // Fields 10 to 15 have one-byte tags, from 82 up to 122. A present GetCapabilitiesRequest
        // with no fields set costs 1 tag byte plus 1 length byte holding 0 plus no content, which
        // is 2 bytes.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(GetCapabilities);
      }
      if (createSession_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(CreateSession);
      }
      if (launchProcess_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(LaunchProcess);
      }
      if (querySession_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(QuerySession);
      }
      if (terminateSession_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(TerminateSession);
      }
      if (destroyIsolationContext_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(DestroyIsolationContext);
      }
      if (createResourceGrant_ != null) {
        // The constant becomes 2 here because tag 130, for field 16, is the first that needs a
        // second varint byte. A CreateResourceGrantRequest with no fields set therefore costs 2 +
        // 1 + 0 = 3 bytes.
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(CreateResourceGrant);
      }
      if (listResourceGrants_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(ListResourceGrants);
      }
      if (revokeResourceGrant_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(RevokeResourceGrant);
      }
      if (createWorkspace_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(CreateWorkspace);
      }
      if (listWorkspaces_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(ListWorkspaces);
      }
      if (associateContextWorkspace_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(AssociateContextWorkspace);
      }
      if (disassociateContextWorkspace_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(DisassociateContextWorkspace);
      }
      if (destroyWorkspaceIfEmpty_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(DestroyWorkspaceIfEmpty);
      }
      if (queryRecoveryStatus_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(QueryRecoveryStatus);
      }
      if (repairIsolationContext_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(RepairIsolationContext);
      }
      if (repairStorageRoot_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(RepairStorageRoot);
      }
      if (abandonIsolationContext_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(AbandonIsolationContext);
      }
      if (listResidualGrants_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(ListResidualGrants);
      }
      if (queryIsolationContext_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(QueryIsolationContext);
      }
      if (createCataloguedWorkspace_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(CreateCataloguedWorkspace);
      }
      if (listCataloguedWorkspaces_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(ListCataloguedWorkspaces);
      }
      if (renameCataloguedWorkspace_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(RenameCataloguedWorkspace);
      }
      if (removeEmptyCataloguedWorkspace_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(RemoveEmptyCataloguedWorkspace);
      }
      if (prepareSandboxLaunch_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(PrepareSandboxLaunch);
      }
      if (cancelSandboxLaunch_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(CancelSandboxLaunch);
      }
      if (seedIsolationContextSandbox_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(SeedIsolationContextSandbox);
      }
      if (replaceIsolationContextSandbox_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(ReplaceIsolationContextSandbox);
      }
      if (removeSandbox_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(RemoveSandbox);
      }
      if (getDevice_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(GetDevice);
      }
      if (listRoots_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(ListRoots);
      }
      if (setRoot_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(SetRoot);
      }
      if (clearRoot_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(ClearRoot);
      }
      if (setServerRef_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(SetServerRef);
      }
      if (setColor_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(SetColor);
      }
      if (setSandboxing_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(SetSandboxing);
      }
      if (setFolders_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(SetFolders);
      }
      if (importFolder_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(ImportFolder);
      }
      if (bindFolder_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(BindFolder);
      }
      if (folderStatus_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(FolderStatus);
      }
      if (listChanges_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(ListChanges);
      }
      if (readChange_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(ReadChange);
      }
      if (applyToHost_ != null) {
        // ApplyToHost and RefreshFromHost are sized separately even though they share a type, and
        // a request that carries both pays for both.
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(ApplyToHost);
      }
      if (refreshFromHost_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(RefreshFromHost);
      }
      if (operationStatus_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(OperationStatus);
      }
      if (cancelOperation_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(CancelOperation);
      }
      if (listSlotDirectory_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(ListSlotDirectory);
      }
      if (readSlotFile_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(ReadSlotFile);
      }
      if (completeApply_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(CompleteApply);
      }
      if (listApplyPlan_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(ListApplyPlan);
      }
      if (querySandboxSharedStorage_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(QuerySandboxSharedStorage);
      }
      if (setApplyMode_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(SetApplyMode);
      }
      if (sessionEndStatus_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(SessionEndStatus);
      }
      if (sessionAuditTail_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(SessionAuditTail);
      }
      if (rebindSandbox_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(RebindSandbox);
      }
      if (buildChangeSet_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(BuildChangeSet);
      }
      if (promote_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(Promote);
      }
      if (listPromotions_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(ListPromotions);
      }
      if (undoPromotion_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(UndoPromotion);
      }
      if (stageResolution_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(StageResolution);
      }
      if (clearReview_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(ClearReview);
      }
      if (listPromotionPlan_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(ListPromotionPlan);
      }
      if (completePromotion_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(CompletePromotion);
      }
      if (agentSessionStates_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(AgentSessionStates);
      }
      if (readAgentConversation_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(ReadAgentConversation);
      }
      if (stageAgentInstruction_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(StageAgentInstruction);
      }
      if (setSessionHandle_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(SetSessionHandle);
      }
      if (setSessionWindowNames_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(SetSessionWindowNames);
      }
      if (resetIsolationContextStorage_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(ResetIsolationContextStorage);
      }
      if (setAgentPillShown_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(SetAgentPillShown);
      }
      if (setSandboxLinkHandlers_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(SetSandboxLinkHandlers);
      }
      if (waitSandboxLinkRequests_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(WaitSandboxLinkRequests);
      }
      if (releaseSandboxLinkRequest_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(ReleaseSandboxLinkRequest);
      }
      if (registerRunJob_ != null) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(RegisterRunJob);
      }
      if (answerAgentPermission_ != null) {
        // The highest tag, 674, still fits in two bytes, because two varint bytes hold values up
        // to 16383. The 2 is therefore correct here, as it is for every field from 16 on.
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(AnswerAgentPermission);
      }
      if (_unknownFields != null) {
        // The unknown-field set reports its own tags and lengths. Adding them keeps the total
        // equal to what InternalWriteTo emits, since that method writes them as well.
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    /// <summary>
    /// Merges another request into this one. Set scalars in other overwrite ours. Sub-requests
    /// present in other are merged into ours, and created first if we lack them. Fields unset in
    /// other leave ours alone. Nothing is removed by merging: it can add sub-requests but never
    /// drop one.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(ControlRequest other) {
      // A null source is a no-op rather than an error.
      if (other == null) {
        return;
      }
      // Presence, not value, triggers the copy. If other explicitly set version 0, our 5 is
      // overwritten with 0; if other's version is unset, our 5 stays.
      if (other.HasProtocolVersion) {
        ProtocolVersion = other.ProtocolVersion;
      }
      if (other.HasRequestId) {
        // The id is replaced as a whole, not concatenated, and the setter marks it present.
        RequestId = other.RequestId;
      }
      // For a sub-request present in both requests, the nested MergeFrom decides how the two
      // combine. Our existing instance is kept and updated in place rather than replaced.
      if (other.getCapabilities_ != null) {
        if (getCapabilities_ == null) {
          // A new instance is created instead of taking other's reference. After the merge the two
          // requests share no nested message, so later edits to other cannot reach this one.
          GetCapabilities = new global::PelvaZa.SandboxControl.Protocol.GetCapabilitiesRequest();
        }
        GetCapabilities.MergeFrom(other.GetCapabilities);
      }
      if (other.createSession_ != null) {
        if (createSession_ == null) {
          CreateSession = new global::PelvaZa.SandboxControl.Protocol.CreateSessionRequest();
        }
        CreateSession.MergeFrom(other.CreateSession);
      }
      if (other.launchProcess_ != null) {
        if (launchProcess_ == null) {
          LaunchProcess = new global::PelvaZa.SandboxControl.Protocol.LaunchProcessRequest();
        }
        LaunchProcess.MergeFrom(other.LaunchProcess);
      }
      if (other.querySession_ != null) {
        if (querySession_ == null) {
          QuerySession = new global::PelvaZa.SandboxControl.Protocol.QuerySessionRequest();
        }
        QuerySession.MergeFrom(other.QuerySession);
      }
      if (other.terminateSession_ != null) {
        if (terminateSession_ == null) {
          TerminateSession = new global::PelvaZa.SandboxControl.Protocol.TerminateSessionRequest();
        }
        TerminateSession.MergeFrom(other.TerminateSession);
      }
      if (other.destroyIsolationContext_ != null) {
        if (destroyIsolationContext_ == null) {
          DestroyIsolationContext = new global::PelvaZa.SandboxControl.Protocol.DestroyIsolationContextRequest();
        }
        DestroyIsolationContext.MergeFrom(other.DestroyIsolationContext);
      }
      if (other.createResourceGrant_ != null) {
        if (createResourceGrant_ == null) {
          CreateResourceGrant = new global::PelvaZa.SandboxControl.Protocol.CreateResourceGrantRequest();
        }
        CreateResourceGrant.MergeFrom(other.CreateResourceGrant);
      }
      if (other.listResourceGrants_ != null) {
        if (listResourceGrants_ == null) {
          ListResourceGrants = new global::PelvaZa.SandboxControl.Protocol.ListResourceGrantsRequest();
        }
        ListResourceGrants.MergeFrom(other.ListResourceGrants);
      }
      if (other.revokeResourceGrant_ != null) {
        if (revokeResourceGrant_ == null) {
          RevokeResourceGrant = new global::PelvaZa.SandboxControl.Protocol.RevokeResourceGrantRequest();
        }
        RevokeResourceGrant.MergeFrom(other.RevokeResourceGrant);
      }
      if (other.createWorkspace_ != null) {
        if (createWorkspace_ == null) {
          CreateWorkspace = new global::PelvaZa.SandboxControl.Protocol.CreateWorkspaceRequest();
        }
        CreateWorkspace.MergeFrom(other.CreateWorkspace);
      }
      if (other.listWorkspaces_ != null) {
        if (listWorkspaces_ == null) {
          ListWorkspaces = new global::PelvaZa.SandboxControl.Protocol.ListWorkspacesRequest();
        }
        ListWorkspaces.MergeFrom(other.ListWorkspaces);
      }
      if (other.associateContextWorkspace_ != null) {
        if (associateContextWorkspace_ == null) {
          AssociateContextWorkspace = new global::PelvaZa.SandboxControl.Protocol.AssociateContextWorkspaceRequest();
        }
        AssociateContextWorkspace.MergeFrom(other.AssociateContextWorkspace);
      }
      if (other.disassociateContextWorkspace_ != null) {
        if (disassociateContextWorkspace_ == null) {
          DisassociateContextWorkspace = new global::PelvaZa.SandboxControl.Protocol.DisassociateContextWorkspaceRequest();
        }
        DisassociateContextWorkspace.MergeFrom(other.DisassociateContextWorkspace);
      }
      if (other.destroyWorkspaceIfEmpty_ != null) {
        if (destroyWorkspaceIfEmpty_ == null) {
          DestroyWorkspaceIfEmpty = new global::PelvaZa.SandboxControl.Protocol.DestroyWorkspaceIfEmptyRequest();
        }
        DestroyWorkspaceIfEmpty.MergeFrom(other.DestroyWorkspaceIfEmpty);
      }
      if (other.queryRecoveryStatus_ != null) {
        if (queryRecoveryStatus_ == null) {
          QueryRecoveryStatus = new global::PelvaZa.SandboxControl.Protocol.QueryRecoveryStatusRequest();
        }
        QueryRecoveryStatus.MergeFrom(other.QueryRecoveryStatus);
      }
      if (other.repairIsolationContext_ != null) {
        if (repairIsolationContext_ == null) {
          RepairIsolationContext = new global::PelvaZa.SandboxControl.Protocol.RepairIsolationContextRequest();
        }
        RepairIsolationContext.MergeFrom(other.RepairIsolationContext);
      }
      if (other.repairStorageRoot_ != null) {
        if (repairStorageRoot_ == null) {
          RepairStorageRoot = new global::PelvaZa.SandboxControl.Protocol.RepairStorageRootRequest();
        }
        RepairStorageRoot.MergeFrom(other.RepairStorageRoot);
      }
      if (other.abandonIsolationContext_ != null) {
        if (abandonIsolationContext_ == null) {
          AbandonIsolationContext = new global::PelvaZa.SandboxControl.Protocol.AbandonIsolationContextRequest();
        }
        AbandonIsolationContext.MergeFrom(other.AbandonIsolationContext);
      }
      if (other.listResidualGrants_ != null) {
        if (listResidualGrants_ == null) {
          ListResidualGrants = new global::PelvaZa.SandboxControl.Protocol.ListResidualGrantsRequest();
        }
        ListResidualGrants.MergeFrom(other.ListResidualGrants);
      }
      if (other.queryIsolationContext_ != null) {
        if (queryIsolationContext_ == null) {
          QueryIsolationContext = new global::PelvaZa.SandboxControl.Protocol.QueryIsolationContextRequest();
        }
        QueryIsolationContext.MergeFrom(other.QueryIsolationContext);
      }
      if (other.createCataloguedWorkspace_ != null) {
        if (createCataloguedWorkspace_ == null) {
          CreateCataloguedWorkspace = new global::PelvaZa.SandboxControl.Protocol.CreateCataloguedWorkspaceRequest();
        }
        CreateCataloguedWorkspace.MergeFrom(other.CreateCataloguedWorkspace);
      }
      if (other.listCataloguedWorkspaces_ != null) {
        if (listCataloguedWorkspaces_ == null) {
          ListCataloguedWorkspaces = new global::PelvaZa.SandboxControl.Protocol.ListCataloguedWorkspacesRequest();
        }
        ListCataloguedWorkspaces.MergeFrom(other.ListCataloguedWorkspaces);
      }
      if (other.renameCataloguedWorkspace_ != null) {
        if (renameCataloguedWorkspace_ == null) {
          RenameCataloguedWorkspace = new global::PelvaZa.SandboxControl.Protocol.RenameCataloguedWorkspaceRequest();
        }
        RenameCataloguedWorkspace.MergeFrom(other.RenameCataloguedWorkspace);
      }
      if (other.removeEmptyCataloguedWorkspace_ != null) {
        if (removeEmptyCataloguedWorkspace_ == null) {
          RemoveEmptyCataloguedWorkspace = new global::PelvaZa.SandboxControl.Protocol.RemoveEmptyCataloguedWorkspaceRequest();
        }
        RemoveEmptyCataloguedWorkspace.MergeFrom(other.RemoveEmptyCataloguedWorkspace);
      }
      // The same create-then-merge step is repeated for each sub-request field. A new field needs
      // both halves, because calling MergeFrom on an absent target would throw.
      if (other.prepareSandboxLaunch_ != null) {
        if (prepareSandboxLaunch_ == null) {
          PrepareSandboxLaunch = new global::PelvaZa.SandboxControl.Protocol.PrepareSandboxLaunchRequest();
        }
        PrepareSandboxLaunch.MergeFrom(other.PrepareSandboxLaunch);
      }
      if (other.cancelSandboxLaunch_ != null) {
        if (cancelSandboxLaunch_ == null) {
          CancelSandboxLaunch = new global::PelvaZa.SandboxControl.Protocol.CancelSandboxLaunchRequest();
        }
        CancelSandboxLaunch.MergeFrom(other.CancelSandboxLaunch);
      }
      if (other.seedIsolationContextSandbox_ != null) {
        if (seedIsolationContextSandbox_ == null) {
          SeedIsolationContextSandbox = new global::PelvaZa.SandboxControl.Protocol.SeedIsolationContextSandboxRequest();
        }
        SeedIsolationContextSandbox.MergeFrom(other.SeedIsolationContextSandbox);
      }
      if (other.replaceIsolationContextSandbox_ != null) {
        if (replaceIsolationContextSandbox_ == null) {
          ReplaceIsolationContextSandbox = new global::PelvaZa.SandboxControl.Protocol.ReplaceIsolationContextSandboxRequest();
        }
        ReplaceIsolationContextSandbox.MergeFrom(other.ReplaceIsolationContextSandbox);
      }
      if (other.removeSandbox_ != null) {
        if (removeSandbox_ == null) {
          RemoveSandbox = new global::PelvaZa.SandboxControl.Protocol.RemoveSandboxRequest();
        }
        RemoveSandbox.MergeFrom(other.RemoveSandbox);
      }
      if (other.getDevice_ != null) {
        if (getDevice_ == null) {
          GetDevice = new global::PelvaZa.SandboxControl.Protocol.GetDeviceRequest();
        }
        GetDevice.MergeFrom(other.GetDevice);
      }
      if (other.listRoots_ != null) {
        if (listRoots_ == null) {
          ListRoots = new global::PelvaZa.SandboxControl.Protocol.ListSandboxRootsRequest();
        }
        ListRoots.MergeFrom(other.ListRoots);
      }
      if (other.setRoot_ != null) {
        if (setRoot_ == null) {
          SetRoot = new global::PelvaZa.SandboxControl.Protocol.SetSandboxRootRequest();
        }
        SetRoot.MergeFrom(other.SetRoot);
      }
      if (other.clearRoot_ != null) {
        if (clearRoot_ == null) {
          ClearRoot = new global::PelvaZa.SandboxControl.Protocol.ClearSandboxRootRequest();
        }
        ClearRoot.MergeFrom(other.ClearRoot);
      }
      if (other.setServerRef_ != null) {
        if (setServerRef_ == null) {
          SetServerRef = new global::PelvaZa.SandboxControl.Protocol.SetSandboxServerRefRequest();
        }
        SetServerRef.MergeFrom(other.SetServerRef);
      }
      if (other.setColor_ != null) {
        if (setColor_ == null) {
          SetColor = new global::PelvaZa.SandboxControl.Protocol.SetSandboxColorRequest();
        }
        SetColor.MergeFrom(other.SetColor);
      }
      if (other.setSandboxing_ != null) {
        if (setSandboxing_ == null) {
          SetSandboxing = new global::PelvaZa.SandboxControl.Protocol.SetSandboxingRequest();
        }
        SetSandboxing.MergeFrom(other.SetSandboxing);
      }
      if (other.setFolders_ != null) {
        if (setFolders_ == null) {
          SetFolders = new global::PelvaZa.SandboxControl.Protocol.SetSandboxFoldersRequest();
        }
        SetFolders.MergeFrom(other.SetFolders);
      }
      if (other.importFolder_ != null) {
        if (importFolder_ == null) {
          ImportFolder = new global::PelvaZa.SandboxControl.Protocol.ImportSandboxFolderRequest();
        }
        ImportFolder.MergeFrom(other.ImportFolder);
      }
      if (other.bindFolder_ != null) {
        if (bindFolder_ == null) {
          BindFolder = new global::PelvaZa.SandboxControl.Protocol.BindSandboxFolderRequest();
        }
        BindFolder.MergeFrom(other.BindFolder);
      }
      if (other.folderStatus_ != null) {
        if (folderStatus_ == null) {
          FolderStatus = new global::PelvaZa.SandboxControl.Protocol.QuerySandboxFolderStatusRequest();
        }
        FolderStatus.MergeFrom(other.FolderStatus);
      }
      if (other.listChanges_ != null) {
        if (listChanges_ == null) {
          ListChanges = new global::PelvaZa.SandboxControl.Protocol.ListSandboxFolderChangesRequest();
        }
        ListChanges.MergeFrom(other.ListChanges);
      }
      if (other.readChange_ != null) {
        if (readChange_ == null) {
          ReadChange = new global::PelvaZa.SandboxControl.Protocol.ReadSandboxFolderChangeRequest();
        }
        ReadChange.MergeFrom(other.ReadChange);
      }
      if (other.applyToHost_ != null) {
        if (applyToHost_ == null) {
          // Each target is created with its own field's type. ApplyToHost and RefreshFromHost each
          // get a new SandboxFolderMoveRequest, and each is merged only from the same property of
          // other, never across.
          ApplyToHost = new global::PelvaZa.SandboxControl.Protocol.SandboxFolderMoveRequest();
        }
        ApplyToHost.MergeFrom(other.ApplyToHost);
      }
      if (other.refreshFromHost_ != null) {
        if (refreshFromHost_ == null) {
          RefreshFromHost = new global::PelvaZa.SandboxControl.Protocol.SandboxFolderMoveRequest();
        }
        RefreshFromHost.MergeFrom(other.RefreshFromHost);
      }
      if (other.operationStatus_ != null) {
        if (operationStatus_ == null) {
          OperationStatus = new global::PelvaZa.SandboxControl.Protocol.QuerySandboxFolderOperationRequest();
        }
        OperationStatus.MergeFrom(other.OperationStatus);
      }
      if (other.cancelOperation_ != null) {
        if (cancelOperation_ == null) {
          CancelOperation = new global::PelvaZa.SandboxControl.Protocol.CancelSandboxFolderOperationRequest();
        }
        CancelOperation.MergeFrom(other.CancelOperation);
      }
      if (other.listSlotDirectory_ != null) {
        if (listSlotDirectory_ == null) {
          ListSlotDirectory = new global::PelvaZa.SandboxControl.Protocol.ListSandboxSlotDirectoryRequest();
        }
        ListSlotDirectory.MergeFrom(other.ListSlotDirectory);
      }
      if (other.readSlotFile_ != null) {
        if (readSlotFile_ == null) {
          ReadSlotFile = new global::PelvaZa.SandboxControl.Protocol.ReadSandboxSlotFileRequest();
        }
        ReadSlotFile.MergeFrom(other.ReadSlotFile);
      }
      if (other.completeApply_ != null) {
        if (completeApply_ == null) {
          CompleteApply = new global::PelvaZa.SandboxControl.Protocol.CompleteSandboxFolderApplyRequest();
        }
        CompleteApply.MergeFrom(other.CompleteApply);
      }
      if (other.listApplyPlan_ != null) {
        if (listApplyPlan_ == null) {
          ListApplyPlan = new global::PelvaZa.SandboxControl.Protocol.ListSandboxFolderApplyPlanRequest();
        }
        ListApplyPlan.MergeFrom(other.ListApplyPlan);
      }
      if (other.querySandboxSharedStorage_ != null) {
        if (querySandboxSharedStorage_ == null) {
          QuerySandboxSharedStorage = new global::PelvaZa.SandboxControl.Protocol.QuerySandboxSharedStorageRequest();
        }
        QuerySandboxSharedStorage.MergeFrom(other.QuerySandboxSharedStorage);
      }
      if (other.setApplyMode_ != null) {
        if (setApplyMode_ == null) {
          SetApplyMode = new global::PelvaZa.SandboxControl.Protocol.SetSandboxApplyModeRequest();
        }
        SetApplyMode.MergeFrom(other.SetApplyMode);
      }
      if (other.sessionEndStatus_ != null) {
        if (sessionEndStatus_ == null) {
          SessionEndStatus = new global::PelvaZa.SandboxControl.Protocol.QuerySandboxSessionEndStatusRequest();
        }
        SessionEndStatus.MergeFrom(other.SessionEndStatus);
      }
      if (other.sessionAuditTail_ != null) {
        if (sessionAuditTail_ == null) {
          SessionAuditTail = new global::PelvaZa.SandboxControl.Protocol.QuerySessionAuditTailRequest();
        }
        SessionAuditTail.MergeFrom(other.SessionAuditTail);
      }
      if (other.rebindSandbox_ != null) {
        if (rebindSandbox_ == null) {
          RebindSandbox = new global::PelvaZa.SandboxControl.Protocol.RebindSandboxRequest();
        }
        RebindSandbox.MergeFrom(other.RebindSandbox);
      }
      if (other.buildChangeSet_ != null) {
        if (buildChangeSet_ == null) {
          BuildChangeSet = new global::PelvaZa.SandboxControl.Protocol.BuildSandboxChangeSetRequest();
        }
        BuildChangeSet.MergeFrom(other.BuildChangeSet);
      }
      if (other.promote_ != null) {
        if (promote_ == null) {
          Promote = new global::PelvaZa.SandboxControl.Protocol.PromoteSandboxChangesRequest();
        }
        Promote.MergeFrom(other.Promote);
      }
      if (other.listPromotions_ != null) {
        if (listPromotions_ == null) {
          ListPromotions = new global::PelvaZa.SandboxControl.Protocol.ListSandboxPromotionsRequest();
        }
        ListPromotions.MergeFrom(other.ListPromotions);
      }
      if (other.undoPromotion_ != null) {
        if (undoPromotion_ == null) {
          UndoPromotion = new global::PelvaZa.SandboxControl.Protocol.UndoSandboxPromotionRequest();
        }
        UndoPromotion.MergeFrom(other.UndoPromotion);
      }
      if (other.stageResolution_ != null) {
        if (stageResolution_ == null) {
          StageResolution = new global::PelvaZa.SandboxControl.Protocol.StageSandboxResolutionRequest();
        }
        StageResolution.MergeFrom(other.StageResolution);
      }
      if (other.clearReview_ != null) {
        if (clearReview_ == null) {
          ClearReview = new global::PelvaZa.SandboxControl.Protocol.ClearSandboxReviewRequest();
        }
        ClearReview.MergeFrom(other.ClearReview);
      }
      if (other.listPromotionPlan_ != null) {
        if (listPromotionPlan_ == null) {
          ListPromotionPlan = new global::PelvaZa.SandboxControl.Protocol.ListSandboxPromotionPlanRequest();
        }
        ListPromotionPlan.MergeFrom(other.ListPromotionPlan);
      }
      if (other.completePromotion_ != null) {
        if (completePromotion_ == null) {
          CompletePromotion = new global::PelvaZa.SandboxControl.Protocol.CompleteSandboxPromotionRequest();
        }
        CompletePromotion.MergeFrom(other.CompletePromotion);
      }
      if (other.agentSessionStates_ != null) {
        if (agentSessionStates_ == null) {
          AgentSessionStates = new global::PelvaZa.SandboxControl.Protocol.AgentSessionStatesRequest();
        }
        AgentSessionStates.MergeFrom(other.AgentSessionStates);
      }
      if (other.readAgentConversation_ != null) {
        if (readAgentConversation_ == null) {
          ReadAgentConversation = new global::PelvaZa.SandboxControl.Protocol.ReadAgentConversationRequest();
        }
        ReadAgentConversation.MergeFrom(other.ReadAgentConversation);
      }
      if (other.stageAgentInstruction_ != null) {
        if (stageAgentInstruction_ == null) {
          StageAgentInstruction = new global::PelvaZa.SandboxControl.Protocol.StageAgentInstructionRequest();
        }
        StageAgentInstruction.MergeFrom(other.StageAgentInstruction);
      }
      if (other.setSessionHandle_ != null) {
        if (setSessionHandle_ == null) {
          SetSessionHandle = new global::PelvaZa.SandboxControl.Protocol.SetSessionHandleRequest();
        }
        SetSessionHandle.MergeFrom(other.SetSessionHandle);
      }
      if (other.setSessionWindowNames_ != null) {
        if (setSessionWindowNames_ == null) {
          SetSessionWindowNames = new global::PelvaZa.SandboxControl.Protocol.SetSessionWindowNamesRequest();
        }
        SetSessionWindowNames.MergeFrom(other.SetSessionWindowNames);
      }
      if (other.resetIsolationContextStorage_ != null) {
        if (resetIsolationContextStorage_ == null) {
          ResetIsolationContextStorage = new global::PelvaZa.SandboxControl.Protocol.ResetIsolationContextStorageRequest();
        }
        ResetIsolationContextStorage.MergeFrom(other.ResetIsolationContextStorage);
      }
      if (other.setAgentPillShown_ != null) {
        if (setAgentPillShown_ == null) {
          SetAgentPillShown = new global::PelvaZa.SandboxControl.Protocol.SetAgentPillShownRequest();
        }
        SetAgentPillShown.MergeFrom(other.SetAgentPillShown);
      }
      if (other.setSandboxLinkHandlers_ != null) {
        if (setSandboxLinkHandlers_ == null) {
          SetSandboxLinkHandlers = new global::PelvaZa.SandboxControl.Protocol.SetSandboxLinkHandlersRequest();
        }
        SetSandboxLinkHandlers.MergeFrom(other.SetSandboxLinkHandlers);
      }
      if (other.waitSandboxLinkRequests_ != null) {
        if (waitSandboxLinkRequests_ == null) {
          WaitSandboxLinkRequests = new global::PelvaZa.SandboxControl.Protocol.WaitSandboxLinkRequestsRequest();
        }
        WaitSandboxLinkRequests.MergeFrom(other.WaitSandboxLinkRequests);
      }
      if (other.releaseSandboxLinkRequest_ != null) {
        if (releaseSandboxLinkRequest_ == null) {
          ReleaseSandboxLinkRequest = new global::PelvaZa.SandboxControl.Protocol.ReleaseSandboxLinkRequestRequest();
        }
        ReleaseSandboxLinkRequest.MergeFrom(other.ReleaseSandboxLinkRequest);
      }
      if (other.registerRunJob_ != null) {
        if (registerRunJob_ == null) {
          RegisterRunJob = new global::PelvaZa.SandboxControl.Protocol.RegisterRunJobRequest();
        }
        RegisterRunJob.MergeFrom(other.RegisterRunJob);
      }
      if (other.answerAgentPermission_ != null) {
        if (answerAgentPermission_ == null) {
          AnswerAgentPermission = new global::PelvaZa.SandboxControl.Protocol.AnswerAgentPermissionRequest();
        }
        AnswerAgentPermission.MergeFrom(other.AnswerAgentPermission);
      }
      // Unknown fields from other are combined with ours through UnknownFieldSet.MergeFrom. The
      // helper returns the set to keep, which is why the result is assigned back to
      // _unknownFields.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// Stream entry point: ReadRawMessage routes into InternalMergeFrom through IBufferMessage. It
    /// merges into the existing state rather than resetting it, so reading into a request that
    /// already holds fields combines the input with what is there.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }
    /// <summary>
    /// Reads tags until ReadTag returns 0, which the library does at the end of the input or of the
    /// current length-limited nested message. Each tag selects a case, and a tag with no case is
    /// kept as an unknown field instead of being dropped.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
          // Placing default first does not change matching, because C# switch labels are not tried
          // in order. Anything unmatched lands here: field numbers 3 to 9, numbers above 84, or a
          // declared number with the wrong wire type. For example, field 1 sent length-delimited
          // arrives as tag 1 << 3 | 2 = 10, has no case, and is stored as unknown, so
          // ProtocolVersion stays unset.
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            // If tag 8 occurs more than once, the later value replaces the earlier one. The setter
            // marks the field present even when the value read is 0.
            ProtocolVersion = input.ReadUInt32();
            break;
          }
          case 18: {
            // The same last-one-wins rule applies to the id: a later tag 18 replaces the earlier
            // bytes instead of appending to them.
            RequestId = input.ReadBytes();
            break;
          }
          // Case labels are decoded tag values, not raw bytes: 82 is field 10 with wire type 2.
          case 82: {
            // If the field already holds a message, from an earlier occurrence of tag 82 or from
            // state before parsing, ReadMessage merges into that instance instead of replacing it.
            // This is how protobuf combines a sub-message that arrives in several pieces.
            if (getCapabilities_ == null) {
              GetCapabilities = new global::PelvaZa.SandboxControl.Protocol.GetCapabilitiesRequest();
            }
            input.ReadMessage(GetCapabilities);
            break;
          }
          case 90: {
            if (createSession_ == null) {
              CreateSession = new global::PelvaZa.SandboxControl.Protocol.CreateSessionRequest();
            }
            input.ReadMessage(CreateSession);
            break;
          }
          case 98: {
            if (launchProcess_ == null) {
              LaunchProcess = new global::PelvaZa.SandboxControl.Protocol.LaunchProcessRequest();
            }
            input.ReadMessage(LaunchProcess);
            break;
          }
          case 106: {
            if (querySession_ == null) {
              QuerySession = new global::PelvaZa.SandboxControl.Protocol.QuerySessionRequest();
            }
            input.ReadMessage(QuerySession);
            break;
          }
          case 114: {
            if (terminateSession_ == null) {
              TerminateSession = new global::PelvaZa.SandboxControl.Protocol.TerminateSessionRequest();
            }
            input.ReadMessage(TerminateSession);
            break;
          }
          case 122: {
            if (destroyIsolationContext_ == null) {
              DestroyIsolationContext = new global::PelvaZa.SandboxControl.Protocol.DestroyIsolationContextRequest();
            }
            input.ReadMessage(DestroyIsolationContext);
            break;
          }
          // First two-byte tag: the bytes (130, 1) on the wire decode to 130 here. The case value
          // is the same number that InternalWriteTo emitted through WriteRawTag(130, 1).
          case 130: {
            if (createResourceGrant_ == null) {
              CreateResourceGrant = new global::PelvaZa.SandboxControl.Protocol.CreateResourceGrantRequest();
            }
            input.ReadMessage(CreateResourceGrant);
            break;
          }
          case 138: {
            if (listResourceGrants_ == null) {
              ListResourceGrants = new global::PelvaZa.SandboxControl.Protocol.ListResourceGrantsRequest();
            }
            input.ReadMessage(ListResourceGrants);
            break;
          }
          case 146: {
            if (revokeResourceGrant_ == null) {
              RevokeResourceGrant = new global::PelvaZa.SandboxControl.Protocol.RevokeResourceGrantRequest();
            }
            input.ReadMessage(RevokeResourceGrant);
            break;
          }
          case 154: {
            if (createWorkspace_ == null) {
              CreateWorkspace = new global::PelvaZa.SandboxControl.Protocol.CreateWorkspaceRequest();
            }
            input.ReadMessage(CreateWorkspace);
            break;
          }
          case 162: {
            if (listWorkspaces_ == null) {
              ListWorkspaces = new global::PelvaZa.SandboxControl.Protocol.ListWorkspacesRequest();
            }
            input.ReadMessage(ListWorkspaces);
            break;
          }
          case 170: {
            if (associateContextWorkspace_ == null) {
              AssociateContextWorkspace = new global::PelvaZa.SandboxControl.Protocol.AssociateContextWorkspaceRequest();
            }
            input.ReadMessage(AssociateContextWorkspace);
            break;
          }
          case 178: {
            if (disassociateContextWorkspace_ == null) {
              DisassociateContextWorkspace = new global::PelvaZa.SandboxControl.Protocol.DisassociateContextWorkspaceRequest();
            }
            input.ReadMessage(DisassociateContextWorkspace);
            break;
          }
          case 186: {
            if (destroyWorkspaceIfEmpty_ == null) {
              DestroyWorkspaceIfEmpty = new global::PelvaZa.SandboxControl.Protocol.DestroyWorkspaceIfEmptyRequest();
            }
            input.ReadMessage(DestroyWorkspaceIfEmpty);
            break;
          }
          case 194: {
            if (queryRecoveryStatus_ == null) {
              QueryRecoveryStatus = new global::PelvaZa.SandboxControl.Protocol.QueryRecoveryStatusRequest();
            }
            input.ReadMessage(QueryRecoveryStatus);
            break;
          }
          case 202: {
            if (repairIsolationContext_ == null) {
              RepairIsolationContext = new global::PelvaZa.SandboxControl.Protocol.RepairIsolationContextRequest();
            }
            input.ReadMessage(RepairIsolationContext);
            break;
          }
          case 210: {
            if (repairStorageRoot_ == null) {
              RepairStorageRoot = new global::PelvaZa.SandboxControl.Protocol.RepairStorageRootRequest();
            }
            input.ReadMessage(RepairStorageRoot);
            break;
          }
          case 218: {
            if (abandonIsolationContext_ == null) {
              AbandonIsolationContext = new global::PelvaZa.SandboxControl.Protocol.AbandonIsolationContextRequest();
            }
            input.ReadMessage(AbandonIsolationContext);
            break;
          }
          case 226: {
            if (listResidualGrants_ == null) {
              ListResidualGrants = new global::PelvaZa.SandboxControl.Protocol.ListResidualGrantsRequest();
            }
            input.ReadMessage(ListResidualGrants);
            break;
          }
          case 234: {
            if (queryIsolationContext_ == null) {
              QueryIsolationContext = new global::PelvaZa.SandboxControl.Protocol.QueryIsolationContextRequest();
            }
            input.ReadMessage(QueryIsolationContext);
            break;
          }
          case 242: {
            if (createCataloguedWorkspace_ == null) {
              CreateCataloguedWorkspace = new global::PelvaZa.SandboxControl.Protocol.CreateCataloguedWorkspaceRequest();
            }
            input.ReadMessage(CreateCataloguedWorkspace);
            break;
          }
          case 250: {
            if (listCataloguedWorkspaces_ == null) {
              ListCataloguedWorkspaces = new global::PelvaZa.SandboxControl.Protocol.ListCataloguedWorkspacesRequest();
            }
            input.ReadMessage(ListCataloguedWorkspaces);
            break;
          }
          // Field 32, tag 258: the bytes (130, 2) decode to 2 + 2·128 = 258. Only the decoded
          // value selects the case.
          case 258: {
            if (renameCataloguedWorkspace_ == null) {
              RenameCataloguedWorkspace = new global::PelvaZa.SandboxControl.Protocol.RenameCataloguedWorkspaceRequest();
            }
            input.ReadMessage(RenameCataloguedWorkspace);
            break;
          }
          case 266: {
            if (removeEmptyCataloguedWorkspace_ == null) {
              RemoveEmptyCataloguedWorkspace = new global::PelvaZa.SandboxControl.Protocol.RemoveEmptyCataloguedWorkspaceRequest();
            }
            input.ReadMessage(RemoveEmptyCataloguedWorkspace);
            break;
          }
          case 274: {
            if (prepareSandboxLaunch_ == null) {
              PrepareSandboxLaunch = new global::PelvaZa.SandboxControl.Protocol.PrepareSandboxLaunchRequest();
            }
            input.ReadMessage(PrepareSandboxLaunch);
            break;
          }
          case 282: {
            if (cancelSandboxLaunch_ == null) {
              CancelSandboxLaunch = new global::PelvaZa.SandboxControl.Protocol.CancelSandboxLaunchRequest();
            }
            input.ReadMessage(CancelSandboxLaunch);
            break;
          }
          case 290: {
            if (seedIsolationContextSandbox_ == null) {
              SeedIsolationContextSandbox = new global::PelvaZa.SandboxControl.Protocol.SeedIsolationContextSandboxRequest();
            }
            input.ReadMessage(SeedIsolationContextSandbox);
            break;
          }
          case 298: {
            if (replaceIsolationContextSandbox_ == null) {
              ReplaceIsolationContextSandbox = new global::PelvaZa.SandboxControl.Protocol.ReplaceIsolationContextSandboxRequest();
            }
            input.ReadMessage(ReplaceIsolationContextSandbox);
            break;
          }
          case 306: {
            if (removeSandbox_ == null) {
              RemoveSandbox = new global::PelvaZa.SandboxControl.Protocol.RemoveSandboxRequest();
            }
            input.ReadMessage(RemoveSandbox);
            break;
          }
          case 314: {
            if (getDevice_ == null) {
              GetDevice = new global::PelvaZa.SandboxControl.Protocol.GetDeviceRequest();
            }
            input.ReadMessage(GetDevice);
            break;
          }
          case 322: {
            if (listRoots_ == null) {
              ListRoots = new global::PelvaZa.SandboxControl.Protocol.ListSandboxRootsRequest();
            }
            input.ReadMessage(ListRoots);
            break;
          }
          case 330: {
            if (setRoot_ == null) {
              SetRoot = new global::PelvaZa.SandboxControl.Protocol.SetSandboxRootRequest();
            }
            input.ReadMessage(SetRoot);
            break;
          }
          case 338: {
            if (clearRoot_ == null) {
              ClearRoot = new global::PelvaZa.SandboxControl.Protocol.ClearSandboxRootRequest();
            }
            input.ReadMessage(ClearRoot);
            break;
          }
          case 346: {
            if (setServerRef_ == null) {
              SetServerRef = new global::PelvaZa.SandboxControl.Protocol.SetSandboxServerRefRequest();
            }
            input.ReadMessage(SetServerRef);
            break;
          }
          case 354: {
            if (setColor_ == null) {
              SetColor = new global::PelvaZa.SandboxControl.Protocol.SetSandboxColorRequest();
            }
            input.ReadMessage(SetColor);
            break;
          }
          case 362: {
            if (setSandboxing_ == null) {
              SetSandboxing = new global::PelvaZa.SandboxControl.Protocol.SetSandboxingRequest();
            }
            input.ReadMessage(SetSandboxing);
            break;
          }
          case 370: {
            if (setFolders_ == null) {
              SetFolders = new global::PelvaZa.SandboxControl.Protocol.SetSandboxFoldersRequest();
            }
            input.ReadMessage(SetFolders);
            break;
          }
          case 378: {
            if (importFolder_ == null) {
              ImportFolder = new global::PelvaZa.SandboxControl.Protocol.ImportSandboxFolderRequest();
            }
            input.ReadMessage(ImportFolder);
            break;
          }
          case 386: {
            if (bindFolder_ == null) {
              BindFolder = new global::PelvaZa.SandboxControl.Protocol.BindSandboxFolderRequest();
            }
            input.ReadMessage(BindFolder);
            break;
          }
          case 394: {
            if (folderStatus_ == null) {
              FolderStatus = new global::PelvaZa.SandboxControl.Protocol.QuerySandboxFolderStatusRequest();
            }
            input.ReadMessage(FolderStatus);
            break;
          }
          case 402: {
            if (listChanges_ == null) {
              ListChanges = new global::PelvaZa.SandboxControl.Protocol.ListSandboxFolderChangesRequest();
            }
            input.ReadMessage(ListChanges);
            break;
          }
          case 410: {
            if (readChange_ == null) {
              ReadChange = new global::PelvaZa.SandboxControl.Protocol.ReadSandboxFolderChangeRequest();
            }
            input.ReadMessage(ReadChange);
            break;
          }
          // Tag 418 (field 52) fills ApplyToHost, and tag 426 (field 53) below fills
          // RefreshFromHost. Both build the same message type, so the case value alone decides
          // which property a move request ends up in.
          case 418: {
            if (applyToHost_ == null) {
              ApplyToHost = new global::PelvaZa.SandboxControl.Protocol.SandboxFolderMoveRequest();
            }
            input.ReadMessage(ApplyToHost);
            break;
          }
          case 426: {
            if (refreshFromHost_ == null) {
              RefreshFromHost = new global::PelvaZa.SandboxControl.Protocol.SandboxFolderMoveRequest();
            }
            input.ReadMessage(RefreshFromHost);
            break;
          }
          case 434: {
            if (operationStatus_ == null) {
              OperationStatus = new global::PelvaZa.SandboxControl.Protocol.QuerySandboxFolderOperationRequest();
            }
            input.ReadMessage(OperationStatus);
            break;
          }
          case 442: {
            if (cancelOperation_ == null) {
              CancelOperation = new global::PelvaZa.SandboxControl.Protocol.CancelSandboxFolderOperationRequest();
            }
            input.ReadMessage(CancelOperation);
            break;
          }
          case 450: {
            if (listSlotDirectory_ == null) {
              ListSlotDirectory = new global::PelvaZa.SandboxControl.Protocol.ListSandboxSlotDirectoryRequest();
            }
            input.ReadMessage(ListSlotDirectory);
            break;
          }
          case 458: {
            if (readSlotFile_ == null) {
              ReadSlotFile = new global::PelvaZa.SandboxControl.Protocol.ReadSandboxSlotFileRequest();
            }
            input.ReadMessage(ReadSlotFile);
            break;
          }
          case 466: {
            if (completeApply_ == null) {
              CompleteApply = new global::PelvaZa.SandboxControl.Protocol.CompleteSandboxFolderApplyRequest();
            }
            input.ReadMessage(CompleteApply);
            break;
          }
          case 474: {
            if (listApplyPlan_ == null) {
              ListApplyPlan = new global::PelvaZa.SandboxControl.Protocol.ListSandboxFolderApplyPlanRequest();
            }
            input.ReadMessage(ListApplyPlan);
            break;
          }
          case 482: {
            if (querySandboxSharedStorage_ == null) {
              QuerySandboxSharedStorage = new global::PelvaZa.SandboxControl.Protocol.QuerySandboxSharedStorageRequest();
            }
            input.ReadMessage(QuerySandboxSharedStorage);
            break;
          }
          case 490: {
            if (setApplyMode_ == null) {
              SetApplyMode = new global::PelvaZa.SandboxControl.Protocol.SetSandboxApplyModeRequest();
            }
            input.ReadMessage(SetApplyMode);
            break;
          }
          case 498: {
            if (sessionEndStatus_ == null) {
              SessionEndStatus = new global::PelvaZa.SandboxControl.Protocol.QuerySandboxSessionEndStatusRequest();
            }
            input.ReadMessage(SessionEndStatus);
            break;
          }
          case 506: {
            if (sessionAuditTail_ == null) {
              SessionAuditTail = new global::PelvaZa.SandboxControl.Protocol.QuerySessionAuditTailRequest();
            }
            input.ReadMessage(SessionAuditTail);
            break;
          }
          // Field 64 arrives as tag 514, decoded from the bytes (130, 4), and fills RebindSandbox,
          // creating it first if absent.
          case 514: {
            if (rebindSandbox_ == null) {
              RebindSandbox = new global::PelvaZa.SandboxControl.Protocol.RebindSandboxRequest();
            }
            input.ReadMessage(RebindSandbox);
            break;
          }
          case 522: {
            if (buildChangeSet_ == null) {
              BuildChangeSet = new global::PelvaZa.SandboxControl.Protocol.BuildSandboxChangeSetRequest();
            }
            input.ReadMessage(BuildChangeSet);
            break;
          }
          case 530: {
            if (promote_ == null) {
              Promote = new global::PelvaZa.SandboxControl.Protocol.PromoteSandboxChangesRequest();
            }
            input.ReadMessage(Promote);
            break;
          }
          case 538: {
            if (listPromotions_ == null) {
              ListPromotions = new global::PelvaZa.SandboxControl.Protocol.ListSandboxPromotionsRequest();
            }
            input.ReadMessage(ListPromotions);
            break;
          }
          case 546: {
            if (undoPromotion_ == null) {
              UndoPromotion = new global::PelvaZa.SandboxControl.Protocol.UndoSandboxPromotionRequest();
            }
            input.ReadMessage(UndoPromotion);
            break;
          }
          case 554: {
            if (stageResolution_ == null) {
              StageResolution = new global::PelvaZa.SandboxControl.Protocol.StageSandboxResolutionRequest();
            }
            input.ReadMessage(StageResolution);
            break;
          }
          case 562: {
            if (clearReview_ == null) {
              ClearReview = new global::PelvaZa.SandboxControl.Protocol.ClearSandboxReviewRequest();
            }
            input.ReadMessage(ClearReview);
            break;
          }
          case 570: {
            if (listPromotionPlan_ == null) {
              ListPromotionPlan = new global::PelvaZa.SandboxControl.Protocol.ListSandboxPromotionPlanRequest();
            }
            input.ReadMessage(ListPromotionPlan);
            break;
          }
          case 578: {
            if (completePromotion_ == null) {
              CompletePromotion = new global::PelvaZa.SandboxControl.Protocol.CompleteSandboxPromotionRequest();
            }
            input.ReadMessage(CompletePromotion);
            break;
          }
          case 586: {
            if (agentSessionStates_ == null) {
              AgentSessionStates = new global::PelvaZa.SandboxControl.Protocol.AgentSessionStatesRequest();
            }
            input.ReadMessage(AgentSessionStates);
            break;
          }
          case 594: {
            if (readAgentConversation_ == null) {
              ReadAgentConversation = new global::PelvaZa.SandboxControl.Protocol.ReadAgentConversationRequest();
            }
            input.ReadMessage(ReadAgentConversation);
            break;
          }
          case 602: {
            if (stageAgentInstruction_ == null) {
              StageAgentInstruction = new global::PelvaZa.SandboxControl.Protocol.StageAgentInstructionRequest();
            }
            input.ReadMessage(StageAgentInstruction);
            break;
          }
          case 610: {
            if (setSessionHandle_ == null) {
              SetSessionHandle = new global::PelvaZa.SandboxControl.Protocol.SetSessionHandleRequest();
            }
            input.ReadMessage(SetSessionHandle);
            break;
          }
          case 618: {
            if (setSessionWindowNames_ == null) {
              SetSessionWindowNames = new global::PelvaZa.SandboxControl.Protocol.SetSessionWindowNamesRequest();
            }
            input.ReadMessage(SetSessionWindowNames);
            break;
          }
          case 626: {
            if (resetIsolationContextStorage_ == null) {
              ResetIsolationContextStorage = new global::PelvaZa.SandboxControl.Protocol.ResetIsolationContextStorageRequest();
            }
            input.ReadMessage(ResetIsolationContextStorage);
            break;
          }
          case 634: {
            if (setAgentPillShown_ == null) {
              SetAgentPillShown = new global::PelvaZa.SandboxControl.Protocol.SetAgentPillShownRequest();
            }
            input.ReadMessage(SetAgentPillShown);
            break;
          }
          case 642: {
            if (setSandboxLinkHandlers_ == null) {
              SetSandboxLinkHandlers = new global::PelvaZa.SandboxControl.Protocol.SetSandboxLinkHandlersRequest();
            }
            input.ReadMessage(SetSandboxLinkHandlers);
            break;
          }
          case 650: {
            if (waitSandboxLinkRequests_ == null) {
              WaitSandboxLinkRequests = new global::PelvaZa.SandboxControl.Protocol.WaitSandboxLinkRequestsRequest();
            }
            input.ReadMessage(WaitSandboxLinkRequests);
            break;
          }
          case 658: {
            if (releaseSandboxLinkRequest_ == null) {
              ReleaseSandboxLinkRequest = new global::PelvaZa.SandboxControl.Protocol.ReleaseSandboxLinkRequestRequest();
            }
            input.ReadMessage(ReleaseSandboxLinkRequest);
            break;
          }
          case 666: {
            if (registerRunJob_ == null) {
              RegisterRunJob = new global::PelvaZa.SandboxControl.Protocol.RegisterRunJobRequest();
            }
            input.ReadMessage(RegisterRunJob);
            break;
          }
          // Field 84, tag 674, is the highest declared here. Any larger tag falls to the default
          // case and is kept in the unknown fields.
          case 674: {
            if (answerAgentPermission_ == null) {
              AnswerAgentPermission = new global::PelvaZa.SandboxControl.Protocol.AnswerAgentPermissionRequest();
            }
            input.ReadMessage(AnswerAgentPermission);
            break;
          }
        }
      }
    }
  }
  #endregion
}

#endregion Designer generated code
