/*
 * Converts between concrete Windows paths and symbolic @TOKEN@ forms, and between native registry
 * root names and their tokens. A static table of PathReplaceMapping rows drives the folder
 * conversions. It is built once from the host's shell folders and can be swapped for a rooted
 * layout by AssignEnvironmentMappings. ReplacePath finds drive paths in free text, resolves each
 * to its long form and rewrites it with the earliest row whose folder prefixes it, reporting
 * flags, offset and length for each rewrite; RevertPath, RevertAllPath and the key-path pair
 * substitute in the other direction. Row order matters throughout, because earlier rows win.
 * Registry helpers turn symbolic or regex key paths into opened RegistryKey objects, and
 * HasSameRoot combines revert and replace to test whether a physical path falls under a virtual
 * node's root.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Diagnostics;
using System.Security.Cryptography;
using Braretro.Common.Utility.Win32;

namespace PelvaZa.Config
{
    /// <summary>
    /// Static utility class whose only state is the shared mapping table and the cached environment
    /// stats, so AssignEnvironmentMappings changes the behaviour for every caller in the process.
    /// </summary>
    public class PathReplacer
    {
        // Match things that look like file paths, i.e. a drive letter followed by a colon, followed by
        // one or more sequences of backslash, slash, or question mark followed by zero or more disallowed
        // characters. Note that the single quote is not excluded from matched path text.
        private static readonly System.Text.RegularExpressions.Regex _regExMatchPaths = new System.Text.RegularExpressions.Regex(@"[a-zA-Z](:|\?)(([\\/])(\?)?((?![a-zA-Z](:|\?))[^,""|><\t\*\?:])*)+", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Peels off the trailing spaces that the path regex swallows; the peeled text is appended
        /// again after the replacement.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex _regexTrailingWhitespace = new Regex(@"\s+$", RegexOptions.Compiled);

        /// <summary>
        /// One immutable row of the token table: a token, the folder it stands for, the target
        /// architectures it applies to and whether it is the redirected or non-redirected location.
        /// </summary>
        public class PathReplaceMapping
        {
            private readonly string _environmentVariable;
            private readonly string _fullPath;
            /// <summary>
            /// Same path with every backslash turned into a forward slash; RevertKeyPath and
            /// ReplaceKeyPath work only with this form.
            /// </summary>
            private readonly string _fullPathFrontSlash;
            /// <summary>
            /// Null makes the row usable by RevertPath and RevertAllPath for either
            /// honorFolderMapping value, while true or false limits it to callers passing that
            /// value; ReplacePath does not look at it.
            /// </summary>
            public readonly bool? HonorFolderRedirection;

            /// <summary>
            /// Read by AppliesTo to decide which target architectures ReplacePath uses this row
            /// for.
            /// </summary>
            private readonly FolderArchScope _archScope;

            public string EnvironmentVariable { get { return _environmentVariable; } }
            public string FullPath { get { return _fullPath; } }
            public string FullPathFrontSlash { get { return _fullPathFrontSlash; } }
            public FolderArchScope ArchScope { get { return _archScope; } }

            /// <summary>
            /// True to include this mapping when replacing paths for the given target architecture.
            /// Native64Bit mappings only apply to 64-bit targets (x64/Arm64).
            /// </summary>
            public bool AppliesTo(TargetArchitecture targetArchitecture)
            {
                switch (_archScope)
                {
                    case FolderArchScope.AllArchitectures:
                        return true;
                    case FolderArchScope.Native64Bit:
                        switch (targetArchitecture)
                        {
                            case TargetArchitecture.x64:
                            case TargetArchitecture.Arm64:
                                return true;
                            case TargetArchitecture.x86:
                            case TargetArchitecture.AnyCpu:
                                return false;
                            default:
                                // An architecture outside the four listed values throws instead of
                                // silently including or excluding the row.
                                throw new ArgumentOutOfRangeException("targetArchitecture", targetArchitecture,
                                    "Unhandled TargetArchitecture: classify it as native-64-bit (x64/Arm64) or not. (VM-2848)");
                        }
                    default:
                        throw new ArgumentOutOfRangeException("_archScope", _archScope, "Unhandled FolderArchScope.");
                }
            }

            /// <summary>
            /// The path is stored as given, null or empty included; ReplacePath and the key-path
            /// methods skip rows with an empty path, so folders the host cannot resolve drop out
            /// there.
            /// </summary>
            public PathReplaceMapping(string environmentVariable,
                                      string sFullPath,
                                      FolderArchScope archScope = FolderArchScope.AllArchitectures,
                                      bool? honorFolderRedirection = null)
            {
                _environmentVariable = environmentVariable;
                _archScope = archScope;
                HonorFolderRedirection = honorFolderRedirection;

                _fullPath = sFullPath;
                _fullPathFrontSlash = sFullPath;
                if (!string.IsNullOrEmpty(_fullPath))
                {
                    try
                    {
                        _fullPathFrontSlash = _fullPath;
                        // One Replace call swaps every backslash, e.g. C:\Users\a becomes
                        // C:/Users/a, so the loop ends after one pass.
                        while (_fullPathFrontSlash.Contains("\\"))
                            _fullPathFrontSlash = _fullPathFrontSlash.Replace('\\', '/');
                    }
                    catch (Exception) { }
                }
            }

            public override string ToString()
            {
                StringBuilder builder = new StringBuilder();
                builder.AppendFormat("\"{0}\" -> \"{1}\"", EnvironmentVariable, FullPath);
                if (ArchScope == FolderArchScope.Native64Bit)
                {
                    builder.Append(", 64-bit only (x64/arm64)");
                }
                if (HonorFolderRedirection != null)
                {
                    builder.Append(", ");
                    if (!HonorFolderRedirection.Value) builder.Append("not ");
                    builder.Append("redirected");
                }
                return builder.ToString();
            }
        }


        //   AllArchitectures - the mapping applies to every target architecture.
        //   Native64Bit      - the mapping only applies to 64-bit targets.
        public enum FolderArchScope
        {
            AllArchitectures,
            Native64Bit
        };

        /// <summary>
        /// Bit values OR'd into the first element of each ReplacePath tuple: at most one of
        /// AllUpper and AllLower for the matched text's case, plus ShortPaths when the matched text
        /// was shorter than its resolved long form.
        /// </summary>
        public enum PathFlags { AllUpper = 0x1, AllLower = 0x2, ShortPaths = 0x4 };

        public const string TokenHKLM = "@HKLM@";
        public const string TokenHKCU = "@HKCU@";
        public const string TokenHKCR = "@HKCR@";
        public const string TokenHKU = "@HKU@";
        public const string TokenAppDir = "@APPDIR@";
        public const string TokenSystem = "@SYSTEM@";
        public const string TokenSysWow64 = "@SYSWOW64@";
        public const string TokenWindir = "@WINDIR@";
        public const string TokenProgramFilesCommonX86 = "@PROGRAMFILESCOMMONX86@";
        public const string TokenProgramFilesX86 = "@PROGRAMFILESX86@";
        public const string TokenProgramFilesCommon = "@PROGRAMFILESCOMMON@";
        public const string TokenProgramFiles = "@PROGRAMFILES@";
        public const string TokenAppDataLocal = "@APPDATALOCAL@";
        public const string TokenAppDataLocalLow = "@APPDATALOCALLOW@";
        public const string TokenStartup = "@STARTUP@";
        public const string TokenPrograms = "@PROGRAMS@";
        public const string TokenStartMenu = "@STARTMENU@";
        public const string TokenDesktop = "@DESKTOP@";
        public const string TokenTemplates = "@TEMPLATES@";
        public const string TokenFavorites = "@FAVORITES@";
        public const string TokenAppData = "@APPDATA@";
        public const string TokenPictures = "@PICTURES@";
        public const string TokenMusic = "@MUSIC@";
        public const string TokenDocuments = "@DOCUMENTS@";
        public const string TokenProfile = "@PROFILE@";
        public const string TokenVideos = "@VIDEOS@";
        public const string TokenDownloads = "@DOWNLOADS@";

        // Common paths(aka "ALL USERS")
        public const string TokenProfileCommon = "@PROFILECOMMON@";
        public const string TokenStartupCommon = "@STARTUPCOMMON@";
        public const string TokenProgramsCommon = "@PROGRAMSCOMMON@";
        public const string TokenStartMenuCommon = "@STARTMENUCOMMON@";
        public const string TokenDesktopCommon = "@DESKTOPCOMMON@";
        public const string TokenTemplatesCommon = "@TEMPLATESCOMMON@";
        public const string TokenFavoritesCommon = "@FAVORITESCOMMON@";
        public const string TokenAppDataCommon = "@APPDATACOMMON@";
        public const string TokenPicturesCommon = "@PICTURESCOMMON@";
        public const string TokenMusicCommon = "@MUSICCOMMON@";
        public const string TokenDocumentsCommon = "@DOCUMENTSCOMMON@";

        public const string TokenSendTo = "@SENDTO@";
        public const string TokenSendToCommon = "@SENDTOCOMMON@";

        /// <summary>
        /// The drive where some OS-level transient data is stored (for example, "C:")
        /// </summary>
        public const string TokenSysDrive = "@SYSDRIVE@";

        /// <summary>
        /// The user's home directory (for example, "C:\Users\username")
        /// </summary>
        public const string TokenHome = "@HOME@";

        /// <summary>
        /// A variable that contains the path(s) of one or more writable temporary directories (for example, "C:\Temp")
        /// </summary>
        public const string TokenTmp = "@TMP@";

        public const string TokenVirtualDriveTemplate = "@DRIVE_{0}@";

        /// <summary>
        /// Built once when the type is initialized, from the host's folders. Each per-user folder
        /// appears twice with the non-redirected row first, and RevertPath picks that row when
        /// honorFolderMapping is false. ReplacePath ignores the flag and keeps the earliest row
        /// whose folder prefixes a path, so a folder must come before its parent, as the common
        /// Program Files row does before Program Files. SendTo also precedes SendToCommon, although
        /// both resolve to the same folder.
        /// </summary>
        private static PathReplaceMapping[] DefaultMappings = new PathReplaceMapping[] {
        // USER
                                                            // Non-redirected version
                                                            new PathReplaceMapping(TokenStartup,        GetSpecialFolder(SpecialFolder.Startup, false),
                                                                                                        honorFolderRedirection : false),
                                                            // Redirected version
                                                            new PathReplaceMapping(TokenStartup,       GetSpecialFolder(SpecialFolder.Startup, true),
                                                                                                        honorFolderRedirection : true),
                                                            new PathReplaceMapping(TokenPrograms,       GetSpecialFolder(SpecialFolder.Programs, false),
                                                                                                        honorFolderRedirection : false),
                                                            new PathReplaceMapping(TokenPrograms,      GetSpecialFolder(SpecialFolder.Programs, true),
                                                                                                        honorFolderRedirection : true),
                                                            new PathReplaceMapping(TokenStartMenu,      GetSpecialFolder(SpecialFolder.StartMenu, false),
                                                                                                        honorFolderRedirection : false),
                                                            new PathReplaceMapping(TokenStartMenu,     GetSpecialFolder(SpecialFolder.StartMenu, true),
                                                                                                        honorFolderRedirection : true),
                                                            new PathReplaceMapping(TokenDesktop,        GetSpecialFolder(SpecialFolder.Desktop, false),
                                                                                                        honorFolderRedirection : false),
                                                            new PathReplaceMapping(TokenDesktop,       GetSpecialFolder(SpecialFolder.Desktop, true),
                                                                                                        honorFolderRedirection : true),
                                                            new PathReplaceMapping(TokenTemplates,      GetSpecialFolder(SpecialFolder.Templates, false),
                                                                                                        honorFolderRedirection : false),
                                                            new PathReplaceMapping(TokenTemplates,     GetSpecialFolder(SpecialFolder.Templates, true),
                                                                                                        honorFolderRedirection : true),
                                                            new PathReplaceMapping(TokenFavorites,      GetSpecialFolder(SpecialFolder.Favorites, false),
                                                                                                        honorFolderRedirection : false),
                                                            new PathReplaceMapping(TokenFavorites,     GetSpecialFolder(SpecialFolder.Favorites, true),
                                                                                                        honorFolderRedirection : true),
                                                            new PathReplaceMapping(TokenMusic,          GetSpecialFolder(SpecialFolder.Music, false),
                                                                                                        honorFolderRedirection : false),
                                                            new PathReplaceMapping(TokenMusic,         GetSpecialFolder(SpecialFolder.Music, true),
                                                                                                        honorFolderRedirection : true),
                                                            new PathReplaceMapping(TokenPictures,       GetSpecialFolder(SpecialFolder.Pictures, false),
                                                                                                        honorFolderRedirection : false),
                                                            new PathReplaceMapping(TokenPictures,      GetSpecialFolder(SpecialFolder.Pictures, true),
                                                                                                        honorFolderRedirection : true),
                                                            new PathReplaceMapping(TokenVideos,         GetSpecialFolder(SpecialFolder.Videos, false),
                                                                                                        honorFolderRedirection : false),
                                                            new PathReplaceMapping(TokenVideos,        GetSpecialFolder(SpecialFolder.Videos, true),
                                                                                                        honorFolderRedirection : true),
                                                            new PathReplaceMapping(TokenDocuments,      GetSpecialFolder(SpecialFolder.Documents, false),
                                                                                                        honorFolderRedirection : false),
                                                            new PathReplaceMapping(TokenDocuments,     GetSpecialFolder(SpecialFolder.Documents, true),
                                                                                                        honorFolderRedirection : true),
                                                            new PathReplaceMapping(TokenAppData,        GetSpecialFolder(SpecialFolder.AppData, false),
                                                                                                        honorFolderRedirection : false),
                                                            new PathReplaceMapping(TokenAppData,       GetSpecialFolder(SpecialFolder.AppData, true),
                                                                                                        honorFolderRedirection : true),
                                                            new PathReplaceMapping(TokenAppDataLocalLow,GetSpecialFolder(SpecialFolder.AppDataLocalLow, false),
                                                                                                        honorFolderRedirection : false),
                                                            new PathReplaceMapping(TokenAppDataLocalLow,GetSpecialFolder(SpecialFolder.AppDataLocalLow, true),
                                                                                                        honorFolderRedirection : true),
                                                            new PathReplaceMapping(TokenAppDataLocal,   GetSpecialFolder(SpecialFolder.AppDataLocal, false),
                                                                                                        honorFolderRedirection : false),
                                                            new PathReplaceMapping(TokenAppDataLocal,  GetSpecialFolder(SpecialFolder.AppDataLocal, true),
                                                                                                        honorFolderRedirection : true),   
                                                            new PathReplaceMapping(TokenDownloads,      GetSpecialFolder(SpecialFolder.Downloads, false),
                                                                                                        honorFolderRedirection : false),
                                                            new PathReplaceMapping(TokenDownloads,      GetSpecialFolder(SpecialFolder.Downloads, true),
                                                                                                        honorFolderRedirection : true),
                                                            new PathReplaceMapping(TokenProfile,        GetSpecialFolder(SpecialFolder.Profile, false),
                                                                                                        honorFolderRedirection : false),
                                                            new PathReplaceMapping(TokenProfile,       GetSpecialFolder(SpecialFolder.Profile, true),
                                                                                                        honorFolderRedirection : true),
   
                                                            // Common
                                                            new PathReplaceMapping(TokenStartupCommon,  GetSpecialFolder(SpecialFolder.StartupCommon, false)),
                                                            new PathReplaceMapping(TokenProgramsCommon, GetSpecialFolder(SpecialFolder.ProgramsCommon, false)),
                                                            new PathReplaceMapping(TokenStartMenuCommon,GetSpecialFolder(SpecialFolder.StartMenuCommon, false)),
                                                            new PathReplaceMapping(TokenDesktopCommon,  GetSpecialFolder(SpecialFolder.DesktopCommon, false)),
                                                            new PathReplaceMapping(TokenTemplatesCommon,GetSpecialFolder(SpecialFolder.TemplatesCommon, false)),
                                                            new PathReplaceMapping(TokenFavoritesCommon,GetSpecialFolder(SpecialFolder.FavoritesCommon, false)),
                                                            new PathReplaceMapping(TokenMusicCommon,    GetSpecialFolder(SpecialFolder.MusicCommon, false)),
                                                            new PathReplaceMapping(TokenPicturesCommon, GetSpecialFolder(SpecialFolder.PicturesCommon, false)),
                                                            new PathReplaceMapping(TokenDocumentsCommon,GetSpecialFolder(SpecialFolder.DocumentsCommon, false)),
                                                            new PathReplaceMapping(TokenAppDataCommon,  GetSpecialFolder(SpecialFolder.AppDataCommon, false)),
                                                            new PathReplaceMapping(TokenProfileCommon,  GetSpecialFolder(SpecialFolder.ProfileCommon, false)),

                                                            // Other keys - system
                                                            new PathReplaceMapping(TokenProgramFilesCommonX86,  GetSpecialFolder(SpecialFolder.ProgramFilesCommonX86)),
                                                            new PathReplaceMapping(TokenProgramFilesX86,        GetSpecialFolder(SpecialFolder.ProgramFilesX86)),

                                                            // Native 64-bit program folders only apply to 64-bit targets.
                                                            // Order matters: the common folder must be checked before its parent.
                                                            new PathReplaceMapping(TokenProgramFilesCommon,     GetSpecialFolder(SpecialFolder.ProgramFilesCommon),
                                                                                   FolderArchScope.Native64Bit),
                                                            new PathReplaceMapping(TokenProgramFiles,           GetSpecialFolder(SpecialFolder.ProgramFiles),
                                                                                   FolderArchScope.Native64Bit),

                                                            new PathReplaceMapping(TokenSysWow64,               GetSpecialFolder(SpecialFolder.SysWOW64)),
                                                            new PathReplaceMapping(TokenSystem,                 GetSpecialFolder(SpecialFolder.System),
                                                                                   FolderArchScope.Native64Bit),

                                                            // Other keys - OS/Desktop
                                                            new PathReplaceMapping(TokenWindir,                 GetSpecialFolder(SpecialFolder.OS)),
                                                            new PathReplaceMapping(TokenSysDrive,               Environment.GetEnvironmentVariable("SystemDrive")),

                                                            // Shared directories
                                                            new PathReplaceMapping(TokenSendTo,                 Environment.GetFolderPath(Environment.SpecialFolder.SendTo)),
                                                            new PathReplaceMapping(TokenSendToCommon,           Environment.GetFolderPath(Environment.SpecialFolder.SendTo)),
        };

        /// <summary>
        /// The table read by every folder conversion; it starts as DefaultMappings and
        /// AssignEnvironmentMappings replaces it as a whole.
        /// </summary>
        private static PathReplaceMapping[] Mappings = DefaultMappings;

        /// <summary>
        /// Static initializers run in textual order, so this runs after DefaultMappings is built;
        /// host stats cached by GetSpecialFolder during that build are cleared here, and Env
        /// fetches them again on first use.
        /// </summary>
        private static EnvironmentStats _env = null;
        /// <summary>
        /// Read only by GetSpecialFolder to decide whether the 64-bit-only folders exist; it falls
        /// back to the host's stats when nothing has been assigned.
        /// </summary>
        private static EnvironmentStats Env
        {
            get
            {
                if (_env == null)
                {
                    // Default to host if we're missing _env
                    _env = EnvironmentStats.FromHost();
                }
                return _env;
            }
        }

        public static void AssignEnvironmentMappings(string sRootPath, EnvironmentStats env)
        {
            // Reset to host OS if called with no args
            if (string.IsNullOrEmpty(sRootPath))
            {
                // Both the table and the stats go back to the host's.
                Mappings = DefaultMappings;
                _env = EnvironmentStats.FromHost();
                return;
            }

            // Check for valid arguments
            if (env == null)
            {
                // Thrown only when a root comes without stats, before the table has been touched.
                throw new ArgumentException("The environment stats must be defined.");
            }

            // Replace path prefixes in all mappings with the root path
            List<PathReplaceMapping> newMappings = new List<PathReplaceMapping>();
            foreach (PathReplaceMapping mapping in DefaultMappings)
            {
                string newPath = Path.Combine(sRootPath, mapping.EnvironmentVariable);
                newMappings.Add(new PathReplaceMapping(mapping.EnvironmentVariable,
                                                       newPath,
                                                       FolderArchScope.AllArchitectures,
                                                       null));
            }
            Mappings = newMappings.ToArray();
            // The supplied stats now steer GetSpecialFolder's 64-bit checks; DefaultMappings was
            // already built and keeps its host paths.
            _env = env;
        }

        /// <summary>
        /// Same as AssignEnvironmentMappings with a null root, so the null env is never checked.
        /// </summary>
        public static void RevertEnvironmentMappings()
        {
            // Revert to default environment mappings
            AssignEnvironmentMappings(null, null);
        }

        public static string UnWowitizeFileSymbols(string sValue)
        {
            return sValue.Replace(TokenProgramFilesX86, TokenProgramFiles).Replace(TokenProgramFilesCommonX86, TokenProgramFilesCommon).Replace(TokenSysWow64, TokenSystem);
        }

        public static string WowitizeFileSymbols(string sPath)
        {
            return sPath.Replace(TokenProgramFiles, TokenProgramFilesX86).Replace(TokenProgramFilesCommon, TokenProgramFilesCommonX86).Replace(TokenSystem, TokenSysWow64);
        }

        /// <summary>
        /// Inserts Wow6432Node after the first listed root the path begins with, compared
        /// case-insensitively. The Classes roots are checked before their Software parents, so
        /// HKEY_LOCAL_MACHINE\Software\Classes\X becomes
        /// HKEY_LOCAL_MACHINE\Software\Classes\Wow6432Node\X. A bare root gains \Wow6432Node, and
        /// paths under no listed root are returned unchanged.
        /// </summary>
        public static string WowitizeRegPathNaive(string sPath)
        {
            foreach (string sPathRoot in new string[] {@"HKEY_LOCAL_MACHINE\Software\Classes"
                                                     , @"HKEY_CURRENT_USER\Software\Classes"
                                                     , @"HKEY_LOCAL_MACHINE\Software",
                                                       @"HKEY_CURRENT_USER\Software"})
            {
                if (sPath.Equals(sPathRoot, StringComparison.OrdinalIgnoreCase))
                {
                    return sPathRoot + @"\Wow6432Node";
                }

                // Requiring a backslash right after the root keeps a sibling such as
                // HKEY_CURRENT_USER\SoftwareX from matching; the bare-root case returned above, so
                // this index is within the string.
                if (sPath.StartsWith(sPathRoot, StringComparison.OrdinalIgnoreCase) && sPath[sPathRoot.Length] == '\\')
                {
                    // A path that ends exactly in "\Wow6432Node" is also recognized as already
                    // converted.
                    if (sPath.Length >= sPathRoot.Length + 1 + @"Wow6432Node".Length &&
                        sPath.Substring(sPathRoot.Length + 1, @"Wow6432Node".Length).Equals(@"Wow6432Node", StringComparison.OrdinalIgnoreCase))
                    {
                        // The next segment starts with Wow6432Node, so the search stops and the
                        // path is returned unchanged below.
                        break;
                    }
                    else
                    {
                        return sPathRoot + @"\Wow6432Node\" + sPath.Substring(sPathRoot.Length + 1);
                    }
                }
            }
            return sPath;
        }

        public static string RevertKeyPath(string oldPath)
        {
            if (oldPath == null)                            // NULL string?  Happens often!  Bail.
                return oldPath;

            foreach (PathReplaceMapping mapping in Mappings)
            {
                if (!string.IsNullOrEmpty(mapping.FullPathFrontSlash))
                {
                    oldPath = Regex.Replace(oldPath, mapping.EnvironmentVariable, mapping.FullPathFrontSlash, RegexOptions.IgnoreCase);
                }
            }

            return oldPath;
        }

        public static string ReplaceKeyPath(string oldPath)
        {
            if (oldPath == null)                            // NULL string?  Happens often!  Bail.
                return oldPath;

            foreach (PathReplaceMapping mapping in Mappings)
            {
                if (!string.IsNullOrEmpty(mapping.FullPathFrontSlash))
                {
                    oldPath = Regex.Replace(oldPath, Regex.Escape(mapping.FullPathFrontSlash), mapping.EnvironmentVariable, RegexOptions.IgnoreCase);
                }
            }

            return oldPath;
        }

        public static string RevertPath(string oldPath, bool honorFolderMapping = false)
        {
            if (string.IsNullOrEmpty(oldPath))                          // Don't handle calls with empty, null strings
                return oldPath;

            foreach (PathReplaceMapping mapping in  Mappings)
            {
                if ((mapping.HonorFolderRedirection == null) ||
                    (mapping.HonorFolderRedirection == honorFolderMapping))
                {
                    if (oldPath.Contains(mapping.EnvironmentVariable))
                    {
                        oldPath = oldPath.Replace(mapping.EnvironmentVariable, mapping.FullPath);

                        // Only the first matching token is replaced; use RevertAllPath to replace all of them.
                        return oldPath;
                    }
                }
            }

            return oldPath;
        }

        public static string RevertAllPath(string oldPath, bool honorFolderMapping = false)
        {
            if (string.IsNullOrEmpty(oldPath))                          // Don't handle calls with empty, null strings
                return oldPath;

            foreach (PathReplaceMapping mapping in Mappings)
            {
                if ((mapping.HonorFolderRedirection == null) ||
                    (mapping.HonorFolderRedirection == honorFolderMapping))
                {
                    if (oldPath.Contains(mapping.EnvironmentVariable))
                    {
                        oldPath = oldPath.Replace(mapping.EnvironmentVariable, mapping.FullPath);
                    }
                }
            }

            return oldPath;
        }
        
        /// <summary>
        /// Uses ArchitectureConverter.CurrentArchitecture as the target via the overload below and
        /// discards the tuples.
        /// </summary>
        public static string ReplacePath(string sOldPath)
        {
            int[] aPathTuples;
            return ReplacePath(sOldPath, out aPathTuples);
        }

        /// <summary>
        /// Same as the overload with tuples, which are discarded here.
        /// </summary>
        public static string ReplacePath(string sOldPath, TargetArchitecture targetArchitecture)
        {
            int[] aPathTuples;
            return ReplacePath(sOldPath, targetArchitecture, out aPathTuples);
        }

        public static string ReplacePath(string oldPath, out int[] aPathTuples)
        {
            return ReplacePath(oldPath, ArchitectureConverter.CurrentArchitecture, out aPathTuples);
        }

        public static string ReplacePath(string oldPath, TargetArchitecture targetArchitecture, out int[] aPathTuples)
        {
            // Uses the shared table, which AssignEnvironmentMappings may have swapped.
            return ReplacePath(oldPath, targetArchitecture, out aPathTuples, Mappings);
        }

        public static string ReplacePath(string oldPath, TargetArchitecture targetArchitecture, out int[] pathTuples, PathReplaceMapping[] mappings)
        {
            // Uses ResolveLongPath, so on Windows each candidate is checked against the real file
            // system.
            return ReplacePath(oldPath, targetArchitecture, out pathTuples, mappings, ResolveLongPath);
        }

        /// <summary>
        /// Resolves the long form of a path.  On platforms other than Windows the path is returned unchanged.
        /// </summary>
        private static uint ResolveLongPath(string path, StringBuilder buffer, uint capacity)
        {
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                // ReplacePath treats a result of 0 as unresolved and a result above the capacity
                // it passes as too long for the buffer.
                return Win32Api.GetLongPathName(path, buffer, capacity);
            }
            // No short-name expansion elsewhere: the resolved path is the candidate itself.
            buffer.Clear();
            buffer.Append(path);
            // Off Windows every non-empty candidate counts as resolved because its length is
            // non-zero, so ReplacePath never truncates there; an empty candidate returns 0.
            return (uint)path.Length;
        }

        private static bool IsUriScheme(string value, int driveIndex)
        {
            // Check for scheme terminator ':' and at least one '/'
            int colonIndex = driveIndex + 1;
            // The caller passes the original text, so forward slashes are still visible here; the
            // length test also keeps both index reads in range.
            if ((colonIndex + 1 >= value.Length) || (value[colonIndex] != ':') || (value[colonIndex + 1] != '/'))
            {
                return false;
            }

            // Scan backwards until we find something that can't be in the scheme.
            int schemeIndex = driveIndex;
            while (schemeIndex > 0)
            {
                char prevChar = value[schemeIndex - 1];
                if (!(char.IsLetterOrDigit(prevChar) || (prevChar == '+') || (prevChar == '-') || (prevChar == '.')))
                {
                    break;
                }
                schemeIndex--;
            }

            // Either we found at least one scheme character, or there was no drive character.
            if (schemeIndex == driveIndex)
            {
                return false;
            }

            // We should have found a boundary character or reached the beginning of the string.
            if ((schemeIndex > 0) &&
                (!char.IsWhiteSpace(value[schemeIndex - 1])) &&
                ("\"'(<>=,".IndexOf(value[schemeIndex - 1]) < 0))
            {
                return false;
            }

            // The name checked includes the matched letter, e.g. "https" from index of 'h' up to
            // the colon.
            return Uri.CheckSchemeName(value.Substring(schemeIndex, colonIndex - schemeIndex));
        }

        /// <summary>
        /// Resolver signature: fills buffer with the resolved long path and returns its length, or
        /// 0 when resolution fails; ReplacePath takes one as a parameter, so another resolver can
        /// be supplied.
        /// </summary>
        internal delegate uint LongPathLookup(string path, StringBuilder buffer, uint capacity);

        internal static string ReplacePath(string oldPath, TargetArchitecture targetArchitecture, out int[] pathTuples, PathReplaceMapping[] mappings, LongPathLookup lookup)
        {
            List<int> paths = new List<int>();

            // Trivial success case
            if ((oldPath == null) || (string.Empty == oldPath))
            {
                pathTuples = paths.ToArray();
                return oldPath;
            }

            if (mappings == null)
            {
                throw new ArgumentNullException("mappings");
            }

            if (lookup == null)
            {
                throw new ArgumentNullException("lookup");
            }

            // The lookup returns 0 when the path could not be resolved.
            StringBuilder sbuf = new StringBuilder(261);

            int lastIndex = 0;
            StringBuilder newPath = new StringBuilder();
            // The regex runs over a backslash-only copy of equal length, so match indexes also
            // address oldPath, and all copied text comes from oldPath, which keeps the caller's
            // slashes.
            string checkArg = oldPath.Replace('/', '\\');

            foreach (Match match in _regExMatchPaths.Matches(checkArg))
            {
                // Uri scheme like "http:" would match the path regex - exclude these matches
                if (IsUriScheme(oldPath, match.Index))
                {
                    // A skipped match is not copied here and lastIndex stays put, so its text goes
                    // out unchanged with the next gap or the final tail.
                    continue;
                }

                // Scope some convenient values
                int index = match.Index;
                newPath.Append(oldPath.Substring(lastIndex, index - lastIndex));  // Add whatever came between this match and the last one
                // lastIndex covers the whole match including trailing whitespace, because that
                // whitespace is appended again after the replacement.
                lastIndex = match.Index + match.Length;

                // Trim the trailing whitespace off the match
                string originalMatch = oldPath.Substring(index, match.Length);
                Match mWhitespace = _regexTrailingWhitespace.Match(originalMatch);
                string strTrailingWhitespace = string.Empty;
                if (mWhitespace.Success)
                {
                    strTrailingWhitespace = mWhitespace.Value;
                    originalMatch = originalMatch.Substring(0, originalMatch.Length - strTrailingWhitespace.Length);
                }

                // Collapse a wildcard drive separator into a colon
                string originalMatchCollapsed = null;

                // Only the first question mark is examined. At index 1 it is the drive separator:
                // C?\dir becomes C:\dir in the collapsed copy only. At index 3 it follows the
                // first separator and is dropped from both copies: C:\?dir becomes C:\dir. Any
                // other position is kept. Both copies stay the same length, so the truncation
                // below can cut them at the same index.
                int idx = originalMatch.IndexOf('?');
                switch (idx)
                {
                    case -1:
                        // No replacement needed
                        originalMatchCollapsed = originalMatch;
                        break;

                    case 1:
                        // Replace wildcard with colon
                        originalMatchCollapsed = originalMatch.Replace('?', ':');
                        break;

                    case 3:
                        // Remove the wildcard
                        originalMatch = originalMatch.Substring(0, idx) + originalMatch.Substring(idx + 1);
                        originalMatchCollapsed = originalMatch;
                        break;

                    default:
                        // Leave as is
                        originalMatchCollapsed = originalMatch;
                        break;
                }

                // The lookup always gets backslash separators.
                string checkPath = originalMatchCollapsed.Replace('/', '\\');

                // Strip off trailing chunks until the lookup can resolve the path.
                StringBuilder trailingDebrisFromGetLongPathName = new StringBuilder();

                // Example: for C:\Windows\notepad.exe extra words the lookup fails. Cuts at the
                // last space set aside " words", then " extra". C:\Windows\notepad.exe then
                // resolves, and the pieces " extra words" are appended after the replacement.
                uint dwCheck = lookup(checkPath, sbuf, 260);
                while (dwCheck == 0 && checkPath.Length > 0)
                {
                    // Nip off the tail of the string (at the last whitespace or path backslash) and try again.
                    int iTruncated = checkPath.LastIndexOfAny(new char[] { ' ', '\\' });
                    if (iTruncated != -1)
                    {
                        // All these path pieces should be placed in front of what was previously chopped off.
                        trailingDebrisFromGetLongPathName.Insert(0, originalMatch.Substring(iTruncated, originalMatch.Length - iTruncated));
                        // Keeps the first iTruncated characters; all three strings are cut alike
                        // because they have equal length.
                        checkPath = checkPath.Substring(0, checkPath.Length - (checkPath.Length - iTruncated));
                        originalMatch = originalMatch.Substring(0, originalMatch.Length - (originalMatch.Length - iTruncated));
                        originalMatchCollapsed = originalMatchCollapsed.Substring(0, originalMatchCollapsed.Length - (originalMatchCollapsed.Length - iTruncated));
                    }
                    else
                    {
                        // With no space or backslash left, the whole remaining match is set aside
                        // and the empty candidate ends the loop; the caller's text then reappears
                        // unchanged through the set-aside pieces.
                        trailingDebrisFromGetLongPathName.Insert(0, originalMatch);
                        checkPath = string.Empty;
                        originalMatchCollapsed = string.Empty;
                        originalMatch = string.Empty;
                    }

                    dwCheck = lookup(checkPath, sbuf, 260);
                }

                // A zero result or one above 260 means unresolved or too long for the buffer; in
                // that case the collapsed text is written, so a '?' drive separator still turns
                // into ':'.
                if (dwCheck != 0 && dwCheck <= 260)
                {
                    // Success case
                    int pathFlags = 0;
                    // Case of the caller's text: C:\WINDOWS gives AllUpper, c:\windows gives
                    // AllLower, and mixed case sets neither.
                    if (originalMatchCollapsed == originalMatchCollapsed.ToUpper())
                    {
                        pathFlags |= (int)PathFlags.AllUpper;
                    }
                    else if (originalMatchCollapsed == originalMatchCollapsed.ToLower())
                    {
                        pathFlags |= (int)PathFlags.AllLower;
                    }

                    // Long form from the lookup, e.g. C:\Program Files\app.exe.
                    string pathThatExists = sbuf.ToString();

                    // Check for forward slash separators. Files in a .iso archive can contain these.
                    char separator = originalMatchCollapsed.Contains('/') ? '/' : '\\';
                    if (separator == '/')
                    {
                        // Converting the long form here keeps the whole replacement in the
                        // caller's forward-slash style.
                        pathThatExists = pathThatExists.Replace('\\', '/');
                    }

                    // Rows that apply to the target and have a folder are tested by a
                    // case-insensitive prefix check that needs a whole segment, so C:\Program
                    // Files (x86)\a does not match C:\Program Files. The loop does not stop at a
                    // hit, but once the value starts with a token a later drive-rooted folder no
                    // longer matches, so the earliest matching row wins. For x86 or AnyCpu targets
                    // the Native64Bit rows are skipped, and a native Program Files path falls
                    // through to a later row such as @SYSDRIVE@.
                    for (int iMapping = 0; iMapping < mappings.Length; iMapping++)
                    {
                        if (mappings[iMapping].AppliesTo(targetArchitecture))
                        {
                            if (!string.IsNullOrEmpty(mappings[iMapping].FullPath))
                            {
                                string mappingPath = mappings[iMapping].FullPath;
                                string baseName = pathThatExists.Replace('/', '\\');
                                if (baseName.Equals(mappingPath, StringComparison.CurrentCultureIgnoreCase)
                                        || baseName.StartsWith(mappingPath + @"\", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    // The remainder is cut by the folder's length and is empty
                                    // when the path equals the folder, which leaves just the
                                    // token.
                                    string strRemaining = pathThatExists.Substring(mappings[iMapping].FullPath.Length);
                                    if (strRemaining.Length > 0)
                                    {
                                        if ((strRemaining[0] == '\\') || (strRemaining[0] == '/'))
                                        {
                                            // With separator '/', a remainder \a.txt becomes
                                            // /a.txt; the rest of the remainder already uses the
                                            // separator chosen above.
                                            strRemaining = separator + strRemaining.Substring(1);
                                        }
                                    }

                                    pathThatExists = mappings[iMapping].EnvironmentVariable + strRemaining;
                                }
                            }
                        }
                    }

                    // sbuf still holds the long form, not the tokenized value; a match shorter
                    // than it, such as 19 against 24 characters in the example above, is flagged
                    // as using short names.
                    if (originalMatchCollapsed.Length < sbuf.Length)
                        pathFlags |= (int)PathFlags.ShortPaths;

                    // Tuple order is flags, start offset in the output built so far, then length
                    // of the replacement text.
                    paths.Add(pathFlags);
                    paths.Add(newPath.Length);
                    paths.Add(pathThatExists.Length);

                    newPath.Append(pathThatExists);
                }
                else
                {
                    // Unresolvable or too long: keep the match as is
                    newPath.Append(originalMatchCollapsed);
                }

                // Add the pieces that got stripped off of the end of the match
                newPath.Append(trailingDebrisFromGetLongPathName.ToString());

                // Whitespace trimmed before the lookup goes last, after any set-aside pieces,
                // restoring the original order.
                newPath.Append(strTrailingWhitespace);
            }

            // Copies everything after the last path-like match, including any matches skipped as
            // URIs.
            newPath.Append(oldPath.Substring(lastIndex, oldPath.Length - lastIndex));
            oldPath = newPath.ToString();

            pathTuples = paths.ToArray();

            return oldPath;
        }

        #region WinAPI

        /// <summary>
        /// Off Windows this returns an empty string, so rows built from it drop out of ReplacePath.
        /// On Windows it asks the shell for the folder, with SHGFP_TYPE_DEFAULT selecting the
        /// default location instead of the current, possibly redirected one.
        /// </summary>
        private static string _GetSpecialFolder(Win32Api.SpecialFolder folder, bool honorFolderRedirection)
        {
            if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                return string.Empty;
            }

            Int32 wFlags = 0;
            StringBuilder szPath = new StringBuilder(261);

            if (!honorFolderRedirection)
                wFlags = 1;     // SHGFP_TYPE_DEFAULT
            Win32Api.SHGetFolderPath(IntPtr.Zero, folder, IntPtr.Zero, wFlags, szPath);
            return szPath.ToString();
        }

        #endregion

        /// <summary>
        /// For getting specific types of environment variables
        /// </summary>
        /// <param name="folder">an enum with various types of folders included</param>
        /// <param name="honorFolderRedirection">true to return the redirected location of the folder</param>
        /// <returns>The requested folder's path</returns>
        public static string GetSpecialFolder(SpecialFolder folder, bool honorFolderRedirection = false)
        {
            switch (folder)
            {
                case SpecialFolder.System:
                    return _GetSpecialFolder(Win32Api.SpecialFolder.CSIDL_SYSTEM, honorFolderRedirection);

                // On a 64-bit environment this is %windir%\SysWOW64; otherwise it is the plain
                // system folder, so @SYSWOW64@ and @SYSTEM@ name the same folder, and @SYSWOW64@
                // comes first in the table.
                case SpecialFolder.SysWOW64: {
                    // The WOW64 directory only exists on a 64-bit environment.
                    bool is64BitEnvironment = Env.Architecture == OSArchitecture.x64 || Env.Architecture == OSArchitecture.Arm64;
                    if (is64BitEnvironment)
                    {
                        return Path.Combine(Environment.ExpandEnvironmentVariables("%windir%"), "SysWOW64");
                    }
                    return _GetSpecialFolder(Win32Api.SpecialFolder.CSIDL_SYSTEM, honorFolderRedirection);
                }

                case SpecialFolder.OS:
                    return _GetSpecialFolder(Win32Api.SpecialFolder.CSIDL_WINDOWS, honorFolderRedirection);

                case SpecialFolder.ProgramFilesCommon:
                    return _GetSpecialFolder(Win32Api.SpecialFolder.CSIDL_PROGRAM_FILES_COMMON, honorFolderRedirection);

                case SpecialFolder.ProgramFiles:
                    return _GetSpecialFolder(Win32Api.SpecialFolder.CSIDL_PROGRAM_FILES, honorFolderRedirection);

                // Same 64-bit test; elsewhere it falls back to the native common program files
                // folder, so the X86 and native tokens share one path.
                case SpecialFolder.ProgramFilesCommonX86: {
                    // Program Files (x86) only exists on a 64-bit environment.
                    bool is64BitEnvironment = Env.Architecture == OSArchitecture.x64 || Env.Architecture == OSArchitecture.Arm64;
                    if (is64BitEnvironment)
                    {
                        return Environment.ExpandEnvironmentVariables("%CommonProgramFiles(x86)%");
                    }
                    return _GetSpecialFolder(Win32Api.SpecialFolder.CSIDL_PROGRAM_FILES_COMMON, honorFolderRedirection);
                }

                // Same 64-bit test and fallback as above, for the program files folder itself.
                case SpecialFolder.ProgramFilesX86: {
                    // Program Files (x86) only exists on a 64-bit environment.
                    bool is64BitEnvironment = Env.Architecture == OSArchitecture.x64 || Env.Architecture == OSArchitecture.Arm64;
                    if (is64BitEnvironment)
                    {
                        return Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%");
                    }
                    return _GetSpecialFolder(Win32Api.SpecialFolder.CSIDL_PROGRAM_FILES, honorFolderRedirection);
                }

                case SpecialFolder.AppDataLocal:
                    return _GetSpecialFolder(Win32Api.SpecialFolder.CSIDL_LOCAL_APPDATA, honorFolderRedirection);
                
                // The known folder is queried by the case's GUID, with an extra flag bit set when
                // redirection is not honored. The shell-allocated string is copied into a managed
                // string, then freed with FreeCoTaskMem. Any exception, such as the shell library
                // failing to load, gives an empty string.
                case SpecialFolder.AppDataLocalLow:
                    Guid appDataLocalLowGuid = new Guid("A520A1A4-1780-4FF6-BD18-167343C5AF16");
                    try
                    {
                        IntPtr pszPath;
                        uint dwFlags = 0;
                        if (!honorFolderRedirection)
                        {
                            dwFlags |= (uint)0x00000400;
                        }
                        SHGetKnownFolderPath(appDataLocalLowGuid, dwFlags, IntPtr.Zero, out pszPath);

                        string sPath = Marshal.PtrToStringUni(pszPath);
                        Marshal.FreeCoTaskMem(pszPath);

                        return sPath;
                    }
                    catch (Exception)
                    {
                        return "";
                    }

                case SpecialFolder.Startup:
                    return _GetSpecialFolder(Win32Api.SpecialFolder.CSIDL_STARTUP, honorFolderRedirection);

                case SpecialFolder.Programs:
                    return _GetSpecialFolder(Win32Api.SpecialFolder.CSIDL_PROGRAMS, honorFolderRedirection);

                case SpecialFolder.StartMenu:
                    return _GetSpecialFolder(Win32Api.SpecialFolder.CSIDL_STARTMENU, honorFolderRedirection);

                case SpecialFolder.Desktop:
                    return _GetSpecialFolder(Win32Api.SpecialFolder.CSIDL_DESKTOPDIRECTORY, honorFolderRedirection);

                case SpecialFolder.Templates:
                    return _GetSpecialFolder(Win32Api.SpecialFolder.CSIDL_TEMPLATES, honorFolderRedirection);

                case SpecialFolder.Favorites:
                    return _GetSpecialFolder(Win32Api.SpecialFolder.CSIDL_FAVORITES, honorFolderRedirection);

                case SpecialFolder.AppData:
                    return _GetSpecialFolder(Win32Api.SpecialFolder.CSIDL_APPDATA, honorFolderRedirection);

                case SpecialFolder.Pictures:
                    return _GetSpecialFolder(Win32Api.SpecialFolder.CSIDL_MYPICTURES, honorFolderRedirection);

                case SpecialFolder.Music:
                    return _GetSpecialFolder(Win32Api.SpecialFolder.CSIDL_MYMUSIC, honorFolderRedirection);

                case SpecialFolder.Documents:
                    return _GetSpecialFolder(Win32Api.SpecialFolder.CSIDL_PERSONAL, honorFolderRedirection);

                case SpecialFolder.Profile:
                    return _GetSpecialFolder(Win32Api.SpecialFolder.CSIDL_PROFILE, honorFolderRedirection);

                case SpecialFolder.StartupCommon:
                    return _GetSpecialFolder(Win32Api.SpecialFolder.CSIDL_COMMON_STARTUP, honorFolderRedirection);

                case SpecialFolder.ProgramsCommon:
                    return _GetSpecialFolder(Win32Api.SpecialFolder.CSIDL_COMMON_PROGRAMS, honorFolderRedirection);

                case SpecialFolder.StartMenuCommon:
                    return _GetSpecialFolder(Win32Api.SpecialFolder.CSIDL_COMMON_STARTMENU, honorFolderRedirection);

                case SpecialFolder.DesktopCommon:
                    return _GetSpecialFolder(Win32Api.SpecialFolder.CSIDL_COMMON_DESKTOPDIRECTORY, honorFolderRedirection);

                case SpecialFolder.TemplatesCommon:
                    return _GetSpecialFolder(Win32Api.SpecialFolder.CSIDL_COMMON_TEMPLATES, honorFolderRedirection);

                case SpecialFolder.FavoritesCommon:
                    return _GetSpecialFolder(Win32Api.SpecialFolder.CSIDL_COMMON_FAVORITES, honorFolderRedirection);

                case SpecialFolder.AppDataCommon:
                    return _GetSpecialFolder(Win32Api.SpecialFolder.CSIDL_COMMON_APPDATA, honorFolderRedirection);

                case SpecialFolder.PicturesCommon:
                    return _GetSpecialFolder(Win32Api.SpecialFolder.CSIDL_COMMON_PICTURES, honorFolderRedirection);

                case SpecialFolder.MusicCommon:
                    return _GetSpecialFolder(Win32Api.SpecialFolder.CSIDL_COMMON_MUSIC, honorFolderRedirection);

                case SpecialFolder.DocumentsCommon:
                    return _GetSpecialFolder(Win32Api.SpecialFolder.CSIDL_COMMON_DOCUMENTS, honorFolderRedirection);

                case SpecialFolder.SysDrive:
                    // Read from the environment; null when the variable is unset, which the
                    // mapping constructor accepts, and honorFolderRedirection plays no part here.
                    return Environment.GetEnvironmentVariable("SystemDrive");
                
                // Both tokens resolve to the same per-user SendTo folder.
                case SpecialFolder.SendTo: 
                case SpecialFolder.SendToCommon:
                    return Environment.GetFolderPath(Environment.SpecialFolder.SendTo);

                case SpecialFolder.ProfileCommon:
                    // Read from the PUBLIC variable; null when it is unset, like SysDrive above.
                    return Environment.GetEnvironmentVariable("PUBLIC");

                case SpecialFolder.Videos:
                    return _GetSpecialFolder(Win32Api.SpecialFolder.CSIDL_MYVIDEO, honorFolderRedirection);

                // Same known-folder pattern as AppDataLocalLow, with this case's own GUID.
                case SpecialFolder.Downloads:
                    Guid downloadsGuid = new Guid("374DE290-123F-4565-9164-39C4925E467B");
                    try
                    {
                        IntPtr pszPath;
                        uint dwFlags = 0;
                        if (!honorFolderRedirection)
                        {
                            dwFlags |= (uint)0x00000400;
                        }
                        SHGetKnownFolderPath(downloadsGuid, dwFlags, IntPtr.Zero, out pszPath);

                        string sPath = Marshal.PtrToStringUni(pszPath);
                        Marshal.FreeCoTaskMem(pszPath);

                        return sPath;
                    }
                    catch (Exception)
                    {
                        return "";
                    }

                default:
                    throw new Exception("Unimplemented special folder!");
            }
        }

        /// <summary>
        /// The GUID is marshalled as a pointer to the struct; pszPath receives a shell-allocated
        /// string that the caller must free.
        /// </summary>
        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr pszPath);

        #region Registry

        // Convert the given subset of HK*_ROOT into their respective HK* token
        public static string GetVirtualRegPathFromNative(string sRegPath)
        {
            // Replacements are ordinal and case-sensitive, so hkey_local_machine is left alone;
            // none of the four root names occurs inside another, so their order does not change
            // the result.
            return sRegPath.Replace("HKEY_CLASSES_ROOT", TokenHKCR)
                           .Replace("HKEY_CURRENT_USER", TokenHKCU)
                           .Replace("HKEY_LOCAL_MACHINE", TokenHKLM)
                           .Replace("HKEY_USERS", TokenHKU);
        }

        /// <summary>
        /// Finds the first row with exactly this token; First throws InvalidOperationException when
        /// no row has it. After AssignEnvironmentMappings every row is AllArchitectures, so the
        /// result is then false.
        /// </summary>
        public static bool IsNative64BitRoot(string root)
        {
            return Mappings.First(m => m.EnvironmentVariable == root).ArchScope == FolderArchScope.Native64Bit;
        }

        public static string GetNativeRegPathFromVirtual(string sRegPath)
        {
            // Inverse of GetVirtualRegPathFromNative, e.g. @HKLM@\Software becomes
            // HKEY_LOCAL_MACHINE\Software.
            return sRegPath.Replace(TokenHKCR, "HKEY_CLASSES_ROOT")
                           .Replace(TokenHKCU, "HKEY_CURRENT_USER")
                           .Replace(TokenHKLM, "HKEY_LOCAL_MACHINE")
                           .Replace(TokenHKU, "HKEY_USERS");
        }

        /// <summary>
        /// Get registry key corresponding to the given path that may contain any of @HKLM@, @HKCU@, @HKCR@, and @HKU@ on its root
        /// </summary>
        /// <param name="sSymbolicPath"></param>
        /// <returns></returns>
        public static RegistryKey GetRegKeyFromPath(string sSymbolicPath)
        {
            // Folder tokens are first expanded to forward-slash folder paths, which the backslash
            // split below leaves inside one key name; the registry tokens are not in the table, so
            // they are left in place.
            sSymbolicPath = RevertKeyPath(sSymbolicPath);

            // Split symbolic path into root and subkey
            int idxBackslash = sSymbolicPath.IndexOf('\\');
            // Text before the first backslash must equal one of the four registry tokens exactly;
            // with no backslash the whole path is the root and the root key itself is returned.
            string sRootToken = (idxBackslash == -1) ? sSymbolicPath : sSymbolicPath.Substring(0, idxBackslash);
            string sSubKey = (idxBackslash == -1) ? string.Empty : sSymbolicPath.Substring(idxBackslash + 1);

            RegistryKey key = _RootTokenToKey(sRootToken);

            // Check for bad root
            if (key == null)
            {
                // Anything other than the four tokens, including a differently cased token, ends
                // here.
                throw new ArgumentException(string.Format(Messages.ConfigBadPath, sSymbolicPath));
            }

            // Append subkey path
            if (!string.IsNullOrEmpty(sSubKey))
            {
                try
                {
                    // Opened read-only; a missing subkey yields null, and an exception is traced
                    // and also yields null, so callers must test for null.
                    key = key.OpenSubKey(sSubKey);
                }
                catch (Exception e)
                {
                    key = null;
                    Trace.WriteLine(string.Format("Exception while getting registry key from path '{0}': {1}", sSymbolicPath, e));
                }
            }

            return key;
        }

        public static RegistryKey GetRegKeyFromRegexPath(string sRegexPath)
        {
            // Split symbolic path into root and subkey
            var splitRegexPath = sRegexPath.Split(new[] { @"\\" }, StringSplitOptions.RemoveEmptyEntries);

            var rootToken = splitRegexPath[0];

            Regex rootRegEx = new Regex(rootToken);

            foreach (var token in new string[] { TokenHKCU, TokenHKLM, TokenHKCR, TokenHKU })
            {
                // The regex's first match must span the whole token, so @HK.*@ accepts all four
                // roots while HK alone accepts none.
                if (rootRegEx.IsMatch(token) && (rootRegEx.Match(token).Length == token.Length))
                {
                    RegistryKey rootKey = _RootTokenToKey(token);

                    if (rootKey == null)
                    {
                        throw new ArgumentException(string.Format(Messages.ConfigBadPath, sRegexPath));
                    }

                    // Segments from index 1 onward are matched below this root.
                    RegistryKey foundKey = _RecurseRegexPath(rootKey, splitRegexPath, 1);

                    if (foundKey != null)
                        return foundKey;
                }
            }

            return null;
        }

        #region Private methods

        /// <summary>
        /// Exact, case-sensitive match on the four registry tokens; any other text gives null.
        /// </summary>
        private static RegistryKey _RootTokenToKey(string sRootToken)
        {
            switch (sRootToken)
            {
                case TokenHKCU:
                    return Registry.CurrentUser;
                case TokenHKLM:
                    return Registry.LocalMachine;
                case TokenHKCR:
                    return Registry.ClassesRoot;
                case TokenHKU:
                    return Registry.Users;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Depth-first search: at each level, every subkey whose name the segment's regex fully
        /// matches is tried in GetSubKeyNames order, and the first branch that matches all
        /// remaining segments returns its deepest key. When the segments run out, the current key
        /// is the result.
        /// </summary>
        private static RegistryKey _RecurseRegexPath(RegistryKey key, string[] aRegexPathParts, int iIndex)
        {
            if (iIndex >= aRegexPathParts.Length)
            {
                return key;
            }
            else
            {
                Regex currRegex = new Regex(aRegexPathParts[iIndex]);

                foreach (var subKeyName in key.GetSubKeyNames())
                {
                    if (currRegex.IsMatch(subKeyName) && (currRegex.Match(subKeyName).Length == subKeyName.Length))
                    {

                        // Descends one level; a branch that fails returns null and the loop tries
                        // the next matching subkey.
                        RegistryKey foundKey = _RecurseRegexPath(key.OpenSubKey(subKeyName), aRegexPathParts, iIndex + 1);

                        if (foundKey != null)
                            return foundKey;
                    }
                }
            }

            return null;
        }
        #endregion Private methods

        #endregion Registry

        public static bool HasSameRoot(string sPhysicalPath, TargetArchitecture arch, VirtualNode nodeRoot)
        {
            // revertPath the input name
            string sVirtualPath = RevertPath(nodeRoot.Name, false);

            // Special case for sysDrive check - make sure sysDrive ends with a backslash,
            //  otherwise the root of the drive would not be recognized as being on the sysDrive.
            if (nodeRoot.Name == TokenSysDrive)
            {
                // Without the backslash, C: alone has no separator, so the path regex would not
                // match it and it would never equal a tokenized prefix.
                sVirtualPath = sVirtualPath + "\\";
            }

            // Replace any path elements with their token form
            //   so we can do a simple String comparison below.
            string sBaseChecker = ReplacePath(sVirtualPath, arch);

            // Both sides use the same architecture, so a Native64Bit folder is tokenized on both
            // sides or on neither.
            return (ReplacePath(sPhysicalPath, arch).StartsWith(sBaseChecker));
        }

        /// <summary>
        /// Lists the current table, one line per row, each from PathReplaceMapping.ToString.
        /// </summary>
        public static string ToString()
        {
            StringBuilder builder = new StringBuilder();
            foreach (PathReplaceMapping mapping in Mappings)
            {
                builder.AppendLine(mapping.ToString());
            }
            return builder.ToString();
        }
    }
}
