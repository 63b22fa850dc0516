/*
 * A selectable option whose caption goes into Text; it starts unselected unless isSelected is
 * passed as true.
 */
namespace TelvoVex.CaptureSuccess.Controls
{
    /// <summary>
    /// RadioButton
    /// </summary>
    public class RadioButton : Control
    {
        public bool IsSelected { get; set; }

        public RadioButton(string caption, bool isSelected = false)
        {
            Text = caption;
            IsSelected = isSelected;
        }
    }
}
