using System;
using System.Drawing;
using System.IO;
using System.Media;
using System.Windows.Forms;
using Braretro.Common.Utility;
using TelvoVex.Common;

namespace TelvoVex.UI
{
    /// <summary>
    /// The modal WinForms dialogs that show a Progress while work runs on another thread. The
    /// caller starts the work (a delegate's BeginInvoke), hands its IAsyncResult to AsyncResult,
    /// calls ShowDialog, and after it returns calls EndInvoke, which rethrows the work's exception.
    /// The dialog reads the Progress on a timer, and ends when the work has completed (or at once
    /// when the user cancels: DialogResult.Cancel, with the Progress cancelled so the work stops
    /// at its next CheckAbort).
    /// </summary>
    public abstract class FormProgressBase : Form
    {
        private readonly Timer _timer = new Timer { Interval = 100 };
        private IAsyncResult _asyncResult;
        private bool _completed;
        private bool _cancelled;

        protected FormProgressBase(Progress progress)
        {
            Progress.EnsureNonNull(ref progress);
            Progress = progress;
            Text = CommonSettings.ProductNameFlavored;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.Font;
            _timer.Tick += (s, e) => _Poll();
        }

        public Progress Progress { get; private set; }

        /// <summary>
        /// The running work; the dialog ends once it has completed.
        /// </summary>
        public IAsyncResult AsyncResult
        {
            get { return _asyncResult; }
            set { _asyncResult = value; }
        }

        /// <summary>
        /// Raised on the UI thread when the user cancels.
        /// </summary>
        public event Action Cancel;

        protected override void OnShown(EventArgs e)
        {
            _timer.Start();
            _Poll();
            base.OnShown(e);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing the window (its X or Alt+F4) before the work ends counts as cancelling it.
            if (!_completed && e.CloseReason == CloseReason.UserClosing && DialogResult != DialogResult.Cancel)
            {
                OnCancel();
            }
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _timer.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Cancels the Progress, tells the Cancel handlers and ends the dialog.
        /// </summary>
        protected void OnCancel()
        {
            _cancelled = true;
            _timer.Stop();
            Progress.CancelSource.Cancel();
            Cancel?.Invoke();
            DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// Shows the progress as read now.
        /// </summary>
        protected abstract void ShowProgress(int phaseIndex, long done, long total, string phaseName, string currentAction);

        /// <summary>
        /// Called once the work has completed. The default ends the dialog with OK.
        /// </summary>
        protected virtual void OnCompleted()
        {
            DialogResult = DialogResult.OK;
        }

        protected static void SetBar(ProgressBar bar, Progress progress, int phaseIndex, long done, long total)
        {
            if (progress.IsMarquee || phaseIndex < 0)
            {
                bar.Style = ProgressBarStyle.Marquee;
                return;
            }
            bar.Style = ProgressBarStyle.Continuous;
            bar.Value = (int)(bar.Maximum * Progress.CalcOverallPercentage(progress.Phases, phaseIndex, done, total));
        }

        private void _Poll()
        {
            if (_completed || _cancelled)
                return;
            Progress.GetProgress(out int phaseIndex, out long done, out long total, out string phaseName, out string currentAction);
            ShowProgress(phaseIndex, done, total, phaseName, currentAction);
            if (_asyncResult != null && _asyncResult.IsCompleted)
            {
                _completed = true;
                _timer.Stop();
                OnCompleted();
            }
        }
    }

    /// <summary>
    /// The build's progress dialog: phase, bar and current action, with Cancel. With autoClose it
    /// ends as soon as the work has completed; otherwise it stays with the outcome shown (and the
    /// completion sound played) until the user closes it.
    /// </summary>
    public class FormProgress : FormProgressBase
    {
        private readonly bool _autoClose;
        private readonly Label _phase = new Label { AutoSize = false, Dock = DockStyle.Top, Height = 24, Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold) };
        private readonly ProgressBar _bar = new ProgressBar { Dock = DockStyle.Top, Height = 20, Maximum = 1000, MarqueeAnimationSpeed = 30 };
        private readonly Label _action = new Label { AutoSize = false, Dock = DockStyle.Top, Height = 36, AutoEllipsis = true };
        private readonly Button _button = new Button { Text = "Cancel", Anchor = AnchorStyles.Right | AnchorStyles.Bottom, Width = 90 };

        public FormProgress(Progress progress, bool autoClose) : base(progress)
        {
            _autoClose = autoClose;
            ClientSize = new Size(440, 130);
            Padding = new Padding(12);
            _button.Location = new Point(ClientSize.Width - 12 - _button.Width, ClientSize.Height - 12 - _button.Height);
            _button.Click += (s, e) =>
            {
                if (_button.Text == "Cancel")
                    OnCancel();
                else
                    DialogResult = DialogResult.OK;
            };
            Controls.Add(_button);
            Controls.Add(_action);
            Controls.Add(_bar);
            Controls.Add(_phase);
            CancelButton = _button;
        }

        /// <summary>
        /// A sound file played when the work completes and the dialog stays open.
        /// </summary>
        public string CompletionSound { get; set; }

        protected override void ShowProgress(int phaseIndex, long done, long total, string phaseName, string currentAction)
        {
            _phase.Text = phaseName;
            _action.Text = currentAction;
            SetBar(_bar, Progress, phaseIndex, done, total);
        }

        protected override void OnCompleted()
        {
            if (_autoClose)
            {
                base.OnCompleted();
                return;
            }
            _bar.Style = ProgressBarStyle.Continuous;
            _bar.Value = Progress.Exception ? _bar.Value : _bar.Maximum;
            _phase.Text = Progress.Exception ? "Failed" : "Done";
            _button.Text = "Close";
            AcceptButton = _button;
            _PlayCompletionSound();
        }

        private void _PlayCompletionSound()
        {
            if (string.IsNullOrEmpty(CompletionSound))
                return;
            string path = Path.IsPathRooted(CompletionSound)
                ? CompletionSound
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CompletionSound);
            if (!File.Exists(path))
                return;
            try
            {
                using (var player = new SoundPlayer(path))
                    player.Play();
            }
            catch (Exception)
            {
                // A machine without sound output still shows the outcome.
            }
        }
    }

    /// <summary>
    /// A small progress dialog: the current action over a bar, with Cancel if asked for.
    /// </summary>
    public class FormProgressMini : FormProgressBase
    {
        private readonly bool _showPhase;
        private readonly Label _action = new Label { AutoSize = false, Dock = DockStyle.Top, Height = 22, AutoEllipsis = true };
        private readonly ProgressBar _bar = new ProgressBar { Dock = DockStyle.Top, Height = 16, Maximum = 1000, MarqueeAnimationSpeed = 30 };

        public FormProgressMini(Progress progress) : this(progress, false, false, false)
        {
        }

        /// <param name="showPhase">show the phase name before the current action</param>
        /// <param name="canCancel">offer a Cancel button</param>
        /// <param name="topMost">keep the dialog above other windows</param>
        public FormProgressMini(Progress progress, bool showPhase, bool canCancel, bool topMost) : base(progress)
        {
            _showPhase = showPhase;
            TopMost = topMost;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ClientSize = new Size(340, canCancel ? 84 : 54);
            Padding = new Padding(10);
            if (canCancel)
            {
                var cancel = new Button { Text = "Cancel", Width = 80, Anchor = AnchorStyles.Right | AnchorStyles.Bottom };
                cancel.Location = new Point(ClientSize.Width - 10 - cancel.Width, ClientSize.Height - 8 - cancel.Height);
                cancel.Click += (s, e) => OnCancel();
                Controls.Add(cancel);
                CancelButton = cancel;
            }
            else
            {
                ControlBox = false;
            }
            Controls.Add(_bar);
            Controls.Add(_action);
        }

        protected override void ShowProgress(int phaseIndex, long done, long total, string phaseName, string currentAction)
        {
            _action.Text = _showPhase && !string.IsNullOrEmpty(phaseName)
                ? phaseName + (string.IsNullOrEmpty(currentAction) ? "" : ": " + currentAction)
                : currentAction ?? phaseName;
            SetBar(_bar, Progress, phaseIndex, done, total);
        }
    }

    /// <summary>
    /// A progress dialog with a picture, a heading and a description above the bar.
    /// </summary>
    public class FormProgressSimple : FormProgressBase
    {
        private readonly ProgressBar _bar = new ProgressBar { Maximum = 1000, MarqueeAnimationSpeed = 30 };
        private readonly Label _action = new Label { AutoSize = false, AutoEllipsis = true };

        public FormProgressSimple(string heading, string description, Image image, Progress progress, bool canCancel) : base(progress)
        {
            ClientSize = new Size(460, 150);
            var picture = new PictureBox { Image = image, SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(12, 12, 48, 48) };
            var headingLabel = new Label { Text = heading, AutoSize = false, Bounds = new Rectangle(72, 12, 376, 22), Font = new Font(SystemFonts.MessageBoxFont.FontFamily, 11f, FontStyle.Bold) };
            var descriptionLabel = new Label { Text = description, AutoSize = false, Bounds = new Rectangle(72, 36, 376, 34) };
            _bar.Bounds = new Rectangle(12, 76, 436, 18);
            _action.Bounds = new Rectangle(12, 98, 436, 18);
            Controls.AddRange(new Control[] { picture, headingLabel, descriptionLabel, _bar, _action });
            if (canCancel)
            {
                var cancel = new Button { Text = "Cancel", Width = 80 };
                cancel.Location = new Point(ClientSize.Width - 12 - cancel.Width, ClientSize.Height - 8 - cancel.Height);
                cancel.Click += (s, e) => OnCancel();
                Controls.Add(cancel);
                CancelButton = cancel;
            }
            else
            {
                ControlBox = false;
            }
        }

        protected override void ShowProgress(int phaseIndex, long done, long total, string phaseName, string currentAction)
        {
            _action.Text = currentAction ?? phaseName;
            SetBar(_bar, Progress, phaseIndex, done, total);
        }
    }
}
