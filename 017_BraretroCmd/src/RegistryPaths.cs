/*
 * Static helpers that map a sandbox folder to its local and roaming meta and modified subfolders.
 * Each one throws ArgumentException on a null or empty path. Each produces the same layout as the
 * matching FromSandbox method in Paths.
 */
using System;
using System.IO;

namespace Braretro.Cmd
{
    public static class RegistryPaths
    {
        public static String GetLocalMetaPath(String sandboxPath)
        {
            if (String.IsNullOrEmpty(sandboxPath)) { throw new ArgumentException("sandboxPath"); }
            // For example, <sandbox> gives <sandbox>\local\meta. The other three swap in modified
            // or roaming.
            return System.IO.Path.Combine(sandboxPath, "local", "meta");
        }

        public static String GetLocalModsPath(String sandboxPath)
        {
            if (String.IsNullOrEmpty(sandboxPath)) { throw new ArgumentException("sandboxPath"); }
            return System.IO.Path.Combine(sandboxPath, "local", "modified");
        }

        public static String GetRoamingMetaPath(String sandboxPath)
        {
            if (String.IsNullOrEmpty(sandboxPath)) { throw new ArgumentException("sandboxPath"); }
            return System.IO.Path.Combine(sandboxPath, "roaming", "meta");
        }

        public static String GetRoamingModsPath(String sandboxPath)
        {
            if (String.IsNullOrEmpty(sandboxPath)) { throw new ArgumentException("sandboxPath"); }
            return System.IO.Path.Combine(sandboxPath, "roaming", "modified");
        }
    }
}
