/*
 * Declares the signature of an import routine, which returns a bool.
 */
using PelvaZa.Config;
using Braretro.Common.Utility;

namespace Braretro.Common.Import
{
	public delegate bool DoImportDelegate(Configuration config, string sPackagePath, string sOutputFolder, Progress status);
}
