/*
 * Reports how a container's sandbox differs from the contents of its images, for the file system,
 * the registry, or both. The container comes from the single positional argument or from the
 * containerId named argument; options narrow the file path, the registry path and the subsystems.
 * At run time the image configurations are loaded once, and their paths or registry keys and
 * values are gathered into case-insensitive sets of existing items. A DiffProcessor compares the
 * sandbox's meta and mods locations against these sets. Each subsystem's changes are printed and
 * stored in a DiffResult, with a blank line between sections.
 */
namespace Braretro.Cmd.Commands
{
    using System.Collections.Generic;
    using System.Linq;
    using global::ManyConsole;
    using Output;

    public class DiffCommand : OutputCommand
    {
        private string _containerId;

        private string _path = string.Empty;

        private string _registryPath = string.Empty;

        /// <summary>
        /// Lower-cased subsystem names, split on ':', ';' or ','. For example, 'Files;REGISTRY'
        /// becomes files and registry; null or empty means both.
        /// </summary>
        private List<string> _subsystems;

        public DiffCommand()
            : base(hasContainer: true)
        {
            IsCommand("diff", Properties.Resources.Diff_Command_ShortDescription, "");
            HasOption(
                "path=",
                Properties.Resources.Diff_Command_PathHelp,
                v => _path = v);
            HasOption(
                "registry-path=",
                Properties.Resources.Diff_Command_RegistryPathHelp,
                v => _registryPath = v);
            HasOption(
                "subsystems=",
                Properties.Resources.Diff_Command_DiffSubSystemsHelp,
                v => _subsystems = new List<string>(v.ToLower().Split(new[] { ":", ";", "," }, System.StringSplitOptions.RemoveEmptyEntries)));
            AllowsAnyAdditionalArguments();
        }

        public override ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            // Two or more positional arguments are a usage error. With none, the containerId named
            // argument is used, and a blank result is also a usage error.
            switch (remainingArguments.Length)
            {
                case 0:
                    _containerId = GetNamedArg("containerId");
                    break;
                case 1:
                    _containerId = remainingArguments[0];
                    break;
                default:
                    return new ConsoleHelpError(Properties.Resources.Diff_Command_Usage);
            }
            if (string.IsNullOrWhiteSpace(_containerId))
            {
                return new ConsoleHelpError(Properties.Resources.Diff_Command_Usage);
            }
            return null;
        }

        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            var containerStorage = new Containers.ContainerStorage();
            var matchingContainer = containerStorage.GetMatchingContainer(_containerId);
            if (matchingContainer.IsFailure)
            {
                return matchingContainer.ToResult();
            }

            var containerName = matchingContainer.Value;
            // Metadata and the sandbox path use the id of the matched container, not the raw
            // argument.
            var meta = containerStorage.Load(containerName.Id);

            var resolver = factory.GetImageDownloader(Verbosity.Quiet);

            // Download configs quietly and display a marquee instead
            PelvaZa.Config.Configuration[] configs = _LoadConfigurations(meta, resolver, lineOutput);

            if (_subsystems == null || _subsystems.Count == 0)
            {
                _subsystems = new List<string>();
                _subsystems.Add("files");
                _subsystems.Add("registry");
            }

            var result = new DiffResult();

            var isFirst = true;
            foreach (var item in _subsystems)
            {
                if (!isFirst)
                {
                    lineOutput.OutputLine(string.Empty);
                }
                else
                {
                    isFirst = false;
                }

                DiffSubsystemResult subsystemOutput = null;

                string sandboxPath = Paths.Current.GetContainerSandboxPath(containerName.Id);
                // A name other than files or registry matches no case and produces no section. The
                // blank separator line is still written before it when it is not first.
                switch (item)
                {
                    case "files":

                        lineOutput.OutputLine(Properties.Resources.Inspect_Command_Section_Files);
                        using (lineOutput.OutputMarquee())
                        {
                            subsystemOutput = _ShowFileSystemDiff(sandboxPath, configs);
                        }

                        _DisplayResult(subsystemOutput, lineOutput);

                        // A null subsystemOutput means no changes; it is stored as null and prints
                        // nothing.
                        result.Files = subsystemOutput;
                        break;
                    case "registry":
                        lineOutput.OutputLine(Properties.Resources.Inspect_Command_Section_Registry);
                        using (lineOutput.OutputMarquee())
                        {
                            subsystemOutput = _ShowRegistryDiff(sandboxPath, configs);
                        }

                        _DisplayResult(subsystemOutput, lineOutput);

                        result.Registry = subsystemOutput;
                        break;
                }
            }

            return new Result() { Diff = result };
        }

        /// <summary>
        /// Loads the full configuration of each image that DownloadImagesOrConfig returns, in that
        /// order. ToArray forces the LINQ query inside the using block, so loading happens while
        /// the marquee shows.
        /// </summary>
        private PelvaZa.Config.Configuration[] _LoadConfigurations(Containers.ContainerMeta meta, Images.Resolver.ImageDownloader resolver, LineOutput lineOutput)
        {
            var downloadedImages = resolver.DownloadImagesOrConfig(meta.Images(false), true);
            using (lineOutput.OutputMarquee())
            {
                var configs = from image in downloadedImages
                              select ConfigurationLoader.GetFull(image.Path);
                return configs.ToArray();
            }
        }

        private DiffSubsystemResult _ShowFileSystemDiff(
                string sandboxPath,
                PelvaZa.Config.Configuration[] configurations)
        {
            var metaPaths = new[]
            {
                Paths.GetLocalMetaPathFromSandbox(sandboxPath),
                Paths.GetRoamingMetaPathFromSandbox(sandboxPath)
            };

            var modsPaths = new[]
            {
                Paths.GetLocalModsPathFromSandbox(sandboxPath),
                Paths.GetRoamingModsPathFromSandbox(sandboxPath)
            };

            // Case-insensitive, so paths that differ only in letter case count as the same
            // existing item.
            var existingItems = new HashSet<string>(System.StringComparer.InvariantCultureIgnoreCase);
            foreach (var configuration in configurations)
            {
                existingItems.UnionWith(configuration.Layers.GetAllDirPaths());
                existingItems.UnionWith(configuration.Layers.GetAllFilePaths());
            }

            // The processor maps sandbox paths back through PathReplacer.RevertPath, and the
            // --path filter goes through ReplacePath before filtering, including when it is empty.
            return _WriteDiff(
                new Diff.DiffProcessor(Diff.TreeType.FileSystem, metaPaths, modsPaths, existingItems, s => PelvaZa.Config.PathReplacer.RevertPath(s, false)),
                PelvaZa.Config.PathReplacer.ReplacePath(_path));
        }

        private DiffSubsystemResult _ShowRegistryDiff(
                string sandboxPath,
                PelvaZa.Config.Configuration[] configurations)
        {
            var sandbox = new PelvaZa.Sandbox(sandboxPath);
            var cachedSandbox = new PelvaZa.SandboxCache(sandbox);

            var existingItems = new HashSet<string>(System.StringComparer.InvariantCultureIgnoreCase);
            foreach (var configuration in configurations)
            {
                existingItems.UnionWith(configuration.Layers.GetAllRegistryKeys());
                existingItems.UnionWith(configuration.Layers.GetAllRegistryValues());
            }

            // If the sandbox's registry key is missing or has no subkeys, the diff runs against an
            // ImportedSandboxRegistry built from the sandbox, which is disposed once the diff
            // returns. Otherwise the cached sandbox's own registry path is used.
            var assumedRootPath = cachedSandbox.RegistryRoot().OpenSubKey(cachedSandbox.RegistryPath());
            if (assumedRootPath == null || assumedRootPath.SubKeyCount == 0)
            {
                using (var importedRegistry = new Diff.ImportedSandboxRegistry(sandboxPath))
                {
                    return _ShowRegistryDiff(importedRegistry.Path(), existingItems);
                }
            }

            return _ShowRegistryDiff(cachedSandbox.RegistryPath(), existingItems);
        }

        /// <summary>
        /// Mirrors the file diff over the registry meta and mods paths, with an identity path
        /// mapping and the --registry-path filter used as given.
        /// </summary>
        private DiffSubsystemResult _ShowRegistryDiff(
                string registryPath,
                System.Collections.Generic.HashSet<string> existingItems)
        {
            var metaPaths = new[]
            {
                RegistryPaths.GetLocalMetaPath(registryPath),
                RegistryPaths.GetRoamingMetaPath(registryPath)
            };

            var modsPaths = new[]
            {
                RegistryPaths.GetLocalModsPath(registryPath),
                RegistryPaths.GetRoamingModsPath(registryPath)
            };

            return _WriteDiff(
                new Diff.DiffProcessor(
                    Diff.TreeType.Registry,
                    metaPaths,
                    modsPaths,
                    existingItems,
                    s => s),
                _registryPath);
        }

        /// <summary>
        /// Prints nothing for a null result, and skips changes whose Display text is null or empty.
        /// </summary>
        private void _DisplayResult(DiffSubsystemResult result, LineOutput lineOutput)
        {
            if (result == null)
            {
                return;
            }

            foreach (var item in result.Changes)
            {
                var line = item.Display();
                if (!string.IsNullOrEmpty(line))
                {
                    lineOutput.OutputLine(line);
                }
            }
        }

        /// <summary>
        /// Collects every change the processor reports, and the callback returns true each time.
        /// When there are no changes it returns null, which callers store as is and display as
        /// nothing.
        /// </summary>
        private DiffSubsystemResult _WriteDiff(
                Diff.DiffProcessor diffProcessor,
                string path)
        {
            var result = new DiffSubsystemResult();
            diffProcessor.Process(change => { result.Changes.Add(DiffChangeResult.FromChange(change)); return true; }, path);
            if (result.Changes.Count == 0)
            {
                return null;
            }
            return result;
        }
    }
}
