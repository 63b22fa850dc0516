using System;
using System.Drawing;
using System.Windows.Forms;
using TelvoVex.Common;
using TelvoVex.Common.Wizard;

namespace TelvoVex.UI.Wizard
{
    /// <summary>
    /// The WinForms wizard dialog: shows its wizard's pages one at a time, with Back, Next (or
    /// Finish) and Cancel below them. The dialog result is OK once the last page is done.
    /// </summary>
    public class WizardForm : Form
    {
        private readonly Panel _pagePanel;
        private readonly Button _back;
        private readonly Button _next;
        private readonly Button _cancel;
        private WizardBase _wizard;
        private WizardNavigator _navigator;

        public WizardForm(string name)
        {
            Name = name;
            Text = CommonSettings.ProductNameFlavored;
            ClientSize = new Size(620, 420);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;

            _back = new Button {Name = "WizardBack", Text = "< Back", Size = new Size(88, 26)};
            _next = new Button {Name = "WizardNext", Text = "Next >", Size = new Size(88, 26)};
            _cancel = new Button {Name = "WizardCancel", Text = "Cancel", Size = new Size(88, 26)};
            _back.Click += delegate { Back(); };
            _next.Click += delegate { Next(); };
            _cancel.Click += delegate { DialogResult = DialogResult.Cancel; };

            var buttons = new FlowLayoutPanel
                {
                    Dock = DockStyle.Bottom,
                    Height = 44,
                    FlowDirection = FlowDirection.RightToLeft,
                    Padding = new Padding(8)
                };
            buttons.Controls.Add(_cancel);
            buttons.Controls.Add(_next);
            buttons.Controls.Add(_back);
            _pagePanel = new Panel {Dock = DockStyle.Fill};
            Controls.Add(_pagePanel);
            Controls.Add(buttons);
            AcceptButton = _next;
        }

        /// <summary>
        /// Setting the wizard starts it at its start page; a wizard without one is done at once.
        /// </summary>
        public WizardBase Wizard
        {
            get { return _wizard; }
            set
            {
                _wizard = value;
                _navigator = new WizardNavigator(step => _Show((WizardPageControl) step), _Finish);
                _navigator.Start(value == null ? null : value.StartPage);
            }
        }

        public WizardPageControl CurrentPage
        {
            get { return _navigator == null ? null : _navigator.Current as WizardPageControl; }
        }

        public bool IsFinished
        {
            get { return _navigator != null && _navigator.IsFinished; }
        }

        /// <summary>
        /// What Next does: asks the page, then shows the page it chose; false keeps the page.
        /// </summary>
        public bool Next()
        {
            var page = CurrentPage;
            return page != null && page.CanContinue && _navigator.Next();
        }

        public void Back()
        {
            var page = CurrentPage;
            if (page != null && !page.DisableBackButton)
                _navigator.Back();
        }

        public void RefreshState()
        {
            var page = CurrentPage;
            if (page == null)
                return;
            _back.Enabled = _navigator.PreviousOf(page) != null && !page.DisableBackButton;
            _cancel.Enabled = !page.DisableCancelButton;
            _next.Text = !string.IsNullOrEmpty(page.NextButtonText)
                ? page.NextButtonText
                : (page.NextPage != null ? "Next >" : "Finish");
            _next.Enabled = page.CanContinue;
        }

        private void _Show(WizardPageControl page)
        {
            _pagePanel.Controls.Clear();
            page.Dock = DockStyle.Fill;
            _pagePanel.Controls.Add(page);
            RefreshState();
        }

        /// <summary>
        /// A wizard done before the form is shown closes it as soon as it shows.
        /// </summary>
        private void _Finish()
        {
            if (Visible)
                DialogResult = DialogResult.OK;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (IsFinished)
                DialogResult = DialogResult.OK;
        }
    }
}
