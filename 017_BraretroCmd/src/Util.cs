using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Braretro.Cmd.Commands;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Output;
using Braretro.Common.Utility;
using Microsoft.Win32;

namespace Braretro.Cmd
{
    /// <summary>
    /// braretro's own helpers (unqualified Util calls in Braretro.Cmd reach this class); a few pass
    /// on to the shared utility classes of 014 and 001.
    /// </summary>
    public static class Util
    {
        /// <summary>What an elevated restart asks the new window to do before it closes.</summary>
        public enum WaitAfter
        {
            WaitAfterExit,
            WaitAfterError,
            ChildProcWaitAfterExit,
        }

        public static string ClientVersion
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        public static bool IsOS64Bit
        {
            get { return Environment.Is64BitOperatingSystem; }
        }

        public static string OsProductName
        {
            get
            {
                try
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    {
                        var name = key == null ? null : key.GetValue("ProductName") as string;
                        if (!string.IsNullOrEmpty(name))
                            return name;
                    }
                }
                catch (Exception) { }
                return Environment.OSVersion.VersionString;
            }
        }

        public static bool IsSystemAccount()
        {
            using (var identity = WindowsIdentity.GetCurrent())
                return identity.IsSystem;
        }

        public static string TrimAndLower(string value) { return value.TrimAndLower(); }
        public static string BlobToString(byte[] blob) { return Braretro.Common.Utility.Util.BlobToString(blob); }
        public static void CopyStream(Stream source, Stream target) { Braretro.Common.Utility.Util.CopyStream(source, target); }
        public static string ArgvToCommandLine(IEnumerable<string> argv) { return Braretro.Common.Shared.Util.ArgvToCommandLine(argv); }
        public static bool GetIntValueFromStartRegistry(string name, out int value) { return Braretro.Common.Shared.Util.GetIntValueFromStartRegistry(name, out value); }
        public static bool GetIntValueFromStartRegistry(RegistryKey root, string name, out int value) { return Braretro.Common.Shared.Util.GetIntValueFromStartRegistry(root, name, out value); }

        /// <summary>Lower-case hex, two digits a byte.</summary>
        public static string ToHex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>SHA-256 of a file or stream as lower-case hex: the form image hashes take.</summary>
        public static string GetHash(string path)
        {
            using (var stream = LongFile.OpenRead(path))
                return GetHash(stream);
        }

        public static string GetHash(Stream stream)
        {
            using (var sha = SHA256.Create())
                return ToHex(sha.ComputeHash(stream));
        }

        public static string GetHashFromString(string text)
        {
            using (var sha = SHA256.Create())
                return ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>The sandbox folders under the root: those named as a container id.</summary>
        public static string[] GetSandboxDirs(string sandboxRootDir)
        {
            if (!LongFile.DirectoryExists(sandboxRootDir))
                return new string[0];
            return LongFile.GetDirectories(sandboxRootDir, "*", SearchOption.TopDirectoryOnly)
                .Where(d => ContainerSpec.IsValidId(LongFile.GetFileName(d))).ToArray();
        }

        public static IEnumerable<string> GetFilesAndDirectories(string path, string pattern, bool directoriesOnly)
        {
            if (!LongFile.DirectoryExists(path))
                return Enumerable.Empty<string>();
            return directoriesOnly ? LongFile.GetDirectories(path, pattern) : LongFile.GetFilesAndDirectories(path, pattern);
        }

        public static void CopyDirectory(string source, string target)
        {
            LongFile.CreateDirectory(target, true);
            foreach (string file in LongFile.GetFiles(source, "*", SearchOption.TopDirectoryOnly))
                LongFile.CopyFile(file, Path.Combine(target, LongFile.GetFileName(file)), overwrite: true);
            foreach (string dir in LongFile.GetDirectories(source, "*", SearchOption.TopDirectoryOnly))
                CopyDirectory(dir, Path.Combine(target, LongFile.GetFileName(dir)));
        }

        /// <summary>"1.5 MB" style: the largest unit that keeps the number at 1 or more.</summary>
        public static string GetPrintFormatForSize(ulong size)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double value = size;
            int unit = 0;
            while (value >= 1024 && unit < units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            return unit == 0 ? size + " B" : value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " " + units[unit];
        }

        public static string GetFormatForElapsedTime(long milliseconds)
        {
            var t = TimeSpan.FromMilliseconds(milliseconds);
            if (t.TotalMinutes >= 1)
                return string.Format("{0}m {1}s", (int)t.TotalMinutes, t.Seconds);
            return (milliseconds / 1000.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "s";
        }

        /// <summary>An option's whole number; a bad value stops the command with the option named.</summary>
        public static int GetInteger(string value, string optionName)
        {
            int result;
            if (!int.TryParse(value, out result))
                throw new ErrorMsgException("Invalid value for --{0}: {1}", optionName, value);
            return result;
        }

        /// <summary>An option's duration: seconds, or a time span such as 00:01:30.</summary>
        public static TimeSpan GetTimeSpan(string value, string optionName)
        {
            double seconds;
            TimeSpan span;
            if (double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out seconds))
                return TimeSpan.FromSeconds(seconds);
            if (TimeSpan.TryParse(value, out span))
                return span;
            throw new ErrorMsgException("Invalid value for --{0}: {1}", optionName, value);
        }

        /// <summary>Drive letters ("D,E" or "DE") as a bitmap, A in bit 0.</summary>
        public static Return<uint> GetHiddenDrivesBitmapFromString(string drives, string optionName)
        {
            uint bitmap = 0;
            foreach (char c in drives.ToUpperInvariant().Where(ch => ch != ',' && ch != ':' && ch != ' ' && ch != ';'))
            {
                if (c < 'A' || c > 'Z')
                    return Return.Failed("Invalid value for --{0}: {1}", optionName, drives);
                bitmap |= 1u << (c - 'A');
            }
            return bitmap;
        }

        /// <summary>Starts a host path: relative paths are taken from the current directory.</summary>
        public static Return<string> GetFullPathToExistingDirectory(string path, bool doesNotExistMeansCreate = false)
        {
            string full = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
            if (!LongFile.DirectoryExists(full))
            {
                if (!doesNotExistMeansCreate)
                    return Return.Failed("The directory '{0}' does not exist", full);
                LongFile.CreateDirectory(full, true);
            }
            return full;
        }

        /// <summary>"http(s)://" is put in front of a bare host name.</summary>
        public static Return<Uri> StringToHttpUri(string text, string scheme)
        {
            if (!text.Contains("://"))
                text = scheme + "://" + text;
            Uri uri;
            if (!Uri.TryCreate(text, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                return Return.Failed("Invalid address: {0}", text);
            return uri;
        }

        /// <summary>"tool-1.2" or "tool_v1.2" names image "tool:1.2"; other names are kept.</summary>
        public static string MakeVersionedName(string name)
        {
            var m = Regex.Match(name, @"^(.+?)[-_ ]v?(\d+(?:\.\d+)*)$");
            return m.Success ? m.Groups[1].Value + ":" + m.Groups[2].Value : name;
        }

        /// <summary>Puts cmd's /c or /k in front of the parameters unless one is there already.</summary>
        public static string AddCmdRunModifierIf(string parameters, string modifier)
        {
            var trimmed = (parameters ?? "").TrimStart();
            if (trimmed.StartsWith("/c", StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith("/k", StringComparison.OrdinalIgnoreCase))
                return parameters;
            return modifier + " " + parameters;
        }

        /// <summary>
        /// NAME=value entries, then the env file's lines (blank and '#' lines skipped); a later entry
        /// for a name replaces the earlier one in its place.
        /// </summary>
        public static Return<string[]> CombineEnvVariables(IEnumerable<string> variables, string envFile)
        {
            var all = variables.ToList();
            if (!string.IsNullOrEmpty(envFile))
            {
                if (!File.Exists(envFile))
                    return Return.Failed("Environment file not found: {0}", envFile);
                all.AddRange(File.ReadAllLines(envFile).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")));
            }
            var byName = new List<string>();
            foreach (string v in all)
            {
                int eq = v.IndexOf('=');
                if (eq <= 0)
                    return Return.Failed("Invalid environment variable '{0}': expected NAME=value", v);
                string name = v.Substring(0, eq);
                int at = byName.FindIndex(e => e.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase));
                if (at >= 0)
                    byName[at] = v;
                else
                    byName.Add(v);
            }
            return byName.ToArray();
        }

        public static string GetBraretroExecutableLocationNoPersist()
        {
            return (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location;
        }

        /// <summary>The installed braretro.exe (per user, or all users when that mode is on), else this one.</summary>
        public static string GetBraretroPathForPersist() { return _PersistPath("braretro.exe"); }
        public static string GetBraretroWPathForPersist() { return _PersistPath("braretrow.exe"); }
        public static string GetBraretroPlayPathForPersist() { return _PersistPath("BraretroPlay.exe"); }
        public static string GetBraretroServicePath() { return _PersistPath("BraretroService.exe"); }

        private static string _PersistPath(string exeName)
        {
            string installed = Path.Combine(AllUsers.Enabled ? Paths.ClientInstallPathProgramFiles : Paths.ClientInstallPathAppData, exeName);
            if (File.Exists(installed))
                return installed;
            return Path.Combine(Path.GetDirectoryName(GetBraretroExecutableLocationNoPersist()), exeName);
        }

        /// <summary>A start without a usable working folder runs in the program's own folder.</summary>
        public static void EnsureWorkingDir(ProcessStartInfo psi)
        {
            if (string.IsNullOrEmpty(psi.WorkingDirectory) || !Directory.Exists(psi.WorkingDirectory))
                psi.WorkingDirectory = Path.GetDirectoryName(psi.FileName);
        }

        /// <summary>
        /// Runs braretro again elevated with the same arguments (or the given ones) and the wait
        /// option, and returns its exit code; a refused elevation is a failure (thrown when asked).
        /// </summary>
        public static Result RestartAsAdmin(string[] args = null, WaitAfter waitFor = WaitAfter.WaitAfterExit, bool throwException = false)
        {
            var argv = (args ?? Environment.GetCommandLineArgs().Skip(1).ToArray()).ToList();
            argv.Add(waitFor == WaitAfter.WaitAfterError ? "--wait-after-error" : "--wait-after-exit");
            var psi = new ProcessStartInfo(GetBraretroExecutableLocationNoPersist(), ArgvToCommandLine(argv))
            {
                Verb = "runas",
                UseShellExecute = true,
            };
            EnsureWorkingDir(psi);
            try
            {
                using (var process = Process.Start(psi))
                {
                    process.WaitForExit();
                    return new Result(process.ExitCode);
                }
            }
            catch (Win32Exception e)
            {
                var message = string.Format("Administrator rights are needed and the restart as administrator failed: {0}", e.Message);
                if (throwException)
                    throw new ErrorMsgException(message);
                return Result.Failed(message);
            }
        }
    }
}
