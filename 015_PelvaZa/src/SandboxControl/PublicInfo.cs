/*
 * Holds plain data objects handed out by the sandbox control surface. They cover session audit
 * rows with process lineage, agent session state, conversation records and instruction staging
 * results. They also cover folder and root listings, recovery reports and repair outcomes. Most
 * types expose public getters with internal setters, so only this assembly fills them. The types
 * with public constructors (server reference, declared isolation node, credential variable) take
 * every value there and are read-only afterwards. The folder and recovery lists are created empty
 * and exposed get-only, so code appends to them instead of replacing them.
 */
using System;
using System.Collections.Generic;
using Proto = PelvaZa.SandboxControl.Protocol;

namespace PelvaZa.SandboxControl {
    /// <summary>
    /// Flattens one audit event into a single row. Nullable numbers such as the port, process id
    /// and argument counts keep an absent value distinct from zero.
    /// </summary>
    public sealed class SessionAuditRowInfo {
        public string EventId { get; internal set; }
        public DateTime TimestampUtc { get; internal set; }
        public string SessionId { get; internal set; }
        public string SandboxId { get; internal set; }
        public string Category { get; internal set; }
        public string Action { get; internal set; }
        public string Outcome { get; internal set; }
        public string Reason { get; internal set; }
        public string TargetResourceType { get; internal set; }
        public string NetworkDestination { get; internal set; }
        public int? NetworkDestinationPort { get; internal set; }
        public string NetworkJudgedBy { get; internal set; }
        public string NetworkProtocol { get; internal set; }
        public string NetworkAddress { get; internal set; }
        public string NetworkMethod { get; internal set; }
        public string NetworkPath { get; internal set; }
        public string RuleId { get; internal set; }
        public string ResolvedExe { get; internal set; }
        /// <summary>
        /// Arguments, ArgumentCount and ArgumentCharactersOmitted are independent properties, and
        /// nothing here ties the array length to the count.
        /// </summary>
        public string[] Arguments { get; internal set; }
        public int? ArgumentCount { get; internal set; }
        public int? ArgumentCharactersOmitted { get; internal set; }
        public int? ProcessId { get; internal set; }
        public string TargetExecutionLocation { get; internal set; }
        public string TargetShortcut { get; internal set; }
        public string ActorType { get; internal set; }
        public string ActorId { get; internal set; }
        public string TaskId { get; internal set; }
        public string[] SemanticLabels { get; internal set; }
        public string FileOperation { get; internal set; }
        public string FilePath { get; internal set; }
        public string FileNormalizedPath { get; internal set; }
        /// <summary>
        /// Each lineage entry has its own nullable process id and start time, so an entry can name
        /// an executable without either.
        /// </summary>
        public SessionAuditProcessInfo[] Lineage { get; internal set; }
    }

    public sealed class SessionAuditProcessInfo {
        public int? ProcessId { get; internal set; }
        public string Executable { get; internal set; }
        public DateTime? StartedAtUtc { get; internal set; }
    }

    /// <summary>
    /// LastEventAt and LastInstructionAt are stored as strings, unlike the DateTime fields of the
    /// audit row, so callers receive them unparsed.
    /// </summary>
    public sealed class AgentSessionStateInfo {
        public string SessionId { get; internal set; }
        public string AppId { get; internal set; }
        public string AdapterId { get; internal set; }
        public List<string> ConversationIds { get; internal set; }
        public string LastEvent { get; internal set; }
        public string LastEventAt { get; internal set; }
        public bool AwaitingHuman { get; internal set; }
        public string WaitingReason { get; internal set; }
        public bool ConversationCaptureGranted { get; internal set; }
        public bool RemoteDriveGranted { get; internal set; }
        public int PendingInstructions { get; internal set; }
        public int InstructionsDelivered { get; internal set; }
        public string LastInstructionOrigin { get; internal set; }
        public string LastInstructionKind { get; internal set; }
        public string LastInstructionAt { get; internal set; }
        public string Handle { get; internal set; }
        public string Activity { get; internal set; }
        /// <summary>
        /// HookBridge is the only tri-state flag in this class, so null stays distinct from false.
        /// The grant flags are plain bools that default to false.
        /// </summary>
        public bool? HookBridge { get; internal set; }
        public bool RemoteApproveGranted { get; internal set; }
        public AgentPendingRequestInfo PendingRequest { get; internal set; }
    }

    public sealed class AgentPendingRequestInfo {
        public string RequestId { get; internal set; }
        public string ToolName { get; internal set; }
        public string Subject { get; internal set; }
        public string ExpiresAt { get; internal set; }
        public string SessionEpoch { get; internal set; }
        /// <summary>
        /// Seq is an unsigned 64-bit value, so it cannot be negative.
        /// </summary>
        public ulong Seq { get; internal set; }
    }

    public sealed class AgentConversationRecordInfo {
        public string SessionId { get; internal set; }
        public string AppId { get; internal set; }
        public string AdapterId { get; internal set; }
        public string ConversationId { get; internal set; }
        public string RecordId { get; internal set; }
        public string ParentRecordId { get; internal set; }
        /// <summary>
        /// PartIndex is a non-nullable int, so a record that never sets it reads 0. IsError and
        /// TruncatedBytes are nullable and read null instead.
        /// </summary>
        public int PartIndex { get; internal set; }
        public string Timestamp { get; internal set; }
        public string StoredAt { get; internal set; }
        public string Role { get; internal set; }
        public string Kind { get; internal set; }
        public string Text { get; internal set; }
        public string Detail { get; internal set; }
        public string ToolName { get; internal set; }
        public string ToolUseId { get; internal set; }
        public bool? IsError { get; internal set; }
        public int? TruncatedBytes { get; internal set; }
    }

    /// <summary>
    /// Staged gives the outcome. InstructionId, Refusal and RefusalKind are separate fields that
    /// this class sets no rule on.
    /// </summary>
    public sealed class AgentInstructionStageResult {
        public bool Staged { get; internal set; }
        public string InstructionId { get; internal set; }
        public string Refusal { get; internal set; }
        public string RefusalKind { get; internal set; }
    }

    public sealed class SandboxFolderStatusList {
        /// <summary>
        /// Folders is created empty together with the object and has no setter, so it is never null
        /// and callers add to it rather than assign it. WorkspaceIgnoreRules has no default and
        /// stays null until set.
        /// </summary>
        public List<SandboxFolderStatusInfo> Folders { get; } = new List<SandboxFolderStatusInfo>();
        public SandboxIgnoreRules WorkspaceIgnoreRules { get; internal set; }
    }

    public sealed class SandboxFoldersResult {
        public CataloguedSandboxInfo Sandbox { get; internal set; }
        public bool Pending { get; internal set; }
    }

    public sealed class SandboxRootInfo {
        public string Name { get; internal set; }
        public bool IsSet { get; internal set; }
        public string DisplayPath { get; internal set; }
    }

    public sealed class SandboxServerReference {
        /// <summary>
        /// The constructor is the only place these four values are set. They are stored as given,
        /// with no null or empty check, and the unsigned revision's lowest value is 0.
        /// </summary>
        public SandboxServerReference(string authority, string workspaceId, string sandboxId, ulong revision) {
            Authority = authority;
            WorkspaceId = workspaceId;
            SandboxId = sandboxId;
            Revision = revision;
        }

        public string Authority { get; private set; }
        public string WorkspaceId { get; private set; }
        public string SandboxId { get; private set; }
        public ulong Revision { get; private set; }
    }

    public sealed class SandboxDeclaredIsolationNode {
        /// <summary>
        /// Pairs a path with its isolation setting. Both are fixed at construction.
        /// </summary>
        public SandboxDeclaredIsolationNode(string path, SandboxLayerNodeIsolation isolation) {
            Path = path;
            Isolation = isolation;
        }

        public string Path { get; private set; }
        public SandboxLayerNodeIsolation Isolation { get; private set; }
    }

    /// <summary>
    /// The constants name the known operations as strings. Op itself is an ordinary string, so the
    /// constructor stores whatever value it receives.
    /// </summary>
    public sealed class SandboxCredentialVariable {
        public const string Set = "set";
        public const string ReplaceIfInherited = "replaceIfInherited";
        public const string RemoveIfInherited = "removeIfInherited";
        public const string SetIfNoneInherited = "setIfNoneInherited";
        public const string SetIfGroupApplied = "setIfGroupApplied";

        /// <summary>
        /// Op defaults to Set and Group to null. For example, new SandboxCredentialVariable("NAME",
        /// "placeholder") yields Op "set" and Group null.
        /// </summary>
        public SandboxCredentialVariable(string name, string placeholder, string op = Set, string group = null) {
            Name = name;
            Placeholder = placeholder;
            Op = op;
            Group = group;
        }

        public string Name { get; private set; }
        public string Placeholder { get; private set; }
        public string Op { get; private set; }
        public string Group { get; private set; }
    }

    public sealed class SandboxLaunchBinding {
        public string ReservationId { get; internal set; }
        public string SandboxId { get; internal set; }
        public string ContextId { get; internal set; }
        public string SessionId { get; internal set; }
        /// <summary>
        /// Instance starts at 1 instead of the int default of 0, so a binding that never sets it
        /// reports 1.
        /// </summary>
        public int Instance { get; internal set; } = 1;
    }

    public sealed class RecoveryReportItem {
        public string ObjectKind { get; internal set; }
        public string ObjectId { get; internal set; }
        public string ReasonCode { get; internal set; }
    }

    public sealed class RecoveryReport {
        /// <summary>
        /// Items starts empty and cannot be replaced. RecoveryGateActive and Truncated are separate
        /// flags that default to false.
        /// </summary>
        public List<RecoveryReportItem> Items { get; } = new List<RecoveryReportItem>();
        public bool RecoveryGateActive { get; internal set; }
        public bool Truncated { get; internal set; }
    }

    public sealed class ContextRepairOutcome {
        /// <summary>
        /// ContextState is nullable, so an outcome can carry no state at all. The two counts are
        /// plain ints that read 0 when unset.
        /// </summary>
        public uint? ContextState { get; internal set; }
        public int RepairedEdges { get; internal set; }
        public int RemainingUnresolved { get; internal set; }
    }
}
