using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using Braretro.Cmd.Hub;
using Braretro.Cmd.Images;
using Braretro.Cmd.Properties;
using Braretro.Cmd.Repository;
using Braretro.Common.Utility;

namespace Braretro.Cmd.Security
{
    public static class GrantUserConfigPermissions
    {
        /// <summary>
        /// Does nothing unless the process runs in all-users mode and an image path is set.
        /// </summary>
        public static void GrantRepoPermission(Settings settings)
        {
            if (AllUsers.Enabled && !string.IsNullOrEmpty(settings.ImagePath))
            {
                var rightsFiles =
                         FileSystemRights.ReadData |
                         FileSystemRights.WriteData |
                         FileSystemRights.AppendData |
                         FileSystemRights.ReadExtendedAttributes |
                         FileSystemRights.WriteExtendedAttributes |
                         FileSystemRights.ReadAttributes |
                         FileSystemRights.WriteAttributes |
                         FileSystemRights.ReadPermissions;
                var identityUsers = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                // The shared default store gets no directory rules here; only the repo and
                // tracking files below get rights.
                if (!string.Equals(settings.ImagePath, Paths.AllUsersSharedImageRepoPath, System.StringComparison.OrdinalIgnoreCase))
                {
                    // Creator Owner with full control, inherited by subfolders and files, lets
                    // whoever creates a folder manage it.
                    var creatorOwner = new SecurityIdentifier(WellKnownSidType.CreatorOwnerSid, null);

                    //Last created folder must have owner access to make stuff for now
                    // When images are installed the user gets access to the "installed" repo
                    SecurityUtil.GiveAccessDirectory(settings.ImagePath, creatorOwner, FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit);
                    // Users should be able to read install the apps
                    SecurityUtil.GiveAccessDirectory(settings.ImagePath, identityUsers, FileSystemRights.ReadAndExecute,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit);
                    //when the folders are created we need users to write stuff in propagated in all thre
                    SecurityUtil.GiveAccessDirectory(settings.ImagePath, identityUsers, FileSystemRights.Write,
                        InheritanceFlags.ContainerInherit // Only for 1 deep folders
                        );
                }

                using (var images = new LocalExclusiveStorage(settings.ImagePath, null))
                {
                    // The repo files are created if needed so that per-file rights can be set on
                    // them before any user opens them.
                    foreach (var r in images.CreateRepoFilesIf())
                    {
                        SecurityUtil.GiveAccessFile(r, identityUsers, rightsFiles);
                    }
                }
                // Firefox cannot create the file itself and immediately write to it.As a standin we just create it
                SecurityUtil.GiveAccessFile(ImageUsageTracking.CreateTrackingFileIf(settings.ImagePath), identityUsers, rightsFiles);
            }
        }
    }
}
