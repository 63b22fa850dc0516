using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TelvoVex.UI.Controls;

namespace TelvoVex.UI.Debugger
{
    /// <summary>
    /// The debugger's helpers: background work behind a progress dialog, and the external text
    /// editor and diff tool named in the settings.
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// Runs the action on a worker thread while a progress dialog over the owner's window
        /// waits for it, and returns once it has ended. True when it completed; false when it was
        /// cancelled (only possible with a cancel source) or failed, a failure being shown to the
        /// user.
        /// </summary>
        public static bool DoAsync(this Control owner, string caption, Action action, CancellationTokenSource cancelSource = null)
        {
            Window window = owner == null ? null : Window.GetWindow(owner);
            Task task = Task.Run(action);
            return ProgressWindow.DoAsyncDialogNoThrow(window, caption, null, ProgressType.Marquee, task,
                cancelSource, cancelable: cancelSource != null);
        }

        /// <summary>
        /// Opens the file in the configured text editor, or with the system's default program when
        /// none is set.
        /// </summary>
        public static void OpenTextFile(string path)
        {
            string editor = Settings.Current.TextEditorPath;
            if (String.IsNullOrEmpty(editor))
            {
                Process.Start(path);
                return;
            }

            Process.Start(_StartInfo(editor, _Quote(path), Settings.Current.HideTextEditorConsole));
        }

        /// <summary>
        /// Starts the configured diff tool on the two files; onExit, when given, runs once the tool
        /// has exited.
        /// </summary>
        public static void DiffTextFiles(string leftPath, string rightPath, Action onExit = null)
        {
            var process = new Process
            {
                StartInfo = _StartInfo(Settings.Current.TextDiffPath, _Quote(leftPath) + " " + _Quote(rightPath), Settings.Current.HideTextDiffConsole),
            };
            if (onExit != null)
            {
                process.EnableRaisingEvents = true;
                process.Exited += (s, e) => onExit();
            }
            process.Start();
        }

        private static ProcessStartInfo _StartInfo(string program, string arguments, bool hideConsole)
        {
            return new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = hideConsole,
            };
        }

        private static string _Quote(string path)
        {
            return "\"" + path + "\"";
        }
    }
}
