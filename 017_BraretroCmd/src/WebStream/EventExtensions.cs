/*
 * Lets callers raise an EventHandler<T> without a null check first; when there are no subscribers,
 * Raise does nothing.
 */
using System;


namespace Braretro.Cmd.WebStream
{
    public static class EventExtensions
    {
        public static void Raise<T>(this EventHandler<T> handler, object sender, T args) where T : EventArgs
        {
            if (handler != null)
                handler(sender, args);
        }
    }
}
