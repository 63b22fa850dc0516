/*
 * Finds version-named subkeys under the @HKCU@ Software\Microsoft\Office registry key in every
 * configuration layer. During processing it requests an Excel\Resiliency subkey under each one
 * with full isolation. CheckFor reports whether any such key exists, and DoProcessing repeats the
 * same lazy search and returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PelvaZa.Config;

namespace TelvoVex.UI.Wizard.Snapshot
{
    public static class ExcelAddIn
    {
        public static bool CheckFor(Configuration config)
        {
            return _GetOfficeVerKeys(config).Any();
        }

        public static WizardPageControl DoProcessing(PostSnapConfigWizard wizard)
        {
            foreach (var officeKey in _GetOfficeVerKeys(wizard.App.Config))
            {
                officeKey.GetKey(@"Excel\Resiliency", true, VirtualNodeIsolation.Full);
            }

            return null;
        }

        /// <summary>
        /// Yields once per layer that holds the key, so a version present in two layers comes back
        /// twice. A child qualifies only if it is a key node whose name parses as System.Version:
        /// "16.0" qualifies, but "Common" and "16" do not.
        /// </summary>
        private static IEnumerable<VirtualKeyNode> _GetOfficeVerKeys(Configuration config)
        {
            foreach (var layer in config.Layers)
            {
                var key = layer.Registry.GetKey(@"@HKCU@\Software\Microsoft\Office");
                if (key != null)
                {
                    foreach (VirtualNode child in key.GetAllChildren())
                    {
                        var subKey = child as VirtualKeyNode;
                        Version ver;
                        if (subKey != null && Version.TryParse(subKey.Name, out ver))
                        {
                            yield return subKey;
                        }
                    }
                }
            }
        }
    }
}
