/*
 * Detects a configuration whose startup files include one specific oexplore.exe path and adjusts
 * it after a snapshot. DoProcessing fully isolates the program folders under both program-file
 * roots in the default layer and clears the common documents folder. It turns on child-process VM
 * spawning except for two named executables, and adds a conditional layer that hides a system DLL.
 * It returns null rather than a page.
 */
using System;
using System.Windows.Forms;
using PelvaZa.Config;

namespace TelvoVex.UI.Wizard.Snapshot
{
    public static class JDEdwards
    {
        public static bool CheckFor(Configuration config)
        {
            foreach (var entry in config.StartupFiles)
            {
                // The full path must match exactly, ignoring case, so the same executable under
                // any other folder is not detected.
                if (entry.FullPath.Equals(@"@PROGRAMFILESX86@\JDEdwards\B7\system\Bin32\oexplore.exe", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        public static WizardPageControl DoProcessing(PostSnapConfigWizard wizard)
        {
            var config = wizard.App.Config;

            // isolate runtime
            var filesystem = config.Layers.DefaultLayer.Filesystem;
            var dir = filesystem.GetDir(@"@PROGRAMFILES@\JDEdwards");
            if (dir != null)
            {
                _IsolateRecurse(dir, VirtualNodeIsolation.Full);
            }
            dir = filesystem.GetDir(@"@PROGRAMFILESX86@\JDEdwards");
            if (dir != null)
            {
                _IsolateRecurse(dir, VirtualNodeIsolation.Full);
            }

            dir = filesystem.GetDir(@"@DOCUMENTSCOMMON@", false);
            if (dir != null)
            {
                dir.Clear();
            }

            config.VirtualMachine.ChildProcessVirtualization.SpawnVm = true;
            config.VirtualMachine.ChildProcessVirtualization.AddException("acrord32.exe");
            config.VirtualMachine.ChildProcessVirtualization.AddException("rdrcef.exe");

            Layer layer = new Layer(config);
            config.Layers.Add(layer);
            layer.Name = "hide-icuuc.dll";
            // The layer applies under a DoesNotExist condition on this file, and inside that layer
            // the same path is marked Hide.
            layer.Condition = new LayerFileCondition(LayerCondition.Operator.DoesNotExist, @"@SYSWOW64@\icuuc.dll");
            layer.Filesystem.GetFile(@"@SYSWOW64@\icuuc.dll", true).Isolation = VirtualNodeIsolation.Hide;

            return null;
        }

        /// <summary>
        /// Sets the isolation on this folder and on every subfolder by recursing through Containers
        /// only, so file nodes keep their own isolation.
        /// </summary>
        private static void _IsolateRecurse(VirtualContainerNode node, VirtualNodeIsolation isolation)
        {
            node.Isolation = isolation;
            foreach (VirtualContainerNode subNode in node.Containers)
            {
                _IsolateRecurse(subNode, isolation);
            }
        }
    }
}
