using System.Windows.Forms;
using TelvoVex.Common.Wizard;

namespace TelvoVex.UI.Wizard
{
    /// <summary>
    /// One page of a WinForms wizard: the form shows it, asks it through BeginStep and ToNext
    /// whether to go on, and follows NextPage.
    /// </summary>
    public class WizardPageControl : UserControl, IWizardStep
    {
        protected WizardBase _wizard;
        private bool _canContinue = true;
        private bool _disableBackButton;
        private bool _disableCancelButton;

        public WizardPageControl()
        {
        }

        public WizardPageControl(WizardBase wizard)
        {
            _wizard = wizard;
        }

        public WizardBase Wizard
        {
            get { return _wizard; }
        }

        public WizardForm WizardForm
        {
            get { return _wizard == null ? null : _wizard.WizardForm; }
        }

        /// <summary>
        /// Null makes this page the last one: its button reads Finish.
        /// </summary>
        public WizardPageControl NextPage { get; set; }

        public bool CanContinue
        {
            get { return _canContinue; }
            set { _canContinue = value; _Refresh(); }
        }

        public bool DisableBackButton
        {
            get { return _disableBackButton; }
            protected set { _disableBackButton = value; _Refresh(); }
        }

        public bool DisableCancelButton
        {
            get { return _disableCancelButton; }
            protected set { _disableCancelButton = value; _Refresh(); }
        }

        /// <summary>
        /// Null or empty lets the form choose "Next &gt;" or "Finish".
        /// </summary>
        public virtual string NextButtonText
        {
            get { return null; }
        }

        /// <summary>
        /// Called as the page is reached; Skip passes over it, Fail goes back.
        /// </summary>
        public virtual WizardPageResult BeginStep()
        {
            return WizardPageResult.Ok;
        }

        /// <summary>
        /// Called when Next is pressed, before NextPage is read; Fail keeps the page shown.
        /// </summary>
        public virtual WizardPageResult ToNext()
        {
            return WizardPageResult.Ok;
        }

        IWizardStep IWizardStep.NextStep
        {
            get { return NextPage; }
        }

        WizardStepResult IWizardStep.BeginStep()
        {
            return _ToStepResult(BeginStep());
        }

        WizardStepResult IWizardStep.ToNext()
        {
            return _ToStepResult(ToNext());
        }

        /// <summary>
        /// A value that is no named member (default(WizardPageResult)) counts as a failure.
        /// </summary>
        private static WizardStepResult _ToStepResult(WizardPageResult result)
        {
            switch (result)
            {
                case WizardPageResult.Ok:
                    return WizardStepResult.Ok;
                case WizardPageResult.Skip:
                    return WizardStepResult.Skip;
                default:
                    return WizardStepResult.Fail;
            }
        }

        private void _Refresh()
        {
            var form = WizardForm;
            if (form != null)
                form.RefreshState();
        }
    }
}
