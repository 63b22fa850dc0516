/*
 * Logs out the current user after checking that a logged-in user file exists and that its location
 * agrees with the all-users switch. The shared file given by paths.UserFile(true) requires the
 * switch, and with the switch on, any other file is refused. Only when both agree is the user
 * loaded and LoginUtils.Logout called. Each refusal just prints a message, and the command returns
 * Result(0) in every case.
 */
using Braretro.Cmd.Output;
using Braretro.Common.Logging;
using Braretro.Common.Utility;

namespace Braretro.Cmd.Commands
{
    /// <summary>
    /// Command to logout the current user.
    /// </summary>
    class LogoutCommand : OutputCommand
    {
        public LogoutCommand(): base(true)
        {
            IsCommand("logout", Properties.Resources.Logout_Command_ShortDescription);
        }

        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            Paths paths = Paths.Current;
            var loginUtils = new LoginUtils(paths, Settings.Current.ServiceTopology);
            string loggedInUserFile = loginUtils.GetLoggedInUserFile();

            if (!LongFile.FileExists(loggedInUserFile))
            {
                lineOutput.OutputLine(Properties.Resources.Login_Command_NoUser);
            }
            else if (loggedInUserFile == paths.UserFile(true) && !AllUsers.Enabled)
            {
                lineOutput.OutputLine(Properties.Resources.Logout_Command_AllUsersRequired);
            } else if (loggedInUserFile != paths.UserFile(true) && AllUsers.Enabled)
            {
                lineOutput.OutputLine(Properties.Resources.Logout_Command_NoSharedLogin);
            }
            else {
                // The user is loaded before Logout so that its name is still available for the
                // confirmation message.
                var loggedInUser = User.Load(loggedInUserFile);
                    
                loginUtils.Logout();
                lineOutput.OutputLine(Properties.Resources.Logout_Command_LoggedOutAtFormat2, loggedInUser.Username);
            }

            
            return new Result(0);
        }
    }
}
