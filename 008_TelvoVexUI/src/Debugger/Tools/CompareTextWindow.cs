using System.IO;
using System.Windows;
using System.Windows.Controls;
using Braretro.Common.Utility;
using TelvoVex.Common;
using TelvoVex.UI.Controls;

namespace TelvoVex.UI.Debugger.Tools
{
    /// <summary>
    /// Two boxes of pasted text, compared in the configured diff tool through temporary files that
    /// are deleted when the tool exits.
    /// </summary>
    public class CompareTextWindow : WindowBase
    {
        private readonly TextBox _left = _Box();
        private readonly TextBox _right = _Box();

        private CompareTextWindow()
            : base(CommonSettings.DebuggerProductName, "Compare Text", false, true, false)
        {
            ShowInTaskbar = true;
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(_left);
            panel.Children.Add(_right);
            Child = panel;

            SetActionButtonText("Compare");
            SetActionButtonHandler((s, e) => _Compare());
        }

        /// <summary>
        /// Opens a new, modeless window.
        /// </summary>
        public static new void Show()
        {
            ((Window)new CompareTextWindow()).Show();
        }

        private void _Compare()
        {
            if (string.IsNullOrEmpty(Settings.Current.TextDiffPath))
            {
                MessageBox.Show(this, "Please specify a text comparison tool path in your options", CommonSettings.DebuggerProductName, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            var left = new TempFile();
            var right = new TempFile();
            File.WriteAllText(left.FilePath, _left.Text);
            File.WriteAllText(right.FilePath, _right.Text);
            Util.DiffTextFiles(left.FilePath, right.FilePath, () =>
            {
                left.Dispose();
                right.Dispose();
            });
        }

        private static TextBox _Box()
        {
            return new TextBox
            {
                AcceptsReturn = true, AcceptsTab = true, Width = 350, Height = 400, Margin = new Thickness(2),
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            };
        }
    }
}
