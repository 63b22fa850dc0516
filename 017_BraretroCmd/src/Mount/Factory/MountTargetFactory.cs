using System.IO;
using Braretro.Cmd.Containers;
using PelvaZa.Config;

namespace Braretro.Cmd.Mount.Factory
{
    /// <summary>
    /// Makes the source of a mount from its text: "container:path" names a folder of another
    /// container (the container is looked up by name or id prefix), anything else a host folder.
    /// </summary>
    public static class MountTargetFactory
    {
        public static Return<MountTarget> Create(string source)
        {
            if (string.IsNullOrWhiteSpace(source))
            {
                return Return.Failed("Invalid mount: the source folder is missing.");
            }
            int colon = source.IndexOf(':');
            // "C:\folder" is a host path: a drive letter's colon is not a container prefix.
            if (colon > 1)
            {
                Return<ContainerMeta> container = new ContainerStorage().GetMatchingContainer(source.Substring(0, colon));
                if (container.IsFailure)
                {
                    return container.AsFailed();
                }
                return new MountTarget
                {
                    Container = new MountTarget.ContainerTarget
                    {
                        Id = container.Value.Id,
                        Path = PathReplacer.ReplacePath(source.Substring(colon + 1))
                    }
                };
            }
            return new MountTarget { HostNative = Path.GetFullPath(source) };
        }
    }
}
