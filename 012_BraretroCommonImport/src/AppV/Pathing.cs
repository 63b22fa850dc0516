/*
 * Expands AppV folder tokens written as [{Name}] into the @...@ placeholders listed in PathTokens.
 * LoadPathTokens builds one compiled, case-insensitive regex per table entry, and
 * ReplacePathTokens runs them over a string in turn. The table and the regex list are static and
 * shared by every caller, so LoadPathTokens must run before any replacement. Calling it again for
 * another package changes the AppVPackageRoot result for all later calls.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Braretro.Common.Utility;

namespace Braretro.Common.Import.AppV
{
    public class Pathing
    {
        // This table contains basic path tokens. It acts as a good static reference
        // for generating the dynamic values in the Pathing toke table below.
        public static Dictionary<string, string> PathTokens = new Dictionary<string, string>(new EqualityCompareNoCase())
        {
            // Cross OS / Common paths
            { "AccountPictures",                   @"@APPDATA@\Microsoft\Windows\AccountPictures" },
            { "Administrative Tools",              @"@APPDATA@\Microsoft\Windows\Start Menu\Programs\Administrative Tools" },
            { "AppData",                           @"@APPDATA@" },
            { "AppVAllUsersDir",                   @"@PROFILECOMMON@" },
            { "AppVPackageDrive",                  @"@SYSDRIVE@" },
            { "AppVPackageRoot",                   @"@APPDIR@" },
            { "AppVSystem32Catroot",               @"@SYSTEM@\catroot" },
            { "AppVSystem32Catroot2",              @"@SYSTEM@\catroot2" },
            { "AppVSystem32DriversEtc",            @"@SYSTEM@\drivers\etc" },
            { "AppVSystem32Driverstore",           @"@SYSTEM@\driverstore" },
            { "AppVSystem32Logfiles",              @"@SYSTEM@\logfiles" },
            { "AppVSystem32Spool",                 @"@SYSTEM@\spool" },
            { "Application Shortcuts",             @"@APPDATALOCAL@\Microsoft\Windows\Application Shortcuts" },
            { "CD Burning",                        @"@APPDATALOCAL@\Microsoft\Windows\Burn\Burn" },
            { "Cache",                             @"@APPDATALOCAL@\Microsoft\Windows\Temporary Internet Files" },
            { "Common Administrative Tools",       @"@APPDATACOMMON@\Microsoft\Windows\Start Menu\Programs\Administrative Tools" },
            { "Common AppData",                    @"@APPDATACOMMON@" },
            { "Common Desktop",                    @"@DESKTOPCOMMON@" },
            { "Common Documents",                  @"@DOCUMENTSCOMMON@" },
            { "Common Favorites",                  @"@FAVORITESCOMMON@" },
            { "Common Programs",                   @"@PROGRAMSCOMMON@" },
            { "Common Start Menu",                 @"@STARTMENUCOMMON@" },
            { "Common Startup",                    @"@STARTUPCOMMON@" },
            { "Common Templates",                  @"@TEMPLATESCOMMON@" },
            { "CommonDownloads",                   @"@PROFILECOMMON@\Downloads" },
            { "CommonMusic",                       @"@MUSICCOMMON@" },
            { "CommonPictures",                    @"@PICTURESCOMMON@" },
            { "CommonRingtones",                   @"@APPDATACOMMON@\Microsoft\Windows\Ringtones" },
            { "CommonVideo",                       @"@PROFILECOMMON@\Videos" },
            { "Contacts",                          @"@PROFILE@\Contacts" },
            { "Cookies",                           @"@APPDATA@\Microsoft\Windows\Cookies" },
            { "CredentialManager",                 @"@APPDATA@\Microsoft\Credentials" },
            { "CryptoKeys",                        @"@APPDATA@\Microsoft\Crypto" },
            { "Desktop",                           @"@DESKTOP@" },
            { "Device Metadata Store",             @"@APPDATACOMMON@\Microsoft\Windows\DeviceMetadataStore" },
            { "DocumentsLibrary",                  @"@APPDATA@\Microsoft\Windows\Libraries\Documents.library-ms" },
            { "Downloads",                         @"@DOWNLOADS@" },
            { "DpapiKeys",                         @"@APPDATA@\Microsoft\Protect" },
            { "Favorites",                         @"@FAVORITES@" },
            { "Fonts",                             @"@WINDIR@\Fonts" },
            { "GameTasks",                         @"@APPDATALOCAL@\Microsoft\Windows\GameExplorer" },
            { "History",                           @"@APPDATALOCAL@\Microsoft\Windows\History" },
            { "ImplicitAppShortcuts",              @"@APPDATA@\Microsoft\Internet Explorer\Quick Launch\User Pinned\ImplicitAppShortcuts" },
            { "Libraries",                         @"@APPDATA@\Microsoft\Windows\Libraries" },
            { "Links",                             @"@PROFILE@\Links" },
            { "Local AppData",                     @"@APPDATALOCAL@" },
            { "LocalAppDataLow",                   @"@APPDATALOCALLOW@" },
            { "MusicLibrary",                      @"@APPDATA@\Microsoft\Windows\Libraries\Music.library-ms" },
            { "My Music",                          @"@MUSIC@" },
            { "My Pictures",                       @"@PICTURES@" },
            { "My Video",                          @"@VIDEOS@" },
            { "NetHood",                           @"@APPDATA@\Microsoft\Windows\Network Shortcuts" },
            { "Personal",                          @"@DOCUMENTS@" },
            { "PicturesLibrary",                   @"@APPDATA@\Microsoft\Windows\Libraries\Pictures.library-ms" },
            { "Podcast Library",                   @"@APPDATA@\Microsoft\Windows\Libraries\Podcasts.library-ms" },
            { "Podcasts",                          @"@PROFILE@\Podcasts" },
            { "PrintHood",                         @"@APPDATA@\Microsoft\Windows\Printer Shortcuts" },
            { "Profile",                           @"@PROFILE@" },
            { "ProgramFiles",                      @"@PROGRAMFILES@" },
            { "ProgramFilesCommon",                @"@PROGRAMFILESCOMMON@" },
            { "ProgramFilesCommonX64",             @"@PROGRAMFILESCOMMON@" },
            { "ProgramFilesCommonX86",             @"@PROGRAMFILESCOMMONX86@" },
            { "ProgramFilesX64",                   @"@PROGRAMFILES@" },
            { "ProgramFilesX86",                   @"@PROGRAMFILESX86@" },
            { "Programs",                          @"@APPDATA@\Microsoft\Windows\Start Menu\Programs" },
            { "Public",                            @"@PROFILECOMMON@" },
            { "PublicAccountPictures",             @"@PROFILECOMMON@\AccountPictures" },
            { "PublicGameTasks",                   @"@APPDATACOMMON@\Microsoft\Windows\GameExplorer" },
            { "PublicLibraries",                   @"@PROFILECOMMON@\Libraries" },
            { "Quick Launch",                      @"@APPDATA@\Microsoft\Internet Explorer\Quick Launch" },
            { "Recent",                            @"@APPDATA@\Microsoft\Windows\Recent" },
            { "RecordedTVLibrary",                 @"@PROFILECOMMON@\Libraries\RecordedTV.library-ms" },
            { "ResourceDir",                       @"@WINDIR@\resources" },
            { "Ringtones",                         @"@APPDATALOCAL@\Microsoft\Windows\Ringtones" },
            { "Roamed Tile Images",                @"@APPDATALOCAL@\Microsoft\Windows\RoamedTileImages" },
            { "Roaming Tiles",                     @"@APPDATALOCAL@\Microsoft\Windows\RoamingTiles" },
            { "SavedGames",                        @"@PROFILE@\Saved Games" },
            { "Searches",                          @"@PROFILE@\Searches" },
            { "SendTo",                            @"@APPDATA@\Microsoft\Windows\SendTo" },
            { "Start Menu",                        @"@APPDATA@\Microsoft\Windows\Start Menu" },
            { "Startup",                           @"@APPDATA@\Microsoft\Windows\Start Menu\Programs\Startup" },
            { "System",                            @"@SYSWOW64@" },
            { "SystemCertificates",                @"@APPDATA@\Microsoft\SystemCertificates" },
            { "SystemX86",                         @"@SYSTEM@" },
            { "Templates",                         @"@APPDATA@\Microsoft\Windows\Templates" },
            { "User Pinned",                       @"@APPDATA@\Microsoft\Internet Explorer\Quick Launch\User Pinned" },
            { "UserProfiles",                      @"@SYSDRIVE@\Users" },
            { "VideosLibrary",                     @"@APPDATA@\Microsoft\Windows\Libraries\Videos.library-ms" },
            { "Windows",                           @"@WINDIR@" },
        };
 
        #region PathToken cache

        /// <summary>
        /// Holds one compiled regex per PathTokens entry, in the dictionary's enumeration order.
        /// The list is empty until LoadPathTokens runs, and until then ReplacePathTokens returns
        /// its input unchanged.
        /// </summary>
        private static List<BraretroTokenRegex> PathTokenRegExs = new List<BraretroTokenRegex>();

        private class BraretroTokenRegex
        {
            public string Token { get; set; }
            public Regex Regex { get; set; }

            public BraretroTokenRegex(string token, Regex regex)
            {
                this.Token = token;
                this.Regex = regex;
            }
        }
       
        #endregion

        /// <summary>
        /// Converts the static list of paths to the dynamic TokenRegEx list for replacement parsing
        /// </summary>
        /// <param name="rootVFSPath"></param>
        public static void LoadPathTokens(string rootVFSPath)
        {
            // A non-empty rootVFSPath overwrites the AppVPackageRoot entry in the shared table,
            // and the new value stays for later calls. A null or empty rootVFSPath keeps whatever
            // value is there, initially @APPDIR@. Example: after LoadPathTokens(@"C:\Pkg\Root"),
            // "[{AppVPackageRoot}]\bin\a.exe" expands to "C:\Pkg\Root\bin\a.exe".
            if (!string.IsNullOrEmpty(rootVFSPath))
                PathTokens["AppVPackageRoot"] = rootVFSPath;

            // Pre-compile token replacements
            // Faster to keep an array of pre-compiled tokens than to to
            // do regex compilation at runtime.
            PathTokenRegExs.Clear();
            foreach (KeyValuePair<string, string> pair in PathTokens)
            {
                // For key "Common AppData" the pattern is \[{Common AppData}\], which matches the
                // literal text "[{Common AppData}]" in any letter case. The braces are literal
                // because they do not form a quantifier. Keys are inserted unescaped, which works
                // because the table's keys hold only letters, digits and spaces. Each call
                // compiles every regex again.
                var regex = new Regex(@"\[{" + pair.Key + "}\\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
                // Every call rebuilds the list with one entry per table key.
                PathTokenRegExs.Add(new BraretroTokenRegex(pair.Value, regex));
            }
        }

        public static string ReplacePathTokens(string source)
        {
            foreach (BraretroTokenRegex tm in PathTokenRegExs)
                source = tm.Regex.Replace(source, tm.Token);

            return source;
        }
    }
}
