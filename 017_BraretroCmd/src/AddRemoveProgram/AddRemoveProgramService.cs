using System;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Images;
using Braretro.Cmd.Install;
using Braretro.Cmd.Subscriptions;
using Braretro.Common.Logging;
using Microsoft.Win32;

namespace Braretro.Cmd.AddRemoveProgram
{
    /// <summary>
    /// Entries under the Windows uninstall key (Add/Remove Programs) for installed containers,
    /// images and subscriptions; each entry's uninstall command runs the matching braretro verb.
    /// </summary>
    public static class AddRemoveProgramService
    {
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string ContainerKeyPrefix = "braretro-container-";

        public static UndoAction RegisterSubscription(Subscription subscription)
        {
            return _Register(subscription.TaskManagerTaskName, subscription.Description, null,
                (subscription.AllUsers ? AllUsers.AsAllUsersFlag + " " : "") + "unsubscribe " + subscription.Id, subscription.AllUsers);
        }

        public static void UnregisterSubscription(Subscription subscription)
        {
            RemoveEntry(subscription.TaskManagerTaskName, subscription.AllUsers);
        }

        public static UndoAction RegisterContainer(ContainerMeta container, string iconPath)
        {
            return _Register(ContainerKeyPrefix + container.Id, Installer.ContainerInstallName(container), iconPath,
                (AllUsers.Enabled ? AllUsers.AsAllUsersFlag + " " : "") + "uninstall " + container.Id, AllUsers.Enabled);
        }

        public static void UnregisterContainer(ContainerMeta container)
        {
            RemoveEntry(ContainerKeyPrefix + container.Id, AllUsers.Enabled);
        }

        public static bool IsRegisteredContainer(ContainerMeta container)
        {
            using (RegistryKey key = _Root(AllUsers.Enabled).OpenSubKey(UninstallKey + "\\" + ContainerKeyPrefix + container.Id))
            {
                return key != null;
            }
        }

        public static UndoAction RegisterImage(Image image, string iconPath, bool allUsers, string installName, bool offlineMode)
        {
            string command = (allUsers ? AllUsers.AsAllUsersFlag + " " : "") + "uninstalli --name=\"" + installName + "\"" + (offlineMode ? " --offline" : "");
            return _Register(installName, installName, iconPath, command, allUsers, image.PrintIdentifier(TagDisplay.Trimmed, false));
        }

        public static void UnregisterImage(string installName, bool allUsers)
        {
            RemoveEntry(installName, allUsers);
        }

        /// <summary>Deletes the entry; an entry already gone counts as removed.</summary>
        public static void RemoveEntry(string name, bool allUsers)
        {
            try
            {
                using (RegistryKey uninstall = _Root(allUsers).OpenSubKey(UninstallKey, true))
                {
                    if (uninstall != null)
                        uninstall.DeleteSubKeyTree(name, false);
                }
            }
            catch (Exception e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Warning, "Failed to remove uninstall entry {0}: {1}", name, e);
            }
        }

        /// <summary>Writes the entry; disposing the returned action uncommitted removes it again.</summary>
        private static UndoAction _Register(string name, string displayName, string iconPath, string uninstallArgs, bool allUsers, string version = null)
        {
            using (RegistryKey key = _Root(allUsers).CreateSubKey(UninstallKey + "\\" + name))
            {
                key.SetValue("DisplayName", displayName ?? name);
                key.SetValue("UninstallString", "\"" + Util.GetBraretroPathForPersist() + "\" " + uninstallArgs);
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                if (!string.IsNullOrEmpty(iconPath))
                    key.SetValue("DisplayIcon", iconPath);
                if (!string.IsNullOrEmpty(version))
                    key.SetValue("DisplayVersion", version);
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            }
            return new UndoAction(() => RemoveEntry(name, allUsers));
        }

        private static RegistryKey _Root(bool allUsers)
        {
            return allUsers ? Registry.LocalMachine : Registry.CurrentUser;
        }
    }
}
