/*
 * A text control whose starting text is passed to the constructor.
 */
namespace TelvoVex.CaptureSuccess.Controls
{
    /// <summary>
    /// TextBox
    /// </summary>
    public class TextBox : Control
    {
        public TextBox(string text)
        {
            this.Text = text;
        }
    }
}
