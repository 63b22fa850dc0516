/*
 * Runs the login command: it picks one authentication mode from the --auth option and signs in
 * through one of three flows. Basic login uses an API key or a username and password, prompting on
 * an interactive console. Integrated login goes through LoginUtils.LoginIWA, and SSO is handled by
 * an external launcher process. ManyConsole option callbacks fill the private fields first,
 * OverrideAfterHandlingArgumentsBeforeRun then checks the mode and the positional arguments, and
 * RunWithOutput dispatches on the parsed mode. Each successful flow prints the signed-in user and
 * returns a Result whose UserResult carries the login name and creation time.
 */
using System;
using Braretro.Cmd.Output;
using Braretro.Common.Logging;
using Braretro.Common.Shared;
using ManyConsole;
using System.Security;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using static Braretro.Cmd.Commands.LoginCommand;

namespace Braretro.Cmd.Commands
{
    /// <summary>
    /// The option callbacks registered in the constructor write into the fields below, so those
    /// fields hold user input only after argument parsing.
    /// </summary>
    public class LoginCommand : OutputCommand
    {
        /// <summary>
        /// Comma-separated, quoted, lower-case list of the LoginAuth names, built once in the
        /// constructor. It is shown both in the --auth help text and in the invalid-mode error.
        /// </summary>
        private string _authValues = string.Empty;
        /// <summary>
        /// These names are matched case-insensitively against the --auth value, so they define the
        /// words that option accepts.
        /// </summary>
        public enum LoginAuth
        {
            Basic,
            Integrated,
            SSO
        }

        /// <summary>
        /// Positional login name; it stays null unless one or two positional arguments are given.
        /// </summary>
        private string _username = null;
        /// <summary>
        /// Positional password, set only when exactly two positional arguments are given; otherwise
        /// interactive basic login prompts for it.
        /// </summary>
        private string _password = null;
        /// <summary>
        /// Value of --api-key; only basic login uses it, and it is rejected when combined with a
        /// username.
        /// </summary>
        private string _apiKey = null;
        /// <summary>
        /// Raw --auth text, converted into _loginAuth before the run; null leaves the Basic default
        /// in place.
        /// </summary>
        private string _loginAuthString = null;
        private LoginAuth _loginAuth = LoginAuth.Basic;

        public LoginCommand()
            : base(true)
        {
            // Construct list of allowed additional authentication flows
            foreach (var a in Enum.GetNames(typeof(LoginAuth)))
            {
                // The separator goes before every name except the first, which yields 'basic',
                // 'integrated', 'sso'.
                if (!string.IsNullOrEmpty(_authValues))
                {
                    _authValues += ", ";
                }
                _authValues += "'" + a.ToLower() + "'";
            }

            IsCommand("login", Properties.Resources.Login_Command_ShortDescription);
            AllowsAnyAdditionalArguments(Properties.Resources.Login_Command_AdditionalArguments);
            // The trailing '=' in an option name marks it as taking a value, which the lambda
            // stores.
            HasOption("api-key=", Properties.Resources.Login_Command_ApiKey, k => _apiKey = k);
            HasOption("auth=", string.Format(Properties.Resources.Login_Command_AuthFormat1, _authValues), v => _loginAuthString = v);
        }

        public override ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            // set up auth mode
            if (!String.IsNullOrEmpty(_loginAuthString))
            {
                // Enum.TryParse with ignoreCase accepts both "SSO" and "sso". It also accepts
                // numeric text, so "7" parses to an undefined value that RunWithOutput rejects
                // after no mode matches.
                if (!Enum.TryParse(_loginAuthString, true, out _loginAuth))
                {
                    // An unparseable mode stops the command before any positional argument is
                    // examined, and the error lists the accepted words.
                    return new ConsoleHelpError(string.Format(Properties.Resources.Login_Command_AuthErrorFormat1, _authValues));
                }
            }

            // Braretro login (no parameters)
            if (remainingArguments.Length == 0)
            {
                // Returning a null message lets the run go ahead; basic login may then reuse a
                // stored credential or prompt.
                return null;
            }

            // Braretro login [username]
            if (remainingArguments.Length == 1)
            {
                _username = remainingArguments[0];
                return null;
            }

            // Braretro login [username] [password]
            if (remainingArguments.Length == 2)
            {
                _username = remainingArguments[0];
                _password = remainingArguments[1];
                return null;
            }

            // Three or more positional arguments are rejected with the shared parameter error.
            return new ConsoleHelpError(Properties.Resources.Command_Error_Parameters);
        }

        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            // The mode defaults to Basic, so this first branch is taken when --auth is absent.
            if (_loginAuth == LoginAuth.Basic)
            {
                return _BasicAuthentication(lineOutput);
            }
            if (_loginAuth == LoginAuth.Integrated)
            {
                return _IntegratedAuthentication(lineOutput);
            }
            if (_loginAuth == LoginAuth.SSO)
            {
                return _SSOAuthentication(lineOutput);
            }

            // Reached only when _loginAuth holds a value outside the three names, such as a number
            // accepted by Enum.TryParse.
            return Result.Failed(String.Format("Unimplemented authenticaton method {0}", _loginAuth));
        }

        /// <summary>
        /// Runs Braretro-Launcher.exe from this assembly's directory with --login-sso and blocks until
        /// it exits, then maps its exit code to a result.
        /// </summary>
        private Result _SSOAuthentication(LineOutput output)
        {
            // Warns when an API key or username was supplied, since this flow does not pass them
            // to the launcher; a password alone triggers no warning.
            if (!(String.IsNullOrEmpty(_apiKey) && String.IsNullOrEmpty(_username)))
            {
                output.OutputLine(Properties.Resources.Login_Command_WarnIgnoringFormat1, _loginAuth.ToString().ToLower());
            }

            // Start the launcher process
            ProcessStartInfo startInfo = new ProcessStartInfo();
            // The launcher is looked up in the directory of the running assembly, not through the
            // working directory or PATH.
            var location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            startInfo.FileName = Path.Combine(location, "Braretro-Launcher.exe");
            startInfo.Arguments = "--login-sso";
            // Forwards the global all-users switch to the launcher as --all-users.
            if (AllUsers.Enabled)
            {
                startInfo.Arguments += " --all-users";
            }

            Result result;
            try
            {
                var process = Process.Start(startInfo);

                // The message is printed after the process starts, while WaitForExit blocks this
                // thread until the launcher exits.
                output.OutputLine(Properties.Resources.Login_Command_PleaseCompleteSSO);
                process.WaitForExit();

                // The outcome is taken from the launcher's exit code. On 0, the signed-in user is
                // read back from the logged-in user file that LoginUtils locates, so the name can
                // be reported.
                if (process.ExitCode == 0)
                {
                    LoginUtils loginUtils = new LoginUtils(Paths.Current, Settings.Current.ServiceTopology);
                    string loggedInFile = loginUtils.GetLoggedInUserFile();
                    try
                    {
                        var user = User.Load(loggedInFile);
                        output.OutputLine(Properties.Resources.Login_Command_LoggedInFormat1, user.Username);
                        result = new Result
                        {
                            User = new UserResult()
                            {
                                Login = user.Username,
                                LoggedInDate = user.Created
                            }
                        };
                    }
                    catch (Exception e)
                    {
                        // If the user file cannot be loaded after a successful exit, the error is
                        // traced with its stack trace and returned as the generic login failure
                        // instead of being thrown.
                        LogManager.Current.Trace(LogManager.TraceLevel.Error, "Error reading the logged in user result from SSO: {0}\n{1}", e.Message, e.StackTrace);
                        result = Result.Failed(Properties.Resources.LoginError_Generic);
                    }
                }
                else if (process.ExitCode == 2)
                {
                    // Exit codes 2 and 3 map to dedicated messages; any other nonzero code falls
                    // through to the generic error.
                    result = Result.Failed(Properties.Resources.Login_Command_SSONoCredentials);
                }
                else if (process.ExitCode == 3)
                {
                    result = Result.Failed(Properties.Resources.Login_Command_SSOIncomplete);
                }
                else
                {
                    result = Result.Failed(Properties.Resources.LoginError_Generic);
                }
            }
            catch (System.ComponentModel.Win32Exception we)
            {
                // Only native error code 1223 becomes a failed Result carrying the system message;
                // every other Win32Exception from starting or waiting on the launcher propagates.
                if (we.NativeErrorCode == 1223)
                {
                    result = Result.Failed(we.Message);
                }
                else
                {
                    throw;
                }
            }
            return result;
        }

        /// <summary>
        /// Applies the same warning rule as SSO, then makes a single LoginIWA call whose failure is
        /// converted with ToResult.
        /// </summary>
        private Result _IntegratedAuthentication(LineOutput output)
        {
            if (!(String.IsNullOrEmpty(_apiKey) && String.IsNullOrEmpty(_username)))
            {
                output.OutputLine(Properties.Resources.Login_Command_WarnIgnoringFormat1, _loginAuth.ToString().ToLower());
            }

            LoginUtils loginUtils = new LoginUtils(Paths.Current, Settings.Current.ServiceTopology);
            var attime = loginUtils.LoginIWA();
            // On success, Value holds the signed-in user, whose name and creation time fill the
            // UserResult.
            if (attime.IsSuccess)
            {
                var loggedInUser = attime.Value;
                output.OutputLine(Properties.Resources.Login_Command_LoggedInFormat1, loggedInUser.Username);
                return new Result()
                {
                    User = new UserResult()
                    {
                        Login = loggedInUser.Username,
                        LoggedInDate = loggedInUser.Created
                    }
                };
            }
            return attime.ToResult();
        }   

        /// <summary>
        /// Uses API-key login when --api-key is set, and username/password login through
        /// InteractiveLogin otherwise.
        /// </summary>
        private Result _BasicAuthentication(LineOutput lineOutput)
        {
            // if both username and apikey is given, explode!
            if (!String.IsNullOrEmpty(_apiKey) && !String.IsNullOrEmpty(_username))
            {
                return Result.Failed(Properties.Resources.Login_Command_LoginAndApiKeyFailure);
            }

            Paths paths = Paths.Current;
            LoginUtils loginUtils = new LoginUtils(paths, Settings.Current.ServiceTopology);

            if (!String.IsNullOrEmpty(_apiKey))
            {
                // The API-key result is returned through ToResult in both outcomes; the name is
                // printed only on success.
                var attime = loginUtils.LoginApiKey(_apiKey);
                if (attime.IsSuccess)
                {
                    lineOutput.OutputLine(Properties.Resources.Login_Command_LoggedInFormat1, attime.Value.Username);
                }
                return attime.ToResult();
            }
            else
            {
                // The positional username and password, either of which may be null, are passed
                // on; InteractiveLogin decides whether to prompt or reuse a stored credential.
                return InteractiveLogin(_username, _password, lineOutput, paths, loginUtils);
            }
        }

        /// <summary>
        /// Resolves a username and password, then signs in with LoginUtils.Login. When the username
        /// is missing, a stored credential is checked first, and lineOutput.Interactive decides
        /// whether missing values are prompted for. An InvalidOperationException while loading or
        /// prompting, or a value still missing afterwards, yields Result(-1) without calling Login.
        /// </summary>
        public Result InteractiveLogin(string username, string password, LineOutput lineOutput, Paths paths, LoginUtils loginUtils)
        {
            try
            {
                if (String.IsNullOrEmpty(username))
                {
                    // The stored credential is consulted only when no username was supplied.
                    Credential existingCredential = LoginUtils.LoadCredentials(Settings.Current.ServiceTopology, false, false);
                    // Interactive runs prompt unless the stored credential is valid. A valid
                    // credential, or in non-interactive runs any non-null one, is reported as the
                    // current login and returned with its domain, name and creation time.
                    if (lineOutput.Interactive && !LoginUtils.IsCredentialValid(existingCredential))
                    {
                        username = _AskFor("Login: ");
                    }
                    else if (existingCredential != null)
                    {
                        lineOutput.OutputLine(Properties.Resources.Login_Command_LoggedInAtFormat2, existingCredential.Username, existingCredential.Created.ToLocalTime());
                        return new Result() { User = new UserResult() { Domain = existingCredential.Server.Domain, Login = existingCredential.Username, LoggedInDate = existingCredential.Created } };
                    }
                }

                // The password is prompted for whether the username came from the arguments or
                // from the prompt; a password given on the command line skips the prompt.
                if (lineOutput.Interactive && String.IsNullOrEmpty(password))
                {
                    password = _AskForPrivate("Password: ");
                }
            }
            catch (InvalidOperationException)
            {
                return new Result(-1);
            }

            // Example: a non-interactive run with only a username arrives here with a null
            // password and returns -1.
            if (String.IsNullOrEmpty(username) || String.IsNullOrEmpty(password))
            {
                return new Result(-1);
            }

            var attime = loginUtils.Login(username, password);
            if (attime.IsSuccess)
            {
                var loggedInUser = attime.Value;
                lineOutput.OutputLine(Properties.Resources.Login_Command_LoggedInFormat1, loggedInUser.Username);
                // This UserResult has no Domain, unlike the one built from a stored credential.
                return new Result() { User = new UserResult() { Login = loggedInUser.Username, LoggedInDate = loggedInUser.Created } };
            }
            return attime.ToResult();
        }

        /// <summary>
        /// Repeats the prompt until a non-empty answer arrives. The answer is trimmed, so
        /// whitespace-only input counts as empty, and a null read also repeats.
        /// </summary>
        private string _AskFor(string msg)
        {
            string result = "";
            while (string.IsNullOrEmpty(result))
            {
                RawOutput.Write(msg);
                result = RawOutput.ReadLine();
                if (result != null)
                {
                    result = result.Trim();
                }
            }
            return result;
        }

        /// <summary>
        /// Same loop for the password, read through PasswordInput. Because of the trim, leading and
        /// trailing spaces are never part of the password passed to Login.
        /// </summary>
        private string _AskForPrivate(string msg)
        {
            string result = "";
            while (string.IsNullOrEmpty(result))
            {
                RawOutput.Write(msg);
                result = new PasswordInput()
                             .ReadPassword().Trim();
            }
            return result;
        }
    }
}
