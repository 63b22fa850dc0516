using Braretro.Cmd.PathContext;
using Braretro.Cmd.Properties;

namespace Braretro.Cmd.FileSystem
{
    /// <summary>
    /// One end of a copy: "containerId:path" names a path in a container (the id may be a
    /// prefix), anything else a host path, or a path in the default container when one is given.
    /// A one-letter prefix is a drive ("C:\x"), not a container.
    /// </summary>
    public class ContainerPath
    {
        public string ContainerId { get; private set; }
        public string OriginalContainerId { get; private set; }
        public string Path { get; private set; }

        public ContainerPath(string containerId, string originalContainerId, string path)
        {
            ContainerId = containerId;
            OriginalContainerId = originalContainerId;
            Path = path;
        }

        public static Return<ContainerPath> Parse(string text, string defaultContainerId = null)
        {
            if (text == null)
            {
                return Return.Failed(Resources.Config_InvalidContainerPath);
            }
            int colon = text.IndexOf(':');
            if (colon > 1)
            {
                var id = text.Substring(0, colon);
                return new ContainerPath(id, id, text.Substring(colon + 1));
            }
            return new ContainerPath(defaultContainerId, defaultContainerId, text);
        }

        public override string ToString()
        {
            return string.IsNullOrEmpty(OriginalContainerId) ? Path : OriginalContainerId + ":" + Path;
        }
    }

    /// <summary>
    /// Makes a copy end's path full: a container path against the container's current directory,
    /// then placed in the container's sandbox; a host path against the host's.
    /// </summary>
    public class ContainerPathResolver
    {
        private readonly PathContextInterface _containerContext;
        private readonly PathContextInterface _localContext;

        public ContainerPathResolver(PathContextInterface containerContext, PathContextInterface localContext)
        {
            _containerContext = containerContext;
            _localContext = localContext;
        }

        public Return<string> ResolvePath(ContainerPath path)
        {
            bool inContainer = !string.IsNullOrEmpty(path.ContainerId);
            var context = inContainer ? _containerContext : _localContext;
            // A container path is a Windows path: a drive path is full even where the host has no drives.
            var fullPath = inContainer && path.Path.Length > 1 && path.Path[1] == ':' ? path.Path : context.GetFullPath(path.Path);
            if (fullPath == null)
            {
                return Return.Failed(Resources.Config_InvalidContainerPath);
            }
            // A container's own copy of a path is in its sandbox, where the VM keeps the container's changes.
            if (inContainer)
            {
                return new VFS.VirtualFileSystem(Paths.Current.GetContainerSandboxPath(path.ContainerId), null, null).GetSandboxedDirectory(fullPath)
                    .Replace('\\', System.IO.Path.DirectorySeparatorChar);
            }
            return fullPath;
        }
    }
}
