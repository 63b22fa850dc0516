/*
 * Marks an Excel\Resiliency registry key with Full isolation below every version-numbered key
 * under the user's Office registry key, in any layer. The same lazy search decides whether the
 * transform applies and drives the change.
 */
using System.Collections.Generic;
using System.Linq;
using TelvoVex.CaptureSuccess.Controls;
using PelvaZa.Config;

namespace TelvoVex.CaptureSuccess.Transforms
{
    public class ExcelAddInTransform : ITransform
    {
        public bool IsNeededForConfig(Configuration config)
        {
            return (_GetOfficeVerKeys(config).Any());
        }

        public void DoTransform(Configuration config, out Page page)
        {
            page = null;
            foreach (var officeVerKey in _GetOfficeVerKeys(config))
            {
                officeVerKey.GetKey(@"Excel\Resiliency", true, VirtualNodeIsolation.Full);
            }
        }

        /// <summary>
        /// Yields child keys whose names parse as System.Version, so "16.0" qualifies while
        /// "Common" or a bare "16" does not. Layers without the parent key are skipped.
        /// </summary>
        private static IEnumerable<VirtualKeyNode> _GetOfficeVerKeys(Configuration config)
        {
            foreach (var layer in config.Layers)
            {
                var officeKey = layer.Registry.GetKey(@"@HKCU@\Software\Microsoft\Office");
                if (officeKey != null)
                {
                    foreach (var officeVerKeyNode in officeKey.GetAllChildren())
                    {
                        var officeVerKey = officeVerKeyNode as VirtualKeyNode;
                        System.Version ver;
                        if (officeVerKey != null && System.Version.TryParse(officeVerKey.Name, out ver))
                        {
                            yield return officeVerKey;
                        }
                    }
                }
            }
        }
    }
}
