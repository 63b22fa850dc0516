/*
 * Holds the names of the TURBO* settings and reads them from the environment, after letting
 * command-line options override it. The static constructor runs before the first use of any member
 * and copies each "--TURBOname=value" argument whose upper-cased name is in All into the process
 * environment, so GetEnvVar sees command-line values as environment values. Named arguments live
 * in one environment variable as key=value pairs joined by ';', written by SetNamedArgs and parsed
 * back by GetNamedArgs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Braretro.Cmd
{
    public class EnvVars
    {
        public static readonly string TURBOAS = "TURBOAS";
        public static readonly string TURBOCONTANERNAME = "TURBOCONTAINERNAME";
        public static readonly string TURBOCONTAINERSESSIONID = "TURBOCONTAINERSESSIONID";
        public static readonly string TURBODOMAIN = "TURBODOMAIN";
        public static readonly string TURBODIRECTDOWNLOAD = "TURBODIRECTDOWNLOAD";
        public static readonly string TURBOHOST = "TURBOHOST";
        public static readonly string TURBOIMAGEACCESS = "TURBOIMAGEACCESS";
        public static readonly string TURBOLAUNCHER = "TURBOLAUNCHER";
        public static readonly string TURBOLAUNCHID = "TURBOLAUNCHID";
        public static readonly string TURBONAMEDARGS = "TURBONAMEDARGS";
        public static readonly string TURBOREPO = "TURBOREPO";
        public static readonly string TURBOROOT = "TURBOROOT";
        public static readonly string TURBOTICKET = "TURBOTICKET";
        public static readonly string TURBOUSER = "TURBOUSER";
        public static readonly string TURBOUSERAGENT = "TURBOUSERAGENT";

        public const string __BRARETRO_IS_DETACHED = "__BRARETRO_IS_DETACHED";

        static EnvVars()
        {
            // All is filled here, after the name fields above already have their values; the
            // argument loop below depends on it.
            All = new string[] { TURBOAS, TURBOCONTAINERSESSIONID, TURBOCONTANERNAME, TURBODOMAIN, TURBODIRECTDOWNLOAD, TURBOHOST, TURBOIMAGEACCESS, TURBOLAUNCHER, TURBOLAUNCHID, TURBONAMEDARGS, TURBOREPO, TURBOROOT, TURBOUSER, TURBOUSERAGENT, TURBOTICKET };
            var args = Environment.GetCommandLineArgs();
            foreach(var arg in args)
            {
                if (arg.StartsWith("--TURBO", StringComparison.OrdinalIgnoreCase))
                {
                    // Everything after the first '=' is used as the value, so a value
                    // may itself contain '='.
                    var namValue = arg.Split(new[] { '=' }, 2);
                    if (namValue.Length > 1)
                    {
                        // Leading dashes are stripped and the name upper-cased, so "--turboUser=x"
                        // sets TURBOUSER.
                        var name = namValue[0].TrimStart('-').ToUpper();

                        if (All.Contains(name))
                        {
                            Environment.SetEnvironmentVariable(name, namValue[1]);
                        }
                    }
                }
            }
        }

        public static string[] All;
        public static bool HasNamedArgs()
        {
            return !string.IsNullOrEmpty(GetEnvVar(TURBONAMEDARGS));
        }

        public static void SetNamedArgs(Dictionary<string, string> na)
        {
            // An entry with an empty value writes no pair, but a later entry still adds a
            // separator: {a=1, b=, c=2} gives "a=1;;c=2", and GetNamedArgs skips the empty
            // segment.
            string value = "";
            foreach(var n in na)
            {
                if (!string.IsNullOrEmpty(value)) 
                    value += ";";

                if (!string.IsNullOrEmpty(n.Value))
                    value += n.Key + "=" + n.Value;
            }

            Environment.SetEnvironmentVariable(TURBONAMEDARGS, value);
        }

        public static Dictionary<string, string> GetNamedArgs()
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();

            var raw = GetEnvVar(TURBONAMEDARGS);
            if (!string.IsNullOrEmpty(raw)) {
                // Pairs without '=' are dropped, and a value may itself contain '='; a repeated
                // key makes Add throw.
                foreach (var nvp in raw.Split(';')) {
                    var split = nvp.Split(new[] { '=' }, 2);
                    if (split.Length == 2) {
                        dict.Add(split[0], split[1]);
                    }
                }
            }
            return dict;
        }

        /// <summary>
        /// Returns the value of the first given name that is non-empty, or null when none is set,
        /// so callers can list fallback names in priority order.
        /// </summary>
        public static string GetEnvVar(params string[] envVar)
        {
            foreach(var e in envVar)
            {
                var val = Environment.GetEnvironmentVariable(e);
                if (!string.IsNullOrEmpty(val))
                    return val;
            }

            return null;
        }
    }
}
