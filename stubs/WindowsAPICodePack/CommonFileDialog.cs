// Stand-in for the Windows API Code Pack's common file dialogs (outside library, not served here):
// CommonOpenFileDialog, CommonSaveFileDialog, CommonFileDialogFilter and CommonFileDialogResult, with
// the members 008 and 013 call. Each dialog hands on to the WinForms open, save or folder dialog.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using Forms = System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None = 0,
        Ok = 1,
        Cancel = 2,
    }

    public class CommonFileDialogFilter
    {
        public CommonFileDialogFilter(string displayName, string extensionList)
        {
            DisplayName = displayName;
            // "*.xappl", ".xappl" and "xappl" all name the same extension; several are split by ';' or ','.
            Extensions = new Collection<string>(extensionList.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(e => e.Trim().TrimStart('*').TrimStart('.')).ToList());
        }

        public string DisplayName { get; set; }
        public Collection<string> Extensions { get; private set; }

        // The WinForms form of the filter: "Name (*.a;*.b)|*.a;*.b".
        internal string ToFormsFilter()
        {
            string patterns = string.Join(";", Extensions.Select(e => "*." + e));
            return DisplayName + " (" + patterns + ")|" + patterns;
        }
    }

    public abstract class CommonFileDialog : IDisposable
    {
        protected CommonFileDialog() { }

        protected CommonFileDialog(string title)
        {
            Title = title;
        }

        public string Title { get; set; }
        public string FileName { get; protected set; }
        public string InitialDirectory { get; set; }
        public string DefaultFileName { get; set; }
        public bool EnsurePathExists { get; set; }
        public bool AddToMostRecentlyUsedList { get; set; }
        public Collection<CommonFileDialogFilter> Filters { get; } = new Collection<CommonFileDialogFilter>();
        /// <summary>One-based index of the filter chosen in the dialog.</summary>
        public int SelectedFileTypeIndex { get; protected set; }

        public CommonFileDialogResult ShowDialog()
        {
            return Show(null);
        }

        public CommonFileDialogResult ShowDialog(Window owner)
        {
            return Show(owner == null ? null : new Owner(new WindowInteropHelper(owner).Handle));
        }

        public CommonFileDialogResult ShowDialog(IntPtr ownerWindowHandle)
        {
            return Show(ownerWindowHandle == IntPtr.Zero ? null : new Owner(ownerWindowHandle));
        }

        internal abstract CommonFileDialogResult Show(Forms.IWin32Window owner);

        // Fills and runs a WinForms file dialog, then reads back the chosen file and filter.
        internal CommonFileDialogResult ShowFileDialog(Forms.FileDialog dialog, Forms.IWin32Window owner)
        {
            dialog.Title = Title;
            dialog.InitialDirectory = InitialDirectory;
            dialog.FileName = DefaultFileName;
            dialog.CheckPathExists = EnsurePathExists;
            if (Filters.Count > 0)
                dialog.Filter = string.Join("|", Filters.Select(f => f.ToFormsFilter()));
            if (dialog.ShowDialog(owner) != Forms.DialogResult.OK)
                return CommonFileDialogResult.Cancel;
            FileName = dialog.FileName;
            SelectedFileTypeIndex = dialog.FilterIndex;
            return CommonFileDialogResult.Ok;
        }

        public void Dispose() { }

        sealed class Owner : Forms.IWin32Window
        {
            public Owner(IntPtr handle) { Handle = handle; }
            public IntPtr Handle { get; private set; }
        }
    }

    public class CommonOpenFileDialog : CommonFileDialog
    {
        public CommonOpenFileDialog() { }

        public CommonOpenFileDialog(string title) : base(title) { }

        /// <summary>Pick a folder instead of a file; the folder comes back in FileName.</summary>
        public bool IsFolderPicker { get; set; }

        internal override CommonFileDialogResult Show(Forms.IWin32Window owner)
        {
            if (IsFolderPicker)
            {
                using (var fbd = new Forms.FolderBrowserDialog())
                {
                    fbd.Description = Title;
                    fbd.SelectedPath = InitialDirectory;
                    if (fbd.ShowDialog(owner) != Forms.DialogResult.OK)
                        return CommonFileDialogResult.Cancel;
                    FileName = fbd.SelectedPath;
                    return CommonFileDialogResult.Ok;
                }
            }
            using (var ofd = new Forms.OpenFileDialog())
            {
                ofd.CheckFileExists = EnsurePathExists;
                return ShowFileDialog(ofd, owner);
            }
        }
    }

    public class CommonSaveFileDialog : CommonFileDialog
    {
        public CommonSaveFileDialog() { }

        public CommonSaveFileDialog(string title) : base(title) { }

        internal override CommonFileDialogResult Show(Forms.IWin32Window owner)
        {
            using (var sfd = new Forms.SaveFileDialog())
            {
                return ShowFileDialog(sfd, owner);
            }
        }
    }
}
