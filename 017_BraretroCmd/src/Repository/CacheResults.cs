/*
 * Lists the cache files and fonts a garbage-collection pass removed, or would remove.
 */
namespace Braretro.Cmd.Repository;

using System.Collections.Generic;
using Braretro.Cmd.Install;

public class CacheResults
{
    public List<string> Executables = new List<string>();
    public List<InstalledFont> Fonts = new List<InstalledFont>();
}
