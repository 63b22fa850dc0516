using Braretro.Cmd.Containers;
using System.Runtime.Serialization;
using Braretro.Cmd.Images;
using System;

namespace Braretro.Cmd.Containers {

[DataContract]
public class ContainerState {

    /// <summary>
    /// E.g. Location on the hub that this container has last synced from
    /// </summary>
    [DataMember(Name = "location")]
    public string DownloadPath;

    [DataMember(Name = "containerId")]
    public string ContainerId;

    [DataMember(Name = "version")]
    public string VersionHash;

    public Uri ToUrl(Uri hubUri) {
        // The revision is appended with "&", so DownloadPath is expected to already carry a query
        // string once combined with the hub address.
        return new Uri(Paths.UrlCombine(hubUri.AbsoluteUri, DownloadPath) + "&revision=" + VersionHash);
    }
}
}
