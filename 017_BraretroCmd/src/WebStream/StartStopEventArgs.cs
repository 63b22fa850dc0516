/*
 * Event argument types: one carries the session that a start or stop applies to, the other a batch
 * of captured screenshots.
 */
using System;
using System.Collections.Generic;


namespace Braretro.Cmd.WebStream
{
    internal class StartStopEventArgs : EventArgs
    {
        public Guid SessionId { get; set; }
    }

    internal class SnappedEventArgs : EventArgs
    {
        public List<Screenshot> Screenshots { get; set; }
    }
}
