/*
 * Wraps a failure to read a package configuration under a fixed message; the original error is
 * required and kept as the inner exception.
 */
using System;

namespace Braretro.XStream.Client.Stream
{
    public class SvmFormatException : Exception
    {
        public SvmFormatException(Exception innerException)
            : base (Messages.ProfilingSvmFormatMessage, innerException)
        {
            if (innerException == null)
            {
                throw new ArgumentNullException("innerException");
            }
        }
    }
}
