/*
 * Converts and formats container link strings of the form name:selfName. NormalizeContainerLinks
 * resolves each name to a container ID through ContainerStorage, producing id:selfName pairs that
 * WithSandboxPaths maps to sandbox paths and ToPrintable formats for display, while Concat merges
 * two link arrays without duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Braretro.Cmd.Containers;
using Braretro.Cmd.Properties;

namespace Braretro.Cmd.Commands
{
    public static class ContainerLinks
    {
        /// <summary>
        /// Normalize and validate the string[] of containerName:selfName pairs based on 'containerStorage'.
        /// </summary>
        public static Return<string[]> NormalizeContainerLinks(ContainerStorage containerStorage, IEnumerable<string> input)
        {
            List<string> normalized = new List<string>();
            foreach (var pair in input)
            {
                // Splitting on every colon means an extra colon, e.g. a:b:c, gives three parts and
                // is rejected. The first malformed or unresolved pair returns its failure,
                // discarding pairs already normalized.
                string[] splitPair = pair.Split(':');
                if (splitPair.Length != 2)
                {
                    return (Return<string[]>)Return.Failed(Resources.ContainerLinks_InvalidLinksFormat, pair);
                }

                // The stored form uses the matched container's Id, so differently written names
                // for one container normalize to the same pair.
                var containerMatch = containerStorage.GetMatchingContainer(splitPair[0]);
                if (containerMatch.IsFailure)
                {
                    return (Return<string[]>)containerMatch.AsFailed();
                }

                string selfName = splitPair[1];
                normalized.Add(containerMatch.Value.Id + ":" + selfName);
            }

            return Return.Success(normalized.ToArray());
        }

        /// <summary>
        /// Concat two arrays of container links. 
        /// 
        /// No duplicates, preserves order.
        /// </summary>
        public static ICollection<string> Concat(string[] oldLinks, string[] newLinks)
        {
            // A null oldLinks returns newLinks as passed, without deduplicating it. Otherwise both
            // arrays are scanned in order, e.g. [a,b] and [b,c,a] give [a,b,c].
            if (oldLinks == null)
            {
                return newLinks;
            }

            // The set gives fast duplicate checks while the list keeps first-seen order.
            HashSet<string> set = new HashSet<string>();
            List<string> combinedList = new List<string>();

            foreach (var s in oldLinks)
            {
                if (!set.Contains(s))
                {
                    set.Add(s);
                    combinedList.Add(s);
                }
            }

            foreach (var s in newLinks)
            {
                if (!set.Contains(s))
                {
                    set.Add(s);
                    combinedList.Add(s);
                }
            }

            return combinedList;
        }

        /// <summary>
        /// Converts a list of containerId:link pairs to sandboxPath:link pairs.
        /// </summary>
        public static Dictionary<string, string> WithSandboxPaths(IEnumerable<string> input, Paths paths)
        {
            Dictionary<string, string> withSandboxPaths = new Dictionary<string, string>();
            foreach (var pair in input)
            {
                string[] splitPair = pair.Split(':');
                if (splitPair.Length != 2)
                {
                    // Unlike NormalizeContainerLinks, a malformed pair throws here, since the
                    // input is expected to be already normalized.
                    throw new ArgumentException(string.Format("Invalid arguments, unpexected format. {0}. Expect format returned by NormalizeContainerLinks", pair));
                }

                // A repeated sandbox path keeps the self name of its last link, so later links to
                // the same container replace earlier ones.
                var sandboxPath = paths.GetContainerSandboxPath(splitPair[0]);

                string selfName = splitPair[1];

                // Assumption: Links will have all sandbox paths pointing to the same filesystem.
                withSandboxPaths[sandboxPath] = selfName;
            }

            return withSandboxPaths;
        }

        /// <summary>
        /// Returns an empty array for null input. A pair that does not split into exactly two parts
        /// is shown as INVALID in its own slot, so output lines stay aligned with input entries.
        /// </summary>
        public static string[] ToPrintable(string[] input)
        {
            if (input == null)
            {
                return new string[] { };
            }

            string[] lines = new string[input.Length];

            for (int i = 0; i < input.Length; i++)
            {
                string[] splitPair = input[i].Split(':');
                if (splitPair.Length != 2)
                {
                    lines[i] = "INVALID";
                    continue;
                }

                string containerId = splitPair[0];
                string selfName = splitPair[1];

                lines[i] = string.Format(Resources.ContainerLinks_PrintableLinksFormat, containerId, selfName);
            }

            return lines;
        }
    }
}
