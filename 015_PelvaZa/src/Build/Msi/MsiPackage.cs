using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Braretro.Common.Utility;
using PelvaZa.Core.Images.Icon;
using PelvaZa.Core.Images.Win32.Cab;

namespace PelvaZa.Build.Msi
{
    using MsiDb = PelvaZa.Core.Images.Win32.Msi;

    /// <summary>
    /// An installer package made from a setup template. The template is copied to the output path
    /// and opened there; callers change its tables through Database. Save puts the application and
    /// the icon files added by AddIcon into the package's embedded cabinet and commits. The tables
    /// are written through msi.dll and the cabinet with the extract and makecab tools, so this
    /// runs on Windows only.
    /// </summary>
    public class MsiPackage : IDisposable
    {
        /// <summary>
        /// The template's File row that stands for the application: the application is written
        /// under this key, and "[#key]" in formatted text names its installed path.
        /// </summary>
        public const string ApplicationFileKey = "_F2B0D22B7585408992FA29FB3EFB871D";

        private class PackageFile
        {
            public string Key;
            public string Component;
            public string Filename;
            public string SourcePath;
        }

        private readonly string _sApplicationPath;
        private readonly string _sToolsDir;
        private readonly MsiDb.Database _db;
        private readonly TempDirectory _tempDir = new TempDirectory();
        private readonly List<PackageFile> _lFiles = new List<PackageFile>();
        private readonly Dictionary<ResourceIcon, string> _dictIconFiles = new Dictionary<ResourceIcon, string>();

        /// <param name="sToolsDir">Where extract and makecab are; null for the program's own folder,
        /// where the MSI importer looks for them too.</param>
        public MsiPackage(string sOutputMsiPath, string sApplicationPath, string sTemplatePath, string sToolsDir)
        {
            _sApplicationPath = sApplicationPath;
            _sToolsDir = sToolsDir ?? Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(sOutputMsiPath)));
            File.Copy(sTemplatePath, sOutputMsiPath, true);
            // An installed template may be read-only; the copy is written in place.
            File.SetAttributes(sOutputMsiPath, FileAttributes.Normal);
            _db = new MsiDb.Database(sOutputMsiPath, MsiDb.MsiDll.MsidbOPEN.Transact);
        }

        public MsiDb.Database Database
        {
            get { return _db; }
        }

        /// <summary>
        /// Adds the icon as an .ico file of the component, installed in the component's folder
        /// (ICONDIR for the template's icon component), and gives the file's name. An icon added
        /// before gives the same file. False when there is no icon.
        /// </summary>
        public bool AddIcon(ResourceIcon icon, string sComponent, out string sFilename)
        {
            sFilename = null;
            if (icon == null)
                return false;
            if (_dictIconFiles.TryGetValue(icon, out sFilename))
                return true;

            string sId = Guid.NewGuid().ToString("N").ToUpper();
            var file = new PackageFile { Key = "_" + sId, Component = sComponent, Filename = sId + ".ico" };
            file.SourcePath = Path.Combine(_tempDir.TempPath, file.Filename);
            icon.CreateIcoFile(file.SourcePath);
            _lFiles.Add(file);
            _dictIconFiles[icon] = sFilename = file.Filename;
            return true;
        }

        /// <summary>
        /// Writes the application and the added files into the cabinet, in File sequence order as
        /// the installer reads them, and commits the package. Four phases.
        /// </summary>
        public void Save(Progress status)
        {
            Progress.EnsureNonNull(ref status);
            MsiDb.MediaEntry medium = _db.Media.LastOrDefault(m => !string.IsNullOrEmpty(m.Cabinet) && m.Cabinet.StartsWith("#"));
            if (medium == null)
                throw new MsiDb.MsiException("The setup template holds no embedded cabinet.");
            string sCabStream = medium.Cabinet.Substring(1);

            status.StartMarqueePhase("Reading the setup template's files");
            string sCabPath = Path.Combine(_tempDir.TempPath, "template.cab");
            using (Stream s = _db.Streams.GetStream(sCabStream))
            using (FileStream fs = File.Create(sCabPath))
                Util.CopyStream(s, fs);
            Cab cab = new Cab(sCabPath, Path.Combine(_tempDir.TempPath, "cab"), _sToolsDir);

            status.StartPhase("Adding the application", _lFiles.Count + 1);
            status.StartObject(Path.GetFileName(_sApplicationPath));
            File.Copy(_sApplicationPath, Path.Combine(cab.ContentsPath, ApplicationFileKey), true);
            _Execute("UPDATE `File` SET `File`.`FileName` = ?, `File`.`FileSize` = ? WHERE `File`.`File` = ?",
                _LongFilename(Path.GetFileName(_sApplicationPath)), (int)new FileInfo(_sApplicationPath).Length, ApplicationFileKey);

            List<string> lCabOrder = new List<string>();
            int iSequence = 0;
            using (MsiDb.View v = new MsiDb.View(_db, "SELECT `File`, `Sequence` FROM `File` ORDER BY `Sequence`"))
            {
                v.Execute();
                while (v.Fetch())
                {
                    string sKey = v.Record.GetString(1);
                    if (sKey == ApplicationFileKey || cab.Streams.Contains(sKey))
                        lCabOrder.Add(sKey);
                    iSequence = Math.Max(iSequence, v.Record.GetInt(2));
                }
            }
            foreach (PackageFile file in _lFiles)
            {
                status.StartObject(file.Filename);
                File.Copy(file.SourcePath, Path.Combine(cab.ContentsPath, file.Key), true);
                _Execute("INSERT INTO `File` (`File`, `Component_`, `FileName`, `FileSize`, `Attributes`, `Sequence`) VALUES (?,?,?,?,?,?)",
                    file.Key, file.Component, _LongFilename(file.Filename), (int)new FileInfo(file.SourcePath).Length, 0, ++iSequence);
                lCabOrder.Add(file.Key);
            }
            if (iSequence > medium.LastSequence)
                _db.Media.ChangeLastSequence(medium, iSequence);

            status.StartMarqueePhase("Compressing the files");
            string sNewCabPath = Path.Combine(_tempDir.TempPath, "package.cab");
            using (FileStream fs = File.Create(sNewCabPath))
                cab.Write(fs, lCabOrder);
            _db.Streams.SetStream(sCabStream, sNewCabPath);

            status.StartMarqueePhase("Saving the package");
            _db.Commit();
        }

        private static string _LongFilename(string sFilename)
        {
            return MsiDb.MsiDll.CreateDosFilename(sFilename) + "|" + sFilename;
        }

        private void _Execute(string sQuery, params object[] values)
        {
            using (MsiDb.View v = new MsiDb.View(_db, sQuery))
            using (MsiDb.Record r = new MsiDb.Record(values.Length))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    if (values[i] is int)
                        r.SetInt(i + 1, (int)values[i]);
                    else
                        r.SetString(i + 1, (string)values[i]);
                }
                v.Execute(r);
            }
        }

        public void Dispose()
        {
            _db.Dispose();
            _tempDir.Dispose();
        }
    }
}
