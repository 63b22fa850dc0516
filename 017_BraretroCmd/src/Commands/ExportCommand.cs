/*
 * Exports a local image either as a copy of its image file or, for the Exe type, as a setup
 * executable built from the image's configuration. The image name and output path come from two
 * required positional arguments, and the type comes from the --type option. The exe-only options
 * set a splash image, the runtime image flag and an isolation setting. RunWithOutput finds the
 * best local match, rejects stream images and resolves the downloaded image. It then either builds
 * the executable through BuildBraretroExe or copies the file, and finally prints and returns the
 * final path.
 */
namespace Braretro.Cmd.Commands
{
    using Common.Utility;
    using Images;
    using Images.Resolver;
    using Isolation;
    using ManyConsole;
    using Output;
    using Progress;
    using Repository;
    using Braretro.Cmd.XenoStream;

    public class ExportCommand : OutputCommand
    {
        private string _imageName;
        private string _exportPath;
        /// <summary>
        /// Parsed from _typeString; when --type is not given it stays at the enum's default value.
        /// </summary>
        private ExportType _type;
        private string _typeString;

        private string _exeSplash = null;
        private bool _exeIncludeDotnet = false;
        private string _exeIsolation;

        public ExportCommand()
            : base(hasContainer: true)
        {
            IsCommand("export", Properties.Resources.Export_Command_ShortDescription, "");
            HasOption("type=",
                Properties.Resources.Export_Command_Types,
                v => _typeString = v);
            HasOption("exe-splash=", "Path to an image file to use for the embedded installer splash", v => _exeSplash = v, optional: true);
            HasOption("exe-include-dotnet", "Whether to include the .net svm for xp/win7 compat", v => _exeIncludeDotnet = true, optional: true);
            HasOption("exe-isolate=", "Isolation level of turboexe output", v => _exeIsolation = v, optional: true);
            HasAdditionalArguments(2, Properties.Resources.Export_Command_AdditionalArguments);
        }

        public override ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            _imageName = remainingArguments[0];
            _exportPath = remainingArguments[1];
            if (!string.IsNullOrEmpty(_typeString))
            {
                // Matches member names ignoring case, so 'exe' gives ExportType.Exe.
                _type = (ExportType)System.Enum.Parse(typeof(ExportType), _typeString, ignoreCase: true);
            }
            return null;
        }

        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            var repositories = factory.GetLocalRepositories();
            var localImage = repositories.GetOneBestMatch(_imageName);
            if (localImage.IsFailure)
            {
                return localImage.ToResult();
            }

            var image = localImage.Value;

            // Stream images are refused before any path or download work begins.
            var isStreamResult = Streams.FailIfStream(image.Hash);
            if (isStreamResult.IsFailure)
            {
                return isStreamResult;
            }

            // The path is made absolute first, so the folder check, the copy and the printed path
            // all use the full path.
            _exportPath = LongFile.GetFullPath(_exportPath);
            var resolver = factory.GetImageDownloader(Verbosity.Verbose);

            var downloadedImage = resolver.GetDownloadedImage(image.Hash, image.Source);
            if (_type == ExportType.Exe)
            {
                // The --exe-isolate value is passed to the parser even when it is unset, and a
                // parse failure stops the export before anything is built.
                var isolationResult = IsolationSettingParser.FromString(_exeIsolation, null);
                if (isolationResult.IsFailure)
                {
                    return isolationResult.ToResult();
                }

                var embedResult = BuildBraretroExe(lineOutput, downloadedImage, resolver, _exportPath, _exeSplash, _exeIncludeDotnet, isolationResult.Value);
                if (embedResult.IsFailure)
                {
                    return embedResult.ToResult();
                }
            }
            else
            {
                var inputFilePath = downloadedImage.Path;

                // An existing folder receives the image file under its own file name. Any other
                // path is treated as the target file, and its parent folder is created when
                // missing.
                if (LongFile.DirectoryExists(_exportPath))
                {
                    // path is a folder.
                    var lowCaseFileName = LongFile.GetFileName(inputFilePath);
                    _exportPath = System.IO.Path.Combine(_exportPath, lowCaseFileName);
                }
                else
                {
                    // path is a filepath.
                    string outputFolder = LongFile.GetDirectoryName(_exportPath);
                    if (!LongFile.DirectoryExists(outputFolder))
                    {
                        LongFile.CreateDirectory(outputFolder);
                    }
                }

                using (lineOutput.OutputMarquee())
                {
                    LongFile.CopyFile(inputFilePath, _exportPath);
                }
            }

            // Both export kinds report and return the same final path; for a folder target that is
            // the folder joined with the image's file name.
            lineOutput.OutputLine(Properties.Resources.OutputImageFormat1, _exportPath);

            return new Result() { File = new FileResult() { Path = _exportPath } };
        }

        /// <summary>
        /// Loads the image's full configuration and applies the splash, runtime-image and isolation
        /// overrides only when they are given. It then embeds the image into setup under the
        /// current service domain, with progress shown through a marquee. The isolation level and
        /// option are converted to the configuration's enums by member name, so the names in both
        /// pairs of enums must match.
        /// </summary>
        public static Return BuildBraretroExe(LineOutput lineOutput, DownloadedImage downloadedImage, ImageDownloader verboseResolver, string exportPath, string splash, bool includeDotnet, Isolation.IsolationSetting isolation)
        {
            using (var configuration = ConfigurationLoader.GetFull(downloadedImage.Path))
            using (var marquee = lineOutput.OutputMarquee())
            {
                var cpw = new CommonProgressWrapper(marquee);

                var progress = cpw.GetProgress();

                if (!string.IsNullOrEmpty(splash))
                {
                    configuration.Output.BraretroExeOutputOptions.InstallSplashImagePath = splash;
                }

                if (includeDotnet)
                {
                    configuration.Output.BraretroExeOutputOptions.IncludeRuntimeDotNetImage = true;
                }

                if (isolation != null)
                {
                    configuration.Output.BraretroExeOutputOptions.IsoLevel = (PelvaZa.Config.BraretroExeOutputOptions.IsolationLevel)System.Enum.Parse(typeof(PelvaZa.Config.BraretroExeOutputOptions.IsolationLevel), isolation.IsolationLevel.ToString());
                    configuration.Output.BraretroExeOutputOptions.IsoOptions = (PelvaZa.Config.BraretroExeOutputOptions.IsolationOption)System.Enum.Parse(typeof(PelvaZa.Config.BraretroExeOutputOptions.IsolationOption), isolation.IsolationOption.ToString());
                }

                // The source passed on is updated with the image hash; the other Update arguments
                // are null.
                return Exporter.EmbedIntoBraretroSetup(
                    Settings.Current.ServiceTopology.Domain,
                    downloadedImage.Source.Update(null, null, null, downloadedImage.Hash, null),
                    verboseResolver,
                    downloadedImage.Path,
                    configuration,
                    exportPath,
                    progress);
            }
        }
    }
}
