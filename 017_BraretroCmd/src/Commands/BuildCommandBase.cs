/*
 * Implements the build command: option handlers fill one BuildSettings object, then the script
 * argument is resolved to a local file and built either by ScriptBuilder or, when the file loads
 * as an XAPPL configuration, by an in-process XAPPL build. BuildCommandBase maps command-line
 * options onto the settings. BuildCommand takes the first remaining argument as the script and the
 * rest as parameters in OverrideAfterHandlingArgumentsBeforeRun, which runs before RunWithOutput.
 * RunWithOutput then classifies the file, names the image, calls BuildSettings.Parse and
 * dispatches. The XAPPL path hashes the output file, records it in the local repository and moves
 * it into SVM storage.
 */
using System;
using System.IO;
using System.Linq;
using ManyConsole;
using Braretro.Cmd.Images;
using Braretro.Cmd.Images.Build;
using Braretro.Cmd.Mount;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;
using Braretro.Cmd.Repository;
using Braretro.Common.Shared;
using Braretro.Common.Utility;

namespace Braretro.Cmd.Commands
{
    /// <summary>
    /// Base for build-style commands. Every option handler only records a value into
    /// _buildSettings, and nothing is checked until BuildSettings.Parse runs.
    /// </summary>
    public abstract class BuildCommandBase : OutputCommand
    {
        private readonly BuildSettings _buildSettings = new BuildSettings();

        public BuildCommandBase() : base(true)
        {
            HasOption("n|name=", Cmd.Properties.Resources.Command_Name_Help, v => _buildSettings.WithImageName(v));
            HasOption("e|env=", Cmd.Properties.Resources.Command_EnvHelp, v => _buildSettings.WithEnvironmentVariable(v));
            HasOption("vm=", Cmd.Properties.Resources.Run_Command_XvmHelp, v => _buildSettings.WithCustomXvm(v));
            HasOption("diagnostic", Cmd.Properties.Resources.Command_EnableDiagnosticsHelp, v => _buildSettings.EnableDiagnostics = true);
            HasOption("env-file=", Cmd.Properties.Resources.Command_EnvFile, v => _buildSettings.WithEnvFile(v));
            HasOption("route-file=", Cmd.Properties.Resources.Command_RouteFile, v => _buildSettings.WithRouteFile(v));
            // CommitOptions starts as MergeBaseImages, which the BuildSettings constructor sets.
            // --overwrite adds AllowOverwriteSameName, which CannotWriteOutputImage checks before
            // an XAPPL build.
            HasOption("overwrite", Cmd.Properties.Resources.Command_Overwrite_Help, v => _buildSettings.CommitOptions |= CommitOptions.AllowOverwriteSameName);

            // --no-base clears only the MergeBaseImages bit and leaves any other commit flags,
            // such as AllowOverwriteSameName, as they are.
            HasOption("no-base", Resources.Commit_Command_NoBase, v => _buildSettings.CommitOptions &= ~(CommitOptions.MergeBaseImages));
            HasOption("include-base-file-assocs", Resources.Commit_Command_IncludeBaseFileAssocs, v => _buildSettings.CommitOptions |= CommitOptions.MergeBaseFileAssocs);

            HasOption("mount=", Resources.Build_Command_MountHelp, (mount) => _buildSettings.WithMountString(mount));
            HasOption("admin", Resources.Build_Command_RunAsAdmin, v => _buildSettings.RunAsAdmin = true);

            HasOption("enable-log-stream", Cmd.Properties.Resources.Command_EnableLogsWebStreaming, ignored => _buildSettings.LogStreamEnabled = true);
            // The stream options write a nullable bool, which stays null unless one option of the
            // enable/disable pair is given, so null marks that no explicit choice was made.
            HasOption("disable-log-stream", Resources.Command_DisableLogsWebStreaming, ignored => _buildSettings.LogStreamEnabled = false);
            HasOption("enable-screencast", Resources.Command_EnableScreenshotsWebStreaming, ignored => _buildSettings.ScreenshotStreamEnabled = true);
            HasOption("disable-screencast", Resources.Command_DisableScreenshotsWebStreaming, ignored => _buildSettings.ScreenshotStreamEnabled = false);

            HasOption("enable-sync", Resources.Command_EnableSync, ignored => _buildSettings.SyncEnabled = true);
        }

        /// <summary>
        /// Exposes the same instance the option handlers filled, so derived commands read and
        /// update the parsed state through it.
        /// </summary>
        public BuildSettings BuildSettings
        {
            get { return _buildSettings; }
        }
    }

    public class BuildCommand : BuildCommandBase
    {
        /// <summary>
        /// _xappl is set to the resolved path only when that file loads as an XAPPL configuration.
        /// Whether it is null or not selects the build path in RunWithOutput.
        /// </summary>
        private string _scriptArgument;
        private string _xappl;

        public BuildCommand()
        {
            IsCommand("build", Cmd.Properties.Resources.Build_Command_ShortDescription, "");
            AllowsAnyAdditionalArguments(Cmd.Properties.Resources.Build_Command_AdditionalArguments);
        }

        public override ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            base.OverrideAfterHandlingArgumentsBeforeRun(remainingArguments);

            // With no positional argument the command stops with a help error. For example, "build
            // app.me a b" gives the script "app.me" and the parameters ["a", "b"].
            if (remainingArguments.Count() == 0)
            {
                return new ConsoleHelpError(Cmd.Properties.Resources.Command_NoParams);
            }

            _scriptArgument = remainingArguments[0].Trim();
            this.BuildSettings.WithParameters(remainingArguments.Skip(1).ToList());

            return null;
        }

        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            // When --admin is given and the process is not elevated, the command relaunches itself
            // elevated with its original arguments and returns that result instead of building
            // here.
            if (this.BuildSettings.RunAsAdmin && !Common.Shared.Util.IsAdmin())
            {
                return Util.RestartAsAdmin(OriginalArguments, Util.WaitAfter.WaitAfterExit, throwException: true);
            }

            var downloader = new BraretroMeDownloader(factory.GetHubApi(), factory.GetCredential(), Paths.Current);

            // The path that comes back from the downloader must exist on disk, or the command
            // fails with that path in the message.
            var scriptFile = downloader.UseOrDownloadFile(_scriptArgument);
            if (!LongFile.FileExists(scriptFile))
            {
                return Result.Failed(Resources.Error_File_NotExistsFormat1, scriptFile);
            }

            var result = _AssignBuildFile(scriptFile);
            if (result.IsFailure)
            {
                return result;
            }

            // The name is inferred from the script file, with the XAPPL path as a second
            // candidate. Parse below sets InitialImage again, from the --name value or from the
            // script file name.
            var initialImage = BuildSettings.InferImageName(this.BuildSettings.ScriptFile, _xappl);
            this.BuildSettings.WithInitialImage(initialImage);

            var parseResult = this.BuildSettings.Parse();
            if (parseResult.IsFailure)
            {
                return parseResult.ToResult();
            }

            // A null _xappl sends the file to ScriptBuilder as a script. Otherwise the XAPPL build
            // runs directly with the image that Parse chose.
            if (_xappl == null)
            {
                var scriptbuilder = new ScriptBuilder(this.BuildSettings, factory, lineOutput);
                return scriptbuilder.Run();
            }
            else
            {
                return _ExecuteXappl(lineOutput, this.BuildSettings.InitialImage, factory.GetLocalRepositories());
            }
        }

        private Result _AssignBuildFile(string file)
        {
            // The extension is upper-cased, so ".me", ".Me" and ".ME" all skip the XAPPL probe.
            var extension = Path.GetExtension(file).ToUpper();
            if (extension != ".ME")
            {
                // Check if file is an XAPPL file.
                try
                {
                    // Any file without the .ME extension is probed by loading it as a
                    // configuration, and a successful load marks it as XAPPL.
                    using (var config = new PelvaZa.Config.Configuration())
                    {
                        config.Load(file);
                        _xappl = file;
                    }
                }
                catch (PelvaZa.Config.InvalidConfigException)
                {
                    // A load failure is an error only for the .XAPPL extension. Files with other
                    // extensions fall through and are built as scripts.
                    if (extension == ".XAPPL")
                    {
                        return Result.Failed(Resources.Error_Invalid_XAPPL1, file);
                    }
                }
            }
            // Stored as a full path in both cases, so InferImageName later sees the real file
            // name.
            this.BuildSettings.WithScriptFile(file);

            return Result.Success();
        }

        private bool CannotWriteOutputImage(Image image, Repository.LocalRepositories localRepositories)
        {
            // True when overwriting is not allowed and the image already exists locally. For
            // example, CommitOptions = MergeBaseImages with an existing image gives true, and
            // adding --overwrite gives false.
            return (this.BuildSettings.CommitOptions & CommitOptions.AllowOverwriteSameName) == 0 && localRepositories.Exists(image);
        }

        private Result _ExecuteXappl(LineOutput lineOutput, Image imageName, Repository.LocalRepositories localRepositories)
        {
            // Checked before any work, so an image name that already exists fails without
            // building.
            if (CannotWriteOutputImage(imageName, localRepositories))
            {
                return Result.Failed(Resources.Error_Image_Exists);
            }

            Hash hash;
            using (var tempDir = new TempDir())
            {
                using (lineOutput.OutputMarquee())
                {
                    using (var config = new PelvaZa.Config.Configuration())
                    {
                        config.Load(_xappl);
                        // EnvironmentVariables is filled by BuildSettings.Parse, so Parse must
                        // have succeeded before this point.
                        Builder.PrepareNewImageConfiguration(config, tempDir.Path);
                        Builder.MergeEnvVariables(config, this.BuildSettings.EnvironmentVariables.ToArray());

                        PelvaZa.Config.Configuration.RollbackChanges(config, run: (c, s, wd) =>
                        {
                            Common.Utility.Progress progress = null;
                            PelvaZa.Build.BuildHelper.Build(progress, c, s, wd);
                        });

                        // The output file is hashed while it is still at its output location. The
                        // hash then both keys the repository entry and picks the storage path.
                        var outfile = Path.Combine(config.OutputLocation, config.OutputFile);
                        var hashValue = Util.GetHash(outfile);
                        hash = new Cmd.Images.Hash(hashValue);

                        // Maps the image name to the new hash, with an empty string array and the
                        // current UTC time for both timestamps.
                        localRepositories.UpdateImage(imageName, hash, new string[0], DateTime.UtcNow, null, DateTime.UtcNow);

                        var spoonFilePath = SvmStorage.GetPath(hash);
                        LongFile.CreateDirectory(LongFile.GetDirectoryName(spoonFilePath));
                        // The directory for the hash-derived path is created first, and then the
                        // built file is moved into it.
                        LongFile.Move(outfile, spoonFilePath);
                    }
                }
                lineOutput.OutputLine(Resources.OutputImageFormat1, imageName.PrintIdentifierFull);
            }

            // The result describes the image by its trimmed identifier, namespace, name, tag and
            // content hash.
            return new Result { Image = new ImageResult { Id = imageName.PrintIdentifier(TagDisplay.Trimmed), Namespace = imageName.Namespace, Name = imageName.Name, Tag = imageName.Tag.ToString(), Hash = hash.ToString() } };
        }
    }
}
