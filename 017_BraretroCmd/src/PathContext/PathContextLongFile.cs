/*
 * Uses the process working directory as the path context. Leave saves the current directory and
 * Enter restores it, so the directory can be switched away and back.
 */
using Braretro.Common.Utility;
using IO = System.IO;

namespace Braretro.Cmd.PathContext
{
    public class PathContextLongFile : PathContextInterface
    {
        string _initialDir;

        public PathContextLongFile()
        {
            _initialDir = LongFile.GetCurrentDirectory();
        }

        /// <summary>
        /// The given directory is applied only by the next Enter, not when the object is built.
        /// </summary>
        public PathContextLongFile(string initialDir)
        {
            _initialDir = initialDir;
        }

        public override string CurrentPath()
        {
            return LongFile.GetCurrentDirectory();
        }

        public override Return ChangePath(string newPath)
        {
            // Errors from SetCurrentDirectory reach the caller as exceptions and are not returned
            // as a failure Return.
            IO.Directory.SetCurrentDirectory(newPath);
            return Return.Success();
        }

        public override void Enter()
        {
            IO.Directory.SetCurrentDirectory(_initialDir);
        }

        public override void Leave()
        {
            _initialDir = LongFile.GetCurrentDirectory();
        }
    }
}
