/*
 * Turns KSync operation statuses into percentage messages for an IProgressPrinter.
 * Progress(SyncStatus) keeps only download or upload operations with a nonzero total and positive
 * current value, then the numeric overload computes the percent, emits interpolated intermediate
 * messages when the jump is large, and reports the exact numbers. _last holds the previously
 * reported value and is where the next smoothing run starts. The nested OverallDownloadProgress
 * shares a per-item dictionary across OneFileProgress instances so several transfers report
 * against one known total size.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Braretro.Common.Logging;
using Braretro.Cmd.Progress;
using static Braretro.Cmd.Output.RpcLineOutput;
using Braretro.Sync.Status;

namespace Braretro.Cmd.Ksync
{
    public class SyncProgressWrapper
    {
        private readonly IProgressPrinter _textualProgress;
        private readonly string[] _itemToWatch;
        private long _last;

        public static SyncProgressWrapper Transfer(IProgressPrinter textInfo)
        {
            // Starts from zero and immediately prints an initial "(0%)" message.
            var r = new SyncProgressWrapper(textInfo, 0, "download", "upload");
            r.ProcessMsg("(0%)");
            return r;
        }

        /// <summary>
        /// A total size of zero or less falls back to the single-transfer form above.
        /// </summary>
        public static SyncProgressWrapper Transfer(IProgressPrinter textInfo, long totalSize)
        {
            var p = new OverallDownloadProgress(totalSize);
            return p.Transfer(textInfo);
        }

        protected SyncProgressWrapper(IProgressPrinter textualProgress, long lastProgress, params string[] itemToWatch)
        {
            if (textualProgress == null) throw new ArgumentNullException("textualProgress");
            if (itemToWatch == null) throw new ArgumentNullException("itemToWatch");

            _itemToWatch = itemToWatch;
            _textualProgress = textualProgress;
            _last = lastProgress;
        }

        public void Progress(SyncStatus status)
        {
            if (status == null) return;
            if (!(status is SyncStatusOperation)) return;

            var progress = status as SyncStatusOperation;
            var p = progress.Progress;
            // A zero total is skipped because the percent calculation divides by it.
            if (p == null || p.Total == 0) return;
            // Updates with current 0 are dropped, so the first message shown follows some
            // transferred data.
            var isProgressStart = p.Current > 0;
            
            if (IsWatchedItem(progress) && isProgressStart)
            {
                Progress(progress.Item, p.Current, p.Total);
            }
        }

        public virtual bool Progress(string item, long current, long total)
        {
            // Computed in long arithmetic and truncated: current 37 of total 200 gives 3700/200,
            // that is 18.
            int percent = (int)(100*current/total);

            // Runs before _last is updated, so it interpolates from the previous value to the new
            // one, and the final report after it shows the exact figure.
            SmoothProgressBar(item, current, _last, total);

            _last = current;

            return ReportNumbers(item, percent, (ulong) current, (ulong) total);
        }

        private void SmoothProgressBar(string item, long current, long lastValue, long total)
        {
            const double step = 10;         //step visible to user. he will see progress bar stuck if progress is for a one file is greater than total/step         
            const int extraSleepTime = 16;  //in millisec , 60 fps
            const double duration = 500;    //in millisec

            if (total <= 0)
            {
                return;
            }

            // Example: total 1000, last 0, current 500: s is 100, c exceeds it, speed is 1 per ms,
            // displayStep 16, so c1 is 31 steps of 16 ms reporting 0, 16 … 480 before the real
            // 500. As displayStep scales with the jump, c1 is always about 500/16, so each
            // smoothed jump sleeps roughly half a second on the calling thread. A value below
            // _last gives a negative c and no smoothing.
            var c = current - lastValue;
            double s = total/step;

            if (c > s)
            {
                var speed = c/duration;

                var displayStep = speed*extraSleepTime;

                var timer = Stopwatch.StartNew();

                var c1 = (int)(c / displayStep);
                for (var i = 0; i < c1; i++)
                {
                    Thread.Sleep(extraSleepTime);
                    var number = lastValue + i * displayStep;
                    var percent = (int) (100*number/total);
                    // Intermediate results are ignored; only the final report's return value comes
                    // back from Progress.
                    ReportNumbers(item, percent, (ulong) number, (ulong) total);
                }

                var totalSlowdown = c1*extraSleepTime;
                var actualSlowdown = timer.ElapsedMilliseconds;
                LogManager.Current.Trace(LogManager.TraceLevel.Debug, "Artificially slowed for " + totalSlowdown + "ms (" + c1 + "*" + extraSleepTime + ") actual slowdown " + actualSlowdown + " to have smoother progress bar.");
            }
        }

        private bool ReportNumbers(string item, int percent, ulong current, ulong total)
        {
            var msg = GetMessage(item, percent, current, total);
            RpcMarquee.AssertCompatibleParser(msg);
            return ProcessMsg(msg);
        }

        protected bool ProcessMsg(string msg)
        {
            return _textualProgress.Progress(msg);
        }

        protected virtual string GetMessage(string item, int percent, ulong current, ulong total)
        {
            return DownloadProgressMessage(percent, current, total);
        }

        private static string DownloadProgressMessage(int percent, ulong current, ulong total)
        {
           // The item name is not included; sizes are formatted by Util.GetPrintFormatForSize,
           // giving "(percent%; current of total)".
           return string.Format("({0}%; {1} of {2})", percent, Util.GetPrintFormatForSize(current), Util.GetPrintFormatForSize(total));
        }
        private bool IsWatchedItem(SyncStatusOperation operation)
        {
            // Compares the operation name with download or upload, ignoring case under the
            // invariant culture.
            return _itemToWatch.Any((progressName) => string.Equals(operation.Operation, progressName, StringComparison.InvariantCultureIgnoreCase));
        }

        public class OverallDownloadProgress
        {
            readonly long _totalSize;

            /// <summary>
            /// Latest current value per item name, shared by every OneFileProgress created from
            /// this instance; its sum is the overall amount transferred.
            /// </summary>
            private readonly System.Collections.Generic.Dictionary<string, long> _perItemProgress = new System.Collections.Generic.Dictionary<string, long>();

            public OverallDownloadProgress(long totalSize)
            {
                _totalSize = totalSize;
            }

            public SyncProgressWrapper Transfer(IProgressPrinter textInfo)
            {
                if (_totalSize <= 0)
                {
                    return SyncProgressWrapper.Transfer(textInfo);
                }

                var progress = new OneFileProgress(this, textInfo);
                // Prints an empty message at the start rather than "(0%)".
                progress.ProcessMsg("");
                return progress;
            }

            public class OneFileProgress : SyncProgressWrapper
            {
                private readonly OverallDownloadProgress _parent;

                public OneFileProgress(OverallDownloadProgress parent, IProgressPrinter textualProgress)
                    : base(textualProgress, parent._perItemProgress.Values.Sum(), "download", "upload")
                {
                    _parent = parent;
                }

                public override bool Progress(string item, long current, long total)
                {
                    // Replaces any earlier value for the item, and the per-file total is ignored
                    // in favour of the overall size. Example: items a at 300 and b at 200 with
                    // total size 1000 report 500 of 1000, 50%.
                    _parent._perItemProgress[item] = current;
                    var currentTotal = _parent._perItemProgress.Values.Sum();

                    return base.Progress(item, currentTotal, _parent._totalSize);
                }
            }
        }
    }
}
