/*
 * Passes a failed capture path and its exception to an error handler, which alone may set Retry,
 * false by default.
 */
using System;

namespace TelvoVex.Common.Capture
{
    public class CaptureErrorEventArgs : EventArgs
    {
        public CaptureErrorEventArgs(string path, Exception ex)
        {
            Path = path;
            Error = ex;
            Retry = false;
        }

        public string Path { get; private set; }
        public Exception Error { get; private set; }

        public bool Retry { get; set; }
    }
}
