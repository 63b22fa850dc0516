/*
 * Defines typed failures and result records for sandbox content operations. Each exception narrows
 * ControlException and passes null for the NT status. All but the busy case also pass null for the
 * Win32 error. This lets callers catch by type instead of inspecting the error code. Internal
 * constructors and setters mean only this assembly creates or fills these objects.
 */
using Proto = PelvaZa.SandboxControl.Protocol;

namespace PelvaZa.SandboxControl {
    /// <summary>
    /// Keeps the Win32 error given to it, but always passes null for the NT status.
    /// </summary>
    public sealed class SandboxContentTargetBusyException : ControlException {
        internal SandboxContentTargetBusyException(Proto.ControlErrorCode errorCode, string stage, int? win32Error, string diagnostic)
            : base(errorCode, stage, win32Error, null, diagnostic) { }
    }

    /// <summary>
    /// Holds both manifest hashes so a caller can compare the expected value with the actual one.
    /// They are stored as given and may be null.
    /// </summary>
    public sealed class SandboxContentSourceChangedException : ControlException {
        internal SandboxContentSourceChangedException(
            Proto.ControlErrorCode errorCode, string stage, string diagnostic,
            string expectedManifestHash, string actualManifestHash)
            : base(errorCode, stage, null, null, diagnostic) {
            ExpectedManifestHash = expectedManifestHash;
            ActualManifestHash = actualManifestHash;
        }

        public string ExpectedManifestHash { get; private set; }
        public string ActualManifestHash { get; private set; }
    }

    public sealed class SandboxContentIncarnationException : ControlException {
        internal SandboxContentIncarnationException(Proto.ControlErrorCode errorCode, string stage, string diagnostic)
            : base(errorCode, stage, null, null, diagnostic) { }
    }

    public sealed class SandboxContentOperationConflictException : ControlException {
        internal SandboxContentOperationConflictException(Proto.ControlErrorCode errorCode, string stage, string diagnostic)
            : base(errorCode, stage, null, null, diagnostic) { }
    }

    public sealed class SandboxContentOperationResult {
        public string ManifestHash { get; internal set; }
        public string OperationId { get; internal set; }
        public string IsolationContextIncarnation { get; internal set; }
    }

    /// <summary>
    /// Status is a plain string meant to hold one of the four constants below. This class does not
    /// check that it does.
    /// </summary>
    public sealed class SandboxContentOperationReceipt {
        public const string StatusPreparing = "preparing";
        public const string StatusCommitted = "committed";
        public const string StatusRefused = "refused";
        public const string StatusRepairRequired = "repair_required";

        public string OperationId { get; internal set; }
        public string OperationKind { get; internal set; }
        public string IsolationContextIncarnation { get; internal set; }
        public string Status { get; internal set; }
        public string ManifestHash { get; internal set; }
    }

    public sealed class SandboxContentLiveSessionException : ControlException {
        internal SandboxContentLiveSessionException(Proto.ControlErrorCode errorCode, string stage, string diagnostic)
            : base(errorCode, stage, null, null, diagnostic) { }
    }

    /// <summary>
    /// Has the same shape as the source-changed exception, with both manifest hashes, but is a
    /// separate type so the two cases can be caught apart.
    /// </summary>
    public sealed class SandboxContentStaleManifestException : ControlException {
        internal SandboxContentStaleManifestException(
            Proto.ControlErrorCode errorCode, string stage, string diagnostic,
            string expectedManifestHash, string actualManifestHash)
            : base(errorCode, stage, null, null, diagnostic) {
            ExpectedManifestHash = expectedManifestHash;
            ActualManifestHash = actualManifestHash;
        }

        public string ExpectedManifestHash { get; private set; }
        public string ActualManifestHash { get; private set; }
    }
}
