/*
 * Represents a failed hardened-control request as an exception with a protocol error code, a stage
 * name, optional Win32 and NT status codes and a message. The constructor sets all four values
 * once, and callers can only read them.
 */
using System;
using Protocol = PelvaZa.SandboxControl.Protocol;

namespace PelvaZa.SandboxControl {
    /// <summary>Stable, non-authoritative hardened-control failure projection.</summary>
    public class ControlException : Exception {
        /// <summary>
        /// A null or empty diagnostic is replaced by a fixed generic message. Either status code
        /// may be null.
        /// </summary>
        public ControlException(
            Protocol.ControlErrorCode errorCode,
            string stage,
            int? win32Error,
            int? ntStatus,
            string diagnostic)
            : base(string.IsNullOrEmpty(diagnostic) ? "Hardened control request failed." : diagnostic) {
            ErrorCode = errorCode;
            Stage = stage;
            Win32Error = win32Error;
            NtStatus = ntStatus;
        }

        public Protocol.ControlErrorCode ErrorCode { get; private set; }
        public string Stage { get; private set; }
        public int? Win32Error { get; private set; }
        public int? NtStatus { get; private set; }
    }
}
