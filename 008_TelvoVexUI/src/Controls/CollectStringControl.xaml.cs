/*
 * Prompts the user for one line of text in a modal dialog. CollectStringWindow.ShowDialog builds
 * the window, makes a CollectStringControl showing the message and tooltip its child, and returns
 * the typed text. An optional validator runs on the action click; when it fails, the control shows
 * the error and the dialog stays open for another try. A dialog closed without a true result gives
 * null instead of the text.
 */
using System.Windows;
using System.Windows.Controls;

namespace TelvoVex.UI.Controls
{
    public partial class CollectStringControl : UserControl
    {
        public string StringValue
        {
            get
            {
                return textbox.Text;
            }

            set
            {
                textbox.Text = value;
            }
        }

        public CollectStringControl()
        {
            InitializeComponent();
            // The error line starts collapsed, taking no layout space, until ShowError is given a
            // message.
            error.Visibility = Visibility.Collapsed;
        }

        public CollectStringControl(string message, string tooltip)
            : this()
        {
            this.message.Text = message;
            this.message.ToolTip = tooltip;
        }

        public void ShowError(string errorMessage)
        {
            if (string.IsNullOrEmpty(errorMessage))
            {
                // An empty or null message hides the error text without changing it.
                error.Visibility = Visibility.Hidden;
                return;
            }

            error.Visibility = Visibility.Visible;
            error.Text = errorMessage;
        }
    }

    public class CollectStringWindow : WindowBase
    {
        private CollectStringWindow(string baseTitle, string title) : base(baseTitle, title, true, true, false)
        {
        }

        public string StringValue
        {
            get
            {
                return ((CollectStringControl)Child).StringValue;
            }

            set
            {
                ((CollectStringControl)Child).StringValue = value;
            }
        }

        /// <summary>
        /// Returns true when value is acceptable; otherwise it sets errorMessage, which ShowError
        /// then displays.
        /// </summary>
        public delegate bool StringValidator(string value, out string errorMessage);

        public static string ShowDialog(
            Window owner,
            string baseTitle,
            string title,
            string message,
            string tooltip = null,
            StringValidator validator = null
            )
        {
            CollectStringWindow dlg = new CollectStringWindow(baseTitle, title);
            dlg.Child = new CollectStringControl(message, tooltip);
            dlg.Owner = owner;

            if (validator != null)
            {
                // Only attached when a validator is given, so without one the action click is left
                // entirely to WindowBase.
                dlg.ActionClick += (RoutedEventHandler)((s, e) =>
                {
                    string error;

                    if (!validator(dlg.StringValue, out error))
                    {
                        ((CollectStringControl)dlg.Child).ShowError(error);
                        // On rejection this handler leaves DialogResult unset, so it does not
                        // close the dialog and the user can edit and retry.
                        e.Handled = true;
                        return;
                    }

                    dlg.DialogResult = true;
                });
            }

            bool? rc = dlg.ShowDialog();

            // GetValueOrDefault(false) treats both false and a null result as cancellation.
            if (!rc.GetValueOrDefault(false))
            {
                return null;
            }

            return dlg.StringValue;
        }
    }
}
