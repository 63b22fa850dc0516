/*
 * Runs a script through a Parser only to execute its meta commands, then reads the container meta
 * and image that the shared script engine has gathered. Each parsed command is passed to
 * HandleEvents through the CommandParsed event. Only MetaCommands with a non-empty Value go on to
 * the engine; every other command gets an empty successful result and is never run. Both the
 * script-text and file paths then build a ScriptMeta from the engine's Meta and Image after
 * parsing completes.
 */
using Braretro.Cmd.Containers;
using Braretro.Cmd.Images;
using Braretro.Common.Logging;
using Braretro.Common.Utility;

namespace Braretro.Cmd.BraretroScript
{
    public class ExtractScriptMeta
    {
        private readonly BraretroScriptEngine _scriptEngine;
        private readonly Parser _parser;

        public static ExtractScriptMeta WithDefaultParser(BraretroScriptEngine scriptEngine)
        {
            return new ExtractScriptMeta(scriptEngine, new Parser(new System.Collections.Generic.List<string>()));
        }

        public static ExtractScriptMeta Create(BraretroScriptEngine scriptEngine, Parser parser)
        {
            return new ExtractScriptMeta(scriptEngine, parser);
        }
        
        public ExtractScriptMeta(BraretroScriptEngine scriptEngine, Parser parser)
        {
            _scriptEngine = scriptEngine;
            _parser = parser;
            // The engine must already carry an Image, or construction fails.
            if (scriptEngine.Image == null)
                throw new System.ArgumentNullException("scriptEngine.Image image info should be set");
        }

        public ScriptMeta ExtractMeta(string theScript)
        {
            _parser.CommandParsed += HandleEvents;
            var results = _parser.Parse(theScript);

            return new ScriptMeta(_scriptEngine.Meta, _scriptEngine.Image);
        }
        
        public Return<ScriptMeta> ExtractMetaFromFile(string scriptFile)
        {
            // A missing file throws instead of returning a failed Return, unlike the parse failure
            // handled below.
            if (!LongFile.FileExists(scriptFile))
                throw new System.IO.FileNotFoundException(scriptFile);

            _parser.CommandParsed += HandleEvents;
            var results = _parser.ParseFile(scriptFile);

            // A parse failure is only logged, and the meta is still built from whatever the engine
            // holds at this point.
            if (results.IsFailure)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.WARNING, "Failed meta parsing, will continue, since can operate without meta. {0}", results.ErrorMsg);
            }
            return new ScriptMeta(_scriptEngine.Meta, _scriptEngine.Image);
        }

        /// <summary>
        /// Returns the engine's result for meta commands that carry data; all other commands are
        /// acknowledged with an empty CommandResult without reaching the engine.
        /// </summary>
        private Return<CommandResult> HandleEvents(Command cmd, System.Collections.Generic.IEnumerable<DownloadedImages> usingImages)
        {
            return IsMetaComandWithData(cmd)
                    ? _scriptEngine.Execute(cmd, usingImages)
                    : Return.Success(new CommandResult());
        }

        private static bool IsMetaComandWithData(Command cmd)
        {
            if (!(cmd is MetaCommand metaCommand))
                return false;

            // A null or empty Value counts as a meta command with no data, so it is skipped.
            return !string.IsNullOrEmpty(metaCommand.Value);
        }


        public class ScriptMeta
        {
            public readonly ContainerMeta ContainerMeta;
            public readonly Image BuildImage;

            public ScriptMeta(ContainerMeta containerMeta, Image buildImage)
            {
                ContainerMeta = containerMeta;
                BuildImage = buildImage;
            }
        }
    }
}
