namespace Braretro.Cmd.Progress
{
    using System.Threading;
    using Braretro.Common.Utility;

    /// <summary>
    /// Hands out a Progress for library code and shows its overall percentage on a printer every
    /// 250 ms, until the progress ends or the printer asks to stop.
    /// </summary>
    public class CommonProgressWrapper
    {
        private readonly IProgressPrinter _printer;
        private readonly Progress _progress = new Progress();
        private readonly Timer _timer;

        public CommonProgressWrapper(IProgressPrinter printer)
        {
            _printer = printer;
            _timer = new Timer(_Tick, null, 0, 250);
        }

        public Progress GetProgress()
        {
            return _progress;
        }

        private void _Tick(object state)
        {
            int phaseIndex;
            long done, total;
            string phaseName, action;
            _progress.GetProgress(out phaseIndex, out done, out total, out phaseName, out action);
            var percent = (int)(100f * Progress.CalcOverallPercentage(_progress.Phases, phaseIndex, done, total));
            if (_progress.Ended || !_printer.Progress("(" + percent + "%)"))
            {
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }
    }
}
