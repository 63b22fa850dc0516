/*
 * Keeps the current path in the script engine's metadata rather than in the process. The path is
 * read from its WorkingDir, and changes go through the workdir handler, whose Return is passed
 * back unchanged. Enter and Leave do nothing, because no process state is switched.
 */
using Braretro.Cmd.BraretroScript;
using Braretro.Cmd.BraretroScript.Handlers;

namespace Braretro.Cmd.PathContext
{
    public class PathContextScriptEngine : PathContextInterface
    {
        WorkdirHandler _workdirHandler;
        BraretroScriptEngine _scriptEngine;

        public PathContextScriptEngine(WorkdirHandler workdirHandler, BraretroScriptEngine scriptEngine)
        {
            _workdirHandler = workdirHandler;
            _scriptEngine = scriptEngine;
        }

        public override string CurrentPath()
        {
            // A whitespace-only working directory counts as none, so GetFullPath returns null for
            // every input.
            if (string.IsNullOrWhiteSpace(_scriptEngine.Meta.WorkingDir)) return null;
            return _scriptEngine.Meta.WorkingDir;
        }

        public override Return ChangePath(string newPath)
        {
            return _workdirHandler.Handle(_scriptEngine, newPath);
        }

        public override void Enter() { }

        public override void Leave() { }
    }
}
