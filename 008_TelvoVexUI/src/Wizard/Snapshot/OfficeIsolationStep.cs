/*
 * Shows a wizard page with three radio choices and, when the user moves on, changes the isolation
 * mode of registry keys in the configuration's default layer. The first choice applies Full, the
 * second applies Merge, and the third changes nothing. The keys affected are three installer and
 * uninstall trees, plus every Typelib child whose subtree holds a default value that
 * OfficeIsolation.IsOfficePath accepts. Each chosen key gets the mode on itself and on all its
 * descendant keys.
 */
using System.Windows.Forms;
using PelvaZa.Config;

namespace TelvoVex.UI.Wizard.Snapshot {
    internal partial class OfficeIsolationStep : WizardPageControl {

        public OfficeIsolationStep() {
            this.InitializeComponent();
        }

        /// <summary>
        /// Used when the page belongs to a PostSnapConfigWizard; _DoIsolate and _DoInterop cast
        /// Wizard to ConfigWizardBase to reach the configuration.
        /// </summary>
        public OfficeIsolationStep(PostSnapConfigWizard wizard)
            : base(wizard) {
            this.InitializeComponent();
        }

        /// <summary>
        /// The designer wires this handler to Load, so the preselected isolate option has keyboard
        /// focus when the page appears.
        /// </summary>
        private void Step1_Load(object sender, System.EventArgs e) {
            this.radioIsolate.Focus();
        }

        /// <summary>
        /// Always returns Ok, so this page never blocks navigation; when radioLeaveIt is checked,
        /// neither branch runs and the configuration stays as it was.
        /// </summary>
        public override WizardPageResult ToNext() {
            if (this.radioIsolate.Checked) {
                this._DoIsolate();
            }
            else if (this.radioInterop.Checked) {
                this._DoInterop();
            }
            return WizardPageResult.Ok;
        }

        private void _DoIsolate() {
            var config = ((ConfigWizardBase)this.Wizard).App.Config;
            _SetTypelibRegistryIso(config.Layers.DefaultLayer.Registry, VirtualNodeIsolation.Full);
            _SetInstallerRegistryIso(config.Layers.DefaultLayer.Registry, VirtualNodeIsolation.Full);
        }

        private void _DoInterop() {
            var config = ((ConfigWizardBase)this.Wizard).App.Config;
            _SetTypelibRegistryIso(config.Layers.DefaultLayer.Registry, VirtualNodeIsolation.Merge);
            _SetInstallerRegistryIso(config.Layers.DefaultLayer.Registry, VirtualNodeIsolation.Merge);
        }

        /// <summary>
        /// Any of these paths may be absent from the layer; _IsolateRecurse ignores the null that
        /// GetKey then returns.
        /// </summary>
        private static void _SetInstallerRegistryIso(VirtualRegistry reg, VirtualNodeIsolation iso) {
            _IsolateRecurse(reg.GetKey(@"@HKLM@\Software\Classes\Installer"), iso);
            _IsolateRecurse(reg.GetKey(@"@HKLM@\Software\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18"), iso);
            _IsolateRecurse(reg.GetKey(@"@HKLM@\Software\Microsoft\Windows\CurrentVersion\Uninstall"), iso);
        }

        /// <summary>
        /// Both the native and the Wow6432Node Typelib roots are searched; a root that is missing
        /// is skipped.
        /// </summary>
        private static void _SetTypelibRegistryIso(VirtualRegistry reg, VirtualNodeIsolation iso) {
            var tl = reg.GetKey(@"@HKLM@\Software\Classes\Typelib");
            if (tl != null) {
                _SetTypelibRegistryIso(tl, iso);
            }

            tl = reg.GetKey(@"@HKLM@\Software\Classes\Wow6432Node\Typelib");
            if (tl != null) {
                _SetTypelibRegistryIso(tl, iso);
            }
        }

        /// <summary>
        /// A match found anywhere below a direct child of the Typelib root marks that child's whole
        /// subtree, not just the key that matched.
        /// </summary>
        private static void _SetTypelibRegistryIso(VirtualKeyNode typelib, VirtualNodeIsolation iso) {
            foreach (VirtualKeyNode cont in typelib.Containers) {
                if (_SearchTypelibKeyTree(cont)) {
                    _IsolateRecurse(cont, iso);
                }
            }
        }

        /// <summary>
        /// Depth-first search that stops at the first key whose unnamed default value has non-empty
        /// text that IsOfficePath accepts; keys without a default value, or with empty text, do not
        /// match.
        /// </summary>
        private static bool _SearchTypelibKeyTree(VirtualKeyNode key) {
            var val = key.GetValue(string.Empty);
            if (val != null &&
                !string.IsNullOrEmpty(val.ValueText) &&
                OfficeIsolation.IsOfficePath(val.ValueText)) {
                return true;
            }

            foreach (VirtualKeyNode subkey in key.Containers) {
                if (_SearchTypelibKeyTree(subkey)) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A null node is ignored, so callers can pass GetKey results straight in without checking
        /// them first.
        /// </summary>
        private static void _IsolateRecurse(VirtualContainerNode node, VirtualNodeIsolation isolation) {
            if (node == null) {
                return;
            }

            node.Isolation = isolation;
            foreach (var child in node.Containers) {
                _IsolateRecurse(child, isolation);
            }
        }
    }
}
