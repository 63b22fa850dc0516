using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Images.Resolver;
using Braretro.Cmd.Output;
using Braretro.Cmd.Repository;
using Braretro.Common.Logging;
using Braretro.Common.Utility;
using PelvaZa.Config;
using NamedConfiguration = PelvaZa.Config.Config.NamedConfiguration;

namespace Braretro.Cmd.Images.Build
{
    [Flags]
    public enum CommitOptions
    {
        None = 0,
        /// <summary>The container's base images are merged into the committed image.</summary>
        MergeBaseImages = 1,
        /// <summary>The base images' file associations are kept when they are merged.</summary>
        MergeBaseFileAssocs = 2,
        /// <summary>An image of the same name and tag in the local repository is replaced.</summary>
        AllowOverwriteSameName = 4,
    }

    /// <summary>
    /// Commits a container into a new image: the container's configuration, its sandbox changes and
    /// the settings given here are written to an SVM that is added to the local repository.
    /// </summary>
    public class Builder
    {
        private readonly ImageDownloader _downloader;
        private readonly LocalRepositories _localRepositories;
        private readonly ApplicationFactory _factory;
        private readonly Paths _paths;
        private readonly ContainerMeta _container;
        private CommitOptions _options = CommitOptions.MergeBaseImages;
        private string _defaultNamespace;
        private IEnumerable<string> _registryIgnoredEnvVars = Enumerable.Empty<string>();
        private IEnumerable<string> _importedSvms = Enumerable.Empty<string>();
        private string _startupFile, _startupArgs, _trigger;
        private bool _replaceStartupFiles;
        private WorkingDirectory.Option? _workingDirOption;
        private string _workingDir;

        public Builder(ImageDownloader downloader, LocalRepositories localRepositories, ApplicationFactory factory, Paths paths, ContainerMeta container)
        {
            _downloader = downloader;
            _localRepositories = localRepositories;
            _factory = factory;
            _paths = paths;
            _container = container;
        }

        public Builder WithSettings(CommitOptions options) { _options = options; return this; }
        public Builder WithDefaultNamespace(string ns) { _defaultNamespace = ns; return this; }
        public Builder WithRegistryIgnoredEnvironmentVariables(IEnumerable<string> names) { _registryIgnoredEnvVars = names; return this; }
        public Builder ImportSvms(IEnumerable<string> svmPaths) { _importedSvms = svmPaths; return this; }
        public Builder WithTrigger(string trigger) { _trigger = trigger; return this; }

        /// <summary>replace drops the startup files the image had before this one.</summary>
        public Builder WithStartupFile(string file, string args, string trigger, bool replace)
        {
            _startupFile = file;
            _startupArgs = args;
            _trigger = trigger;
            _replaceStartupFiles = replace;
            return this;
        }

        public Builder WithWorkingDirectory(WorkingDirectory.Option option, string dir = null)
        {
            _workingDirOption = option;
            _workingDir = dir;
            return this;
        }

        public Result CommitTo(Image output)
        {
            if (output.Namespace.IsUnspecified && !string.IsNullOrEmpty(_defaultNamespace))
                output = output.Update(ns: _defaultNamespace);
            if ((_options & CommitOptions.AllowOverwriteSameName) == 0 && _localRepositories.Exists(output))
                return Result.Failed(Properties.Resources.Error_Image_Exists);

            using (var tempDir = new TempDir())
            {
                var config = new Configuration();
                string configPath = _paths.GetContainerConfigPath(_container.Id);
                if (LongFile.FileExists(configPath))
                    config.Load(configPath);
                else
                    config.SetConfigurationRootDirPath(tempDir.Path); // the sandbox's files are gathered there
                PrepareNewImageConfiguration(config, tempDir.Path);
                if ((_options & CommitOptions.MergeBaseImages) != 0)
                    _MergeImages(config);
                foreach (string svm in _importedSvms)
                    Merger.FastMergeConfigs(new Braretro.Common.Utility.Progress(), config, new List<NamedConfiguration> { new NamedConfiguration(Path.GetFileName(svm), ConfigurationLoader.GetFull(svm)) });
                SandboxMerge.Merge(_paths.GetContainerSandboxPath(_container.Id), config, true);
                MergeEnvVariables(config, _container.EnvVariables.Where(v => !_registryIgnoredEnvVars.Contains(v.Split('=')[0].ToUpperInvariant())).ToArray());
                _ApplyStartup(config);

                string svmPath = Path.Combine(config.OutputLocation, config.OutputFile);
                using (var stream = new FileStream(svmPath, FileMode.Create, FileAccess.ReadWrite))
                    new ConfigStreamerBinary(config).Save(stream);
                var hash = new Hash(Util.GetHash(svmPath));
                output = output.Update(hash: hash);
                _localRepositories.ImportSvm(svmPath, hash, output, null);
                LogManager.Current.Trace(LogManager.TraceLevel.Info, "Committed container {0} to {1}", _container.Id, output);
            }
            return new Result { Image = ImageResult.FromImage(output) }; // the image committed (harvest builds on it)
        }

        private void _MergeImages(Configuration config)
        {
            var images = _downloader.DownloadImagesOrConfig(_container.Images(false), true)
                .Select(i => new NamedConfiguration(i.Hash.ToString(), ConfigurationLoader.GetFull(i.Path))).ToList();
            if ((_options & CommitOptions.MergeBaseFileAssocs) == 0)
                images.ForEach(c => { foreach (var layer in c.Configuration.Layers) { layer.Extensions.Clear(); layer.ProgIds.Clear(); } });
            Merger.FastMergeConfigs(new Braretro.Common.Utility.Progress(), config, images);
        }

        private void _ApplyStartup(Configuration config)
        {
            if (!string.IsNullOrEmpty(_startupFile))
            {
                if (_replaceStartupFiles)
                    config.StartupFiles.Clear(true);
                var file = new StartupFile(config, PathReplacer.ReplacePath(_startupFile), _trigger, _startupArgs, true);
                config.StartupFiles.Add(file);
            }
            if (_workingDirOption.HasValue)
            {
                config.WorkingDirectory.DirectoryOption = _workingDirOption.Value;
                if (_workingDir != null)
                    config.WorkingDirectory.SpecificDirectory = PathReplacer.ReplacePath(_workingDir);
            }
        }

        /// <summary>"NAME=value" as a variable that replaces the host's value.</summary>
        public static EnvironmentVariableEx ParseEnvironmentVariable(string variable)
        {
            int eq = variable.IndexOf('=');
            string name = eq == -1 ? variable : variable.Substring(0, eq);
            string value = eq == -1 ? "" : variable.Substring(eq + 1);
            return new EnvironmentVariableEx(name, EnvironmentVariableExIsolationMode.Inherit, value, EnvironmentVariableExMergeMode.Replace, null);
        }

        /// <summary>Puts the variables in the default layer, each replacing one of the same name.</summary>
        public static void MergeEnvVariables(Configuration config, string[] variables)
        {
            var layerVars = config.Layers.DefaultLayer.EnvironmentVariablesEx;
            foreach (string variable in variables)
            {
                var parsed = ParseEnvironmentVariable(variable);
                foreach (var old in layerVars.Where(v => string.Equals(v.Name, parsed.Name, StringComparison.OrdinalIgnoreCase)).ToList())
                    layerVars.Remove(old);
                layerVars.Add(parsed);
            }
        }

        /// <summary>A fresh build id, and the image written as image.svm in the given folder.</summary>
        public static void PrepareNewImageConfiguration(Configuration config, string tempDir)
        {
            config.BuildId = Guid.NewGuid();
            config.OutputLocation = tempDir;
            config.OutputFile = "image.svm";
        }
    }
}
