/*
 * Page outcomes are numbered from 1, so the default value 0 matches none of them.
 */
namespace TelvoVex.UI.Wizard {
	public enum WizardPageResult {
		Ok = 1,
		Skip,
		Fail
	}
}
