/*
 * Turns sync status updates into percent-and-size text for an IProgressPrinter. Only "download" or
 * "upload" operations with a nonzero total and positive current count are reported. Transfer with
 * a total size creates an OverallDownloadProgress whose OneFileProgress wrappers each record an
 * item's latest byte count in one shared dictionary. They report the sum against the overall
 * total, so several files show as one combined progress.
 */
namespace Braretro.Cmd.TSync;

using System;
using System.Linq;
using Braretro.Cmd.Output;
using Braretro.Cmd.Progress;
using Braretro.Sync;
using Braretro.Sync.Status;

/// <summary>Reports sync transfer progress as text.</summary>
public class SyncProgressWrapper
{
    private readonly IProgressPrinter _textualProgress;
    private readonly string[] _itemToWatch;

    public static SyncProgressWrapper Transfer(IProgressPrinter textInfo)
    {
        var result = new SyncProgressWrapper(textInfo, 0, "download", "upload");
        // Prints "(0%)" at once so a line appears before the first real update.
        result.ProcessMsg("(0%)");
        return result;
    }

    public static SyncProgressWrapper Transfer(IProgressPrinter textInfo, long totalSize)
    {
        var sharedProgress = new OverallDownloadProgress(totalSize);
        return sharedProgress.Transfer(textInfo);
    }

    public class OverallDownloadProgress
    {
        private readonly long _totalSize;
        /// <summary>
        /// Keyed by item name; a new report for an item replaces its previous count instead of
        /// adding to it.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, long> _perItemProgress = new();

        public OverallDownloadProgress(long totalSize)
        {
            _totalSize = totalSize;
        }

        public SyncProgressWrapper Transfer(IProgressPrinter textInfo)
        {
            // A zero or negative total falls back to a plain wrapper, which divides by each item's
            // own total.
            if (_totalSize <= 0)
            {
                return SyncProgressWrapper.Transfer(textInfo);
            }
            var sp = new OneFileProgress(this, textInfo);
            sp.ProcessMsg("");
            return sp;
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
                // Example: items a=30 and b=50 with an overall total of 200 give a cumulative
                // count of 80, which base.Progress turns into 40%.
                _parent._perItemProgress[item] = current;
                var cumulative = _parent._perItemProgress.Values.Sum();
                return base.Progress(item, cumulative, _parent._totalSize);
            }
        }
    }

    protected SyncProgressWrapper(IProgressPrinter textualProgress, long lastProgress, params string[] itemToWatch)
    {
        if (textualProgress == null)
        {
            throw new ArgumentNullException("textualProgress");
        }
        if (itemToWatch == null)
        {
            throw new ArgumentNullException("itemToWatch");
        }
        _itemToWatch = itemToWatch;
        _textualProgress = textualProgress;
    }

    public void Progress(SyncStatus? status)
    {
        if (status == null || status is not SyncStatusOperation)
        {
            return;
        }

        // Some DownloadingState updates don't actually represent download progress, so we check that the progress
        // property is set before handling them.
        var op = status as SyncStatusOperation;
        SyncProgress progress = op!.Progress;
        // Skipping a zero total keeps the percentage division below from dividing by zero.
        if (progress == null || progress.Total == 0)
        {
            return;
        }

        // Updates with a current count of 0 are dropped, so a watched item shows no change until
        // bytes have moved.
        var isProgress = progress.Current > 0;
        if (IsWatchedItem(op) && isProgress)
        {
            Progress(op.Item, progress.Current, progress.Total);
        }
    }

    public virtual bool Progress(string item, long current, long total)
    {
        // Multiplies before dividing, in long: current 512 of total 2048 gives 51200 / 2048 = 25.
        var percent = (int)((100 * current) / total); // figure out the percentage done
        return ReportNumbers(item, percent, (ulong)current, (ulong)total);
    }

    private bool ReportNumbers(string item, int percent, ulong current, ulong total)
    {
        var s = GetMessage(item, percent, current, total);
        RpcLineOutput.RpcMarquee.AssertCompatibleParser(s);
        return ProcessMsg(s);
    }

    protected bool ProcessMsg(string msg)
    {
        return _textualProgress.Progress(msg);
    }

    /// <summary>
    /// Virtual so subclasses can change the text; the default ignores the item name.
    /// </summary>
    protected virtual string GetMessage(string item, int percent, ulong current, ulong total)
    {
        return DownloadProgressMessage(percent, current, total);
    }

    private static string DownloadProgressMessage(int percent, ulong current, ulong total)
    {
        // Example output: "(25%; <current size> of <total size>)", with sizes formatted by
        // Util.GetPrintFormatForSize.
        return "(" + percent + "%; " + Util.GetPrintFormatForSize(current) + " of " + Util.GetPrintFormatForSize(total) + ")";
    }

    private bool IsWatchedItem(SyncStatusOperation operation)
    {
        // The operation name is matched against the watched names ignoring case.
        return _itemToWatch.Any(progressName => string.Equals(operation.Operation, progressName, StringComparison.InvariantCultureIgnoreCase));
    }
}
