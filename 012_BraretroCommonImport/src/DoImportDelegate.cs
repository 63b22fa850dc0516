/*
 * Defines the signature of an import routine that takes a configuration, package path, output
 * folder and progress object, and returns a bool.
 */
using PelvaZa.Config;
using Braretro.Common.Utility;

namespace Braretro.Common.Import
{
    public delegate bool DoImportDelegate(Configuration config, string sPackagePath, string sOutputFolder,
        Progress status);
}
