using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using IWshRuntimeLibrary;
using Braretro.Common.Logging;
using Braretro.Common.Utility;

namespace Braretro.Common.Import
{
    /// <summary>
    /// Wraps a Windows Script Host shortcut that always works on a temporary .lnk copy; the real
    /// file at _sPathLink changes only when Save copies the temp file over it.
    /// </summary>
    public class ShellLink : IDisposable
    {
        private readonly IWshShortcut _link;
        private readonly string _sPathLink;

        /// <summary>
        /// Temp file path forced to a .lnk extension, since the scripting shell only accepts
        /// shortcut files ending in .lnk or .url.
        /// </summary>
        private readonly string _sTempPathLink;

        /// <summary>
        /// Gets the path to the shortcut
        /// </summary>
        public string FullName
        {
            get { return _link.FullName; }
        }

        /// <summary>
        /// Gets or sets the Arguments for the shortcut
        /// </summary>
        public string Arguments
        {
            get { return _link.Arguments; }
            set { _link.Arguments = value; }
        }

        /// <summary>
        /// Gets or sets the description of the link
        /// </summary>
        public string Description
        {
            // Reading the description can throw on some existing shortcuts, so any failure is
            // reported as an empty string instead.
            get
            {
                try
                {
                    return _link.Description;
                }
                catch
                {
                    return String.Empty;
                }
            }
            set { _link.Description = value; }
        }

        /// <summary>
        /// Icon as "path,index": no icon location gives the bare target path, and a location like
        /// ",2" that lacks a path gets the target path put in front, e.g. "C:\app.exe" + ",2".
        /// </summary>
        public string IconRegistryFormat
        {
            get
            {
                if (String.IsNullOrEmpty(_link.IconLocation))
                {
                    return _link.TargetPath;
                }
                if (_link.IconLocation[0] == ',')
                {
                    return _link.TargetPath + _link.IconLocation;
                }
                return _link.IconLocation;
            }
        }

        /// <summary>
        /// Gets or sets the full path and filename of the icon for the shortcut
        /// </summary>
        public string IconLocation
        {
            get { return _link.IconLocation; }
            set { _link.IconLocation = value; }
        }

        /// <summary>
        /// Gets or sets the path to the shortcut target
        /// </summary>
        public string TargetPath
        {
            get { return _link.TargetPath; }
            set { _link.TargetPath = value; }
        }

        /// <summary>
        /// Gets or sets the window style (1,3,7) of the launched shortcut window.
        /// </summary>
        public int WindowStyle
        {
            get { return _link.WindowStyle; }
            set { _link.WindowStyle = value; }
        }

        /// <summary>
        /// Gets or sets the working directory for the shortcut
        /// </summary>
        public string WorkingDirectory
        {
            get { return _link.WorkingDirectory; }
            set { _link.WorkingDirectory = value; }
        }

        /// <summary>
        /// Strips every invalid file name character, one at a time, until none remain, e.g.
        /// "a:b?.lnk" becomes "ab.lnk". Null throws; empty input is returned unchanged.
        /// </summary>
        public static string CleanLinkName(string sShortcutFilename)
        {
            if (sShortcutFilename == null) throw new ArgumentException("sShortcutFilename");
            int iIdx = sShortcutFilename.IndexOfAny(System.IO.Path.GetInvalidFileNameChars());

            while (iIdx >= 0)
            {
                sShortcutFilename = sShortcutFilename.Remove(iIdx, 1);
                iIdx = sShortcutFilename.IndexOfAny(System.IO.Path.GetInvalidFileNameChars());
            }
            return sShortcutFilename;
        }

        /// <summary>
        /// Create a shortcut in a specified path.
        /// </summary>
        /// <param name="sPathLink">The path to the desired location of the shortcut</param>
        /// <param name="sArguments">ShellLink file command-line arguments</param>
        /// <param name="sDescription">Shortcut description</param>
        /// <param name="sIconLocation">Path to icon containing the icon location</param>
        /// <param name="sTargetPath">Path to executable or script</param>
        /// <param name="iWindowStyle"></param>
        /// <param name="sWorkingDirectory"></param>
        public ShellLink(string sPathLink, string sArguments, string sDescription, string sIconLocation, string sTargetPath,
            int iWindowStyle, string sWorkingDirectory)
        {
            if (String.IsNullOrEmpty(sPathLink))
            {
                throw new ArgumentException(@"Must specify a link path.", "sPathLink");
            }

            // Creates (or truncates) the real shortcut file up front, so a bad or unwritable path
            // fails before any COM work is done.
            using (LongFile.Create(sPathLink))
            {
                // Nothing to do.
            }
            _sPathLink = sPathLink;
            _sTempPathLink = System.IO.Path.ChangeExtension(Util.GetTempFileName(), ".lnk");
            // This CLSID is the scripting shell's COM class; it is created late-bound through
            // Activator.
            Type shType = Type.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8"));
            WshShell shell = (WshShell) Activator.CreateInstance(shType);
            _link = shell.CreateShortcut(_sTempPathLink) as IWshShortcut;
            _link.Arguments = sArguments;
            _link.Description = sDescription;
            // An empty icon location is left unset so the shortcut falls back to its default icon.
            if (!String.IsNullOrEmpty(sIconLocation))
                _link.IconLocation = sIconLocation;
            _link.TargetPath = sTargetPath;
            _link.WindowStyle = iWindowStyle;
            _link.WorkingDirectory = sWorkingDirectory;
            // A new shortcut is written and copied to its real path right away, so it exists on
            // disk as soon as the constructor returns.
            Save();
        }

        /// <summary>
        /// Create a new ShellLink object based on an existing one on the disk.
        /// </summary>
        /// <param name="sPathLink">Path to the shortcut</param>
        public ShellLink(string sPathLink)
        {
            if (String.IsNullOrEmpty(sPathLink))
            {
                throw new ArgumentException(@"Must specify a link path.", "sPathLink");
            }

            _sPathLink = sPathLink;
            _sTempPathLink = System.IO.Path.ChangeExtension(Util.GetTempFileName(), ".lnk");
            // The existing shortcut is copied first, so all later edits touch only the temp copy
            // until Save.
            LongFile.CopyFile(_sPathLink, _sTempPathLink, true);
            Type shType = Type.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8"));
            WshShell shell = (WshShell) Activator.CreateInstance(shType);
            _link = shell.CreateShortcut(_sTempPathLink) as IWshShortcut;
        }

        /// <summary>
        /// Saves the shortcut and copies it to its path
        /// </summary>
        public void Save()
        {
            // The shortcut has to be written to the temp file before the copy, or the real file
            // would get stale content.
            _link.Save();
            LongFile.CopyFile(_sTempPathLink, _sPathLink, true);
        }

        /// <summary>
        /// Deletes only the temp copy. The real shortcut stays, and unsaved edits are lost.
        /// </summary>
        public void Dispose()
        {
            LongFile.DeleteFile(_sTempPathLink, false);
        }
    }
}
