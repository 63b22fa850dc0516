/*
 * Converts host mappings from the command-line form "start:bind" to a stored "bind=start" form,
 * and formats stored entries for display.
 */
using Braretro.Common;
using PelvaZa.Core;
using Braretro.Common.Logging;
using System;
using System.Collections.Generic;
using ManyConsole;

using System.Linq;
using PelvaZa;
using Newtonsoft.Json;
using Braretro.Cmd.Output;
using Braretro.XStream.Client;
using Braretro.Cmd.Repository;
using Braretro.Common.Utility;
using Braretro.Cmd.Properties;

namespace Braretro.Cmd.Commands
{
    public static class Hosts
    {
        public static Return<string[]> NormalizeHosts(IEnumerable<string> input)
        {
            var normalized = new List<string>();
            foreach (var spec in input)
            {
                // Splits at the last colon, so only the text after it becomes the bind part:
                // "a:b:8080" gives "8080=a:b".
                int split = spec.LastIndexOf(':');
                if (split == -1)
                {
                    // The first spec without a colon fails the whole call, and nothing is returned
                    // for the specs before it.
                    return Return<string[]>.Failed(Resources.Hosts_InvalidHostSpecificationFormat, spec);
                }

                var start = spec.Substring(0, split);
                var bind = spec.Substring(split + 1);
                normalized.Add(bind + "=" + start);
            }

            return Return.Success(normalized.ToArray());
        }

        public static string[] ToPrintable(string[] input)
        {
            if (input == null)
            {
                return new string[0];
            }

            var normalized = new string[input.Length];
            for (int i = 0; i < input.Length; i++)
            {
                // Entries that do not split into exactly two parts on '=' print as INVALID.
                // Otherwise the first part is passed to the format as identifier and the second as
                // guestBind.
                var pair = input[i].Split('=');
                if (pair.Length != 2)
                {
                    normalized[i] = "INVALID";
                    continue;
                }

                var identifier = pair[0];
                var guestBind = pair[1];
                normalized[i] = string.Format(Resources.Hosts_PrintableHostFormat, identifier, guestBind);
            }
            return normalized;
        }
    }
}
