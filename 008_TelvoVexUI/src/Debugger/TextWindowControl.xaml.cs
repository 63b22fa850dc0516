/*
 * Shows the text passed to its constructor in its text element.
 */
using System.Windows.Controls;

namespace TelvoVex.UI.Debugger
{
    public partial class TextWindowControl : UserControl
    {
        public TextWindowControl()
        {
            InitializeComponent();
        }

        public TextWindowControl(string content) : this()
        {
            this.text.Text = content;
        }
    }
}
