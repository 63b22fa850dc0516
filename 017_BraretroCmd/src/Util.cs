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
using Microsoft.Win32;
using Mono.Options;
using Braretro.Cmd.Commands;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;
using Braretro.Common.Utility;
using Shared = Braretro.Common.Shared;

namespace Braretro.Cmd
{
    /// <summary>
    /// The client's helpers: where its executables are, its version, sizes and times as printed,
    /// hashes, option values, and restarting elevated. Helpers the common libraries hold are
    /// handed on to them.
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// What an elevated restart waits for: the elevated copy keeps its window open after it
        /// ends, or after an error; ChildProcWaitAfterExit does the first without this process
        /// waiting for the copy.
        /// </summary>
        public enum WaitAfter
        {
            None,
            WaitAfterExit,
            WaitAfterError,
            ChildProcWaitAfterExit
        }

        public static string ClientVersion
        {
            get
            {
                var assembly = Assembly.GetEntryAssembly() ?? typeof(Util).Assembly;
                var info = FileVersionInfo.GetVersionInfo(assembly.Location);
                return info.FileVersion ?? assembly.GetName().Version.ToString();
            }
        }

        public static string OsProductName
        {
            get
            {
                var name = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", null) as string;
                return string.IsNullOrEmpty(name) ? Environment.OSVersion.ToString() : name;
            }
        }

        public static bool IsOS64Bit
        {
            get { return Braretro.Common.Utility.Util.IsOS64Bit; }
        }

        public static bool IsSystemAccount()
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                return identity.IsSystem;
            }
        }

        public static string GetBraretroExecutableLocationNoPersist()
        {
            return (Assembly.GetEntryAssembly() ?? typeof(Util).Assembly).Location;
        }

        /// <summary>
        /// The path to keep in shortcuts, tasks and registrations: a copy running from an install's
        /// version folder ("&lt;install&gt;\1.2.3.4\braretro.exe") names the install's own
        /// executable when there is one, since the version folder goes with the next update.
        /// </summary>
        public static string GetBraretroPathForPersist()
        {
            var current = GetBraretroExecutableLocationNoPersist();
            var dir = Path.GetDirectoryName(current);
            if (Regex.IsMatch(Path.GetFileName(dir), @"^\d+\.\d+\.\d+\.\d+$"))
            {
                var persisted = Path.Combine(Path.GetDirectoryName(dir), Path.GetFileName(current));
                if (File.Exists(persisted))
                {
                    return persisted;
                }
            }
            return current;
        }

        public static string GetBraretroWPathForPersist()
        {
            return Path.Combine(Path.GetDirectoryName(GetBraretroPathForPersist()), "braretrow.exe");
        }

        public static string GetBraretroPlayPathForPersist()
        {
            return Path.Combine(Path.GetDirectoryName(GetBraretroPathForPersist()), "BraretroPlay.exe");
        }

        public static string GetBraretroServicePath()
        {
            return BraretroClient.FindLatestBin("BraretroService.exe");
        }

        public static void EnsureWorkingDir(ProcessStartInfo psi)
        {
            if (string.IsNullOrEmpty(psi.WorkingDirectory) || !Directory.Exists(psi.WorkingDirectory))
            {
                psi.WorkingDirectory = Path.GetDirectoryName(psi.FileName);
            }
        }

        /// <summary>
        /// Runs this executable again, elevated, with the given arguments (this process's own when
        /// null), and returns its exit code. A refused elevation fails, or throws when asked to.
        /// </summary>
        public static Result RestartAsAdmin(string[] arguments = null, WaitAfter waitFor = WaitAfter.None, bool throwException = false)
        {
            var args = (arguments ?? Environment.GetCommandLineArgs().Skip(1).ToArray()).ToList();
            if (waitFor == WaitAfter.WaitAfterExit || waitFor == WaitAfter.ChildProcWaitAfterExit)
            {
                args.Add("--wait-after-exit");
            }
            else if (waitFor == WaitAfter.WaitAfterError)
            {
                args.Add("--wait-after-error");
            }
            var psi = new ProcessStartInfo(GetBraretroExecutableLocationNoPersist(), ArgvToCommandLine(args))
            {
                UseShellExecute = true,
                Verb = "runas"
            };
            EnsureWorkingDir(psi);
            try
            {
                using (var process = Process.Start(psi))
                {
                    if (waitFor == WaitAfter.ChildProcWaitAfterExit)
                    {
                        return Result.Success();
                    }
                    process.WaitForExit();
                    return new Result(process.ExitCode);
                }
            }
            catch (Win32Exception e)
            {
                if (throwException)
                {
                    throw new ErrorMsgException(Resources.Run_Command_RunAsAdmin, e);
                }
                return Result.Failed(Resources.Run_Command_RunAsAdmin);
            }
        }

        /// <summary>
        /// An http(s) address from text that may lack the scheme ("hub.example.com" with https gives
        /// "https://hub.example.com/"); any other scheme or a malformed address fails.
        /// </summary>
        public static Return<Uri> StringToHttpUri(string text, string defaultScheme)
        {
            var value = (text ?? string.Empty).Trim();
            if (!value.Contains("://"))
            {
                value = defaultScheme + "://" + value;
            }
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) || string.IsNullOrEmpty(uri.Host))
            {
                return Return.Failed(Resources.Config_InvalidURI);
            }
            return uri;
        }

        public static string ArgvToCommandLine(IEnumerable<string> argv)
        {
            return Shared.Util.ArgvToCommandLine(argv);
        }

        /// <summary>
        /// Puts cmd.exe's run switch ("/c" or "/k") before the parameters unless they already
        /// start with a switch.
        /// </summary>
        public static string AddCmdRunModifierIf(string parameters, string modifier)
        {
            var trimmed = (parameters ?? string.Empty).TrimStart();
            if (trimmed.StartsWith("/c", StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith("/k", StringComparison.OrdinalIgnoreCase))
            {
                return parameters;
            }
            return modifier + " " + trimmed;
        }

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
            return unit == 0 ? size + " B" : value.ToString("0.0") + " " + units[unit];
        }

        public static string GetPrintFormatForSize(long size)
        {
            return GetPrintFormatForSize((ulong)Math.Max(0, size));
        }

        /// <summary>
        /// "850 ms", "12.3 s" or "4 min 05 s".
        /// </summary>
        public static string GetFormatForElapsedTime(long milliseconds)
        {
            if (milliseconds < 1000) return milliseconds + " ms";
            if (milliseconds < 60000) return (milliseconds / 1000.0).ToString("0.0") + " s";
            return (milliseconds / 60000) + " min " + (milliseconds / 1000 % 60).ToString("00") + " s";
        }

        public static string TrimAndLower(string value)
        {
            return value.TrimAndLower();
        }

        public static string ToHex(byte[] bytes)
        {
            return Braretro.Common.Utility.Util.BlobToString(bytes).ToLowerInvariant();
        }

        public static string BlobToString(byte[] bytes)
        {
            return Braretro.Common.Utility.Util.BlobToString(bytes);
        }

        public static void CopyStream(Stream source, Stream target)
        {
            Braretro.Common.Utility.Util.CopyStream(source, target);
        }

        /// <summary>
        /// The SHA-256 of a file or a stream's content, as lowercase hex.
        /// </summary>
        public static string GetHash(string filePath)
        {
            using (var stream = File.OpenRead(filePath))
            {
                return GetHash(stream);
            }
        }

        public static string GetHash(Stream stream)
        {
            using (var sha = SHA256.Create())
            {
                return ToHex(sha.ComputeHash(stream));
            }
        }

        public static string GetHashFromString(string text)
        {
            using (var sha = SHA256.Create())
            {
                return ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty)));
            }
        }

        public static bool GetIntValueFromStartRegistry(RegistryKey root, string name, out int value)
        {
            return Shared.Util.GetIntValueFromStartRegistry(root, name, out value);
        }

        /// <summary>
        /// The entries under a folder that match the pattern; only the folders when asked.
        /// </summary>
        public static string[] GetFilesAndDirectories(string path, string pattern, bool directoriesOnly)
        {
            return directoriesOnly ? LongFile.GetDirectories(path, pattern) : LongFile.GetFilesAndDirectories(path, pattern);
        }

        /// <summary>
        /// The containers' sandbox folders under a sandbox root (none when it doesn't exist).
        /// </summary>
        public static string[] GetSandboxDirs(string sandboxRoot)
        {
            return Directory.Exists(sandboxRoot) ? Directory.GetDirectories(sandboxRoot) : new string[0];
        }

        public static void CopyDirectory(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            }
            foreach (var dir in Directory.GetDirectories(source))
            {
                CopyDirectory(dir, Path.Combine(target, Path.GetFileName(dir)));
            }
        }

        public static Return<string> GetFullPathToExistingDirectory(string path, bool doesNotExistMeansCreate = false)
        {
            try
            {
                var fullPath = Path.GetFullPath(path);
                if (!Directory.Exists(fullPath))
                {
                    if (!doesNotExistMeansCreate)
                    {
                        return Return.Failed(Resources.Command_InvalidPath1, path);
                    }
                    Directory.CreateDirectory(fullPath);
                }
                return fullPath;
            }
            catch (Exception e) when (e is IOException || e is ArgumentException || e is NotSupportedException || e is UnauthorizedAccessException)
            {
                return Return.Failed(Resources.Command_InvalidPath1, path);
            }
        }

        /// <summary>
        /// An option's time value: whole seconds ("90") or a time span ("00:01:30").
        /// </summary>
        public static TimeSpan GetTimeSpan(string value, string optionName)
        {
            int seconds;
            TimeSpan span;
            if (int.TryParse(value, out seconds) && seconds >= 0) return TimeSpan.FromSeconds(seconds);
            if (TimeSpan.TryParse(value, out span)) return span;
            throw new OptionException(string.Format(Resources.Utils_InvalidText1Format2, optionName, value), optionName);
        }

        public static int GetInteger(string value, string optionName)
        {
            int result;
            if (int.TryParse(value, out result)) return result;
            throw new OptionException(string.Format(Resources.Utils_InvalidText1Format2, optionName, value), optionName);
        }

        /// <summary>
        /// Drive letters ("d,e" or "DE") as the bit set the VM hides: bit 0 is A:.
        /// </summary>
        public static Return<uint> GetHiddenDrivesBitmapFromString(string drives, string optionName)
        {
            uint bitmap = 0;
            foreach (var c in drives.ToUpperInvariant().Where(ch => ch != ',' && ch != ':' && ch != ';' && !char.IsWhiteSpace(ch)))
            {
                if (c < 'A' || c > 'Z')
                {
                    return Return.Failed(Resources.Utils_InvalidText1Format2, optionName, drives);
                }
                bitmap |= 1u << (c - 'A');
            }
            return bitmap;
        }

        /// <summary>
        /// Joins NAME=value variables with those of an env file (one per line, '#' starts a
        /// comment); a later value of a name replaces the earlier one in its place.
        /// </summary>
        public static Return<string[]> CombineEnvVariables(IEnumerable<string> variables, string envFile)
        {
            var all = (variables ?? Enumerable.Empty<string>()).ToList();
            if (!string.IsNullOrEmpty(envFile))
            {
                if (!File.Exists(envFile))
                {
                    return Return.Failed(Resources.Error_File_NotExistsFormat1, envFile);
                }
                all.AddRange(File.ReadAllLines(envFile).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")));
            }
            var combined = new List<string>();
            foreach (var variable in all)
            {
                int eq = variable.IndexOf('=');
                if (eq <= 0)
                {
                    return Return.Failed(Resources.Utils_InvalidText1Format2, "env", variable);
                }
                var name = variable.Substring(0, eq + 1);
                int at = combined.FindIndex(v => v.StartsWith(name, StringComparison.OrdinalIgnoreCase));
                if (at >= 0) combined[at] = variable;
                else combined.Add(variable);
            }
            return combined.ToArray();
        }

        /// <summary>
        /// An image name from a file name whose end is a version: "firefox-45.0" gives
        /// "firefox:45.0"; other names are returned as they are.
        /// </summary>
        public static string MakeVersionedName(string name)
        {
            var match = Regex.Match(name, @"^(.+?)[-_ ]v?(\d+(\.\d+)+)$");
            return match.Success ? match.Groups[1].Value + ":" + match.Groups[2].Value : name;
        }
    }
}
