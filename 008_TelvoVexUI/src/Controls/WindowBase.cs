using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Braretro.Client.Controls;
using TelvoVex.Common;

namespace TelvoVex.UI.Controls
{
    /// <summary>
    /// The studio's dialog: a content area (Child) over a footer with the action and cancel buttons
    /// and room for more (customFooter). The action button raises ActionClick and, unless a handler
    /// marks the event handled, closes the dialog with DialogResult true. A handler set with
    /// SetActionButtonHandler takes the place of that default. Cancel raises CancelClick and, unless
    /// handled, closes with DialogResult false.
    /// </summary>
    public class WindowBase : BaseWindow
    {
        public const string StyleUri = "/TelvoVex.UI;component/Styles/Window.xaml";

        internal readonly Button action;
        internal readonly Button cancel;
        internal readonly StackPanel customFooter;
        private readonly ContentControl _main;

        public event RoutedEventHandler ActionClick;
        public event RoutedEventHandler CancelClick;

        public WindowBase(string titlePrefix, string title, bool canMax, bool canMin, bool resizeable)
        {
            Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri(StyleUri, UriKind.Relative) });
            Style = (Style)FindResource("WindowBaseStyle");
            Title = string.IsNullOrEmpty(titlePrefix) ? title
                : string.IsNullOrEmpty(title) ? titlePrefix
                : titlePrefix + TelvoVex.UI.Resources.DialogTitleSeparator + title;
            // WPF has no maximize without resizing: a window that can't be resized can at most be minimized.
            ResizeMode = resizeable ? ResizeMode.CanResize : canMin ? ResizeMode.CanMinimize : ResizeMode.NoResize;

            _main = new ContentControl { Margin = new Thickness(10) };
            action = new Button { Content = "OK", IsDefault = true, Style = (Style)FindResource("MainButtonStyle") };
            cancel = new Button { Content = "Cancel", Style = (Style)FindResource("MainButtonStyle") };
            action.Click += _DefaultAction;
            cancel.Click += _Cancel;
            customFooter = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(action);
            buttons.Children.Add(cancel);
            var footer = new Grid();
            footer.Children.Add(customFooter);
            footer.Children.Add(buttons);
            var dock = new DockPanel();
            var footerBorder = new Border { Child = footer, Style = (Style)FindResource("FooterStyle") };
            DockPanel.SetDock(footerBorder, Dock.Bottom);
            dock.Children.Add(footerBorder);
            dock.Children.Add(_main);
            Content = dock;

            // Escape goes through the cancel button, so a CancelClick handler can keep the window open.
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape && cancel.IsEnabled)
                {
                    e.Handled = true;
                    _Cancel(cancel, new RoutedEventArgs(Button.ClickEvent, cancel));
                }
            };
        }

        public UIElement Child
        {
            get { return (UIElement)_main.Content; }
            set { _main.Content = value; }
        }

        public override void SetActionButtonText(string text)
        {
            action.Content = text;
        }

        public override void SetActionButtonHandler(RoutedEventHandler handler)
        {
            action.Click -= _DefaultAction;
            action.Click += handler;
        }

        public override void RemoveActionButtonHandler(RoutedEventHandler handler)
        {
            action.Click -= handler;
        }

        /// <summary>
        /// Makes the action button the one Enter presses.
        /// </summary>
        public override void SetActionButtonDefault()
        {
            action.IsDefault = true;
        }

        public override void SetActionButtonEnabled(bool enabled)
        {
            action.IsEnabled = enabled;
        }

        /// <summary>
        /// Places the window over the middle of another, once its own size is known.
        /// </summary>
        public void CenterOnWindow(Window other)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Loaded += (s, e) =>
            {
                Left = other.Left + (other.ActualWidth - ActualWidth) / 2;
                Top = other.Top + (other.ActualHeight - ActualHeight) / 2;
            };
        }

        /// <summary>
        /// Asks the user; true when the answer is OK or Yes.
        /// </summary>
        public static bool ShowMessageDialog(Window owner, string message, MessageBoxButton buttons, MessageBoxImage icon = MessageBoxImage.None)
        {
            MessageBoxResult result = owner == null
                ? System.Windows.MessageBox.Show(message, CommonSettings.ProductNameFlavored, buttons, icon)
                : System.Windows.MessageBox.Show(owner, message, CommonSettings.ProductNameFlavored, buttons, icon);
            return result == MessageBoxResult.OK || result == MessageBoxResult.Yes;
        }

        private void _DefaultAction(object sender, RoutedEventArgs e)
        {
            ActionClick?.Invoke(this, e);
            if (!e.Handled)
                _Close(true);
        }

        private void _Cancel(object sender, RoutedEventArgs e)
        {
            CancelClick?.Invoke(this, e);
            if (!e.Handled)
                _Close(false);
        }

        private void _Close(bool result)
        {
            try
            {
                // Setting DialogResult closes a modal window.
                DialogResult = result;
            }
            catch (InvalidOperationException)
            {
                // Shown modeless: there is no dialog result to give.
                Close();
            }
        }
    }
}
