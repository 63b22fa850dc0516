/*
 * Collects the settings for a script engine through chained calls and turns them into one
 * BraretroScriptEngine in Build. Each With… or Enable… method only stores its argument in a field
 * and returns the same builder, so calls may come in any order and a later call for the same
 * setting replaces the earlier value. Settings that are never set keep their field defaults, which
 * Build passes on unchanged. Build does the only real work: it fetches a runnable image set when
 * none was given, then hands every field to the engine constructor.
 */
using System.Collections.Generic;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Images;
using Braretro.Cmd.Images.Resolver;
using Braretro.Cmd.Mount;
using Braretro.Cmd.Output;
using Braretro.Cmd.PathContext;
using Braretro.Cmd.BraretroScript.Handlers;
using Braretro.Cmd.Commands.Mappings;
using Braretro.Common.Shared;

namespace Braretro.Cmd.BraretroScript
{
    public class BraretroScriptEngineBuilder
    {
        /// <summary>
        /// Used by the constructor chain and by Build, which takes the image downloader from it and
        /// also passes it to the engine.
        /// </summary>
        private readonly ApplicationFactory _factory;
        private readonly LineOutput _lineOutput;

        private PathContextInterface _containerPathContext;
        private PathContextInterface _localPathContext;
        private ScriptFeedBack _feedback;
        private bool _enableDiagnostics;
        /// <summary>
        /// Starts empty, so an engine built without WithInitialEnvironmentVariables gets an empty
        /// list; that call replaces this list rather than adding to it.
        /// </summary>
        private List<string> _initialEnvironmentVariables = new List<string>();
        private Braretro.Cmd.Images.Image _initialImage;
        private Mappings _initialRouteMappings;
        private List<MountPoint> _initialMounts = new List<MountPoint>();
        /// <summary>
        /// Restricted unless WithCopyPolicy says otherwise; sync likewise stays off unless
        /// WithSync(true) is called.
        /// </summary>
        private CopyPolicy _copyPolicy = CopyPolicy.Restricted;
        private bool _syncEnabled = false;
        /// <summary>
        /// Nullable so that "not set" (null) stays distinct from an explicit false; the value
        /// reaches the engine as given.
        /// </summary>
        private bool? _enableLogStream = null;
        private bool? _enableScreenshotStream = null;
        /// <summary>
        /// Null means Build must fetch the set itself; InitialImageSet supplies one and skips that
        /// download.
        /// </summary>
        private RunnableImageSet _xvmInitialDependencies = null;

        /// <summary>
        /// Takes the line output from the factory when the caller gives none.
        /// </summary>
        public BraretroScriptEngineBuilder(ApplicationFactory factory)
            : this(factory, factory.GetLineOutput())
        {

        }

        public BraretroScriptEngineBuilder(ApplicationFactory factory, LineOutput lineOutput)
        {
            _factory = factory;
            _lineOutput = lineOutput;
        }

        public BraretroScriptEngineBuilder EnableDiagnostics(bool enableDiagnostics = true)
        {
            _enableDiagnostics = enableDiagnostics;
            return this;
        }

        public BraretroScriptEngineBuilder WithFeedback(ScriptFeedBack feedback)
        {
            _feedback = feedback;
            return this;
        }

        public BraretroScriptEngineBuilder WithInitialImage(Braretro.Cmd.Images.Image initialImage)
        {
            _initialImage = initialImage;
            return this;
        }

        public BraretroScriptEngineBuilder WithInitialEnvironmentVariables(List<string> initialEnvironmentVariables)
        {
            _initialEnvironmentVariables = initialEnvironmentVariables;
            return this;
        }

        public BraretroScriptEngineBuilder WithInitialRouteMappings(Mappings initialMappings)
        {
            _initialRouteMappings = initialMappings;
            return this;
        }

        public BraretroScriptEngineBuilder WithInitialMounts(List<MountPoint> initialMounts)
        {
            _initialMounts = initialMounts;
            return this;
        }

        public BraretroScriptEngineBuilder WithCopyPolicy(CopyPolicy copyPolicy)
        {
            _copyPolicy = copyPolicy;
            return this;
        }

        public BraretroScriptEngineBuilder WithContainerPathContext(PathContextInterface containerPathContext)
        {
            _containerPathContext = containerPathContext;
            return this;
        }

        public BraretroScriptEngineBuilder WithLocalPathContext(PathContextInterface localPathContext)
        {
            _localPathContext = localPathContext;
            return this;
        }

        public BraretroScriptEngineBuilder WithSync(bool sync)
        {
            _syncEnabled = sync;
            return this;
        }

        public BraretroScriptEngineBuilder WithLogStreaming(bool? enable)
        {
            _enableLogStream = enable;
            return this;
        }

        public BraretroScriptEngineBuilder WithScreenshotStreaming(bool? enable)
        {
            _enableScreenshotStream = enable;
            return this;
        }

        public BraretroScriptEngineBuilder InitialImageSet(RunnableImageSet images)
        {
            _xvmInitialDependencies = images;
            return this;
        }

        public BraretroScriptEngine Build(ContainerMeta meta = null)
        {
            // The downloaded set is stored back into the field, so a second Build on the same
            // builder reuses it instead of downloading again.
            if (_xvmInitialDependencies == null)
            {
                // The downloader is asked for at Verbose verbosity, and the null argument is
                // passed as is.
                _xvmInitialDependencies = _factory.GetImageDownloader(Verbosity.Verbose).DownloadRunnableXvm(null);
            }

            // Argument order must match the engine constructor's parameters; Paths.Current is read
            // at build time, and meta, null by default, is passed straight through.
            return new BraretroScriptEngine(_factory, Paths.Current, _lineOutput, _enableDiagnostics, _initialImage,
                _initialEnvironmentVariables, _initialRouteMappings, _initialMounts, _copyPolicy, _containerPathContext,
                _localPathContext, _feedback, _syncEnabled, _enableLogStream, _enableScreenshotStream, _xvmInitialDependencies,
                meta);
        }
    }
}
