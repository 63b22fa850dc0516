/*
 * A control whose caption text is set when it is constructed.
 */
namespace TelvoVex.CaptureSuccess.Controls
{
    /// <summary>
    /// Label
    /// </summary>
    public class Label : Control
    {
        public Label(string text)
        {
            Text = text;
        }
    }
}
