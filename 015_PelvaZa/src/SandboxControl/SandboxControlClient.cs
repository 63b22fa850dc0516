using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Google.Protobuf;
using PelvaZa.Platform;
using PelvaZa.SandboxControl.Protocol;
using ProtocolNetworkPolicy = PelvaZa.SandboxControl.Protocol.NetworkPolicy;

namespace PelvaZa.SandboxControl
{
    /// <summary>
    /// Blocking client for an installed sandbox control service. It authenticates the service by
    /// the pipe server's PID, session, and owner before trusting data, and exchanges one bounded
    /// message per request.
    /// </summary>
    public sealed class SandboxControlClient : IDisposable
    {
        /// <summary>
        /// The open, authenticated pipe. It is null after a failed Connect, and RoundTrip replaces
        /// it once 32 requests have gone over it, so every connection in use has passed
        /// AuthenticateServer.
        /// </summary>
        private NamedPipeClientStream _stream;
        /// <summary>
        /// Full pipe name derived once from the caller's server name by
        /// SandboxControlProtocol.GetPipeName and reused for every reconnect, so a reconnect always
        /// reaches the same endpoint.
        /// </summary>
        private readonly string _pipeName;
        /// <summary>
        /// Passed to NamedPipeClientStream.Connect on every connect, including the reconnects
        /// RoundTrip makes, so any call can block for up to this long before the request is even
        /// written.
        /// </summary>
        private readonly int _connectTimeoutMilliseconds;
        /// <summary>
        /// When set, AuthenticateServer accepts only a server with exactly this process ID and
        /// skips the session and owner checks; when null, the server must run in session 0 and its
        /// pipe must be owned by LocalSystem.
        /// </summary>
        private readonly uint? _expectedServerProcessId;
        /// <summary>
        /// Requests sent on the current connection. Connect resets it to 0 and RoundTrip reconnects
        /// once it reaches 32, so the 33rd call on a connection opens and authenticates a new pipe
        /// first.
        /// </summary>
        private int _requestsOnConnection;
        /// <summary>
        /// Cached answer to whether the service supports sandbox-scoped contexts: null until the
        /// first scoped request, then filled by one GetCapabilities round trip. Connect never
        /// clears it, so it holds across reconnects for the life of this client.
        /// </summary>
        private bool? _scopedContextsSupported;
        /// <summary>
        /// Cached answer to whether the service supports launch instances other than the first;
        /// filled on the first PrepareSandboxLaunch that names an instance and kept for the
        /// client's lifetime.
        /// </summary>
        private bool? _launchInstancesSupported;
        private bool? _secretStandInsSupported;

        /// <summary>
        /// Connects with a 4000 ms default timeout and no pinned process ID, so the server is
        /// authenticated by session and owner. Because the constructor connects, a missing or
        /// refused server surfaces as an exception here and no client is returned.
        /// </summary>
        public SandboxControlClient(
            string sandboxServerPipeName,
            int connectTimeoutMilliseconds = 4000)
            : this(sandboxServerPipeName, connectTimeoutMilliseconds, null)
        {
        }

        /// <summary>
        /// Pins the server to one process ID: AuthenticateServer then accepts the pipe only if its
        /// server PID equals this value and performs no session or owner check.
        /// </summary>
        public SandboxControlClient(string sandboxServerPipeName, int connectTimeoutMilliseconds, uint expectedServerProcessId)
            : this(sandboxServerPipeName, connectTimeoutMilliseconds, (uint?)expectedServerProcessId)
        {
        }

        /// <summary>
        /// Shared constructor behind both public ones; the nullable PID decides which
        /// authentication path AuthenticateServer takes for the initial connection and every later
        /// reconnect.
        /// </summary>
        private SandboxControlClient(
            string sandboxServerPipeName,
            int connectTimeoutMilliseconds,
            uint? expectedServerProcessId)
        {
            // The caller passes a server name, not a full pipe name; the protocol helper builds
            // the name actually opened.
            _pipeName = SandboxControlProtocol.GetPipeName(sandboxServerPipeName);
            _connectTimeoutMilliseconds = connectTimeoutMilliseconds;
            _expectedServerProcessId = expectedServerProcessId;
            // Connecting here means a constructed client already holds an authenticated pipe and
            // the first request needs no extra connect.
            Connect();
        }

        /// <summary>
        /// Opens a fresh pipe, authenticates its server and resets the per-connection request
        /// count. Called from the constructor and from RoundTrip; on any failure the half-open
        /// stream is disposed and _stream is left null, so the next RoundTrip tries again.
        /// </summary>
        private void Connect()
        {
            // Local machine ("."), read/write, synchronous pipe.
            // TokenImpersonationLevel.Impersonation allows the server to impersonate this client's
            // identity while handling its requests.
            _stream = new NamedPipeClientStream(
                ".",
                _pipeName,
                PipeDirection.InOut,
                PipeOptions.None,
                TokenImpersonationLevel.Impersonation);
            try
            {
                // NamedPipeClientStream.Connect throws TimeoutException if no server instance
                // accepts within the timeout; that propagates through the catch below after the
                // stream is disposed.
                _stream.Connect(_connectTimeoutMilliseconds);
                // Authentication runs before any request frame is written, so nothing is sent to a
                // server that fails these checks.
                AuthenticateServer(_expectedServerProcessId);
            }
            catch
            {
                // Any failure, whether connect timeout, Win32 error, unauthorized server or
                // overflow on the PID cast, disposes the stream and rethrows the original
                // exception unchanged.
                _stream.Dispose();
                _stream = null;
                throw;
            }
            // Reset only after authentication succeeds, so the count always belongs to the
            // connection now in _stream.
            _requestsOnConnection = 0;
        }

        /// <summary>
        /// Refuses the connected pipe unless its server process is acceptable. With a pinned PID,
        /// an exact PID match is enough. Otherwise the server must be this same process, or run in
        /// session 0 with a pipe whose owner is the LocalSystem SID. Each refusal throws, and
        /// Connect then disposes the stream.
        /// </summary>
        private void AuthenticateServer(uint? expectedServerProcessId)
        {
            uint processId;
            // Asks Windows for the process ID of the pipe's server end through the raw handle; a
            // false return is reported with the last Win32 error code.
            if (!Win32.GetNamedPipeServerProcessId(_stream.SafePipeHandle.DangerousGetHandle(), out processId))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Unable to authenticate the hardened control server PID.");
            }

            // PID 0 is refused in every mode. With a pinned PID, a server reporting any other PID
            // is refused, for example expected 4120 but reported 4388.
            if (processId == 0 ||
                (expectedServerProcessId.HasValue && processId != expectedServerProcessId.Value))
            {
                throw new UnauthorizedAccessException("The hardened control pipe is owned by an unexpected server process.");
            }

            // Two early accepts: a pinned PID that has just matched, or a server running in this
            // very process. Only the unpinned, out-of-process case goes on to the session and
            // owner checks.
            if (expectedServerProcessId.HasValue || (int)processId == Process.GetCurrentProcess().Id)
            {
                return;
            }

            // Filled from the server's Process object below; only session 0 passes.
            int sessionId;
            try
            {
                // checked turns a PID above int.MaxValue into an OverflowException, which is not
                // caught here and leaves through Connect. GetProcessById throws ArgumentException
                // when no such process is running, for example if the server exited after
                // accepting, and that is reported as an authentication failure.
                using (Process service = Process.GetProcessById(checked((int)processId)))
                {
                    sessionId = service.SessionId;
                }
            }
            catch (ArgumentException ex)
            {
                throw new UnauthorizedAccessException("The hardened control server could not be authenticated.", ex);
            }

            // Only a server in session 0 passes; a server in any interactive session is refused
            // even if it owns a pipe of the same name.
            if (sessionId != 0)
            {
                throw new UnauthorizedAccessException("The hardened control server is not running in the service session.");
            }

            // Snapshot of the current stream; its security descriptor supplies the owner checked
            // next.
            NamedPipeClientStream clientStream = _stream;
            // The owner is read from the pipe's security descriptor as a SecurityIdentifier; the
            // as-cast yields null for any other identity type, and IsSandboxServiceOwner treats
            // null as not the service.
            bool ownerIsSandboxService = IsSandboxServiceOwner(
                clientStream == null
                    ? null
                    : clientStream.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier);
            if (!ownerIsSandboxService)
            {
                throw new UnauthorizedAccessException("The hardened control pipe was not created by the sandbox service.");
            }
        }

        /// <summary>
        /// True only for the well-known LocalSystem SID; null or any other SID, including an
        /// administrator account, returns false.
        /// </summary>
        internal static bool IsSandboxServiceOwner(SecurityIdentifier owner)
        {
            return owner != null && owner.IsWellKnown(WellKnownSidType.LocalSystemSid);
        }

        /// <summary>
        /// Refuses a scoped request against a service that does not understand the field, because an
        /// older service drops unknown fields and would apply the request to the unscoped context.
        /// </summary>
        private void RequireScopedContextsIf(string scopeSandboxId)
        {
            // A null or empty scope means the unscoped context, which every service understands,
            // so no capability query is made.
            if (string.IsNullOrEmpty(scopeSandboxId))
            {
                return;
            }

            // The first scoped call on this client costs one extra round trip; later scoped calls
            // reuse the cached answer, including after reconnects.
            if (_scopedContextsSupported == null)
            {
                _scopedContextsSupported = GetCapabilities().SandboxScopedContextsSupported;
            }

            // Both false and an absent answer are refused here, and the throw happens before the
            // real request is built, so nothing scoped is sent.
            if (_scopedContextsSupported != true)
            {
                throw new NotSupportedException(
                    "The sandbox service does not support sandbox-scoped isolation contexts " +
                    "(sandbox_scoped_contexts_supported=false); the request was not sent, because " +
                    "an older service would apply it to the unscoped context of the same ID.");
            }
        }

        /// <summary>
        /// Asks the service what it supports.
        /// </summary>
        public SandboxCapabilities GetCapabilities()
        {
            // An empty GetCapabilitiesRequest; the service answers with the whole capability
            // record in one response.
            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                request.GetCapabilities = new GetCapabilitiesRequest();
            });
            // Any other response body, or none, means the service answered a different request
            // kind.
            if (response.Capabilities == null)
            {
                throw new InvalidDataException("Hardened control response did not contain capabilities.");
            }

            // Working copy of the wire record for the presence checks and the mapping below.
            GetCapabilitiesResponse wire = response.Capabilities;
            // Only the eight core fields must be present, and the version must be exactly 2. Every
            // other flag is mapped as read, so an absent optional flag comes through as the proto2
            // default false.
            if (!wire.HasProtocolVersion ||
                !wire.HasHardenedLaunchSupported ||
                !wire.HasAppContainerSupported ||
                !wire.HasJobContainmentSupported ||
                !wire.HasNetworkPolicySupported ||
                !wire.HasReadOnlyMountsSupported ||
                !wire.HasLpacSupported ||
                !wire.HasEffectiveWindowsVersion ||
                wire.ProtocolVersion != 2)
            {
                throw new InvalidDataException("Hardened capability response was incomplete or incompatible.");
            }

            // Field-by-field copy into the public type. Three fields depend on presence: the
            // content-operations contract version becomes 0 when absent, the folder byte budget
            // becomes null, and the rollout stage becomes RolloutStage.Unknown; a present rollout
            // stage is cast numerically to the public enum.
            var capabilities = new SandboxCapabilities
            {
                ProtocolVersion = wire.ProtocolVersion,
                HardenedLaunchSupported = wire.HardenedLaunchSupported,
                AppContainerSupported = wire.AppContainerSupported,
                JobContainmentSupported = wire.JobContainmentSupported,
                NetworkPolicySupported = wire.NetworkPolicySupported,
                ReadOnlyMountsSupported = wire.ReadOnlyMountsSupported,
                WriteCopyMountsSupported = wire.WriteCopyMountsSupported,
                WritableHostTreeMountsSupported = wire.WritableHostTreeMountsSupported,
                SvmDependencyPayloadsSupported = wire.SvmDependencyPayloadsSupported,
                ConfigurationSvmSupported = wire.ConfigurationSvmSupported,
                StartupSvmSupported = wire.StartupSvmSupported,
                ExplicitStartupSupported = wire.ExplicitStartupSupported,
                SessionControlSupported = wire.SessionControlSupported,
                WriteCopyIsolationSupported = wire.WriteCopyIsolationSupported,
                EnvironmentOverridesSupported = wire.EnvironmentOverridesSupported,
                PolicyDefinedNetworkSupported = wire.PolicyDefinedNetworkSupported,
                SandboxCatalogueAvailable = wire.SandboxCatalogueAvailable,
                IsolatedLaunchSupported = wire.IsolatedLaunchSupported,
                SandboxContentOperationsSupported = wire.SandboxContentOperationsSupported,
                SandboxContentOperationsContractVersion = wire.HasSandboxContentOperationsContractVersion
                    ? wire.SandboxContentOperationsContractVersion
                    : 0,
                SandboxScopedContextsSupported = wire.SandboxScopedContextsSupported,
                SandboxSharedStorageMountsSupported = wire.SandboxSharedStorageMountsSupported,
                SandboxSharedStorageQuerySupported = wire.SandboxSharedStorageQuerySupported,
                SandboxFoldersSupported = wire.SandboxFoldersSupported,
                NativeModeSupported = wire.NativeModeSupported,
                SessionAuditTailSupported = wire.SessionAuditTailSupported,
                SandboxRebindSupported = wire.SandboxRebindSupported,
                SandboxChangeSetsSupported = wire.SandboxChangeSetsSupported,
                AgentChannelSupported = wire.AgentChannelSupported,
                ServiceSecretsSupported = wire.ServiceSecretsSupported,
                ResetSessionStorageSupported = wire.ResetSessionStorageSupported,
                ReadOnlySitesSupported = wire.ReadOnlySitesSupported,
                SandboxLaunchInstancesSupported = wire.SandboxLaunchInstancesSupported,
                LaunchProductSupported = wire.LaunchProductSupported,
                SecretStandInsSupported = wire.SecretStandInsSupported,
                SecretFreezeSupported = wire.SecretFreezeSupported,
                SecretGatewaySupported = wire.SecretGatewaySupported,
                AgentPillPreferenceSupported = wire.AgentPillPreferenceSupported,
                PromoteUncommittedEditsSupported = wire.PromoteUncommittedEditsSupported,
                LinkDeliverySupported = wire.LinkDeliverySupported,
                WebLinkDeliverySupported = wire.WebLinkDeliverySupported,
                RunJobRegistrationSupported = wire.RunJobRegistrationSupported,
                ExecCredentialsSupported = wire.ExecCredentialsSupported,
                AgentPermissionHoldSupported = wire.AgentPermissionHoldSupported,
                DeclaredSnapshotNodesSupported = wire.DeclaredSnapshotNodesSupported,
                ProgramInstallFolderSupported = wire.ProgramInstallFolderSupported,
                FolderByteBudgetRemaining = wire.HasFolderByteBudgetRemaining ? (long?)wire.FolderByteBudgetRemaining : null,
                LpacSupported = wire.LpacSupported,
                EffectiveWindowsVersion = wire.EffectiveWindowsVersion,
                RolloutStage = wire.HasRolloutStage ? (RolloutStage)wire.RolloutStage : RolloutStage.Unknown
            };
            // Callers that need these answers for gating read them through the three cache fields,
            // so calling this method directly does not refresh those caches.
            return capabilities;
        }

        /// <summary>
        /// Requests isolation context ownership and a session-scoped AppContainer profile without
        /// launching a process.
        /// </summary>
        public SessionHandle CreateSession(string isolationContextId, string workspaceId = null)
        {
            // Forwards with no scope, which creates or claims the unscoped context of this ID.
            return CreateSession(isolationContextId, workspaceId, null);
        }

        /// <summary>
        /// As <see cref="CreateSession(string, string)"/>, with the context's directory scope bound
        /// in the same request; an absent scope is the unscoped context.
        /// </summary>
        public SessionHandle CreateSession(string isolationContextId, string workspaceId, string scopeSandboxId)
        {
            // Validation runs before the scope check so a missing ID never costs a capability
            // round trip.
            if (string.IsNullOrEmpty(isolationContextId))
            {
                throw new ArgumentException("An isolation context ID is required.", "isolationContextId");
            }

            // May add one GetCapabilities round trip on the first scoped call; it throws
            // NotSupportedException before this request is built when scopes are unsupported.
            RequireScopedContextsIf(scopeSandboxId);

            // The request is built inside the delegate, so RoundTrip has already connected, or
            // reconnected, before these fields are filled.
            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                // The isolation context ID is always sent; the optional workspace and scope follow
                // only when non-empty.
                var create = new CreateSessionRequest
                {
                    IsolationContextId = isolationContextId,
                };
                // An empty workspace ID is left absent rather than sent as an empty string, so the
                // service sees no workspace at all.
                if (!string.IsNullOrEmpty(workspaceId))
                {
                    create.WorkspaceId = workspaceId;
                }
                if (!string.IsNullOrEmpty(scopeSandboxId))
                {
                    create.ScopeSandboxId = scopeSandboxId;
                }
                request.CreateSession = create;
            });
            // The session ID must be exactly 16 bytes because the Guid(byte[]) constructor below
            // accepts no other length; a 15- or 17-byte value is reported as an incomplete
            // response instead of an ArgumentException.
            if (response.SessionCreated == null ||
                !response.SessionCreated.HasSessionId ||
                response.SessionCreated.SessionId.Length != 16 ||
                !response.SessionCreated.HasAppContainerProfile)
            {
                throw new InvalidDataException("Hardened session creation response was incomplete.");
            }

            // new Guid(bytes) reads the same byte layout that Guid.ToByteArray writes, which is
            // how this client sends session IDs back, so the ID round-trips unchanged. Key and
            // incarnation are null when the service leaves them out.
            return new SessionHandle
            {
                SessionId = new Guid(response.SessionCreated.SessionId.ToByteArray()),
                AppContainerProfile = response.SessionCreated.AppContainerProfile,
                IsolationContextKey = response.SessionCreated.HasIsolationContextKey
                    ? response.SessionCreated.IsolationContextKey
                    : null,
                IsolationContextIncarnation = response.SessionCreated.HasIsolationContextIncarnation
                    ? response.SessionCreated.IsolationContextIncarnation
                    : null
            };
        }

        /// <summary>
        /// Launches the application into the session's sandbox and returns. The service owns
        /// hardened creation and termination.
        /// </summary>
        public LaunchResult LaunchProcess(
            Guid sessionId,
            string runtimeId,
            string applicationSourceDirectory = null,
            string applicationEntryPoint = null,
            string arguments = null,
            NetworkPolicy requestedNetworkPolicy = NetworkPolicy.None,
            string profileName = "Strict",
            string applicationWorkingDirectory = null,
            IReadOnlyList<string> applicationDependencySvms = null,
            string applicationConfigurationSvm = null,
            string applicationStartupSvm = null,
            string applicationStartupCommand = null,
            string applicationStartupVerb = null,
            string applicationStartupTrigger = null,
            string applicationStartupDirectory = null,
            bool forceWriteCopyIsolation = false,
            IReadOnlyList<string> environmentOverrides = null)
        {
            // First step of a chain of overloads, each adding one trailing parameter and
            // forwarding with a default for it; this one passes no shared-storage tokens. The
            // defaults here include the Strict profile and no network.
            return LaunchProcess(sessionId, runtimeId, applicationSourceDirectory, applicationEntryPoint,
                arguments, requestedNetworkPolicy, profileName, applicationWorkingDirectory,
                applicationDependencySvms, applicationConfigurationSvm, applicationStartupSvm,
                applicationStartupCommand, applicationStartupVerb, applicationStartupTrigger,
                applicationStartupDirectory, forceWriteCopyIsolation, environmentOverrides, null);
        }

        public LaunchResult LaunchProcess(
            Guid sessionId,
            string runtimeId,
            string applicationSourceDirectory,
            string applicationEntryPoint,
            string arguments,
            NetworkPolicy requestedNetworkPolicy,
            string profileName,
            string applicationWorkingDirectory,
            IReadOnlyList<string> applicationDependencySvms,
            string applicationConfigurationSvm,
            string applicationStartupSvm,
            string applicationStartupCommand,
            string applicationStartupVerb,
            string applicationStartupTrigger,
            string applicationStartupDirectory,
            bool forceWriteCopyIsolation,
            IReadOnlyList<string> environmentOverrides,
            IReadOnlyList<string> sharedStorageFolderTokens)
        {
            // Adds shared-storage tokens and forwards with no service secrets.
            return LaunchProcess(
                sessionId, runtimeId, applicationSourceDirectory, applicationEntryPoint,
                arguments, requestedNetworkPolicy, profileName, applicationWorkingDirectory,
                applicationDependencySvms, applicationConfigurationSvm, applicationStartupSvm,
                applicationStartupCommand, applicationStartupVerb, applicationStartupTrigger,
                applicationStartupDirectory, forceWriteCopyIsolation, environmentOverrides,
                sharedStorageFolderTokens, null);
        }

        public LaunchResult LaunchProcess(
            Guid sessionId,
            string runtimeId,
            string applicationSourceDirectory,
            string applicationEntryPoint,
            string arguments,
            NetworkPolicy requestedNetworkPolicy,
            string profileName,
            string applicationWorkingDirectory,
            IReadOnlyList<string> applicationDependencySvms,
            string applicationConfigurationSvm,
            string applicationStartupSvm,
            string applicationStartupCommand,
            string applicationStartupVerb,
            string applicationStartupTrigger,
            string applicationStartupDirectory,
            bool forceWriteCopyIsolation,
            IReadOnlyList<string> environmentOverrides,
            IReadOnlyList<string> sharedStorageFolderTokens,
            IReadOnlyDictionary<string, byte[]> serviceSecrets)
        {
            // Adds service secrets and forwards with the desktop member of LaunchProduct, which
            // the full overload leaves off the wire.
            return LaunchProcess(sessionId, runtimeId, applicationSourceDirectory,
                applicationEntryPoint, arguments, requestedNetworkPolicy, profileName,
                applicationWorkingDirectory, applicationDependencySvms,
                applicationConfigurationSvm, applicationStartupSvm, applicationStartupCommand,
                applicationStartupVerb, applicationStartupTrigger, applicationStartupDirectory,
                forceWriteCopyIsolation, environmentOverrides, sharedStorageFolderTokens,
                serviceSecrets, LaunchProduct.BraretroDesktop);
        }

        public LaunchResult LaunchProcess(
            Guid sessionId,
            string runtimeId,
            string applicationSourceDirectory,
            string applicationEntryPoint,
            string arguments,
            NetworkPolicy requestedNetworkPolicy,
            string profileName,
            string applicationWorkingDirectory,
            IReadOnlyList<string> applicationDependencySvms,
            string applicationConfigurationSvm,
            string applicationStartupSvm,
            string applicationStartupCommand,
            string applicationStartupVerb,
            string applicationStartupTrigger,
            string applicationStartupDirectory,
            bool forceWriteCopyIsolation,
            IReadOnlyList<string> environmentOverrides,
            IReadOnlyList<string> sharedStorageFolderTokens,
            IReadOnlyDictionary<string, byte[]> serviceSecrets,
            LaunchProduct product)
        {
            // Adds an explicit product and forwards with no credential environment.
            return LaunchProcess(sessionId, runtimeId, applicationSourceDirectory,
                applicationEntryPoint, arguments, requestedNetworkPolicy, profileName,
                applicationWorkingDirectory, applicationDependencySvms,
                applicationConfigurationSvm, applicationStartupSvm, applicationStartupCommand,
                applicationStartupVerb, applicationStartupTrigger, applicationStartupDirectory,
                forceWriteCopyIsolation, environmentOverrides, sharedStorageFolderTokens,
                serviceSecrets, product, null);
        }

        public LaunchResult LaunchProcess(
            Guid sessionId,
            string runtimeId,
            string applicationSourceDirectory,
            string applicationEntryPoint,
            string arguments,
            NetworkPolicy requestedNetworkPolicy,
            string profileName,
            string applicationWorkingDirectory,
            IReadOnlyList<string> applicationDependencySvms,
            string applicationConfigurationSvm,
            string applicationStartupSvm,
            string applicationStartupCommand,
            string applicationStartupVerb,
            string applicationStartupTrigger,
            string applicationStartupDirectory,
            bool forceWriteCopyIsolation,
            IReadOnlyList<string> environmentOverrides,
            IReadOnlyList<string> sharedStorageFolderTokens,
            IReadOnlyDictionary<string, byte[]> serviceSecrets,
            LaunchProduct product,
            IReadOnlyList<SandboxCredentialVariable> credentialEnvironment)
        {
            // Adds credential variables and forwards with no declared isolation nodes.
            return LaunchProcess(sessionId, runtimeId, applicationSourceDirectory,
                applicationEntryPoint, arguments, requestedNetworkPolicy, profileName,
                applicationWorkingDirectory, applicationDependencySvms,
                applicationConfigurationSvm, applicationStartupSvm, applicationStartupCommand,
                applicationStartupVerb, applicationStartupTrigger, applicationStartupDirectory,
                forceWriteCopyIsolation, environmentOverrides, sharedStorageFolderTokens,
                serviceSecrets, product, credentialEnvironment, null);
        }

        public LaunchResult LaunchProcess(
            Guid sessionId,
            string runtimeId,
            string applicationSourceDirectory,
            string applicationEntryPoint,
            string arguments,
            NetworkPolicy requestedNetworkPolicy,
            string profileName,
            string applicationWorkingDirectory,
            IReadOnlyList<string> applicationDependencySvms,
            string applicationConfigurationSvm,
            string applicationStartupSvm,
            string applicationStartupCommand,
            string applicationStartupVerb,
            string applicationStartupTrigger,
            string applicationStartupDirectory,
            bool forceWriteCopyIsolation,
            IReadOnlyList<string> environmentOverrides,
            IReadOnlyList<string> sharedStorageFolderTokens,
            IReadOnlyDictionary<string, byte[]> serviceSecrets,
            LaunchProduct product,
            IReadOnlyList<SandboxCredentialVariable> credentialEnvironment,
            IReadOnlyList<SandboxDeclaredIsolationNode> declaredIsolationNodes)
        {
            // Adds declared isolation nodes and forwards with no program install folder, reaching
            // the full overload.
            return LaunchProcess(sessionId, runtimeId, applicationSourceDirectory,
                applicationEntryPoint, arguments, requestedNetworkPolicy, profileName,
                applicationWorkingDirectory, applicationDependencySvms,
                applicationConfigurationSvm, applicationStartupSvm, applicationStartupCommand,
                applicationStartupVerb, applicationStartupTrigger, applicationStartupDirectory,
                forceWriteCopyIsolation, environmentOverrides, sharedStorageFolderTokens,
                serviceSecrets, product, credentialEnvironment, declaredIsolationNodes, null);
        }

        /// <summary>
        /// The full launch overload: a launch may also name a program install folder by path;
        /// null leaves the field absent from the request.
        /// </summary>
        public LaunchResult LaunchProcess(
            Guid sessionId,
            string runtimeId,
            string applicationSourceDirectory,
            string applicationEntryPoint,
            string arguments,
            NetworkPolicy requestedNetworkPolicy,
            string profileName,
            string applicationWorkingDirectory,
            IReadOnlyList<string> applicationDependencySvms,
            string applicationConfigurationSvm,
            string applicationStartupSvm,
            string applicationStartupCommand,
            string applicationStartupVerb,
            string applicationStartupTrigger,
            string applicationStartupDirectory,
            bool forceWriteCopyIsolation,
            IReadOnlyList<string> environmentOverrides,
            IReadOnlyList<string> sharedStorageFolderTokens,
            IReadOnlyDictionary<string, byte[]> serviceSecrets,
            LaunchProduct product,
            IReadOnlyList<SandboxCredentialVariable> credentialEnvironment,
            IReadOnlyList<SandboxDeclaredIsolationNode> declaredIsolationNodes,
            string programInstallFolder)
        {
            if (credentialEnvironment != null && credentialEnvironment.Count != 0)
            {
                RequireSecretStandIns();
            }

            // Guid.Empty is refused because it is never a session this client obtained from
            // CreateSession.
            if (sessionId == Guid.Empty)
            {
                throw new ArgumentException("A session ID is required.", "sessionId");
            }

            // The runtime ID is the only string argument that must be present; every other string
            // is optional.
            if (string.IsNullOrEmpty(runtimeId))
            {
                throw new ArgumentException("A runtime ID is required.", "runtimeId");
            }

            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                // Isolation is always requested as Sandboxed. ToProtocol throws
                // ArgumentOutOfRangeException for an undefined NetworkPolicy value, and because
                // this runs inside the delegate, before the frame is written, nothing reaches the
                // service in that case.
                var launch = new LaunchProcessRequest
                {
                    SessionId = ByteString.CopyFrom(sessionId.ToByteArray()),
                    RuntimeId = runtimeId,
                    RequestedIsolation = IsolationMode.Sandboxed,
                    RequestedNetworkPolicy = ToProtocol(requestedNetworkPolicy),
                };
                // Each optional string is copied only when non-empty, so an empty string and null
                // both mean the field is absent for the service.
                if (!string.IsNullOrEmpty(applicationSourceDirectory))
                {
                    launch.ApplicationSourceDirectory = applicationSourceDirectory;
                }
                if (!string.IsNullOrEmpty(applicationEntryPoint))
                {
                    launch.ApplicationEntryPoint = applicationEntryPoint;
                }
                if (!string.IsNullOrEmpty(arguments))
                {
                    launch.Arguments = arguments;
                }
                // The first overload's default "Strict" is sent as written; passing null or an
                // empty string leaves the profile for the service to choose.
                if (!string.IsNullOrEmpty(profileName))
                {
                    launch.ProfileName = profileName;
                }
                if (!string.IsNullOrEmpty(applicationWorkingDirectory))
                {
                    launch.ApplicationWorkingDirectory = applicationWorkingDirectory;
                }
                // Dependency SVM paths keep the caller's order; a null list and an empty list both
                // send none.
                if (applicationDependencySvms != null)
                {
                    foreach (string path in applicationDependencySvms)
                    {
                        launch.ApplicationDependencySvms.Add(path);
                    }
                }
                if (!string.IsNullOrEmpty(applicationConfigurationSvm))
                {
                    launch.ApplicationConfigurationSvm = applicationConfigurationSvm;
                }
                if (!string.IsNullOrEmpty(applicationStartupSvm))
                {
                    launch.ApplicationStartupSvm = applicationStartupSvm;
                }
                if (!string.IsNullOrEmpty(applicationStartupCommand))
                {
                    launch.ApplicationStartupCommand = applicationStartupCommand;
                }
                if (!string.IsNullOrEmpty(applicationStartupVerb))
                {
                    launch.ApplicationStartupVerb = applicationStartupVerb;
                }
                if (!string.IsNullOrEmpty(applicationStartupTrigger))
                {
                    launch.ApplicationStartupTrigger = applicationStartupTrigger;
                }
                if (!string.IsNullOrEmpty(applicationStartupDirectory))
                {
                    launch.ApplicationStartupDirectory = applicationStartupDirectory;
                }
                // Only true is sent; false leaves the field absent.
                if (forceWriteCopyIsolation)
                {
                    launch.ForceWriteCopyIsolation = true;
                }
                // Environment override names are copied in order.
                if (environmentOverrides != null)
                {
                    foreach (string name in environmentOverrides)
                    {
                        launch.EnvironmentOverrides.Add(name);
                    }
                }
                // Each folder token becomes its own SharedStorageMount entry, so three tokens give
                // three mounts.
                if (sharedStorageFolderTokens != null)
                {
                    foreach (string folderToken in sharedStorageFolderTokens)
                    {
                        launch.SharedStorageMounts.Add(new SharedStorageMount { FolderToken = folderToken });
                    }
                }
                if (serviceSecrets != null)
                {
                    // ByteString.CopyFrom copies each secret, so the request does not change if
                    // the caller alters its array afterwards. Entries follow the dictionary's
                    // enumeration order.
                    foreach (KeyValuePair<string, byte[]> secret in serviceSecrets)
                    {
                        launch.ServiceSecrets.Add(new ServiceSecret
                        {
                            ServiceName = secret.Key,
                            Secret = ByteString.CopyFrom(secret.Value)
                        });
                    }
                }
                // Only the sandbox product is written, as a fixed string; any other LaunchProduct
                // value, including the chain's desktop default, leaves the field absent.
                if (product == LaunchProduct.BraretroSandbox)
                {
                    launch.Product = "braretroSandbox";
                }
                if (credentialEnvironment != null)
                {
                    foreach (SandboxCredentialVariable variable in credentialEnvironment)
                    {
                        // A null placeholder is sent as an empty string, because the generated
                        // protobuf setter refuses null.
                        var wire = new CredentialVariable
                        {
                            Name = variable.Name,
                            Placeholder = variable.Placeholder ?? string.Empty
                        };
                        // "set" is omitted and any other non-null op is sent verbatim. A variable
                        // with Op "set" and one with Op null therefore look the same on the wire.
                        if (variable.Op != null && variable.Op != "set")
                        {
                            wire.Op = variable.Op;
                        }
                        // The group is only sent when given.
                        if (variable.Group != null)
                        {
                            wire.Group = variable.Group;
                        }
                        launch.CredentialEnvironment.Add(wire);
                    }
                }
                if (declaredIsolationNodes != null)
                {
                    foreach (SandboxDeclaredIsolationNode node in declaredIsolationNodes)
                    {
                        // The node's isolation value is cast numerically to the wire enum, so the
                        // public and wire enums must keep matching numbers.
                        launch.DeclaredIsolationNodes.Add(new LayerIsolationNode
                        {
                            Path = node.Path,
                            Isolation = (LayerNodeIsolation)node.Isolation
                        });
                    }
                }
                // Null or empty leaves the install folder absent, as the overload's summary
                // states.
                if (!string.IsNullOrEmpty(programInstallFolder))
                {
                    launch.ProgramInstallFolder = programInstallFolder;
                }
                // The fully built launch becomes the request body; RoundTrip sends it once this
                // delegate returns.
                request.LaunchProcess = launch;
            });
            // Process ID and effective isolation are required; network policy, policy hash and
            // credential flag are optional and handled below.
            if (response.ProcessLaunched == null ||
                !response.ProcessLaunched.HasProcessId ||
                !response.ProcessLaunched.HasEffectiveIsolation)
            {
                throw new InvalidDataException("Hardened launch response was incomplete.");
            }

            // Any effective isolation other than Sandboxed is refused, even with a process ID
            // present, so the FromProtocol call below only ever sees Sandboxed.
            if (response.ProcessLaunched.EffectiveIsolation != IsolationMode.Sandboxed)
            {
                throw new InvalidDataException("Hardened launch reported a non-Sandboxed effective isolation.");
            }

            // Session ID is echoed from the argument. A missing effective network policy becomes
            // None, and a missing hash or credential flag becomes null.
            return new LaunchResult
            {
                SessionId = sessionId,
                ProcessId = response.ProcessLaunched.ProcessId,
                EffectiveIsolation = FromProtocol(response.ProcessLaunched.EffectiveIsolation),
                EffectiveNetworkPolicy = response.ProcessLaunched.HasEffectiveNetworkPolicy
                    ? FromProtocol(response.ProcessLaunched.EffectiveNetworkPolicy)
                    : NetworkPolicy.None,
                EffectivePolicyHash = response.ProcessLaunched.HasEffectivePolicyHash
                    ? response.ProcessLaunched.EffectivePolicyHash
                    : null,
                CredentialEnvironmentApplied = response.ProcessLaunched.HasCredentialEnvironmentApplied
                    ? (bool?)response.ProcessLaunched.CredentialEnvironmentApplied
                    : null
            };
        }

        /// <summary>
        /// Maps the one isolation mode this client accepts; any other wire value throws
        /// InvalidDataException.
        /// </summary>
        private static SandboxIsolationMode FromProtocol(IsolationMode isolation)
        {
            if (isolation == IsolationMode.Sandboxed)
            {
                return SandboxIsolationMode.Sandboxed;
            }

            throw new InvalidDataException("Hardened launch reported an unknown effective isolation.");
        }

        /// <summary>
        /// Maps each defined public policy to its wire value; an undefined value, such as a cast
        /// integer, throws ArgumentOutOfRangeException.
        /// </summary>
        private static ProtocolNetworkPolicy ToProtocol(NetworkPolicy policy)
        {
            switch (policy)
            {
                case NetworkPolicy.None:
                    return ProtocolNetworkPolicy.NetworkNone;
                case NetworkPolicy.Internet:
                    return ProtocolNetworkPolicy.NetworkInternet;
                case NetworkPolicy.PrivateNetwork:
                    return ProtocolNetworkPolicy.NetworkPrivate;
                case NetworkPolicy.PolicyDefined:
                    return ProtocolNetworkPolicy.NetworkDefinedByPolicy;
                default:
                    throw new ArgumentOutOfRangeException("policy");
            }
        }

        /// <summary>
        /// Internet, PrivateNetwork and PolicyDefined are mapped explicitly. Every other wire value
        /// comes back as None.
        /// </summary>
        private static NetworkPolicy FromProtocol(ProtocolNetworkPolicy policy)
        {
            // Wire values with no public counterpart, including NetworkNone and any value added
            // later, all land in the default branch.
            switch (policy)
            {
                case ProtocolNetworkPolicy.NetworkInternet:
                    return NetworkPolicy.Internet;
                case ProtocolNetworkPolicy.NetworkPrivate:
                    return NetworkPolicy.PrivateNetwork;
                case ProtocolNetworkPolicy.NetworkDefinedByPolicy:
                    return NetworkPolicy.PolicyDefined;
                default:
                    return NetworkPolicy.None;
            }
        }

        /// <summary>
        /// Reports application liveness and exit state for a launched context.
        /// </summary>
        public SessionStatusResult QuerySession(Guid sessionId)
        {
            // Checked before connecting or sending, like the other Guid-taking methods.
            if (sessionId == Guid.Empty)
            {
                throw new ArgumentException("A session ID is required.", "sessionId");
            }

            // The session ID travels in the same 16-byte layout CreateSession read it from.
            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                request.QuerySession = new QuerySessionRequest
                {
                    SessionId = ByteString.CopyFrom(sessionId.ToByteArray())
                };
            });
            // State and process ID are required. Exit state, exit code, live process count and
            // frozen flag are optional and become null when absent.
            if (response.SessionStatus == null ||
                !response.SessionStatus.HasState ||
                !response.SessionStatus.HasProcessId)
            {
                throw new InvalidDataException("Hardened session query response was incomplete.");
            }

            // State and process ID come straight from the wire; each optional field is null rather
            // than a default, so a caller can tell "not reported" from false or 0.
            return new SessionStatusResult
            {
                SessionId = sessionId,
                State = response.SessionStatus.State,
                ProcessId = response.SessionStatus.ProcessId,
                ProcessExited = response.SessionStatus.HasProcessExited
                    ? response.SessionStatus.ProcessExited
                    : (bool?)null,
                ExitCode = response.SessionStatus.HasExitCode
                    ? response.SessionStatus.ExitCode
                    : (int?)null,
                LiveProcessCount = response.SessionStatus.HasLiveProcessCount
                    ? response.SessionStatus.LiveProcessCount
                    : (uint?)null,
                Frozen = response.SessionStatus.HasFrozen ? response.SessionStatus.Frozen : (bool?)null
            };
        }

        /// <summary>
        /// Reports the by-context view of an exact logical isolated application context,
        /// including its recorded directories.
        /// </summary>
        public IsolationContextStatus QueryIsolationContext(string isolationContextId)
        {
            // Forwards with no scope, which queries the unscoped context of this ID.
            return QueryIsolationContext(isolationContextId, null);
        }

        /// <summary>
        /// As the single-argument query, scoped to the named sandbox.
        /// </summary>
        public IsolationContextStatus QueryIsolationContext(string isolationContextId, string scopeSandboxId)
        {
            // Validation precedes the scope check so a bad ID costs no round trip.
            if (string.IsNullOrEmpty(isolationContextId))
            {
                throw new ArgumentException("An isolation context ID is required.", "isolationContextId");
            }

            // May add one GetCapabilities round trip for a scoped query and refuses unsupported
            // scopes before sending.
            RequireScopedContextsIf(scopeSandboxId);

            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                var query = new QueryIsolationContextRequest
                {
                    IsolationContextId = isolationContextId,
                };
                if (!string.IsNullOrEmpty(scopeSandboxId))
                {
                    query.ScopeSandboxId = scopeSandboxId;
                }
                request.QueryIsolationContext = query;
            });
            // Only the live-session flag is required; in the generated code its presence test is
            // named HasHasLiveSession.
            if (response.IsolationContextStatus == null ||
                !response.IsolationContextStatus.HasHasLiveSession)
            {
                throw new InvalidDataException("Hardened isolation-context query response was incomplete.");
            }

            // Working copy for building the status and the optional session below.
            QueryIsolationContextResponse wire = response.IsolationContextStatus;
            // Sandbox directory and incarnation are null when absent.
            var status = new IsolationContextStatus
            {
                HasLiveSession = wire.HasLiveSession,
                VmSandboxDirectory = wire.HasVmSandboxDirectory
                    ? wire.VmSandboxDirectory
                    : null,
                IsolationContextIncarnation = wire.HasIsolationContextIncarnation ? wire.IsolationContextIncarnation : null,
            };

            // A session sub-record is built only when a 16-byte session ID is present; any other
            // length leaves Session null rather than failing the whole query. Inside it, missing
            // state and process ID default to 0.
            if (wire.HasSessionId && wire.SessionId.Length == 16)
            {
                status.Session = new SessionStatusResult
                {
                    SessionId = new Guid(wire.SessionId.ToByteArray()),
                    State = wire.HasState ? wire.State : 0u,
                    ProcessId = wire.HasProcessId ? wire.ProcessId : 0u,
                    ProcessExited = wire.HasProcessExited ? wire.ProcessExited : (bool?)null,
                    ExitCode = wire.HasExitCode ? (int?)wire.ExitCode : null,
                    LiveProcessCount = wire.HasLiveProcessCount ? (uint?)wire.LiveProcessCount : null,
                };
            }

            return status;
        }

        /// <summary>
        /// Requests closure of a session.
        /// </summary>
        public SessionStatusResult TerminateSession(Guid sessionId)
        {
            // Guid.Empty is refused before connecting.
            if (sessionId == Guid.Empty)
            {
                throw new ArgumentException("A session ID is required.", "sessionId");
            }

            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                request.TerminateSession = new TerminateSessionRequest
                {
                    SessionId = ByteString.CopyFrom(sessionId.ToByteArray())
                };
            });
            // Only the resulting state is required.
            if (response.SessionTerminated == null || !response.SessionTerminated.HasState)
            {
                throw new InvalidDataException("Hardened session termination response was incomplete.");
            }

            // The termination response carries no process ID, so 0 is reported.
            return new SessionStatusResult
            {
                SessionId = sessionId,
                State = response.SessionTerminated.State,
                ProcessId = 0
            };
        }

        /// <summary>
        /// Destroys an isolation context.
        /// </summary>
        public void DestroyIsolationContext(string isolationContextId)
        {
            // Forwards with no scope, which destroys the unscoped context of this ID.
            DestroyIsolationContext(isolationContextId, null);
        }

        /// <summary>
        /// Resets a context's storage in place and returns the superseding incarnation.
        /// </summary>
        public string ResetIsolationContextStorage(
            string isolationContextId,
            string scopeSandboxId = null,
            string expectedIncarnation = null)
        {
            // Validation runs before the scope check so a missing ID costs no round trip.
            if (string.IsNullOrEmpty(isolationContextId))
            {
                throw new ArgumentException("An isolation context ID is required.", "isolationContextId");
            }

            // A scoped reset is refused before sending when the service does not support scopes.
            RequireScopedContextsIf(scopeSandboxId);

            var response = RoundTrip(delegate(ControlRequest request)
            {
                ResetIsolationContextStorageRequest reset = new ResetIsolationContextStorageRequest
                {
                    IsolationContextId = isolationContextId,
                };
                if (!string.IsNullOrEmpty(scopeSandboxId))
                {
                    reset.ScopeSandboxId = scopeSandboxId;
                }

                // When given, the expected incarnation goes along with the reset; when absent, the
                // request carries none.
                if (!string.IsNullOrEmpty(expectedIncarnation))
                {
                    reset.ExpectedIncarnation = expectedIncarnation;
                }

                request.ResetIsolationContextStorage = reset;
            });
            // The new incarnation is required because it is the method's whole result.
            if (response.IsolationContextStorageReset == null ||
                !response.IsolationContextStorageReset.HasIsolationContextIncarnation)
            {
                throw new InvalidDataException("Storage reset response was incomplete.");
            }

            // Returned to the caller, who can pass it as the expected incarnation of the next
            // guarded operation.
            return response.IsolationContextStorageReset.IsolationContextIncarnation;
        }

        public void DestroyIsolationContext(string isolationContextId, string scopeSandboxId)
        {
            // Shares the reset method's order: ID check, scope gate, then the request.
            if (string.IsNullOrEmpty(isolationContextId))
            {
                throw new ArgumentException("An isolation context ID is required.", "isolationContextId");
            }

            // May cost one GetCapabilities round trip for the first scoped call.
            RequireScopedContextsIf(scopeSandboxId);

            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                var destroy = new DestroyIsolationContextRequest
                {
                    IsolationContextId = isolationContextId,
                };
                if (!string.IsNullOrEmpty(scopeSandboxId))
                {
                    destroy.ScopeSandboxId = scopeSandboxId;
                }
                request.DestroyIsolationContext = destroy;
            });
            // Only the presence of the destroyed payload is checked; it carries nothing this
            // method returns.
            if (response.IsolationContextDestroyed == null)
            {
                throw new InvalidDataException("Hardened isolation-context destruction response was incomplete.");
            }
        }

        /// <summary>
        /// Seeds an isolation context's sandbox content from a source directory.
        /// </summary>
        public SandboxContentOperationResult SeedIsolationContextSandbox(
            string isolationContextId,
            string parentIsolationContextId,
            string sourceDirectory,
            string expectedSourceManifestHash,
            string expectedParentIncarnation,
            string operationId)
        {
            // Forwards with no scope, which targets the unscoped context of this ID.
            return SeedIsolationContextSandbox(
                isolationContextId,
                parentIsolationContextId,
                sourceDirectory,
                expectedSourceManifestHash,
                expectedParentIncarnation,
                operationId,
                null);
        }

        /// <summary>
        /// As the six-argument overload, with the context's directory scope bound in the same
        /// request.
        /// </summary>
        public SandboxContentOperationResult SeedIsolationContextSandbox(
            string isolationContextId,
            string parentIsolationContextId,
            string sourceDirectory,
            string expectedSourceManifestHash,
            string expectedParentIncarnation,
            string operationId,
            string scopeSandboxId)
        {
            // All argument checks run before any round trip, including the capability query a
            // scope may need.
            if (string.IsNullOrEmpty(isolationContextId))
            {
                throw new ArgumentException("An isolation context ID is required.", "isolationContextId");
            }

            if (string.IsNullOrEmpty(parentIsolationContextId))
            {
                throw new ArgumentException("A parent isolation context ID is required.", "parentIsolationContextId");
            }

            if (string.IsNullOrEmpty(sourceDirectory))
            {
                throw new ArgumentException("A source directory is required.", "sourceDirectory");
            }

            // Guards come before the scope gate, so a malformed operation ID fails without
            // contacting the service.
            RequireGuards(expectedSourceManifestHash, expectedParentIncarnation, operationId);
            RequireScopedContextsIf(scopeSandboxId);

            // All guard values are sent as given; they have already passed RequireGuards, so none
            // is empty.
            SeedIsolationContextSandboxResponse seeded = RoundTrip(delegate(ControlRequest request)
            {
                var seedRequest = new SeedIsolationContextSandboxRequest
                {
                    IsolationContextId = isolationContextId,
                    ParentIsolationContextId = parentIsolationContextId,
                    SourceDirectory = sourceDirectory,
                    ExpectedSourceManifestHash = expectedSourceManifestHash,
                    ExpectedParentIncarnation = expectedParentIncarnation,
                    OperationId = operationId,
                };
                // The scope is sent only when present, after RequireScopedContextsIf has confirmed
                // the service understands it.
                if (!string.IsNullOrEmpty(scopeSandboxId))
                {
                    seedRequest.ScopeSandboxId = scopeSandboxId;
                }
                request.SeedIsolationContextSandbox = seedRequest;
            }).IsolationContextSandboxSeeded;
            // The resulting manifest hash is required; the operation ID and incarnation are
            // optional.
            if (seeded == null || !seeded.HasManifestHash)
            {
                throw new InvalidDataException("Sandbox seed response was incomplete.");
            }

            // Missing operation ID or incarnation become null rather than empty strings.
            return new SandboxContentOperationResult
            {
                ManifestHash = seeded.ManifestHash,
                OperationId = seeded.HasOperationId ? seeded.OperationId : null,
                IsolationContextIncarnation = seeded.HasIsolationContextIncarnation
                    ? seeded.IsolationContextIncarnation
                    : null,
            };
        }

        /// <summary>
        /// Shared by seed and replace. Both hashes must be non-empty, and the operation ID must
        /// parse with Guid.TryParseExact in "D" format: 32 hex digits in 8-4-4-4-12 hyphenated
        /// groups, so a braced or unhyphenated form is refused.
        /// </summary>
        private static void RequireGuards(
            string expectedSourceManifestHash,
            string expectedIncarnation,
            string operationId)
        {
            // Checked first, so a call missing several guards reports the source manifest hash.
            if (string.IsNullOrEmpty(expectedSourceManifestHash))
            {
                throw new ArgumentException("An expected source manifest hash is required by the guarded content contract.", "expectedSourceManifestHash");
            }

            // The incarnation argument is named by the replace caller but comes from the seed
            // caller's parent incarnation.
            if (string.IsNullOrEmpty(expectedIncarnation))
            {
                throw new ArgumentException("An expected incarnation is required by the guarded content contract.", "expectedIncarnation");
            }

            // The parsed value is not used; only the success of the parse matters.
            Guid parsed;
            // A 36-character form such as eight hex digits, then groups of four, four, four and
            // twelve, passes; the same digits in braces or without hyphens fail.
            if (string.IsNullOrEmpty(operationId) || !Guid.TryParseExact(operationId, "D", out parsed))
            {
                throw new ArgumentException("An operation id must be a canonical UUID string.", "operationId");
            }
        }

        /// <summary>
        /// Forwards with no scope, which targets the unscoped context of this ID.
        /// </summary>
        public SandboxContentOperationResult ReplaceIsolationContextSandbox(
            string isolationContextId,
            string sourceDirectory,
            string expectedManifestHash,
            string expectedSourceManifestHash,
            string expectedIncarnation,
            string operationId)
        {
            return ReplaceIsolationContextSandbox(
                isolationContextId,
                sourceDirectory,
                expectedManifestHash,
                expectedSourceManifestHash,
                expectedIncarnation,
                operationId,
                null);
        }

        /// <summary>
        /// As the six-argument overload, with the context's directory scope bound in the same
        /// request.
        /// </summary>
        public SandboxContentOperationResult ReplaceIsolationContextSandbox(
            string isolationContextId,
            string sourceDirectory,
            string expectedManifestHash,
            string expectedSourceManifestHash,
            string expectedIncarnation,
            string operationId,
            string scopeSandboxId)
        {
            // Replace needs the context, a source directory and, unlike seed, the manifest hash
            // the caller expects to be replacing.
            if (string.IsNullOrEmpty(isolationContextId))
            {
                throw new ArgumentException("An isolation context ID is required.", "isolationContextId");
            }

            if (string.IsNullOrEmpty(sourceDirectory))
            {
                throw new ArgumentException("A source directory is required.", "sourceDirectory");
            }

            // This is the target's expected manifest hash, separate from the source manifest hash
            // checked in RequireGuards.
            if (string.IsNullOrEmpty(expectedManifestHash))
            {
                throw new ArgumentException("An expected manifest hash is required.", "expectedManifestHash");
            }

            // Guards first, then the scope gate, so invalid arguments never cost a capability
            // round trip.
            RequireGuards(expectedSourceManifestHash, expectedIncarnation, operationId);
            RequireScopedContextsIf(scopeSandboxId);

            // Every guard is sent as given.
            ReplaceIsolationContextSandboxResponse replaced = RoundTrip(delegate(ControlRequest request)
            {
                var replaceRequest = new ReplaceIsolationContextSandboxRequest
                {
                    IsolationContextId = isolationContextId,
                    SourceDirectory = sourceDirectory,
                    ExpectedManifestHash = expectedManifestHash,
                    ExpectedSourceManifestHash = expectedSourceManifestHash,
                    ExpectedIncarnation = expectedIncarnation,
                    OperationId = operationId,
                };
                // The scope is attached only when present.
                if (!string.IsNullOrEmpty(scopeSandboxId))
                {
                    replaceRequest.ScopeSandboxId = scopeSandboxId;
                }
                request.ReplaceIsolationContextSandbox = replaceRequest;
            }).IsolationContextSandboxReplaced;
            // Same result rule as seed: the manifest hash is required.
            if (replaced == null || !replaced.HasManifestHash)
            {
                throw new InvalidDataException("Sandbox replace response was incomplete.");
            }

            // Optional operation ID and incarnation become null when absent.
            return new SandboxContentOperationResult
            {
                ManifestHash = replaced.ManifestHash,
                OperationId = replaced.HasOperationId ? replaced.OperationId : null,
                IsolationContextIncarnation = replaced.HasIsolationContextIncarnation
                    ? replaced.IsolationContextIncarnation
                    : null,
            };
        }

        /// <summary>
        /// Looks up one content operation's receipt through the recovery-status request, filtered
        /// by context and operation ID.
        /// </summary>
        public SandboxContentOperationReceipt QuerySandboxContentOperation(string isolationContextId, string operationId)
        {
            // Unlike seed and replace, the operation ID only has to be non-empty here; its format
            // is not checked.
            if (string.IsNullOrEmpty(isolationContextId))
            {
                throw new ArgumentException("An isolation context ID is required.", "isolationContextId");
            }

            if (string.IsNullOrEmpty(operationId))
            {
                throw new ArgumentException("An operation id is required.", "operationId");
            }

            // Only the recovery-status payload is required below; the gate flag that
            // QueryRecoveryStatus insists on is not checked.
            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                request.QueryRecoveryStatus = new QueryRecoveryStatusRequest
                {
                    IsolationContextId = isolationContextId,
                    SandboxContentOperationId = operationId
                };
            });
            // A missing recovery payload means the service answered a different request kind.
            if (response.RecoveryStatus == null)
            {
                throw new InvalidDataException("Recovery status response was incomplete.");
            }

            // Returns the first receipt in the list and ignores any further ones.
            foreach (global::PelvaZa.SandboxControl.Protocol.SandboxContentOperationReceipt receipt in response.RecoveryStatus.SandboxContentOperations)
            {
                // The manifest hash is null when the receipt has none.
                return new SandboxContentOperationReceipt
                {
                    OperationId = receipt.OperationId,
                    OperationKind = receipt.OperationKind,
                    IsolationContextIncarnation = receipt.IsolationContextIncarnation,
                    Status = receipt.Status,
                    ManifestHash = receipt.HasManifestHash ? receipt.ManifestHash : null
                };
            }

            // An empty receipt list yields null rather than an exception.
            return null;
        }

        /// <summary>
        /// Service-mediated sandbox resource grant: the caller supplies only the isolation context
        /// ID, a source directory, and the rights; the service returns the grant it owns.
        /// </summary>
        public ResourceGrant CreateResourceGrant(string isolationContextId, string sourceDirectory, ResourceGrantRights rights, string expectedIncarnation = null)
        {
            // The context and source directory are required; the incarnation guard is optional.
            if (string.IsNullOrEmpty(isolationContextId))
            {
                throw new ArgumentException("An isolation context ID is required.", "isolationContextId");
            }

            if (string.IsNullOrEmpty(sourceDirectory))
            {
                throw new ArgumentException("A source directory is required.", "sourceDirectory");
            }

            // ToProtocol throws ArgumentOutOfRangeException for rights other than ReadOnly or
            // ReadWrite, inside the delegate and so before anything is sent.
            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                CreateResourceGrantRequest grantRequest = new CreateResourceGrantRequest
                {
                    IsolationContextId = isolationContextId,
                    SourceDirectory = sourceDirectory,
                    Rights = ToProtocol(rights),
                };
                // Omitted when null or empty.
                if (!string.IsNullOrEmpty(expectedIncarnation))
                {
                    grantRequest.ExpectedIncarnation = expectedIncarnation;
                }
                request.CreateResourceGrant = grantRequest;
            });
            // The grant and the already-existed flag are both required; the flag tells a new grant
            // from one the service already held.
            if (response.ResourceGrantCreated == null ||
                response.ResourceGrantCreated.Grant == null ||
                !response.ResourceGrantCreated.HasAlreadyExisted)
            {
                throw new InvalidDataException("Resource grant creation response was incomplete.");
            }

            // FromProtocol validates the descriptor and throws on missing fields or unknown
            // rights.
            ResourceGrant grant = FromProtocol(response.ResourceGrantCreated.Grant);
            // AlreadyExisted is not part of the descriptor, so it is set here from the response.
            grant.AlreadyExisted = response.ResourceGrantCreated.AlreadyExisted;
            return grant;
        }

        /// <summary>
        /// Lists the service's resource grants, optionally filtered by isolation context ID and
        /// resource ID.
        /// </summary>
        public ResourceGrantList ListResourceGrants(
            string isolationContextId = null,
            string resourceId = null,
            int maxResults = 0)
        {
            // Forwards with no scope, which lists unscoped grants.
            return ListResourceGrants(isolationContextId, resourceId, maxResults, null);
        }

        /// <summary>
        /// As the three-argument overload, listed within the named directory scope.
        /// </summary>
        public ResourceGrantList ListResourceGrants(
            string isolationContextId,
            string resourceId,
            int maxResults,
            string scopeSandboxId)
        {
            // Only the scope is checked up front; every filter may be absent.
            RequireScopedContextsIf(scopeSandboxId);

            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                ListResourceGrantsRequest listRequest = new ListResourceGrantsRequest();
                // Each filter is sent only when non-empty, so calling with all defaults asks for
                // every grant.
                if (!string.IsNullOrEmpty(isolationContextId))
                {
                    listRequest.IsolationContextId = isolationContextId;
                }
                if (!string.IsNullOrEmpty(scopeSandboxId))
                {
                    listRequest.ScopeSandboxId = scopeSandboxId;
                }
                if (!string.IsNullOrEmpty(resourceId))
                {
                    listRequest.ResourceId = resourceId;
                }
                // Zero or negative sends no limit: maxResults 0 leaves the field absent, while 50
                // sends 50.
                if (maxResults > 0)
                {
                    listRequest.MaxResults = (uint)maxResults;
                }
                request.ListResourceGrants = listRequest;
            });
            // The truncated flag is required so a caller can tell a full listing from a cut-off
            // one.
            if (response.ResourceGrantsListed == null || !response.ResourceGrantsListed.HasTruncated)
            {
                throw new InvalidDataException("Resource grant list response was incomplete.");
            }

            ResourceGrantList result = new ResourceGrantList
            {
                Truncated = response.ResourceGrantsListed.Truncated,
            };
            // Each descriptor goes through FromProtocol, so one incomplete grant fails the whole
            // listing rather than being skipped.
            foreach (ResourceGrantDescriptor wire in response.ResourceGrantsListed.Grants)
            {
                result.Grants.Add(FromProtocol(wire));
            }

            return result;
        }

        /// <summary>
        /// Revokes a service-owned grant and reports whether it was removed; an unknown grant
        /// answers false.
        /// </summary>
        public bool RevokeResourceGrant(string grantId, long expectedVersion = 0)
        {
            // The grant ID is required; the version guard is optional.
            if (string.IsNullOrEmpty(grantId))
            {
                throw new ArgumentException("A grant ID is required.", "grantId");
            }

            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                RevokeResourceGrantRequest revoke = new RevokeResourceGrantRequest { GrantId = grantId };
                // 0 means no version guard and is left off the wire; any other value, including a
                // negative one, is sent.
                if (expectedVersion != 0)
                {
                    revoke.ExpectedVersion = expectedVersion;
                }
                request.RevokeResourceGrant = revoke;
            });
            // The removed flag is required; per the summary, an unknown grant comes back as false,
            // not as an error.
            if (response.ResourceGrantRevoked == null || !response.ResourceGrantRevoked.HasRemoved)
            {
                throw new InvalidDataException("Resource grant revocation response was incomplete.");
            }

            return response.ResourceGrantRevoked.Removed;
        }

        /// <summary>
        /// Establishes a new sandbox. Repeating a create request with the same request identifier
        /// returns the established result instead of creating a second item.
        /// </summary>
        public CataloguedSandboxInfo CreateSandbox(string requestId, string displayName)
        {
            // Forwards with sandboxing left unset, so the field stays off the wire.
            return CreateSandbox(requestId, displayName, null);
        }

        /// <summary>
        /// As <see cref="CreateSandbox(string, string)"/>, optionally setting sandboxing; an absent
        /// <paramref name="sandboxing"/> leaves the field out of the request.
        /// </summary>
        public CataloguedSandboxInfo CreateSandbox(string requestId, string displayName, bool? sandboxing)
        {
            // Both the request ID and display name must be non-empty.
            if (string.IsNullOrEmpty(requestId))
            {
                throw new ArgumentException("A create request ID is required.", "requestId");
            }

            if (string.IsNullOrEmpty(displayName))
            {
                throw new ArgumentException("A display name is required.", "displayName");
            }

            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                var create = new CreateCataloguedWorkspaceRequest
                {
                    RequestId = requestId,
                    DisplayName = displayName,
                };
                // Only a non-null value is sent, so null, false and true are three different
                // requests.
                if (sandboxing.HasValue)
                {
                    create.Sandboxing = sandboxing.Value;
                }
                request.CreateCataloguedWorkspace = create;
            });
            // Only the payload's presence is checked here; Describe checks the summary inside it.
            if (response.CataloguedWorkspaceCreated == null)
            {
                throw new InvalidDataException("Sandbox creation response was incomplete.");
            }

            // Describe throws if the summary lacks ID, name or revision.
            return Describe(response.CataloguedWorkspaceCreated.Sandbox);
        }

        /// <summary>
        /// Informational inventory of the sandbox's shared restricted-storage folders and their
        /// tokens.
        /// </summary>
        public SandboxSharedStorageInfo QuerySandboxSharedStorage(string sandboxId)
        {
            // The sandbox ID is required.
            if (string.IsNullOrEmpty(sandboxId))
            {
                throw new ArgumentException("A sandbox ID is required.", "sandboxId");
            }

            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                request.QuerySandboxSharedStorage = new QuerySandboxSharedStorageRequest
                {
                    SandboxId = sandboxId
                };
            });
            // The owner-readable path is optional; the token list may be empty.
            if (response.SandboxSharedStorage == null)
            {
                throw new InvalidDataException("Sandbox shared storage response was incomplete.");
            }

            // The path becomes null when absent.
            var info = new SandboxSharedStorageInfo
            {
                OwnerReadablePath = response.SandboxSharedStorage.HasOwnerReadablePath
                    ? response.SandboxSharedStorage.OwnerReadablePath : null
            };
            // Tokens keep the service's order.
            info.FolderTokens.AddRange(response.SandboxSharedStorage.FolderTokens);
            return info;
        }

        /// <summary>
        /// Informational inventory of the sandboxes the service establishes.
        /// </summary>
        public List<CataloguedSandboxInfo> ListSandboxes()
        {
            // An empty list request.
            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                request.ListCataloguedWorkspaces = new ListCataloguedWorkspacesRequest();
            });
            // Only the payload's presence is checked.
            if (response.CataloguedWorkspacesListed == null)
            {
                throw new InvalidDataException("Sandbox list response was incomplete.");
            }

            List<CataloguedSandboxInfo> result = new List<CataloguedSandboxInfo>();
            // Each summary goes through Describe, so one incomplete entry fails the whole list.
            foreach (CataloguedWorkspaceSummary summary in response.CataloguedWorkspacesListed.Sandboxes)
            {
                result.Add(Describe(summary));
            }

            return result;
        }

        /// <summary>
        /// Changes the display name without changing the stable sandbox identity. The expected
        /// revision is sent with the request.
        /// </summary>
        public CataloguedSandboxInfo RenameSandbox(string sandboxId, string displayName, ulong expectedRevision)
        {
            // Both arguments must be non-empty.
            if (string.IsNullOrEmpty(sandboxId))
            {
                throw new ArgumentException("A sandbox ID is required.", "sandboxId");
            }

            if (string.IsNullOrEmpty(displayName))
            {
                throw new ArgumentException("A display name is required.", "displayName");
            }

            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                // ExpectedRevision is always sent, including 0.
                request.RenameCataloguedWorkspace = new RenameCataloguedWorkspaceRequest
                {
                    SandboxId = sandboxId,
                    DisplayName = displayName,
                    ExpectedRevision = expectedRevision
                };
            });
            // The renamed sandbox summary is validated by Describe.
            if (response.CataloguedWorkspaceRenamed == null)
            {
                throw new InvalidDataException("Sandbox rename response was incomplete.");
            }

            return Describe(response.CataloguedWorkspaceRenamed.Sandbox);
        }

        /// <summary>
        /// Removes an empty sandbox from the catalogue and checks that the service confirmed the
        /// requested one.
        /// </summary>
        public void RemoveEmptySandbox(string sandboxId, ulong expectedRevision)
        {
            // The sandbox ID is required.
            if (string.IsNullOrEmpty(sandboxId))
            {
                throw new ArgumentException("A sandbox ID is required.", "sandboxId");
            }

            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                request.RemoveEmptyCataloguedWorkspace = new RemoveEmptyCataloguedWorkspaceRequest
                {
                    SandboxId = sandboxId,
                    ExpectedRevision = expectedRevision
                };
            });
            // The removal only counts as confirmed when the response names the same sandbox ID,
            // compared ordinally and so case-sensitively.
            if (response.CataloguedWorkspaceRemoved == null ||
                !response.CataloguedWorkspaceRemoved.HasRemovedSandboxId ||
                !string.Equals(
                    response.CataloguedWorkspaceRemoved.RemovedSandboxId,
                    sandboxId,
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException("Sandbox removal response did not confirm the requested sandbox.");
            }
        }

        /// <summary>
        /// Establishes a pending launch reservation for an executable in a sandbox.
        /// </summary>
        public SandboxLaunchBinding PrepareSandboxLaunch(string requestId, string sandboxId, string executablePath)
        {
            // Forwards with no profile.
            return PrepareSandboxLaunch(requestId, sandboxId, executablePath, null);
        }

        public SandboxLaunchBinding PrepareSandboxLaunch(string requestId, string sandboxId, string executablePath, string profileId)
        {
            // Forwards with no instance, which means the first instance.
            return PrepareSandboxLaunch(requestId, sandboxId, executablePath, profileId, null);
        }

        public SandboxLaunchBinding PrepareSandboxLaunch(
            string requestId,
            string sandboxId,
            string executablePath,
            string profileId,
            string instance)
        {
            // Forwards with no hub person.
            return PrepareSandboxLaunch(requestId, sandboxId, executablePath, profileId, instance, null, null);
        }

        /// <summary>
        /// As the five-argument overload, optionally claiming a hub person. Both arguments must be
        /// present together or neither, and a claim requires a service that supports secret
        /// stand-ins.
        /// </summary>
        public SandboxLaunchBinding PrepareSandboxLaunch(
            string requestId,
            string sandboxId,
            string executablePath,
            string profileId,
            string instance,
            string hubPersonId,
            string hubPersonServer)
        {
            // Exactly one of the pair being null is refused: an ID without a server, or a server
            // without an ID.
            if ((hubPersonId == null) != (hubPersonServer == null))
            {
                throw new ArgumentException("A hub person needs both an id and a server.", "hubPersonId");
            }

            if (hubPersonId != null)
            {
                RequireSecretStandIns();
            }

            // Instance "1" is treated as no instance, so asking for the first instance explicitly
            // needs no capability check and sends no instance field.
            if (instance == "1")
            {
                instance = null;
            }

            // Any other non-null instance, including an empty string, needs the launch-instances
            // capability.
            if (instance != null)
            {
                // The first such request fills the cache with one GetCapabilities round trip.
                if (_launchInstancesSupported == null)
                {
                    _launchInstancesSupported = GetCapabilities().SandboxLaunchInstancesSupported;
                }

                // Refused before sending when the cached answer is false or absent.
                if (_launchInstancesSupported != true)
                {
                    throw new NotSupportedException(
                        "The sandbox service does not support application instances " +
                        "(sandbox_launch_instances_supported=false); the request was not sent, because " +
                        "an older service would open the application's first instance instead.");
                }
            }

            // These argument checks come after the capability checks, so a call with an empty
            // request ID can still cost capability round trips first.
            if (string.IsNullOrEmpty(requestId))
            {
                throw new ArgumentException("A launch request ID is required.", "requestId");
            }

            if (string.IsNullOrEmpty(sandboxId))
            {
                throw new ArgumentException("A sandbox ID is required.", "sandboxId");
            }

            if (string.IsNullOrEmpty(executablePath))
            {
                throw new ArgumentException("An executable path is required.", "executablePath");
            }

            // The request ID, sandbox ID and executable path are always sent; profile, instance
            // and hub person only when present.
            PrepareSandboxLaunchResponse prepared = RoundTrip(delegate(ControlRequest request)
            {
                var prepare = new PrepareSandboxLaunchRequest
                {
                    RequestId = requestId,
                    SandboxId = sandboxId,
                    ExecutablePath = executablePath,
                };
                // An empty profile ID is left off.
                if (!string.IsNullOrEmpty(profileId))
                {
                    prepare.ProfileId = profileId;
                }

                // By this point instance is either null, and omitted, or a value the service has
                // confirmed it supports.
                if (instance != null)
                {
                    prepare.Instance = instance;
                }

                // Both parts are known to be non-null here because of the pairing check above.
                if (hubPersonId != null)
                {
                    prepare.HubPerson = new HubPerson
                    {
                        Id = hubPersonId,
                        Server = hubPersonServer,
                    };
                }
                request.PrepareSandboxLaunch = prepare;
            }).SandboxLaunchPrepared;
            // All five fields are required, including the support flag checked next.
            if (prepared == null ||
                !prepared.HasIsolatedLaunchSupported ||
                !prepared.HasReservationId ||
                !prepared.HasSandboxId ||
                !prepared.HasContextId ||
                !prepared.HasSessionId)
            {
                throw new InvalidDataException("Sandbox launch preparation response was incomplete.");
            }

            // A complete response that reports isolated launch as unsupported is turned into
            // NotSupportedException rather than returned.
            if (!prepared.IsolatedLaunchSupported)
            {
                throw new NotSupportedException(
                    "This installation does not support launching applications into a sandbox.");
            }

            // An absent instance in the response is reported as 1, matching the normalization of
            // "1" to null above.
            return new SandboxLaunchBinding
            {
                ReservationId = prepared.ReservationId,
                SandboxId = prepared.SandboxId,
                ContextId = prepared.ContextId,
                SessionId = prepared.SessionId,
                Instance = prepared.HasInstance ? (int)prepared.Instance : 1,
            };
        }

        /// <summary>
        /// Secret stand-ins are refused toward a service that does not report supporting them.
        /// </summary>
        private void RequireSecretStandIns()
        {
            // The first call fills the cache with one GetCapabilities round trip; later calls
            // reuse it for the life of this client.
            if (_secretStandInsSupported == null)
            {
                _secretStandInsSupported = GetCapabilities().SecretStandInsSupported;
            }

            // Both false and an absent answer are refused, before the calling method builds its
            // request.
            if (_secretStandInsSupported != true)
            {
                throw new NotSupportedException(
                    "The sandbox service does not support Braretro Secrets stand-ins " +
                    "(secret_stand_ins_supported=false); the request was not sent.");
            }
        }

        /// <summary>
        /// Releases a launch reservation.
        /// </summary>
        public void CancelSandboxLaunch(string reservationId)
        {
            // The reservation ID is required.
            if (string.IsNullOrEmpty(reservationId))
            {
                throw new ArgumentException("A reservation ID is required.", "reservationId");
            }

            // The response body is not inspected; only the errors RoundTrip raises, such as a
            // ControlException, reach the caller.
            RoundTrip(delegate(ControlRequest request)
            {
                request.CancelSandboxLaunch = new CancelSandboxLaunchRequest { ReservationId = reservationId };
            });
        }

        /// <summary>
        /// Converts a wire sandbox summary. ID, name and revision are required; a null summary is
        /// refused the same way, which is why callers can pass a response's Sandbox field straight
        /// in.
        /// </summary>
        private static CataloguedSandboxInfo Describe(CataloguedWorkspaceSummary summary)
        {
            if (summary == null ||
                !summary.HasSandboxId ||
                !summary.HasDisplayName ||
                !summary.HasRevision)
            {
                throw new InvalidDataException("A sandbox summary was incomplete.");
            }

            // Counts are cast from the wire to int. Color and sandboxing are null when absent, and
            // ServerRef is null unless the summary carries one.
            return new CataloguedSandboxInfo
            {
                SandboxId = summary.SandboxId,
                DisplayName = summary.DisplayName,
                Color = summary.HasColor ? summary.Color : null,
                Revision = summary.Revision,
                AssociatedContextCount = (int)summary.AssociatedContextCount,
                Sandboxing = summary.HasSandboxing ? (bool?)summary.Sandboxing : null,
                UnappliedChangeCount = (int)summary.UnappliedChangeCount,
                ServerRef = summary.ServerRef == null
                    ? null
                    : new SandboxServerReference(
                        summary.ServerRef.Authority,
                        summary.ServerRef.WorkspaceId,
                        summary.ServerRef.SandboxId,
                        summary.ServerRef.Revision)
            };
        }

        /// <summary>
        /// Asks the service which client device it serves.
        /// </summary>
        public string GetDevice()
        {
            // An empty request; the device ID is the whole answer.
            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                request.GetDevice = new GetDeviceRequest();
            });
            // The device ID must be present.
            if (response.Device == null || !response.Device.HasClientDeviceId)
            {
                throw new InvalidDataException("Device response was incomplete.");
            }

            return response.Device.ClientDeviceId;
        }

        /// <summary>
        /// Sets the sandbox's server reference.
        /// </summary>
        public CataloguedSandboxInfo SetSandboxServerRef(string sandboxId, ulong expectedRevision, SandboxServerReference serverRef)
        {
            // Both the sandbox ID and the reference object are required.
            if (string.IsNullOrEmpty(sandboxId))
            {
                throw new ArgumentException("A sandbox ID is required.", "sandboxId");
            }

            if (serverRef == null)
            {
                throw new ArgumentNullException("serverRef");
            }

            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                // Null fields of the reference are sent as empty strings because the generated
                // protobuf setters refuse null.
                request.SetServerRef = new SetSandboxServerRefRequest
                {
                    SandboxId = sandboxId,
                    ExpectedRevision = expectedRevision,
                    ServerRef = new SandboxServerRef
                    {
                        Authority = serverRef.Authority ?? string.Empty,
                        WorkspaceId = serverRef.WorkspaceId ?? string.Empty,
                        SandboxId = serverRef.SandboxId ?? string.Empty,
                        Revision = serverRef.Revision,
                    },
                };
            });
            // The updated summary is validated by Describe.
            if (response.ServerRefSet == null)
            {
                throw new InvalidDataException("Server reference response was incomplete.");
            }

            return Describe(response.ServerRefSet.Sandbox);
        }

        /// <summary>
        /// A server reference's sandbox roots with the display paths the service reports.
        /// </summary>
        public List<SandboxRootInfo> ListSandboxRoots(string authority, string workspaceId)
        {
            // WorkspaceReference throws ArgumentException for an empty authority or workspace ID;
            // it runs inside the delegate, after RoundTrip has connected but before the request
            // count rises or anything is written.
            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                request.ListRoots = new ListSandboxRootsRequest { WorkspaceRef = WorkspaceReference(authority, workspaceId) };
            });
            // The roots list may be empty; only the payload's presence is checked.
            if (response.RootsListed == null)
            {
                throw new InvalidDataException("Root list response was incomplete.");
            }

            var result = new List<SandboxRootInfo>();
            // Each root goes through DescribeRoot, so one incomplete root fails the whole listing.
            foreach (global::PelvaZa.SandboxControl.Protocol.SandboxRoot root in response.RootsListed.Roots)
            {
                result.Add(DescribeRoot(root));
            }

            return result;
        }

        /// <summary>
        /// Points a root, named as the service declared it, at a path.
        /// </summary>
        public SandboxRootInfo SetSandboxRoot(string authority, string workspaceId, string rootName, string path)
        {
            // Root name and path are checked before connecting; authority and workspace are
            // checked later, inside the delegate.
            if (string.IsNullOrEmpty(rootName))
            {
                throw new ArgumentException("A root name is required.", "rootName");
            }

            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("A path is required.", "path");
            }

            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                // The root is named as the service declared it; no name mapping happens here.
                request.SetRoot = new SetSandboxRootRequest
                {
                    WorkspaceRef = WorkspaceReference(authority, workspaceId),
                    RootName = rootName,
                    Path = path
                };
            });
            // The updated root must come back.
            if (response.RootSet == null || response.RootSet.Root == null)
            {
                throw new InvalidDataException("Set-root response was incomplete.");
            }

            return DescribeRoot(response.RootSet.Root);
        }

        /// <summary>
        /// Clears a root's path.
        /// </summary>
        public void ClearSandboxRoot(string authority, string workspaceId, string rootName)
        {
            // The root name is required.
            if (string.IsNullOrEmpty(rootName))
            {
                throw new ArgumentException("A root name is required.", "rootName");
            }

            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                request.ClearRoot = new ClearSandboxRootRequest
                {
                    WorkspaceRef = WorkspaceReference(authority, workspaceId),
                    RootName = rootName
                };
            });
            // Only the payload's presence is checked.
            if (response.RootCleared == null)
            {
                throw new InvalidDataException("Clear-root response was incomplete.");
            }
        }

        /// <summary>
        /// Replaces the sandbox's folder slots and workspace ignore rules. A request too large for
        /// one frame is refused before it is sent.
        /// </summary>
        public SandboxFoldersResult SetSandboxFolders(string sandboxId, ulong expectedRevision, IEnumerable<SandboxFolderSlot> folders, SandboxIgnoreRules workspaceIgnoreRules, bool confirmUnapplied = false)
        {
            // The sandbox ID and folder list are required; null ignore rules are allowed.
            if (string.IsNullOrEmpty(sandboxId))
            {
                throw new ArgumentException("A sandbox ID is required.", "sandboxId");
            }

            if (folders == null)
            {
                throw new ArgumentNullException("folders");
            }

            // Built outside the delegate so its size can be checked before anything is sent; null
            // workspace ignore rules become an empty set.
            var set = new SetSandboxFoldersRequest
            {
                SandboxId = sandboxId,
                ExpectedRevision = expectedRevision,
                WorkspaceIgnoreRules = ToProto(workspaceIgnoreRules ?? new SandboxIgnoreRules())
            };
            // Only true is sent.
            if (confirmUnapplied)
            {
                set.ConfirmUnapplied = true;
            }

            // Each null string in a slot becomes an empty string, and null ignore rules become an
            // empty set, so a partly filled slot never makes a protobuf setter throw.
            foreach (SandboxFolderSlot folder in folders)
            {
                set.Folders.Add(new FolderSlot
                {
                    SlotId = folder.SlotId ?? string.Empty,
                    Name = folder.Name ?? string.Empty,
                    Root = folder.Root ?? string.Empty,
                    RelativePath = folder.RelativePath ?? string.Empty,
                    ApplyBack = folder.ApplyBack ?? string.Empty,
                    UseGitignore = folder.UseGitignore,
                    IgnoreRules = ToProto(folder.IgnoreRules ?? new SandboxIgnoreRules()),
                });
            }

            // The serialized request body is compared with 65024 bytes before sending. An
            // oversized list therefore fails as a ControlException with the ResourceLimit code and
            // stage "requestTooLarge" instead of the generic size error in WriteFrame.
            if (set.CalculateSize() > 65024)
            {
                throw new ControlException(ControlErrorCode.ResourceLimit, "requestTooLarge",
                    null, null, "The folder list is too large to send; remove folders or ignore rules.");
            }

            // The prebuilt request is attached unchanged.
            ControlResponse response = RoundTrip(delegate(ControlRequest request) { request.SetFolders = set; });
            // The pending flag is required.
            if (response.FoldersSet == null || !response.FoldersSet.HasPending)
            {
                throw new InvalidDataException("Set-folders response was incomplete.");
            }

            // Describe validates the returned summary.
            return new SandboxFoldersResult
            {
                Sandbox = Describe(response.FoldersSet.Sandbox),
                Pending = response.FoldersSet.Pending
            };
        }

        /// <summary>
        /// Removes the sandbox.
        /// </summary>
        public void RemoveSandbox(string sandboxId, ulong expectedRevision, bool confirmUnapplied)
        {
            // The sandbox ID is required.
            if (string.IsNullOrEmpty(sandboxId))
            {
                throw new ArgumentException("A sandbox ID is required.", "sandboxId");
            }

            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                // ExpectedRevision and ConfirmUnapplied are always sent, even when 0 or false.
                request.RemoveSandbox = new RemoveSandboxRequest
                {
                    SandboxId = sandboxId,
                    ExpectedRevision = expectedRevision,
                    ConfirmUnapplied = confirmUnapplied
                };
            });
            // Like RemoveEmptySandbox, the response must name the same sandbox, compared
            // ordinally.
            if (response.SandboxRemoved == null ||
                !string.Equals(response.SandboxRemoved.RemovedSandboxId, sandboxId, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Sandbox removal response was incomplete.");
            }
        }

        /// <summary>
        /// The sandbox's folder slots as the service holds them. One page per round trip,
        /// reassembled in order; the workspace-level ignore rules come with the first page.
        /// </summary>
        public SandboxFolderStatusList QuerySandboxFolderStatus(string sandboxId, string slotId = null)
        {
            // The sandbox ID is required; a null slot ID lists every slot.
            if (string.IsNullOrEmpty(sandboxId))
            {
                throw new ArgumentException("A sandbox ID is required.", "sandboxId");
            }

            // Accumulates folders across pages.
            var result = new SandboxFolderStatusList();
            string cursor = null;
            // At most 64 pages; a listing still unfinished after that throws below.
            for (int page = 0; page < 64; page++)
            {
                // pageCursor keeps the cursor this page was requested with, both for the request
                // and for the did-not-advance check after cursor moves on.
                string pageCursor = cursor;
                ControlResponse response = RoundTrip(delegate(ControlRequest request)
                {
                    var query = new QuerySandboxFolderStatusRequest { SandboxId = sandboxId };
                    if (slotId != null)
                    {
                        query.SlotId = slotId;
                    }

                    // The first page sends no cursor.
                    if (pageCursor != null)
                    {
                        query.Cursor = pageCursor;
                    }

                    request.FolderStatus = query;
                });
                // The first page, requested with no cursor, must carry the workspace ignore rules;
                // later pages may leave them out.
                if (response.FolderStatusListed == null || (cursor == null && response.FolderStatusListed.WorkspaceIgnoreRules == null))
                {
                    throw new InvalidDataException("Folder status response was incomplete.");
                }

                // A later page that also carries workspace rules replaces the earlier ones.
                if (response.FolderStatusListed.WorkspaceIgnoreRules != null)
                {
                    result.WorkspaceIgnoreRules = FromProto(response.FolderStatusListed.WorkspaceIgnoreRules);
                }

                // Every folder entry is copied; optional hashes, times and item counts become null
                // when absent, and counts and byte sizes are cast from the wire.
                foreach (SandboxFolderStatus summary in response.FolderStatusListed.Folders)
                {
                    result.Folders.Add(new SandboxFolderStatusInfo
                    {
                        Slot = new SandboxFolderSlot
                        {
                            SlotId = summary.SlotId,
                            Name = summary.Name,
                            Root = summary.Root,
                            RelativePath = summary.RelativePath,
                            ApplyBack = summary.ApplyBack,
                            UseGitignore = summary.UseGitignore,
                            IgnoreRules = FromProto(summary.IgnoreRules),
                        },
                        State = summary.State,
                        IsLocalOverride = summary.IsLocalOverride,
                        BaseTreeHash = summary.HasBaseTreeHash ? summary.BaseTreeHash : null,
                        ImportedAtUnixMs = summary.HasImportedAtUnixMs ? summary.ImportedAtUnixMs : (long?)null,
                        LastAppliedAtUnixMs = summary.HasLastAppliedAtUnixMs ? summary.LastAppliedAtUnixMs : (long?)null,
                        SandboxChangeCount = (int)summary.SandboxChangeCount,
                        ApplyItemCount = summary.HasApplyItemCount ? (int?)(int)summary.ApplyItemCount : null,
                        ItemChangeCount = summary.HasItemChangeCount ? (int?)(int)summary.ItemChangeCount : null,
                        HostChangeCount = (int)summary.HostChangeCount,
                        ConflictCount = (int)summary.ConflictCount,
                        Bytes = (long)summary.Bytes,
                        DisplayPath = summary.HasDisplayPath ? summary.DisplayPath : null
                    });
                }

                // A page without a next cursor ends the listing.
                if (!response.FolderStatusListed.HasNextCursor)
                {
                    return result;
                }

                // A next cursor equal to the one just sent would request the same page forever, so
                // it is refused.
                if (string.Equals(response.FolderStatusListed.NextCursor, pageCursor, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("Folder status did not advance.");
                }

                // Only an advancing cursor is followed.
                cursor = response.FolderStatusListed.NextCursor;
            }

            // Reached only when 64 pages all had a fresh next cursor.
            throw new InvalidDataException("Folder status did not finish within its page bound.");
        }

        /// <summary>
        /// A null wire rule set becomes an empty one, so callers never see null rules.
        /// </summary>
        private static SandboxIgnoreRules FromProto(global::PelvaZa.SandboxControl.Protocol.IgnoreRules rules)
        {
            var result = new SandboxIgnoreRules();
            if (rules != null)
            {
                result.Local.AddRange(rules.Local);
                result.Exclude.AddRange(rules.Exclude);
            }

            return result;
        }

        /// <summary>
        /// The argument must be non-null; every caller substitutes an empty SandboxIgnoreRules
        /// first.
        /// </summary>
        private static global::PelvaZa.SandboxControl.Protocol.IgnoreRules ToProto(SandboxIgnoreRules rules)
        {
            var result = new global::PelvaZa.SandboxControl.Protocol.IgnoreRules();
            result.Local.AddRange(rules.Local);
            result.Exclude.AddRange(rules.Exclude);
            return result;
        }

        /// <summary>
        /// Used inside request delegates, so its ArgumentException is raised before the frame is
        /// written.
        /// </summary>
        private static WorkspaceRef WorkspaceReference(string authority, string workspaceId)
        {
            // Both halves of the reference must be non-empty.
            if (string.IsNullOrEmpty(authority) || string.IsNullOrEmpty(workspaceId))
            {
                throw new ArgumentException("A workspace reference needs an authority and a workspace ID.");
            }

            return new WorkspaceRef { Authority = authority, WorkspaceId = workspaceId };
        }

        /// <summary>
        /// A root needs a name and the is-set flag; the display path is optional.
        /// </summary>
        private static SandboxRootInfo DescribeRoot(global::PelvaZa.SandboxControl.Protocol.SandboxRoot root)
        {
            // A null root is refused the same way as an incomplete one.
            if (root == null || !root.HasName || !root.HasIsSet)
            {
                throw new InvalidDataException("A root was incomplete.");
            }

            return new SandboxRootInfo
            {
                Name = root.Name,
                IsSet = root.IsSet,
                DisplayPath = root.HasDisplayPath ? root.DisplayPath : null
            };
        }

        /// <summary>
        /// Sets the sandbox's apply mode and returns the mode the service recorded.
        /// </summary>
        public string SetSandboxApplyMode(string sandboxId, ulong expectedRevision, string applyMode, out CataloguedSandboxInfo sandbox)
        {
            // The sandbox ID is required; the apply mode may be null.
            if (string.IsNullOrEmpty(sandboxId))
            {
                throw new ArgumentException("A sandbox ID is required.", "sandboxId");
            }

            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                // A null apply mode is sent as an empty string.
                request.SetApplyMode = new SetSandboxApplyModeRequest
                {
                    SandboxId = sandboxId,
                    ExpectedRevision = expectedRevision,
                    ApplyMode = applyMode ?? string.Empty
                };
            });
            // The recorded apply mode is required.
            if (response.ApplyModeSet == null || !response.ApplyModeSet.HasApplyMode)
            {
                throw new InvalidDataException("Apply-mode response was incomplete.");
            }

            // The returned summary goes through Describe before the mode is returned.
            sandbox = Describe(response.ApplyModeSet.Sandbox);
            return response.ApplyModeSet.ApplyMode;
        }

        /// <summary>
        /// Recent audit rows by sandbox, session, or both. A positive <paramref name="tail"/> bounds
        /// the rows, and <paramref name="truncated"/> reports rows the bound omitted.
        /// </summary>
        public List<SessionAuditRowInfo> QuerySessionAuditTail(
            string sessionId,
            string sandboxId,
            int tail,
            string afterEventId,
            out bool truncated)
        {
            // No argument is required; each filter is sent only when non-null, so an empty string
            // is sent as an empty filter rather than omitted.
            ControlResponse wireResponse = RoundTrip(delegate(ControlRequest request)
            {
                var wire = new QuerySessionAuditTailRequest();
                if (sessionId != null)
                {
                    wire.SessionId = sessionId;
                }

                if (sandboxId != null)
                {
                    wire.SandboxId = sandboxId;
                }

                // Zero or negative sends no tail bound: tail 0 omits the field, tail 20 sends 20.
                if (tail > 0)
                {
                    wire.Tail = (uint)tail;
                }

                // When given, the after-event ID is sent as a filter.
                if (afterEventId != null)
                {
                    wire.AfterEventId = afterEventId;
                }

                request.SessionAuditTail = wire;
            });
            // The audit payload is pulled out once for the checks and mapping.
            QuerySessionAuditTailResponse response = wireResponse.SessionAuditTailListed;
            // The truncated flag is required because it becomes the out value.
            if (response == null || !response.HasTruncated)
            {
                throw new InvalidDataException("Session audit tail response was incomplete.");
            }

            // Set before the rows are mapped; if a row then fails to parse, the exception leaves
            // the method and the out value is not observed.
            truncated = response.Truncated;
            List<SessionAuditRowInfo> result = new List<SessionAuditRowInfo>();
            foreach (SessionAuditRow row in response.Rows)
            {
                // Timestamps are parsed with the invariant culture; AssumeUniversal reads a value
                // without an offset as UTC, and AdjustToUniversal converts one with an offset to
                // UTC, so the result always has Kind Utc. A malformed timestamp throws
                // FormatException. Target, network and file-operation fields are null whenever
                // their sub-record or field is absent, and arguments are copied only when an
                // argument count is present.
                result.Add(new SessionAuditRowInfo
                {
                    EventId = row.EventId,
                    TimestampUtc = DateTime.Parse(row.Ts, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal),
                    SessionId = row.SessionId,
                    SandboxId = row.HasSandboxId ? row.SandboxId : null,
                    Category = row.Category,
                    Action = row.Action,
                    Outcome = row.HasOutcome ? row.Outcome : null,
                    Reason = row.HasReason ? row.Reason : null,
                    TargetResourceType = row.Target != null && row.Target.HasResourceType ? row.Target.ResourceType : null,
                    NetworkDestination = row.Network != null && row.Network.HasDestination ? row.Network.Destination : null,
                    NetworkDestinationPort = row.Network != null && row.Network.HasDestinationPort ? (int?)row.Network.DestinationPort : null,
                    NetworkJudgedBy = row.Network != null && row.Network.HasJudgedBy ? row.Network.JudgedBy : null,
                    NetworkProtocol = row.Network != null && row.Network.HasProtocol ? row.Network.Protocol : null,
                    NetworkAddress = row.Network != null && row.Network.HasAddress ? row.Network.Address : null,
                    NetworkMethod = row.Network != null && row.Network.HasMethod ? row.Network.Method : null,
                    NetworkPath = row.Network != null && row.Network.HasPath ? row.Network.Path : null,
                    RuleId = row.HasRuleId ? row.RuleId : null,
                    ResolvedExe = row.Target != null && row.Target.HasResolvedExe ? row.Target.ResolvedExe : null,
                    Arguments = row.Target != null && row.Target.HasArgumentCount ? row.Target.Arguments.ToArray() : null,
                    ArgumentCount = row.Target != null && row.Target.HasArgumentCount ? (int?)row.Target.ArgumentCount : null,
                    ArgumentCharactersOmitted = row.Target != null && row.Target.HasArgumentCharactersOmitted ? (int?)row.Target.ArgumentCharactersOmitted : null,
                    ProcessId = row.Target != null && row.Target.HasProcessId ? (int?)row.Target.ProcessId : null,
                    TargetExecutionLocation = row.Target != null && row.Target.HasExecutionLocation ? row.Target.ExecutionLocation : null,
                    TargetShortcut = row.Target != null && row.Target.HasShortcut ? row.Target.Shortcut : null,
                    ActorType = row.HasActorType ? row.ActorType : null,
                    ActorId = row.HasActorId ? row.ActorId : null,
                    TaskId = row.HasTaskId ? row.TaskId : null,
                    SemanticLabels = row.SemanticLabels.Count == 0 ? null : row.SemanticLabels.ToArray(),
                    FileOperation = row.FileOp != null && row.FileOp.HasOperation ? row.FileOp.Operation : null,
                    FilePath = row.FileOp != null && row.FileOp.HasPath ? row.FileOp.Path : null,
                    FileNormalizedPath = row.FileOp != null && row.FileOp.HasNormalizedPath ? row.FileOp.NormalizedPath : null,
                    Lineage = row.Target == null || row.Target.Lineage.Count == 0 ? null : row.Target.Lineage.Select(delegate(SessionAuditProcess process)
                    {
                        // Each lineage entry keeps only fields the service sent; its start time is
                        // parsed the same way as the row timestamp.
                        return new SessionAuditProcessInfo
                        {
                            ProcessId = process.HasProcessId ? (int?)process.ProcessId : null,
                            Executable = process.HasExecutable ? process.Executable : null,
                            StartedAtUtc = process.HasStartedAt ? (DateTime?)DateTime.Parse(process.StartedAt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal) : null
                        };
                    }).ToArray()
                });
            }

            return result;
        }

        /// <summary>
        /// Every agent session's stored state. A session with no recorded app or adapter is
        /// reported with empty ids.
        /// </summary>
        public List<AgentSessionStateInfo> QueryAgentSessionStates()
        {
            // An empty request lists every agent session state.
            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                request.AgentSessionStates = new AgentSessionStatesRequest();
            });
            // The states list may be empty.
            if (response.AgentSessionStatesListed == null)
            {
                throw new InvalidDataException("Agent session states response was incomplete.");
            }

            List<AgentSessionStateInfo> result = new List<AgentSessionStateInfo>();
            // App and adapter IDs become empty strings when absent, while the other optional
            // strings become null; instruction counts are cast to int.
            foreach (AgentSessionState wire in response.AgentSessionStatesListed.States)
            {
                result.Add(new AgentSessionStateInfo
                {
                    SessionId = wire.SessionId,
                    AppId = wire.HasAppId ? wire.AppId : string.Empty,
                    AdapterId = wire.HasAdapterId ? wire.AdapterId : string.Empty,
                    ConversationIds = wire.ConversationIds.ToList(),
                    LastEvent = wire.HasLastEvent ? wire.LastEvent : null,
                    LastEventAt = wire.HasLastEventAt ? wire.LastEventAt : null,
                    AwaitingHuman = wire.AwaitingHuman,
                    WaitingReason = wire.HasWaitingReason ? wire.WaitingReason : null,
                    ConversationCaptureGranted = wire.ConversationCaptureGranted,
                    RemoteDriveGranted = wire.RemoteDriveGranted,
                    PendingInstructions = (int)wire.PendingInstructions,
                    InstructionsDelivered = (int)wire.InstructionsDelivered,
                    LastInstructionOrigin = wire.HasLastInstructionOrigin ? wire.LastInstructionOrigin : null,
                    LastInstructionKind = wire.HasLastInstructionKind ? wire.LastInstructionKind : null,
                    LastInstructionAt = wire.HasLastInstructionAt ? wire.LastInstructionAt : null,
                    Handle = wire.HasHandle ? wire.Handle : null,
                    Activity = wire.HasActivity ? wire.Activity : null,
                    HookBridge = wire.HasHookBridge ? (bool?)wire.HookBridge : null,
                    RemoteApproveGranted = wire.RemoteApproveGranted,
                    PendingRequest = wire.PendingRequest == null ? null : new AgentPendingRequestInfo
                    {
                        RequestId = wire.PendingRequest.RequestId,
                        ToolName = wire.PendingRequest.HasToolName ? wire.PendingRequest.ToolName : null,
                        Subject = wire.PendingRequest.HasSubject ? wire.PendingRequest.Subject : null,
                        ExpiresAt = wire.PendingRequest.ExpiresAt,
                        SessionEpoch = wire.PendingRequest.SessionEpoch,
                        Seq = wire.PendingRequest.Seq
                    }
                });
            }

            return result;
        }

        /// <summary>
        /// Asks the service to stage one instruction for a session's adapter. A refusal is carried
        /// back in <see cref="AgentInstructionStageResult.Refusal"/>; a null
        /// <paramref name="expiresInSeconds"/> leaves the expiry to the service.
        /// </summary>
        public AgentInstructionStageResult StageAgentInstruction(
            string sessionId,
            string text,
            string origin,
            string conversationId = null,
            double? expiresInSeconds = null)
        {
            // The session ID, text and origin are assigned directly, so a null one makes the
            // generated protobuf setter throw inside the delegate, before anything is sent.
            StageAgentInstructionResponse response = RoundTrip(delegate(ControlRequest request)
            {
                var wire = new StageAgentInstructionRequest
                {
                    SessionId = sessionId,
                    Text = text,
                    Origin = origin
                };
                // Sent only when non-null.
                if (conversationId != null)
                {
                    wire.ConversationId = conversationId;
                }

                // Sent only when given; a value of 0 is still sent.
                if (expiresInSeconds != null)
                {
                    wire.ExpiresInSeconds = expiresInSeconds.Value;
                }

                request.StageAgentInstruction = wire;
            }).AgentInstructionStaged;
            // Only the payload's presence is checked; a refusal is a normal result, not an
            // exception.
            if (response == null)
            {
                throw new InvalidDataException("Stage-instruction response was incomplete.");
            }

            // Instruction ID, refusal and refusal kind are null when absent.
            return new AgentInstructionStageResult
            {
                Staged = response.Staged,
                InstructionId = response.HasInstructionId ? response.InstructionId : null,
                Refusal = response.HasRefusal ? response.Refusal : null,
                RefusalKind = response.HasRefusalKind ? response.RefusalKind : null
            };
        }

        /// <summary>
        /// Replaces the session's window-name table (window key to custom name).
        /// </summary>
        public void SetSessionWindowNames(string sessionId, IDictionary<ulong, string> names)
        {
            // Every entry of the dictionary is sent; an empty dictionary sends an empty table.
            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                var wire = new SetSessionWindowNamesRequest { SessionId = sessionId };
                // Entries follow the dictionary's enumeration order.
                foreach (KeyValuePair<ulong, string> name in names)
                {
                    wire.Names.Add(new SessionWindowName { Window = name.Key, Name = name.Value });
                }

                request.SetSessionWindowNames = wire;
            });
            // Only the payload's presence is checked.
            if (response.SessionWindowNamesSet == null)
            {
                throw new InvalidDataException("Set-window-names response was incomplete.");
            }
        }

        /// <summary>
        /// Sets the service's preference for the application's own pill.
        /// </summary>
        public void SetAgentPillShown(bool shown)
        {
            // The flag is always sent, including false.
            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                request.SetAgentPillShown = new SetAgentPillShownRequest { Shown = shown };
            });
            if (response.AgentPillShownSet == null)
            {
                throw new InvalidDataException("Set-agent-pill response was incomplete.");
            }
        }

        /// <summary>
        /// Replaces one sandbox's link-handler table: which link schemes its applications answer
        /// and under which app identity and policy.
        /// </summary>
        public void SetSandboxLinkHandlers(string sandboxId, IEnumerable<SandboxLinkHandler> handlers)
        {
            // The handler sequence is required; it is enumerated inside the delegate.
            if (handlers == null)
            {
                throw new ArgumentNullException("handlers");
            }

            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                var wire = new SetSandboxLinkHandlersRequest { SandboxId = sandboxId };
                foreach (SandboxLinkHandler handler in handlers)
                {
                    // Scheme and app ID are assigned directly and rule IDs copied in order.
                    var entry = new global::PelvaZa.SandboxControl.Protocol.SandboxLinkHandler { Scheme = handler.Scheme, AppId = handler.AppId };
                    entry.PolicyAppRuleIds.AddRange(handler.PolicyAppRuleIds);
                    // The profile ID is sent only when non-null.
                    if (handler.PolicyProfileId != null)
                    {
                        entry.PolicyProfileId = handler.PolicyProfileId;
                    }

                    wire.Handlers.Add(entry);
                }

                request.SetSandboxLinkHandlers = wire;
            });
            // Only the payload's presence is checked.
            if (response.SandboxLinkHandlersSet == null)
            {
                throw new InvalidDataException("Set-link-handlers response was incomplete.");
            }
        }

        /// <summary>
        /// Waits up to <paramref name="timeout"/> (at most thirty seconds) for queued link
        /// requests, returning the claimed batch. An empty result is a normal outcome.
        /// </summary>
        public IReadOnlyList<SandboxLinkRequestInfo> WaitSandboxLinkRequests(TimeSpan timeout)
        {
            // The wait happens on the service side, so this call blocks for up to the timeout plus
            // transport time.
            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                var wire = new WaitSandboxLinkRequestsRequest();
                // A zero or negative timeout sends no timeout field, leaving the wait length to
                // the service.
                if (timeout > TimeSpan.Zero)
                {
                    // Capped at 30000 ms and truncated to whole milliseconds: 45 seconds sends
                    // 30000, and 1.5007 seconds sends 1500.
                    wire.TimeoutMs = (uint)Math.Min(timeout.TotalMilliseconds, 30000);
                }

                request.WaitSandboxLinkRequests = wire;
            });
            // An empty request list is a normal outcome; only the payload's presence is checked.
            if (response.SandboxLinkRequests == null)
            {
                throw new InvalidDataException("Wait-link-requests response was incomplete.");
            }

            // Each link is copied field for field into a new list.
            return response.SandboxLinkRequests.Requests.Select(delegate(SandboxLinkRequest link)
            {
                return new SandboxLinkRequestInfo
                {
                    RequestId = link.RequestId,
                    SandboxId = link.SandboxId,
                    SessionId = link.SessionId,
                    Scheme = link.Scheme,
                    Url = link.Url,
                    AppId = link.AppId
                };
            }).ToList();
        }

        /// <summary>
        /// Releases a claimed link request with the receiver's outcome name.
        /// </summary>
        public void ReleaseSandboxLinkRequest(string requestId, string outcome)
        {
            // The request ID and outcome are sent as given.
            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                request.ReleaseSandboxLinkRequest = new ReleaseSandboxLinkRequestRequest
                {
                    RequestId = requestId,
                    Outcome = outcome
                };
            });
            // Only the payload's presence is checked.
            if (response.SandboxLinkRequestReleased == null)
            {
                throw new InvalidDataException("Release-link-request response was incomplete.");
            }
        }

        /// <summary>
        /// Registers a run job with the service and returns the job handle and session. Null
        /// arguments stay absent on the wire.
        /// </summary>
        public RegisteredRunJob RegisterRunJob(string sandboxId, IEnumerable<string> policyAppRuleIds = null, string policyProfileId = null)
        {
            // All arguments are optional; each is sent only when non-null.
            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                var wire = new RegisterRunJobRequest();
                if (sandboxId != null)
                {
                    wire.SandboxId = sandboxId;
                }

                if (policyAppRuleIds != null)
                {
                    // Rule IDs keep the caller's order.
                    wire.PolicyAppRuleIds.AddRange(policyAppRuleIds);
                }

                if (policyProfileId != null)
                {
                    wire.PolicyProfileId = policyProfileId;
                }

                request.RegisterRunJob = wire;
            });
            // Only the payload's presence is checked.
            if (response.RunJobRegistered == null)
            {
                throw new InvalidDataException("Register-run-job response was incomplete.");
            }

            // The 64-bit wire handle becomes an IntPtr through long; in a 32-bit process,
            // IntPtr(long) throws OverflowException for a value that does not fit. An empty exec
            // pipe name becomes null.
            return new RegisteredRunJob
            {
                SessionId = response.RunJobRegistered.SessionId,
                JobHandle = new IntPtr((long)response.RunJobRegistered.JobHandle),
                StandInsAllowed = response.RunJobRegistered.StandInsAllowed,
                ExecPipe = response.RunJobRegistered.HasExecPipe && response.RunJobRegistered.ExecPipe.Length != 0
                    ? response.RunJobRegistered.ExecPipe
                    : null
            };
        }

        /// <summary>
        /// Answers the agent's pending permission request and returns the service's outcome.
        /// </summary>
        public string AnswerAgentPermission(string sessionId, string requestId, string verdict, string origin)
        {
            // All four strings are assigned directly to generated setters.
            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                request.AnswerAgentPermission = new AnswerAgentPermissionRequest
                {
                    SessionId = sessionId,
                    RequestId = requestId,
                    Verdict = verdict,
                    Origin = origin
                };
            });
            // The service's outcome string is returned as given.
            if (response.AgentPermissionAnswered == null)
            {
                throw new InvalidDataException("Answer-permission response was incomplete.");
            }

            return response.AgentPermissionAnswered.Outcome;
        }

        /// <summary>
        /// Records the session's handle; null clears it.
        /// </summary>
        public void SetSessionHandle(string sessionId, string handle)
        {
            // A null handle leaves the field absent, which per the summary clears it.
            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                var wire = new SetSessionHandleRequest { SessionId = sessionId };
                if (handle != null)
                {
                    wire.Handle = handle;
                }

                request.SetSessionHandle = wire;
            });
            // Only the payload's presence is checked.
            if (response.SessionHandleSet == null)
            {
                throw new InvalidDataException("Set-handle response was incomplete.");
            }
        }

        /// <summary>
        /// Reads one page of a session's stored conversation; the returned next-cursor continues
        /// after the page.
        /// </summary>
        public List<AgentConversationRecordInfo> ReadAgentConversation(string sessionId, string cursor, int limit, out string nextCursor, out bool complete)
        {
            // A null cursor starts from the beginning; a limit of 0 or less sends no limit.
            ReadAgentConversationResponse response = RoundTrip(delegate(ControlRequest request)
            {
                var wire = new ReadAgentConversationRequest { SessionId = sessionId };
                if (cursor != null)
                {
                    wire.Cursor = cursor;
                }

                if (limit > 0)
                {
                    wire.Limit = (uint)limit;
                }

                request.ReadAgentConversation = wire;
            }).AgentConversationRead;
            // Only the payload's presence is checked.
            if (response == null)
            {
                throw new InvalidDataException("Read-conversation response was incomplete.");
            }

            // Both out values come straight from the response.
            nextCursor = response.NextCursor;
            complete = response.Complete;
            List<AgentConversationRecordInfo> result = new List<AgentConversationRecordInfo>();
            // Optional strings become null when absent; the part index and truncated byte count
            // are cast to int.
            foreach (AgentConversationRecord wire in response.Records)
            {
                result.Add(new AgentConversationRecordInfo
                {
                    SessionId = wire.SessionId,
                    AppId = wire.HasAppId ? wire.AppId : null,
                    AdapterId = wire.HasAdapterId ? wire.AdapterId : null,
                    ConversationId = wire.ConversationId,
                    RecordId = wire.HasRecordId ? wire.RecordId : null,
                    ParentRecordId = wire.HasParentRecordId ? wire.ParentRecordId : null,
                    PartIndex = (int)wire.PartIndex,
                    Timestamp = wire.Timestamp,
                    StoredAt = wire.HasStoredAt ? wire.StoredAt : null,
                    Role = wire.Role,
                    Kind = wire.Kind,
                    Text = wire.HasText ? wire.Text : null,
                    Detail = wire.HasDetail ? wire.Detail : null,
                    ToolName = wire.HasToolName ? wire.ToolName : null,
                    ToolUseId = wire.HasToolUseId ? wire.ToolUseId : null,
                    IsError = wire.HasIsError ? (bool?)wire.IsError : null,
                    TruncatedBytes = wire.HasTruncatedBytes ? (int?)wire.TruncatedBytes : null
                });
            }

            return result;
        }

        /// <summary>
        /// The sandbox's apply mode plus any session-end review marker.
        /// </summary>
        public string QuerySandboxSessionEndStatus(string sandboxId)
        {
            // The review marker is discarded; only the apply mode is returned.
            SandboxReviewMarkerInfo review;
            return QuerySandboxSessionEndStatus(sandboxId, out review);
        }

        public string QuerySandboxSessionEndStatus(string sandboxId, out SandboxReviewMarkerInfo review)
        {
            // The network totals are discarded.
            SessionNetworkTotalsInfo network;
            return QuerySandboxSessionEndStatus(sandboxId, out review, out network);
        }

        /// <summary>
        /// As the one-out overload, with the session's network totals; either may be null when the
        /// service reports none.
        /// </summary>
        public string QuerySandboxSessionEndStatus(string sandboxId, out SandboxReviewMarkerInfo review, out SessionNetworkTotalsInfo network)
        {
            // The sandbox ID is required.
            if (string.IsNullOrEmpty(sandboxId))
            {
                throw new ArgumentException("A sandbox ID is required.", "sandboxId");
            }

            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                request.SessionEndStatus = new QuerySandboxSessionEndStatusRequest { SandboxId = sandboxId };
            });
            // The apply mode is required; review and network are optional.
            if (response.SessionEndStatusListed == null || !response.SessionEndStatusListed.HasApplyMode)
            {
                throw new InvalidDataException("Session-end status response was incomplete.");
            }

            SandboxReviewMarker wire = response.SessionEndStatusListed.Review;
            // The review time is read as Unix milliseconds into a DateTimeOffset with zero offset.
            review = wire == null ? null : new SandboxReviewMarkerInfo
            {
                SessionId = wire.SessionId,
                ChangeSetId = wire.ChangeSetId,
                At = DateTimeOffset.FromUnixTimeMilliseconds(wire.AtUnixMs),
                AutoAppliedPromotionId = wire.HasAutoAppliedPromotionId ? wire.AutoAppliedPromotionId : null,
                AutoAppliedOperationId = wire.HasAutoAppliedOperationId ? wire.AutoAppliedOperationId : null
            };
            SessionNetworkTotals totals = response.SessionEndStatusListed.Network;
            // Byte totals pass through unchanged and counts are cast to int.
            network = totals == null ? null : new SessionNetworkTotalsInfo
            {
                SessionId = totals.SessionId,
                BytesReceived = totals.BytesReceived,
                BytesSent = totals.BytesSent,
                Connections = (int)totals.Connections,
                Blocked = (int)totals.Blocked
            };
            // The apply mode is returned after both outs are set.
            return response.SessionEndStatusListed.ApplyMode;
        }

        /// <summary>
        /// Deletes the sandbox's session-end review marker.
        /// </summary>
        public void ClearSandboxReview(string sandboxId)
        {
            // The sandbox ID is required.
            if (string.IsNullOrEmpty(sandboxId))
            {
                throw new ArgumentException("A sandbox ID is required.", "sandboxId");
            }

            // Only the payload's presence is checked.
            if (RoundTrip(delegate(ControlRequest request)
            {
                request.ClearReview = new ClearSandboxReviewRequest { SandboxId = sandboxId };
            }).ReviewCleared == null)
            {
                throw new InvalidDataException("Clear-review response was incomplete.");
            }
        }

        /// <summary>
        /// Starts importing a folder's base. Returns at once;
        /// <see cref="QuerySandboxFolderOperation(string)"/> reads the progress.
        /// </summary>
        public SandboxFolderOperationInfo ImportSandboxFolder(string sandboxId, string slotId, string operationId, string overridePath = null)
        {
            // The sandbox, slot and operation IDs are all required; the override path is optional.
            if (string.IsNullOrEmpty(sandboxId) || string.IsNullOrEmpty(slotId) || string.IsNullOrEmpty(operationId))
            {
                throw new ArgumentException("A sandbox ID, a slot ID and an operation ID are required.");
            }

            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                var wire = new ImportSandboxFolderRequest { SandboxId = sandboxId, SlotId = slotId, OperationId = operationId };
                // Sent only when non-null.
                if (overridePath != null)
                {
                    wire.OverridePath = overridePath;
                }

                request.ImportFolder = wire;
            });
            // The started operation must be present; its progress is read later through
            // QuerySandboxFolderOperation.
            if (response.FolderImportStarted == null || response.FolderImportStarted.Operation == null)
            {
                throw new InvalidDataException("Folder import response was incomplete.");
            }

            // The operation's first reported state is returned.
            return Describe(response.FolderImportStarted.Operation);
        }

        /// <summary>
        /// One side of a slot's change queue, read in pages. A base that moves during the read is
        /// read again whole, so the call returns one consistent listing or fails.
        /// </summary>
        public SandboxFolderChangeList ListSandboxFolderChanges(string sandboxId, string slotId, string direction)
        {
            // All three arguments must be non-empty.
            if (string.IsNullOrEmpty(sandboxId) || string.IsNullOrEmpty(slotId) || string.IsNullOrEmpty(direction))
            {
                throw new ArgumentException("A sandbox ID, a slot ID and a direction are required.");
            }

            // Up to three full passes; a pass is abandoned and restarted with a fresh result when
            // the base tree hash changes between pages.
            for (int pass = 0; pass < 3; pass++)
            {
                // Each pass starts from nothing so a restarted read never mixes pages from two
                // bases.
                var result = new SandboxFolderChangeList();
                string cursor = null;
                bool movedUnderRead = false;
                // At most 4096 pages per pass.
                for (int page = 0; page < 4096; page++)
                {
                    // The cursor this page was requested with, kept for the request and the
                    // advance check.
                    string pageCursor = cursor;
                    ControlResponse response = RoundTrip(delegate(ControlRequest request)
                    {
                        var wire = new ListSandboxFolderChangesRequest { SandboxId = sandboxId, SlotId = slotId, Direction = direction };
                        if (pageCursor != null)
                        {
                            wire.Cursor = pageCursor;
                        }

                        request.ListChanges = wire;
                    });
                    // The base tree hash is required on every page because it is what detects a
                    // moving base.
                    if (response.ChangesListed == null || !response.ChangesListed.HasBaseTreeHash)
                    {
                        throw new InvalidDataException("Folder change response was incomplete.");
                    }

                    // From the second page on, a different base hash ends this pass; for example a
                    // first page at base A followed by a page at base B discards the pass and
                    // starts over.
                    if (result.BaseTreeHash != null &&
                        !string.Equals(result.BaseTreeHash, response.ChangesListed.BaseTreeHash, StringComparison.Ordinal))
                    {
                        movedUnderRead = true;
                        break;
                    }

                    // The side tree hash is taken from each page, so the last page's value stands.
                    result.BaseTreeHash = response.ChangesListed.BaseTreeHash;
                    result.SideTreeHash = response.ChangesListed.HasSideTreeHash ? response.ChangesListed.SideTreeHash : null;
                    // Every change is copied; optional hashes, modes, flags and rename paths
                    // become null when absent.
                    foreach (SandboxFolderChange change in response.ChangesListed.Changes)
                    {
                        result.Changes.Add(new SandboxFolderChangeInfo
                        {
                            RelativePath = change.RelativePath,
                            BaseHash = change.HasBaseHash ? change.BaseHash : null,
                            Hash = change.HasHash ? change.Hash : null,
                            BaseMode = change.HasBaseMode ? (int?)change.BaseMode : null,
                            Mode = change.HasMode ? (int?)change.Mode : null,
                            Kind = change.Kind,
                            ContentChanged = change.HasContentChanged ? (bool?)change.ContentChanged : null,
                            ModeChanged = change.HasModeChanged ? (bool?)change.ModeChanged : null,
                            Conflict = change.Conflict,
                            Size = (long)change.Size,
                            RenamedFrom = change.HasRenamedFrom ? change.RenamedFrom : null,
                            RenamedTo = change.HasRenamedTo ? change.RenamedTo : null
                        });
                    }

                    // A page without a next cursor ends the listing as one consistent result.
                    if (!response.ChangesListed.HasNextCursor)
                    {
                        return result;
                    }

                    // A cursor that does not change would repeat the page forever, so it is
                    // refused.
                    if (string.Equals(response.ChangesListed.NextCursor, pageCursor, StringComparison.Ordinal))
                    {
                        throw new InvalidDataException("Folder changes did not advance.");
                    }

                    cursor = response.ChangesListed.NextCursor;
                }

                // Leaving the page loop without a base move means 4096 pages were not enough,
                // which is not retried.
                if (!movedUnderRead)
                {
                    throw new InvalidDataException("Folder changes exceeded the page bound.");
                }
            }

            // Reached when all three passes saw the base move.
            throw new InvalidDataException("The folder's base kept moving while its changes were listed.");
        }

        /// <summary>
        /// Builds (or returns) the change set of the sandbox up to a checkpoint, read in pages. A
        /// change set whose id changes during the read is read again whole.
        /// </summary>
        public SandboxChangeSetInfo BuildSandboxChangeSet(string sandboxId, string checkpoint)
        {
            // Both arguments must be non-empty.
            if (string.IsNullOrEmpty(sandboxId) || string.IsNullOrEmpty(checkpoint))
            {
                throw new ArgumentException("A sandbox ID and a checkpoint are required.");
            }

            // Up to three passes; a pass restarts when the change set ID differs between pages.
            for (int pass = 0; pass < 3; pass++)
            {
                SandboxChangeSetInfo result = null;
                string cursor = null;
                bool movedUnderRead = false;
                // At most 4096 pages per pass.
                for (int page = 0; page < 4096; page++)
                {
                    string pageCursor = cursor;
                    ControlResponse response = RoundTrip(delegate(ControlRequest request)
                    {
                        var wire = new BuildSandboxChangeSetRequest { SandboxId = sandboxId, Checkpoint = checkpoint };
                        if (pageCursor != null)
                        {
                            wire.Cursor = pageCursor;
                        }

                        request.BuildChangeSet = wire;
                    });
                    // The ID and the counts are required on every page.
                    if (response.ChangeSetBuilt == null || !response.ChangeSetBuilt.HasId || response.ChangeSetBuilt.Counts == null)
                    {
                        throw new InvalidDataException("Change set response was incomplete.");
                    }

                    // From the second page on, a different change set ID abandons this pass and
                    // starts over with a fresh result.
                    if (result != null && !string.Equals(result.Id, response.ChangeSetBuilt.Id, StringComparison.Ordinal))
                    {
                        movedUnderRead = true;
                        break;
                    }

                    // Header, counts, folders and repositories are taken from the first page only;
                    // later pages contribute items.
                    if (result == null)
                    {
                        // The build time is read from Unix milliseconds, and counts are cast to
                        // int.
                        result = new SandboxChangeSetInfo
                        {
                            Id = response.ChangeSetBuilt.Id,
                            SandboxId = response.ChangeSetBuilt.SandboxId,
                            Checkpoint = response.ChangeSetBuilt.Checkpoint,
                            BuiltAt = DateTimeOffset.FromUnixTimeMilliseconds(response.ChangeSetBuilt.BuiltAtUnixMs),
                            ResultCount = (int)response.ChangeSetBuilt.Counts.Result,
                            HeldCount = (int)response.ChangeSetBuilt.Counts.Held,
                            ByproductCount = (int)response.ChangeSetBuilt.Counts.Byproduct,
                            BlockedCount = (int)response.ChangeSetBuilt.Counts.Blocked
                        };
                        foreach (SandboxChangeSetFolder folder in response.ChangeSetBuilt.Folders)
                        {
                            result.Folders.Add(new SandboxChangeSetFolderInfo
                            {
                                SlotId = folder.SlotId,
                                Name = folder.Name,
                                HostReachable = folder.HostReachable,
                                BaseContentKept = folder.BaseContentKept
                            });
                        }

                        // Each repository with its changes and commits is copied; optional fields
                        // become null, and the LFS flag is false unless present and true.
                        foreach (SandboxChangeSetRepository wire in response.ChangeSetBuilt.Repositories)
                        {
                            var entry = new SandboxChangeSetRepositoryInfo
                            {
                                Id = wire.Id,
                                SlotId = wire.SlotId,
                                Path = wire.Path,
                                Unsupported = wire.HasUnsupported ? wire.Unsupported : null,
                                Branch = wire.HasBranch ? wire.Branch : null,
                                HostBranch = wire.HasHostBranch ? wire.HostBranch : null,
                                StartHead = wire.HasStartHead ? wire.StartHead : null,
                                SandboxHead = wire.HasSandboxHead ? wire.SandboxHead : null,
                                HostHead = wire.HasHostHead ? wire.HostHead : null,
                                HostNewCommits = wire.HasHostNewCommits ? (int?)wire.HostNewCommits : null,
                                Lfs = wire.HasLfs && wire.Lfs,
                                CommitName = wire.HasCommitName ? wire.CommitName : null,
                                CommitEmail = wire.HasCommitEmail ? wire.CommitEmail : null,
                                HistoryAdditions = wire.HasHistoryAdditions ? (int?)wire.HistoryAdditions : null,
                                HistoryDeletions = wire.HasHistoryDeletions ? (int?)wire.HistoryDeletions : null
                            };
                            foreach (SandboxRepositoryChange change in wire.Changes)
                            {
                                var changeEntry = new SandboxRepositoryChangeInfo
                                {
                                    Id = change.Id,
                                    Kind = change.Kind,
                                    Class = change.Class,
                                    Why = change.Why,
                                    RiskConfirmation = change.HasRiskConfirmation ? change.RiskConfirmation : null,
                                    Ref = change.Ref,
                                    Name = change.Name,
                                    NewName = change.HasNewName ? change.NewName : null,
                                    BaseSha = change.HasBaseSha ? change.BaseSha : null,
                                    SandboxSha = change.HasSandboxSha ? change.SandboxSha : null,
                                    HostSha = change.HasHostSha ? change.HostSha : null,
                                    CommitCount = (int)change.CommitCount,
                                    DeletedFileCount = change.HasDeletedFileCount ? (int?)change.DeletedFileCount : null,
                                    Additions = change.HasAdditions ? (int?)change.Additions : null,
                                    Deletions = change.HasDeletions ? (int?)change.Deletions : null,
                                    RefusedReason = change.HasRefusedReason ? change.RefusedReason : null
                                };
                                changeEntry.Commits.AddRange(change.Commits.Select(delegate(SandboxGitCommit commit)
                                {
                                    return new SandboxGitCommitInfo
                                    {
                                        Sha = commit.Sha,
                                        Subject = commit.Subject,
                                        FileCount = (int)commit.FileCount
                                    };
                                }));
                                changeEntry.Replaced.AddRange(change.Replaced.Select(delegate(SandboxGitCommit commit)
                                {
                                    return new SandboxGitCommitInfo
                                    {
                                        Sha = commit.Sha,
                                        Subject = commit.Subject,
                                        FileCount = (int)commit.FileCount
                                    };
                                }));
                                entry.Changes.Add(changeEntry);
                            }

                            result.Repositories.Add(entry);
                        }
                    }

                    // Items from every page are appended in order; an absent writer gives a null
                    // Writer, and an empty also-written-by list gives null.
                    foreach (SandboxChangeSetItem wire in response.ChangeSetBuilt.Items)
                    {
                        result.Items.Add(new SandboxChangeSetItemInfo
                        {
                            Id = wire.Id,
                            SlotId = wire.SlotId,
                            Folder = wire.Folder,
                            Path = wire.Path,
                            RelativePath = wire.RelativePath,
                            RenamedFrom = wire.HasRenamedFrom ? wire.RenamedFrom : null,
                            Kind = wire.Kind,
                            Class = wire.Class,
                            Group = wire.HasGroup ? wire.Group : null,
                            Signal = wire.Signal,
                            Why = wire.Why,
                            ShortName = wire.HasShortName ? wire.ShortName : null,
                            RiskConfirmation = wire.HasRiskConfirmation ? wire.RiskConfirmation : null,
                            Conflict = wire.Conflict,
                            IsDirectory = wire.IsDirectory,
                            Bytes = wire.HasBytes ? (long?)wire.Bytes : null,
                            FileCount = wire.HasFileCount ? (int?)wire.FileCount : null,
                            BaseHash = wire.HasBaseHash ? wire.BaseHash : null,
                            HostHash = wire.HasHostHash ? wire.HostHash : null,
                            NewHash = wire.HasNewHash ? wire.NewHash : null,
                            BaseMode = wire.HasBaseMode ? (int?)wire.BaseMode : null,
                            Mode = wire.HasMode ? (int?)wire.Mode : null,
                            Additions = wire.HasAdditions ? (int?)wire.Additions : null,
                            Deletions = wire.HasDeletions ? (int?)wire.Deletions : null,
                            Writer = wire.Writer == null ? null : new SandboxChangeSetWriterInfo
                            {
                                LastWrittenBy = wire.Writer.HasLastWrittenBy ? wire.Writer.LastWrittenBy : null,
                                Executable = wire.Writer.HasExecutable ? wire.Writer.Executable : null,
                                Parent = wire.Writer.HasParent ? wire.Writer.Parent : null,
                                AlsoWrittenBy = wire.Writer.AlsoWrittenBy.Count == 0 ? null : wire.Writer.AlsoWrittenBy.ToList(),
                                Unknown = wire.Writer.HasUnknown && wire.Writer.Unknown
                            }
                        });
                    }

                    // A page without a next cursor ends the read.
                    if (!response.ChangeSetBuilt.HasNextCursor)
                    {
                        return result;
                    }

                    // A repeated cursor is refused to avoid an endless loop.
                    if (string.Equals(response.ChangeSetBuilt.NextCursor, pageCursor, StringComparison.Ordinal))
                    {
                        throw new InvalidDataException("The change set did not advance.");
                    }

                    cursor = response.ChangeSetBuilt.NextCursor;
                }

                // Exhausting 4096 pages without an ID change is not retried.
                if (!movedUnderRead)
                {
                    throw new InvalidDataException("The change set exceeded the page bound.");
                }
            }

            // Reached when all three passes saw the ID change.
            throw new InvalidDataException("The change set kept changing while it was read.");
        }

        /// <summary>
        /// Reads what a change holds on one side, one chunk per round trip, and checks the
        /// assembled bytes against the reported SHA-256. A result without inline bytes carries the
        /// reason none were returned.
        /// </summary>
        public SandboxFolderFileRead ReadSandboxFolderChange(string sandboxId, string slotId, string relativePath, string side)
        {
            // All four arguments must be non-empty.
            if (string.IsNullOrEmpty(sandboxId) || string.IsNullOrEmpty(slotId) ||
                string.IsNullOrEmpty(relativePath) || string.IsNullOrEmpty(side))
            {
                throw new ArgumentException("A sandbox ID, a slot ID, a path and a side are required.");
            }

            // Collects the inline chunks in order until the last one arrives.
            var accumulated = new MemoryStream();
            ulong offset = 0;
            // At most 256 chunks.
            for (int page = 0; page < 256; page++)
            {
                // The offset this chunk was requested from; 0 is left off the wire.
                ulong chunkOffset = offset;
                SandboxFileReadResponse reply = RoundTrip(delegate(ControlRequest request)
                {
                    var wire = new ReadSandboxFolderChangeRequest { SandboxId = sandboxId, SlotId = slotId, RelativePath = relativePath, Side = side };
                    if (chunkOffset != 0)
                    {
                        wire.Offset = chunkOffset;
                    }

                    request.ReadChange = wire;
                }).ChangeRead;
                // A missing reply payload ends the read with an exception.
                if (reply == null)
                {
                    throw new InvalidDataException("Folder change read response was incomplete.");
                }

                // Flags, size, hash and owner-readable path are taken from the latest reply, so
                // the hash checked below is the one on the final chunk.
                SandboxFolderFileRead result = Describe(reply);
                // A reply without inline bytes returns at once with its flags; the summary calls
                // this the reason no bytes were returned.
                if (!reply.HasInlineBytes)
                {
                    return result;
                }

                // The chunk's bytes are appended to those already gathered.
                reply.InlineBytes.WriteTo(accumulated);
                // A next offset means more chunks follow; it must be greater than the current
                // offset.
                if (reply.HasNextOffset)
                {
                    // An equal or smaller next offset, such as 4096 followed by 4096, would loop
                    // or go backwards and is refused.
                    if (reply.NextOffset <= offset)
                    {
                        throw new InvalidDataException("A base read did not advance.");
                    }

                    offset = reply.NextOffset;
                    continue;
                }

                // No next offset marks the final chunk, so the gathered bytes are complete.
                byte[] content = accumulated.ToArray();
                using (System.Security.Cryptography.SHA256 algorithm = System.Security.Cryptography.SHA256.Create())
                {
                    // The digest is rendered as "sha256:" followed by 64 lowercase hex characters,
                    // since SHA-256 gives 32 bytes and BitConverter writes two hex digits per byte
                    // with dashes that are then removed.
                    string digest = "sha256:" + BitConverter.ToString(algorithm.ComputeHash(content))
                        .Replace("-", string.Empty).ToLowerInvariant();
                    // An ordinal comparison, so the reported hash must match exactly, including
                    // case; a missing reported hash never matches.
                    if (!string.Equals(digest, result.Sha256, StringComparison.Ordinal))
                    {
                        throw new InvalidDataException("A base read's bytes do not match its hash.");
                    }
                }

                // Content is attached only after the hash has matched.
                result.Content = content;
                return result;
            }

            // Reached when 256 chunks still had a next offset.
            throw new InvalidDataException("A base read exceeded the chunk bound.");
        }

        /// <summary>
        /// Reads one file from a slot's host folder through the service.
        /// </summary>
        public SandboxFolderFileRead ReadSandboxSlotFile(string sandboxId, string slotId, string relativePath)
        {
            // All three arguments must be non-empty.
            if (string.IsNullOrEmpty(sandboxId) || string.IsNullOrEmpty(slotId) || string.IsNullOrEmpty(relativePath))
            {
                throw new ArgumentException("A sandbox ID, a slot ID and a path are required.");
            }

            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                request.ReadSlotFile = new ReadSandboxSlotFileRequest { SandboxId = sandboxId, SlotId = slotId, RelativePath = relativePath };
            });
            // Only the payload's presence is checked; Describe maps its optional fields.
            if (response.SlotFileRead == null)
            {
                throw new InvalidDataException("Slot file read response was incomplete.");
            }

            return Describe(response.SlotFileRead);
        }

        /// <summary>
        /// One level of one slot's host folder, listed through the service in pages, with each
        /// entry's hidden flag.
        /// </summary>
        public List<SandboxSlotDirectoryEntry> ListSandboxSlotDirectory(string sandboxId, string slotId, string relativePath)
        {
            // The relative path may be empty but not null; the IDs must be non-empty.
            if (string.IsNullOrEmpty(sandboxId) || string.IsNullOrEmpty(slotId) || relativePath == null)
            {
                throw new ArgumentException("A sandbox ID, a slot ID and a path are required.");
            }

            var result = new List<SandboxSlotDirectoryEntry>();
            string cursor = null;
            // At most 4096 pages.
            for (int page = 0; page < 4096; page++)
            {
                string pageCursor = cursor;
                ControlResponse response = RoundTrip(delegate(ControlRequest request)
                {
                    var wire = new ListSandboxSlotDirectoryRequest { SandboxId = sandboxId, SlotId = slotId, RelativePath = relativePath };
                    if (pageCursor != null)
                    {
                        wire.Cursor = pageCursor;
                    }

                    request.ListSlotDirectory = wire;
                });
                // Only the payload's presence is checked.
                if (response.SlotDirectoryListed == null)
                {
                    throw new InvalidDataException("Slot directory response was incomplete.");
                }

                // Each entry is copied; size is cast to long and the relative path is null when
                // absent.
                foreach (SlotDirectoryEntry entry in response.SlotDirectoryListed.Entries)
                {
                    result.Add(new SandboxSlotDirectoryEntry
                    {
                        Name = entry.Name,
                        RelativePath = entry.HasRelativePath ? entry.RelativePath : null,
                        Kind = entry.Kind,
                        SizeBytes = (long)entry.Size,
                        ModifiedAtUnixMs = entry.ModifiedAtUnixMs,
                        CreatedAtUnixMs = entry.CreatedAtUnixMs,
                        IsHidden = entry.IsHidden
                    });
                }

                // A page without a next cursor ends the listing.
                if (!response.SlotDirectoryListed.HasNextCursor)
                {
                    return result;
                }

                // A repeated cursor is refused.
                if (string.Equals(response.SlotDirectoryListed.NextCursor, pageCursor, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("Slot directory listing did not advance.");
                }

                cursor = response.SlotDirectoryListed.NextCursor;
            }

            // Reached when 4096 pages still had a next cursor.
            throw new InvalidDataException("Slot directory listing exceeded the page bound.");
        }

        /// <summary>
        /// Starts applying a slot's changes to the host; a null selection selects all.
        /// </summary>
        public SandboxFolderOperationInfo ApplySandboxFolder(string sandboxId, string slotId, string operationId, string expectedBaseTreeHash, string expectedSourceTreeHash, IEnumerable<string> selectPaths, IEnumerable<SandboxFolderResolutionInfo> resolutions, out SandboxFolderApplyPlanInfo plan)
        {
            // The sandbox, slot and operation IDs are required; the expected hashes may be null.
            if (string.IsNullOrEmpty(sandboxId) || string.IsNullOrEmpty(slotId) || string.IsNullOrEmpty(operationId))
            {
                throw new ArgumentException("A sandbox ID, a slot ID and an operation ID are required.");
            }

            // Null expected hashes are sent as empty strings.
            var move = new SandboxFolderMoveRequest
            {
                SandboxId = sandboxId,
                SlotId = slotId,
                OperationId = operationId,
                ExpectedBaseTreeHash = expectedBaseTreeHash ?? string.Empty,
                ExpectedSourceTreeHash = expectedSourceTreeHash ?? string.Empty
            };
            // A null selection sets SelectAll; an empty list selects nothing.
            if (selectPaths == null)
            {
                move.SelectAll = true;
            }
            else
            {
                move.SelectPaths.AddRange(selectPaths);
            }

            // A null resolution sequence sends none; each resolution's expected destination hash
            // is sent only when non-null.
            foreach (SandboxFolderResolutionInfo resolution in resolutions ?? new SandboxFolderResolutionInfo[0])
            {
                var wire = new SandboxFolderResolution { RelativePath = resolution.RelativePath, Take = resolution.Take };
                if (resolution.ExpectedDestinationHash != null)
                {
                    wire.ExpectedDestinationHash = resolution.ExpectedDestinationHash;
                }

                move.Resolutions.Add(wire);
            }

            // The request is built before RoundTrip, so the delegate only attaches it.
            ControlResponse response = RoundTrip(delegate(ControlRequest request) { request.ApplyToHost = move; });
            // The started operation is required; the plan is optional.
            if (response.ApplyStarted == null || response.ApplyStarted.Operation == null)
            {
                throw new InvalidDataException("Apply response was incomplete.");
            }

            // The plan is null when the service sends none.
            plan = response.ApplyStarted.Plan == null ? null : Describe(response.ApplyStarted.Plan);
            return Describe(response.ApplyStarted.Operation);
        }

        /// <summary>
        /// Starts refreshing a slot's base from its host folder; a null selection selects all.
        /// </summary>
        public SandboxFolderOperationInfo RefreshSandboxFolder(string sandboxId, string slotId, string operationId, string expectedBaseTreeHash, string expectedSourceTreeHash, IEnumerable<string> selectPaths, IEnumerable<SandboxFolderResolutionInfo> resolutions)
        {
            if (string.IsNullOrEmpty(sandboxId) || string.IsNullOrEmpty(slotId) || string.IsNullOrEmpty(operationId))
            {
                throw new ArgumentException("A sandbox ID, a slot ID and an operation ID are required.");
            }

            // Built by ToMove, which applies the same null rules as the apply method: empty
            // strings for null hashes and SelectAll for a null selection.
            SandboxFolderMoveRequest move = ToMove(sandboxId, slotId, operationId, expectedBaseTreeHash, expectedSourceTreeHash, selectPaths, resolutions);
            ControlResponse response = RoundTrip(delegate(ControlRequest request) { request.RefreshFromHost = move; });
            // The started operation is required.
            if (response.RefreshStarted == null || response.RefreshStarted.Operation == null)
            {
                throw new InvalidDataException("Refresh response was incomplete.");
            }

            return Describe(response.RefreshStarted.Operation);
        }

        /// <summary>
        /// Builds the request shared by the folder moves: null hashes become empty strings, a null
        /// selection sets SelectAll, and null resolutions add none.
        /// </summary>
        private static SandboxFolderMoveRequest ToMove(string sandboxId, string slotId, string operationId, string expectedBaseTreeHash, string expectedSourceTreeHash, IEnumerable<string> selectPaths, IEnumerable<SandboxFolderResolutionInfo> resolutions)
        {
            var move = new SandboxFolderMoveRequest
            {
                SandboxId = sandboxId,
                SlotId = slotId,
                OperationId = operationId,
                ExpectedBaseTreeHash = expectedBaseTreeHash ?? string.Empty,
                ExpectedSourceTreeHash = expectedSourceTreeHash ?? string.Empty
            };
            if (selectPaths == null)
            {
                move.SelectAll = true;
            }
            else
            {
                move.SelectPaths.AddRange(selectPaths);
            }

            foreach (SandboxFolderResolutionInfo resolution in resolutions ?? new SandboxFolderResolutionInfo[0])
            {
                var wire = new SandboxFolderResolution { RelativePath = resolution.RelativePath, Take = resolution.Take };
                if (resolution.ExpectedDestinationHash != null)
                {
                    wire.ExpectedDestinationHash = resolution.ExpectedDestinationHash;
                }

                move.Resolutions.Add(wire);
            }

            // Returned unsent; the caller attaches it in its delegate.
            return move;
        }

        /// <summary>
        /// The operation's apply plan with its current operation state, read in pages.
        /// </summary>
        public SandboxFolderApplyPlanInfo ListSandboxFolderApplyPlan(string operationId, out SandboxFolderOperationInfo operation)
        {
            // The operation ID is required.
            if (string.IsNullOrEmpty(operationId))
            {
                throw new ArgumentException("An operation ID is required.", "operationId");
            }

            // The plan summary is taken from the first page only; entries accumulate across pages.
            SandboxFolderApplyPlanInfo result = null;
            operation = null;
            uint? cursor = null;
            // At most 8192 pages.
            for (int page = 0; page < 8192; page++)
            {
                // The integer cursor this page was requested with; null on the first page.
                uint? pageCursor = cursor;
                ControlResponse response = RoundTrip(delegate(ControlRequest request)
                {
                    var wire = new ListSandboxFolderApplyPlanRequest { OperationId = operationId };
                    if (pageCursor.HasValue)
                    {
                        wire.Cursor = pageCursor.Value;
                    }

                    request.ListApplyPlan = wire;
                });
                // Plan and operation must be present on every page.
                if (response.ApplyPlanListed == null || response.ApplyPlanListed.Plan == null ||
                    response.ApplyPlanListed.Operation == null)
                {
                    throw new InvalidDataException("Apply plan response was incomplete.");
                }

                // Later pages' plan summaries are ignored.
                if (result == null)
                {
                    result = Describe(response.ApplyPlanListed.Plan);
                }

                // The operation is replaced on every page, so the out value reflects the last page
                // read.
                operation = Describe(response.ApplyPlanListed.Operation);
                // Entries are appended in page order; size is 0 when absent, and each flag is
                // false unless present and true.
                foreach (SandboxFolderApplyPlanEntry entry in response.ApplyPlanListed.Entries)
                {
                    result.Entries.Add(new SandboxFolderApplyPlanEntryInfo
                    {
                        Ordinal = (int)entry.Ordinal,
                        RelativePath = entry.RelativePath,
                        Action = entry.Action,
                        ExpectedHostHash = entry.ExpectedHostHash,
                        CopyHash = entry.HasCopyHash ? entry.CopyHash : null,
                        Size = entry.HasSize ? (long)entry.Size : 0,
                        ReadOnly = entry.HasReadOnly && entry.ReadOnly,
                        Reported = entry.HasReported && entry.Reported,
                        Applied = entry.HasApplied && entry.Applied
                    });
                }

                // A page without a next cursor ends the listing.
                if (!response.ApplyPlanListed.HasNextCursor)
                {
                    return result;
                }

                // After the first page, the next cursor must be strictly greater: cursor 100
                // followed by 100 or 90 is refused. The first page's next cursor is accepted
                // whatever it is.
                if (pageCursor.HasValue && response.ApplyPlanListed.NextCursor <= pageCursor.Value)
                {
                    throw new InvalidDataException("The apply plan listing did not advance.");
                }

                // Only a greater cursor is followed.
                cursor = response.ApplyPlanListed.NextCursor;
            }

            // Reached when 8192 pages still had a next cursor.
            throw new InvalidDataException("The apply plan exceeded the page bound.");
        }

        /// <summary>
        /// Records ordinals the caller performed since the last report; <paramref name="final"/>
        /// marks the last report.
        /// </summary>
        public SandboxFolderOperationInfo CompleteSandboxFolderApply(string operationId, IEnumerable<Tuple<int, string, int>> steps, bool final, out List<SandboxFolderApplyStepResultInfo> results)
        {
            // The operation ID is required; a null step list reports no steps.
            if (string.IsNullOrEmpty(operationId))
            {
                throw new ArgumentException("An operation ID is required.", "operationId");
            }

            var complete = new CompleteSandboxFolderApplyRequest { OperationId = operationId, Final = final };
            // Each tuple is ordinal, outcome name and Win32 error; the ordinal is cast to uint.
            foreach (Tuple<int, string, int> step in steps ?? new Tuple<int, string, int>[0])
            {
                var wire = new SandboxFolderApplyStepReport { Ordinal = (uint)step.Item1, Outcome = step.Item2 };
                // An error of 0 is left off the wire; any other value is sent.
                if (step.Item3 != 0)
                {
                    wire.Win32Error = (uint)step.Item3;
                }

                complete.Steps.Add(wire);
            }

            // The request is built outside the delegate and attached here.
            ControlResponse response = RoundTrip(delegate(ControlRequest request) { request.CompleteApply = complete; });
            // The updated operation is required.
            if (response.ApplyCompleted == null || response.ApplyCompleted.Operation == null)
            {
                throw new InvalidDataException("Complete-apply response was incomplete.");
            }

            // One result per ordinal the service reports; the reason is null when absent.
            results = new List<SandboxFolderApplyStepResultInfo>();
            foreach (SandboxFolderApplyStepResult result in response.ApplyCompleted.Results)
            {
                results.Add(new SandboxFolderApplyStepResultInfo { Ordinal = (int)result.Ordinal, Applied = result.Applied,
                    Reason = result.HasReason ? result.Reason : null });
            }

            // The operation state after this report.
            return Describe(response.ApplyCompleted.Operation);
        }

        /// <summary>
        /// Starts promoting the chosen change-set items to the host folders and returns the
        /// promotion id.
        /// </summary>
        public SandboxFolderOperationInfo PromoteSandboxChanges(string sandboxId, string changeSetId, IEnumerable<string> itemIds, IEnumerable<SandboxItemResolutionInfo> resolutions, out string promotionId)
        {
            // Forwards with no repository change IDs.
            return PromoteSandboxChanges(sandboxId, changeSetId, itemIds, resolutions, null, out promotionId);
        }

        public SandboxFolderOperationInfo PromoteSandboxChanges(string sandboxId, string changeSetId, IEnumerable<string> itemIds, IEnumerable<SandboxItemResolutionInfo> resolutions, IEnumerable<string> repositoryChangeIds, out string promotionId)
        {
            // Forwards with no commits to make.
            return PromoteSandboxChanges(sandboxId, changeSetId, itemIds, resolutions, repositoryChangeIds, null, out promotionId);
        }

        public SandboxFolderOperationInfo PromoteSandboxChanges(string sandboxId, string changeSetId, IEnumerable<string> itemIds, IEnumerable<SandboxItemResolutionInfo> resolutions, IEnumerable<string> repositoryChangeIds, IEnumerable<SandboxMakeCommitInfo> makeCommits, out string promotionId)
        {
            // The sandbox and change set IDs are required; every collection may be null.
            if (string.IsNullOrEmpty(sandboxId) || string.IsNullOrEmpty(changeSetId))
            {
                throw new ArgumentException("A sandbox ID and a change set ID are required.");
            }

            // Null item and repository change lists send empty lists.
            var promote = new PromoteSandboxChangesRequest { SandboxId = sandboxId, ChangeSetId = changeSetId };
            promote.ItemIds.AddRange(itemIds ?? new string[0]);
            promote.RepositoryChangeIds.AddRange(repositoryChangeIds ?? new string[0]);
            // Each commit to make carries its repository and message; its item IDs are sent only
            // when given.
            foreach (SandboxMakeCommitInfo make in makeCommits ?? new SandboxMakeCommitInfo[0])
            {
                var wire = new SandboxMakeCommit { RepositoryId = make.RepositoryId, Message = make.Message };
                if (make.ItemIds != null)
                {
                    wire.ItemIds.AddRange(make.ItemIds);
                }

                // An author is attached only when a name is given, with the email assigned
                // alongside it.
                if (make.AuthorName != null)
                {
                    wire.Author = new SandboxCommitAuthor { Name = make.AuthorName, Email = make.AuthorEmail };
                }

                promote.MakeCommits.Add(wire);
            }

            // Each resolution's take, staged ID and hash are sent only when non-null.
            foreach (SandboxItemResolutionInfo resolution in resolutions ?? new SandboxItemResolutionInfo[0])
            {
                var wire = new SandboxItemResolution { ItemId = resolution.ItemId };
                if (resolution.Take != null)
                {
                    wire.Take = resolution.Take;
                }

                if (resolution.StagedId != null)
                {
                    wire.StagedId = resolution.StagedId;
                }

                if (resolution.Sha256 != null)
                {
                    wire.Sha256 = resolution.Sha256;
                }

                promote.ItemResolutions.Add(wire);
            }

            ControlResponse response = RoundTrip(delegate(ControlRequest request) { request.Promote = promote; });
            // The started operation is required.
            if (response.PromotionStarted == null || response.PromotionStarted.Operation == null)
            {
                throw new InvalidDataException("Promote response was incomplete.");
            }

            // The promotion ID is set before Describe runs.
            promotionId = response.PromotionStarted.PromotionId;
            return Describe(response.PromotionStarted.Operation);
        }

        /// <summary>
        /// Starts undoing a promotion's entries.
        /// </summary>
        public SandboxFolderOperationInfo UndoSandboxPromotion(string sandboxId, string promotionId, IEnumerable<string> entryIds, bool andLater)
        {
            // The sandbox and promotion IDs are required.
            if (string.IsNullOrEmpty(sandboxId) || string.IsNullOrEmpty(promotionId))
            {
                throw new ArgumentException("A sandbox ID and a promotion ID are required.");
            }

            var undo = new UndoSandboxPromotionRequest { SandboxId = sandboxId, PromotionId = promotionId };
            // A null entry list sends an empty list.
            undo.EntryIds.AddRange(entryIds ?? new string[0]);
            // Only true is sent.
            if (andLater)
            {
                undo.AndLater = true;
            }

            ControlResponse response = RoundTrip(delegate(ControlRequest request) { request.UndoPromotion = undo; });
            // The started operation is required.
            if (response.UndoStarted == null || response.UndoStarted.Operation == null)
            {
                throw new InvalidDataException("Undo response was incomplete.");
            }

            return Describe(response.UndoStarted.Operation);
        }

        /// <summary>
        /// Stages a resolution's bytes from the caller's own file and returns the staged id and
        /// hash.
        /// </summary>
        public SandboxStagedResolutionInfo StageSandboxResolution(string sandboxId, string changeSetId, string itemId, string ownedPath)
        {
            // All four arguments must be non-empty.
            if (string.IsNullOrEmpty(sandboxId) || string.IsNullOrEmpty(changeSetId) ||
                string.IsNullOrEmpty(itemId) || string.IsNullOrEmpty(ownedPath))
            {
                throw new ArgumentException("A sandbox ID, a change set ID, an item ID and the owned file are required.");
            }

            StageSandboxResolutionResponse wire = RoundTrip(delegate(ControlRequest request)
            {
                request.StageResolution = new StageSandboxResolutionRequest
                {
                    SandboxId = sandboxId,
                    ChangeSetId = changeSetId,
                    ItemId = itemId,
                    OwnedPath = ownedPath
                };
            }).ResolutionStaged;
            // The staged ID and its hash are both required.
            if (wire == null || !wire.HasStagedId || !wire.HasSha256)
            {
                throw new InvalidDataException("Stage-resolution response was incomplete.");
            }

            // The byte count is cast from the wire to long.
            return new SandboxStagedResolutionInfo
            {
                StagedId = wire.StagedId,
                Sha256 = wire.Sha256,
                Bytes = (long)wire.Bytes
            };
        }

        /// <summary>
        /// The promotion operation's plan with its current operation state, read in pages.
        /// </summary>
        public SandboxPromotionPlanInfo ListSandboxPromotionPlan(string operationId, out SandboxFolderOperationInfo operation)
        {
            // The operation ID is required.
            if (string.IsNullOrEmpty(operationId))
            {
                throw new ArgumentException("An operation ID is required.", "operationId");
            }

            // The promotion ID and slots come from the first page; entries accumulate across
            // pages.
            SandboxPromotionPlanInfo result = null;
            operation = null;
            uint? cursor = null;
            // At most 8192 pages.
            for (int page = 0; page < 8192; page++)
            {
                uint? pageCursor = cursor;
                ControlResponse response = RoundTrip(delegate(ControlRequest request)
                {
                    var wire = new ListSandboxPromotionPlanRequest { OperationId = operationId };
                    if (pageCursor.HasValue)
                    {
                        wire.Cursor = pageCursor.Value;
                    }

                    request.ListPromotionPlan = wire;
                });
                // The operation and promotion ID are required on every page.
                if (response.PromotionPlanListed == null || response.PromotionPlanListed.Operation == null ||
                    !response.PromotionPlanListed.HasPromotionId)
                {
                    throw new InvalidDataException("Promotion plan response was incomplete.");
                }

                // Later pages' promotion ID and slots are ignored.
                if (result == null)
                {
                    result = new SandboxPromotionPlanInfo { PromotionId = response.PromotionPlanListed.PromotionId };
                    // Each slot's root file ID is copied out as a byte array; a missing relative
                    // path becomes an empty string.
                    foreach (SandboxPromotionPlanSlot slot in response.PromotionPlanListed.Slots)
                    {
                        result.Slots.Add(new SandboxPromotionPlanSlotInfo
                        {
                            SlotId = slot.SlotId,
                            CopyDirectory = slot.CopyDirectory,
                            RootVolumeSerial = slot.RootVolumeSerial,
                            RootFileId = slot.RootFileId.ToByteArray(),
                            RelativePath = slot.HasRelativePath ? slot.RelativePath : string.Empty
                        });
                    }
                }

                // The operation is replaced on every page, so the out value reflects the last page
                // read.
                operation = Describe(response.PromotionPlanListed.Operation);
                // Entries carry the apply-plan fields plus slot, source path and after-history;
                // the flags are false unless present and true.
                foreach (SandboxFolderApplyPlanEntry entry in response.PromotionPlanListed.Entries)
                {
                    result.Entries.Add(new SandboxFolderApplyPlanEntryInfo
                    {
                        Ordinal = (int)entry.Ordinal,
                        RelativePath = entry.RelativePath,
                        Action = entry.Action,
                        ExpectedHostHash = entry.ExpectedHostHash,
                        CopyHash = entry.HasCopyHash ? entry.CopyHash : null,
                        Size = entry.HasSize ? (long)entry.Size : 0,
                        ReadOnly = entry.HasReadOnly && entry.ReadOnly,
                        Reported = entry.HasReported && entry.Reported,
                        Applied = entry.HasApplied && entry.Applied,
                        SlotId = entry.HasSlotId ? entry.SlotId : null,
                        SourcePath = entry.HasSourcePath ? entry.SourcePath : null,
                        AfterHistory = entry.HasAfterHistory && entry.AfterHistory
                    });
                }

                // A page without a next cursor ends the listing.
                if (!response.PromotionPlanListed.HasNextCursor)
                {
                    return result;
                }

                // After the first page, the next cursor must be strictly greater than the one
                // sent.
                if (pageCursor.HasValue && response.PromotionPlanListed.NextCursor <= pageCursor.Value)
                {
                    throw new InvalidDataException("The promotion plan listing did not advance.");
                }

                cursor = response.PromotionPlanListed.NextCursor;
            }

            // Reached when 8192 pages still had a next cursor.
            throw new InvalidDataException("The promotion plan exceeded the page bound.");
        }

        /// <summary>
        /// Records ordinals the caller performed since the last report; <paramref name="final"/>
        /// marks the last report.
        /// </summary>
        public SandboxFolderOperationInfo CompleteSandboxPromotion(string operationId, IEnumerable<Tuple<int, string, int>> steps, bool final, out List<SandboxFolderApplyStepResultInfo> results)
        {
            // Forwards without requesting the history phase.
            return CompleteSandboxPromotion(operationId, steps, final, false, out results);
        }

        /// <summary>
        /// Records ordinals the caller performed since the last report; with
        /// <paramref name="moveHistory"/>, which cannot be combined with the final report, the
        /// history phase is requested.
        /// </summary>
        public SandboxFolderOperationInfo CompleteSandboxPromotion(string operationId, IEnumerable<Tuple<int, string, int>> steps, bool final, bool moveHistory, out List<SandboxFolderApplyStepResultInfo> results)
        {
            // The operation ID is required.
            if (string.IsNullOrEmpty(operationId))
            {
                throw new ArgumentException("An operation ID is required.", "operationId");
            }

            // Refused before sending: a final report cannot also request the history phase.
            if (moveHistory && final)
            {
                throw new ArgumentException("The history moves before the final report.", "moveHistory");
            }

            var complete = new CompleteSandboxPromotionRequest { OperationId = operationId, Final = final };
            // Only true is sent.
            if (moveHistory)
            {
                complete.MoveHistory = true;
            }

            // Same step encoding as folder apply: ordinal cast to uint, and a Win32 error of 0
            // omitted.
            foreach (Tuple<int, string, int> step in steps ?? new Tuple<int, string, int>[0])
            {
                var wire = new SandboxFolderApplyStepReport { Ordinal = (uint)step.Item1, Outcome = step.Item2 };
                if (step.Item3 != 0)
                {
                    wire.Win32Error = (uint)step.Item3;
                }

                complete.Steps.Add(wire);
            }

            // The request is attached unchanged.
            ControlResponse response = RoundTrip(delegate(ControlRequest request) { request.CompletePromotion = complete; });
            // The updated operation is required.
            if (response.PromotionCompleted == null || response.PromotionCompleted.Operation == null)
            {
                throw new InvalidDataException("Complete-promotion response was incomplete.");
            }

            // One result per ordinal the service reports.
            results = new List<SandboxFolderApplyStepResultInfo>();
            foreach (SandboxFolderApplyStepResult result in response.PromotionCompleted.Results)
            {
                results.Add(new SandboxFolderApplyStepResultInfo { Ordinal = (int)result.Ordinal, Applied = result.Applied,
                    Reason = result.HasReason ? result.Reason : null });
            }

            return Describe(response.PromotionCompleted.Operation);
        }

        /// <summary>
        /// The sandbox's promotion history with each promotion's entries, following the entry-page
        /// continuation of a promotion too large for one frame.
        /// </summary>
        public List<SandboxPromotionInfo> ListSandboxPromotions(string sandboxId)
        {
            // The sandbox ID is required.
            if (string.IsNullOrEmpty(sandboxId))
            {
                throw new ArgumentException("A sandbox ID is required.", "sandboxId");
            }

            // The promotion list is built across pages; a promotion split over pages is merged
            // into one entry.
            var result = new List<SandboxPromotionInfo>();
            string promotionCursor = null;
            uint? entryCursor = null;
            // At most 8192 pages.
            for (int page = 0; page < 8192; page++)
            {
                // The promotion and entry cursors sent with this page.
                string pagePromotion = promotionCursor;
                uint? pageEntry = entryCursor;
                ControlResponse response = RoundTrip(delegate(ControlRequest request)
                {
                    var wire = new ListSandboxPromotionsRequest { SandboxId = sandboxId };
                    if (pagePromotion != null)
                    {
                        wire.PromotionCursor = pagePromotion;
                    }

                    if (pageEntry.HasValue)
                    {
                        wire.EntryCursor = pageEntry.Value;
                    }

                    request.ListPromotions = wire;
                });
                // Only the payload's presence is checked.
                if (response.PromotionsListed == null)
                {
                    throw new InvalidDataException("Promotion list response was incomplete.");
                }

                foreach (SandboxPromotionSummary summary in response.PromotionsListed.Promotions)
                {
                    // A summary whose ID equals the last promotion in the result continues it
                    // rather than adding a new promotion, so a large promotion's entries split
                    // over pages end up under one item.
                    SandboxPromotionInfo promotion = result.Count > 0 && string.Equals(result[result.Count - 1].Id, summary.Id, StringComparison.Ordinal)
                        ? result[result.Count - 1]
                        : null;
                    if (promotion == null)
                    {
                        // Times are read from Unix milliseconds; finish and undo-until times are
                        // null when absent.
                        promotion = new SandboxPromotionInfo
                        {
                            Id = summary.Id,
                            SandboxId = summary.SandboxId,
                            ChangeSetId = summary.ChangeSetId,
                            At = DateTimeOffset.FromUnixTimeMilliseconds(summary.AtUnixMs),
                            FinishedAt = summary.HasFinishedAtUnixMs ? (DateTimeOffset?)DateTimeOffset.FromUnixTimeMilliseconds(summary.FinishedAtUnixMs) : (DateTimeOffset?)null,
                            State = summary.State,
                            UndoUntil = summary.HasUndoUntilUnixMs ? (DateTimeOffset?)DateTimeOffset.FromUnixTimeMilliseconds(summary.UndoUntilUnixMs) : (DateTimeOffset?)null,
                            FileCount = (int)summary.FileCount,
                            ErrorMessage = summary.HasErrorMessage ? summary.ErrorMessage : null,
                            ByPerson = summary.ByPerson,
                            RunningOperationId = summary.HasRunningOperationId ? summary.RunningOperationId : null
                        };
                        result.Add(promotion);
                    }

                    // Entries are appended to the new or continued promotion in page order.
                    foreach (SandboxPromotionEntrySummary entry in summary.Entries)
                    {
                        promotion.Entries.Add(new SandboxPromotionEntryInfo
                        {
                            Id = entry.Id,
                            ItemId = entry.ItemId,
                            SlotId = entry.SlotId,
                            RelativePath = entry.RelativePath,
                            Action = entry.Action,
                            Class = entry.Class,
                            Signal = entry.Signal,
                            Undo = entry.Undo,
                            UndoneAt = entry.HasUndoneAtUnixMs ? (DateTimeOffset?)DateTimeOffset.FromUnixTimeMilliseconds(entry.UndoneAtUnixMs) : (DateTimeOffset?)null,
                            ChangedAt = entry.HasChangedAtUnixMs ? (DateTimeOffset?)DateTimeOffset.FromUnixTimeMilliseconds(entry.ChangedAtUnixMs) : (DateTimeOffset?)null,
                            Ref = entry.HasRef ? entry.Ref : null,
                            RefKind = entry.HasRefKind ? entry.RefKind : null,
                            WorkingCopyUpdated = entry.HasWorkingCopyUpdated ? (bool?)entry.WorkingCopyUpdated : (bool?)null
                        });
                    }
                }

                // A page without a next promotion cursor ends the listing, whatever the entry
                // cursor says.
                if (!response.PromotionsListed.HasNextPromotionCursor)
                {
                    return result;
                }

                // An absent entry cursor is null.
                uint? nextEntry = response.PromotionsListed.HasNextEntryCursor ? (uint?)response.PromotionsListed.NextEntryCursor : (uint?)null;
                // No advance means the same promotion cursor and an entry cursor not greater than
                // before, with absent counting as 0. For example, "p1" with entry 50 followed by
                // "p1" with 50 is refused, while "p1" with 50 followed by "p1" with 80 continues.
                if (string.Equals(response.PromotionsListed.NextPromotionCursor, pagePromotion, StringComparison.Ordinal) &&
                    nextEntry.GetValueOrDefault() <= pageEntry.GetValueOrDefault())
                {
                    throw new InvalidDataException("The promotion listing did not advance.");
                }

                // Both cursors move together, so the next request resumes inside or after that
                // promotion.
                promotionCursor = response.PromotionsListed.NextPromotionCursor;
                entryCursor = nextEntry;
            }

            // Reached when 8192 pages still had a next cursor.
            throw new InvalidDataException("The promotion listing exceeded the page bound.");
        }

        /// <summary>
        /// Maps a plan summary; the root file ID is copied out as bytes, and a missing relative
        /// path becomes an empty string.
        /// </summary>
        private static SandboxFolderApplyPlanInfo Describe(SandboxFolderApplyPlanSummary summary)
        {
            return new SandboxFolderApplyPlanInfo
            {
                EntryCount = (int)summary.EntryCount,
                CopyDirectory = summary.CopyDirectory,
                RootVolumeSerial = summary.RootVolumeSerial,
                RootFileId = summary.RootFileId.ToByteArray(),
                RelativePath = summary.HasRelativePath ? summary.RelativePath : string.Empty
            };
        }

        /// <summary>
        /// Maps a file read reply; the two flags are false unless present and true, and the size,
        /// hash and path are null when absent. Content is attached separately by the caller.
        /// </summary>
        private static SandboxFolderFileRead Describe(SandboxFileReadResponse reply)
        {
            return new SandboxFolderFileRead
            {
                TooLarge = reply.HasTooLarge && reply.TooLarge,
                BaseUnavailable = reply.HasBaseUnavailable && reply.BaseUnavailable,
                Bytes = reply.HasBytes ? (long?)reply.Bytes : null,
                Sha256 = reply.HasSha256 ? reply.Sha256 : null,
                OwnerReadablePath = reply.HasOwnerReadablePath ? reply.OwnerReadablePath : null
            };
        }

        /// <summary>
        /// Binds a folder slot to an override path.
        /// </summary>
        public CataloguedSandboxInfo BindSandboxFolder(string sandboxId, string slotId, ulong expectedRevision, string overridePath)
        {
            // All three values must be non-empty.
            if (string.IsNullOrEmpty(sandboxId) || string.IsNullOrEmpty(slotId) || string.IsNullOrEmpty(overridePath))
            {
                throw new ArgumentException("A sandbox ID, a slot ID and a path are required.");
            }

            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                request.BindFolder = new BindSandboxFolderRequest
                {
                    SandboxId = sandboxId,
                    SlotId = slotId,
                    ExpectedRevision = expectedRevision,
                    OverridePath = overridePath
                };
            });
            // Describe validates the returned summary.
            if (response.FolderBound == null)
            {
                throw new InvalidDataException("Bind-folder response was incomplete.");
            }

            return Describe(response.FolderBound.Sandbox);
        }

        /// <summary>
        /// Rebinds the sandbox and its contexts to the sandbox's current directory. Returns the
        /// count of contexts rebound.
        /// </summary>
        public int RebindSandbox(string sandboxId, out CataloguedSandboxInfo sandbox)
        {
            // The sandbox ID is required.
            if (string.IsNullOrEmpty(sandboxId))
            {
                throw new ArgumentException("A sandbox ID is required.", "sandboxId");
            }

            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                request.RebindSandbox = new RebindSandboxRequest { SandboxId = sandboxId };
            });
            // The summary itself must also be present, not just the payload.
            if (response.SandboxRebound == null || response.SandboxRebound.Sandbox == null)
            {
                throw new InvalidDataException("Rebind response was incomplete.");
            }

            sandbox = Describe(response.SandboxRebound.Sandbox);
            // The rebound-context count is cast to int.
            return (int)response.SandboxRebound.ReboundContexts;
        }

        /// <summary>
        /// The folder operation's state and progress.
        /// </summary>
        public SandboxFolderOperationInfo QuerySandboxFolderOperation(string operationId)
        {
            // The operation ID is required.
            if (string.IsNullOrEmpty(operationId))
            {
                throw new ArgumentException("An operation ID is required.", "operationId");
            }

            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                request.OperationStatus = new QuerySandboxFolderOperationRequest { OperationId = operationId };
            });
            // The operation must be present.
            if (response.OperationReported == null || response.OperationReported.Operation == null)
            {
                throw new InvalidDataException("Folder operation status response was incomplete.");
            }

            return Describe(response.OperationReported.Operation);
        }

        /// <summary>
        /// Requests cancellation of a folder operation and returns at once.
        /// </summary>
        public SandboxFolderOperationInfo CancelSandboxFolderOperation(string operationId)
        {
            // The operation ID is required; the call does not wait for the cancellation to take
            // effect.
            if (string.IsNullOrEmpty(operationId))
            {
                throw new ArgumentException("An operation ID is required.", "operationId");
            }

            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                request.CancelOperation = new CancelSandboxFolderOperationRequest { OperationId = operationId };
            });
            // The operation must be present; its state shows how far cancellation has gone.
            if (response.OperationCancelRequested == null || response.OperationCancelRequested.Operation == null)
            {
                throw new InvalidDataException("Folder operation cancel response was incomplete.");
            }

            return Describe(response.OperationCancelRequested.Operation);
        }

        /// <summary>
        /// Maps a folder operation; counters are cast from the wire to long, the flags are false
        /// unless present and true, and other optional fields become null.
        /// </summary>
        private static SandboxFolderOperationInfo Describe(FolderOperation operation)
        {
            var info = new SandboxFolderOperationInfo
            {
                OperationId = operation.OperationId,
                SandboxId = operation.HasSandboxId ? operation.SandboxId : null,
                SlotId = operation.HasSlotId ? operation.SlotId : null,
                Kind = operation.Kind,
                State = operation.State,
                FilesDone = (long)operation.FilesDone,
                FilesTotal = (long)operation.FilesTotal,
                BytesDone = (long)operation.BytesDone,
                BytesTotal = (long)operation.BytesTotal,
                SkippedTruncated = operation.HasSkippedTruncated && operation.SkippedTruncated,
                NewBaseTreeHash = operation.HasNewBaseTreeHash ? operation.NewBaseTreeHash : null,
                ErrorCode = operation.HasErrorCode ? (int?)operation.ErrorCode : null,
                ErrorStage = operation.HasErrorStage ? operation.ErrorStage : null,
                ErrorMessage = operation.HasErrorMessage ? operation.ErrorMessage : null,
                AwaitingClient = operation.HasAwaitingClient && operation.AwaitingClient,
                PlanExpiresAtUnixMs = operation.HasPlanExpiresAtUnixMs ? (long?)operation.PlanExpiresAtUnixMs : null
            };
            // Every skipped entry is copied with its reason.
            foreach (FolderSkippedEntry skipped in operation.Skipped)
            {
                info.Skipped.Add(new SandboxFolderSkippedEntry { RelativePath = skipped.RelativePath, Reason = skipped.Reason });
            }

            return info;
        }

        /// <summary>
        /// Sets or clears the sandbox palette color; null clears it.
        /// </summary>
        public CataloguedSandboxInfo SetSandboxColor(string sandboxId, ulong expectedRevision, string color)
        {
            // The sandbox ID is required.
            if (string.IsNullOrEmpty(sandboxId))
            {
                throw new ArgumentException("A sandbox ID is required.", "sandboxId");
            }

            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                var wire = new SetSandboxColorRequest
                {
                    SandboxId = sandboxId,
                    ExpectedRevision = expectedRevision
                };
                // Null leaves the color off the wire, which per the summary clears it.
                if (color != null)
                {
                    wire.Color = color;
                }

                request.SetColor = wire;
            });
            // Describe validates the returned summary.
            if (response.ColorSet == null)
            {
                throw new InvalidDataException("Sandbox color response was incomplete.");
            }

            return Describe(response.ColorSet.Sandbox);
        }

        /// <summary>
        /// Moves the sandbox between sandboxed and native mode.
        /// </summary>
        public CataloguedSandboxInfo SetSandboxing(string sandboxId, ulong expectedRevision, bool sandboxing)
        {
            // The sandbox ID is required; the flag is always sent.
            if (string.IsNullOrEmpty(sandboxId))
            {
                throw new ArgumentException("A sandbox ID is required.", "sandboxId");
            }

            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                request.SetSandboxing = new SetSandboxingRequest
                {
                    SandboxId = sandboxId,
                    ExpectedRevision = expectedRevision,
                    Sandboxing = sandboxing
                };
            });
            // Describe validates the returned summary.
            if (response.SandboxingSet == null)
            {
                throw new InvalidDataException("Sandboxing response was incomplete.");
            }

            return Describe(response.SandboxingSet.Sandbox);
        }

        /// <summary>
        /// Creates a workspace and returns its key.
        /// </summary>
        public string CreateWorkspace(string workspaceId)
        {
            // The workspace ID is required.
            if (string.IsNullOrEmpty(workspaceId))
            {
                throw new ArgumentException("A workspace ID is required.", "workspaceId");
            }

            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                request.CreateWorkspace = new CreateWorkspaceRequest { WorkspaceId = workspaceId };
            });
            // The workspace key is required.
            if (response.WorkspaceCreated == null || !response.WorkspaceCreated.HasWorkspaceKey)
            {
                throw new InvalidDataException("Workspace creation response was incomplete.");
            }

            return response.WorkspaceCreated.WorkspaceKey;
        }

        /// <summary>
        /// Lists the service's workspaces with their associated context counts.
        /// </summary>
        public List<WorkspaceInfo> ListWorkspaces()
        {
            // An empty request lists every workspace.
            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                request.ListWorkspaces = new ListWorkspacesRequest();
            });
            if (response.WorkspacesListed == null)
            {
                throw new InvalidDataException("Workspace list response was incomplete.");
            }

            List<WorkspaceInfo> result = new List<WorkspaceInfo>();
            // Each workspace's context count is cast to int.
            foreach (WorkspaceDescriptor wire in response.WorkspacesListed.Workspaces)
            {
                result.Add(new WorkspaceInfo
                {
                    WorkspaceId = wire.WorkspaceId,
                    WorkspaceKey = wire.WorkspaceKey,
                    AssociatedContextCount = (int)wire.AssociatedContextCount
                });
            }

            return result;
        }

        /// <summary>
        /// Associates an existing isolation context with one workspace.
        /// </summary>
        public void AssociateContextWorkspace(string isolationContextId, string workspaceId)
        {
            // Both IDs must be non-empty.
            if (string.IsNullOrEmpty(isolationContextId))
            {
                throw new ArgumentException("An isolation context ID is required.", "isolationContextId");
            }

            if (string.IsNullOrEmpty(workspaceId))
            {
                throw new ArgumentException("A workspace ID is required.", "workspaceId");
            }

            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                request.AssociateContextWorkspace = new AssociateContextWorkspaceRequest
                {
                    IsolationContextId = isolationContextId,
                    WorkspaceId = workspaceId
                };
            });
            // Only the payload's presence is checked.
            if (response.ContextWorkspaceAssociated == null)
            {
                throw new InvalidDataException("Workspace association response was incomplete.");
            }
        }

        /// <summary>
        /// Removes a context's current workspace association.
        /// </summary>
        public void DisassociateContextWorkspace(string isolationContextId)
        {
            // The context ID is required.
            if (string.IsNullOrEmpty(isolationContextId))
            {
                throw new ArgumentException("An isolation context ID is required.", "isolationContextId");
            }

            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                request.DisassociateContextWorkspace = new DisassociateContextWorkspaceRequest
                {
                    IsolationContextId = isolationContextId
                };
            });
            // Only the payload's presence is checked.
            if (response.ContextWorkspaceDisassociated == null)
            {
                throw new InvalidDataException("Workspace disassociation response was incomplete.");
            }
        }

        /// <summary>
        /// Destroys a workspace only if it is empty, and reports whether it was destroyed.
        /// </summary>
        public bool DestroyWorkspaceIfEmpty(string workspaceId)
        {
            // The workspace ID is required.
            if (string.IsNullOrEmpty(workspaceId))
            {
                throw new ArgumentException("A workspace ID is required.", "workspaceId");
            }

            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                request.DestroyWorkspaceIfEmpty = new DestroyWorkspaceIfEmptyRequest
                {
                    WorkspaceId = workspaceId
                };
            });
            // The destroyed flag is required; false means the workspace was not empty.
            if (response.WorkspaceDestroyed == null || !response.WorkspaceDestroyed.HasDestroyed)
            {
                throw new InvalidDataException("Workspace destruction response was incomplete.");
            }

            return response.WorkspaceDestroyed.Destroyed;
        }

        /// <summary>
        /// Reports whether the service's recovery gate is active, with ObjectKind/ObjectId/ReasonCode
        /// items, optionally for one isolation context.
        /// </summary>
        public RecoveryReport QueryRecoveryStatus(string isolationContextId = null)
        {
            // Forwards with no scope.
            return QueryRecoveryStatus(isolationContextId, null);
        }

        /// <summary>
        /// As the one-argument query, scoped to the named sandbox.
        /// </summary>
        public RecoveryReport QueryRecoveryStatus(string isolationContextId, string scopeSandboxId)
        {
            // An unscoped call needs no capability check; a scoped one may add a GetCapabilities
            // round trip.
            RequireScopedContextsIf(scopeSandboxId);

            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                var recovery = new QueryRecoveryStatusRequest();
                // Filters are sent only when non-empty, so no arguments asks about the whole
                // service.
                if (!string.IsNullOrEmpty(isolationContextId))
                {
                    recovery.IsolationContextId = isolationContextId;
                }

                if (!string.IsNullOrEmpty(scopeSandboxId))
                {
                    recovery.ScopeSandboxId = scopeSandboxId;
                }

                request.QueryRecoveryStatus = recovery;
            });
            // The gate flag is required, unlike in QuerySandboxContentOperation, which reads the
            // same response.
            if (response.RecoveryStatus == null || !response.RecoveryStatus.HasRecoveryGateActive)
            {
                throw new InvalidDataException("Recovery status response was incomplete.");
            }

            // Truncated is false unless present and true.
            RecoveryReport result = new RecoveryReport
            {
                RecoveryGateActive = response.RecoveryStatus.RecoveryGateActive,
                Truncated = response.RecoveryStatus.HasTruncated && response.RecoveryStatus.Truncated
            };
            // Each item is copied as kind, ID and reason code.
            foreach (RecoveryItem item in response.RecoveryStatus.Items)
            {
                result.Items.Add(new RecoveryReportItem
                {
                    ObjectKind = item.ObjectKind,
                    ObjectId = item.ObjectId,
                    ReasonCode = item.ReasonCode
                });
            }

            return result;
        }

        /// <summary>
        /// Removes the durable ownership and delegation state of one isolation context.
        /// </summary>
        public void AbandonIsolationContext(string isolationContextId)
        {
            // Forwards with no scope.
            AbandonIsolationContext(isolationContextId, null);
        }

        /// <summary>
        /// As the one-argument abandon, scoped to the named sandbox.
        /// </summary>
        public void AbandonIsolationContext(string isolationContextId, string scopeSandboxId)
        {
            // The context ID is required.
            if (string.IsNullOrEmpty(isolationContextId))
            {
                throw new ArgumentException("An isolation context ID is required.", "isolationContextId");
            }

            // A scoped abandon is refused before sending when scopes are unsupported.
            RequireScopedContextsIf(scopeSandboxId);

            // Only the payload's presence is checked.
            if (RoundTrip(delegate(ControlRequest request)
            {
                var abandon = new AbandonIsolationContextRequest
                {
                    IsolationContextId = isolationContextId,
                };
                if (!string.IsNullOrEmpty(scopeSandboxId))
                {
                    abandon.ScopeSandboxId = scopeSandboxId;
                }
                request.AbandonIsolationContext = abandon;
            }).IsolationContextAbandoned == null)
            {
                throw new InvalidDataException("Context abandon response was incomplete.");
            }
        }

        /// <summary>
        /// Lists residual AppContainer grant facts across all isolation contexts. Reporting only.
        /// </summary>
        public RecoveryReport ListResidualGrants()
        {
            // An empty request lists residual grants across every context.
            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                request.ListResidualGrants = new ListResidualGrantsRequest();
            });
            // The truncated flag is required.
            if (response.ResidualGrantsListed == null || !response.ResidualGrantsListed.HasTruncated)
            {
                throw new InvalidDataException("Residual grant listing response was incomplete.");
            }

            // Reuses RecoveryReport; the gate flag is always false here because this response
            // carries none.
            RecoveryReport result = new RecoveryReport
            {
                RecoveryGateActive = false,
                Truncated = response.ResidualGrantsListed.Truncated
            };
            // Items are copied the same way as in QueryRecoveryStatus.
            foreach (RecoveryItem item in response.ResidualGrantsListed.Items)
            {
                result.Items.Add(new RecoveryReportItem
                {
                    ObjectKind = item.ObjectKind,
                    ObjectId = item.ObjectId,
                    ReasonCode = item.ReasonCode
                });
            }

            return result;
        }

        /// <summary>
        /// Repairs one context's unresolved relationship edges, optionally searching a relocation
        /// root. Abandoning unresolved grants is refused before anything is sent.
        /// </summary>
        public ContextRepairOutcome RepairIsolationContext(
            string isolationContextId,
            string relocationSearchRoot = null,
            bool abandonUnresolvedGrants = false)
        {
            // Forwards with no scope.
            return RepairIsolationContext(isolationContextId, relocationSearchRoot, abandonUnresolvedGrants, null);
        }

        /// <summary>
        /// As the three-argument repair, scoped to the named sandbox.
        /// </summary>
        public ContextRepairOutcome RepairIsolationContext(
            string isolationContextId,
            string relocationSearchRoot,
            bool abandonUnresolvedGrants,
            string scopeSandboxId)
        {
            // The context ID is required.
            if (string.IsNullOrEmpty(isolationContextId))
            {
                throw new ArgumentException("An isolation context ID is required.", "isolationContextId");
            }

            // Abandoning unresolved grants is always refused before sending, so the request below
            // only ever carries false for it.
            if (abandonUnresolvedGrants)
            {
                throw new NotSupportedException(
                    "Unresolved AppContainer grants cannot be abandoned; every residual ACE must be " +
                    "located and verified removed.");
            }

            // Checked after the abandon refusal, so a refused call costs no round trip.
            RequireScopedContextsIf(scopeSandboxId);

            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                var repair = new RepairIsolationContextRequest
                {
                    IsolationContextId = isolationContextId,
                    AbandonUnresolvedGrants = abandonUnresolvedGrants,
                };
                // The relocation root and scope are sent only when non-empty.
                if (!string.IsNullOrEmpty(relocationSearchRoot))
                {
                    repair.RelocationSearchRoot = relocationSearchRoot;
                }
                if (!string.IsNullOrEmpty(scopeSandboxId))
                {
                    repair.ScopeSandboxId = scopeSandboxId;
                }
                request.RepairIsolationContext = repair;
            });
            // Repaired and remaining counts are required; context state is optional.
            if (response.IsolationContextRepaired == null ||
                !response.IsolationContextRepaired.HasRepairedEdges ||
                !response.IsolationContextRepaired.HasRemainingUnresolved)
            {
                throw new InvalidDataException("Context repair response was incomplete.");
            }

            // Counts are cast to int; the state is null when absent.
            return new ContextRepairOutcome
            {
                ContextState = response.IsolationContextRepaired.HasContextState
                    ? (uint?)response.IsolationContextRepaired.ContextState
                    : null,
                RepairedEdges = (int)response.IsolationContextRepaired.RepairedEdges,
                RemainingUnresolved = (int)response.IsolationContextRepaired.RemainingUnresolved
            };
        }

        /// <summary>
        /// Asks the service to clear its storage-access gate and reports whether it was cleared.
        /// </summary>
        public bool RepairStorageRoot(bool acknowledgeQuarantinedAuthority)
        {
            // The acknowledgement flag is always sent, including false.
            ControlResponse response = RoundTrip(delegate(ControlRequest request)
            {
                request.RepairStorageRoot = new RepairStorageRootRequest
                {
                    AcknowledgeQuarantinedAuthority = acknowledgeQuarantinedAuthority,
                };
            });
            // The gate-cleared flag is required and is the whole result.
            if (response.StorageRootRepaired == null || !response.StorageRootRepaired.HasGateCleared)
            {
                throw new InvalidDataException("Storage root repair response was incomplete.");
            }

            return response.StorageRootRepaired.GateCleared;
        }

        /// <summary>
        /// Maps the two defined rights; any other value throws ArgumentOutOfRangeException, which
        /// in CreateResourceGrant happens before anything is sent.
        /// </summary>
        private static ResourceGrantRightsWire ToProtocol(ResourceGrantRights rights)
        {
            switch (rights)
            {
                case ResourceGrantRights.ReadOnly:
                    return ResourceGrantRightsWire.GrantReadOnly;

                case ResourceGrantRights.ReadWrite:
                    return ResourceGrantRightsWire.GrantReadWrite;

                default:
                    throw new ArgumentOutOfRangeException("rights");
            }
        }

        /// <summary>
        /// Grant ID, resource ID, rights and state are required; unknown rights throw rather than
        /// being widened or narrowed.
        /// </summary>
        private static ResourceGrant FromProtocol(ResourceGrantDescriptor descriptor)
        {
            if (!descriptor.HasGrantId || !descriptor.HasResourceId || !descriptor.HasRights || !descriptor.HasState)
            {
                throw new InvalidDataException("Resource grant descriptor was incomplete.");
            }

            ResourceGrantRights rights;
            switch (descriptor.Rights)
            {
                case ResourceGrantRightsWire.GrantReadOnly:
                    rights = ResourceGrantRights.ReadOnly;
                    break;

                case ResourceGrantRightsWire.GrantReadWrite:
                    rights = ResourceGrantRights.ReadWrite;
                    break;

                default:
                    throw new InvalidDataException("Resource grant descriptor carried unknown rights.");
            }

            // Optional keys and incarnation become null, and a missing version becomes 0.
            return new ResourceGrant
            {
                GrantId = descriptor.GrantId,
                ResourceId = descriptor.ResourceId,
                Rights = rights,
                State = descriptor.State,
                IsolationContextKey = descriptor.HasIsolationContextKey ? descriptor.IsolationContextKey : null,
                IsolationContextIncarnation = descriptor.HasIsolationContextIncarnation ? descriptor.IsolationContextIncarnation : null,
                WorkspaceKeyAtGrant = descriptor.HasWorkspaceKeyAtGrant ? descriptor.WorkspaceKeyAtGrant : null,
                Version = descriptor.HasVersion ? descriptor.Version : 0,
            };
        }

        /// <summary>
        /// The one path by which every request reaches the service. It reconnects if needed, builds
        /// the envelope, lets the caller fill the body, writes one frame and reads one back, then
        /// checks metadata, request ID, version and error in that order before returning the
        /// response.
        /// </summary>
        private ControlResponse RoundTrip(Action<ControlRequest> configure)
        {
            // Reconnects when the last connect failed and left _stream null, or when this
            // connection has carried 32 requests.
            if (_stream == null || _requestsOnConnection >= 32)
            {
                if (_stream != null)
                {
                    // The old pipe is closed before Connect opens a new one.
                    _stream.Dispose();
                    _stream = null;
                }

                Connect();
            }

            // A fresh random ID per request; the response must echo the same 16 bytes.
            byte[] requestIdentifier = Guid.NewGuid().ToByteArray();
            var request = new ControlRequest
            {
                ProtocolVersion = 2u,
                RequestId = ByteString.CopyFrom(requestIdentifier)
            };
            // The caller's delegate runs here; an exception it throws leaves before the count
            // rises and before anything is written.
            configure(request);

            // Counted before writing, so a request whose write or read fails still counts toward
            // the 32.
            _requestsOnConnection++;
            WriteFrame(request.ToByteArray());
            // Google.Protobuf throws InvalidProtocolBufferException for bytes that do not parse as
            // a ControlResponse.
            ControlResponse response = ControlResponse.Parser.ParseFrom(ReadFrame());
            // Protocol version and request ID must both be present before anything else is read.
            if (!response.HasProtocolVersion || !response.HasRequestId)
            {
                throw new InvalidDataException("Hardened control response was missing required metadata.");
            }

            // Compares the echoed ID byte by byte with the one sent.
            if (!response.RequestId.ToByteArray().SequenceEqual(requestIdentifier))
            {
                // A mismatched ID that still carries a coded error is raised as that error;
                // without one, the mismatch itself is reported.
                if (response.Error != null && response.Error.HasCode)
                {
                    throw CreateControlException(response.Error);
                }

                throw new InvalidDataException("Hardened control response request identifier did not match.");
            }

            // Checked after the ID so a mismatch is reported first.
            if (response.ProtocolVersion != 2u)
            {
                throw new InvalidDataException("Hardened control response used an unexpected protocol version.");
            }

            // An error payload without a code is refused as malformed rather than mapped.
            if (response.Error != null)
            {
                if (!response.Error.HasCode)
                {
                    throw new InvalidDataException("Hardened control error was missing its error code.");
                }

                // A coded error is raised as a ControlException or one of its subclasses.
                throw CreateControlException(response.Error);
            }

            return response;
        }

        /// <summary>
        /// Picks the exception type from the error's stage string; six stages have their own
        /// subclasses, and every other stage, or none, gives a plain ControlException.
        /// </summary>
        private static ControlException CreateControlException(ControlError error)
        {
            string stage = error.HasStage ? error.Stage : null;
            string diagnostic = error.HasDiagnostic ? error.Diagnostic : null;
            // Stage strings are compared ordinally, so the case must match exactly.
            if (string.Equals(stage, "sandboxContentLiveSession", StringComparison.Ordinal))
            {
                return new SandboxContentLiveSessionException(error.Code, stage, diagnostic);
            }

            // The stale-manifest and source-changed errors carry the expected and actual hashes,
            // each null when absent.
            if (string.Equals(stage, "sandboxContentStaleManifest", StringComparison.Ordinal))
            {
                return new SandboxContentStaleManifestException(
                    error.Code,
                    stage,
                    diagnostic,
                    error.HasExpectedManifestHash ? error.ExpectedManifestHash : null,
                    error.HasActualManifestHash ? error.ActualManifestHash : null);
            }

            if (string.Equals(stage, "sandboxContentSourceChanged", StringComparison.Ordinal))
            {
                return new SandboxContentSourceChangedException(
                    error.Code,
                    stage,
                    diagnostic,
                    error.HasExpectedManifestHash ? error.ExpectedManifestHash : null,
                    error.HasActualManifestHash ? error.ActualManifestHash : null);
            }

            // The busy-target error carries the Win32 error only.
            if (string.Equals(stage, "sandboxContentTargetBusy", StringComparison.Ordinal))
            {
                return new SandboxContentTargetBusyException(
                    error.Code,
                    stage,
                    error.HasWin32Error ? (int?)error.Win32Error : null,
                    diagnostic);
            }

            if (string.Equals(stage, "sandboxContentIncarnation", StringComparison.Ordinal))
            {
                return new SandboxContentIncarnationException(error.Code, stage, diagnostic);
            }

            if (string.Equals(stage, "sandboxContentOperationConflict", StringComparison.Ordinal))
            {
                return new SandboxContentOperationConflictException(error.Code, stage, diagnostic);
            }

            // The general form carries the code, stage, Win32 error, NT status and diagnostic,
            // with absent values null.
            return new ControlException(
                error.Code,
                stage,
                error.HasWin32Error ? (int?)error.Win32Error : null,
                error.HasNtStatus ? (int?)error.NtStatus : null,
                diagnostic);
        }

        /// <summary>
        /// Writes one request as a 4-byte length followed by the payload.
        /// </summary>
        private void WriteFrame(byte[] payload)
        {
            // An empty payload or one over 65536 bytes is refused before anything is written.
            if (payload == null || payload.Length == 0 || payload.Length > 65536)
            {
                throw new InvalidDataException("Invalid hardened control request size.");
            }

            // BitConverter writes the length in the machine's byte order, little-endian on x86 and
            // x64: a 300-byte payload gets the prefix 2C 01 00 00.
            byte[] prefix = BitConverter.GetBytes(payload.Length);
            _stream.Write(prefix, 0, prefix.Length);
            _stream.Write(payload, 0, payload.Length);
            // Flushed so the whole frame is written before the read begins.
            _stream.Flush();
        }

        /// <summary>
        /// Reads one response frame: a 4-byte length, then that many bytes.
        /// </summary>
        private byte[] ReadFrame()
        {
            // Decoded with the same BitConverter byte order the request prefix was written in.
            int length = BitConverter.ToInt32(ReadExactly(4), 0);
            // A zero, negative or over-65536 length is refused before the body buffer is
            // allocated.
            if (length <= 0 || length > 65536)
            {
                throw new InvalidDataException("Invalid hardened control response size.");
            }

            return ReadExactly(length);
        }

        /// <summary>
        /// Loops until count bytes have arrived, because a single pipe Read may return fewer bytes
        /// than asked.
        /// </summary>
        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            int total = 0;
            while (total < count)
            {
                // Each read fills the remainder of the buffer from where the last one stopped.
                int read = _stream.Read(buffer, total, count - total);
                // A read of 0 means the server closed the pipe mid-frame.
                if (read == 0)
                {
                    throw new EndOfStreamException("Hardened control pipe closed while reading a response.");
                }

                total += read;
            }

            return buffer;
        }

        /// <summary>
        /// Releases the current pipe; _stream is null after a failed reconnect, hence the check.
        /// </summary>
        public void Dispose()
        {
            if (_stream != null)
            {
                _stream.Dispose();
            }
        }
    }
}
