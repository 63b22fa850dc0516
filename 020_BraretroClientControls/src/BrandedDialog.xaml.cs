namespace Braretro.Client.Controls
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Interop;
    using System.Windows.Media.Imaging;
    using Braretro.Launcher.UI;

    /// <summary>
    /// Modal dialog with the brand's title bar and header, a panel for its content, and an action
    /// and a cancel button. The cancel button (and Escape) closes it with DialogResult false.
    /// </summary>
    public partial class BrandedDialog : BaseWindow
    {
        /// <summary>
        /// The owner may be null, a WPF window, a form or a bare HWND; the dialog opens centered
        /// over it.
        /// </summary>
        public BrandedDialog(WindowOrForm owner)
        {
            this.InitializeComponent();

            this.Title = Branding.ProductName;
            this.titleBar.Close += (sender, e) => this.Close();
            // The dialog has no frame of its own, so it is moved by dragging it anywhere.
            new DragManager(this);
            if (!string.IsNullOrEmpty(Branding.HeaderImagePath))
            {
                this.header.Source = new BitmapImage(new Uri(Branding.HeaderImagePath));
            }
            if (!string.IsNullOrEmpty(Branding.LogoImagePath))
            {
                this.logo.Source = new BitmapImage(new Uri(Branding.LogoImagePath));
            }

            IntPtr hwndOwner = IntPtr.Zero;
            if (owner != null && owner.OwnerWpfWindow != null)
            {
                this.Owner = owner.OwnerWpfWindow;
                this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else if (owner != null && (hwndOwner = owner.OwnerHandle) != IntPtr.Zero)
            {
                new WindowInteropHelper(this).Owner = hwndOwner;
            }
            // Centering over a native owner needs the dialog's size, known once it is laid out.
            this.Loaded += (sender, e) =>
            {
                if (hwndOwner != IntPtr.Zero)
                {
                    Util.CenterDialog(this, hwndOwner);
                }
            };
        }

        public void SetPanelControl(UserControl control)
        {
            this.panel.Content = control;
        }

        public void SetCancelButtonText(string text)
        {
            this.cancel.Content = text;
        }

        public void ShowCancelButton(bool show)
        {
            this.cancel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        public override void SetActionButtonText(string text)
        {
            this.action.Content = text;
        }

        public override void SetActionButtonHandler(RoutedEventHandler handler)
        {
            this.action.Click += handler;
        }

        public override void RemoveActionButtonHandler(RoutedEventHandler handler)
        {
            this.action.Click -= handler;
        }

        /// <summary>
        /// Makes the action button the one Enter presses.
        /// </summary>
        public override void SetActionButtonDefault()
        {
            this.action.IsDefault = true;
        }

        public override void SetActionButtonEnabled(bool enabled)
        {
            this.action.IsEnabled = enabled;
        }
    }
}
