/*
 * A do-nothing marquee: it discards progress messages and always returns true.
 */
using System;

namespace Braretro.Cmd.Output
{
    public class EmptyMarquee : EmptyDisposable, IMarquee
    {
        public bool Progress(string ignored)
        {
            return true;
        }
    }
}
