/*
 * Copies a single file or a wildcard set of files from a container path to another path. Copy
 * resolves both paths, refuses bad sources and destinations, settles the destination directory and
 * name, creates that directory, and runs a CopyWorker built by CreateCopyWorker. When the source
 * names a container, the worker reads through a file system over that container's configurations,
 * which _GetConfigurations gathers from its stored metadata and images.
 */
using System.Collections.Generic;
using System.Linq;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Images;
using Braretro.Cmd.Images.Resolver;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;
using PelvaZa.Config;
using Braretro.Common.Utility;

namespace Braretro.Cmd.FileSystem
{
    public class CopyAction
    {
        /// <summary>
        /// Created here rather than passed in, and used only by _GetConfigurations.
        /// </summary>
        readonly ContainerStorage _containerStorage;
        private readonly ContainerPathResolver _containerPathResolver;
        private readonly LineOutput _lineOutput;
        private readonly ImageDownloader _imageResolver;

        public CopyAction(ContainerPathResolver containerPathResolver, LineOutput lineOutput, ImageDownloader imageResolver)
        {
            _containerStorage = new ContainerStorage();
            _containerPathResolver = containerPathResolver;
            _lineOutput = lineOutput;
            _imageResolver = imageResolver;
        }

        public Return Copy(ContainerPath fromContainerPath, ContainerPath toContainerPath)
        {
            if (toContainerPath.Path.Contains("*"))
                return Return.Failed(Resources.Build_Command_Error_DestinationWildcard);

            var fromPathReturn = _containerPathResolver.ResolvePath(fromContainerPath);
            if (fromPathReturn.IsFailure)
                return fromPathReturn.AsFailed();
            var fromPath = fromPathReturn.Value;

            // This runs before the trailing separator is trimmed, so a root such as C:\ (length 3)
            // is refused.
            if (fromPath.Length <= 3)
                return Return.Failed(Resources.Copy_Error_CannotCopyWholeDrive);

            //Remove trailing \\
            fromPath = fromPath.TrimEnd('\\');
            var fromDirectory = LongFile.GetDirectoryName(fromPath);
            var fromFileSearch = LongFile.GetFileName(fromPath);

            var usePattern = _IsPattern(fromFileSearch);
            // This is judged on the unresolved text, so a trailing \, ., or .. makes the
            // destination a directory even if it does not exist yet.
            var toDestinationIsTargetDirectory = _IsTargetDirectory(toContainerPath);

            //Decide toDirectory and toName
            var toPathReturn = _containerPathResolver.ResolvePath(toContainerPath);
            if (toPathReturn.IsFailure)
                return toPathReturn.AsFailed();
            var toPath = toPathReturn.Value;

            if (LongFile.FileExists(toPath))
                return Return.Failed(Resources.Copy_Error_DestinationExists1, toContainerPath.Path);
            var toDestinationIsDirectory = LongFile.DirectoryExists(toPath);
            // If the destination is an existing directory, is written as a directory, or the
            // source is a pattern, files go inside toPath under the source name. Otherwise toPath
            // is split into a parent directory and a new name. For example, out\b.txt gives
            // directory out and name b.txt, while out\ gives out and the source name.
            var toDirectory = toDestinationIsDirectory || toDestinationIsTargetDirectory || usePattern ? toPath : LongFile.GetDirectoryName(toPath);
            toDirectory = toDirectory.TrimEnd('\\');

            var toName = toDestinationIsDirectory || toDestinationIsTargetDirectory || usePattern ? LongFile.GetFileName(fromPath) : LongFile.GetFileName(toPath);
            
            //Create target dir if required
            if (!LongFile.DirectoryExists(toDirectory))
                LongFile.CreateDirectory(toDirectory, true);

            //Perform Copy
            using (_lineOutput.OutputMarquee())
            {
                // A pattern matches many files, so no single target name applies and null is
                // passed.
                var copyWorker = CreateCopyWorker(fromContainerPath, fromDirectory, fromFileSearch, toDirectory, usePattern
                    ? null
                    : toName);
                copyWorker.PerformCopy();
            }
            return Return.Success();
        }

        static bool _IsPattern(string fromPattern)
        {
            return fromPattern.Contains("*") || fromPattern.Contains("?");
        }

        static bool _IsTargetDirectory(ContainerPath toContainerPath)
        {
            return toContainerPath.Path.EndsWith("\\") || string.IsNullOrWhiteSpace(toContainerPath.Path) || toContainerPath.Path == "." || 
                toContainerPath.Path == ".." || toContainerPath.Path.EndsWith("\\.") || toContainerPath.Path.EndsWith("\\..");
        }

        public CopyWorker CreateCopyWorker(ContainerPath fromContainerPath, string fromDirectory, string fromPattern, string toDirectory, string toName)
        {
            // A null container id means the source is not in a container, so no configurations
            // file system is built.
            return new CopyWorker(fromContainerPath.ContainerId != null ? new ConfigurationsFileSystem(_GetConfigurations(fromContainerPath.ContainerId)) : null, LongFile.GetDirectoryName(fromContainerPath.Path), fromDirectory, fromPattern, toDirectory, toName);
        }

        private IEnumerable<Configuration> _GetConfigurations(string containerId)
        {
            var meta = _containerStorage.Load(containerId);
            // Images are downloaded at call time, but each full configuration loads only when the
            // result is enumerated, because Select is deferred.
            return _imageResolver.DownloadImagesOrConfig(meta.Images(false), true).Select(x => ConfigurationLoader.GetFull(x.Path));
        }

    }
}
