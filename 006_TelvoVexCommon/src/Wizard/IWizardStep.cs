namespace TelvoVex.Common.Wizard
{
    /// <summary>What a step reports to the <see cref="WizardNavigator"/> when it is entered or left.</summary>
    public enum WizardStepResult
    {
        Ok,
        Skip,
        Fail
    }

    /// <summary>One page of a wizard, as the <see cref="WizardNavigator"/> drives it.</summary>
    public interface IWizardStep
    {
        /// <summary>The step that follows this one; null ends the wizard.</summary>
        IWizardStep NextStep { get; }

        WizardStepResult BeginStep();

        WizardStepResult ToNext();
    }
}
