/*
 * Collects build options as raw strings through fluent With* setters and later turns them into
 * checked values in Parse. Paths are made absolute as soon as they are set, while mount strings
 * and environment variables are accumulated and parsed only later. Parse must run after the script
 * file is assigned and before InitialImage, Mounts, EnvironmentVariables, RouteMappings or
 * CustomXvm are read. It returns at the first failing step and leaves the later properties unset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Braretro.Cmd.Commands.Mappings;
using Braretro.Cmd.Images;
using Braretro.Cmd.Images.Build;
using Braretro.Cmd.Mount;
using Braretro.Cmd.Output;
using Braretro.Common.Utility;

namespace Braretro.Cmd.Commands
{
    public class BuildSettings
    {
        /// <summary>
        /// Each repeated --mount or --env option appends to these lists, keeping the order given.
        /// </summary>
        private List<string> _mountStrings = new List<string>();
        private List<string> _environmentVariables = new List<string>();

        private string _imageName;
        private string _routeFilePath;
        private string _customXvm;

        public string EnvFile { get; private set; }
        public string ScriptFile { get; private set; }

        public List<string> Parameters { get; private set; }
        public Release CustomXvm { get; private set; }
        public List<MountPoint> Mounts { get; private set; }
        public List<string> EnvironmentVariables { get; private set; }
        public Mappings.Mappings RouteMappings { get; private set; }
        public Image InitialImage { get; private set; }
        public bool RunAsAdmin { get; set; }
        public bool EnableDiagnostics { get; set; }
        public bool? LogStreamEnabled { get; set; }
        public bool? ScreenshotStreamEnabled { get; set; }
        public bool SyncEnabled { get; set; }
        public CommitOptions CommitOptions { get; set; }

        public BuildSettings()
        {
            RunAsAdmin = false;
            EnableDiagnostics = false;
            // Merging base images is on unless --no-base clears it.
            CommitOptions = CommitOptions.MergeBaseImages;
        }

        public BuildSettings WithInitialImage(Image image)
        {
            InitialImage = image;
            return this;
        }

        public BuildSettings WithImageName(string imageName)
        {
            _imageName = imageName;
            return this;
        }

        public BuildSettings WithCustomXvm(string customXvm)
        {
            _customXvm = customXvm;
            return this;
        }

        public BuildSettings WithParameters(List<string> parameters)
        {
            Parameters = parameters;
            return this;
        }

        public BuildSettings WithMountString(string mount)
        {
            _mountStrings.Add(mount);
            return this;
        }

        public BuildSettings WithEnvironmentVariable(string envVar)
        {
            _environmentVariables.Add(envVar);
            return this;
        }

        public BuildSettings WithEnvFile(string envFile)
        {
            // FileInfo.FullName resolves a relative path against the current directory at the
            // moment the option is handled. WithScriptFile and WithRouteFile work the same way.
            EnvFile = new FileInfo(envFile).FullName;
            return this;
        }

        public BuildSettings WithScriptFile(string scriptFile)
        {
            ScriptFile = new FileInfo(scriptFile).FullName;
            return this;
        }

        public BuildSettings WithRouteFile(string routeFile)
        {
            _routeFilePath = new FileInfo(routeFile).FullName;
            return this;
        }

        public Image GetImageOrDefault(Image defaultImage)
        {
            // With no --name the caller's default is returned. With a name, the image that Parse
            // derived from it is returned, so the result depends on Parse having run.
            if (string.IsNullOrEmpty(_imageName))
            {
                return defaultImage;
            }

            return InitialImage;
        }

        public Return Parse()
        {
            // Every mount string is parsed. A failure returned by Collect ends Parse before any
            // other property is set.
            var mountOrErrors = Return.Collect(_mountStrings.Select(mount => MountPoint.Parse(mount)));
            if (mountOrErrors.IsFailure)
            {
                return mountOrErrors.AsFailed();
            }
            Mounts = mountOrErrors.Value.ToList();

            // An explicit --name must parse as an image. Otherwise the name comes from the script
            // file: with no --name and ScriptFile C:\src\tool.me, the name is built from "tool".
            var imageResult = ImageNameOrDefault(_imageName, InferImageName(ScriptFile));
            if (imageResult.IsFailure)
            {
                return imageResult.AsFailed();
            }
            else
            {
                InitialImage = imageResult;
            }

            // Values given with --env are combined with the optional env file, and a failure from
            // either stops Parse.
            var variablesResult = Util.CombineEnvVariables(_environmentVariables, EnvFile);
            if (variablesResult.IsFailure)
            {
                return variablesResult.AsFailed();
            }
            else
            {
                EnvironmentVariables = variablesResult.Value.ToList();
            }

            // RouteMappings stays null when no route file was given.
            if (!string.IsNullOrEmpty(_routeFilePath))
            {
                var routeMappingsResult = Mappings.Mappings.ParseRoutingFile(_routeFilePath);
                if (routeMappingsResult.IsFailure)
                {
                    return routeMappingsResult.AsFailed();
                }
                RouteMappings = routeMappingsResult;
            }

            // The --vm value is parsed last, and a parse failure returns before CustomXvm is set.
            var customXvm = Release.Parse(_customXvm, true);
            if (customXvm.IsFailure)
            {
                return customXvm.AsFailed();
            }

            CustomXvm = customXvm;

            return Return.Success();
        }
        
        /// <summary>
        /// Returns a copy, so callers cannot change the collected mount strings.
        /// </summary>
        public List<string> MountStrings { get { return _mountStrings.ToList(); } }
        public string ImageName { get { return _imageName; } }

        /// <summary>
        /// Tries the paths in order and uses the first one whose file name without extension is
        /// usable. If none is usable, a random 32-hex-digit GUID becomes the name, so the result
        /// differs on each call. For example, (null, "spoon.xappl") gives a GUID name.
        /// </summary>
        public static Image InferImageName(params string[] scriptFiles) {
            foreach (var file in scriptFiles)
            {
                if (!string.IsNullOrEmpty(file))
                {
                    var fileName = Path.GetFileNameWithoutExtension(file);
                    if (_NameFromFileName(fileName))
                    {
                        return Image.FromString(Util.MakeVersionedName(fileName));
                    }

                }
            }
            return Image.FromString(Guid.NewGuid().ToString("N"));
        }
        
        public static Return<Image> ImageNameOrDefault(string imageName, Image defaultImage)
        {
            // A name that is only whitespace counts as absent, and the default is used.
            if (!string.IsNullOrWhiteSpace(imageName))
            {
                return Image.Parse(imageName);
            }
            else
            {
                return defaultImage;
            }
        }

        private static bool _NameFromFileName(string fileName)
        {
            // Rejects empty names and the names spoon and braretro in any letter case.
            return !string.IsNullOrEmpty(fileName) && !fileName.CaseInsensitiveEquals("spoon") && !fileName.CaseInsensitiveEquals("braretro");
        }
    }
}
