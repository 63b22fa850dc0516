/*
 * Static helpers that open a URL, upload a build log when settings allow it, and choose a numbered
 * file path that does not exist yet.
 */
using System.Diagnostics;
using System.Security.AccessControl;
using System.IO;
using Braretro.Common.Utility;
using Braretro.Common.Shared;
using PelvaZa.Config;
using TelvoVex.Common.Utility;
using PelvaZa.Core;
using TelvoVex.Common.Logging;
using TelvoVex.Licensing;

namespace TelvoVex.Common.Utility
{
    public static class Util
    {
        public static void OpenUrl( string url )
        {
            // Null or empty URLs are ignored, and any exception while starting the URL is caught
            // and discarded.
            if ( string.IsNullOrEmpty( url ) )
            {
                return;
            }
            try
            {
                using ( new StartNoSpawnVm() )
                {
                    Process.Start( url );
                }
            }
            catch
            {
            }
        }

        public static void PostbuildUploadBuildLogIf( Configuration c, Stream s )
        {
            // The log is uploaded only when CommonSettings.PhoneHome is true and
            // LicenseManager.DrmFree is false.
            if ( CommonSettings.PhoneHome && !LicenseManager.DrmFree )
            {
                WebLogging.BuildLog( c, s );
            }
        }

        public static string GetVersionedPath( string basePath )
        {
            string dirPath = Path.GetDirectoryName( basePath );
            string baseFile = Path.GetFileNameWithoutExtension( basePath );
            string ext = Path.GetExtension( basePath );
            string format = baseFile + "{0}" + ext;
            string tentativePath = Path.Combine( dirPath, string.Format( format, string.Empty ) );
            // Numbering starts at 2 and counts up until a free name is found. For example, if
            // "C:\out\build.log" and "C:\out\build-2.log" both exist, the result is
            // "C:\out\build-3.log".
            for ( int count = 2; LongFile.FileExists( tentativePath ); ++count )
            {
                tentativePath = Path.Combine( dirPath, string.Format( format, "-" + count.ToString() ) );
            }
            return ( tentativePath );
        }
    }
}
