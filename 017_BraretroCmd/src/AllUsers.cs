/*
 * Switches the command-line tool into an all-users mode. Enable first checks that an all-users
 * install exists, then requires admin rights, and only then repoints Paths to the all-users root
 * and sets the shared static Enabled flag. Failures come back as Return values, not exceptions.
 */
using System;
using Braretro.Cmd.Commands;
using Braretro.Cmd.Properties;
using PelvaZa.Core;
using Braretro.Common.Shared;

namespace Braretro.Cmd
{
    public static class AllUsers
    {
        public const string AllUsersProfile = "all-users";
        private static bool _enabled = false;

        public static bool Enabled
        {
            get { return _enabled; }
            private set
            {
                _enabled = value;
            }
        }

        public static readonly string AsAllUsersFlag = "--" + EnvVars.TURBOAS + "=" + "all-users";

        /// <summary>
        /// Turning on needs both an all-users install and admin rights; without admin rights the
        /// result of Util.RestartAsAdmin is wrapped as the error. Turning off skips both checks,
        /// leaves Paths unchanged and only clears Enabled.
        /// </summary>
        public static Return Enable(bool enabled, Util.WaitAfter waitAfter = Util.WaitAfter.WaitAfterExit)
        {
            var res = IsSupportingAllUsers(enabled);
            if (res.IsFailure)
            {
                return res;
            }

            if (enabled && !Common.Shared.Util.IsAdmin())
            {
                return Return.Failed(new ErrorMsgException(Util.RestartAsAdmin(null, waitAfter, false)));
            }

            if (enabled)
            {
                Paths.SetCurrentPathsRootToAllUsers();
            }
            Enabled = enabled;

            return Return.Success();
        }

        public static Return IsSupportingAllUsers(bool allUsers)
        {
            if (allUsers && !AllUsersInstallExists())
            {
                return Return.Failed(Resources.SubscribeNoAllUsersClient);
            }

            return Return.Success();
        }

        /// <summary>
        /// True when the persist path does not contain the local application data folder, compared
        /// ignoring case; a persist path inside that folder yields false.
        /// </summary>
        public static bool AllUsersInstallExists()
        {
            return Util.GetBraretroPathForPersist().IndexOf(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), StringComparison.CurrentCultureIgnoreCase) < 0;
        }


    }
}
