/*
 * Implements the installed command, which lists the items recorded in installation storage for the
 * current scope. Each item becomes a table row of name, comma-joined images and subscription id,
 * printed as CSV or in fixed rows. The same items are returned as structured InstalledResult
 * entries whether or not the table is printed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ManyConsole;
using Braretro.Cmd.Install;
using Braretro.Cmd.Output;
using Braretro.Common.Logging;
using Braretro.Common.Shared;
using System.Security.Policy;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Braretro.Cmd.Commands
{
    public class InstalledCommand : OutputCommand
    {
        /// <summary>
        /// Declaration order sets column order, because headers are sorted by this enum and each
        /// row array is built in the same order.
        /// </summary>
        enum Column
        {
            Name,
            Images,

            // If any new columns are added, make sure to update _columnHeaders below.
            Subscription,
        }

        bool _csv;

        /// <summary>
        /// Each row has one cell per Column value, so this map needs an entry for every value to
        /// keep headers and cells aligned.
        /// </summary>
        readonly Dictionary<Column, string> _columnHeaders = new Dictionary<Column, string>
        {
            {Column.Name, Properties.Resources.Command_Name_Column},
            {Column.Images, Properties.Resources.Containers_Command_Images_Column},
            {Column.Subscription, Properties.Resources.Installed_Subscription},
        };

        public InstalledCommand() : base(true)
        {
            this.IsCommand("installed", "List installed images on the local machine");

            this.HasOption("csv", Properties.Resources.Command_Help_CSV, (v) => _csv = true);
        }

        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            // AllUsers.Enabled selects the per-user or all-users store, and only that store is
            // listed.
            using (var ist = new InstallationStorage(Paths.Current.InstallationStorageDir(AllUsers.Enabled)))
            {
                var installedItems = ist.Read();
                var tableRows = new List<string[]>();
                foreach (var item in installedItems)
                {
                    tableRows.Add(new[] { item.InstallName,
                        String.Join(",", item.Images),
                        item.SubscriptionId == null ? "" : item.SubscriptionId.ToString()});
                }
                var columns = _columnHeaders.OrderBy(p => p.Key).Select(p => p.Value).ToArray();
                var table = FormattedTableBuilder.WithHeaders(columns);
                table.WithData(tableRows);
                if (_csv)
                {
                    table.Formatting = FormattedTableBuilder.Format.Csv;
                }
                else
                {
                    table.Formatting = FormattedTableBuilder.Format.FixedRowFormattingNoTrunc;
                }
                // The table is printed only in interactive mode. The structured result is returned
                // either way.
                if (this.Interactive)
                {
                    table.PrintTo(lineOutput);
                }
                return new Result() { Installs = _GetResultFromInstalledItems(installedItems) };
            }
        }

        /// <summary>
        /// Mirrors the table rows, but keeps images as a list of ImageResult instead of one joined
        /// string. Null subscription ids become empty strings.
        /// </summary>
        private List<InstalledResult> _GetResultFromInstalledItems(List<InstalledItem> items)
        {
            var results = new List<InstalledResult>();
            foreach (var item in items)
            {
                results.Add(new InstalledResult()
                {
                    Name = item.InstallName,
                    Subscription = item.SubscriptionId == null ? String.Empty : item.SubscriptionId.ToString(),
                    Images = item.Images.Select(ImageResult.FromImage).ToList()
                });
            }
            return results;
        }
    }
}
