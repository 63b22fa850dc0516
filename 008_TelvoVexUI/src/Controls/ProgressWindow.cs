using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Braretro.Common.Utility;
using TelvoVex.Common;

namespace TelvoVex.UI.Controls
{
    /// <summary>
    /// The WPF progress dialog: waits for a task while showing a caption and a bar, modal over its
    /// owner, with Cancel when the task can be cancelled. While a host is installed (HostProgress),
    /// the host waits for the task instead of a window being shown.
    /// </summary>
    public class ProgressWindow : Window
    {
        private static IProgressHost _host;

        private readonly Task _task;
        private readonly CancellationTokenSource _cancelSource;
        private readonly Progress _progress;
        private readonly ProgressBar _bar = new ProgressBar { Height = 16, Maximum = 1000, Margin = new Thickness(0, 8, 0, 0) };
        private readonly TextBlock _action = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 6, 0, 0) };
        private readonly DispatcherTimer _timer;

        private ProgressWindow(Window owner, string caption, Progress progress, ProgressType type, Task task,
            CancellationTokenSource cancelSource, bool cancelable)
        {
            _task = task;
            _cancelSource = cancelSource;
            _progress = progress;
            Title = CommonSettings.ProductNameFlavored;
            Width = 400;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStyle = WindowStyle.ToolWindow;
            if (owner != null)
            {
                Owner = owner;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // Only a Full bar with a Progress to read shows how far the work is; the others run.
            _bar.IsIndeterminate = !(type == ProgressType.Full && progress != null);
            var panel = new StackPanel { Margin = new Thickness(12) };
            panel.Children.Add(new TextBlock { Text = caption, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(_bar);
            if (progress != null)
                panel.Children.Add(_action);
            if (cancelable && cancelSource != null)
            {
                var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 80, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
                cancel.Click += (s, e) =>
                {
                    cancel.IsEnabled = false;
                    _cancelSource.Cancel();
                };
                panel.Children.Add(cancel);
            }
            Content = panel;

            _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Background, (s, e) => _ShowProgress(), Dispatcher);
            Closing += (s, e) =>
            {
                // The window stays until the task has ended; closing it early asks for a cancel.
                if (!_task.IsCompleted)
                {
                    e.Cancel = true;
                    if (cancelable && _cancelSource != null)
                        _cancelSource.Cancel();
                }
            };
        }

        /// <summary>
        /// Sends progress dialogs to the host until the returned scope is disposed, which brings
        /// back the host that was there before.
        /// </summary>
        public static IDisposable HostProgress(IProgressHost host)
        {
            return new HostScope(host);
        }

        /// <summary>
        /// Waits for the task with the dialog shown. True when the task ran to completion, false
        /// when it was cancelled; a failed task's own exception is rethrown.
        /// </summary>
        public static bool DoAsyncDialog(Window owner, string caption, Progress progress, ProgressType type, Task task)
        {
            return DoAsyncDialog(owner, caption, progress, type, task, null);
        }

        public static bool DoAsyncDialog(Window owner, string caption, Progress progress, ProgressType type, Task task,
            CancellationTokenSource cancelSource, bool cancelable = true)
        {
            _Wait(owner, caption, progress, type, task, cancelSource, cancelable);
            return _Outcome(task);
        }

        /// <summary>
        /// As DoAsyncDialog, but a failure is shown to the user (when showError) and returned as
        /// false. With disabled, the owner is disabled while the task runs.
        /// </summary>
        public static bool DoAsyncDialogNoThrow(Window owner, string caption, Progress progress, ProgressType type, Task task,
            CancellationTokenSource cancelSource = null, bool showError = true, bool disabled = true, bool cancelable = true)
        {
            bool ownerWasEnabled = owner != null && owner.IsEnabled;
            if (owner != null && disabled)
                owner.IsEnabled = false;
            try
            {
                return DoAsyncDialog(owner, caption, progress, type, task, cancelSource, cancelable);
            }
            catch (Exception ex)
            {
                if (showError)
                    ErrorWindow.ShowMessage(owner, ex);
                return false;
            }
            finally
            {
                if (owner != null)
                    owner.IsEnabled = ownerWasEnabled;
            }
        }

        /// <summary>
        /// Waits for a task that can't be cancelled, showing the caption.
        /// </summary>
        public static bool WaitDialog(Window owner, string caption, Task task)
        {
            return DoAsyncDialog(owner, caption, null, ProgressType.Marquee, task);
        }

        private static void _Wait(Window owner, string caption, Progress progress, ProgressType type, Task task,
            CancellationTokenSource cancelSource, bool cancelable)
        {
            IProgressHost host = _host;
            if (host != null)
            {
                host.Wait(caption, task, cancelable ? cancelSource : null);
            }
            else if (!task.IsCompleted)
            {
                var window = new ProgressWindow(owner, caption, progress, type, task, cancelSource, cancelable);
                task.ContinueWith(t => window.Dispatcher.BeginInvoke((Action)window._Finish), TaskScheduler.Default);
                window._timer.Start();
                window.ShowDialog();
            }
            // A host may return early (a window too, if the dispatcher shuts down): the outcome is
            // only known once the task has ended.
            ((IAsyncResult)task).AsyncWaitHandle.WaitOne();
        }

        private static bool _Outcome(Task task)
        {
            if (task.IsCanceled)
                return false;
            if (task.IsFaulted)
            {
                Exception inner = task.Exception.InnerExceptions.Count == 1 ? task.Exception.InnerException : task.Exception;
                if (inner is OperationCanceledException || inner is UserCancelledException)
                    return false;
                ExceptionDispatchInfo.Capture(inner).Throw();
            }
            return true;
        }

        private void _ShowProgress()
        {
            if (_progress == null)
                return;
            _progress.GetProgress(out int phaseIndex, out long done, out long total, out string phaseName, out string currentAction);
            _action.Text = currentAction ?? phaseName;
            if (!_bar.IsIndeterminate)
                _bar.Value = _bar.Maximum * Progress.CalcOverallPercentage(_progress.Phases, phaseIndex, done, total);
        }

        private void _Finish()
        {
            _timer.Stop();
            if (IsLoaded)
                Close();
            else
                Loaded += (s, e) => Close();
        }

        private sealed class HostScope : IDisposable
        {
            private readonly IProgressHost _previous;
            private bool _disposed;

            public HostScope(IProgressHost host)
            {
                _previous = _host;
                _host = host;
            }

            public void Dispose()
            {
                if (_disposed)
                    return;
                _disposed = true;
                _host = _previous;
            }
        }
    }
}
