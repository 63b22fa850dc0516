namespace PelvaZa
{
    /// <summary>
    /// One execution sample a virtual thread reports: the address it ran at (an offset into the
    /// layer the session sends statistics for) and its syscall and subframe counters.
    /// </summary>
    public class SvmExecutionStatistic
    {
        public SvmExecutionStatistic(uint pseudoPid, uint pseudoTid, uint tickCount, uint eip, bool fBlocked, long cSyscalls, long cSubframes)
        {
            PseudoPid = pseudoPid;
            PseudoTid = pseudoTid;
            TickCount = tickCount;
            Offset = eip;
            Bytes = 1;
            Blocked = fBlocked;
            Syscalls = cSyscalls;
            Subframes = cSubframes;
        }

        public uint PseudoPid { get; private set; }
        public uint PseudoTid { get; private set; }
        public uint TickCount { get; private set; }
        public long Offset { get; private set; }
        public long Bytes { get; private set; }
        public bool Blocked { get; private set; }
        public long Syscalls { get; private set; }
        public long Subframes { get; private set; }

        /// <summary>
        /// Id of the layer the sample falls in; the session sets it to the layer it asked the
        /// runtime to send statistics for.
        /// </summary>
        public uint SvmId { get; internal set; }
    }
}
