/*
 * Rewrites the virtual registry of a configuration so 32-bit content keeps working when the
 * package is treated as 64-bit or any-CPU. X86ToX64 relocates each eligible layer's HKLM\SOFTWARE
 * tree under Wow6432Node. It then uses the static path lists to pull shared keys back to the
 * native tree and to push class registrations into the Classes\Wow6432Node branches of HKLM and
 * HKCU. DoAnyCpuDuplication instead copies native keys into their Wow6432Node counterparts,
 * rewriting file-path symbols in string values through _WowitizeValueNode. Both skip layers whose
 * condition contains an OS architecture condition, as decided by IsMachineRuntimeCondition, and
 * the lists are filled once in the static constructor and only read afterwards.
 */
using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using Braretro.Common.Utility;

namespace Braretro.Common.Config
{
    /// <summary>
    /// Performes changes to the configuration so that the application continues working after converting it to another architecture.
    /// </summary>
    public class ArchitectureConverter
    {
        /// <summary>
        /// Paths relative to HKLM\SOFTWARE that X86ToX64 moves from Wow6432Node back to the native
        /// SOFTWARE tree after relocating it; a key already at the native path is replaced.
        /// </summary>
        static List<string> s_listLMSoftwareMoveBackPaths;
        /// <summary>
        /// Paths under HKLM\SOFTWARE\Classes that X86ToX64 moves into Classes\Wow6432Node; HKCU
        /// uses its own list with the same entries.
        /// </summary>
        static List<string> s_listLMClassesMovePaths;
        static List<string> s_listCUClassesMovePaths;

        static ArchitectureConverter()
        {
            s_listLMSoftwareMoveBackPaths = new List<string>();
            s_listLMClassesMovePaths = new List<string>();
            s_listCUClassesMovePaths = new List<string>();            

            // Entries are relative to the relocated SOFTWARE key, so "Classes" brings the whole
            // class tree back to the native side before X86ToX64 looks up Classes for its
            // class-path step.
            s_listLMSoftwareMoveBackPaths.Add("Classes");
            s_listLMSoftwareMoveBackPaths.Add(@"Microsoft\COM3");
            s_listLMSoftwareMoveBackPaths.Add(@"Microsoft\Cryptography\Calais\Current");
            s_listLMSoftwareMoveBackPaths.Add(@"Microsoft\Cryptography\Calais\Readers");
            s_listLMSoftwareMoveBackPaths.Add(@"Microsoft\Cryptography\Services");
            s_listLMSoftwareMoveBackPaths.Add(@"Microsoft\CTF\SystemShared");
            s_listLMSoftwareMoveBackPaths.Add(@"Microsoft\CTF\TIP");
            s_listLMSoftwareMoveBackPaths.Add(@"Microsoft\DFS");
            s_listLMSoftwareMoveBackPaths.Add(@"Microsoft\Driver Signing");
            s_listLMSoftwareMoveBackPaths.Add(@"Microsoft\EnterpriseCertificates");
            s_listLMSoftwareMoveBackPaths.Add(@"Microsoft\EventSystem");
            s_listLMSoftwareMoveBackPaths.Add(@"Microsoft\MSMQ");
            s_listLMSoftwareMoveBackPaths.Add(@"Microsoft\Non-Driver Signing");
            s_listLMSoftwareMoveBackPaths.Add(@"Microsoft\OLE");
            s_listLMSoftwareMoveBackPaths.Add(@"Microsoft\RAS");
            s_listLMSoftwareMoveBackPaths.Add(@"Microsoft\RPC");
            s_listLMSoftwareMoveBackPaths.Add(@"Microsoft\SOFTWARE\Microsoft\Shared Tools\MSInfo");
            s_listLMSoftwareMoveBackPaths.Add(@"Microsoft\SystemCertificates");
            s_listLMSoftwareMoveBackPaths.Add(@"Microsoft\TermServLicensing");
            s_listLMSoftwareMoveBackPaths.Add(@"Microsoft\Transaction Server");
            s_listLMSoftwareMoveBackPaths.Add(@"Microsoft\Windows\CurrentVersion\Control Panel\Cursors\Schemes");
            s_listLMSoftwareMoveBackPaths.Add(@"Microsoft\Windows\CurrentVersion\Group Policy");
            s_listLMSoftwareMoveBackPaths.Add(@"Microsoft\Windows\CurrentVersion\Policies");
            s_listLMSoftwareMoveBackPaths.Add(@"Microsoft\Windows\CurrentVersion\Setup");
            s_listLMSoftwareMoveBackPaths.Add(@"Microsoft\Windows\CurrentVersion\Telephony\Locations");
            s_listLMSoftwareMoveBackPaths.Add(@"Microsoft\Windows NT\CurrentVersion\FontDpi");
            s_listLMSoftwareMoveBackPaths.Add(@"Microsoft\Windows NT\CurrentVersion\FontMapper");
            s_listLMSoftwareMoveBackPaths.Add(@"Microsoft\Windows NT\CurrentVersion\Fonts");
            s_listLMSoftwareMoveBackPaths.Add(@"Microsoft\Windows NT\CurrentVersion\FontSubstitutes");
            s_listLMSoftwareMoveBackPaths.Add(@"Microsoft\Windows NT\CurrentVersion\NetworkCards");
            s_listLMSoftwareMoveBackPaths.Add(@"Microsoft\Windows NT\CurrentVersion\Perflib");
            s_listLMSoftwareMoveBackPaths.Add(@"Microsoft\Windows NT\CurrentVersion\Ports");
            s_listLMSoftwareMoveBackPaths.Add(@"Microsoft\Windows NT\CurrentVersion\Print");
            s_listLMSoftwareMoveBackPaths.Add(@"Microsoft\Windows NT\CurrentVersion\ProfileList");
            s_listLMSoftwareMoveBackPaths.Add(@"Microsoft\Windows NT\CurrentVersion\Time Zones");
            s_listLMSoftwareMoveBackPaths.Add(@"Policies");
            s_listLMSoftwareMoveBackPaths.Add(@"RegisteredApplications");

            s_listLMClassesMovePaths.Add(@"CLSID");
            s_listLMClassesMovePaths.Add(@"DirectShow");
            s_listLMClassesMovePaths.Add(@"Interface");
            s_listLMClassesMovePaths.Add(@"Media Type");
            s_listLMClassesMovePaths.Add(@"MediaFoundation");

            s_listCUClassesMovePaths.Add(@"CLSID");
            s_listCUClassesMovePaths.Add(@"DirectShow");
            s_listCUClassesMovePaths.Add(@"Interface");
            s_listCUClassesMovePaths.Add(@"Media Type");
            s_listCUClassesMovePaths.Add(@"MediaFoundation");
        }

        /// <summary>
        /// Gets the TargetArchitecture of the system architecture currently running.
        /// </summary>
        public static TargetArchitecture CurrentArchitecture
        {
            // Anything other than a 64-bit process maps to x86; AnyCpu is never returned.
            get { return Braretro.Common.Utility.Util.IsRunning64Bit == false ? TargetArchitecture.x86 : TargetArchitecture.x64; }
        }

        /// <summary>
        /// Changes the specified x86 specific configuration into its x64 equivalent. 
        /// Does not change the TargetArchitectue in the config or any other settings.
        /// </summary>
        /// <param name="config">The config to convert.</param>
        public static void X86ToX64(Configuration config)
        {
            // Only x86-targeted configs are converted, and the target itself stays x86; on a
            // second call the Wow6432Node check below keeps the SOFTWARE tree from being relocated
            // again.
            if (config.VirtualMachine.TargetArchitecture != TargetArchitecture.x86)
                return;

            foreach (Layer layer in config.Layers)
            {
                // Layers whose condition contains an OS architecture condition are left as they
                // are.
                if (IsMachineRuntimeCondition(layer.Condition) == false)
                {
                    // Passing false looks the key up without creating it, so layers with no
                    // HKLM\SOFTWARE content skip the machine part.
                    VirtualKeyNode localMachineNode = layer.Registry.GetKey(@"@HKLM@\SOFTWARE", false);

                    if (localMachineNode != null)
                    {
                        VirtualKeyNode wow64Node = layer.Registry.GetKey(@"@HKLM@\SOFTWARE\Wow6432Node", false);

                        // Relocation happens only when no Wow6432Node exists yet; a layer that
                        // already has one keeps its SOFTWARE layout and goes straight to the
                        // Classes step.
                        if (wow64Node == null)
                        {
                            // The existing SOFTWARE node is detached, renamed and hung under a
                            // freshly created SOFTWARE key, so all of its content now sits at
                            // SOFTWARE\Wow6432Node without copying any values.
                            wow64Node = localMachineNode;
                            wow64Node.RemoveSelf();
                            wow64Node.Name = "Wow6432Node";
                            localMachineNode = layer.Registry.GetKey(@"@HKLM@\SOFTWARE", true);
                            wow64Node.Parent = localMachineNode;

                            // Installer data is copied from the relocated tree back to the native
                            // Installer path, leaving it in both places, with no symbol rewriting.
                            _DuplicateKeys(
                                layer.Registry.LocalMachine,
                                @"Software\Microsoft\Windows\CurrentVersion\Installer",
                                @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Installer",
                                false);

                            // Each listed subtree that existed under the old SOFTWARE is moved
                            // back to the same path under the new native SOFTWARE.
                            foreach (string path in s_listLMSoftwareMoveBackPaths)
                            {
                                _MoveBack(path, wow64Node, localMachineNode);
                            }
                        }

                        // This is the native Classes key, which the move-back of "Classes" put in
                        // place when relocation ran.
                        VirtualKeyNode softwareNode = localMachineNode.GetKey(@"Classes", false);

                        if (softwareNode != null)
                        {
                            // Passing true creates Classes\Wow6432Node when it is missing, even if
                            // no listed path ends up moved into it.
                            VirtualKeyNode wowNodeSoftware = softwareNode.GetKey(@"Wow6432Node", true);

                            foreach (string path in s_listLMClassesMovePaths)
                            {
                                // For each class path: if Wow6432Node already holds it, the native
                                // key is detached and emptied so the Wow6432Node copy wins;
                                // otherwise the native key, when present, is moved under
                                // Wow6432Node.
                                VirtualKeyNode nodeWowNode = wowNodeSoftware.GetKey(path, false);
                                if (nodeWowNode != null)
                                {
                                    VirtualKeyNode node = softwareNode.GetKey(path, false);
                                    if (node != null)
                                    {
                                        node.RemoveSelf();
                                        node.Clear();
                                    }
                                }
                                else
                                {
                                    _Move(wowNodeSoftware, softwareNode.GetKey(path, false));
                                }
                            }
                        }
                    }

                    // The same class handling repeats for HKCU\Software\Classes, which the HKLM
                    // relocation never touches and which runs whether or not the layer has HKLM
                    // content.
                    VirtualKeyNode cuNode1 = layer.Registry.CurrentUser.GetKey(@"Software\Classes", false);

                    if (cuNode1 != null)
                    {
                        VirtualKeyNode wowSoftware = cuNode1.GetKey(@"Wow6432Node", true);

                        foreach (string path in s_listCUClassesMovePaths)
                        {
                            VirtualKeyNode nodeWowNode = wowSoftware.GetKey(path, false);
                            if (nodeWowNode != null)
                            {
                                VirtualKeyNode node = cuNode1.GetKey(path, false);
                                if (node != null)
                                {
                                    node.RemoveSelf();
                                    node.Clear();
                                }
                            }
                            else
                            {
                                _Move(wowSoftware, cuNode1.GetKey(path, false));
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Duplicate machine architecture specific registry keys and paths. 
        /// This allows an any cpu package to contain two architecture specifc copies of the registry.
        /// Performes no actions if the specified configuration does not have an AnyCpu architecture.
        /// </summary>
        public static void DoAnyCpuDuplication(Configuration config)
        {
            // Configs with any other target return untouched.
            if (config.VirtualMachine.TargetArchitecture != TargetArchitecture.AnyCpu)
                return;

            foreach (Layer layer in config.Layers)
            {
                if (IsMachineRuntimeCondition(layer.Condition) == false)
                {
                    // The destination argument comes first here: the native SOFTWARE subtree is
                    // copied into SOFTWARE\Wow6432Node with values rewritten by
                    // _WowitizeValueNode, and the native keys stay in place.
                    _DuplicateKeys(
                        layer.Registry.LocalMachine,
                        @"Software\Wow6432Node",
                        @"Software",
                        true);

                    // The five HKCU class subtrees are copied one by one from Software\Classes
                    // into Software\Wow6432Node\Classes with the same value rewriting.
                    _DuplicateKeys(
                        layer.Registry.CurrentUser,
                        @"Software\Wow6432Node\Classes\CLSID",
                        @"Software\Classes\CLSID", 
                        true);

                    _DuplicateKeys(
                        layer.Registry.CurrentUser,
                        @"Software\Wow6432Node\Classes\DirectShow",
                        @"Software\Classes\DirectShow",
                        true);

                    _DuplicateKeys(
                        layer.Registry.CurrentUser,
                        @"Software\Wow6432Node\Classes\Interface",
                        @"Software\Classes\Interface", 
                        true);

                    _DuplicateKeys(
                        layer.Registry.CurrentUser,
                        @"Software\Wow6432Node\Classes\Media Type",
                        @"Software\Classes\Media Type", 
                        true);

                    _DuplicateKeys(
                        layer.Registry.CurrentUser,
                        @"Software\Wow6432Node\Classes\MediaFoundation",
                        @"Software\Classes\MediaFoundation",
                        true);
                }
            }
        }

        /// <summary>
        /// Determines whether the specified layer is a machine specific layer.
        /// A machine specific layer can either be an OS architecture runtime condition or
        /// a logical Boolean operation containing an OS architecture runtime condition.
        /// </summary>
        /// <returns>Returns a value indicating if the specified layer is a machine specific layer.</returns>
        public static bool IsMachineRuntimeCondition(LayerCondition condition)
        {
            // A missing condition means an unconditioned layer, which is not machine-specific.
            if (condition == null)
                return false;

            if (condition is LayerOSArchitectureCondition)
                return true;

            // Boolean conditions are searched recursively at any depth, and one OS architecture
            // condition anywhere is enough whatever the operator; for example, an AND of an OS
            // architecture condition and another condition counts. Every other condition type
            // yields false.
            if (condition is LayerBoolCondition)
            {
                foreach (LayerCondition lc in (condition as LayerBoolCondition).Conditions)
                {
                    if (ArchitectureConverter.IsMachineRuntimeCondition(lc))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Copies the children of sSourcePath into sDestinationPath, both relative to node, with
        /// the destination listed first. When the source is missing nothing happens and the
        /// destination is not created. When wowitizeValues is true, the action handed to
        /// DeepCopyChildren is _WowitizeValueNode; otherwise it is null.
        /// </summary>
        private static void _DuplicateKeys(
            VirtualKeyNode node,
            string sDestinationPath,
            string sSourcePath,
            bool wowitizeValues = false)
        {
            VirtualKeyNode srcNode = node.GetKey(sSourcePath, false);
            if (srcNode != null)
            {
                var destNode = node.GetKey(sDestinationPath, true);

                Action<VirtualNode> action = null;
                if (wowitizeValues)
                    action = new Action<VirtualNode>(_WowitizeValueNode);

                VirtualNode.DeepCopyChildren(destNode, srcNode, action);
            }
        }

        private static void _WowitizeValueNode(VirtualNode node)
        {
            // The cast has no type check, so this relies on receiving only value nodes. Only the
            // first non-null of the string, expand-string and string-array forms is rewritten, and
            // its path tuples are written back with the new offsets.
            VirtualValueNode valueNode = (VirtualValueNode)node;
            if (valueNode.StringValue != null)
            {
                int[] aPathInfoTuples = valueNode.PathInformationTuples;
                valueNode.StringValue = _WowitizeFileSymbols(valueNode.StringValue, ref aPathInfoTuples);
                valueNode.PathInformationTuples = aPathInfoTuples;
            }
            else if (valueNode.ExpandStringValue != null)
            {
                int[] aPathInfoTuples = valueNode.PathInformationTuples;
                valueNode.ExpandStringValue = _WowitizeFileSymbols(valueNode.ExpandStringValue, ref aPathInfoTuples);
                valueNode.PathInformationTuples = aPathInfoTuples;
            }
            else if (valueNode.StringArrayValue != null)
            {
                var items = valueNode.StringArrayValue;
                int[][] aTuples = valueNode.PathInformationTuplesArray;

                // Tuple arrays are matched to items by index; items beyond the end of a shorter or
                // missing tuple array get null tuples, so _WowitizeFileSymbols sends them to
                // PathReplacer.
                for (int i = 0; i < items.Length; ++i)
                {
                    int[] aPathInfoTuples = null;
                    if (aTuples != null && aTuples.Length > i)
                        aPathInfoTuples = aTuples[i];

                    items[i] = _WowitizeFileSymbols(items[i], ref aPathInfoTuples);

                    if (aTuples != null && aTuples.Length > i)
                        aTuples[i] = aPathInfoTuples;
                }

                valueNode.StringArrayValue = items;
                valueNode.PathInformationTuplesArray = aTuples;
            }
        }

        /// <summary>
        /// Null or empty values come back unchanged. With tuples, symbols are replaced only at the
        /// offsets the tuples record; without tuples, the whole string goes to
        /// PathReplacer.WowitizeFileSymbols.
        /// </summary>
        private static string _WowitizeFileSymbols(string sValue, ref int[] aPathInfoTuples)
        {
            if (!string.IsNullOrEmpty(sValue))
            {
                if (aPathInfoTuples != null && aPathInfoTuples.Length > 0)
                {
                    // Tuples are read as triples, and the bound Length - 2 skips a trailing
                    // partial triple; for example, Length 7 visits i = 0 and 3 only. All three
                    // symbol swaps are tried at each triple's offset, but at most one can match
                    // there, since no old symbol matches at a position where another old symbol or
                    // a replacement starts.
                    for (int i = 0; i < aPathInfoTuples.Length - 2; i += 3)
                    {
                        sValue = _ReplaceSymbols(sValue, ref aPathInfoTuples, i, @"@PROGRAMFILES@", @"@PROGRAMFILESX86@");
                        sValue = _ReplaceSymbols(sValue, ref aPathInfoTuples, i, @"@PROGRAMFILESCOMMON@", @"@PROGRAMFILESCOMMONX86@");
                        sValue = _ReplaceSymbols(sValue, ref aPathInfoTuples, i, @"@SYSTEM@", @"@SYSWOW64@");
                    }
                }
                else
                {
                    sValue = PathReplacer.WowitizeFileSymbols(sValue);
                }
            }

            return sValue;
        }

        private static string _ReplaceSymbols(string sValue, ref int[] aPathInfoTuples, int i, string sOldSymbol, string sNewSymbol)
        {
            // Replaces only when the old symbol fits in the string at the offset in slot i + 1 and
            // matches there exactly, so a tuple pointing elsewhere leaves the value alone.
            if (sValue != null && sValue.Length >= (aPathInfoTuples[i + 1] + sOldSymbol.Length) &&
                sValue.Substring(aPathInfoTuples[i + 1], sOldSymbol.Length) == sOldSymbol)
            {
                sValue = sValue.Remove(aPathInfoTuples[i + 1], sOldSymbol.Length).Insert(aPathInfoTuples[i + 1], sNewSymbol);

                // The length change is added to this triple's third slot and to the offset slot of
                // every later triple, keeping them aligned with the edited string. Example:
                // @PROGRAMFILES@ (14 chars) becomes @PROGRAMFILESX86@ (17), so the third slot
                // grows by 3 and a later triple at offset 30 moves to 33.
                int iOffset = sNewSymbol.Length - sOldSymbol.Length;
                aPathInfoTuples[i + 2] += iOffset;

                for (int t = i + 3; t < aPathInfoTuples.Length - 2; t += 3)
                {
                    aPathInfoTuples[t + 1] += iOffset;
                }
            }

            return sValue;
        }

        /// <summary>
        /// Moves the subtree at sNodePath from oldRootNode to the same path under newRootNode.
        /// GetKey with true builds any missing parents, and the node at the target path is then
        /// detached so oldNode takes its place, dropping whatever was already there. Example:
        /// Microsoft\COM3 ends up as a child of the native Microsoft key.
        /// </summary>
        private static void _MoveBack(string sNodePath, VirtualKeyNode oldRootNode, VirtualKeyNode newRootNode)
        {
            VirtualKeyNode oldNode = oldRootNode.GetKey(sNodePath, false);
            if (oldNode != null)
            {
                VirtualKeyNode newNode = newRootNode.GetKey(sNodePath, true);
                VirtualKeyNode parentNode = newNode.Parent;
                newNode.RemoveSelf();
                oldNode.Parent = parentNode;
            }
        }

        /// <summary>
        /// A null node is ignored, which covers class paths that are absent from the source tree.
        /// </summary>
        private static void _Move(VirtualKeyNode newParentNode, VirtualKeyNode node)
        {
            if (node != null)
                node.Parent = newParentNode;
        }
    }
}
