#region Using Directives

using System;

#endregion

namespace PelvaZa
{
    /// <summary>
    /// Defines the settings that can be used when creating a new process.
    /// </summary>
    [Flags]
    public enum ProcessFlags
    {
        /// <summary>
        /// Determines the process exit code.
        /// </summary>
        WantExitCode = (1 << 0),

        /// <summary>
        /// Redirect standard input.
        /// </summary>
        RedirectStandardInput = (1 << 1),

        /// <summary>
        /// Redirect standard output.
        /// </summary>
        RedirectStandardOutput = (1 << 2),

        /// <summary>
        /// Redirect standard error output.
        /// </summary>
        RedirectStandardError = (1 << 3),

        /// <summary>
        /// Create the process in a suspended state.
        /// </summary>
        LaunchSuspended = (1 << 4),

        /// <summary>
        /// Launch the process in a detached state.
        /// </summary>
        LaunchDetached = (1 << 5),

        /// <summary>
        /// Protect the launched process from being ended or opened from outside the sandbox.
        /// </summary>
        ProtectProcess = (1 << 6),

        /// <summary>
        /// Compile jitted code on a background thread.
        /// </summary>
        UseBackgroundJitThread = (1 << 7),
    }
}
