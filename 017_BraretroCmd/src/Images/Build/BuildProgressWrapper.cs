/*
 * Reports build progress on a timer. GetProgress hands out one shared Progress object, and every
 * 250 ms a timer callback reads it and prints the overall percentage. Finished stops the timer,
 * and the callback does nothing when no printer was given.
 */
namespace Braretro.Cmd.Images.Build
{
    using System;
    using System.Threading;

    using Cmd.Progress;

    using Braretro.Common.Utility;

    public class BuildProgressWrapper
    {
        private IProgressPrinter _progressPrinter;
        private Progress _progress;

        private Timer _timer;
        public BuildProgressWrapper(IProgressPrinter progressPrinter)
        {
            _progressPrinter = progressPrinter;
            _progress = new Progress();
            // A due time of zero fires the first tick at once. Ticks run on thread-pool threads,
            // separate from whoever updates the progress object.
            _timer = new Timer(Tick, null, TimeSpan.FromMilliseconds(0),
                TimeSpan.FromMilliseconds(250));
        }

        public Progress GetProgress(){
            return _progress;
        }

        public void Finished()
        {
            // Setting both times to -1 ms disables further callbacks before the reference is
            // dropped.
            _timer.Change(TimeSpan.FromMilliseconds(-1), TimeSpan.FromMilliseconds(-1));
            _timer = null;
        }

        public void Tick(object state)
        {
            if (_progressPrinter == null)
            {
                return;
            }

            int phaseIndex;
            long packed, uncompressed;
            string stageName, statusText;
            _progress.GetProgress(out phaseIndex, out packed, out uncompressed, out stageName, out statusText);

            // The result is treated as a fraction, so 0.425 becomes 42.5 and is truncated to 42.
            var percent = (int)(100f * Progress.CalcOverallPercentage(_progress.Phases, phaseIndex, packed, uncompressed));

            if (_progressPrinter != null)
            {
                _progressPrinter.Progress("(" + percent + "%)");
            }
        }
    }
}
