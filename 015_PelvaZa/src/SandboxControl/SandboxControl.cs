/*
 * Defines the constants and plain data types for a sandbox control protocol, whose named pipe is
 * derived from a SandboxServer pipe name. Most result types expose public getters with internal
 * setters, so code in this assembly fills them and callers only read them. A few types are built
 * by callers instead: the folder slot has public setters, and the resolution, link-handler and
 * commit types take their values through constructors. Several computed properties derive an
 * answer from stored fields without further state: guarded content operations, effective
 * hardening, terminal session or operation state, and whether an application is running. Types
 * that hold lists create them in an initializer or constructor, so those lists start empty rather
 * than null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Google.Protobuf;

namespace PelvaZa.SandboxControl
{
    /// <summary>
    /// Protocol-wide constants plus the rule for naming the control pipe; the class holds no state.
    /// </summary>
    public static class SandboxControlProtocol
    {
        /// <summary>
        /// Version and MinimumVersion bound a range of protocol numbers from 1 to 2; both are
        /// compile-time constants, so callers in other assemblies embed their values when compiled.
        /// </summary>
        public const uint Version = 2;
        public const uint MinimumVersion = 1;
        /// <summary>
        /// The product evaluates to 65536; the unit and enforcement point are not set by this
        /// class.
        /// </summary>
        public const int MaximumMessageSize = 64 * 1024;
        public const string PipeSuffix = ".SandboxControl";
        /// <summary>
        /// A plain integer limit of 32 with no logic attached here.
        /// </summary>
        public const int MaximumRequestsPerConnection = 32;

        /// <summary>
        /// Returns the server pipe name with the suffix appended verbatim; for example "Alpha"
        /// becomes "Alpha.SandboxControl". The input is not trimmed, so "  Alpha" keeps its leading
        /// spaces in the result.
        /// </summary>
        public static string GetPipeName(string sandboxServerPipeName)
        {
            // Null, empty and whitespace-only names are all rejected before concatenation, so the
            // method never returns a bare suffix such as ".SandboxControl".
            if (string.IsNullOrWhiteSpace(sandboxServerPipeName))
                throw new ArgumentException("A SandboxServer pipe name is required.", nameof(sandboxServerPipeName));

            return sandboxServerPipeName + PipeSuffix;
        }
    }

    /// <summary>
    /// Capability flags reported for one peer; every setter is internal, so callers can only read
    /// the reported values.
    /// </summary>
    public sealed class SandboxCapabilities
    {
        /// <summary>
        /// The minimum content-operations contract version that
        /// GuardedSandboxContentOperationsSupported accepts.
        /// </summary>
        public const uint RequiredSandboxContentContractVersion = 2;

        public uint ProtocolVersion { get; internal set; }
        public bool HardenedLaunchSupported { get; internal set; }
        public bool AppContainerSupported { get; internal set; }
        public bool JobContainmentSupported { get; internal set; }
        public bool NetworkPolicySupported { get; internal set; }
        public bool ReadOnlyMountsSupported { get; internal set; }
        public bool WriteCopyMountsSupported { get; internal set; }
        public bool WritableHostTreeMountsSupported { get; internal set; }
        public bool LpacSupported { get; internal set; }
        public bool SvmDependencyPayloadsSupported { get; internal set; }
        public bool ConfigurationSvmSupported { get; internal set; }
        public bool StartupSvmSupported { get; internal set; }
        public bool ExplicitStartupSupported { get; internal set; }
        public bool SessionControlSupported { get; internal set; }
        public bool WriteCopyIsolationSupported { get; internal set; }
        public bool EnvironmentOverridesSupported { get; internal set; }
        public bool PolicyDefinedNetworkSupported { get; internal set; }
        public bool SandboxCatalogueAvailable { get; internal set; }
        public bool IsolatedLaunchSupported { get; internal set; }
        public bool SandboxContentOperationsSupported { get; internal set; }
        public uint SandboxContentOperationsContractVersion { get; internal set; }

        /// <summary>
        /// True only when the base flag is set and the reported contract version is at least 2. For
        /// example, flag true with version 1 gives false, flag true with version 2 or 3 gives true,
        /// and flag false with version 9 still gives false.
        /// </summary>
        public bool GuardedSandboxContentOperationsSupported =>
            SandboxContentOperationsSupported &&
            SandboxContentOperationsContractVersion >= RequiredSandboxContentContractVersion;
        public bool SandboxScopedContextsSupported { get; internal set; }
        public bool SandboxSharedStorageMountsSupported { get; internal set; }
        public bool SandboxSharedStorageQuerySupported { get; internal set; }
        public bool SandboxFoldersSupported { get; internal set; }
        public bool SessionAuditTailSupported { get; internal set; }
        public bool SandboxRebindSupported { get; internal set; }
        public bool SandboxChangeSetsSupported { get; internal set; }
        public bool AgentChannelSupported { get; internal set; }
        public bool ServiceSecretsSupported { get; internal set; }

        // ResetSession cannot be inferred from another boolean: a peer from the
        // same minor contract era must be asked.
        public bool ResetSessionStorageSupported { get; internal set; }

        public bool ReadOnlySitesSupported { get; internal set; }

        public bool SandboxLaunchInstancesSupported { get; internal set; }
        public bool LaunchProductSupported { get; internal set; }
        public bool SecretStandInsSupported { get; internal set; }
        public bool SecretFreezeSupported { get; internal set; }
        public bool SecretGatewaySupported { get; internal set; }
        public bool AgentPillPreferenceSupported { get; internal set; }
        public bool PromoteUncommittedEditsSupported { get; internal set; }

        public bool LinkDeliverySupported { get; internal set; }
        public bool WebLinkDeliverySupported { get; internal set; }
        public bool RunJobRegistrationSupported { get; internal set; }
        public bool ExecCredentialsSupported { get; internal set; }

        public bool AgentPermissionHoldSupported { get; internal set; }
        public bool DeclaredSnapshotNodesSupported { get; internal set; }

        // A peer built before the v26 repositions-and-peers contract could not
        // classify program-install folders or meter the EditableData budget.
        public bool ProgramInstallFolderSupported { get; internal set; }
        /// <summary>
        /// Nullable, so a null value stays distinct from a reported budget of 0.
        /// </summary>
        public long? FolderByteBudgetRemaining { get; internal set; }
        public bool NativeModeSupported { get; internal set; }

        public string EffectiveWindowsVersion { get; internal set; }
        /// <summary>
        /// Uses the enum type name as the property name, which C# allows; inside this class,
        /// "RolloutStage" therefore refers to the property.
        /// </summary>
        public RolloutStage RolloutStage { get; internal set; }
    }

    /// <summary>
    /// Identifiers for one session; the two isolation-context strings are stored as given, with no
    /// format checks.
    /// </summary>
    public sealed class SessionHandle
    {
        public Guid SessionId { get; internal set; }
        public string AppContainerProfile { get; internal set; }
        public string IsolationContextKey { get; internal set; }
        public string IsolationContextIncarnation { get; internal set; }
    }

    /// <summary>
    /// Outcome of a launch, including the isolation and network policy that actually took effect.
    /// </summary>
    public sealed class LaunchResult
    {
        public Guid SessionId { get; internal set; }
        public uint ProcessId { get; internal set; }
        public NetworkPolicy EffectiveNetworkPolicy { get; internal set; }
        public SandboxIsolationMode EffectiveIsolation { get; internal set; }

        public string EffectivePolicyHash { get; internal set; }

        /// <summary>
        /// Three states: true, false, or null when no value was set.
        /// </summary>
        public bool? CredentialEnvironmentApplied { get; internal set; }
        /// <summary>
        /// Only the Sandboxed isolation mode counts as hardened; every other enum value yields
        /// false.
        /// </summary>
        public bool IsEffectivelyHardened => EffectiveIsolation == SandboxIsolationMode.Sandboxed;
    }

    /// <summary>
    /// A snapshot of one session; State is a raw number, and only the two constants below are given
    /// meaning in this class.
    /// </summary>
    public sealed class SessionStatusResult
    {
        // Terminal success is not process exit: the shared supervisor may retain
        // an inert idle process so an unchanged launch policy can reuse the server.
        public const uint CompleteState = 5;
        /// <summary>
        /// With CompleteState, this is one of exactly two values that IsTerminal treats as final.
        /// </summary>
        public const uint FailedState = 6;

        public Guid SessionId { get; internal set; }
        public uint State { get; internal set; }
        public uint ProcessId { get; internal set; }
        /// <summary>
        /// ProcessExited, ExitCode and LiveProcessCount are nullable, so "not reported" stays
        /// distinct from false or 0.
        /// </summary>
        public bool? ProcessExited { get; internal set; }
        public int? ExitCode { get; internal set; }
        public uint? LiveProcessCount { get; internal set; }
        public string Frozen { get; internal set; }

        /// <summary>
        /// For example, State 5 or 6 gives true and any other value, such as 4, gives false;
        /// process exit plays no part.
        /// </summary>
        public bool IsTerminal => State == CompleteState || State == FailedState;
    }

    /// <summary>
    /// Live-session view of one isolation context, combining the session snapshot with context
    /// directory and incarnation.
    /// </summary>
    public sealed class IsolationContextStatus
    {
        public bool HasLiveSession { get; internal set; }
        public SessionStatusResult Session { get; internal set; }
        public string VmSandboxDirectory { get; internal set; }
        public string IsolationContextIncarnation { get; internal set; }

        /// <summary>
        /// Decides in order: no live session or a null Session gives false; a reported
        /// LiveProcessCount then wins outright; only when the count is absent does ProcessExited
        /// decide, with null read as "not exited". For example, count 0 with ProcessExited false
        /// gives false, while count null with ProcessExited null gives true.
        /// </summary>
        public bool IsApplicationRunning
        {
            get
            {
                if (!HasLiveSession || Session == null)
                    return false;
                // The count takes precedence over ProcessExited whenever both are present.
                if (Session.LiveProcessCount.HasValue)
                    return Session.LiveProcessCount.Value != 0;
                // A null ProcessExited falls back to false, so the application is reported as
                // running.
                return !(Session.ProcessExited ?? false);
            }
        }
    }

    /// <summary>
    /// One grant as reported; AlreadyExisted lets a caller tell a new grant from one that was
    /// already present.
    /// </summary>
    public sealed class ResourceGrant
    {
        public string GrantId { get; internal set; }
        public string ResourceId { get; internal set; }
        public ResourceGrantRights Rights { get; internal set; }
        public uint State { get; internal set; }
        public string IsolationContextKey { get; internal set; }
        public string IsolationContextIncarnation { get; internal set; }
        public string WorkspaceKeyAtGrant { get; internal set; }
        public long Version { get; internal set; }
        public bool AlreadyExisted { get; internal set; }
    }

    public sealed class ResourceGrantList
    {
        /// <summary>
        /// The property has no setter, but the list itself can be changed; it starts empty rather
        /// than null.
        /// </summary>
        public List<ResourceGrant> Grants { get; } = new List<ResourceGrant>();
        /// <summary>
        /// Marks that Grants may not hold every grant.
        /// </summary>
        public bool Truncated { get; internal set; }
    }

    public sealed class WorkspaceInfo
    {
        public string WorkspaceId { get; internal set; }
        public string WorkspaceKey { get; internal set; }
        public int AssociatedContextCount { get; internal set; }
    }

    public sealed class SandboxSharedStorageInfo
    {
        /// <summary>
        /// Getter-only list, created empty, that is filled in place.
        /// </summary>
        public List<string> FolderTokens { get; } = new List<string>();
        public string OwnerReadablePath { get; internal set; }
    }

    // One catalogued Sandbox as ListSandboxes reports it.
    public sealed class CataloguedSandboxInfo
    {
        public string SandboxId { get; internal set; }
        public string DisplayName { get; internal set; }
        public ulong Revision { get; internal set; }
        public int AssociatedContextCount { get; internal set; }
        public SandboxServerReference ServerRef { get; internal set; }
        public string Color { get; internal set; }
        public bool? Sandboxing { get; internal set; }
        public int UnappliedChangeCount { get; internal set; }
    }

    /// <summary>
    /// Two caller-editable rule lists, each created empty.
    /// </summary>
    public sealed class SandboxIgnoreRules
    {
        public List<string> Local { get; } = new List<string>();
        public List<string> Exclude { get; } = new List<string>();
    }

    /// <summary>
    /// Unlike most types here, every setter is public, so callers build this object themselves.
    /// </summary>
    public sealed class SandboxFolderSlot
    {
        public string SlotId { get; set; }
        public string Name { get; set; }
        public string Root { get; set; }
        public string RelativePath { get; set; }
        public string ApplyBack { get; set; }
        /// <summary>
        /// Defaults to an empty rule set so a new slot never starts with null rules; the public
        /// setter can still assign null.
        /// </summary>
        public SandboxIgnoreRules IgnoreRules { get; set; } = new SandboxIgnoreRules();
        public bool UseGitignore { get; set; }
    }

    public sealed class SandboxFolderStatusInfo
    {
        public SandboxFolderSlot Slot { get; internal set; }
        public string State { get; internal set; }
        public bool IsLocalOverride { get; internal set; }
        public string BaseTreeHash { get; internal set; }
        /// <summary>
        /// Nullable Unix-millisecond timestamps; null means no value was set, not the epoch.
        /// </summary>
        public long? ImportedAtUnixMs { get; internal set; }
        public long? LastAppliedAtUnixMs { get; internal set; }

        // Reported beside host drift, never added into it.
        public int SandboxChangeCount { get; internal set; }
        public int? ApplyItemCount { get; internal set; }
        public int? ItemChangeCount { get; internal set; }
        /// <summary>
        /// HostChangeCount and ConflictCount are plain ints, so 0 is their value when nothing was
        /// set.
        /// </summary>
        public int HostChangeCount { get; internal set; }
        public int ConflictCount { get; internal set; }
        public long Bytes { get; internal set; }

        public string DisplayPath { get; internal set; }
    }

    /// <summary>
    /// Result of reading one file; TooLarge and BaseUnavailable are separate flags beside the
    /// optional Content bytes.
    /// </summary>
    public sealed class SandboxFolderFileRead
    {
        public string Sha256 { get; internal set; }
        public long? Bytes { get; internal set; }
        public string OwnerReadablePath { get; internal set; }
        /// <summary>
        /// The array is exposed by reference, so changes made by a holder are visible to anyone
        /// else holding this object.
        /// </summary>
        public byte[] Content { get; internal set; }
        public bool TooLarge { get; internal set; }
        public bool BaseUnavailable { get; internal set; }
    }

    public sealed class SandboxSlotDirectoryEntry
    {
        public string Name { get; internal set; }
        public string RelativePath { get; internal set; }
        public string Kind { get; internal set; }
        public long SizeBytes { get; internal set; }
        public long ModifiedAtUnixMs { get; internal set; }
        public long CreatedAtUnixMs { get; internal set; }
        public bool IsHidden { get; internal set; }
    }

    /// <summary>
    /// Caller-built resolution for one path. Values are stored unvalidated, and the private setters
    /// make them fixed after construction.
    /// </summary>
    public sealed class SandboxFolderResolutionInfo
    {
        public SandboxFolderResolutionInfo(
            string relativePath,
            string take,
            string expectedDestinationHash)
        {
            RelativePath = relativePath;
            Take = take;
            ExpectedDestinationHash = expectedDestinationHash;
        }

        public string RelativePath { get; private set; }
        public string Take { get; private set; }
        public string ExpectedDestinationHash { get; private set; }
    }

    /// <summary>
    /// One step of an apply plan; Reported and Applied are separate flags, so an entry can carry
    /// either one alone.
    /// </summary>
    public sealed class SandboxFolderApplyPlanEntryInfo
    {
        public int Ordinal { get; internal set; }
        public string RelativePath { get; internal set; }
        public string Action { get; internal set; }
        public string ExpectedHostHash { get; internal set; }
        public string CopyHash { get; internal set; }
        public long Size { get; internal set; }
        public bool ReadOnly { get; internal set; }
        public bool Reported { get; internal set; }
        public bool Applied { get; internal set; }
        public string SlotId { get; internal set; }
        public string SourcePath { get; internal set; }
        public bool AfterHistory { get; internal set; }
    }

    public sealed class SandboxPromotionPlanSlotInfo
    {
        public string SlotId { get; internal set; }
        public string CopyDirectory { get; internal set; }
        public ulong RootVolumeSerial { get; internal set; }
        /// <summary>
        /// The byte array is stored and returned by reference, not copied.
        /// </summary>
        public byte[] RootFileId { get; internal set; }
        public string RelativePath { get; internal set; }
    }

    /// <summary>
    /// The constructor creates both lists, so Slots and Entries are never null; the private setters
    /// keep them from being replaced from outside.
    /// </summary>
    public sealed class SandboxPromotionPlanInfo
    {
        public SandboxPromotionPlanInfo()
        {
            Slots = new List<SandboxPromotionPlanSlotInfo>();
            Entries = new List<SandboxFolderApplyPlanEntryInfo>();
        }

        public string PromotionId { get; internal set; }
        public List<SandboxPromotionPlanSlotInfo> Slots { get; private set; }
        public List<SandboxFolderApplyPlanEntryInfo> Entries { get; private set; }
    }

    public sealed class SandboxPromotionEntryInfo
    {
        public string Id { get; internal set; }
        public string ItemId { get; internal set; }
        public string SlotId { get; internal set; }
        public string RelativePath { get; internal set; }
        public string Action { get; internal set; }
        public string Class { get; internal set; }
        public string Signal { get; internal set; }
        public string Undo { get; internal set; }
        /// <summary>
        /// UndoneAt and ChangedAt are null until values are assigned, which keeps "never" distinct
        /// from a default date.
        /// </summary>
        public DateTimeOffset? UndoneAt { get; internal set; }
        public DateTimeOffset? ChangedAt { get; internal set; }
        public string Ref { get; internal set; }
        public string RefKind { get; internal set; }
        public bool? WorkingCopyUpdated { get; internal set; }
    }

    public sealed class SandboxPromotionInfo
    {
        /// <summary>
        /// The constructor makes Entries an empty list, never null.
        /// </summary>
        public SandboxPromotionInfo()
        {
            Entries = new List<SandboxPromotionEntryInfo>();
        }

        public string Id { get; internal set; }
        public string SandboxId { get; internal set; }
        public string ChangeSetId { get; internal set; }
        public DateTimeOffset At { get; internal set; }
        public DateTimeOffset? FinishedAt { get; internal set; }
        public string State { get; internal set; }
        public List<SandboxPromotionEntryInfo> Entries { get; private set; }
        /// <summary>
        /// Nullable, unlike At, which always holds a value and defaults to DateTimeOffset's
        /// minimum.
        /// </summary>
        public DateTimeOffset? UndoUntil { get; internal set; }
        public int FileCount { get; internal set; }
        public string ErrorMessage { get; internal set; }
        public bool ByPerson { get; internal set; }
        public string RunningOperationId { get; internal set; }
    }

    /// <summary>
    /// Network counters for one session, with the session id kept as a string here rather than a
    /// Guid.
    /// </summary>
    public sealed class SessionNetworkTotalsInfo
    {
        public string SessionId { get; internal set; }
        public long BytesReceived { get; internal set; }
        public long BytesSent { get; internal set; }
        public int Connections { get; internal set; }
        public int Blocked { get; internal set; }
    }

    // One URL scheme a launcher can ask to handle.
    public sealed class SandboxLinkHandler
    {
        /// <summary>
        /// A null policyAppRuleIds becomes an empty list, and a non-null sequence is copied with
        /// ToList, so later changes to the caller's collection do not show through. Scheme and
        /// appId are stored without checks.
        /// </summary>
        public SandboxLinkHandler(
            string scheme,
            string appId,
            IEnumerable<string> policyAppRuleIds = null,
            string policyProfileId = null)
        {
            Scheme = scheme;
            AppId = appId;
            PolicyAppRuleIds = (policyAppRuleIds ?? Enumerable.Empty<string>()).ToList();
            PolicyProfileId = policyProfileId;
        }

        public string Scheme { get; private set; }
        public string AppId { get; private set; }
        /// <summary>
        /// Exposed read-only, and the backing list is a private copy made in the constructor.
        /// </summary>
        public IReadOnlyList<string> PolicyAppRuleIds { get; private set; }
        public string PolicyProfileId { get; private set; }
    }

    public sealed class SandboxLinkRequestInfo
    {
        public string RequestId { get; internal set; }
        public string SandboxId { get; internal set; }
        public string SessionId { get; internal set; }
        public string Scheme { get; internal set; }
        public string Url { get; internal set; }
        public string AppId { get; internal set; }
    }

    // One product run-job registration: the run's job object, the run's headless
    // control pipe (`ExecPipe`), and the content-stand-ins-allowed ruling.
    public sealed class RegisteredRunJob
    {
        public string SessionId { get; internal set; }
        /// <summary>
        /// IntPtr.Zero when nothing was assigned; this class neither opens nor closes the handle.
        /// </summary>
        public IntPtr JobHandle { get; internal set; }
        public bool StandInsAllowed { get; internal set; }
        public string ExecPipe { get; internal set; }
    }

    // One sandbox's most recently acknowledged entering review boundary.
    public sealed class SandboxReviewMarkerInfo
    {
        public string SessionId { get; internal set; }
        public string ChangeSetId { get; internal set; }
        public DateTimeOffset At { get; internal set; }
        public string AutoAppliedPromotionId { get; internal set; }
        public string AutoAppliedOperationId { get; internal set; }
    }

    // One repository-scoped selected Save entry. A null selection commits every staged
    // Git entry.
    public sealed class SandboxMakeCommitInfo
    {
        /// <summary>
        /// The author pair must be all or nothing: both null is accepted, both set is accepted, and
        /// one without the other throws. For example, passing only authorName throws
        /// ArgumentException before any property is assigned.
        /// </summary>
        public SandboxMakeCommitInfo(
            string repositoryId,
            string message,
            IEnumerable<string> itemIds = null,
            string authorName = null,
            string authorEmail = null)
        {
            // The comparison is true exactly when one argument is null and the other is not.
            if ((authorName == null) != (authorEmail == null))
                throw new ArgumentException("A commit author names both a name and an email, or neither.");
            RepositoryId = repositoryId;
            Message = message;
            // Null stays null rather than becoming an empty list, which keeps the "commit every
            // staged entry" meaning; a non-null sequence is copied into a new list.
            ItemIds = itemIds == null ? null : new List<string>(itemIds);
            AuthorName = authorName;
            AuthorEmail = authorEmail;
        }

        public string RepositoryId { get; private set; }
        public string Message { get; private set; }
        public List<string> ItemIds { get; private set; }
        public string AuthorName { get; private set; }
        public string AuthorEmail { get; private set; }
    }

    public sealed class SandboxStagedResolutionInfo
    {
        public string StagedId { get; internal set; }
        public string Sha256 { get; internal set; }
        public long Bytes { get; internal set; }
    }

    /// <summary>
    /// Two constructors, one per resolution style: the first sets only ItemId and Take, and the
    /// second sets only ItemId, StagedId and Sha256, leaving the other fields null.
    /// </summary>
    public sealed class SandboxItemResolutionInfo
    {
        public SandboxItemResolutionInfo(string itemId, string take)
        {
            ItemId = itemId;
            Take = take;
        }

        public SandboxItemResolutionInfo(string itemId, string stagedId, string sha256)
        {
            ItemId = itemId;
            StagedId = stagedId;
            Sha256 = sha256;
        }

        public string ItemId { get; private set; }
        public string Take { get; private set; }
        public string StagedId { get; private set; }
        public string Sha256 { get; private set; }
    }

    /// <summary>
    /// The constructor creates Entries empty; EntryCount is set separately and is not derived from
    /// Entries.Count.
    /// </summary>
    public sealed class SandboxFolderApplyPlanInfo
    {
        public SandboxFolderApplyPlanInfo()
        {
            Entries = new List<SandboxFolderApplyPlanEntryInfo>();
        }

        public int EntryCount { get; internal set; }
        public List<SandboxFolderApplyPlanEntryInfo> Entries { get; private set; }
        public string CopyDirectory { get; internal set; }
        public ulong RootVolumeSerial { get; internal set; }
        /// <summary>
        /// Stored by reference, like the other file-id arrays in this file.
        /// </summary>
        public byte[] RootFileId { get; internal set; }
        public string RelativePath { get; internal set; }
    }

    public sealed class SandboxFolderApplyStepResultInfo
    {
        public int Ordinal { get; internal set; }
        public bool Applied { get; internal set; }
        public string Reason { get; internal set; }
    }

    public sealed class SandboxFolderChangeInfo
    {
        public string RelativePath { get; internal set; }
        public string Kind { get; internal set; }
        public bool Conflict { get; internal set; }
        public long Size { get; internal set; }

        // Present for Modified and Missing records. Hashes are whole-file SHA-256s; a custom
        // filter may run before hashing, so this is not a claim about on-disk bytes.
        public string BaseHash { get; internal set; }
        public string Hash { get; internal set; }
        public int? BaseMode { get; internal set; }
        public int? Mode { get; internal set; }

        /// <summary>
        /// ContentChanged and ModeChanged are nullable flags, so null stays distinct from an
        /// explicit false.
        /// </summary>
        public bool? ContentChanged { get; internal set; }

        public bool? ModeChanged { get; internal set; }

        public string RenamedFrom { get; internal set; }
        public string RenamedTo { get; internal set; }
    }

    public sealed class SandboxFolderChangeList
    {
        /// <summary>
        /// The constructor creates Changes empty, so a list with no changes is empty rather than
        /// null.
        /// </summary>
        public SandboxFolderChangeList()
        {
            Changes = new List<SandboxFolderChangeInfo>();
        }

        public List<SandboxFolderChangeInfo> Changes { get; private set; }
        public string BaseTreeHash { get; internal set; }
        public string SideTreeHash { get; internal set; }
    }

    public sealed class SandboxChangeSetFolderInfo
    {
        public string SlotId { get; internal set; }
        public string Name { get; internal set; }
        public bool HostReachable { get; internal set; }
        public bool BaseContentKept { get; internal set; }
    }

    // One entry item of a classified per-sandbox review receipt.
    public sealed class SandboxChangeSetItemInfo
    {
        public string Id { get; internal set; }
        public string SlotId { get; internal set; }

        public string Folder { get; internal set; }

        // Exactly one of Path (code-hosted, registered worktree absolute
        // native path) and RelativePath (folder-hosted relative path) is set
        // per item.
        public string Path { get; internal set; }
        public string RelativePath { get; internal set; }

        public string Kind { get; internal set; }

        public string RenamedFrom { get; internal set; }

        public string Class { get; internal set; }
        public string Group { get; internal set; }
        public string Signal { get; internal set; }
        public string Why { get; internal set; }
        public string ShortName { get; internal set; }
        public string RiskConfirmation { get; internal set; }

        public bool Conflict { get; internal set; }
        public bool IsDirectory { get; internal set; }
        public long? Bytes { get; internal set; }
        public int? FileCount { get; internal set; }
        public string BaseHash { get; internal set; }
        public string HostHash { get; internal set; }
        public string NewHash { get; internal set; }
        public int? BaseMode { get; internal set; }
        public int? Mode { get; internal set; }
        /// <summary>
        /// Null when no writer information was set.
        /// </summary>
        public SandboxChangeSetWriterInfo Writer { get; internal set; }
        public int? Additions { get; internal set; }
        public int? Deletions { get; internal set; }
    }

    public sealed class SandboxChangeSetWriterInfo
    {
        public string LastWrittenBy { get; internal set; }
        public string Executable { get; internal set; }
        public string Parent { get; internal set; }
        /// <summary>
        /// Unlike the other list properties here, this one has no initializer and stays null until
        /// it is assigned.
        /// </summary>
        public List<string> AlsoWrittenBy { get; internal set; }
        public bool Unknown { get; internal set; }
    }

    public sealed class SandboxChangeSetRepositoryInfo
    {
        /// <summary>
        /// The constructor creates Changes empty; the optional counts below stay null unless set.
        /// </summary>
        public SandboxChangeSetRepositoryInfo()
        {
            Changes = new List<SandboxRepositoryChangeInfo>();
        }

        public string Id { get; internal set; }
        public string SlotId { get; internal set; }
        public string Path { get; internal set; }
        public string Unsupported { get; internal set; }
        public string Branch { get; internal set; }
        public string HostBranch { get; internal set; }
        public string StartHead { get; internal set; }
        public string SandboxHead { get; internal set; }
        public string HostHead { get; internal set; }
        public int? HostNewCommits { get; internal set; }
        public bool Lfs { get; internal set; }
        public string CommitName { get; internal set; }
        public string CommitEmail { get; internal set; }
        public List<SandboxRepositoryChangeInfo> Changes { get; private set; }
        public int? HistoryAdditions { get; internal set; }
        public int? HistoryDeletions { get; internal set; }
    }

    public sealed class SandboxGitCommitInfo
    {
        public string Sha { get; internal set; }
        public string Subject { get; internal set; }
        public int FileCount { get; internal set; }
    }

    /// <summary>
    /// The constructor creates both commit lists empty; CommitCount is a separate value and is not
    /// computed from Commits.
    /// </summary>
    public sealed class SandboxRepositoryChangeInfo
    {
        public SandboxRepositoryChangeInfo()
        {
            Commits = new List<SandboxGitCommitInfo>();
            Replaced = new List<SandboxGitCommitInfo>();
        }

        public string Id { get; internal set; }
        public string Kind { get; internal set; }
        public string Class { get; internal set; }
        public string Why { get; internal set; }
        public string RiskConfirmation { get; internal set; }
        public string Ref { get; internal set; }
        public string Name { get; internal set; }
        public string BaseSha { get; internal set; }
        public string SandboxSha { get; internal set; }
        public List<SandboxGitCommitInfo> Commits { get; private set; }
        public int CommitCount { get; internal set; }
        public List<SandboxGitCommitInfo> Replaced { get; private set; }
        public string RefusedReason { get; internal set; }
        public string NewName { get; internal set; }
        public string HostSha { get; internal set; }
        public int? DeletedFileCount { get; internal set; }
        public int? Additions { get; internal set; }
        public int? Deletions { get; internal set; }
    }

    /// <summary>
    /// The constructor creates all three lists, so a change set with nothing in it has empty lists,
    /// not nulls.
    /// </summary>
    public sealed class SandboxChangeSetInfo
    {
        public SandboxChangeSetInfo()
        {
            Folders = new List<SandboxChangeSetFolderInfo>();
            Items = new List<SandboxChangeSetItemInfo>();
            Repositories = new List<SandboxChangeSetRepositoryInfo>();
        }

        public string Id { get; internal set; }
        public string SandboxId { get; internal set; }

        public string Checkpoint { get; internal set; }

        public DateTimeOffset BuiltAt { get; internal set; }
        public List<SandboxChangeSetFolderInfo> Folders { get; private set; }
        public List<SandboxChangeSetItemInfo> Items { get; private set; }
        public List<SandboxChangeSetRepositoryInfo> Repositories { get; private set; }

        /// <summary>
        /// The four counts are stored separately and are not recomputed from Items.
        /// </summary>
        public int ResultCount { get; internal set; }
        public int HeldCount { get; internal set; }
        public int ByproductCount { get; internal set; }
        public int BlockedCount { get; internal set; }
    }

    public sealed class SandboxFolderSkippedEntry
    {
        public string RelativePath { get; internal set; }
        public string Reason { get; internal set; }
    }

    /// <summary>
    /// Progress and outcome of one folder operation; Skipped is created empty in the constructor.
    /// </summary>
    public sealed class SandboxFolderOperationInfo
    {
        public SandboxFolderOperationInfo()
        {
            Skipped = new List<SandboxFolderSkippedEntry>();
        }

        public string OperationId { get; internal set; }
        public string SandboxId { get; internal set; }
        public string SlotId { get; internal set; }
        public string Kind { get; internal set; }
        public string State { get; internal set; }
        /// <summary>
        /// Uses an exact, case-sensitive comparison, so any State other than the string "running"
        /// counts as terminal, including null and differently cased text.
        /// </summary>
        public bool IsTerminal => !string.Equals(State, "running", StringComparison.Ordinal);
        public long FilesDone { get; internal set; }
        public long FilesTotal { get; internal set; }
        public long BytesDone { get; internal set; }
        public long BytesTotal { get; internal set; }
        public List<SandboxFolderSkippedEntry> Skipped { get; private set; }
        /// <summary>
        /// Marks that Skipped may not list every skipped entry.
        /// </summary>
        public bool SkippedTruncated { get; internal set; }
        public string NewBaseTreeHash { get; internal set; }
        /// <summary>
        /// ErrorCode is nullable, so the absence of an error code differs from a code of 0.
        /// </summary>
        public int? ErrorCode { get; internal set; }
        public string ErrorStage { get; internal set; }
        public string ErrorMessage { get; internal set; }
        public bool AwaitingClient { get; internal set; }
        /// <summary>
        /// A Unix-millisecond time that stays null when none was set.
        /// </summary>
        public long? PlanExpiresAtUnixMs { get; internal set; }
    }
}
