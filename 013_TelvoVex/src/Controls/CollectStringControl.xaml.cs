/*
 * A user control that collects one line of text under a caption and can show or hide an error line
 * beneath it; the error line starts hidden.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace TelvoVex.Controls
{
    public partial class CollectStringControl : UserControl
    {
        public string StringValue
        {
            get => textbox.Text;
            set => textbox.Text = value;
        }

        public CollectStringControl()
        {
            InitializeComponent();

            error.Visibility = Visibility.Hidden;
        }

        public CollectStringControl(string message) :
            this() =>
            this.message.Text = message;

        public void ShowError(string errorMessage)
        {
            // A null or empty message hides the error line instead of showing a blank one, so
            // callers clear a previous error by passing null.
            if (String.IsNullOrEmpty(errorMessage))
            {
                error.Visibility = Visibility.Hidden;
                return;
            }

            error.Visibility = Visibility.Visible;
            error.Text = errorMessage;
        }
    }
}
