// Stand-in for DotNetBar's ComboBoxEx and TextBoxX (commercial outside library, not served here): the
// WinForms ComboBox and TextBox, with the members 008 sets on them.
using System.Drawing;
using System.Windows.Forms;

namespace DevComponents.DotNetBar
{
    /// <summary>The border style a DotNetBar control takes from its style class.</summary>
    public class ElementStyle
    {
        public string Class { get; set; } = string.Empty;
    }
}

namespace DevComponents.DotNetBar.Controls
{
    /// <summary>
    /// A ComboBox that draws its own items when its DrawMode asks the owner to draw them, as the
    /// startup-file control sets it.
    /// </summary>
    public class ComboBoxEx : ComboBox
    {
        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            e.DrawBackground();
            if (e.Index >= 0 && e.Index < Items.Count)
            {
                TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), e.Font ?? Font, e.Bounds,
                    e.ForeColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }
            e.DrawFocusRectangle();
            base.OnDrawItem(e);
        }
    }

    /// <summary>A TextBox with DotNetBar's style class for its border.</summary>
    public class TextBoxX : TextBox
    {
        public ElementStyle Border { get; } = new ElementStyle();
    }
}
