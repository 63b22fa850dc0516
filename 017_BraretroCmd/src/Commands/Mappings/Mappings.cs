using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Braretro.Cmd.Rpc;
using PelvaZa;

namespace Braretro.Cmd.Commands.Mappings
{
    /// <summary>
    /// Route rules ("protocol://from[:to]" to add, "protocol[://target]" to block) turned into the
    /// VM's maps: tcp and udp routes become port maps "from:to/protocol"; ip and pipe routes, and
    /// every block, become object maps "protocol://source[@destination]", a block sending its
    /// target to 0.0.0.0.
    /// </summary>
    public class Mappings
    {
        private static readonly string[] PortProtocols = { "tcp", "udp" };
        private static readonly string[] ObjectProtocols = { "ip", "pipe" };
        private const string BlockedDestination = "0.0.0.0";

        public List<string> PortMappingsList { get; private set; }
        public List<string> ObjectMappingsList { get; private set; }

        public Mappings()
        {
            PortMappingsList = new List<string>();
            ObjectMappingsList = new List<string>();
        }

        public static Return<Mappings> ParseRoutingLists(IEnumerable<string> allowed, IEnumerable<string> blocked)
        {
            var mappings = new Mappings();
            foreach (string rule in allowed)
            {
                Return added = mappings._Add(rule.Trim(), false);
                if (added.IsFailure)
                    return added.AsFailed();
            }
            foreach (string rule in blocked)
            {
                Return added = mappings._Add(rule.Trim(), true);
                if (added.IsFailure)
                    return added.AsFailed();
            }
            return mappings;
        }

        /// <summary>
        /// Reads a routes file: one "add RULE" or "block RULE" per line, as in a build script's
        /// route command; blank lines and lines starting with '#' are skipped.
        /// </summary>
        public static Return<Mappings> ParseRoutingFile(string path)
        {
            if (!File.Exists(path))
                return Return.Failed("Route file not found: {0}", path);
            var allowed = new List<string>();
            var blocked = new List<string>();
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                string[] parts = line.Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                string action = parts[0].ToLowerInvariant();
                if (parts.Length < 2 || (action != "add" && action != "block"))
                    return Return.Failed(Properties.Resources.Error_UnknownRouteActionFormat1, line);
                (action == "add" ? allowed : blocked).Add(parts[1].Trim());
            }
            return ParseRoutingLists(allowed, blocked);
        }

        private Return _Add(string rule, bool block)
        {
            string protocol = rule;
            string value = "";
            int sep = rule.IndexOf("://", StringComparison.Ordinal);
            if (sep != -1)
            {
                protocol = rule.Substring(0, sep);
                value = rule.Substring(sep + 3);
            }
            protocol = protocol.ToLowerInvariant();
            bool isPort = PortProtocols.Contains(protocol);
            if (!isPort && !ObjectProtocols.Contains(protocol))
                return Return.Failed("Invalid route '{0}': unknown protocol '{1}'", rule, protocol);
            if (block)
            {
                ObjectMappingsList.Add(protocol + "://" + (value.Length == 0 ? "*" : value) + "@" + BlockedDestination);
                return Return.Success();
            }
            if (value.Length == 0)
                return Return.Failed("Invalid route '{0}': nothing to route", rule);
            if (!isPort)
            {
                ObjectMappingsList.Add(protocol + "://" + value);
                return Return.Success();
            }
            string[] ports = value.Split(':');
            uint from, to = 0;
            if (ports.Length > 2 || !uint.TryParse(ports[0], out from) || (ports.Length == 2 && !uint.TryParse(ports[1], out to)))
                return Return.Failed("Invalid route '{0}': expected {1}://port[:port]", rule, protocol);
            PortMappingsList.Add(from + ":" + (ports.Length == 2 ? to : from) + "/" + protocol);
            return Return.Success();
        }
    }

    /// <summary>The port maps a running container's runtime reports, asked of its command server.</summary>
    public static class PortMappings
    {
        public static IEnumerable<RuntimePortMapping> GetPortMappings(string containerId, Paths paths)
        {
            return RuntimePortMappings.Parser.ParseFrom(new CmdClient(containerId).GetPortMappings()).Mappings;
        }
    }

    /// <summary>The object maps a running container's runtime reports, asked of its command server.</summary>
    public static class ObjectMappings
    {
        public static IEnumerable<RuntimeObjectMapping> GetObjectMappings(string containerId, Paths paths)
        {
            return RuntimeObjectMappings.Parser.ParseFrom(new CmdClient(containerId).GetObjectMappings()).Mappings;
        }
    }
}
