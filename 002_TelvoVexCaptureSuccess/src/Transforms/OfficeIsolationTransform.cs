/*
 * Detects startup files under an older versioned Office or Office-shared folder and shows a page
 * with three choices; the registry change waits until the page completes. DoTransform stores the
 * configuration and two of the radio buttons in fields, and the PageComplete handler reads them,
 * so the handler must fire on the same instance after DoTransform. Choosing full or write-copy
 * isolation applies that level to installer keys and to type-library GUID keys that point into
 * such a folder. The third choice changes nothing.
 */
using System.Text.RegularExpressions;
using TelvoVex.CaptureSuccess.Controls;
using PelvaZa.Config;

namespace TelvoVex.CaptureSuccess.Transforms
{
    public class OfficeIsolationTransform : ITransform
    {
        /// <summary>
        /// Requires a version number that does not start with 16. Ignoring case, "\Microsoft
        /// Office\OFFICE14\" and "\Microsoft Shared\Office12\" match, while "\Microsoft
        /// Office\OFFICE16\" does not.
        /// </summary>
        private static readonly Regex _regexOfficeSharedPath = new Regex(
            @"\\Microsoft (Shared|Office)\\OFFICE(?!16)\d+\\",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private Configuration _config;
        private RadioButton _rdoIsolate;
        private RadioButton _rdoInterop;

        public bool IsNeededForConfig(Configuration config)
        {
            foreach (var startupFile in config.StartupFiles)
            {
                if (_IsOfficePath(startupFile.FullPath))
                {
                    return true;
                }
            }
            return false;
        }

        public void DoTransform(Configuration config, out Page page)
        {
            _config = config;
            page = new Page("Microsoft Office Capture",
                "This capture contains pre-2016 Microsoft Office applications. These applications may require additional configuration to work as intended.");
            page.PageComplete += _Page_PageComplete;

            page.Children.Add(new Label("How will this snapshot be used?"));
            page.Children.Add(_rdoInterop = new RadioButton("Microsoft Office should be able to communicate with other applications on the native system (write-copy isolation).", true));
            page.Children.Add(_rdoIsolate = new RadioButton("Microsoft Office should be isolated from the native system (full isolation).", false));
            // This button is not kept in a field; when it is selected, neither branch of the
            // handler runs.
            page.Children.Add(new RadioButton("Leave the capture as it is.", false));
        }

        private void _Page_PageComplete(Page page, PageCompleteEventArgs args)
        {
            // Isolate is checked first and returns, so at most one of the two transforms runs.
            if (_rdoIsolate.IsSelected)
            {
                _DoIsolateTransform();
                return;
            }
            if (_rdoInterop.IsSelected)
            {
                _DoInteropTransform();
            }
        }

        private static bool _IsOfficePath(string path)
        {
            return _regexOfficeSharedPath.IsMatch(path);
        }

        private void _DoIsolateTransform()
        {
            //
            // Registry
            //

            _SetTypelibRegistryIso(_config.Layers.DefaultLayer.Registry, VirtualNodeIsolation.Full);
            _SetInstallerRegistryIso(_config.Layers.DefaultLayer.Registry, VirtualNodeIsolation.Full);
        }

        private void _DoInteropTransform()
        {
            //
            // Registry
            //

            _SetTypelibRegistryIso(_config.Layers.DefaultLayer.Registry, VirtualNodeIsolation.WriteCopy);
            _SetInstallerRegistryIso(_config.Layers.DefaultLayer.Registry, VirtualNodeIsolation.WriteCopy);
        }

        /// <summary>
        /// GetKey can return null for a missing key, and _IsolateRecurse returns early in that
        /// case, so absent keys are skipped.
        /// </summary>
        private static void _SetInstallerRegistryIso(VirtualRegistry reg, VirtualNodeIsolation iso)
        {
            _IsolateRecurse(
                reg.GetKey(@"@HKLM@\Software\Classes\Installer"),
                iso);
            _IsolateRecurse(
                reg.GetKey(@"@HKLM@\Software\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18"),
                iso);
            _IsolateRecurse(
                reg.GetKey(@"@HKLM@\Software\Microsoft\Windows\CurrentVersion\Uninstall"),
                iso);
        }

        /// <summary>
        /// Both the native and the Wow6432Node Typelib roots are scanned; a missing root is
        /// skipped.
        /// </summary>
        private static void _SetTypelibRegistryIso(VirtualRegistry reg, VirtualNodeIsolation iso)
        {
            //
            // HKLM\Software\Classes\Typelib
            //

            var typelibKey = reg.GetKey(@"@HKLM@\Software\Classes\Typelib");
            if (typelibKey != null)
            {
                _SetTypelibRegistryIso(typelibKey, iso);
            }

            //
            // HKLM\Software\Classes\Wow6432Node\Typelib
            //

            typelibKey = reg.GetKey(@"@HKLM@\Software\Classes\Wow6432Node\Typelib");
            if (typelibKey != null)
            {
                _SetTypelibRegistryIso(typelibKey, iso);
            }
        }

        /// <summary>
        /// The whole GUID subtree gets the isolation when any key inside it qualifies, not just the
        /// matching key.
        /// </summary>
        private static void _SetTypelibRegistryIso(VirtualKeyNode typelib, VirtualNodeIsolation iso)
        {
            // Each key is a GUID "{...}"
            foreach (VirtualKeyNode guidKey in typelib.Containers)
            {
                if (_SearchTypelibKeyTree(guidKey))
                {
                    _IsolateRecurse(guidKey, iso);
                }
            }
        }

        /// <summary>
        /// Depth-first search that stops at the first hit and checks only default (unnamed) values.
        /// For example, a default value of "C:\Program Files\Microsoft Office\OFFICE14\EXCEL.EXE"
        /// anywhere below the GUID key returns true.
        /// </summary>
        private static bool _SearchTypelibKeyTree(VirtualKeyNode key)
        {
            // Check if the default value contains an Office path
            var valueNode = key.GetValue(string.Empty);
            if (valueNode != null
                && !string.IsNullOrEmpty(valueNode.ValueText)
                && _IsOfficePath(valueNode.ValueText))
            {
                return true;
            }

            // Search keys recursively
            foreach (VirtualKeyNode child in key.Containers)
            {
                if (_SearchTypelibKeyTree(child))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Tolerates null: sets isolation on the node and recurses into every container below it.
        /// </summary>
        private static void _IsolateRecurse(VirtualContainerNode node, VirtualNodeIsolation isolation)
        {
            if (node == null)
            {
                return;
            }
            node.Isolation = isolation;

            foreach (var child in node.Containers)
            {
                _IsolateRecurse(child, isolation);
            }
        }
    }
}
