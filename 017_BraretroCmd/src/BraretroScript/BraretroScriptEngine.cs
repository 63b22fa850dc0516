/*
 * Runs parsed build-script commands against a container being prepared. It collects the results in
 * the container metadata (Meta), a Configuration and the list of layer images, then commits them
 * to an image. The constructor builds one handler per command family and either creates and saves
 * new metadata from a boot image set or adopts an existing container and resolves its images.
 * Execute picks a handler by the command's runtime type; every command except layer, meta, require
 * and echo first replaces the temporary images and saves Meta with a base image ensured.
 * CommitToImage saves Meta and Config, then hands both to the builder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Braretro.Cmd.Commands.Mappings;
using Braretro.Cmd.Containers;
using Braretro.Cmd.FileSystem;
using Braretro.Cmd.Images;
using Braretro.Cmd.Images.Base;
using Braretro.Cmd.Images.Build;
using Braretro.Cmd.Images.Resolver;
using Braretro.Cmd.Images.Xvm;
using Braretro.Cmd.Isolation;
using Braretro.Cmd.Mount;
using Braretro.Cmd.Mount.Factory;
using Braretro.Cmd.Output;
using Braretro.Cmd.PathContext;
using Braretro.Cmd.Properties;
using Braretro.Cmd.BraretroScript.Handlers;
using PelvaZa.Config;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using Braretro.Sync;
using PelvaZa;
using Paths = Braretro.Cmd.Paths;

namespace Braretro.Cmd.BraretroScript
{
    /// <summary>
    /// Shared state for one script run; the handlers receive this engine and read or change its
    /// Meta, Config and image arrays.
    /// </summary>
    public class BraretroScriptEngine
    {
        /// <summary>
        /// Supplies the launcher, the image downloaders, the builder and the credential used below.
        /// </summary>
        private readonly ApplicationFactory _factory;
        private readonly ContainerStorage _containerStorage;
        private readonly Paths _paths;
        private readonly LineOutput _lineOutput;

        /// <summary>
        /// Images from the current using set; replaced by every command that takes the image branch
        /// of Execute.
        /// </summary>
        private DownloadedImages[] _temporaryImages;
        /// <summary>
        /// Grows only through AddEverUsedTemporaryImages; nothing in this class ever resets it.
        /// </summary>
        private DownloadedImages[] _everUsedTemporaryImages;

        private readonly CopyHandler _copyHandler;
        private readonly MetaHandler _metaHandler;
        private readonly WorkdirHandler _workdirHandler;
        private readonly CmdHandler _cmdHandler;
        private readonly StartupHandler _startupHandler;
        private readonly EnvHandler _envHandler;
        private readonly RouteHandler _routeHandler;
        private readonly HostsHandler _hostsHandler;
        private readonly VMSettingHandler _vmSettingHandler;
        private readonly LayerHandler _layerHandler;
        private readonly UsingHandler _usingHandler;

        private readonly CommandDispatcher _commandDispatcher;

        private readonly Launcher _launcher;

        /// <summary>
        /// Starts empty and is filled by _InitNewMeta or AddAndResolveImages;
        /// EnsureBaseImageIsPresent may prepend a base image.
        /// </summary>
        public DownloadedImages[] LayerImages { get; private set; }
        /// <summary>
        /// Recomputed on each access, so layer images never appear here; Except also drops
        /// duplicates.
        /// </summary>
        public IEnumerable<DownloadedImages> TemporaryImages => _temporaryImages.Except(LayerImages);
        public IEnumerable<DownloadedImages> EverUsedTemporaryImages => _everUsedTemporaryImages.Except(LayerImages);

        /// <summary>
        /// One list for each VMSettingHandler.Setting value; this class only exposes them and never
        /// reads them.
        /// </summary>
        private readonly List<VmSettings> _enabledSettings = new List<VmSettings>();
        private readonly List<VmSettings> _disabledSettings = new List<VmSettings>();
        private readonly List<VmSettings> _forceDisabledSettings = new List<VmSettings>();

        public List<VmSettings> EnabledSettings { get { return _enabledSettings; } }
        public List<VmSettings> DisabledSettings { get { return _disabledSettings; } }
        public List<VmSettings> ForceDisabledSettings { get { return _forceDisabledSettings; } }

        public bool Sync { get; private set; }

        /// <summary>
        /// Override global config for whether log stream is enabled.
        /// </summary>
        public bool? EnableLogStream { get; private set; }

        /// <summary>
        /// Override global config for whether screenshot stream is enabled.
        /// </summary>
        public bool? EnableScreenshotStream { get; private set; }

        public ContainerStorage Storage { get { return _containerStorage; } }
        public ContainerMeta Meta { get; private set; }
        public Image Image { get; set; }

        /// <summary>
        /// Cleared before every dispatched command, so at commit it holds only what the last
        /// command left, and it is passed to the builder as registry-ignored variables.
        /// </summary>
        public HashSet<string> UppercaseEnvironmentVariablesNotInContainersRegistry { get; private set; }

        /// <summary>
        /// Host paths of the .svm files that _HandleImport copied into the sandbox; CommitToImage
        /// passes them to the builder.
        /// </summary>
        public List<string> ImportedSvms { get; private set; }

        public Configuration Config { get; private set; }

        public StartupFileCollection StartupFiles => Config.StartupFiles;

        /// <summary>
        /// Order matters here: _workdirHandler must exist before the default path context is built,
        /// and the handlers must exist before the dispatcher that routes commands back into this
        /// engine.
        /// </summary>
        public BraretroScriptEngine(ApplicationFactory factory,
                                 Paths paths,
                                 LineOutput lineOutput,
                                 bool enableDiagnostics,
                                 Image initialImage,
                                 List<string> initialEnvironmentVariables,
                                 Mappings initialRouteMappings,
                                 List<MountPoint> initialMounts,
                                 CopyPolicy copyPolicy,
                                 PathContextInterface containerPathContext,
                                 PathContextInterface localPathContext,
                                 ScriptFeedBack feedBack,
                                 bool sync,
                                 bool? enableLogStream,
                                 bool? enableScreenshotStream,
                                 RunnableImageSet bootImageSet,
                                 ContainerMeta existingContainer = null)
        {
            Config = new Configuration();
            UppercaseEnvironmentVariablesNotInContainersRegistry = new HashSet<string>();

            _factory = factory;
            _paths = paths;
            _containerStorage = new ContainerStorage();
            _lineOutput = lineOutput;
            ImportedSvms = new List<string>();

            Image = initialImage;
            LayerImages = new DownloadedImages[0];
            _temporaryImages = new DownloadedImages[0];
            _everUsedTemporaryImages = new DownloadedImages[0];

            Sync = sync;
            EnableLogStream = enableLogStream;
            EnableScreenshotStream = enableScreenshotStream;

            // A quiet launcher with a fresh session, shared with _cmdHandler for every command and
            // batch run.
            _launcher = _factory.GetLauncher(Verbosity.Quiet, new ContainerSession());

            _workdirHandler = new WorkdirHandler();

            if (containerPathContext == null)
            {
                // With no container path context supplied, paths are resolved through this engine
                // and its working-directory handler.
                containerPathContext = new PathContextScriptEngine(_workdirHandler, this);
            }

            // Copy commands resolve their container-side and host-side paths through this
            // resolver.
            var copyAction = new CopyAction(new ContainerPathResolver(containerPathContext, localPathContext), lineOutput, factory.GetImageDownloader(Verbosity.Verbose));

            _copyHandler = new CopyHandler(copyAction, copyPolicy);
            _metaHandler = new MetaHandler(_lineOutput, feedBack);
            _cmdHandler = new CmdHandler(_launcher, enableDiagnostics);
            _startupHandler = new StartupHandler(lineOutput, feedBack);
            _envHandler = new EnvHandler(lineOutput, feedBack);
            _routeHandler = new RouteHandler(lineOutput, feedBack);
            _hostsHandler = new HostsHandler(lineOutput, feedBack);
            _vmSettingHandler = new VMSettingHandler(lineOutput, feedBack);
            _layerHandler = new LayerHandler(lineOutput, feedBack);
            var imageDownloader = _factory.GetImageDownloader(Verbosity.Verbose);
            _usingHandler = new UsingHandler(imageDownloader, lineOutput, feedBack);

            // A new container gets fresh metadata, which is saved together with Config. An
            // existing one keeps its metadata, and its images are resolved into LayerImages
            // without saving.
            if (existingContainer == null)
            {
                _InitNewMeta(bootImageSet, initialMounts, initialEnvironmentVariables, initialRouteMappings);
            }
            else
            {
                Meta = existingContainer;
                AddAndResolveImages(existingContainer.Images(true));
            }

            // Importers run commands through this dispatcher, and their output is redirected,
            // unlike commands from the script itself.
            _commandDispatcher = new CommandDispatcher(this, redirectOutput: true);
        }

        /// <summary>
        /// The result stays a success with a null value unless the chosen handler returns one; the
        /// layer, meta, env, VM-setting and hosts handlers return nothing here, so those commands
        /// always succeed at this level.
        /// </summary>
        public Return<CommandResult> Execute(Command command, IEnumerable<DownloadedImages> usingImages)
        {
            Return<CommandResult> result = Return.Success<CommandResult>(null);

            if (command is LayerCommand)
                _layerHandler.Handle(this, (LayerCommand)command);
            else if (command is MetaCommand)
                _metaHandler.Handle(this, command as MetaCommand);
            else if (command is RequireCommand)
                _HandleRequire(command as RequireCommand);
            else if (command is EchoCommand)
                _HandleEcho(command as EchoCommand);
            else
            {
                // The using images are taken anew for each command, and ToArray fixes them at this
                // point.
                _temporaryImages = usingImages.ToArray();
                // Each command in this branch checks for the base image and saves Meta before it
                // runs.
                EnsureMetaContainsImages();

                if (command is UsingCommand)
                    result = _usingHandler.Handle(this, command as UsingCommand);
                else if (command is OutputCommand)
                    result = _HandleCmd(command as OutputCommand);
                else if (command is CopyCommand)
                    result = _copyHandler.Handle(this, command as CopyCommand);
                else if (command is BatchCommand)
                    result = _HandleBatch(command as BatchCommand);
                else if (command is StartupCommand)
                    result = _startupHandler.Handle(this, command as StartupCommand);
                else if (command is EnvCommand)
                    _envHandler.Handle(this, command as EnvCommand);
                else if (command is EnableCommand)
                    _vmSettingHandler.Handle(this, ((EnableCommand)command).Property, VMSettingHandler.Setting.Enable);
                else if (command is DisableCommand)
                    _vmSettingHandler.Handle(this, ((DisableCommand)command).Property, VMSettingHandler.Setting.Disable);
                else if (command is ForceDisableCommand)
                    _vmSettingHandler.Handle(this, ((ForceDisableCommand)command).Property, VMSettingHandler.Setting.ForceDisable);
                else if (command is WorkDirCommand)
                {
                    // Only a failure from the working-directory handler is carried into the
                    // result.
                    var wdResult = _workdirHandler.Handle(this, ((WorkDirCommand)command).Dir);
                    if (wdResult.IsFailure)
                        result = (Return<CommandResult>)wdResult.AsFailed();
                }
                else if (command is SetWorkDirCommand)
                    result = _HandleSetWorkDir(((SetWorkDirCommand)command).Dir);
                else if (command is RouteCommand)
                    result = _routeHandler.Handle(this, command as RouteCommand);
                else if (command is HostsCommand)
                    _hostsHandler.Handle(this, command as HostsCommand);
                else if (command is ImportCommand)
                    result = _HandleImport(command as ImportCommand);
                else if (command is IsolateCommand)
                    _HandleIsolate(command as IsolateCommand);
                else if (command is SyncCommand)
                    _HandleSync(command as SyncCommand);
                else if (command is ShellExtensionCommand)
                    _HandleShellExtension(command as ShellExtensionCommand);
                else
                    result = (Return<CommandResult>)Return.Failed(Resources.Build_Command_Error_BraretroMe);
            }

            return result;
        }

        /// <summary>
        /// The base image is ensured first, so the saved Meta lists it with the other layers.
        /// </summary>
        public void EnsureMetaContainsImages()
        {
            EnsureBaseImageIsPresent();
            Meta.SetImages(LayerImages, null);
            _containerStorage.Save(Meta);
        }

        public void AddAndResolveImages(IEnumerable<Image> cmdImages)
        {
            // Images are fetched local-first, and Union keeps the existing layers in front,
            // appends new ones and skips duplicates.
            var downloadedImages = _factory.GetImageDownloader(Verbosity.Verbose).DownloadImagesFully(cmdImages, Enumerable.Empty<Image>(), ImageFetchRule.LocalFirst, false);
            LayerImages = LayerImages.Union(downloadedImages).ToArray();
        }

        public void AddEverUsedTemporaryImages(IEnumerable<DownloadedImages> downloadedUsingImages)
        {
            // Newly used images come first and earlier ones follow; Union removes repeats.
            _everUsedTemporaryImages = downloadedUsingImages.Union(_everUsedTemporaryImages).ToArray();
        }

        /// <summary>
        /// The sync flags are set only when an override was given; otherwise the ContainerSync
        /// defaults stand.
        /// </summary>
        private void _InitNewMeta(RunnableImageSet xvmAndDepedencies, List<MountPoint> initialMounts, List<string> initialEnvVars, Mappings initialRouteMappings)
        {
            LayerImages = xvmAndDepedencies.Images.ToArray();
            var containerSync = new ContainerSync();
            if (EnableLogStream != null)
            {
                containerSync.LogStreamingEnabled = EnableLogStream.Value;
            }

            if (EnableScreenshotStream != null)
            {
                containerSync.ScreenshotStreamingEnabled = EnableScreenshotStream.Value;
            }

            // The working directory is the host process's current directory at construction time.
            var wd = System.Environment.CurrentDirectory;

            Meta = new ContainerMeta();
            Meta.WorkingDir = wd;
            Meta.EnvVariables = initialEnvVars.ToArray();
            // Without route mappings, PortMaps and ObjectMaps keep whatever ContainerMeta starts
            // with.
            if (initialRouteMappings != null)
            {
                Meta.PortMaps = initialRouteMappings.PortMappingsList.ToArray();
                Meta.ObjectMaps = initialRouteMappings.ObjectMappingsList.ToArray();
            }

            Meta.Xvm = new XvmImage(xvmAndDepedencies.Xvm.Source);
            Meta.ContainerSync = containerSync;
            Meta.MountConfig = new MountConfig(initialMounts);
            Meta.SetImages(LayerImages, null);
            Meta.Metadata = new StandardMetadata();
            Meta.CustomMetadata = new CustomMetadataCollection();

            // Saves Meta and writes Config to the path derived from Meta.Id.
            Serialize();
        }

        /// <summary>
        /// Config is written to a path keyed by Meta.Id, so Meta must be set before this is called.
        /// </summary>
        public void Serialize()
        {
            _containerStorage.Save(Meta);
            Config.Save(_paths.GetContainerConfigPath(Meta.Id));
        }

        Return<CommandResult> _HandleCmd(OutputCommand cmd)
        {
            // Commands from the script itself are not redirected, so their output reaches the
            // console.
            return DispatchCommand(cmd, redirectOutput: false);
        }

        /// <summary>
        /// Shared by script commands and importer commands; the set is cleared first so that it
        /// holds only this command's variables.
        /// </summary>
        Return<CommandResult> DispatchCommand(OutputCommand cmd, bool redirectOutput)
        {
            UppercaseEnvironmentVariablesNotInContainersRegistry.Clear();
            return _cmdHandler.Handle(this, cmd.Variables, cmd.Interpreted, cmd.Cmd, redirectOutput, getResult: true);
        }

        /// <summary>
        /// Writes the batch's commands into a temporary .bat file and runs it once in the
        /// container, instead of launching each command on its own.
        /// </summary>
        Return<CommandResult> _HandleBatch(BatchCommand batch)
        {
            // An empty batch succeeds without a file or a launch.
            if (batch.Content.Count == 0)
                return Return.Success<CommandResult>(null);

            // The launcher receives the macro form of the name. The host writes the same file
            // under the sandbox's roaming path, with the macro replaced by PathReplacer.
            string tmpFileWithMacro = "@SYSDRIVE@\\" + Guid.NewGuid() + ".bat";
            string sandboxPath = Paths.GetRoamingModsPathFromSandbox(_paths.GetContainerSandboxPath(Meta.Id));
            string tempFile = sandboxPath + "\\" + PathReplacer.ReplacePath(tmpFileWithMacro);

            string tempDir = LongFile.GetDirectoryName(tempFile);

            // The target directory may not exist yet in a new sandbox.
            if (!LongFile.DirectoryExists(tempDir))
            {
                LongFile.CreateDirectory(tempDir);
            }

            using (var tempFileGuard = new TempFile(tempFile))
            {
                // The writer is closed before the launch below, so the file is complete when it
                // runs; the file itself stays until the guard is disposed after the launch
                // returns.
                using (var sw = new StreamWriter(LongFile.Create(tempFile)))
                {
                    sw.WriteLine("@echo off");

                    foreach (OutputCommand cmd in batch.Content)
                    {
                        // Each line is the command, then a space and the parameters joined by
                        // Util.ArgvToCommandLine; a command without parameters is written alone.
                        sw.Write(cmd.Cmd.Command);
                        if (cmd.Cmd.Parameters.Count > 0)
                        {
                            sw.Write(" ");
                            sw.WriteLine(Util.ArgvToCommandLine(cmd.Cmd.Parameters));
                        }
                        else
                        {
                            sw.WriteLine();
                        }
                    }
                }

                // Runs the file by its macro path with no arguments, using the batch's variables,
                // without redirecting output and without collecting a result.
                return _cmdHandler.Handle(this, batch.Variables, interpreted: true, commandLine: new CommandLine(tmpFileWithMacro, new List<string>()), redirectOutput: false, getResult: false);
            }
        }

        /// <summary>
        /// Example: LayerImages [A, B] with no clean or base image becomes [clean base, A, B]; if
        /// any layer is clean or base, nothing changes.
        /// </summary>
        void EnsureBaseImageIsPresent()
        {
            var imageDownloader = _factory.GetImageDownloader(Verbosity.Verbose);

            bool anyIsCleanOrBase = LayerImages.Select(i => i.Source).Any(BaseImage.IsCleanOrBase);
            if (!anyIsCleanOrBase)
            {
                // The clean base image with an unspecified release is fetched local-first.
                Image baseImage = Image.Create(BaseImage.BaseNamespace, BaseImage.CleanName, Release.Unspecified);
                var downloadedBaseImages = imageDownloader.DownloadImageFully(baseImage, ImageFetchRule.LocalFirst, false, false, false).Value;
                LayerImages = new[] { downloadedBaseImages }.Concat(LayerImages).ToArray();
            }
        }

        /// <summary>
        /// fReferences: true also drops the startup files' shortcuts, and the startup file, verb and trigger in
        /// Meta are emptied as well.
        /// </summary>
        public void ClearStartupFiles()
        {
            // fReferences: true also drops the shortcuts of the startup files.
            Config.StartupFiles.Clear(fReferences: true);
            Meta.StartupFile = "";
            Meta.StartupVerb = "";
            Meta.StartupTrigger = "";
        }

        /// <summary>
        /// "current-dir" in any case selects the current-directory option without validation; any
        /// other value is stored as a specific directory.
        /// </summary>
        Return<CommandResult> _HandleSetWorkDir(string dir)
        {
            if (dir.Equals("current-dir", StringComparison.OrdinalIgnoreCase))
            {
                Config.WorkingDirectory.DirectoryOption = WorkingDirectory.Option.CurrentDirectory;
            }
            else
            {
                // Quotes are removed before and after ArgvToCommandLine, so the stored path has
                // none.
                string path = Util.ArgvToCommandLine(new String[] { dir.Replace("\"", "") });
                path = path.Replace("\"", "");
                // The option and the path are stored before validation, so a path that fails
                // validation still stays in Config.
                Config.WorkingDirectory.DirectoryOption = WorkingDirectory.Option.SpecificDirectory;
                Config.WorkingDirectory.SpecificDirectory = path;
                // Validation checks the path against Meta and the current layer images.
                var workdirResult = WorkdirHandler.ValidateWorkingDir(Meta, path, LayerImages);
                if (workdirResult.IsFailure)
                {
                    return (Return<CommandResult>) workdirResult.AsFailed();
                }
            }
            return Return.Success<CommandResult>(null);
        }

        /// <summary>
        /// Handles three kinds of import: registry, filesystem, and any other type converted to an
        /// .svm file in the sandbox.
        /// </summary>
        Return<CommandResult> _HandleImport(ImportCommand cmd)
        {
            // Quotes are stripped before quoting; the existence check uses this path, while the
            // registry and filesystem importers get cmd.File as written.
            string path = Util.ArgvToCommandLine(new String[] { cmd.File.Replace("\"", "") });

            if (!LongFile.FileExists(path))
                return (Return<CommandResult>)Return.Failed(Resources.Error_File_NotExistsFormat1, path);

            if (cmd.ImportType == ImportType.registry)
            {
                Return<RegistryImporter.ImportResult> result;
                using (var rep = _lineOutput.OutputMarquee(Resources.Build_Command_ImportRegistry))
                {
                    // Commands issued by the importer come back through _commandDispatcher with
                    // their output redirected.
                    var rImporter = new RegistryImporter(_commandDispatcher);
                    result = rImporter.DoImport(cmd.File, rep);
                }

                // A failed import result is returned as the command's failure.
                if (result.IsSuccess)
                {
                    // An import with failed entries still succeeds; the failures are printed as a
                    // table after a blank line.
                    if (result.Value.HasFailures)
                    {
                        _lineOutput.OutputLine(Resources.Build_Command_RegistryImportErrors);
                        _lineOutput.OutputLine(string.Empty);
                        result.Value.PrintTable(_lineOutput);
                    }
                    else
                    {
                        _lineOutput.OutputLine(Resources.Build_Command_RegistryImportCompleted);
                    }
                }
                else
                    return (Return<CommandResult>)result.AsFailed();
            }
            else if (cmd.ImportType == ImportType.filesystem)
            {
                Return<FileSystemImporter.ImportResult> result;
                using (var rep = _lineOutput.OutputMarquee(Resources.Build_Command_ImportFileSystem))
                {
                    // The filesystem importer also gets this engine and the working-directory
                    // handler.
                    var fsImporter = new FileSystemImporter(this, _workdirHandler, _commandDispatcher);
                    result = fsImporter.DoImport(cmd.File, rep);
                }

                if (result.IsSuccess)
                {
                    if (result.Value.HasFailures)
                    {
                        _lineOutput.OutputLine(Resources.BuildRecipe_Command_FileSystemImportErrors);
                        _lineOutput.OutputLine(string.Empty);
                        result.Value.PrintTable(_lineOutput);
                    }
                    else
                    {
                        _lineOutput.OutputLine(Resources.BuildRecipe_Command_FileSystemImportCompleted);
                    }
                }
                else
                    return (Return<CommandResult>)result.AsFailed();
            }
            else
            {
                // For the other types the file is validated first, and a validation failure is
                // returned unchanged.
                var importer = new Importer(cmd.ImportType);

                var validation = importer.Validate(path);
                if (validation.IsFailure)
                {
                    return (Return<CommandResult>)validation;
                }

                // The converted output is created in a temporary directory, which is disposed once
                // the copy is done.
                using (var tempDir = new TempDir())
                {
                    var xvspackRes = importer.DoImport(tempDir.Path, path);
                    if (xvspackRes.IsFailure)
                        return (Return<CommandResult>)xvspackRes.AsFailed();

                    var inputFile = xvspackRes.Value;

                    string sandboxPath = _paths.GetContainerSandboxPath(Meta.Id);
                    // A new GUID gives each imported .svm its own name inside the sandbox.
                    string containerSvmName = Guid.NewGuid() + ".svm";
                    string containerSvmPath = Path.Combine(sandboxPath, containerSvmName);

                    LongFile.CopyFile(inputFile, containerSvmPath, ignoreReadonly: false);
                    // The recorded sandbox path is passed to the builder at commit.
                    ImportedSvms.Add(containerSvmPath);
                }
            }

            return Return.Success<CommandResult>(null);
        }

        /// <summary>
        /// Kernel and pipe rules with full isolation become regex exceptions, and window rules with
        /// full isolation become object maps; other levels of those types are ignored. All
        /// remaining types go into IsolationOverrides.
        /// </summary>
        void _HandleIsolate(IsolateCommand cmd)
        {
            if (cmd.Iso.Type == IsolationSettingOverride.IsolateType.Kernel || cmd.Iso.Type == IsolationSettingOverride.IsolateType.Pipe)
            {
                if (cmd.Iso.Isolation == IsolationSettingOverride.IsolationSetting.Full)
                {
                    // turn into regex exception
                    var expr = new NamedObjectIsolation.RegexException(cmd.Iso.Value);
                    Config.NamedObjectIsolation.AddException(expr);
                }
            }
            else if (cmd.Iso.Type == IsolationSettingOverride.IsolateType.Window)
            {
                if (cmd.Iso.Isolation == IsolationSettingOverride.IsolationSetting.Full)
                {
                    var objectMaps = Meta.ObjectMaps.ToList();
                    objectMaps.Add(cmd.Iso.ToString());
                    Meta.ObjectMaps = objectMaps.ToArray();
                }
            }
            else
            {
                var overrides = Meta.IsolationOverrides.ToList();
                overrides.Add(cmd.Iso.ToString());
                Meta.IsolationOverrides = overrides.ToArray();

                // Only file rules are also written to the default layer's filesystem in Config;
                // other types print a warning.
                if (cmd.Iso.Type == IsolationSettingOverride.IsolateType.File)
                {
                    var node = Config.Layers.DefaultLayer.Filesystem.GetNode(cmd.Iso.Value);
                    if (node == null)
                    {
                        // Example: "C:\data\" gives isFile true, fixedPath "C:\data" and false as
                        // the second argument; the node is created if missing.
                        var isFile = cmd.Iso.Value.EndsWith(@"\");
                        var fixedPath = cmd.Iso.Value.TrimEnd(@"\".ToCharArray());
                        node = Config.Layers.DefaultLayer.Filesystem.GetNode(fixedPath, !isFile, createIf: true);
                    }

                    // A node that already exists has only its isolation replaced.
                    node.Isolation = cmd.Iso.GetConfigIsolation();
                }
                else
                {
                    _lineOutput.OutputLine("Isolation setting will not be persisted.");
                }
            }
        }

        void _HandleSync(SyncCommand cmd)
        {
            // The directory node is created if missing, and NoSync is the opposite of the
            // command's Enabled flag.
            var node = (VirtualContainerNode)Config.Layers.DefaultLayer.Filesystem.GetDir(cmd.Path, create: true);
            node.NoSync = !cmd.Enabled;
        }

        void _HandleRequire(RequireCommand cmd)
        {
            // Each requirement becomes a Config requirement of the same type and value.
            foreach (var r in cmd.Requirements)
            {
                Config.Requirements.AddRequirement(new PelvaZa.Config.Requirements.Requirement(r.Type, r.Value));
            }
        }

        void _HandleEcho(EchoCommand echoCommand)
        {
            // remove leading whitespace
            var matches = Regex.Match(echoCommand.Message, @"^(\s*)(.*)$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

            // Group 1 holds the leading whitespace and group 2 the rest. The indent is the
            // whitespace length with each tab counted as four, so "\t  hi" prints "hi" indented by
            // 6.
            _lineOutput.OutputWrappedLine(matches.Groups[2].Value, matches.Groups[1].Value.Replace("\t", "    ").Length);
        }

        private void _HandleShellExtension(ShellExtensionCommand cmd)
        {
            // The handler is created against the default layer and then added to that layer's
            // shell extensions.
            var sh = ShellExtension.CreateContextMenuHandler(Config.Layers.DefaultLayer, cmd.IID, cmd.DllPath, cmd.AdditionalFiles);
            Config.Layers.DefaultLayer.ShellExtensions.Add(sh);
        }

        public Result CommitToImage(CommitOptions commitOptions)
        {
            // Meta is updated and saved, and Config is written, before the builder reads them.
            Meta.SetImages(LayerImages, null);
            Serialize();
            var result = _factory.GetBuilder(Meta)
                                 .WithSettings(commitOptions)
                                 .WithDefaultNamespace(_factory.GetCredential(false) != null ? _factory.GetCredential(false).Username : null)
                                 .WithRegistryIgnoredEnvironmentVariables(UppercaseEnvironmentVariablesNotInContainersRegistry)
                                 .ImportSvms(ImportedSvms)
                                 .CommitTo(Image);

            // The image identifier is printed only on success; the result is returned either way.
            if (result.IsSuccess)
            {
                _lineOutput.OutputLine(Resources.Utils_CommitComplete);
                _lineOutput.OutputLine(Resources.OutputImageFormat1, Image.PrintIdentifierFull);
            }

            return result;
        }

        /// <summary>
        /// Adapts the engine to ICommandDispatch with a fixed redirect flag; the engine's own
        /// instance uses true.
        /// </summary>
        private class CommandDispatcher : ICommandDispatch
        {
            private readonly BraretroScriptEngine _engine;
            private readonly bool _redirectOutput;

            public CommandDispatcher(BraretroScriptEngine engine, bool redirectOutput)
            {
                _engine = engine;
                _redirectOutput = redirectOutput;
            }

            public Return<CommandResult> Invoke(OutputCommand command)
            {
                return _engine.DispatchCommand(command, _redirectOutput);
            }
        }
    }
}
