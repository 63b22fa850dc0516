/*
 * Round-trips a cabinet through external tools in sToolsDir. extract unpacks the cabinet into the
 * Contents folder under the temp directory, and callers read or edit those files through
 * GetStream. Write then builds a DDF that lists them, runs makecab to produce Output\Temp.cab and
 * copies that file into the caller's stream. Both tools run hidden and are awaited synchronously.
 * Contents, Output and Temp.ddf all live in the temp directory, nothing here removes them, and
 * Dispose does nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

using Braretro.Common.Utility;

namespace PelvaZa.Core.Images.Win32.Cab
{
    /// <summary>
    /// The wrapper for cab processing.
    /// </summary>
    public class Cab : IDisposable
    {
        /// <summary>
        /// Must match the CabinetNameTemplate that _CreateDdf writes, because Write opens the
        /// finished cabinet under this name.
        /// </summary>
        private const String TempCabName = "Temp.cab";
        private const String ContentsSubDir = "Contents";
        private const String OutputSubDir = "Output";

        private String _sToolsDir;
        private String _sTempDir;
        private List<String> _lFilenames;

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern uint GetShortPathName(
            [MarshalAs(UnmanagedType.LPTStr)] string lpszLongPath,
            [MarshalAs(UnmanagedType.LPTStr)] StringBuilder lpszShortPath,
            uint cchBuffer);

        private String ExtractCommand
        {
            get { return Path.Combine(_sToolsDir, "extract"); }
        }

        private String MakeCabCommand
        {
            get { return Path.Combine(_sToolsDir, "makecab"); }
        }

        /// <summary>
        /// Names of the top-level files found in Contents right after extraction. The list is empty
        /// for a Cab built with the two-argument constructor and is not updated when files are
        /// added later.
        /// </summary>
        public IEnumerable<String> Streams { get { return _lFilenames; } }

        public String ContentsPath { get { return Path.Combine(_sTempDir, ContentsSubDir); } }

        public Cab(String sTempDir, String sToolsDir)
        {
            _lFilenames = new List<String>();
            _sTempDir = sTempDir;
            _sToolsDir = sToolsDir;
        }

        /// <summary>
        /// Extracts at once; if the Contents folder does not exist afterwards, Directory.GetFiles
        /// throws DirectoryNotFoundException.
        /// </summary>
        public Cab(String sCabFile, String sTempDir, String sToolsDir) : this(sTempDir, sToolsDir)
        {
            _Extract(sCabFile);
            foreach (String sFilename in Directory.GetFiles(Path.Combine(sTempDir, ContentsSubDir)))
            {
                _lFilenames.Add(Path.GetFileName(sFilename));
            }
        }

        public Stream GetStream(String sName)
        {
            return GetStream(sName, FileAccess.ReadWrite);
        }

        /// <summary>
        /// Opens an existing file in Contents, so sName must already be there; the default
        /// ReadWrite access lets edits land in the file that Write later packs.
        /// </summary>
        public Stream GetStream(String sName, FileAccess fileAccess)
        {
            return new EnvironmentVarFileStream(
                Path.Combine(Path.Combine(_sTempDir, ContentsSubDir), sName), FileMode.Open, fileAccess, FileShare.Read);
        }

        /// <summary>
        /// Packs every top-level file present in Contents at call time, not only those listed in
        /// Streams.
        /// </summary>
        public void Write(Stream s)
        {
            List<String> lStreamNames = new List<String>();
            foreach (String sFilename in Directory.GetFiles(Path.Combine(_sTempDir, ContentsSubDir)))
            {
                lStreamNames.Add(Path.GetFileName(sFilename));
            }
            Write(s, lStreamNames);
        }

        /// <summary>
        /// The DDF lists files as .\Contents\name, which resolves only because makecab runs with
        /// the temp directory as its working directory.
        /// </summary>
        public void Write(Stream s, List<String> lStreamNames)
        {
            String sDdfFile = Path.Combine(_sTempDir, "Temp.ddf");
            _CreateDdf(sDdfFile, lStreamNames);

            String sOutputPath = Path.Combine(_sTempDir, OutputSubDir);
            if (!Directory.Exists(sOutputPath))
                Directory.CreateDirectory(sOutputPath);

            ProcessStartInfo psi = new ProcessStartInfo(MakeCabCommand, "/F \"" + sDdfFile + "\"");
            psi.WorkingDirectory = _sTempDir;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;

            Process p = Process.Start(psi);
            p.WaitForExit();

            // Opens the cabinet makecab was told to write; if none was produced, opening it throws
            // FileNotFoundException.
            using (FileStream fs = new EnvironmentVarFileStream(Path.Combine(sOutputPath, TempCabName), FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Util.CopyStream(fs, s);
            }
        }

        public void Dispose()
        {
        }

        private void _Extract(String sCabFile)
        {
            // Passes the Contents folder as the destination and the cab path as the source, both
            // quoted so that paths with spaces stay single arguments.
            ProcessStartInfo psi = new ProcessStartInfo(ExtractCommand, "/E /L \"" + Path.Combine(_sTempDir, ContentsSubDir) + "\" \"" + sCabFile + "\"");
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;

            Process p = Process.Start(psi);
            p.WaitForExit();
        }

        private void _CreateDdf(String sDdfFile, List<String> lStreamNames)
        {
            using (FileStream fs = new EnvironmentVarFileStream(sDdfFile, FileMode.Create, FileAccess.Write, FileShare.None))
            using (StreamWriter sw = new StreamWriter(fs, System.Text.Encoding.ASCII))
            {
                sw.WriteLine(".Set CabinetNameTemplate=Temp.cab");
                // Output may not exist yet, since Write creates it only after this call;
                // ToShortPathName starts from the parent folder, so the path still resolves.
                sw.WriteLine(".Set DiskDirectoryTemplate=" + ToShortPathName(Path.Combine(_sTempDir, OutputSubDir)));
                sw.WriteLine(".Set MaxDiskSize=2147483648"); // Set max size to 2GB so we don't get multiple files

                // Each source path is relative to the temp directory, one line per stream name.
                foreach (String sStreamName in lStreamNames)
                {
                    sw.WriteLine(Path.Combine(Path.Combine(".", ContentsSubDir), sStreamName));
                }
            }
        }

        /// <summary>
        /// Shortens only the deepest existing ancestor through GetShortPathName and appends the
        /// rest of the path unchanged. For example, for C:\Long Temp\Output with only C:\Long Temp
        /// present, the result is that folder's short form, say C:\LONGTE~1, followed by \Output.
        /// </summary>
        public static string ToShortPathName(string longName)
        {
            StringBuilder builder;
            DirectoryInfo dirInfo;
            uint buffSize;

            builder = new StringBuilder(256); // 256 = MAX_PATH
            buffSize = (uint)builder.Capacity;

            // Need to ensure the dirs exist because otherwise the returned short name will be in 8.3 form given an 8.3 long name
            dirInfo = new DirectoryInfo(Path.GetDirectoryName(longName));
            while (!dirInfo.Exists)
                dirInfo = new DirectoryInfo(Path.GetDirectoryName(dirInfo.FullName));

            // The remainder is cut by length, so longName must begin with exactly the text that
            // DirectoryInfo.FullName returns for that ancestor.
            String remainder = longName.Substring(dirInfo.FullName.Length);

            // The return value is not checked, and the buffer holds 256 characters.
            GetShortPathName(dirInfo.FullName, builder, buffSize);
            builder.Append(remainder);

            return builder.ToString();
        }

    }
}
