/*
 * A page for an error: the message becomes the page description, and the exception is kept as
 * text.
 */
using System;

namespace TelvoVex.CaptureSuccess.Controls
{
    /// <summary>
    /// ErrorPage
    /// </summary>
    public class ErrorPage : Page
    {
        public string Exception { get; set; }

        public ErrorPage(string header, string errorMessage, string exception) : base(header, errorMessage)
        {
            Exception = exception;
        }
    }
}
