/*
 * Base class for wizard pages. It builds a fixed layout with a branding image on the left and a
 * heading above the body on the right, and exposes page state that the wizard window reads to set
 * its buttons. Changing CanContinue or the disable flags asks the owning window to refresh, which
 * does nothing until a window is assigned. The next step comes from NextPage, while the previous
 * page is asked of the window. Subclasses override BeginStep, ToNext, NextButtonText and
 * FocusFirst to change behaviour.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TelvoVex.Common;
using TelvoVex.Common.Logging;
using TelvoVex.Common.Wizard;
using TelvoVex.UI.Controls;

namespace TelvoVex.UI.Wizard
{
    /// <summary>
    /// Content set in XAML goes into Body rather than the UserControl's Content, so the built
    /// layout is kept.
    /// </summary>
    [System.Windows.Markup.ContentProperty("Body")]
    public class WizardPage : UserControl, IWizardStep
    {
        private readonly Image _image;
        private readonly TextBlock _heading;
        private readonly ContentPresenter _body;
        private bool _disableBackButton;
        private bool _disableCancelButton;
        /// <summary>
        /// Pages allow continuing unless they say otherwise.
        /// </summary>
        private bool _canContinue = true;

        public WizardPage()
        {
            _image = new Image
                {
                    Width = 149,
                    Height = 148,
                    Stretch = Stretch.Uniform,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 0, 20, 0)
                };
            _image.SetValue(AutomationProperties.AutomationIdProperty, "WizardPageImage");
            _heading =
                new TextBlock {FontSize = 20, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12)};
            _heading.SetValue(AutomationProperties.AutomationIdProperty, "WizardPageHeading");
            _heading.SetResourceReference(TextBlock.ForegroundProperty, "WindowForegroundBrush");
            _body = new ContentPresenter();

            // LastChildFill lets the body take all the space under the docked heading.
            var textArea = new DockPanel {LastChildFill = true};
            DockPanel.SetDock(_heading, Dock.Top);
            textArea.Children.Add(_heading);
            textArea.Children.Add(_body);

            var grid = new Grid();
            // The image column sizes to the image; the text column takes the rest.
            grid.ColumnDefinitions.Add(new ColumnDefinition {Width = GridLength.Auto});
            grid.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)});
            Grid.SetColumn(_image, 0);
            Grid.SetColumn(textArea, 1);
            grid.Children.Add(_image);
            grid.Children.Add(textArea);
            grid.SetResourceReference(TextElement.ForegroundProperty, "WindowForegroundBrush");
            grid.SetResourceReference(TextElement.FontFamilyProperty, "DefaultFontFamily");

            Content = grid;
        }

        protected WizardPage(WizardWindow window)
            : this()
        {
            Window = window;
        }

        public object Body
        {
            get { return _body.Content; }
            set { _body.Content = value; }
        }

        public string Heading
        {
            get { return _heading.Text; }
            set { _heading.Text = value; }
        }

        public ImageSource Icon
        {
            get { return _image.Source; }
            set { _image.Source = value; }
        }

        public WizardWindow Window { get; internal set; }

        public WizardPage NextPage { get; set; }

        public WizardPage PrevPage
        {
            // Null until the page is attached to a window; the window works out the previous page.
            get { return Window == null ? null : Window.GetPreviousPage(this); }
        }

        public bool CanContinue {
            get { return _canContinue; }
            set {
                // An unchanged value returns early, so the window is not refreshed for nothing.
                if (value == _canContinue)
                    return;
                _canContinue = value;
                _Refresh();
            }
        }

        public bool DisableBackButton
        {
            get { return _disableBackButton; }
            // Unlike CanContinue, the disable flags refresh on every set, even when the value is
            // unchanged.
            protected set { _disableBackButton = value; _Refresh(); }
        }

        public bool DisableCancelButton
        {
            get { return _disableCancelButton; }
            protected set { _disableCancelButton = value; _Refresh(); }
        }

        public virtual string NextButtonText
        {
            // Null lets the window pick its default button text.
            get { return null; }
        }

        IWizardStep IWizardStep.NextStep
        {
            get { return NextPage; }
        }

        public virtual WizardStepResult BeginStep()
        {
            return WizardStepResult.Ok;
        }

        public virtual WizardStepResult ToNext()
        {
            return WizardStepResult.Ok;
        }

        public virtual void FocusFirst()
        {
            // Moves focus to the first focusable element in the page.
            MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
        }

        /// <summary>
        /// Loads a branding image by name. It returns null when no path is configured, the file is
        /// missing or loading fails, and it logs failures as warnings.
        /// </summary>
        public static ImageSource BrandingImage(string name)
        {
            try
            {
                var path = StudioSettings.BrandingImages.GetImagePath(name);
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    return null;
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not kept open
                // afterwards.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(path, UriKind.Absolute);
                image.EndInit();
                // Freezing makes the image read-only and usable from other threads.
                image.Freeze();
                return image;
            }
            catch (Exception x)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Warning,
                    "Unable to load the branding image {0}: {1}", name, x);
                return null;
            }
        }

        private void _Refresh()
        {
            if (Window != null) {
                Window.RefreshState();
            }
        }
    }
}
