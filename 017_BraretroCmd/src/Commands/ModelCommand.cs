/*
 * Trains a model from recorded transcripts of one image and writes the compiled model into an
 * output directory. The three positional arguments are captured before the run: image, transcript
 * directory and model directory. RunWithOutput checks both directories and gets the image,
 * preferring a local copy. _BuildModel then loads the matching transcripts, trains, applies the
 * connection speed, compiles and saves. Only after a successful build does it read back the
 * written files to report the prefetch and model sizes. Exceptions while loading or saving are
 * logged and turned into failed results rather than thrown to the caller.
 */
using Braretro.Cmd.Images;
using Braretro.Cmd.Images.Resolver;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;
using Braretro.Common.Logging;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using Braretro.XStream.Model;
using Braretro.XStream.Model.Assets;
using Braretro.XStream.Model.Build;
using Braretro.XStream.Model.Transcript;

using System;
using System.IO;
using System.Linq;

namespace Braretro.Cmd.Commands
{
    /// <summary>
    /// A command for building a model from a transcript
    /// </summary>
    public class ModelCommand : OutputCommand
    {
        /// <summary>
        /// These three fields are filled by OverrideAfterHandlingArgumentsBeforeRun and read later
        /// by RunWithOutput and the private helpers.
        /// </summary>
        private string _image;
        private string _transcriptDir;
        private string _modelDir;

        /// <summary>
        /// The default is held as a megabit string, 1.5, as the option and the parser treat the
        /// value as megabits. Left unset, it parses as 1.5 Mbps and becomes 1.5 * 1024 = 1536
        /// Kbps.
        /// </summary>
        private string _connectionSpeedInKbps = (1.5).ToString();

        /// <summary>
        /// The option handler stores the raw text only. It is validated and converted in
        /// _ParseAndConvertConnectionSpeed, after the image is downloaded and training has run, so
        /// a bad value fails late.
        /// </summary>
        public ModelCommand()
            : base(requiresRuntime: true)
        {
            IsCommand("model", Resources.Model_Command_Help);
            HasOption<string>(
                "connection-speed=",
                Resources.Model_Command_ConnectionSpeedHelp,
                connectionSpeedInMbps => _connectionSpeedInKbps = connectionSpeedInMbps);

            // Exactly three extra arguments are demanded, which is what lets
            // OverrideAfterHandlingArgumentsBeforeRun index 0 to 2 without bounds checks.
            HasAdditionalArguments(3, Resources.Model_Command_AdditionalArguments);

            Hidden = true;
        }

        /// <summary>
        /// Arguments arrive in the order image, transcript directory, model directory. Returning
        /// null lets the run continue.
        /// </summary>
        public override ManyConsole.ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            _image = remainingArguments[0];
            _transcriptDir = remainingArguments[1];
            _modelDir = remainingArguments[2];

            return null;
        }

        // <inheritdoc />
        public override Braretro.Cmd.Output.Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            // The transcript directory must already exist. These resolved full paths are used only
            // for the checks; later steps read the raw _transcriptDir and _modelDir fields.
            var transcriptDirectory = Util.GetFullPathToExistingDirectory(_transcriptDir);
            if (transcriptDirectory.IsFailure)
            {
                return transcriptDirectory.ToResult();
            }

            // Unlike the transcript directory, a missing model directory is created rather than
            // reported as an error.
            var modelOutputDir = Util.GetFullPathToExistingDirectory(_modelDir, doesNotExistMeansCreate: true);
            if (modelOutputDir.IsFailure)
            {
                return modelOutputDir.ToResult();
            }

            var imageDownloader = factory.GetImageDownloader(Verbosity.Verbose);

            var parseImageResult = Images.Image.Parse(this._image);
            if (parseImageResult.IsFailure)
            {
                return parseImageResult.ToResult();
            }

            // Uses the LocalFirst fetch rule with force off, so an image already held locally is
            // reused instead of being fetched again.
            var downloadImageResult = imageDownloader.DownloadImageFully(
                parseImageResult.Value,
                fetch: ImageFetchRule.LocalFirst,
                force: false);
            if (downloadImageResult.IsFailure)
            {
                return downloadImageResult.ToResult();
            }

            DownloadedImages download = downloadImageResult.Value;

            Output.Result result;
            // The marquee is disposed before the sizes are printed, so the progress display ends
            // first.
            using (lineOutput.OutputMarquee(Resources.Model_Command_Progress))
            {
                result = _BuildModel(download);
            }

            if (result.IsFailure)
            {
                return result;
            }

            // Sizes are printed only after a successful build, because both size helpers read
            // files that Save wrote.
            _PrintModelSize(lineOutput);

            return result;
        }

        /// <summary>
        /// The steps run in a fixed order: load samples, train, set path and performance values,
        /// compile the object index, compile assets, save. The object index is assigned before the
        /// ModelCompiler is built from the model.
        /// </summary>
        private Braretro.Cmd.Output.Result _BuildModel(DownloadedImage image)
        {
            var createBuilderResult = _CreateBuilder(image.Path);
            if (createBuilderResult.IsFailure)
            {
                return createBuilderResult.ToResult();
            }

            var builder = createBuilderResult.Value;

            // Training runs before the speed is parsed, so an invalid connection speed is reported
            // only after training has finished.
            var model = builder.Train();

            var parseResult = _ParseAndConvertConnectionSpeed(_connectionSpeedInKbps);
            if (parseResult.IsFailure)
            {
                return parseResult.ToResult();
            }

            // With the default text "1.5", this receives 1536 Kbps.
            var modelPerformanceCharacteristics = new PerformanceCharacteristics { BufferingXferRateKbps = parseResult.Value };

            model.ApplicationPath = image.Path;
            // Copy writes the new values into the model's existing default characteristics object
            // rather than replacing the reference.
            model.DefaultPerformanceCharacteristics.Copy(modelPerformanceCharacteristics);

            model.ObjectIndex = ModelCompiler.CompileObjectIndex(model);

            var modelCompiler = new ModelCompiler(model, ModelSettings.Default);
            AssetCollection modelAssetCollection;
            // The compiler consumes the builder's samples and hands back the asset collection,
            // which is then attached to the model.
            modelCompiler.Compile(builder.Samples, out modelAssetCollection);

            model.Assets = modelAssetCollection;

            // Access-denied errors get their own message; any other exception is logged with its
            // stack trace and gets the generic save failure.
            try
            {
                modelCompiler.Save(_modelDir, new ModelCompilerProgressSink());
                return Cmd.Output.Result.Success();
            }
            catch (UnauthorizedAccessException e)
            {
                LogManager.Current.Trace(
                    LogManager.TraceLevel.Error,
                    "Failed to save model: {0}\n{1}",
                    e.Message,
                    e.StackTrace);
                return Cmd.Output.Result.Failed(Resources.Model_Command_SaveModelFailedAccessDenied);
            }
            catch (Exception e)
            {
                LogManager.Current.Trace(
                    LogManager.TraceLevel.Error,
                    "Failed to save model: {0}\n{1}",
                    e.Message,
                    e.StackTrace);
                return Cmd.Output.Result.Failed(Resources.Model_Command_SaveModelFailed);
            }
        }


        private void _PrintModelSize(LineOutput lineOutput)
        {
            var prefetchSize = _GetPrefetchSize();
            var modelSize = _GetModelSize();

            lineOutput.OutputLine(
                Resources.Model_Command_CompleteFormat2, (Util.GetPrintFormatForSize((ulong)prefetchSize)),
                (Util.GetPrintFormatForSize((ulong)modelSize)));
        }

        /// <summary>
        /// Sums only the top-level files whose extension, after dropping the dot, is exactly "xm"
        /// or "xs". The comparison is case-sensitive and subdirectories are not counted.
        /// </summary>
        private long _GetModelSize()
        {
            long size = 0;
            var directory = new DirectoryInfo(_modelDir);
            foreach (var file in directory.GetFiles())
            {
                var extension = file.Extension.TrimStart('.');
                if (extension == "xm" || extension == "xs")
                {
                    size += file.Length;
                }
            }

            return size;
        }

        /// <summary>
        /// Reads stream index 0 of the prefetch asset type. FileInfo.Length throws if that file
        /// does not exist, so this relies on Save having written it.
        /// </summary>
        private long _GetPrefetchSize()
        {
            var streamName = ModelCompiler.GetStreamFilename(AssetTypes.Prefetch, 0);
            var file = new FileInfo(Path.Combine(_modelDir, streamName));
            return file.Length;
        }

        /// <summary>
        /// The build id comes from the image path. Transcripts are matched by name, e.g. an image
        /// path ending in "app.svm" gives the filter "tapp_*.xt", searched in the top level of the
        /// transcript directory only. An exception on any file fails the whole load, discarding
        /// samples already added. Finding no matching files is also a failure.
        /// </summary>
        private Return<ModelBuilder> _CreateBuilder(string imagePath)
        {
            var builder = new ModelBuilder(StreamUtils.GetBuildId(imagePath));

            try
            {
                var transcriptFilter = string.Format(
                    "t{0}_{1}.xt",
                    Path.GetFileNameWithoutExtension(imagePath),
                    "*");
                var transcriptPaths = Directory.GetFiles(_transcriptDir, transcriptFilter);
                foreach (var transcriptPath in transcriptPaths)
                {
                    // Transcripts can be fairly big so we treat them as streams
                    using (var inputReader = new BinaryReader(File.OpenRead(transcriptPath)))
                    {
                        var transcript = new Transcript(inputReader);
                        builder.AddSample(transcript);
                    }
                }
            }
            catch (UnauthorizedAccessException e)
            {
                LogManager.Current.Trace(
                    LogManager.TraceLevel.Error,
                    "Failed to load trancripts due to insufficient permissions: {0}\n{1}",
                    e.Message,
                    e.StackTrace);
                return Return<ModelBuilder>.Failed(Resources.Model_Command_LoadTranscriptsFailedAccessDenied);
            }
            catch (Exception e)
            {
                LogManager.Current.Trace(
                    LogManager.TraceLevel.Error,
                    "Failed to load trancripts: {0}\n{1}",
                    e.Message,
                    e.StackTrace);
                return Return<ModelBuilder>.Failed(Resources.Model_Command_LoadTranscriptsFailed);
            }

            if (builder.Samples.Count == 0)
            {
                return Return<ModelBuilder>.Failed(Resources.Model_Command_NoTranscriptsFound);
            }
            return Return.Success(builder);
        }

        /// <summary>
        /// double.TryParse uses the current culture, the same one that formats the default text.
        /// The value is multiplied by 1024 and truncated: "2" gives 2048, while "0.4" gives 409,
        /// which is below the 512 Kbps (0.5 Mbps) minimum and fails. When parsing itself fails, the
        /// message shows 0.
        /// </summary>
        private static Return<int> _ParseAndConvertConnectionSpeed(string rawConnectionSpeedInMbps)
        {
            double connectionSpeedInMbps = 0;
            if (double.TryParse(rawConnectionSpeedInMbps, out connectionSpeedInMbps))
            {
                var connectionSpeedInKbps = (int)(connectionSpeedInMbps * 1024);
                if (connectionSpeedInKbps < 512)
                {
                    return Return<int>.Failed(Resources.Model_Command_InvalidConnectionSpeedFormat1, connectionSpeedInMbps);
                }
                return Return.Success(connectionSpeedInKbps);
            }

            return Return<int>.Failed(Resources.Model_Command_InvalidConnectionSpeedFormat1, connectionSpeedInMbps);
        }
    }
}
