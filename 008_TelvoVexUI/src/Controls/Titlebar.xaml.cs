/*
 * A custom title bar that drives its host window's minimize, maximize, restore and close. It finds
 * that window when loaded, listens to its state changes so the maximize and restore buttons stay
 * correct, and may replace the icon with a branding icon. ShowControlButtons hides or shows all
 * three sizing buttons at once.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TelvoVex.Common;

namespace TelvoVex.UI.Controls
{
    /// <summary>
    /// Interaction logic for Titlebar.xaml
    /// </summary>
    public partial class Titlebar : UserControl
    {
        #region Private Members
        /// <summary>
        /// Set on Loaded, and read by every button handler and by the button state logic.
        /// </summary>
        private Window _parent;
        #endregion

        #region Public Members
        public ImageSource Icon { get => appIcon.Source; set => appIcon.Source = value; }
        /// <summary>
        /// The buttons are redrawn only when the value really changes. Their state is computed from
        /// the parent window's current state.
        /// </summary>
        public bool ShowControlButtons
        {
            get => _showControlButtons;
            set
            {
                if (value != _showControlButtons)
                {
                    _showControlButtons = value;
                    _SetControlButtonState();
                }
            }
        }
        #endregion

        #region Constructor
        public Titlebar()
        {
            InitializeComponent();
        }
        #endregion

        #region Public Functions
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            _parent = Window.GetWindow(this);
            if (_parent == null)
                return;

            // The buttons are set right away for the window's current state, then kept in sync
            // through StateChanged.
            _SetControlButtonState();

            _parent.StateChanged += _parent_StateChanged;

            if (StudioSettings.BrandingImages.HasAppIcon())
            {
                using (var iconStream = StudioSettings.BrandingImages.GetAppIcon())
                {
                    // The branding icon handle is turned into a bitmap source inside the using
                    // block. That one image is used for both the window icon and the title bar
                    // image.
                    _parent.Icon = Icon = Imaging.CreateBitmapSourceFromHIcon(
                        iconStream.Handle,
                        Int32Rect.Empty,
                        System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                }
            }
        }

        private void _parent_StateChanged(object sender, EventArgs e)
        {
            _SetControlButtonState();
        }

        private void _SetControlButtonState()
        {
            if (_showControlButtons)
            {
                minimizeButton.Visibility = System.Windows.Visibility.Visible;
                // Only Maximized and Normal are handled, so a minimized window keeps whichever
                // buttons were shown before.
                switch (_parent.WindowState)
                {
                    case WindowState.Maximized:
                        restoreButton.Visibility = System.Windows.Visibility.Visible;
                        maximizeButton.Visibility = System.Windows.Visibility.Collapsed;
                        break;

                    case WindowState.Normal:
                        restoreButton.Visibility = System.Windows.Visibility.Collapsed;
                        maximizeButton.Visibility = System.Windows.Visibility.Visible;
                        break;
                }
            }
            else
                restoreButton.Visibility = maximizeButton.Visibility = minimizeButton.Visibility = Visibility.Collapsed;
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            _parent.WindowState = WindowState.Minimized;
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            _parent.WindowState = WindowState.Maximized;
        }

        private void RestoreButton_Click(object sender, RoutedEventArgs e)
        {
            _parent.WindowState = WindowState.Normal;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            _parent.Close();
        }
        #endregion

        /// <summary>
        /// Control buttons start out shown.
        /// </summary>
        private bool _showControlButtons = true;
    }
}
