/*
 * Collects one line of text from the user in a modal window. CollectStringWindow hosts a
 * CollectStringControl as its Child. Its ShowDialog builds both, wires an optional validator to
 * the action button, and returns the entered text or null. The validator runs on each action
 * click; when it fails, its message is shown in the control's error text and the click is marked
 * handled.
 */
using System.Windows;
using System.Windows.Controls;

namespace TelvoVex.UI.Controls
{
    /// <summary>
    /// Interaction logic for CollectStringWindow.xaml
    /// </summary>
    public partial class CollectStringControl : UserControl
    {
        public string StringValue
        {
            get { return textbox.Text; }
            set { this.textbox.Text = value; }
        }

        /// <summary>
        /// Default constructor. Used by XAML.
        /// </summary>
        public CollectStringControl()
        {
            InitializeComponent();
            // The error text starts collapsed, so it takes no layout space until ShowError is
            // called.
            this.error.Visibility = Visibility.Collapsed;
        }

        public CollectStringControl(string message, string tooltip)
            : this()
        {
            this.message.Text = message;
            this.message.ToolTip = tooltip;
        }

        public void ShowError(string errorMessage)
        {
            // A null or empty message hides the error text. It becomes Hidden rather than
            // Collapsed, so the space it took stays reserved.
            if (string.IsNullOrEmpty(errorMessage)) {
                this.error.Visibility = Visibility.Hidden;
            } else {
                this.error.Visibility = Visibility.Visible;
                error.Text = errorMessage;
            }
        }
    }

    /// <summary>
    /// Shows the string collection control as a window
    /// </summary>
    public class CollectStringWindow : WindowBase
    {
        /// <summary>
        /// Returns true to accept the value; on false, errorMessage holds the text that ShowError
        /// displays.
        /// </summary>
        public delegate bool StringValidator(string value, out string errorMessage);

        public string StringValue
        {
            // Casts Child, so this needs the Child to be a CollectStringControl, as ShowDialog
            // sets it.
            get { return ((CollectStringControl)Child).StringValue; }
            set { ((CollectStringControl)Child).StringValue = value; }
        }

        private CollectStringWindow(string baseTitle, string title)
            : base(baseTitle, title, true, true, false)
        {
        }

        public static string ShowDialog(Window owner, string baseTitle, string title, string message, string tooltip = null, StringValidator validator = null)
        {
            var dlg = new CollectStringWindow(baseTitle, title);
            dlg.Child = new CollectStringControl(message, tooltip);
            dlg.Owner = owner;
            if (validator != null) {
                dlg.ActionClick += (s, e) => {
                    string errorMessage;
                    if (!validator(dlg.StringValue, out errorMessage)) {
                        ((CollectStringControl)dlg.Child).ShowError(errorMessage);
                        e.Handled = true;
                    }
                };
            }
            // A dialog result of false or null returns null. An accepted empty entry comes back as
            // an empty string, so callers can tell it apart from a cancel.
            if (!dlg.ShowDialog().GetValueOrDefault(false)) {
                return null;
            }

            return dlg.StringValue;
        }
    }
}
