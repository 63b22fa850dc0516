/*
 * Builds a title bar that shows a watermark image beside the brand name and raises Close from
 * Close_Click. The constructor picks the branding icon when that file exists, otherwise
 * TitleWatermark.png next to the running executable, and loads it. It then sets the title margin
 * based on whether an image actually loaded, so a missing or unreadable file only shifts the text
 * left.
 */
namespace Braretro.Client.Controls
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Interop;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Imaging;
    using Braretro.Common.Logging;
    using Braretro.Launcher.UI.Controls;

    /// <summary>
    /// Interaction logic for TitleBar.xaml
    /// </summary>
    public partial class TitleBar : UserControl
    {
        public event EventHandler Close;

        public string Title
        {
            get { return this.title.Text; }
            set { this.title.Text = value; }
        }

        /// <summary>
        /// Construct the title bar
        /// </summary>
        public TitleBar()
        {
            this.InitializeComponent();

            string path = null;
            if (!String.IsNullOrEmpty(Branding.IconPath) && File.Exists(Branding.IconPath))
            {
                path = Branding.IconPath;
            }
            else
            {
                // The fallback sits in the directory of the process's main module, which is the
                // launching executable rather than this assembly.
                path = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "TitleWatermark.png");
            }
            try
            {
                if (File.Exists(path))
                {
                    // Icon files are converted from their native handle. The extension check is
                    // case-sensitive, so a name ending in ".ICO" takes the BitmapImage branch
                    // instead.
                    if (Path.GetExtension(path) == ".ico")
                    {
                        using (System.Drawing.Icon icon = new System.Drawing.Icon(path))
                        {
                            this.titleWatermark.Source = Imaging.CreateBitmapSourceFromHIcon(
                                icon.Handle,
                                System.Windows.Int32Rect.Empty,
                                BitmapSizeOptions.FromEmptyOptions());
                        }
                    }
                    else
                    {
                        this.titleWatermark.Source = new BitmapImage(new Uri(path));
                    }
                }
            }
            catch (Exception e)
            {
                // Load failures are only logged; Source stays null, which the margin choice below
                // relies on.
                LogManager.Current.Trace(LogManager.TraceLevel.Info, "Exception while loading icon image: {0}", e);
            }

            // Example: with no image the text starts 9 units in; with a watermark it starts at 30
            // to leave room for the image.
            if (this.titleWatermark.Source == null)
            {
                this.title.Margin = new Thickness(9, 0, 0, 0);
            }
            else
            {
                this.title.Margin = new Thickness(30, 0, 0, 0);
            }

            this.Title = Branding.BrandName;

            // A brand name equal to "studio.example", in any letter case, leaves the title blank.
            if (this.Title.Equals("studio.example", StringComparison.OrdinalIgnoreCase))
            {
                this.Title = string.Empty;
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // With no subscribers, a click does nothing.
            if (this.Close != null)
            {
                this.Close(this, e);
            }
        }
    }
}
