/*
 * Installs and removes a browser helper COM DLL machine-wide. Install takes the latest revision
 * under the per-user install base and copies the 32-bit DLL into a matching braretro folder under
 * Program Files. On a 64-bit OS it copies the 64-bit DLL as well, and it registers each copy with
 * regsvr32. Uninstall reads the registered DLL path from the 32-bit view of the class registry,
 * and from the 64-bit view on 64-bit systems, then unregisters it. When not running as
 * administrator, both relaunch elevated and return that result.
 */
using System;
using Microsoft.Win32;
using Braretro.Common.Shared;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;
using Braretro.Common.Logging;
using Braretro.Common.Utility;

namespace Braretro.Cmd.Redirector
{
    public static class Installer
    {
        public const string DirectorCLSID = "{DEC8F2AC-A81F-4BC9-A973-41EE4C4AF116}";
        public const string DirectorFile32 = "Braretro-IEBrowserHelper.dll";
        public const string DirectorFile64 = "Braretro-IEBrowserHelper-x64.dll";

        /// <summary>
        /// Detection checks only the Browser Helper Objects entry for the CLSID under HKLM, not the
        /// COM class registration.
        /// </summary>
        public static bool IsInstalled()
        {
            using(var key = Registry.LocalMachine.OpenSubKey($"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Browser Helper Objects\\{DirectorCLSID}"))
                return key != null;
        }

        public static Result Install()
        {
            // Throws before the admin check if the root directory has no braretro segment.
            var userLevelInstallationLocation = GetAppData();
            var latestVersion = Braretro.Common.Shared.Util.FindLatestSandmanRevision(userLevelInstallationLocation);
            var progFilesInstallationLocation = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86);

            // Falls back to Program Files when the x86 folder path comes back empty.
            if (String.IsNullOrEmpty(progFilesInstallationLocation))
                progFilesInstallationLocation = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);

            if(!Braretro.Common.Shared.Util.IsAdmin())
                return Util.RestartAsAdmin(null, Util.WaitAfter.WaitAfterError, true);

            var userInstDir = System.IO.Path.Combine(userLevelInstallationLocation, "braretro", latestVersion.ToString());
            var progfilesInstallDir = System.IO.Path.Combine(progFilesInstallationLocation, "braretro", latestVersion.ToString());

            _InstallDirector(progfilesInstallDir, userInstDir, DirectorFile32);
            if(Braretro.Common.Utility.Util.IsOS64Bit)
                _InstallDirector(progfilesInstallDir, userInstDir, DirectorFile64);

            return Result.Success();
        }

        /// <summary>
        /// An existing DLL at the destination is kept, not overwritten. Registration runs either
        /// way, so a reinstall re-registers the copy already there.
        /// </summary>
        private static void _InstallDirector(string progfilesInstallDir, string appdataInstallDir, string dllFile)
        {
            LongFile.CreateDirectory(progfilesInstallDir);
            var destFilePath = System.IO.Path.Combine(progfilesInstallDir, dllFile);
            if(!LongFile.FileExists(destFilePath))
            {
                var sourceFilePath = System.IO.Path.Combine(appdataInstallDir, dllFile);
                LongFile.CopyFile(sourceFilePath, destFilePath, false);
            }

            _RegisterCom(destFilePath, true);
        }

        public static Result Uninstall()
        {
            if (!IsInstalled())
                return Result.Success();

            if(!Braretro.Common.Shared.Util.IsAdmin())
                return Util.RestartAsAdmin(null, Util.WaitAfter.WaitAfterError, true);

            // The CLSID may be registered in both registry views, so each view is checked
            // separately.
            using (var localHive = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry32))
                _UninstallDirector(localHive);

            if (Braretro.Common.Utility.Util.IsOS64Bit)
                using (var localHive = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64))
                    _UninstallDirector(localHive);

            return Result.Success();
        }

        public static void _UninstallDirector(RegistryKey root)
        {
            // unregister com
            using (var clsidInprocServer = root.OpenSubKey($"CLSID\\{DirectorCLSID}\\InprocServer32"))
            {
                if (clsidInprocServer != null)
                {
                    // The key's default value holds the DLL path; an empty value or a missing file
                    // leaves nothing to unregister.
                    var file = clsidInprocServer.GetValue("") as string;
                    if (!String.IsNullOrEmpty(file) && LongFile.FileExists(file))
                    {
                        _RegisterCom(file, false);
                    }
                }
            }
        }

        /// <summary>
        /// Runs regsvr32 silently with /n /i, which calls the DLL's DllInstall instead of
        /// DllRegisterServer; adding /u makes that call an uninstall. It waits for the process to
        /// exit without reading its exit code.
        /// </summary>
        private static void _RegisterCom(string path, bool register)
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo();
            startInfo.FileName = "regsvr32.exe";
            startInfo.Arguments = $"/s /n /i {(register ? "" : "/u")} \"{path}\"";
            startInfo.UseShellExecute = true;

            var process = System.Diagnostics.Process.Start(startInfo);
            process.WaitForExit();
        }

        private static string GetAppData()
        {
            var dir = Paths.Current.RootDir;
            // The root directory must contain a "\braretro\" segment; everything before it is the
            // per-user base, e.g. "C:\Users\x\AppData\Roaming\braretro\..." gives
            // "C:\Users\x\AppData\Roaming".
            var index = dir.IndexOf(@"\braretro\", StringComparison.OrdinalIgnoreCase);
            // A root without that segment gives no way to find the per-user install, so the
            // command fails with a message naming the directory.
            if (index == -1)
                throw new InvalidOperationException(String.Format(Resources.Config_Command_RedirectionInstallationDirectoryNotFound1, dir));
            return dir.Substring(0, index);
        }
    }
}
