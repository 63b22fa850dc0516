/*
 * Exception for invalid configuration, where each constructor chains to the two-argument one and
 * uses Messages.InvalidConfig when no message is given.
 */
using System;

namespace Braretro.Common.Config
{
    public class InvalidConfigException : System.Exception
    {
        public InvalidConfigException()
            : this(Messages.InvalidConfig, null)
        {
        }

        public InvalidConfigException(string message)
            : this(message, null)
        {
        }

        public InvalidConfigException(System.Exception innerException)
            : this(Messages.InvalidConfig, innerException)
        {
        }

        /// <summary>
        /// The base constructor gets a null innerException from the parameterless and message-only
        /// overloads.
        /// </summary>
        public InvalidConfigException(string message, System.Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
