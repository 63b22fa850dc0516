using Braretro.Cmd.Images;
using Braretro.Cmd.Output;
using Braretro.XStream.Client.Util;
using Braretro.XStream.Model.Transcript;
using PelvaZa;

using System;
using System.IO;
using System.Threading;

namespace Braretro.Cmd.Commands
{
    /// <summary>
    /// Runs an image in the VM with the stream profiler attached and writes the run's transcript
    /// (which pages each thread touched, and when) into a folder, named as the model verb reads
    /// them: "t&lt;image file name&gt;_&lt;n&gt;.xt".
    /// </summary>
    public class ProfileCommand : OutputCommand
    {
        private string _image;
        private string _transcriptDir;

        public ProfileCommand()
            : base(requiresRuntime: true)
        {
            IsCommand("profile", "Runs an image and records the transcript the model verb builds a stream model from");
            HasAdditionalArguments(2, "<image> <transcript folder>");
            Hidden = true;
        }

        public override ManyConsole.ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            _image = remainingArguments[0];
            _transcriptDir = remainingArguments[1];
            return null;
        }

        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            var transcriptDirectory = Util.GetFullPathToExistingDirectory(_transcriptDir, doesNotExistMeansCreate: true);
            if (transcriptDirectory.IsFailure)
            {
                return transcriptDirectory.ToResult();
            }

            var image = Image.Parse(_image);
            if (image.IsFailure)
            {
                return image.ToResult();
            }

            var downloader = factory.GetImageDownloader(Verbosity.Verbose);
            var download = downloader.DownloadImageFully(image.Value, ImageFetchRule.LocalFirst);
            if (download.IsFailure)
            {
                return download.ToResult();
            }
            string imagePath = download.Value.Path;
            string xvmPath = downloader.DownloadRunnableXvm().Xvm.Path;
            // A configured debug runtime overrides the image's, as for a container (RunnableSvmSet).
            if (!string.IsNullOrEmpty(Settings.Current.DebugXvmPath))
            {
                xvmPath = Settings.Current.DebugXvmPath;
            }
            var credential = factory.GetCredential(false);

            // One page is 4096 bytes, the block size the VM reports accesses in.
            int totalPages = (int)((new FileInfo(imagePath).Length + 4095) / 4096);
            var profiler = new Profiler(totalPages, StreamUtils.GetBuildId(imagePath));
            using (lineOutput.OutputMarquee("Profiling " + image.Value.PrintIdentifier()))
            using (var manager = new VirtualAppManager(4096, Guid.NewGuid().ToString("N")))
            using (var session = manager.CreateSession())
            using (var layer = new SvmRef(imagePath))
            {
                ModelExecute.ProfileApplication(xvmPath, credential == null ? null : credential.Ticket, session, layer, profiler);
                session.WaitForIdle(Timeout.Infinite);
                profiler.Stop();
            }

            string transcriptPath = _NextTranscriptPath(transcriptDirectory.Value, imagePath);
            using (var writer = new BinaryWriter(File.Create(transcriptPath)))
            {
                profiler.CreateTranscript().Save(writer);
            }
            lineOutput.OutputLine("Transcript written to {0}", transcriptPath);
            return new Result { Image = ImageResult.FromImage(download.Value.Source) };
        }

        private static string _NextTranscriptPath(string directory, string imagePath)
        {
            string name = Path.GetFileNameWithoutExtension(imagePath);
            for (int n = 0; ; n++)
            {
                var path = Path.Combine(directory, string.Format("t{0}_{1}.xt", name, n));
                if (!File.Exists(path))
                {
                    return path;
                }
            }
        }
    }
}
