/*
 * Builds an image by running a script file inside a temporary container. Run downloads the XVM
 * image set and creates a script engine whose local path context is the script's directory. It
 * then reads the script's metadata and gives the engine that metadata's container id.
 * _ExecuteBraretroMe parses the script again, feeding each command to the engine, and commits the
 * result to the output image. In the finally block the engine is always serialized, and the
 * sandbox is either deleted or kept with its log path printed when diagnostics are enabled.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Images;
using Braretro.Cmd.Images.Resolver;
using Braretro.Cmd.Output;
using Braretro.Cmd.PathContext;
using Braretro.Cmd.Properties;
using Braretro.Cmd.Repository;
using Braretro.Cmd.BraretroScript;
using static Braretro.Cmd.BraretroScript.ExtractScriptMeta;
using Braretro.Cmd.WebStream;
using Braretro.Common.Utility;
using Braretro.Cmd.Images.Build;

namespace Braretro.Cmd.Commands
{
    [SuppressMessage("ReSharper", "StringCompareToIsCultureSpecific")]
    public class ScriptBuilder
    {
        private readonly BuildSettings _buildSettings;
        private readonly ApplicationFactory _factory;
        private readonly LineOutput _lineOutput;
        /// <summary>
        /// This is the step number printed before each command; it is reset at the start of each
        /// execution, so the first step shows as 0.
        /// </summary>
        private int _scriptStep;

        public ScriptBuilder(BuildSettings buildSettings, ApplicationFactory factory, LineOutput lineOutput)
        {
            _buildSettings = buildSettings;
            _factory = factory;
            _lineOutput = lineOutput;
        }

        public Result Run()
        {
            var initialImages = BasicImages(_buildSettings.CustomXvm);
            var braretroEngine = NewBraretroEngine(initialImages);

            // A first pass over the script only reads its metadata; the commands themselves run in
            // a second parse inside _ExecuteBraretroMe.
            var readMeta = ExtractScriptMeta.Create(braretroEngine, new Parser(_buildSettings.Parameters))
                .ExtractMetaFromFile(_buildSettings.ScriptFile);

            if (readMeta.IsFailure)
                return readMeta.ToResult();

            var scriptMetaResult = readMeta.Value;
            // The engine's metadata id is overwritten with the id from the script metadata, so the
            // sandbox cleaned up in finally is the one identified there.
            CopyContainerIdOver(scriptMetaResult, braretroEngine);

            try
            {
                return _ExecuteBraretroMe(braretroEngine, scriptMetaResult, _factory.GetLocalRepositories());
            }
            finally
            {
                // This runs after success, failure or an exception alike; without diagnostics, the
                // sandbox directory is deleted.
                braretroEngine.Serialize();
                var container = Paths.Current.GetContainerSandboxPath(braretroEngine.Meta.Id);
                if (!_buildSettings.EnableDiagnostics)
                {
                    LongFile.DeleteDirectory(container, true, true);
                    _lineOutput.OutputLine(Properties.Resources.Build_Command_RemovedContainer, braretroEngine.Meta.Id);
                }
                else
                    _lineOutput.OutputLine(Properties.Resources.Command_DiagnosticLogPath1, System.IO.Path.Combine(container, "logs"));
            }
        }

        private BraretroScriptEngine NewBraretroEngine(RunnableImageSet initialImageSet)
        {
            // Relative paths in the script resolve against the script's directory, and a bare file
            // name gets a default context.
            PathContextLongFile pathContext = WorkingDir(_buildSettings.ScriptFile);
            pathContext.Enter();
    
            return new BraretroScriptEngineBuilder(_factory, _lineOutput)
                .WithInitialEnvironmentVariables(_buildSettings.EnvironmentVariables)
                .WithInitialRouteMappings(_buildSettings.RouteMappings)
                .WithInitialMounts(_buildSettings.Mounts)
                .WithLocalPathContext(pathContext)
                .InitialImageSet(initialImageSet)
                .WithContainerPathContext(null)
                .WithInitialImage(_buildSettings.InitialImage)
                .EnableDiagnostics(_buildSettings.EnableDiagnostics)
                .WithLogStreaming(_buildSettings.LogStreamEnabled)
                .WithScreenshotStreaming(_buildSettings.ScreenshotStreamEnabled)
                .WithSync(_buildSettings.SyncEnabled)
                .Build();
        }


        private Result _ExecuteBraretroMe(BraretroScriptEngine braretroEngine, ScriptMeta meta, LocalRepositories localRepositories)
        {
            _scriptStep = 0;

            var parser = new Parser(_buildSettings.Parameters);
            // The closure binds the handler to this engine, so each command the parser emits is
            // executed immediately as it is parsed.
            parser.CommandParsed += (cmd, i) => parser_CommandParsed(cmd, i, braretroEngine);

            // The web stream lives only while the script is parsed and is disposed before the
            // commit.
            using (StartWebStream(meta))
            {
                var result = parser.ParseFile(_buildSettings.ScriptFile);
                if (result.IsFailure)
                    return result.ToResult();
            }

            // The settings supply the output image; otherwise the engine's current image is used.
            var outputImage = _buildSettings.GetImageOrDefault(braretroEngine.Image);
            if (CannotWriteOutputImage(outputImage, localRepositories))
                return Result.Failed(Resources.Error_Image_Exists);

            braretroEngine.Image = outputImage;
            return braretroEngine.CommitToImage(_buildSettings.CommitOptions);
        }

        private bool CannotWriteOutputImage(Image image, LocalRepositories localRepositories)
        {
            // This is true only when the overwrite flag is absent and a local repository already
            // holds the image.
            return (_buildSettings.CommitOptions & CommitOptions.AllowOverwriteSameName) == 0
                   &&  localRepositories.Exists(image);
        }

        private void CopyContainerIdOver(ScriptMeta source, BraretroScriptEngine braretroEngine)
        {
            braretroEngine.Meta.Id = source.ContainerMeta.Id;
        }

        private IDisposable StartWebStream(ScriptMeta meta)
        {
            // Without a credential a no-op disposable is returned, so the using block in
            // _ExecuteBraretroMe works either way.
            return _factory.GetCredential(false) == null ? (IDisposable)new EmptyDisposable() : 
                new WebStreamManager(meta.ContainerMeta, _factory.GetCredential(false), _lineOutput);
        }

        private PathContextLongFile WorkingDir(string scriptFile)
        {
            string dirName = LongFile.GetDirectoryName(scriptFile);
            return string.IsNullOrWhiteSpace(dirName) ? new PathContextLongFile() : new PathContextLongFile(dirName);
        }

        /// <summary>
        /// The step line is printed before execution, and the engine's result is returned to the
        /// parser.
        /// </summary>
        private Return<CommandResult> parser_CommandParsed(Command cmd, System.Collections.Generic.IEnumerable<DownloadedImages> usingImages, BraretroScriptEngine scriptEngine)
        {
            _lineOutput.OutputLine(Resources.Build_Command_StepFormat2, _scriptStep, cmd.ToString());
            _scriptStep++;

            return scriptEngine.Execute(cmd, usingImages);
        }

        private RunnableImageSet BasicImages(Release xvmRelease)
        {
            return _factory.GetImageDownloader(Verbosity.Verbose)
                .DownloadRunnableXvm(xvmRelease);
        }

        public static Image ImageNameOrDefault(string imageName, Image defaultImage)
        {
            // A null or whitespace-only name yields the given default; any other name is parsed.
            return string.IsNullOrWhiteSpace(imageName) ? defaultImage : Image.Parse(imageName);
        }
    }
}
