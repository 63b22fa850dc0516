/*
 * Lists recently used images as a table of hash, last-use time, name and tag, optionally filtered
 * to one image name, and returns the same entries as image results. HistoryItems reads usage
 * records from ImageUsageTracking, resolves each hash to a local name and tag, then filters and
 * limits them. HistoryLines turns those items into table rows, and RunWithOutput picks the table
 * format from the csv and no-trunc options and from whether output is interactive. One entry
 * beyond the -n limit is fetched so the command can tell whether more history exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ManyConsole;
using Braretro.Cmd.Images;
using Braretro.Cmd.Linq;
using Braretro.Cmd.Output;
using Braretro.Cmd.Properties;
using Braretro.Cmd.Repository;

namespace Braretro.Cmd.Commands
{
    public class HistoryCommand : OutputCommand
    {
        private bool _csv = false;
        private bool _noTruncate = false;
        /// <summary>
        /// This is the default row limit; -n replaces it only when the value parses as an integer.
        /// </summary>
        private int _linesToPrint = 50;
        /// <summary>
        /// An empty value means no name filter; it is set only from the first extra argument.
        /// </summary>
        private string _imageName = "";

        public HistoryCommand() : base(true)
        {
            IsCommand("history", Resources.History_Command_ShortDescription);

            HasOption("csv", Resources.Command_Help_CSV, v => { _csv = true; });
            HasOption("no-trunc", Resources.Command_Help_NoTrunc, v => { _noTruncate = true; });

            HasOption("n=", Resources.History_Command_NumEntries, (n) =>
            {
                _linesToPrint = ParseNumberOr(n, _linesToPrint);
            });
            AllowsAnyAdditionalArguments(Resources.History_Command_AdditionalArguments);
        }

        public override ResultMessage OverrideAfterHandlingArgumentsBeforeRun(string[] remainingArguments)
        {
            if (remainingArguments.Length != 0)
            {
                _imageName = remainingArguments[0];
            }
            return null;
        }

        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            var historyItems = HistoryItems(factory.GetLocalRepositories());
            var usageLines = HistoryLines(historyItems);
            // The table receives at most _linesToPrint rows, even though one more item may have
            // been fetched.
            var builder = FormattedTableBuilder.WithHeaders(Resources.Images_Command_Id_Column, Resources.History_Column_LastUsed, Resources.Command_Name_Column, Resources.Images_Command_Release_Column)
                .WithData(usageLines.Take(_linesToPrint).ToList());

            if (_csv)
            {
                builder.Formatting = FormattedTableBuilder.Format.Csv;
            }
            else if (_noTruncate)
            {
                builder.Formatting = FormattedTableBuilder.Format.FixedRowFormattingNoTrunc;
            }
            else
            {
                // The default interactive layout may drop columns to fit, but column index 2, the
                // name column, is kept at least MinNameLength wide.
                var fix = FormattedTableBuilder.Format.FixedRowWithDroppedColumns();
                fix.SetMinLength(2, FormattedTableBuilder.MinNameLength); //always try to fit in the entire name.
                builder.Formatting = fix;
            }

            //don't print the table if the stdout is redirected, but still print this more message
            if (Interactive)
            {
                builder.PrintTo(lineOutput);
            }

            // This is checked even when the table was not printed, so a redirected run still
            // reports that history was cut off.
            if (MoreItemsAvailable(usageLines))
            {
                lineOutput.OutputLine(Resources.History_Command_MoreResults);
            }

            return new Output.Result { Images = _ImagesFromHistory(historyItems) };
        }

        private List<ImageResult> _ImagesFromHistory(IEnumerable<HistoryItem> historyItems)
        {
            var images = new List<ImageResult>();
            foreach (var u in historyItems)
            {
                var historyImage = Images.Image.FromString(u.ImageName);
                images.Add(new HistoryImageResult
                {
                    Id = historyImage.PrintIdentifier(TagDisplay.Trimmed),
                    Namespace = historyImage.Namespace,
                    Name = historyImage.Name,
                    Tag = u.Tag,
                    LastUsed = u.LastUsed,
                    Hash = u.Hash
                });
            }
            return images;
        }

        private bool MoreItemsAvailable(ICollection<string[]> usageLines)
        {
            return usageLines.Count > _linesToPrint;
        }

        private IEnumerable<HistoryItem> HistoryItems(LocalRepositories localRepositories)
        {
            // One extra entry is taken past the limit: with the default 50, up to 51 items are
            // read, 50 are shown, and the 51st makes MoreItemsAvailable true.
            const int take = 1;
            var hist = new ImageUsageTracking();
            // Without a name filter, only limit + 1 usage records are requested. With a filter,
            // all records are requested, because the Where may discard many before Take reaches
            // the limit.
            var count = _imageName == "" ? _linesToPrint + take : int.MaxValue;
            return hist.LastUsedImages(count).Select(u =>
                new HistoryItem
                {
                    Hash = u.Hash.ToString(),
                    LastUsed = u.LastUsed,
                    ImageName = ImageName(u, localRepositories),
                    Tag = Tag(u, localRepositories)
                })
                .Where(u => MatchesCommandLine(u.ImageName))
                .Take(_linesToPrint + take);
        }

        private ICollection<string[]> HistoryLines(IEnumerable<HistoryItem> items)
        {
            return items.Select(u => new[] { ProperHashLength(u.Hash), u.LastUsed.ToString(), u.ImageName, u.Tag })
                .ToList();
        }

        private string ProperHashLength(string hash)
        {
            // Hashes are shortened only for an interactive, truncated table; CSV, no-trunc and
            // redirected output keep the full string.
            return (_csv || _noTruncate || !Interactive ? hash : Images.Hash.FormatHash(hash, true));
        }

        private bool MatchesCommandLine(string imageName)
        {
            // The comparison is against the resolved namespace-and-name and ignores case.
            return (_imageName == "" || imageName.Equals(_imageName, StringComparison.InvariantCultureIgnoreCase));
        }

        private string ImageName(ImageUsageTracking.ImageUsed u, LocalRepositories localRepositories)
        {
            // Prefers the name of the first local image that has this hash, and falls back to the
            // name recorded when the image was last used.
            return localRepositories.GetImagesFromHash(u.Hash).Select(i => i.NamespaceAndName)
                .FirstOr(u.LastUsedName);
        }

        private static string Tag(ImageUsageTracking.ImageUsed u, LocalRepositories localRepositories)
        {
            // The tag is empty when no local image has the hash.
            return localRepositories.GetImagesFromHash(u.Hash).Select(i => i.Tag.ToString())
                .FirstOr("");
        }

        private int ParseNumberOr(string value, int linesToPrint)
        {
            int parsed = 0;
            // A non-numeric value such as "abc" keeps the current limit instead of failing.
            if (Int32.TryParse(value, out parsed))
            {
                return parsed;
            }
            return linesToPrint;
        }

        private class HistoryItem
        {
            public string Hash { get; set; }
            public DateTime LastUsed { get; set; }
            public string ImageName { get; set; }
            public string Tag { get; set; }
        }    
    }
}
