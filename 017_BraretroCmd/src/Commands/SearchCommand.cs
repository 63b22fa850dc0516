/*
 * Searches the hub using all positional arguments joined by spaces. It prints one line per
 * repository and returns the same repositories as image results. The hub call runs inside an
 * output marquee, and the lines are printed only after it closes. An empty search result prints a
 * not-found message instead.
 */
using ManyConsole;
using System.Collections.Generic;
using System.Linq;

using Braretro.Cmd.Hub;
using Braretro.Cmd.Output;
using Braretro.Common.Shared;

namespace Braretro.Cmd.Commands
{
    internal class SearchCommand : OutputCommand
    {
        public SearchCommand()
            : base(true)
        {
            IsCommand("search", Properties.Resources.Search_Command_ShortDescription, "");
            AllowsAnyAdditionalArguments(Properties.Resources.Search_Command_AdditionalArguments);
        }

        public override ManyConsole.ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            // At least one search word is required; the words are later joined into a single term.
            if (remainingArguments.Count() == 0)
            {
                return new ConsoleHelpError(Properties.Resources.Command_Error_Parameters);
            }

            return null;
        }

        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            var strings = new List<string>();
            Result res;
            using (lineOutput.OutputMarquee())
            {
                var credential = factory.GetCredential(false);
                var api = factory.GetHubApi();

                var searchTerm = string.Join(" ", remainingArguments);
                // The HashSet drops repositories that compare equal under Repo's own equality.
                // Both the printed lines and the results are then built from that reduced set.
                var repos = new HashSet<Repo>(api.SearchImage(searchTerm, credential));
                strings = repos.Select(o => _GetRepoString(o)).ToList();
                res = new Result {
                    Images = _ResultFromRepos(repos)
                };
            }

            if (strings.Count() > 0)
            {
                lineOutput.OutputLine(string.Join("\n", strings));
            }
            else
            {
                lineOutput.OutputLine(Properties.Resources.Search_Command_NotFound);
            }

            return res;
        }

        private List<ImageResult> _ResultFromRepos(IEnumerable<Repo> repos)
        {
            List<ImageResult> images = new List<ImageResult>();
            foreach (var o in repos)
            {
                // Id is owner/name, or just the name when the owner is empty; for example, owner a
                // and name b give a/b.
                images.Add(new SearchImageResult
                {
                    Id = (string.IsNullOrEmpty(o.Owner) ? "" : o.Owner + "/") + o.Name,
                    Namespace = o.Owner,
                    Name = o.Name,
                    Description = o.Description
                });
            }

            return images;
        }

        private static string _GetRepoString(Repo o)
        {
            // Uses the same owner prefix as the result Id, plus " - description" when a
            // description exists; for example, a/b - text.
            return (string.IsNullOrEmpty(o.Owner) ? "" : o.Owner + "/") + o.Name
                   + (string.IsNullOrEmpty(o.Description) ? "" : " - " + o.Description);
        }
    }
}
