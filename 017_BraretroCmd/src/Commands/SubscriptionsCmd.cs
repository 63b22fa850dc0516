/*
 * Lists every stored subscription as a table, or prints a no-subscriptions message when there are
 * none, and returns the same rows as structured results.
 */
using ManyConsole;
using System;
using System.Linq;
using Braretro.Cmd.Output;
using Braretro.Cmd.Subscriptions;

namespace Braretro.Cmd.Commands
{
    public class SubscriptionsCmd : OutputCommand
    {
        private bool _noTruncate;

        public SubscriptionsCmd()
            : base(true)
        {
            IsCommand(new[] { "subscriptions", "subs" },
                      Properties.Resources.SubscriptionsHelp);

            HasOption(
                "no-trunc",
                Properties.Resources.Command_Help_NoTrunc,
                v => { _noTruncate = true; });
        }

        public override Result RunWithOutput(
            string[] remainingArguments,
            ApplicationFactory factory,
            LineOutput line)
        {
            var storage = new SubscriptionsStorage();
            return OutputListOfSubscriptions(line, storage, _noTruncate);
        }

        /// <summary>
        /// rowData is a lazy query, so the projection runs again on each use: the count, the table
        /// and the result list. Columns are truncated unless noTruncate is set. The result converts
        /// each row back with SubscriptionResult.FromStringArray, so the column layout built here
        /// is what that method receives.
        /// </summary>
        public static Result OutputListOfSubscriptions(
            LineOutput line,
            SubscriptionsStorage storage,
            bool noTruncate)
        {
            var rowData = storage.ListSubscriptions().Select(sub =>
            {
                return new[]
                        {
                            sub.Id.ToString(),
                            sub.AllUsers ? "All" : "Current",
                            sub.CreatedToDisplay,
                            sub.UpdatedToDisplay,
                            sub.Enabled.ToString(),
                            String.Join(", ", sub.Repos.Select(r => r.AppConfig.MainImage)),
                        };
            });

            if (rowData.Count() == 0)
            {
                line.OutputLine(Properties.Resources.SubscriptionsNone);
            }
            else
            {
                var ftb = FormattedTableBuilder.WithHeaders(new[] { "Name", "User", "Created", "Updated", "Enabled", "Repos" });
                ftb.WithData(rowData);
                if (noTruncate)
                {
                    ftb.Formatting = FormattedTableBuilder.Format.FixedRowFormattingNoTrunc;
                }
                ftb.PrintTo(line);
            }

            return new Result
            {
                Subscriptions = rowData.Select(s => SubscriptionResult.FromStringArray(s)).ToList()
            };
        }
    }
}
