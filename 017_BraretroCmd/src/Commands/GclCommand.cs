/*
 * Implements the gcl command, which garbage-collects trace logs older than a number of days and
 * reports how long that took and what was removed. The day count comes from the --days option, or
 * DefaultDays if none is given. It is turned into an absolute UTC cutoff that is passed to
 * LogManager.Current.GarbageCollect.
 */
using System;
using System.Linq;
using ManyConsole;
using Braretro.Cmd.Output;
using Braretro.Common.Logging;

namespace Braretro.Cmd.Commands
{
    public class GclCommand : OutputCommand
    {
        public const int DefaultDays = 7;
        /// <summary>
        /// Holds the raw --days text from the option callback. It is only parsed in RunWithOutput,
        /// so a bad value is reported at run time rather than while options are read.
        /// </summary>
        string _days;

        public GclCommand() : base(true)
        {
            this.IsCommand("gcl", Properties.Resources.Gcl_Command_ShortDescription);

            this.HasOption("days=", String.Format(Properties.Resources.Gcl_Command_DaysArgumentFormat1, DefaultDays), v => _days = v);
        }

        public override Result RunWithOutput(string[] remainingArguments, ApplicationFactory factory, LineOutput lineOutput)
        {
            // Parse arguments
            int days = DefaultDays;
            if (!string.IsNullOrEmpty(_days))
            {
                // TryParse sets days to 0 when it fails, so the parse result and the sign are
                // checked separately. For example, "3" gives a cutoff three days before now, "0"
                // gives a cutoff of now, and "-1" or "abc" return a failure.
                if (!int.TryParse(_days, out days) || days < 0)
                {
                    return Result.Failed(Properties.Resources.Gc_Containers_Command_InvalidDaysArgument);
                }
            }

            lineOutput.OutputLine(Properties.Resources.Gcl_GarbageCollectingFormat1, LogManager.Current.TraceFileDirectory);

            var timer = System.Diagnostics.Stopwatch.StartNew();
            // The cutoff is an absolute UTC time. The returned Count and Size feed the summary
            // lines below.
            var result = LogManager.Current.GarbageCollect(DateTime.UtcNow - TimeSpan.FromDays(days));
            timer.Stop();

            lineOutput.OutputLine(Properties.Resources.Gcl_CompleteFormat1, Util.GetFormatForElapsedTime(timer.ElapsedMilliseconds));
            lineOutput.OutputLine(Properties.Resources.Gcl_ResultsFormat2, result.Count, Util.GetPrintFormatForSize((UInt64)result.Size));

            return Result.Success();
        }
    }
}
