/*
 * Reports a running container's network state in four titled sections: port mappings, object
 * mappings, host entries and container links. The sections are separated by blank lines and
 * returned together in one Result. The container id comes from the single extra argument, stored
 * before the run. RunWithOutput resolves it through ContainerStorage and checks that the app
 * session in its sandbox is running before reading any section. Each section helper prints its
 * title and then either its lines or the shared 'none' text, and returns a list of result records,
 * or null when the section is empty.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using PelvaZa.Config;
using Braretro.Common.Logging;
using Braretro.Common.Shared;
using Braretro.Common.Utility;

using ManyConsole;

using Braretro.Cmd.Commands.Mappings;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;

namespace Braretro.Cmd.Commands
{
    public class NetstatCommand : OutputCommand
    {
        private string _containerId;

        public NetstatCommand()
            :base(true)
        {
            IsCommand("netstat", Resources.Netstat_Command_ShortDescription, "");
            HasAdditionalArguments(1, Resources.Netstat_Command_AdditionalArguments);
        }

        public override ManyConsole.ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            // The constructor declares one additional argument, so index 0 holds the id or prefix
            // later passed to GetMatchingContainer; returning null lets the run go on.
            _containerId = remainingArguments[0];
            return null;
        }

        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            var containerStorage = new ContainerStorage();
            var containerMetaReturn = containerStorage.GetMatchingContainer(_containerId);

            // A failed lookup is passed back as the command's result before any section is
            // printed.
            if (containerMetaReturn.IsFailure)
            {
                return containerMetaReturn.ToResult();
            }

            var meta = containerMetaReturn.Value;
            var sandboxPath = Paths.Current.GetContainerSandboxPath(meta.Id);
            var containerRunning = PelvaZa.Utils.IsAppSessionRunning(sandboxPath);

            // Mappings are read only for a running session; a stopped container fails with the
            // not-running text and prints no sections.
            if (!containerRunning)
            {
                return Result.Failed(Resources.Command_NotRunning);
            }

            var portResults = _ShowPortMappings(meta.Id, lineOutput, Paths.Current);
            lineOutput.OutputLine(string.Empty);

            var mappingResults = _ShowObjectMappings(meta.Id, lineOutput, Paths.Current);
            lineOutput.OutputLine(string.Empty);

            var dnsResults = _ShowHosts(meta, lineOutput);
            lineOutput.OutputLine(string.Empty);

            var linkResults = _ShowLinks(meta, lineOutput);

            // A section with no entries leaves its field null rather than holding an empty list.
            return new Result {
                Ports = portResults,
                ObjectMappings = mappingResults,
                Dns = dnsResults,
                ContainerLinks = linkResults
            };
        }

        List<PortMappingResult> _ShowPortMappings(string containerId, LineOutput lineOutput, Paths paths)
        {
            var portResults = new List<PortMappingResult>();
            
            lineOutput.OutputLine(Resources.Netstat_Command_PortMappings);

            bool none = true;
            // Entries are sorted by original port, then by protocol, so the same port for TCP and
            // UDP appears on adjacent lines.
            foreach (var mapping in PortMappings.GetPortMappings(containerId, paths)
                    .OrderBy(mapping => mapping.OriginalPort)
                    .ThenBy(mapping => mapping.Protocol))
            {
                // TCP mappings get no suffix and other protocols append their lowercased name, so
                // port 80 mapped to 8080 prints '80:8080' for TCP and '80:8080/udp' for UDP.
                var displayLine = string.Format("{0}:{1}{2}", mapping.OriginalPort, mapping.MappedPort, mapping.ProtocolEnum == System.Net.Sockets.ProtocolType.Tcp ? "" : "/" + mapping.ProtocolEnum.ToString().ToLowerInvariant());
                lineOutput.OutputLine(displayLine);
                portResults.Add(PortMappingResult.FromRuntimePortMapping(mapping));
                none = false;
            }

            // With no mappings the 'none' line is printed and null is returned, so the Ports field
            // of the Result is null.
            if (none)
            {
                lineOutput.OutputLine(Resources.Netstat_Command_None);
                return null;
            }
            return portResults;
        }

        private List<ObjectMappingResult> _ShowObjectMappings(string containerId, LineOutput lineOutput, Paths paths)
        {
            var results = new List<ObjectMappingResult>();
            
            lineOutput.OutputLine(Resources.Netstat_Command_ObjectMappings);

            bool none = true;
            // Sorted by name, then by object type; each printed line is the mapping's own
            // ToString.
            foreach (var mapping in ObjectMappings.GetObjectMappings(containerId, paths)
                    .OrderBy(mapping => mapping.NameString)
                    .ThenBy(mapping => mapping.ObjectTypeEnum))
            {
                lineOutput.OutputLine(mapping.ToString());
                results.Add(ObjectMappingResult.FromRuntimeObjectMapping(mapping));
                none = false;
            }

            if (none)
            {
                lineOutput.OutputLine(Resources.Netstat_Command_None);
                return null;
            }
            return results;
        }

        List<DnsMappingResult> _ShowHosts(ContainerMeta meta, LineOutput lineOutput)
        {
            List<DnsMappingResult> results = new List<DnsMappingResult>();
            
            lineOutput.OutputLine(Resources.Netstat_Command_Hosts);
            var printableHosts = Hosts.ToPrintable(meta.Hosts);
            // Whether the section is empty depends on the printable lines, while the results are
            // built from every raw entry in meta.Hosts, one DnsMappingResult per entry.
            if (printableHosts.Length > 0)
            {
                foreach (var hostLine in printableHosts)
                {
                    lineOutput.OutputLine(hostLine);
                }
                foreach (var host in meta.Hosts)
                {
                    results.Add(DnsMappingResult.FromString(host));
                }
                return results;
            }
            else
            {
                lineOutput.OutputLine(Resources.Netstat_Command_None);
                return null;
            }
        }

        List<ContainerLinkResult> _ShowLinks(ContainerMeta meta, LineOutput lineOutput)
        {
            List<ContainerLinkResult> results = new List<ContainerLinkResult>();
            
            lineOutput.OutputLine(Resources.Netstat_Command_Links);
            // Same pattern as the hosts section: the printed lines come from
            // ContainerLinks.ToPrintable and the results from each raw entry in meta.Links.
            var printableLinks = ContainerLinks.ToPrintable(meta.Links);
            if (printableLinks.Length > 0)
            {
                foreach (var linkLine in printableLinks)
                {
                    lineOutput.OutputLine(linkLine);
                }
                foreach (var link in meta.Links)
                {
                    results.Add(ContainerLinkResult.FromString(link));
                }
                return results;
            }
            else
            {
                lineOutput.OutputLine(Resources.Netstat_Command_None);
                return null;
            }
        }

    }
}
