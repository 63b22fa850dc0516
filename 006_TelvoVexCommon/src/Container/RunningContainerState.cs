namespace TelvoVex.Common.Container
{
	/// <summary>The life stages a <see cref="RunningContainer"/> passes through.</summary>
	public enum RunningContainerState
	{
		Stopped,
		Starting,
		Started,
		Stopping,
		Aborted,
		NeedClient,
		Error
	}
}
