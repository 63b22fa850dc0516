/*
 * Posts a command string to the command-log path of the frontend server through HttpRequestPoster,
 * which logs failures instead of throwing them.
 */
using Braretro.Common.Shared;

namespace Braretro.Cmd.WebStream
{
    internal class CommandLogWebStream
    {

        public static void PostCommand(string command, string frontendServer, Credential creds)
        {
            var httpRequestPoster = new HttpRequestPoster(_TargetUrl(frontendServer), creds);
            httpRequestPoster.Post(command);
        }

        private static string _TargetUrl(string frontendServer)
        {
            // Appended without a separator, so frontendServer must already end in a slash.
            return frontendServer + "_logs/commands";
        }
    }
}
