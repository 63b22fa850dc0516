/*
 * Applies when one fixed oexplore.exe path is a startup file, then adjusts the configuration
 * without showing a page. Both program-files copies of the directory tree get Merge isolation and
 * the common documents directory is emptied. Child processes spawn in the virtual machine except
 * for two named executables. An added conditional layer hides one system DLL.
 */
using System;
using TelvoVex.CaptureSuccess.Controls;
using PelvaZa.Config;

namespace TelvoVex.CaptureSuccess.Transforms
{
    public class JDEdwardsTransform : ITransform
    {
        public bool IsNeededForConfig(Configuration config)
        {
            foreach (var startupFile in config.StartupFiles)
            {
                if (startupFile.FullPath.Equals(@"@PROGRAMFILESX86@\JDEdwards\B7\system\Bin32\oexplore.exe", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        public void DoTransform(Configuration config, out Page page)
        {
            page = null;
            var filesystem = config.Layers.DefaultLayer.Filesystem;

            var dir = filesystem.GetDir(@"@PROGRAMFILES@\JDEdwards");
            if (dir != null)
            {
                _IsolateRecurse(dir, VirtualNodeIsolation.Merge);
            }

            dir = filesystem.GetDir(@"@PROGRAMFILESX86@\JDEdwards");
            if (dir != null)
            {
                _IsolateRecurse(dir, VirtualNodeIsolation.Merge);
            }

            dir = filesystem.GetDir(@"@DOCUMENTSCOMMON@");
            if (dir != null)
            {
                dir.Clear();
            }

            config.VirtualMachine.ChildProcessVirtualization.SpawnVm = true;
            config.VirtualMachine.ChildProcessVirtualization.AddException("acrord32.exe");
            config.VirtualMachine.ChildProcessVirtualization.AddException("rdrcef.exe");

            // The extra layer carries a DoesNotExist condition on the same path whose file entry
            // it creates and marks Hide.
            var compatLayer = new Layer(config);
            config.Layers.Add(compatLayer);
            compatLayer.Name = "hide-icuuc.dll";
            compatLayer.Condition = new LayerFileCondition(LayerCondition.Operator.DoesNotExist, @"@SYSWOW64@\icuuc.dll");
            var icuucFile = compatLayer.Filesystem.GetFile(@"@SYSWOW64@\icuuc.dll", true);
            icuucFile.Isolation = VirtualNodeIsolation.Hide;
        }

        /// <summary>
        /// Sets isolation on the node and every nested container, but not on files. The node must
        /// not be null, which is why each caller checks the GetDir result first.
        /// </summary>
        private static void _IsolateRecurse(VirtualContainerNode node, VirtualNodeIsolation isolation)
        {
            node.Isolation = isolation;
            foreach (var child in node.Containers)
            {
                _IsolateRecurse(child, isolation);
            }
        }
    }
}
