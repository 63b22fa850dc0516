using System;

namespace Braretro.Cmd
{
    /// <summary>
    /// No-op IDisposable for places that need a disposable but have nothing to release.
    /// </summary>
    public class EmptyDisposable : IDisposable
    {
        public void Dispose()
        {
            // don't have to do anything
        }
    }
}
