/*
 * Error raised when a requested image cannot be resolved, carrying a formatted message.
 */
using Braretro.Cmd.Commands;

namespace Braretro.Cmd.Images.Resolver
{
    public class ImageNotFound : ErrorMsgException
    {
        public ImageNotFound(string message, params object[] objs)
            : base(message, objs) { }
    }
}
