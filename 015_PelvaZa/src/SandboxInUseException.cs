/*
 * Exception whose only content is a fixed sandbox-in-use message.
 */
using System;

namespace PelvaZa
{
    public class SandboxInUseException : Exception
    {
        public SandboxInUseException() :
            base("Sandbox is already in use.")
        {
        }
    }
}
