/*
 * Builds a streaming model from recorded transcripts and records new transcripts by profiling a
 * package. BuildModel validates its arguments, reads the package configuration, loads each
 * transcript matching the package name, trains and compiles the model into the output folder, then
 * reports the prefetch and total sizes. Profile runs the package in a virtual app session until
 * idle or aborted, then writes the profiler's transcript to a new numbered file. Both refuse
 * compressed payloads and share one transcript name pattern, so profiling output feeds later
 * builds.
 */
using System;
using System.IO;
using Braretro.Common.Utility;
using PelvaZa;
using PelvaZa.Config;
using Braretro.XStream.Client.Util;
using Braretro.XStream.Model;
using Braretro.XStream.Model.Assets;
using Braretro.XStream.Model.Build;
using Braretro.XStream.Model.Transcript;

namespace Braretro.XStream.Client.Stream
{
    public static class Streamer
    {
        public const int MinimumConnectionSpeedInKbps = 512;
        public const int DefaultConnectionSpeedInKbps = 1536;

        public delegate void BuildModelDelegate (string sSvmPath, string sTranscriptFolder, string sOutputPath, int iConnectionSpeedInKbps, ModelSettings modelSettings, ModelCompilerProgressSink progress, out long lPrefetchSize, out long lTotalSize);
        public delegate void ProfileDelegate (string sSvmPath, string sTranscriptFolder, string sXvmPath, Progress progress);

        public static void BuildModel(string sSvmPath, string sTranscriptFolder, string sOutputPath, int iConnectionSpeedInKbps, ModelSettings modelSettings, ModelCompilerProgressSink progress, out long lPrefetchSize, out long lTotalSize)
        {
            if (string.IsNullOrEmpty (sSvmPath))
            {
                throw new ArgumentException("Must specify an .svm path", "sSvmPath");                
            }
            if (string.IsNullOrEmpty(sTranscriptFolder))
            {
                throw new ArgumentException("Must specify a transcript folder", "sTranscriptFolder");
            }
            if (string.IsNullOrEmpty (sOutputPath))
            {
                throw new ArgumentException("Must specify an output path", "sOutputPath");
            }
            if (iConnectionSpeedInKbps < MinimumConnectionSpeedInKbps)
            {
                throw new InvalidConnectionSpeedException();
            }
            if (progress == null)
            {
                throw new ArgumentNullException("progress");
            }

            // Make sure the transcripts match a buildid of the package
            Configuration cfg;

            // Any failure reading the package configuration is rethrown as SvmFormatException with
            // the original error kept as its inner exception.
            try
            {
                cfg = ConfigStreamerBinary.GetPackageConfig(sSvmPath, false);

            }
            catch (Exception e)
            {
                throw new SvmFormatException(e);
            }

            // Compression is checked before any transcript is read, so a compressed package fails
            // before any training work.
            if (cfg.VirtualMachine.CompressPayload)
            {
                throw new CompressedPayloadException();
            }

            var mb = new ModelBuilder(cfg.BuildId);
            // The pattern selects only transcripts for this package's file name: for app.svm it
            // becomes tapp_*.xt, matching tapp_0.xt and tapp_1.xt.
            foreach (var sTranscriptFile in Directory.GetFiles(sTranscriptFolder, string.Format (c_sTranscriptFormat, Path.GetFileNameWithoutExtension (sSvmPath), "*")))
            {
                using (var br = new BinaryReader(File.OpenRead (sTranscriptFile)))
                {
                    var t = new Transcript(br);
                    mb.AddSample(t);
                }
            }

            if (mb.Samples.Count == 0)
            {
                throw new NoTranscriptsException();
            }

            var model = mb.Train ();
            var perfchr = new PerformanceCharacteristics ();

            // The requested connection speed becomes the buffering transfer rate copied into the
            // model's default performance characteristics.
            perfchr.BufferingXferRateKbps = iConnectionSpeedInKbps;

            model.ApplicationPath = sSvmPath;
            model.DefaultPerformanceCharacteristics.Copy (perfchr);
            model.ObjectIndex = ModelCompiler.CompileObjectIndex (model);

            var mc = new ModelCompiler (model, modelSettings);

            // Create assets and save everything out
            AssetCollection assets;

            // The assets are compiled from the same samples used for training and attached to the
            // model before Save writes the output folder.
            mc.Compile(mb.Samples, out assets);
            model.Assets = assets;
            mc.Save(sOutputPath, progress);

            // Prefetch size is the length of prefetch stream file 0, which must exist after Save,
            // or FileInfo.Length throws FileNotFoundException.
            lPrefetchSize = new FileInfo(Path.Combine(sOutputPath, ModelCompiler.GetStreamFilename(AssetTypes.Prefetch, 0))).Length;
            lTotalSize = 0;
            foreach (var fi in new DirectoryInfo(sOutputPath).GetFiles())
            {
                // The leading dot is stripped and the comparison is case-sensitive, so only exact
                // model or stream extensions count toward the total.
                string sExt = fi.Extension.TrimStart(new char [] { '.' });
                if (sExt == ModelCompiler.ModelExtension || sExt == ModelCompiler.XStreamExtension)
                {
                    lTotalSize += fi.Length;
                }
            }
        }

        public static string GetModelBuildStatString (long lPrefetchSize, long lTotalSize)
        {
            return string.Format(Messages.ModelBuildCompleteFormat, _FormatMBytes(lPrefetchSize), _FormatMBytes(lTotalSize));
        }

        private static string _FormatMBytes (long lBytes)
        {
            // Bytes become binary megabytes; 100 or more show no decimals, smaller values show
            // one, e.g. 157286400 bytes gives 150 and 1572864 gives 1.5.
            var dMBytes = (double) lBytes / 1024.0 / 1024.0;

            if (dMBytes >= 100)
            {
                return dMBytes.ToString("N0");
            }
            else
            {
                return dMBytes.ToString("N1");
            }
        }

        public static void Profile(VirtualAppManager manager, string sSvmPath, string sTranscriptFolder, string sXvmPath, string sSessionTicket, Progress progress)
        {
            if (string.IsNullOrEmpty(sSvmPath))
            {
                throw new ArgumentException("Must specify an svm path to profile.", "sSvmPath");
            }
            if (string.IsNullOrEmpty(sTranscriptFolder))
            {
                throw new ArgumentException("Must specify a transcript folder", "sTranscriptFolder");
            }
            if (string.IsNullOrEmpty(sXvmPath))
            {
                throw new ArgumentException("Must specify an Xvm path", "sXvmPath");
            }

            // Unlike BuildModel, which throws on a null progress, Profile hands progress by
            // reference to Progress.EnsureNonNull before using it.
            Progress.EnsureNonNull(ref progress);

            // Make sure the transcripts match a buildid of the package
            Configuration cfg;

            try
            {
                cfg = ConfigStreamerBinary.GetPackageConfig(sSvmPath, false);
            }
            catch (Exception e)
            {
                throw new SvmFormatException(e);
            }

            if (cfg.VirtualMachine.CompressPayload)
            {
                throw new CompressedPayloadException();
            }

            var guidBuildId = cfg.BuildId;

            // Creates the transcript folder if missing so the final save can write there; an
            // existing folder is left as it is.
            Directory.CreateDirectory(sTranscriptFolder);

            using (new StartNoSpawnVm())
            {
                using (var vas = manager.CreateSession())
                {
                    using (var svmref = new SvmRef(sSvmPath))
                    {
                        var fi = new FileInfo(sSvmPath);
                        // The profiler is sized by the page count derived from the package file
                        // length and tagged with the build id and the reference's id.
                        var profiler = new Profiler(ModelCompiler.TotalPages(fi.Length), guidBuildId, svmref.Id);
                        // Create a new process that loads the application
                        // and saves the transcript on completion
                        ModelExecute.ProfileApplication(sXvmPath, sSessionTicket, vas, svmref, profiler);

                        try
                        {
                            // Wait for the virtual app to finish
                            do
                            {
                                // CheckAbort runs before each 100 ms wait for idle, so a
                                // cancellation is noticed within about one interval.
                                progress.CheckAbort();
                            }
                            while (!vas.WaitForIdle (100));
                        }
                        catch (UserCancelledException)
                        {
                            // On cancellation the profiler is stopped and the session shut down,
                            // yet the partial transcript is still saved below.
                            profiler.Stop();
                            vas.Shutdown();
                        }
                        // Runs after both normal completion and cancellation, while the package
                        // reference and session are still open.
                        _SaveTranscript(profiler, sSvmPath, sTranscriptFolder);
                    }
                }
            }
        }

        /// <summary>
        /// Letter t, package file name without extension, underscore, then an index when saving or
        /// a wildcard when searching.
        /// </summary>
        private const string c_sTranscriptFormat = "t{0}_{1}.xt";
        private static void _SaveTranscript(Profiler profiler, string sSvmPath, string sTranscriptFolder)
        {
            profiler.Stop();

            using (var s = _CreateUniqueTranscript(sSvmPath, sTranscriptFolder))
            {
                using (var bw = new BinaryWriter(s))
                {
                    profiler.CreateTranscript().Save(bw);
                }
            }
        }
        
        private static System.IO.Stream _CreateUniqueTranscript(string sSvmPath, string sTranscriptPath)
        {
            // Tries indices from 0 upward and creates the first free name, e.g. with tapp_0.xt and
            // tapp_1.xt present it creates tapp_2.xt.
            int i = 0;

            while (true)
            {
                string sTranscriptFilename = Path.Combine(sTranscriptPath, string.Format(c_sTranscriptFormat, Path.GetFileNameWithoutExtension(sSvmPath), i));
                if (!File.Exists(sTranscriptFilename))
                {
                    return File.Create(sTranscriptFilename);
                }
                i++;
            }
        }

    }
}
