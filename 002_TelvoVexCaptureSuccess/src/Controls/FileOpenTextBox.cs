/*
 * A text box variant whose text starts out empty.
 */
namespace TelvoVex.CaptureSuccess.Controls
{
    /// <summary>
    /// FileOpenTextBox
    /// </summary>
    public class FileOpenTextBox : TextBox
    {
        public FileOpenTextBox() : base(string.Empty)
        {
        }
    }
}
