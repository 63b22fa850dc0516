/*
 * Builds a modal dialog around CollectStringControl and returns the entered text, or null if the
 * dialog is not accepted. Each action click runs the optional validator first; a failed check
 * shows its error and marks the click handled, which keeps the dialog open for another try.
 */
using System.Windows;

namespace TelvoVex.Controls
{
    public class CollectStringWindow : WindowBase
    {
        public string StringValue
        {
            get => ((CollectStringControl)Child).StringValue;
            set => ((CollectStringControl)Child).StringValue = value;
        }

        public static string Show(string title, string message, StringValidator validator = null)
        {
            CollectStringWindow dlg = new CollectStringWindow();
            dlg.Title = title;
            dlg.Child = new CollectStringControl(message);
            if (validator != null)
            {
                // Registered before the accepting handler, so it runs first and can block
                // acceptance by setting Handled.
                dlg.ActionClick += (s, e) =>
                {
                    string errorMessage;
                    if (!validator(dlg.StringValue, out errorMessage))
                    {
                        ((CollectStringControl)dlg.Child).ShowError(errorMessage);
                        e.Handled = true;
                    }
                };
            }

            dlg.ActionClick += (s, e) =>
            {
                // Setting Handled also stops WindowBase from calling Close, since assigning
                // DialogResult already ends the modal dialog.
                if (!e.Handled)
                {
                    dlg.DialogResult = true;
                    e.Handled = true;
                }
            };

            if (dlg.ShowDialog() != true) return null;

            return dlg.StringValue;
        }

        public delegate bool StringValidator(string value, out string errorMessage);
    }
}
