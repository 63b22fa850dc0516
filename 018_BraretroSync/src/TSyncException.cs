/*
 * An exception type that only passes a message to its base class.
 */
using System;

namespace Braretro.Sync
{
    public class TSyncException : Exception
    {
        public TSyncException(string msg) : base(msg) { }
    }
}
