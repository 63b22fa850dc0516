/*
 * Container status and IPC message codes; unnumbered members count up, so SuspendContainer is 2.
 */
namespace Braretro.Cmd
{
	public enum IpcContainerStatus
	{
		Running = 0,
		Stopping,
		Paused
	}

	public enum IpcMessageType
	{
		Noop = 0,
		StopContainer = 1,
		SuspendContainer,
		ResumeContainer,
		CheckPaused,
		GetStatus,
		GetSvms,
		GetWinSessionId
	}
}
