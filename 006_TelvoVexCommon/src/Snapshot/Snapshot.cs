using System;
using System.IO;
using Braretro.Common.Utility;

namespace TelvoVex.Common.Snapshot
{
    /// <summary>Where the studio keeps a user's snapshot files and their logs.</summary>
    public static class Snapshot
    {
        public static String RootUserSavePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    AppSettings.Publisher, AppSettings.ProductName);
            }
        }
    }
}
