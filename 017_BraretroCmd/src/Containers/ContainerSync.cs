/*
 * A data contract holding whether a container is synced and whether its log and screenshot
 * streaming are enabled.
 */
using System.Runtime.Serialization;

namespace Braretro.Cmd.Containers {

[DataContract]
public class ContainerSync {

    [DataMember(Name = "isSynced")]
    public bool IsSynced;

    [DataMember(Name = "logStreamingEnabled")]
    public bool LogStreamingEnabled;

    [DataMember(Name = "screenshotStreamingEnabled")]
    public bool ScreenshotStreamingEnabled;
}
}
