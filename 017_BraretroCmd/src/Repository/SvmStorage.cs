/*
 * Maps an image hash to its .svm file, named by the hash's string form, under either the per-user
 * or the all-users images folder, and finds which of the two actually holds it.
 */
using System.IO;
using Braretro.Cmd.Images;
using PelvaZa.Config;
using Braretro.Common.Utility;
using PelvaZa;

namespace Braretro.Cmd.Repository
{
    public class SvmStorage
    {
        public const string SvmExtension = ".svm";

        /// <summary>
        /// Looks only in the per-user folder.
        /// </summary>
        public static bool Exists(Hash hash)
        {
            return LongFile.FileExists(GetPath(hash));
        }

        public static bool Exists(Hash hash, bool allUsers)
        {
            return LongFile.FileExists(GetSvmPath(hash, allUsers).FilePath);
        }

        public static SvmPath FindSvmPath(Hash hash)
        {
            return FindSvmPath(hash, false);
        }

        /// <summary>
        /// Checks the requested scope first; only while AllUsers.Enabled is false does it also try
        /// the other scope, and it returns null if no file is found. Example: a hash stored only in
        /// the all-users folder, asked for with allUsers false, is found only while
        /// AllUsers.Enabled is false.
        /// </summary>
        public static SvmPath FindSvmPath(Hash hash, bool allUsers)
        {
            var path = GetSvmPath(hash, allUsers);
            if (LongFile.FileExists(path.FilePath))
            {
                return path;
            }
            if (!AllUsers.Enabled)
            {
                path = GetSvmPath(hash, !allUsers);
                if (LongFile.FileExists(path.FilePath))
                {
                    return path;
                }
            }
            return null;
        }

        public static string GetPath(Hash hash)
        {
            return GetSvmPath(hash, false).FilePath;
        }

        public static SvmPath GetSvmPath(Hash hash, bool allUsers)
        {
            string fileName = hash + SvmExtension;
            string _fullPath;
            if (allUsers)
            {
                _fullPath = Path.Combine(Paths.CurrentAllUsers.ImagesDir, fileName);
            }
            else
            {
                _fullPath = Path.Combine(Paths.Current.ImagesDir, fileName);
            }
            return new SvmPath(_fullPath, allUsers);
        }
    }
}
