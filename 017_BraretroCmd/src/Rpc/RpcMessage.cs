namespace Braretro.Cmd.Rpc
{
    /// <summary>The simple commands CmdClient sends and CmdServerApi.SimpleCommand carries out.</summary>
    public enum RpcMessage
    {
        Noop,
        StopContainer,
        SuspendContainer,
        ResumeContainer,
        GetPaused,
        BringWindowsToFront,
    }

    /// <summary>What a running container's command server reports of itself.</summary>
    public enum RpcContainerStatus
    {
        Running,
        Paused,
        Stopping,
    }
}
