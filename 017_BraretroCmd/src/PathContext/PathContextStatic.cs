/*
 * A path context fixed at construction: CurrentPath always returns the given path, ChangePath
 * reports success without changing anything, and Enter and Leave do nothing.
 */
namespace Braretro.Cmd.PathContext
{
    public class PathContextStatic : PathContextInterface
    {
        public PathContextStatic(string currentPath) {
            _currentPath = currentPath;
        }
        public override string CurrentPath() {
            return _currentPath;
        }
        public override Return ChangePath(string newPath) {
            return Return.Success();
        }
        public override void Enter() {
        }
        public override void Leave() {
        }
        private string _currentPath;
    }
}
