using System;

namespace Braretro.Sync.Protocol
{
    /// <summary>
    /// Flags written after an envelope's description (eight bytes); envelopes of version 1.0.0.0
    /// carry none.
    /// </summary>
    [Flags]
    public enum ContentEnvelopeFlags : long
    {
        None = 0
    }
}
