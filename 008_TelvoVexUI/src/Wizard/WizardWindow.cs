/*
 * A resizable wizard window whose page flow is driven by a navigator. The navigator calls back to
 * show each page or to finish, and the window's Back, Next and Cancel buttons feed into it. Each
 * shown page is attached to the window and placed as its child, then sets the button states
 * through RefreshState, which pages also call when their own state changes. ShowWizard fits the
 * window to its screen, runs it modally and reports whether the navigator finished. Start must be
 * called first, or ShowWizard returns at once.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using TelvoVex.Common;
using TelvoVex.Common.Wizard;
using TelvoVex.UI.Controls;

namespace TelvoVex.UI.Wizard
{
    public class WizardWindow : WindowBase
    {
        /// <summary>
        /// The size the wizard opens with, as long as the screen has the room for it.
        /// </summary>
        private const double DefaultWidth = 820;
        private const double DefaultHeight = 520;

        private readonly WizardNavigator _navigator;
        private readonly Button _back;

        public WizardWindow(string title = null)
            : base(CommonSettings.ProductNameFlavored, title, true, true, false)
        {
            // The navigator tracks the current step; showing a page and finishing are handed back
            // to this window.
            _navigator = new WizardNavigator(step => _Show((WizardPage) step), _Finish);
            // Manual sizing keeps the fixed default size instead of sizing to each page's content.
            SizeToContent = SizeToContent.Manual;
            ResizeMode = ResizeMode.CanResize;
            Width = DefaultWidth;
            Height = DefaultHeight;
            MinWidth = 640;
            MinHeight = 440;

            _back = new Button
                {
                    Content = "< Back",
                    Style = (Style) FindResource("MainButtonStyle"),
                    Margin = new Thickness(0)
                };
            _back.Click += delegate { _navigator.Back(); };
            AutomationProperties.SetAutomationId(_back, "WizardBack");
            ((Panel) action.Parent).Children.Insert(0, _back);
            // Back sits in the action button's panel just before it; the margins give Back and
            // Next a small gap and Cancel a larger one.
            action.Margin = new Thickness(4, 0, 0, 0);
            cancel.Margin = new Thickness(12, 0, 0, 0);

            AutomationProperties.SetAutomationId(action, "WizardNext");
            AutomationProperties.SetAutomationId(cancel, "WizardCancel");

            ActionClick += _NextClick;
            CancelClick += _CancelClick;
        }

        public WizardPage CurrentPage
        {
            get { return _navigator.Current as WizardPage; }
        }

        public bool HasPage
        {
            // True once a page is showing or the wizard has already finished.
            get { return _navigator.Current != null || _navigator.IsFinished; }
        }

        public bool IsFinished
        {
            get { return _navigator.IsFinished; }
        }

        public void Start(WizardPage first)
        {
            _navigator.Start(first);
        }

        /// <summary>
        /// Runs the wizard modally; returns whether it finished rather than was cancelled.
        /// </summary>
        public bool ShowWizard()
        {
            // With no current page there is nothing to show, so the finished state is returned
            // without opening the window.
            if (_navigator.Current == null)
                return _navigator.IsFinished;

            _FitOnScreen();
            ShowDialog();
            return _navigator.IsFinished;
        }

        /// <summary>
        /// Fits the window to the screen it opens on: shrinks it when the screen is smaller
        /// than the window, and shifts it along when it is bigger but does not fit there.
        /// The minimum size follows, so the wizard never asks for more than can be shown.
        /// </summary>
        private void _FitOnScreen()
        {
            var owner = Owner;
            // Uses the screen the owner is on, or the primary screen when there is no owner.
            var screen = owner != null
                ? System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(owner).Handle)
                : System.Windows.Forms.Screen.PrimaryScreen;
            var matrix = Matrix.Identity;
            // Without an owner, the window's own handle is created early so there is a
            // presentation source to read scaling from.
            var source = owner != null
                ? PresentationSource.FromVisual(owner)
                : HwndSource.FromHwnd(new WindowInteropHelper(this).EnsureHandle());
            // TransformFromDevice turns the screen's pixel working area into the
            // device-independent units that window sizes use. For example, at 150% scaling a 1920
            // by 1040 pixel area becomes 1280 by about 693.
            if (source?.CompositionTarget != null)
            {
                matrix = source.CompositionTarget.TransformFromDevice;
            }

            var wa = screen.WorkingArea;
            var area = new Rect(matrix.Transform(new Point(wa.Left, wa.Top)),
                matrix.Transform(new Point(wa.Right, wa.Bottom)));
            // For example, on an area 500 high MinHeight stays 440 and Height drops from 520 to
            // 500; on an area 400 high both become 400.
            MinWidth = Math.Min(MinWidth, area.Width);
            MinHeight = Math.Min(MinHeight, area.Height);
            Width = Math.Min(Width, area.Width);
            Height = Math.Min(Height, area.Height);

            // Centres over the owner when it is in normal state, and otherwise on the working
            // area.
            var centered = owner != null && owner.WindowState == WindowState.Normal;
            var left = centered
                ? owner.Left + (owner.ActualWidth - Width) / 2
                : area.Left + (area.Width - Width) / 2;
            var top = centered
                ? owner.Top + (owner.ActualHeight - Height) / 2
                : area.Top + (area.Height - Height) / 2;
            WindowStartupLocation = WindowStartupLocation.Manual;
            // Clamping keeps the window inside the working area. For example, a left of 1500 for
            // an 820 wide window in an area from 0 to 1920 becomes 1100.
            Left = Math.Max(area.Left, Math.Min(left, area.Right - Width));
            Top = Math.Max(area.Top, Math.Min(top, area.Bottom - Height));
        }

        /// <summary>
        /// Moves the wizard one page forward.
        /// </summary>
        public bool Next()
        {
            // Returns the navigator's result, without the CanContinue check that the Next button
            // makes.
            return _navigator.Next();
        }

        public WizardPage GetPreviousPage(WizardPage page)
        {
            // Null when the navigator gives no previous step or that step is not a WizardPage.
            return _navigator.PreviousOf(page) as WizardPage;
        }

        public void RefreshState()
        {
            var page = CurrentPage;
            if (page == null)
                return;
            // Back needs a previous page and must not be disabled by the page.
            _back.IsEnabled = page.PrevPage != null && !page.DisableBackButton;
            cancel.IsEnabled = !page.DisableCancelButton;
            // A page's own text wins, then Next > when another page follows, otherwise Finish.
            SetActionButtonText(!string.IsNullOrEmpty(page.NextButtonText)
                ? page.NextButtonText
                : (page.NextPage != null ? "Next >" : "Finish"));
            SetActionButtonEnabled(page.CanContinue);
        }

        private void _Show(WizardPage page)
        {
            // Set before RefreshState so the page's later state changes reach this window.
            page.Window = this;
            Child = page;
            RefreshState();
            // Focus needs the page laid out, which happens once the window is shown.
            if (IsLoaded)
                page.FocusFirst();
            else
                Loaded += delegate
                {
                    // Skips focusing if another page became current before the window loaded.
                    if (ReferenceEquals(CurrentPage, page))
                        page.FocusFirst();
                };
        }

        private void _Finish()
        {
            // Only a showing window is closed with a positive result; otherwise nothing happens
            // here and callers read IsFinished.
            if (IsLoaded && IsVisible)
            {
                DialogResult = true;
                Close();
            }
        }

        private void _NextClick(object sender, RoutedEventArgs e)
        {
            // The click is marked handled in every case so it goes no further; the navigator moves
            // only when the page allows continuing.
            e.Handled = true;
            if (CurrentPage != null && CurrentPage.CanContinue)
                _navigator.Next();
        }

        private void _CancelClick(object sender, RoutedEventArgs e)
        {
            var page = CurrentPage;
            // Marks the click handled when the page disables Cancel, so it goes no further.
            if (page != null && page.DisableCancelButton)
                e.Handled = true;
        }
    }
}
