using System;

namespace Braretro.XStream.Client.Util
{
    ///
    /// <summary>
    /// Exception thrown when a fatal error occurs downloading a stream sequence.  This exception is non-recoverable.
    /// </summary>
    ///
    public class SequenceDownloadException : Exception
    {
        ///
        /// <summary>
        /// Construct an instance of this class.
        /// </summary>
        ///
        /// <param name="exInnerException">The exception that caused this exception to be thrown.</param>
        ///
        public SequenceDownloadException(Exception exInnerException)
            : base(exInnerException.Message, exInnerException)
        {
        }
    }
}
