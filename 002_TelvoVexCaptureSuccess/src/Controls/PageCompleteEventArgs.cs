/*
 * Event data for page completion; handlers set Cancel to signal cancellation.
 */
using System;

namespace TelvoVex.CaptureSuccess.Controls
{
    /// <summary>
    /// PageCompleteEventArgs
    /// </summary>
    public class PageCompleteEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }
}
