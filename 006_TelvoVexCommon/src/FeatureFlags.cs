/*
 * Gates Braretro-edition features on license state. Outside that edition, or when no license is
 * required, every IsAllowed check passes. Inside it, a paid license unlocks everything, and an
 * unexpired trial unlocks only standalone executables.
 */
using System;

using TelvoVex.Licensing;
using PelvaZa.Config;

namespace TelvoVex.Common {
	public static class FeatureFlags {
		public static bool IsBraretroEdition() {
			return string.Equals(CommonSettings.Edition, Edition.Braretro.ToString(), StringComparison.OrdinalIgnoreCase);
		}

		public static ProjectTypeEnum TranslateProjectType(ProjectTypeEnum type) {
			// Only the Braretro edition downgrades a standalone executable to a DLL; every other
			// type and edition passes through unchanged.
			if (IsBraretroEdition() && type == ProjectTypeEnum.Application && !IsAllowedToBuildStandaloneExe()) {
				return ProjectTypeEnum.Component;
			}

			return type;
		}

		public static bool IsAllowedToBuildStandaloneExe() {
			return !CommonSettings.RequiresLicense || !IsBraretroEdition() || LicenseManager.IsPaid || _IsUnexpiredTrialLicense();
		}

		public static bool IsAllowedToConfigureTimebomb() {
			return !CommonSettings.RequiresLicense || !IsBraretroEdition() || LicenseManager.IsPaid;
		}

		public static bool IsAllowedToBuildMsi() {
			// The second clause is the timebomb rule. So in the Braretro edition, with a license
			// required, an unexpired trial can build an executable but not an MSI; only a paid
			// license allows both.
			return IsAllowedToBuildStandaloneExe() && (!CommonSettings.RequiresLicense || !IsBraretroEdition() || LicenseManager.IsPaid);
		}

		public static bool AcceptBraretroAccountForLicense() {
			return IsBraretroEdition();
		}

		public static bool ShouldPromptForLicense() {
			// Prompts only when a license is required and none of paid, unexpired trial or active
			// holds. Unlike the build checks, this ignores the edition.
			return CommonSettings.RequiresLicense && !LicenseManager.IsPaid && !_IsUnexpiredTrialLicense() && !LicenseManager.IsActive;
		}

		public static bool ForceShowBrandingOnOutputs() {
			return IsBraretroEdition() && _IsUnexpiredTrialLicense();
		}

		public static bool ApplyStudioTimebombToOutputs() {
			return !IsBraretroEdition();
		}

		private static bool _IsUnexpiredTrialLicense() {
			return LicenseManager.IsTrial && !LicenseManager.IsExpired;
		}
	}
}
