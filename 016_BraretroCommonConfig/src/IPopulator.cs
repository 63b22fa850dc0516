/*
 * Fills a VirtualNode from the host under a destination path, skipping excepted paths and
 * reporting progress; it also reads environment variables and stores special directories into a
 * Configuration.
 */
using System;
using Braretro.Common.Utility;

namespace Braretro.Common.Config
{
    public interface IPopulator
    {
        bool PopulateFromHost(VirtualNode node, string sDestinationPath, CaseInsensativeHashSet hshExceptionPaths, Progress progress, int iProgressDepth);
        string GetEnvironmentVariable(string sName);

        void StoreSnapshotSpecialDirectories(Configuration config);
    }
    
}
