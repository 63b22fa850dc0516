#region Using Directives


#endregion

namespace PelvaZa
{
    /// <summary>
    /// Defines the sandbox isolation mode types.
    /// </summary>
    public enum SandboxIsolationMode
    {
        /// <summary>
        /// Virtualized environment.
        /// </summary>
        Virtualized,

        /// <summary>
        /// Sandboxed environment.
        /// </summary>
        Sandboxed,
    }
}
