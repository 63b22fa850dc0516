#region Using Directives

using System.Linq;

#endregion

namespace PelvaZa
{
    /// <summary>
    /// Determines the clipoard direction behavior for the driver and its child processes.
    /// </summary>
    public enum ClipboardDirectionMode
    {
        /// <summary>
        /// Bi-directional with the host system.
        /// </summary>
        Bidirectional = 0,

        /// <summary>
        /// Inbound from the host system.
        /// </summary>
        InboundOnly = 1,

        /// <summary>
        /// Outbound to the host system.
        /// </summary>
        OutboundOnly = 2,

        /// <summary>
        /// No clipboard interaction with the host.
        /// </summary>
        Isolated = 3,
    }
}
