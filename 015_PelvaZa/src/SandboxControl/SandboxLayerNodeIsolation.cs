#region Using Directives

using System.Linq;

#endregion

namespace PelvaZa.SandboxControl
{
    /// <summary>
    /// Per-node isolation mode selection for App Layering.
    /// </summary>
    /// <remarks>
    /// This is intentionally separate from PelvaZa.SandboxIsolationMode. It maps to the
    /// layer-tree isolation wire values and must not reuse the platform option code points.
    /// </remarks>
    public enum SandboxLayerNodeIsolation
    {
        /// <summary>
        /// A portal that exposes the parent node transparently.
        /// </summary>
        Full = 2,

        /// <summary>
        /// A portal that hides the parent node.
        /// </summary>
        Hide = 3,

        /// <summary>
        /// An overlay snapshot that rejects writes.
        /// </summary>
        Snapshot = 5,
    }
}
