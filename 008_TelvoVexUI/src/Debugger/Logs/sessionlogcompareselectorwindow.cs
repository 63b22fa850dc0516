/*
 * Lets the user pick two session logs to compare. The selector control fills both lists with the
 * paths of the given documents, de-duplicated without regard to case. It preselects the given
 * document on the left and the next entry on the right. The window shows the control modally and,
 * on confirmation, returns the two chosen paths.
 */
namespace TelvoVex.UI.Debugger.Logs
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using Braretro.Common.Utility;
    using TelvoVex.Common;
    using TelvoVex.UI.Controls;

    public partial class SessionLogSelectorControl : UserControl
    {
        /// <summary>
        /// Wraps a path with a display name shortened to 70 characters by Util.TruncMiddleIf, and
        /// sets Tooltip to the full path only when the name differs from it.
        /// </summary>
        private class SessionLogPath
        {
            public string Path { get; set; }

            public string Name { get; set; }

            public string Tooltip { get; set; }

            public SessionLogPath(string path)
            {
                this.Path = path;

                this.Name = Util.TruncMiddleIf(path, 70);
                if (this.Name != path)
                {
                    this.Tooltip = path;
                }
            }

            /// <summary>
            /// Value equality matters because paths is a deferred query. Each enumeration, whether
            /// by a list or by the lookup below, builds new instances, so selecting the looked-up
            /// item relies on Equals rather than on reference identity.
            /// </summary>
            public override bool Equals(object obj)
            {
                var l = obj as SessionLogPath;
                if (l == null)
                {
                    return false;
                }

                return this.Path == l.Path && this.Name == l.Name && this.Tooltip == l.Tooltip;
            }

            public override int GetHashCode()
            {
                return this.Path.GetHashCode() ^ this.Name.GetHashCode() ^
                    (this.Tooltip != null ? this.Tooltip.GetHashCode() : 0);
            }
        }

        public string LeftPath
        {
            get { return ((SessionLogPath)this.leftList.SelectedItem).Path; }
        }

        public string RightPath
        {
            get { return ((SessionLogPath)this.rightList.SelectedItem).Path; }
        }

        public SessionLogSelectorControl(IEnumerable<IDocumentControl> docs, IDocumentControl selectedDoc)
        {
            InitializeComponent();

            var paths = docs.Select(d => d.Path).Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(p => new SessionLogPath(p));

            this.leftList.ItemsSource = paths;
            this.rightList.ItemsSource = paths;

            // This match is case-sensitive, unlike Distinct, so a path that differs only in case
            // falls back to the first entry.
            var selectedItem = (selectedDoc != null) ? paths.Where(i => i.Path == selectedDoc.Path).FirstOrDefault() : null;
            if (selectedItem != null)
            {
                this.leftList.SelectedItem = selectedItem;
            }
            else
            {
                this.leftList.SelectedIndex = 0;
            }

            // Right takes the entry after left and wraps around: with three paths and left at 2,
            // right is 0, and with one path both lists point to it. At least one path is needed
            // for the modulo.
            this.rightList.SelectedIndex = (this.leftList.SelectedIndex + 1) % paths.Count();
        }
    }

    public class SessionLogSelectorWindow : WindowBase
    {
        private SessionLogSelectorWindow(string title)
            : base(CommonSettings.DebuggerProductName, title, true, true, false)
        {
        }

        public static System.Tuple<string, string> ShowDialog(Window owner, IEnumerable<IDocumentControl> docs,
            IDocumentControl selectedDoc)
        {
            var window = new SessionLogSelectorWindow("Compare Session Logs");

            var control = new SessionLogSelectorControl(docs, selectedDoc);
            window.Child = control;
            window.Owner = owner;

            // A null return means the dialog was not confirmed.
            if (window.ShowDialog() == true)
            {
                return new System.Tuple<string, string>(control.LeftPath, control.RightPath);
            }

            return null;
        }
    }
}
