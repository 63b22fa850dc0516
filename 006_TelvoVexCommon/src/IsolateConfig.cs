/*
 * Marks parts of a target configuration's "Default" layer as isolated and fills them with content
 * read from the real machine through a Snapshot.NativeHost. ExtractAndIsolateCom collects the PE
 * files in the layer's filesystem. It then scans the current-user and local-machine Classes keys
 * for COM classes whose InprocServer32 points at those files, and follows them to ProgIDs,
 * interfaces and AppIDs. Each key it finds that the layer lacks is created with Full isolation and
 * filled from the host. Isolate loads a second configuration and walks its filesystem and registry
 * roots against the target's same-named roots, creating and filling what the target lacks. Both
 * paths share _PopulateFromHost.
 */
using System.Collections.Generic;
using System.IO;
using System;
using PelvaZa.Config;
using Braretro.Common.Utility;

namespace TelvoVex.Common
{
    public class IsolateConfig
    {
        /// <summary>
        /// Builds the native file table first because every later registry match is checked against
        /// it.
        /// </summary>
        public static void ExtractAndIsolateCom(Configuration configTarget)
        {
            // Keyed by bare file name, case-insensitively, and the first PE file seen with a name
            // wins. If two folders both hold "foo.dll", the table keeps only the first one's path,
            // so a class registered to the second path will not match.
            var tblDlls = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (VirtualFileNode file in configTarget.Layers["Default"].Filesystem.Files())
            {
                using (Stream stream = file.CreateStream())
                {
                    // Each stream is only used for the PE check and is disposed before the next
                    // file is read.
                    if (PelvaZa.Core.Images.PE.PE.IsPE(stream) && !tblDlls.ContainsKey(file.Name))
                    {
                        // The value is the virtual path reverted to a native path, so it can be
                        // compared with the native paths stored under InprocServer32.
                        tblDlls.Add(file.Name, PathReplacer.RevertPath(file.GetFullPath(), false));
                    }
                }
            }

            // With no PE files no CLSID can match, so the registry scan and the host are skipped.
            if (tblDlls.Count == 0)
                return;

            using (var host = new Snapshot.NativeHost(null))
            {
                List<string> listComKeys = new List<string>();
                // The current-user hive is scanned before the local-machine hive, and each call
                // matches ProgIDs, interfaces and AppIDs only against CLSIDs found in its own
                // hive.
                _FindComHandlers(tblDlls, listComKeys, Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Classes"));
                _FindComHandlers(tblDlls, listComKeys, Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes"));

                foreach (var name in listComKeys)
                {
                    VirtualKeyNode keyNonIsolate = configTarget.Layers["Default"].Registry.GetKey(name);
                    // Keys the layer already has, at any isolation, are left as they are. Unlike
                    // _Isolate, a newly created key stays Full even when the host copies nothing
                    // into it, because the result of _PopulateFromHost is not checked.
                    if (keyNonIsolate == null)
                    {
                        VirtualKeyNode keyNew = configTarget.Layers["Default"].Registry.GetKey(name, true, VirtualNodeIsolation.Full);
                        _PopulateFromHost(host, keyNew, true);
                    }
                }
            }
        }

        /// <summary>
        /// Only source roots whose names match a root in the target are walked; other source roots
        /// are ignored. The loaded source configuration and the host are both disposed when the
        /// walk ends.
        /// </summary>
        public static void Isolate(string sPathToConfig, Configuration configTarget)
        {
            using (var configSource = new Configuration())
            using (var host = new Snapshot.NativeHost(null))
            {
                configSource.Load(sPathToConfig);

                VirtualFilesystem fsTarget = configTarget.Layers["Default"].Filesystem;
                foreach (VirtualDirNode dirSrc in configSource.Layers["Default"].Filesystem.Roots)
                {
                    VirtualDirNode dirTarget = fsTarget.GetDir(dirSrc.Name);
                    if (dirTarget != null)
                        _Isolate(host, dirSrc, dirTarget);
                }

                VirtualRegistry regTarget = configTarget.Layers["Default"].Registry;
                foreach (VirtualKeyNode keySrc in configSource.Layers["Default"].Registry.Roots)
                {
                    VirtualKeyNode keyTarget = regTarget.GetKey(keySrc.Name);
                    if (keyTarget != null)
                        _Isolate(host, keySrc, keyTarget);
                }
            }
        }

        /// <summary>
        /// The call order matters: _ExtractClsids fills tblClsids and listAppIds, and the three
        /// later steps only read them.
        /// </summary>
        private static void _FindComHandlers(Dictionary<string, string> tblDlls, List<string> listComKeys, Microsoft.Win32.RegistryKey keyClassesRoot)
        {
            // Used as a case-insensitive set of matched CLSID key names; only ContainsKey is
            // consulted.
            Dictionary<string, bool> tblClsids = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            List<string> listAppIds = new List<string>();
            _ExtractClsids(tblDlls, listComKeys, keyClassesRoot, tblClsids, listAppIds);
            _ExtractProgids(listComKeys, keyClassesRoot, tblClsids);
            _ExtractInterfaces(listComKeys, keyClassesRoot, tblClsids);
            _ExtractAppids(listComKeys, keyClassesRoot, listAppIds);
        }

        /// <summary>
        /// Each AppID named by a matched CLSID is looked up under AppID, and IDs with no key are
        /// skipped. An AppID shared by several CLSIDs appears several times in listAppIds, so its
        /// path is added more than once.
        /// </summary>
        private static void _ExtractAppids(List<string> listComKeys, Microsoft.Win32.RegistryKey keyClassesRoot, List<string> listAppIds)
        {
            using (var keyAppIds = keyClassesRoot.OpenSubKey("AppID"))
            {
                if (keyAppIds != null)
                {
                    foreach (string sAppId in listAppIds)
                    {
                        using (var keyAppId = keyAppIds.OpenSubKey(sAppId))
                        {
                            if (keyAppId != null)
                            {
                                // RegistryKey.ToString gives the key's full native name, which is
                                // turned into the layer's virtual registry path.
                                listComKeys.Add(PathReplacer.GetVirtualRegPathFromNative(keyAppId.ToString()));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks every interface and keeps those whose proxy/stub CLSID is one of the matched
        /// classes.
        /// </summary>
        private static void _ExtractInterfaces(List<string> listComKeys, Microsoft.Win32.RegistryKey keyClassesRoot, Dictionary<string, bool> tblClsids)
        {
            using (Microsoft.Win32.RegistryKey keyInterface = keyClassesRoot.OpenSubKey("Interface"))
            {
                if (keyInterface != null)
                {
                    foreach (string sThisInterface in keyInterface.GetSubKeyNames())
                    {
                        using (Microsoft.Win32.RegistryKey keyThisInterface = keyInterface.OpenSubKey(sThisInterface))
                        {
                            if (keyThisInterface != null)
                            {
                                using (Microsoft.Win32.RegistryKey keyProxyStub = keyThisInterface.OpenSubKey("ProxyStubClsid32"))
                                {
                                    if (keyProxyStub != null)
                                    {
                                        // The pattern match drops a missing or non-string default
                                        // value.
                                        if (keyProxyStub.GetValue(string.Empty) is string sClsid)
                                        {
                                            if (!string.IsNullOrEmpty(sClsid))
                                            {
                                                if (tblClsids.ContainsKey(sClsid))
                                                {
                                                    listComKeys.Add(PathReplacer.GetVirtualRegPathFromNative(keyThisInterface.ToString()));
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Looks at every top-level subkey of Classes and keeps the ones whose CLSID subkey's
        /// default value names a matched class.
        /// </summary>
        private static void _ExtractProgids(List<string> listComKeys, Microsoft.Win32.RegistryKey keyClassesRoot, Dictionary<string, bool> tblClsids)
        {
            foreach (string sProg in keyClassesRoot.GetSubKeyNames())
            {
                using (Microsoft.Win32.RegistryKey keyProg = keyClassesRoot.OpenSubKey(sProg))
                {
                    if (keyProg != null)
                    {
                        using (Microsoft.Win32.RegistryKey keyProgClsid = keyProg.OpenSubKey("CLSID"))
                        {
                            if (keyProgClsid != null)
                            {
                                if (keyProgClsid.GetValue(string.Empty) is string sClsid)
                                {
                                    if (!string.IsNullOrEmpty(sClsid))
                                    {
                                        if (tblClsids.ContainsKey(sClsid))
                                        {
                                            listComKeys.Add(PathReplacer.GetVirtualRegPathFromNative(keyProg.ToString()));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Matches each class whose InprocServer32 default value resolves to one of the layer's PE
        /// files. It records the class key path, the CLSID name and any AppId value for the later
        /// steps.
        /// </summary>
        private static void _ExtractClsids(Dictionary<string, string> tblDlls, List<string> listComKeys, Microsoft.Win32.RegistryKey keyClassesRoot, Dictionary<string, bool> tblClsids, List<string> listAppIds)
        {
            using (Microsoft.Win32.RegistryKey keyClsids = keyClassesRoot.OpenSubKey("CLSID"))
            {
                if (keyClsids != null)
                {
                    foreach (string sClsid in keyClsids.GetSubKeyNames())
                    {
                        using (Microsoft.Win32.RegistryKey keyClsid = keyClsids.OpenSubKey(sClsid))
                        {
                            if (keyClsid != null)
                            {
                                using (Microsoft.Win32.RegistryKey keyInproc = keyClsid.OpenSubKey("InprocServer32"))
                                {
                                    if (keyInproc != null)
                                    {
                                        if (keyInproc.GetValue(string.Empty) is string sDll)
                                        {
                                            if (!string.IsNullOrEmpty(sDll))
                                            {
                                                // Path methods can throw on malformed registry data,
                                                // and any exception skips just that CLSID and moves
                                                // on to the next.
                                                try
                                                {
                                                    // Environment variables are expanded before quotes
                                                    // are trimmed, and Trim removes quotes only at the
                                                    // two ends.
                                                    sDll = Environment.ExpandEnvironmentVariables(sDll);
                                                    sDll = sDll.Trim('\"'); // Fix some COM entries that have extra quotes
                                                    string sFullPath = string.Empty;
                                                    // A bare name such as "foo.dll" leaves sFullPath
                                                    // empty, so it is matched by file name alone.
                                                    if (Path.IsPathRooted(sDll))
                                                    {
                                                        sFullPath = Path.GetFullPath(sDll);
                                                    }
                                                    string sFileName = Path.GetFileName(sDll);
                                                    if (tblDlls.ContainsKey(sFileName))
                                                    {
                                                        string sFullPath2 = tblDlls[sFileName];
                                                        // For example, with tblDlls["foo.dll"] =
                                                        // "C:\App\foo.dll", the values "C:\App\foo.dll" and
                                                        // "foo.dll" both match, while "D:\Other\foo.dll"
                                                        // does not.
                                                        if (string.IsNullOrEmpty(sFullPath) || string.Equals(sFullPath, sFullPath2,
                                                                StringComparison.OrdinalIgnoreCase))
                                                        {
                                                            listComKeys.Add(PathReplacer.GetVirtualRegPathFromNative(keyClsid.ToString()));
                                                            tblClsids.Add(sClsid, true);
                                                            // The AppId is read as a named value on the CLSID
                                                            // key itself, not from InprocServer32.
                                                            var sAppId = keyClsid.GetValue("AppId") as string;
                                                            if (!string.IsNullOrEmpty(sAppId))
                                                            {
                                                                listAppIds.Add(sAppId);
                                                            }
                                                        }
                                                    }
                                                }
                                                catch
                                                {
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only containers whose isolation is neither Full nor Merge are filled, because a
        /// Full or Merge container already decides where its contents come from.
        /// </summary>
        private static void _Isolate(IHost host, VirtualContainerNode nodeSrc, VirtualContainerNode nodeTarget)
        {
            if (nodeTarget.Isolation != VirtualNodeIsolation.Full && nodeTarget.Isolation != VirtualNodeIsolation.Merge)
            {
                foreach (VirtualContainerNode containerSrc in nodeSrc.Containers)
                {
                    var containerTarget = (VirtualContainerNode)nodeTarget.GetNode(containerSrc.Name, false);
                    // A container missing from the target is created as Full and filled from
                    // the host; an existing one is walked recursively.
                    if (containerTarget == null)
                    {
                        containerTarget = (VirtualContainerNode)nodeTarget.GetNode(containerSrc.Name, false, true, VirtualNodeIsolation.Full);
                        // If the host has nothing to copy, the new node falls back to isolation
                        // Merge.
                        if (!_PopulateFromHost(host, containerTarget, true))
                            containerTarget.Isolation = VirtualNodeIsolation.Merge;
                    }
                    else
                    {
                        _Isolate(host, containerSrc, containerTarget);
                    }
                }

                // Missing items are created and filled from the host, falling back to Merge when
                // nothing is copied. Items the target already has are left untouched.
                foreach (VirtualNode itemSrc in nodeSrc.Items)
                {
                    var itemTarget = nodeTarget.GetNode(itemSrc.Name, true);
                    if (itemTarget == null)
                    {
                        itemTarget = nodeTarget.GetNode(itemSrc.Name, true, true);
                        if (!_PopulateFromHost(host, itemTarget, true))
                            itemTarget.Isolation = VirtualNodeIsolation.Merge;
                    }
                }
            }
        }

        /// <summary>
        /// A new HostPopulator, name set and Progress are made on each call, starting from an empty
        /// string and 0. Its result is what callers take to mean that something was copied.
        /// </summary>
        static bool _PopulateFromHost(IHost host, VirtualNode node, bool fCopySources)
        {
            var populator = new HostPopulator(host);
            return populator.PopulateFromHost(node, string.Empty, new CaseInsensativeHashSet(), new Progress(), 0);
        }
    }
}
