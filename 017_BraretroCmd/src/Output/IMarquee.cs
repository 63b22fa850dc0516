using System;
using Braretro.Cmd.Progress;

namespace Braretro.Cmd.Output
{
    /// <summary>
    /// A progress line shown while a long step runs; disposing it ends the line.
    /// </summary>
    public interface IMarquee : IProgressPrinter, IDisposable
    {
    }
}
