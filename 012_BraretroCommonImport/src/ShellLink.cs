using System;
using System.Runtime.InteropServices;
using System.IO;
using IWshRuntimeLibrary;

using Braretro.Common.Utility;

namespace Braretro.Common.Import
{
    /// <summary>
    /// Wraps a Windows Script Host shortcut that is always edited in a temporary .lnk file. The
    /// file at the link path changes only when Save copies the temporary file over it.
    /// </summary>
    public class ShellLink : IDisposable
    {
        #region WshShortcut

        private readonly IWshShortcut _link;
        private readonly string       _sPathLink;
        private readonly string       _sTempPathLink;

        /// <summary>
        /// Gets the full path and name of the shortcut.
        /// </summary>
        /// <value>The full path and name of the shortcut.</value>
        /// <remarks>
        /// This property returns the complete path and filename of the shortcut, including the rightmost extension (for example, C:\Windows\Notepad.lnk).
        /// </remarks>
        public string FullName => this._link.FullName;

        /// <summary>
        /// Gets or sets the command-line arguments associated with the shortcut.
        /// </summary>
        /// <value>The command-line arguments associated with the shortcut.</value>
        public string Arguments
        {
            get => this._link.Arguments;
            set => this._link.Arguments = value;
        }

        /// <summary>
        /// Gets or sets the description of the shortcut.
        /// </summary>
        /// <value>The description of the shortcut.</value>
        public string Description
        {
            // Reading Description from the COM object can throw, and any such failure is reported
            // as an empty string.
            get
            {
                try
                {
                    return this._link.Description;
                }
                
                catch { return string.Empty; }
            }
            set => this._link.Description = value;
        }

        /// <summary>
        /// Get the icon Windows registry object location format.
        /// </summary>
        public string IconRegistryFormat
        {
            // Builds a "path,index" icon reference. With no icon location, the target path is used
            // alone. A location of ",2" on target C:\App\a.exe gives "C:\App\a.exe,2".
            get
            {
                if (string.IsNullOrEmpty(this._link.IconLocation))
                    return this._link.TargetPath;
                if (this._link.IconLocation[0] == ',')
                    return this._link.TargetPath + this._link.IconLocation;
                
                return this._link.IconLocation;
            }
        }

        /// <summary>
        /// Gets or sets the icon location of the shortcut.
        /// </summary>
        /// <value>The icon location of the shortcut.</value>
        public string IconLocation
        {
            get => this._link.IconLocation;
            set => this._link.IconLocation = value;
        }

        /// <summary>
        /// Gets or sets the path to the shortcut target.
        /// </summary>
        /// <value>The path to the shortcut target.</value>
        public string TargetPath
        {
            get => this._link.TargetPath;
            set => this._link.TargetPath = value;
        }

        /// <summary>
        /// Gets or sets the window style mode of the shortcut.
        /// </summary>
        /// <value>The window style mode of the shortcut.</value>
        public int WindowStyle
        {
            get => this._link.WindowStyle;
            set => this._link.WindowStyle = value;
        }

        /// <summary>
        /// Gets or sets the working directory of the shortcut.
        /// </summary>
        /// <value>The working directory of the shortcut.</value>
        public string WorkingDirectory
        {
            get => this._link.WorkingDirectory;
            set => this._link.WorkingDirectory = value;
        }

        #endregion

        /// <summary>
        /// Removes each character that Path.GetInvalidFileNameChars reports, one at a time, so
        /// "Setup: A/B?" becomes "Setup AB". Null input throws ArgumentException.
        /// </summary>
        public static string CleanLinkName(string sShortcutFilename)
        {
            if (sShortcutFilename == null)
                throw new ArgumentException("sShortcutFilename");

            var iIndex = 0;
            while ((iIndex = sShortcutFilename.IndexOfAny(Path.GetInvalidFileNameChars())) >= 0)
                sShortcutFilename = sShortcutFilename.Remove(iIndex, 1);
            
            return sShortcutFilename;
        }

        /// <summary>
        /// Creates a shortcut from the given values and writes it to sPathLink at once through
        /// Save.
        /// </summary>
        public ShellLink(string sPathLink,
            string sArguments,
            string sDescription,
            string sIconLocation,
            string sTargetPath,
            int iWindowStyle,
            string sWorkingDirectory)
        {
            if (string.IsNullOrEmpty(sPathLink))
                throw new ArgumentException("Must specify a link path.", "sPathLink");

            // Verify link path is valid
            using (LongFile.Create(sPathLink)) { }
            
            // Properties are set on a scratch .lnk file, and only the finished shortcut is copied
            // to sPathLink.
            this._sPathLink = sPathLink;
            this._sTempPathLink = Path.ChangeExtension(Util.GetTempFileName(), ".lnk");
            var shell = (WshShell)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")));
            this._link = shell.CreateShortcut(this._sTempPathLink) as IWshShortcut;
            
            this._link.Arguments = sArguments;
            this._link.Description = sDescription;
            // An empty icon location is not written, so IconRegistryFormat falls back to the
            // target path.
            if (!string.IsNullOrEmpty(sIconLocation))
                this._link.IconLocation = sIconLocation;
            this._link.TargetPath = sTargetPath;
            this._link.WindowStyle = iWindowStyle;
            this._link.WorkingDirectory = sWorkingDirectory;
            this.Save();
        }

        /// <summary>
        /// Constructor for externally created Shortcuts file
        /// </summary>
        /// <param name="sPathLink"></param>
        public ShellLink(string sPathLink)
        {
            if (string.IsNullOrEmpty(sPathLink))
                throw new ArgumentException("Must specify a link path.", "sPathLink");

            // The existing link is copied to a temporary file first, so property changes do not
            // reach sPathLink until Save.
            this._sPathLink = sPathLink;
            this._sTempPathLink = Path.ChangeExtension(Util.GetTempFileName(), ".lnk");
            LongFile.CopyFile(this._sPathLink, this._sTempPathLink, true);
            var shell = (WshShell)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")));
            this._link = shell.CreateShortcut(this._sTempPathLink) as IWshShortcut;
        }

        /// <summary>
        /// Persists the shortcut file to the link path passed to the constructor.
        /// </summary>
        public void Save()
        {
            // The shortcut must be saved to the temporary file before copying, or sPathLink would
            // receive the earlier contents. Any file already at sPathLink is overwritten.
            this._link.Save();
            LongFile.CopyFile(this._sTempPathLink, this._sPathLink, true);            
        }

        /// <summary>
        /// Dispose file
        /// </summary>
        public void Dispose()
        {
            // Only the temporary copy is deleted, and the file at sPathLink stays.
            LongFile.DeleteFile(this._sTempPathLink, false);
        }
    }
}
