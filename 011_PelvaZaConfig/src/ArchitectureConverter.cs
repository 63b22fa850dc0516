using System;
using System.Collections.Generic;
using Braretro.Common.Utility;

namespace PelvaZa.Config
{
    /// <summary>
    ///   Provides a conversion between architectures, enabling, for example: x86 to x64, x64 to x86 and isolation of both configuration to Any Archetecture enviroment.
    /// </summary>
    public class ArchitectureConverter
    {
        /// <summary>
        /// Paths relative to HKLM\SOFTWARE that go back to the 64-bit SOFTWARE key after the x86
        /// SOFTWARE tree has been moved under Wow6432Node.
        /// </summary>
        private static List<string> s_listLMSoftwareMoveBackPaths;

        /// <summary>
        /// Subkeys of HKLM\SOFTWARE\Classes that are moved into Classes\Wow6432Node during the
        /// x86-to-x64 conversion.
        /// </summary>
        private static List<string> s_listLMClassesMovePaths;

        /// <summary>
        /// The same names for HKCU\Software\Classes. DoAnyCpuDuplication repeats these five names
        /// literally, so a change here needs the same change there.
        /// </summary>
        private static List<string> s_listCUClassesMovePaths;

        static ArchitectureConverter()
        {
            s_listLMSoftwareMoveBackPaths = new List<string>();
            s_listLMClassesMovePaths = new List<string>();
            s_listCUClassesMovePaths = new List<string>();

            // keys that stay at their place - base on "x64 Registry Mapping on Windows 7" (http://msdn.microsoft.com/en-us/library/windows/desktop/cc836741.aspx)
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
            s_listLMSoftwareMoveBackPaths.Add("Policies");
            s_listLMSoftwareMoveBackPaths.Add("RegisteredApplications");

            // keys that move from 64 bit view of "Software\Classes" to the 32 bit view at "Software\Wow6432Node\Classes". From "x64 Registry Mapping on Windows 7" (http://msdn.microsoft.com/en-us/library/windows/desktop/cc836741.aspx):
            //  CLSID                    Move View from 64-bit to 32-bit
            s_listLMClassesMovePaths.Add("CLSID");
            //  DirectShow               Move View from 64-bit to 32-bit
            s_listLMClassesMovePaths.Add("DirectShow");
            //  Interface                Move View from 64-bit to 32-bit
            s_listLMClassesMovePaths.Add("Interface");
            //  Media Type               Move View from 64-bit to 32-bit
            s_listLMClassesMovePaths.Add("Media Type");
            //  MediaFoundation          Move View from 64-bit to 32-bit
            s_listLMClassesMovePaths.Add("MediaFoundation");

            // keys that move from 64 bit view of "Software\Classes" to 32 bit view. From "x64 Registry Mapping on Windows 7" (http://msdn.microsoft.com/en-us/library/windows/desktop/cc836741.aspx):
            //  CLSID                    Move View from 64-bit to 32-bit
            s_listCUClassesMovePaths.Add("CLSID");
            //  DirectShow               Move View from 64-bit to 32-bit
            s_listCUClassesMovePaths.Add("DirectShow");
            //  Interface                Move View from 64-bit to 32-bit
            s_listCUClassesMovePaths.Add("Interface");
            //  Media Type               Move View from 64-bit to 32-bit
            s_listCUClassesMovePaths.Add("Media Type");
            //  MediaFoundation          Move View from 64-bit to 32-bit
            s_listCUClassesMovePaths.Add("MediaFoundation");
        }

        /// <summary>
        ///   Gets the archecutre of the machine.
        /// </summary>
        public static TargetArchitecture CurrentArchitecture
        {
            get
            {
                // ARM64 is decided from the OS architecture first; every other machine falls
                // through to the x64/x86 choice below.
                switch (System.Runtime.InteropServices.RuntimeInformation.OSArchitecture)
                {
                    case System.Runtime.InteropServices.Architecture.Arm64:
                        return TargetArchitecture.Arm64;
                    default:
                        break;
                }
                
                return Util.IsRunning64Bit
                    ? TargetArchitecture.x64
                    : TargetArchitecture.x86;
            }
        }

        /// <summary>
        ///   Converts the specified configuration from x86 architecture to x64 architecture.
        /// </summary>
        /// <param name = "config">The config.</param>
        public static void X86ToX64(Configuration config)
        {
            // Only configurations targeting x86 are converted; any other target leaves the
            // configuration untouched.
            if (config.VirtualMachine.TargetArchitecture != TargetArchitecture.x86)
            {
                return;
            }

            foreach (var layer in config.Layers)
            {
                // Layers whose condition tree holds an OS-architecture test anywhere are left as
                // they are.
                if (IsMachineRuntimeCondition(layer.Condition))
                {
                    continue;
                }

                // Hide x86@HKLM@\SOFTWARE key and put a x64@HKLM@\SOFTWARE\Wow6432Node key instead. Move back to their original locations the keys listed in s_listLMSoftwareMoveBackPaths.
                var keySoftwareX86 = layer.Registry.GetKey(@"@HKLM@\SOFTWARE");
                if (keySoftwareX86 != null)
                {
                    // When Wow6432Node already exists, the SOFTWARE tree is not moved, and only
                    // the Classes step below runs against the existing SOFTWARE key.
                    if (layer.Registry.GetKey(@"@HKLM@\SOFTWARE\Wow6432Node") == null)
                    {
                        // The whole x86 SOFTWARE key is detached and reattached as Wow6432Node
                        // under a newly created SOFTWARE key. From here on, keySoftwareX86 refers
                        // to that new key. For example, @HKLM@\SOFTWARE\Vendor\App ends up at
                        // @HKLM@\SOFTWARE\Wow6432Node\Vendor\App.
                        keySoftwareX86.RemoveSelf();

                        var keySoftwareX64 = keySoftwareX86;
                        keySoftwareX64.Name = "Wow6432Node";
                        keySoftwareX64.Parent = keySoftwareX86 = layer.Registry.GetKey(@"@HKLM@\SOFTWARE", true);

                        // according to http://msdn.microsoft.com/en-us/library/windows/desktop/cc836741.aspx Installer should not be moved, so for now move back and duplicate it
                        _DuplicateKeys(layer.Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Installer", @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Installer");

                        // move back those keys that should not move
                        foreach (var sMovePath in s_listLMSoftwareMoveBackPaths)
                        {
                            // Each listed path that exists under Wow6432Node is returned with its
                            // subtree. For example, SOFTWARE\Wow6432Node\Microsoft\OLE goes back
                            // to SOFTWARE\Microsoft\OLE.
                            _MoveBack(sMovePath, keySoftwareX64, keySoftwareX86);
                        }
                    }

                    // Move all keys from x86@HKLM@\SOFTWARE\Classes to x64@HKLM@\SOFTWARE\Wow6432Node\Classes
                    var keyClassesX86 = keySoftwareX86.GetKey("Classes");
                    // "Classes" is itself on the move-back list, so after a move this is the
                    // returned Classes key under the 64-bit SOFTWARE key.
                    if (keyClassesX86 != null)
                    {
                        var keyClassesWow6432Node = keyClassesX86.GetKey("Wow6432Node", true);
                        foreach (var sMovePath in s_listLMClassesMovePaths)
                        {
                            // An entry already present under Wow6432Node wins: the top-level one
                            // is detached and emptied, not merged. Otherwise the top-level key is
                            // reparented under Wow6432Node, and _Move ignores one that is missing.
                            var keyPath = keyClassesWow6432Node.GetKey(sMovePath);
                            if (keyPath != null)
                            {
                                var oldClasses = keyClassesX86.GetKey(sMovePath);
                                if (oldClasses != null)
                                {
                                    oldClasses.RemoveSelf();
                                    oldClasses.Clear();
                                }
                            }
                            else
                            {
                                _Move(keyClassesWow6432Node, keyClassesX86.GetKey(sMovePath));
                            }
                        }
                    }
                }

                // HKCU Classes follow the same rule for every unconditioned layer, even when the
                // layer has no HKLM SOFTWARE key.
                var hkcu = layer.Registry.CurrentUser.GetKey(@"Software\Classes");
                if (hkcu != null)
                {
                    // Move all keys from s_listCUClassesMovePaths
                    var keyClassesWow6432Node = hkcu.GetKey("Wow6432Node", true);
                    foreach (var sMovePath in s_listCUClassesMovePaths)
                    {
                        var keyPath = keyClassesWow6432Node.GetKey(sMovePath);
                        if (keyPath != null)
                        {
                            var old = hkcu.GetKey(sMovePath);
                            if (old != null)
                            {
                                old.RemoveSelf();
                                old.Clear();
                            }
                        }
                        else
                        {
                            _Move(keyClassesWow6432Node, hkcu.GetKey(sMovePath));
                        }
                    }
                }
            }
        }

        /// <summary>
        ///   Duplicates the x86 keys and files to x64.
        /// </summary>
        /// <param name = "config">The config.</param>
        public static void DoAnyCpuDuplication(Configuration config)
        {
            // Only AnyCpu configurations get the 32-bit copies; any other target returns
            // unchanged.
            if (config.VirtualMachine.TargetArchitecture != TargetArchitecture.AnyCpu)
            {
                return;
            }

            foreach (var layer in config.Layers)
            {
                if (IsMachineRuntimeCondition(layer.Condition))
                {
                    continue;
                }

                // The destination comes first, then the source. The 64-bit Software children are
                // copied into Software\Wow6432Node, with file symbols in string values rewritten,
                // for example @PROGRAMFILES@ to @PROGRAMFILESX86@.
                _DuplicateKeys(layer.Registry.LocalMachine, @"Software\Wow6432Node", @"Software", true);
                _DuplicateKeys(layer.Registry.CurrentUser, @"Software\Wow6432Node\Classes\CLSID", @"Software\Classes\CLSID", true);
                _DuplicateKeys(layer.Registry.CurrentUser, @"Software\Wow6432Node\Classes\DirectShow", @"Software\Classes\DirectShow", true);
                _DuplicateKeys(layer.Registry.CurrentUser, @"Software\Wow6432Node\Classes\Interface", @"Software\Classes\Interface", true);
                _DuplicateKeys(layer.Registry.CurrentUser, @"Software\Wow6432Node\Classes\Media Type", @"Software\Classes\Media Type", true);
                _DuplicateKeys(layer.Registry.CurrentUser, @"Software\Wow6432Node\Classes\MediaFoundation", @"Software\Classes\MediaFoundation", true);
            }
        }

        /// <summary>
        ///   Determines whether the specified condition is a machine runtime condition.
        /// We remove such conditions when converting from x86 to x64 or when creating the any cpu config.
        /// When converting from x86 to x64 all of the x86 registry is moved to x64, therefore all conditions 
        /// relating to the new x86 architecture are no longer relevant.
        /// When creating the any cpu config, we create machine runtime conditions for x86 and x64 ourselves.
        /// </summary>
        /// <param name = "condition">The condition.</param>
        /// <returns>Returns true if a machine runtime condition is found within the condition specified.</returns>
        public static bool IsMachineRuntimeCondition(LayerCondition condition)
        {
            // A layer with no condition is unconditioned, so it never counts as
            // architecture-specific.
            if (condition == null)
            {
                return false;
            }

            if (condition is LayerOSArchitectureCondition)
            {
                return true;
            }

            var boolCondition = condition as LayerBoolCondition;
            if (boolCondition != null)
            {
                // The whole tree is searched regardless of operator, so an OS-architecture test
                // nested at any depth, even under OR, counts.
                foreach (var subCondition in boolCondition.Conditions)
                {
                    if (IsMachineRuntimeCondition(subCondition))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Nothing happens when the source key is missing; the destination is created on demand.
        /// With wowitizeValues set, every copied node goes through _WowitizeValueNode.
        /// </summary>
        private static void _DuplicateKeys(VirtualKeyNode node, string sDestinationPath, string sSourcePath, bool wowitizeValues = false)
        {
            var oldKeys = node.GetKey(sSourcePath);
            if (oldKeys != null)
            {
                var keySoftware = node.GetKey(sDestinationPath, true);
                VirtualNode.DeepCopyChildren(keySoftware, oldKeys, wowitizeValues ? new Action<VirtualNode>(_WowitizeValueNode) : null);
            }
        }

        /// <summary>
        /// The callback must only receive value nodes; any other node type throws
        /// InvalidCastException. Only the first non-null of string, expand-string and string-array
        /// is rewritten.
        /// </summary>
        private static void _WowitizeValueNode(VirtualNode node)
        {
            var value = (VirtualValueNode)node;
            if (value.StringValue != null)
            {
                var pathInfoTuples = value.PathInformationTuples;
                value.StringValue = _WowitizeFileSymbols(value.StringValue, ref pathInfoTuples);
                value.PathInformationTuples = pathInfoTuples;
            }
            else if (value.ExpandStringValue != null)
            {
                var pathInfoTuples = value.PathInformationTuples;
                value.ExpandStringValue = _WowitizeFileSymbols(value.ExpandStringValue, ref pathInfoTuples);
                value.PathInformationTuples = pathInfoTuples;
            }
            else if (value.StringArrayValue != null)
            {
                var values = value.StringArrayValue;
                // The tuple array may be null or shorter than the value array. Elements without
                // tuples are rewritten by PathReplacer, and tuples are written back only into
                // slots that existed.
                var pathInformationTuples = value.PathInformationTuplesArray;
                // loop through all values in the array
                for (var i = 0; i < values.Length; ++i)
                {
                    int[] pathInformationTuple = null;
                    if (pathInformationTuples != null && pathInformationTuples.Length > i)
                    {
                        pathInformationTuple = pathInformationTuples[i];
                    }
                    // convert the value and save back into the array
                    values[i] = _WowitizeFileSymbols(values[i], ref pathInformationTuple);

                    // put tuples back in to the source array
                    if (pathInformationTuples != null && pathInformationTuples.Length > i)
                    {
                        pathInformationTuples[i] = pathInformationTuple;
                    }
                }
                value.StringArrayValue = values;
                value.PathInformationTuplesArray = pathInformationTuples;
            }
        }

        /// <summary>
        /// With tuples, only symbols at the recorded offsets are replaced; without them, the whole
        /// string goes through PathReplacer. Tuples come in threes, and the second entry of each is
        /// the offset.
        /// </summary>
        private static string _WowitizeFileSymbols(string sValue, ref int[] aPathInfoTuples)
        {
            if (!string.IsNullOrEmpty(sValue))
            {
                if (aPathInfoTuples != null && aPathInfoTuples.Length > 0)
                {
                    // A trailing incomplete triple is ignored; a length of 7 processes only the
                    // triples at 0 and 3. @PROGRAMFILES@ cannot match the start of
                    // @PROGRAMFILESCOMMON@, because their fourteenth characters differ.
                    for (var i = 0; i < (aPathInfoTuples.Length - 2); i += 3)
                    {
                        sValue = _ReplaceSymbols(sValue, ref aPathInfoTuples, i, "@PROGRAMFILES@", "@PROGRAMFILESX86@");
                        sValue = _ReplaceSymbols(sValue, ref aPathInfoTuples, i, "@PROGRAMFILESCOMMON@", "@PROGRAMFILESCOMMONX86@");
                        sValue = _ReplaceSymbols(sValue, ref aPathInfoTuples, i, "@SYSTEM@", "@SYSWOW64@");
                    }
                }
                else
                {
                    sValue = PathReplacer.WowitizeFileSymbols(sValue);
                }
            }
            return sValue;
        }

        /// <summary>
        /// After a replacement, the triple's third entry and every later offset shift by the length
        /// difference. For example, "X@SYSTEM@\a" at offset 1 becomes "X@SYSWOW64@\a", so the delta
        /// is +2 and a later offset of 12 becomes 14.
        /// </summary>
        private static string _ReplaceSymbols(string sValue, ref int[] aPathInfoTuples, int i, string sOldSymbol, string sNewSymbol)
        {
            // Replaces only when the text at the recorded offset is exactly the old symbol; the
            // length test keeps Substring within the string.
            if (sValue != null && sValue.Length >= aPathInfoTuples[i + 1] + sOldSymbol.Length && sValue.Substring(aPathInfoTuples[i + 1], sOldSymbol.Length) == sOldSymbol)
            {
                sValue = sValue.Remove(aPathInfoTuples[i + 1], sOldSymbol.Length).Insert(aPathInfoTuples[i + 1], sNewSymbol);
                var j = sNewSymbol.Length - sOldSymbol.Length;
                aPathInfoTuples[i + 2] += j;
                for (var k = i + 3; k < (aPathInfoTuples.Length - 2); k += 3)
                {
                    aPathInfoTuples[k + 1] += j;
                }
            }

            return sValue;
        }

        private static void _MoveBack(string sNodePath, VirtualKeyNode oldRootNode, VirtualKeyNode newRootNode)
        {
            var keyOld = oldRootNode.GetKey(sNodePath);
            if (keyOld != null)
            {
                // Creating the path first guarantees the intermediate parents exist. The empty
                // leaf is then removed, and the old key takes its place together with its subtree.
                var newSoftwareKey = newRootNode.GetKey(sNodePath, true);
                var softParent = newSoftwareKey.Parent;
                newSoftwareKey.RemoveSelf();
                keyOld.Parent = softParent;
            }
        }

        private static void _Move(VirtualKeyNode newParentNode, VirtualKeyNode node)
        {
            if (node != null)
            {
                node.Parent = newParentNode;
            }
        }
    }
}
