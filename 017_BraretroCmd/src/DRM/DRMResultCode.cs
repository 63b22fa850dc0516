namespace Braretro.Cmd.DRM
{
    /// <summary>The outcome of a licensing call for a session, as DRMResult carries it.</summary>
    public enum DRMResultCode
    {
        Success,
        Failed,
        InvalidApp,
        InvalidTicket,
        InvalidUser,
        InvalidSession,
        UsageLimitExceeded,
        TicketRequired,
        UnverifiedAccount,
    }
}
