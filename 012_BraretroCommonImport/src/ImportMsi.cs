using System;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using PelvaZa.Import;

using Braretro.Common.Utility;
using Braretro.Common.Logging;
using PelvaZa.Config;
using PelvaZa.Core.Images.Win32;
using PelvaZa.Core.Images.Win32.Cab;
using PelvaZa.Core.Images.Win32.Msi;
using MsiDb = PelvaZa.Core.Images.Win32.Msi;

namespace Braretro.Common.Import
{
    /// <summary>
    /// Summary description for MSI converter.
    /// </summary>
    public class ImportMsi
    {
        #region Member variables

        private static Dictionary<string, string> dictPathTokens = null;

        static string[] aWellKnownFileFolders = null;
        private static Configuration gConfig = null;
        private static Database gDb = null;
        static string[] aWellKnownRegKeys = null;
        static string[] aRegistryRoots = null;

        #endregion

        /// <summary>
        /// Static Constructor
        /// </summary>
        static ImportMsi()
        {
            //Load the default path tokens
            _LoadPathTokens(true);

            _LoadRegistryRootValues();

            //List of file folders that will be added to the merge set in advance.
            //If these folders contain any files that should not be included in this merge set, 
            //wrap those files in a <collection isolation="exclusive">
            _LoadWellKnownFileFolders();

            //List of registry keys that will be added to the exclusive set in advance.
            //If these registry keys have sub keyss that should not be included in this merge set, 
            //wrap those keyss with <key isolation="exclusive">
            _LoadWellKnownRegistryKeys();
        }

        #region Common operations that are shared with the legacy MSI import code

        /// <summary>
        /// Import an MSI
        /// </summary>
        /// <param name="config"></param>
        /// <param name="sMsiPath"></param>
        /// <param name="sOutputFolder"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        static public bool DoImport(Configuration config, string sMsiPath, string sOutputFolder, Progress status)
        {
            return DoImport(config, sMsiPath, sOutputFolder, null, status);
        }

        /// <summary>
        /// Import an MSI
        /// </summary>
        /// <param name="config"></param>
        /// <param name="sMsiPath"></param>
        /// <param name="sOutputFolder"></param>
        /// <param name="imageName"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        static public bool DoImport(Configuration config, string msiPath, string outputFolder, string imageName, Progress status)
        {
            string outputFile;
            string tempFolder;

            ImportLog.Reset();
            gConfig = config;

            Progress.EnsureNonNull(ref status);
            try
            {
                //Set the root path so we can resolve relative paths
                config.SetConfigurationRootDirPath(outputFolder);

                //Write the sample/benchmark version info.
                ImportUtil.SetImporterMetadata(config);

                gDb = new Database(msiPath, MsiDll.MsidbOPEN.ReadOnly);

                // A unique temp file name is turned into a directory to give a private extraction
                // folder. It is deleted only on success.
                tempFolder = Path.GetTempFileName();
                LongFile.DeleteFile(tempFolder, false);
                LongFile.CreateDirectory(tempFolder);


                _ExtractMsiFiles(msiPath, tempFolder, status);

                //If the imageName is not defined, set it to be the default "Import.xappl"
                outputFile = Path.Combine(outputFolder, String.IsNullOrEmpty(imageName) ? "Import.xappl" : imageName);

                // Files are read before registry values, because _ReadFiles registers the startup
                // files. Environment variables are read before the registry so [%NAME] references
                // can resolve from the package's own variables.
                _ReadFiles(config, tempFolder, VirtualNodeIsolation.Full, status);

                _ReadEnvVariables(config, msiPath);

                //Mark the following list of registry nodes as exclusive since they hae system specific configurations that should not be packaged
                VirtualNodeIsolation defaultRegIsolation = VirtualNodeIsolation.Full;
                // The registry roots are set exclusive before the values are read. Afterwards, the
                // well-known parents are changed back to merge.
                config.Layers["Default"].Registry.Classes.Isolation = defaultRegIsolation;
                config.Layers["Default"].Registry.CurrentUser.Isolation = defaultRegIsolation;
                config.Layers["Default"].Registry.LocalMachine.Isolation = defaultRegIsolation;
                config.Layers["Default"].Registry.Users.Isolation = defaultRegIsolation;

                // Always passes true for the per-user flag, so keys with root -1 go under HKCU.
                _ReadRegistry(config.Layers["Default"].Registry, defaultRegIsolation, true, status);

                _SetWellKnownFoldersToMerge(config.Layers["Default"].Filesystem);
                _SetWellKnownRegistryKeysToMerge(config.Layers["Default"].Registry);

                config.OutputLocation = outputFolder;
                config.Save(outputFile);

                if (LongFile.DirectoryExists(tempFolder))
                {
                    LongFile.DeleteDirectory(tempFolder, true, false);
                }

                return true;
            }
            catch (Exception except)
            {
                ImportLog.LogError(String.Format(ImportResources.ExceptionFormat, except.Message));
                Util.TraceException(except);
                return false;
            }
        }

        /// <summary>
        /// Verify if an MSI file can be handled by this importer
        /// </summary>
        /// <param name="sFileName"></param>
        /// <returns></returns>
        static public bool Verify(string sFileName)
        {
            try
            {
                // The handle is opened only to test the package. A failure in the installer
                // library itself still counts as importable and is only logged as a warning; any
                // other failure rejects the file.
                new Database(sFileName, MsiDll.MsidbOPEN.ReadOnly);
            }
            catch (MsiException except)
            {
                ImportLog.LogWarning(String.Format(ImportResources.ExceptionFormat, except.Message));
                Util.TraceException(except);
                return true;
            }
            catch (Exception except)
            {
                ImportLog.LogError(String.Format(ImportResources.ExceptionFormat, except.Message));
                Util.TraceException(except);
                return false;
            }

            return true;
        }

        #endregion Common

        #region Files

        /// <summary>
        /// Extract the files in persisted in a MSI
        /// </summary>
        /// <param name="sMsiPath"></param>
        /// <param name="sMsiFilesTempFolder"></param>
        /// <param name="status"></param>
        private static void _ExtractMsiFiles(string sMsiPath, string sMsiFilesTempFolder, Progress status)
        {
            ImportLog.LogInfo(ImportResources.ExtractMsiFiles);

            status.StartPhase(ImportResources.ExtractMsiFiles, gDb.Files.Count);

            String sMsiAppPath = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);

            // Handle Patch entry
            if (gDb.Media.Count == 0)
            {
                ImportLog.LogError(String.Format(ImportResources.WarningMsiContainsNoCabFile));
                throw new Exception(ImportResources.WarningMsiContainsNoCabFile);
            }
            for (int k = 0; k < gDb.Media.Count; k++)
            {
                MediaEntry medium = gDb.Media[k];
                if (medium.Cabinet == null || medium.Cabinet.Length == 0)
                {
                    ImportLog.LogWarning(String.Format(ImportResources.WarningMsiContainsNoCabFile));
                    continue;
                }
                Cab cab = null;

                // Change the stream name to cab name
                string cabName = _RealCabStreamName(medium.Cabinet);

                // Check if cab file existed in the same folder of msi
                if (System.IO.File.Exists(Path.GetDirectoryName(sMsiPath) + @"\" + cabName))
                {
                    cab = new Cab(Path.Combine(Path.GetDirectoryName(sMsiPath), cabName), sMsiFilesTempFolder, sMsiAppPath);
                }
                else
                {
                    string tempCab = "tempCab.cab";
                    using (Stream stream = gDb.Streams.GetStream(cabName))
                    {
                        using (FileStream fs = new FileStream(Path.Combine(sMsiFilesTempFolder, tempCab),
                                    FileMode.Create, FileAccess.Write,
                                    FileShare.None))
                        {
                            Util.CopyStream(stream, fs);
                            fs.Flush();
                            fs.Close();
                        }
                    }

                    cab = new Cab(Path.Combine(sMsiFilesTempFolder, tempCab), sMsiFilesTempFolder, sMsiAppPath);
                }

                // Every file row is tried against every cabinet. Files missing from this cabinet
                // throw in GetStream and are skipped, so a file is written by whichever cabinet
                // holds it.
                foreach (MsiDb.File msifile in gDb.Files)
                {
                    //Set the name for this Garrario File object
                    StringBuilder sb = new StringBuilder();
                    sb.Append(sMsiFilesTempFolder);
                    string path = _CreateFilePath(gDb.Components[msifile.Component], gDb);
                    // Component paths that hold a drive colon or a ".." part are skipped, so
                    // nothing is written outside the temp folder.
                    if (!_IsContainedRelativePath(path))
                    {
                        continue;
                    }
                    Stream sm;
                    try
                    {
                        sm = cab.GetStream(msifile.Id, FileAccess.Read);
                    }
                    catch (Exception except)
                    {
                        Util.TraceException(except);
                        continue;
                    }

                    using (sm)
                    {
                        string sFileName = null;
                        string[] aName = null;

                        // The Filename column may hold "short|long". The long name is used when
                        // present.
                        if ((msifile.Filename).Contains("|"))
                        {
                            aName = msifile.Filename.Split(new Char[] { '|' });
                        }

                        sb.Append(@"\" + path);

                        //Create the directory
                        if (!LongFile.DirectoryExists(sb.ToString()))
                        {
                            LongFile.CreateDirectory(sb.ToString(), true);
                        }

                        //Set the filename for this Garrario File object
                        if (aName != null)
                        {
                            sFileName = aName[1];
                        }
                        else
                        {
                            sFileName = msifile.Filename;
                        }

                        if (String.IsNullOrEmpty(sFileName) ||
                            sFileName.IndexOfAny(new char[] { '\\', '/' }) >= 0 ||
                            !_IsContainedRelativePath(sFileName))
                        {
                            continue;
                        }

                        sb.Append(@"\" + sFileName);

                        string sfullpath = Path.Combine(Path.GetDirectoryName(sMsiPath), sFileName);
                        // A loose file beside the package wins over the cabinet copy. Once it has
                        // been copied, later cabinets do not copy it again.
                        if (LongFile.FileExists(sfullpath))
                        {
                            if (LongFile.FileExists(sb.ToString()))
                            {
                                continue;
                            }
                            else
                            {
                                LongFile.CopyFile(sfullpath, sb.ToString(), false);
                            }
                        }
                        else
                        {
                            using (FileStream fs = new FileStream(sb.ToString(),
                                        FileMode.Create, FileAccess.Write,
                                        FileShare.None))
                            {
                                Util.CopyStream(sm, fs);
                                fs.Flush();
                                fs.Close();
                            }
                        }
                    }
                }

            }
            //Clean up the extracted MSI contents
            string sMsiExtractFolder = Path.Combine(sMsiFilesTempFolder, @"Contents");
            if (LongFile.DirectoryExists(sMsiExtractFolder))
            {
                DirectoryInfo extractRootInfo = new DirectoryInfo(sMsiExtractFolder);
                extractRootInfo.Attributes = extractRootInfo.Attributes & ~(System.IO.FileAttributes.ReadOnly);

                foreach (FileInfo fi in extractRootInfo.GetFiles())
                {
                    fi.Attributes &= ~(FileAttributes.ReadOnly);
                }
                LongFile.DeleteDirectory(sMsiExtractFolder, true, false);
            }
        }

        /// <summary>
        /// Determine whether a relative path stays below the folder it is appended to
        /// </summary>
        /// <param name="relativePath"></param>
        /// <returns></returns>
        private static bool _IsContainedRelativePath(string relativePath)
        {
            if (String.IsNullOrEmpty(relativePath))
            {
                return true;
            }
            if (relativePath.IndexOf(':') >= 0)
            {
                return false;
            }
            foreach (string part in relativePath.Split(new char[] { '\\', '/' }))
            {
                if (part.Trim() == "..")
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Genenerate Folder Path by MSI Component object
        /// </summary>
        /// <param name="comp"></param>
        /// <param name="db"></param>
        /// <returns></returns>
        private static string _CreateFilePath(Component comp, Database db)
        {
            MsiDb.Directory dir = db.Directories[comp.Directory];
            string path = string.Empty;

            while (dir != null)
            {
                string temp = _GetRealDirectoryName(dir);

                // Don't include Source folder
                if (temp != ".")
                {
                    // The walk goes from the component's directory up to the root, adding each
                    // name in front. A well-known directory id becomes a "$Id$" marker that
                    // _CreateGarrarioPath turns into a token later.
                    path = Path.Combine(temp + @"\", path);
                }

                dir = (dir.Directory_Parent == dir.DirectoryId) ? null : db.Directories[dir.Directory_Parent];
            }

            // Remove the first '\'
            string s = path.TrimEnd(new char[] { '\\' });

            // Remove Files folder
            if (s.Contains(@"\FILES"))
            {
                int index = s.IndexOf("FILES");
                if (s.LastIndexOf('$') > index)
                {
                    s = s.Replace(@"\FILES", "");
                }
            }
            return s;
        }

        /// <summary>
        /// Get the Folder Name from MSI Directory object
        /// </summary>
        /// <param name="dir"></param>
        /// <returns></returns>
        private static string _GetRealDirectoryName(MsiDb.Directory dir)
        {
            String[] DirTemp = null;
            String strDir = dir.DefaultDir;

            if (strDir.Contains("|"))
            {
                DirTemp = strDir.Split(new Char[] { '|' });
            }

            if (DirTemp != null)
            {
                strDir = DirTemp[1];
            }

            String[] DirTemp2 = null;

            if (strDir.Contains(":"))
            {
                DirTemp2 = strDir.Split(new Char[] { ':' });
            }
            string sDefaultDir;

            if (DirTemp2 == null)
            {
                sDefaultDir = strDir;
            }
            else
            {
                sDefaultDir = DirTemp2[0];
            }
            string[] DirId = dir.DirectoryId.Split(new char[] { '.' });

            // The id is matched without any ".suffix", so "ProgramFilesFolder.1" still maps to its
            // token.
            if (dictPathTokens.ContainsKey(DirId[0]))
            {
                return ("$" + DirId[0] + "$");
            }

            return sDefaultDir;
        }

        /// <summary>
        /// Read the Files from extraxted Files
        /// </summary>
        /// <param name="config">Configuration the Files list to be read into</param>
        /// <param name="sourcePath">String the source root directory that need to be read in</param>
        /// <param name="defaultIsolation">VirtualNodeIsolation</param>
        private static void _ReadFiles(Configuration config, string sourcePath, VirtualNodeIsolation defaultIsolation, Progress status)
        {
            ImportLog.LogInfo(ImportResources.ImportFilesystem);
            status.StartPhase(ImportResources.ImportFilesystem, gDb.Files.Count);

            try
            {
                Layer defaultLayer = config.Layers["Default"];
                string filesRootPath = config.GetFilesPathForLayer(defaultLayer.Name);

                VirtualFilesystem fs = defaultLayer.Filesystem;

                DirectoryInfo rootInfo = new DirectoryInfo(sourcePath);
                foreach (DirectoryInfo childInfo in rootInfo.GetDirectories())
                {
                    string directoryName = _CreateGarrarioPath(childInfo.Name);
                    _ReadFilesRecurse(fs, filesRootPath, Path.Combine(sourcePath, childInfo.Name), directoryName, defaultIsolation, status);
                }
            }
            catch (Exception except)
            {
                ImportLog.LogError(String.Format(ImportResources.ExceptionFormat, except.Message));
                Util.TraceException(except);
            }
        }

        /// <summary>
        /// Change the Source Folder path to Garrario Standard path token
        /// </summary>
        /// <param name="sPath">String the source path</param>
        private static string _CreateGarrarioPath(string sPath)
        {
            int[] aPathTuplesInfo = new int[3]; //These tuples are not really used here
            return _CreateGarrarioPath(sPath, ref aPathTuplesInfo);
        }

        /// <summary>
        /// Change the Source Folder path to Garrario Standard path token
        /// </summary>
        /// <param name="sPath">String the source path</param>
        private static string _CreateGarrarioPath(string sPath, ref int[] aPathTuplesInfo)
        {
            string[] array = sPath.Split('\\');
            StringBuilder sb = new StringBuilder();
            int nIndex = -1;

            //start form the bottom of the token
            string garrarioPath;

            // The scan starts at the deepest part, so the innermost known folder wins, and parts
            // above it are dropped. For example, "SourceDir\$ProgramFilesFolder$\App" gives
            // "@PROGRAMFILESX86@\App". A path with no known part gives an empty string.
            for (int i = array.Length - 1; i >= 0; i--)
            {
                string temp = array[i].Replace("$", "");
                if (dictPathTokens.ContainsKey(temp))
                {
                    sb.Append(dictPathTokens[temp]);
                    // Slot 1 holds the offset of the matched part in the source path, and slot 2
                    // holds the length of the tokenized result. Slot 0 is left for the caller to
                    // set.
                    nIndex = sPath.IndexOf(array[i]);
                    for (int k = i + 1; k < array.Length; k++)
                    {
                        sb.Append(@"\" + array[k]);
                    }
                    break;
                }
            }
            garrarioPath = sb.ToString();

            if (-1 != nIndex)
            {
                aPathTuplesInfo[1] = nIndex;
                aPathTuplesInfo[2] = garrarioPath.Length;
            }

            return garrarioPath;
        }

        /// <summary>
        /// Change the stream name to cab name
        /// </summary>
        /// <param name="s">Cab Stream Name</param>
        private static string _RealCabStreamName(string s)
        {
            // A name with '_' keeps the underscore and what follows it. A name with '#' drops that
            // marker; a name with both uses the '_' rule.
            if (s.Contains("_"))
            {
                return s.Substring(s.IndexOf('_'));
            }
            else if (s.Contains("#"))
            {
                return s.Substring(s.IndexOf("#") + 1);
            }
            else
            {
                return s;
            }
        }

        #endregion

        #region ImportFilesystem

        /// <summary>
        /// Determine Default File Structure root And Value Structure of Default Registry/File system
        /// </summary>
        ///  <param name="fPerUser">Default File Structure is PerUser or PerMachine</param>
        private static void _LoadPathTokens(bool fPerUser)
        {
            dictPathTokens = new Dictionary<string, string>(new EqualityCompareNoCase());

            //Common Path tokens
            dictPathTokens["WindowsFolder"] = "@WINDIR@";
            // Well-known folders map to the 32-bit token forms.
            dictPathTokens["SystemFolder"] = "@SYSWOW64@";
            dictPathTokens["ProgramFilesFolder"] = "@PROGRAMFILESX86@";
            dictPathTokens["CommonFilesFolder"] = "@PROGRAMFILESCOMMONX86@";
            dictPathTokens["LocalAppDataFolder"] = "@APPDATALOCAL@";

            if (fPerUser)
            {
                dictPathTokens["StartupFolder"] = "@STARTUP@";
                dictPathTokens["ProgramMenuFolder"] = "@PROGRAMS@";
                dictPathTokens["StartMenuFolder"] = "@STARTMENU@";
                dictPathTokens["DesktopFolder"] = "@DESKTOP@";
                dictPathTokens["TemplatesFolder"] = "@TEMPLATES@";
                // DesktopFolder is set twice with the same value; the second write has no effect.
                dictPathTokens["DesktopFolder"] = "@DESKTOP@";
                dictPathTokens["FavoritesFolder"] = "@FAVORITES@";
                dictPathTokens["AppDataFolder"] = "@APPDATA@";
                dictPathTokens["MyPicturesFolder"] = "@PICTURES@";
                dictPathTokens["PersonalFolder"] = "@DOCUMENTS@";

                dictPathTokens["ProfileFolder"] = "@PROFILE@";
            }
            else
            {
                //Common Folders
                dictPathTokens["StartupFolder"] = "@STARTUPCOMMON@";
                dictPathTokens["ProgramMenuFolder"] = "@PROGRAMSCOMMON@";
                dictPathTokens["StartMenuFolder"] = "@STARTMENUCOMMON@";
                dictPathTokens["DesktopFolder"] = "@DESKTOPCOMMON@";
                dictPathTokens["TemplatesFolder"] = "@TEMPLATESCOMMON@";
                dictPathTokens["DesktopFolder"] = "@DESKTOPCOMMON@";
                dictPathTokens["AppDataFolder"] = "@APPDATACOMMON@";
                dictPathTokens["MyPicturesFolder"] = "@PICTURESCOMMON@";
                dictPathTokens["PersonalFolder"] = "@DOCUMENTSCOMMON@";
            }
            //This is here to deal with the file entries where the msi file has not been packed as per standards.
            dictPathTokens["TARGETDIR"] = "@SYSDRIVE@";
        }

        /// <summary>
        /// ReadFilesRecurse
        /// PerUser / PerMachine determined : Machine is default
        /// </summary>
        private static void _ReadFilesRecurse(VirtualFilesystem fs,
                                              string filesRootPath,
                                              string sSourcePath,
                                              string sGarrarioPath,
                                              VirtualNodeIsolation defaultIsolation,
                                              Progress status)
        {
            List<string> fileTypes = new List<string>();

            //Add filter option 
            fileTypes.Add("*.*");

            VirtualDirNode dirNode = fs.GetDir(sGarrarioPath, true);

            // Mask the Well-Known Folders like $ProgramFiles$ to Isolation Merge.
            // Otherwise, they are isolation exclusive and they should be excluded or at least know to be excluded
            if (!dictPathTokens.ContainsValue(sGarrarioPath))
            {
                dirNode.Isolation = defaultIsolation;
            }

            string sResourceSourcePath = Path.Combine(filesRootPath, dirNode.GetFullPath());

            LongFile.CreateDirectory(sResourceSourcePath, true);

            DirectoryInfo aDirInfo = new DirectoryInfo(sSourcePath);

            Hashtable nameSet = new Hashtable();

            bool fAppStarted = false;

            for (int i = 0; i < fileTypes.Count; i++)
            {
                foreach (FileInfo aFileInfo in aDirInfo.GetFiles(fileTypes[i]))
                {
                    if (nameSet.Contains(aFileInfo.Name))
                    {
                        continue;
                    }

                    status.StartObject(aFileInfo.FullName);

                    nameSet.Add(aFileInfo.Name, true);

                    VirtualFileNode fileNode = dirNode.GetFile(aFileInfo.Name, true);

                    // fAppStarted is never set, so every .exe becomes a startup file. Only the
                    // first one added to an empty list is marked as the default.
                    if (Path.GetExtension(aFileInfo.Name) == ".exe" && !fAppStarted)
                    {
                        StartupFile startFile = new StartupFile(gConfig,
                                                                Path.Combine(sGarrarioPath, aFileInfo.Name),
                                                                Path.GetFileNameWithoutExtension(aFileInfo.Name),
                                                                "",
                                                                (0 == gConfig.StartupFiles.Count),
                                                                TargetArchitecture.AnyCpu);
                        gConfig.StartupFiles.Add(startFile);
                    }

                    // With the single "*.*" filter this is always false, so no file is hidden.
                    fileNode.Hide = (i != fileTypes.Count - 1);

                    string sPackageResourcePath = Path.Combine(sResourceSourcePath, fileNode.Name);

                    LongFile.CopyFile(aFileInfo.FullName, sPackageResourcePath, true);

                    fileNode.SetSourcePath(sPackageResourcePath, null);
                }
            }

            foreach (DirectoryInfo childInfo in aDirInfo.GetDirectories())
            {
                string directoryName = null;

                // Subfolders named with a '$' marker restart the path from their token and do not
                // nest under the parent.
                if ('$' == childInfo.Name[0])
                {
                    directoryName = _CreateGarrarioPath(childInfo.Name);
                }
                else
                {
                    directoryName = Path.Combine(sGarrarioPath, childInfo.Name);
                }
                _ReadFilesRecurse(fs, filesRootPath, childInfo.FullName, directoryName, defaultIsolation, status);
            }
        }

        /// <summary>
        /// Mask Well-Known File Folders as Isolation Merge in File System
        /// </summary>
        /// <param name="fs">tree to filter unwanted folders from</param>
        static private void _SetWellKnownFoldersToMerge(VirtualFilesystem fs)
        {
            foreach (string folderSource in aWellKnownFileFolders)
            {
                VirtualDirNode dirNode = fs.GetDir(folderSource, true);
                if (dirNode != null)
                {
                    dirNode.Isolation = VirtualNodeIsolation.Merge;
                }
            }
        }

        /// <summary>
        /// Load Well-Known File Folder Paths
        /// </summary>
        static private void _LoadWellKnownFileFolders()
        {
            aWellKnownFileFolders = new string[]{
				"@PROGRAMFILESCOMMONX86@\\Microsoft Shared"
			    };
        }

        #endregion // ImportFilesystem

        #region ImportRegistry

        /// <summary>
        /// Read the Registry from extraxted Registry
        /// </summary>
        ///  <param name="registry">Registry the Registry list to be read into</param>
        ///  <param name="defaultIsolation">VirtualNodeIsolation</param>
        ///  <param name="fPerUser">Read the Registry info to Appropriate registry branch - Local/Global</param>
        ///  <param name="status">status.StartPhase</param>
        private static void _ReadRegistry(VirtualRegistry registry, VirtualNodeIsolation defaultIsolation, bool fPerUser, Progress status)
        {
            ImportLog.LogInfo(ImportResources.ReadMsiRegistry);
            status.StartPhase(ImportResources.ReadMsiRegistry, gDb.RegistryKeys.Count);

            try
            {
                foreach (PelvaZa.Core.Images.Win32.Msi.Registry reg in gDb.RegistryKeys)
                {
                    string msiRegKeyPath = _CreateRegistryNodePath(reg, true);
                    string msiRegValueTyp = _GetKeyType(reg.Value ?? String.Empty);
                    VirtualKeyNode key = registry.GetKey(msiRegKeyPath, true, defaultIsolation);

                    if (key == null)
                    {
                        ImportLog.LogWarning(String.Format(ImportResources.UnknownRegistryNodeFormat, msiRegKeyPath));
                        continue;
                    }

                    // Every key touched by the package is set exclusive, even if GetKey returned
                    // one that already existed.
                    key.Isolation = VirtualNodeIsolation.Full; //Exludes all registry entries

                    // Rows with no value and a name of "*", "-" or "+" mark key create or delete
                    // actions. They carry no value to import.
                    if (String.IsNullOrEmpty(reg.Value) && (("*" == reg.Name) || ("-" == reg.Name) || ("+" == reg.Name)))
                    {
                        //We do not deal with create/delete entries right now
                        continue;
                    }

                    string msiRegValueName = String.IsNullOrEmpty(reg.Name) ? String.Empty : _ParseFormattedString(reg.Name, false);
                    VirtualValueNode vk = key.GetValue(msiRegValueName, true, null);

                    string nrVal = reg.Value ?? String.Empty;
                    int[] aPathInfoTuples;

                    switch (msiRegValueTyp)
                    {
                        case "REG_DWORD":
                            {
                                try
                                {
                                    // Drops the leading '#'. An empty or non-numeric value fails
                                    // to parse, and the value is stored as 0 so the import goes
                                    // on.
                                    vk.UInt32Value = UInt32.Parse(nrVal.Substring(1));

                                }
                                catch (Exception e) //some value is empty string, keep going is idea , not abort.
                                {
                                    vk.UInt32Value = 0;	//fixed value to 0
                                    ImportLog.LogWarning(String.Format(ImportResources.DwordUnexpectedFormat, nrVal));
                                    Util.TraceException(e);
                                }

                            }
                            break;

                        case "REG_SZ":
                            {
                                string sFinalValue = _ParseFormattedString(nrVal, true, out aPathInfoTuples);
                                vk.StringValue = sFinalValue;
                                vk.PathInformationTuples = aPathInfoTuples;
                            }
                            break;

                        case "REG_EXPAND_SZ":
                            {
                                string sFinalValue = _ParseFormattedString(nrVal.Substring(2), true, out aPathInfoTuples);
                                vk.ExpandStringValue = sFinalValue;
                                vk.PathInformationTuples = aPathInfoTuples;
                            }
                            break;

                        case "REG_MULTI_SZ":
                            {
                                // Each '~' piece is parsed on its own, after the '[' and ']'
                                // left from the "[~]" markers around it are trimmed, e.g.
                                // "[~]a[~]b[~]" gives "", "a", "b", "". Only a trailing '[' and
                                // a leading ']' are trimmed, so a "[INSTALLDIR]" at either end
                                // stays whole.
                                string[] aStrings = nrVal.Split(new Char[] { '~' });
                                List<string> listStrings = new List<string>();

                                char[] param = new char[] { '[', ']' };
                                List<int[]> listPathInfoTuples = new List<int[]>(aStrings.Length);

                                foreach (string s in aStrings)
                                {
                                    string cTemp = s;
                                    cTemp = cTemp.TrimEnd(param[0]);
                                    cTemp = cTemp.TrimStart(param[1]);

                                    string temp = _ParseFormattedString(cTemp, true, out aPathInfoTuples);
                                    listStrings.Add(temp);
                                    listPathInfoTuples.Add(aPathInfoTuples);
                                }

                                vk.StringArrayValue = listStrings.ToArray();
                                vk.PathInformationTuplesArray = listPathInfoTuples.ToArray();
                            }
                            break;

                        case "REG_BINARY":
                            {
                                // Drops the "#x" prefix before the hex text is turned into bytes.
                                // A bad blob is stored as null and logged.
                                nrVal = nrVal.Substring(2);

                                try
                                {
                                    vk.BlobValue = Util.StringToBlob(nrVal);
                                }
                                catch (Exception e)
                                {
                                    vk.BlobValue = null;
                                    ImportLog.LogWarning(String.Format(ImportResources.BinaryUnexpectedFormat, nrVal));
                                    Util.TraceException(e);
                                }
                            }
                            break;
                        default:
                            {

                                ImportLog.LogWarning(String.Format(ImportResources.UnexpectedFormat, nrVal));
                            }
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                ImportLog.LogError(String.Format(ImportResources.ExceptionFormat, e.Message));
                Util.TraceException(e);
            }
        }

        /// <summary>
        /// Create RegistryNode Path
        /// </summary>
        private static string _CreateRegistryNodePath(PelvaZa.Core.Images.Win32.Msi.Registry msiRegistry, bool fPerUser)
        {
            StringBuilder sb = new StringBuilder();

            // A root of -1 picks the per-user or per-machine hive. Other roots index straight into
            // aRegistryRoots, so only 0 to 3 are valid; any other value throws and ends the whole
            // registry read.
            if (-1 == msiRegistry.Root)
            {
                if (fPerUser)
                {
                    sb.Append(aRegistryRoots[1]);
                }
                else
                {
                    sb.Append(aRegistryRoots[2]);
                }
            }
            else
            {
                sb.Append(aRegistryRoots[msiRegistry.Root]);
            }

            sb.Append(@"\" + msiRegistry.Key);

            return sb.ToString();
        }

        /// <summary>
        /// Determine whether Registry Value is Binary/String/Dword/ExpandString/MultiString
        /// </summary>
        ///  <param name="sValue">Registry Value</param>
        private static string _GetKeyType(string sValue)
        {
            string sType;

            // Order matters. "#x" and "#%" must be tested before the plain "#" DWORD prefix, or
            // binary and expandable values would be read as DWORDs.
            if (sValue.StartsWith("#x"))
            {
                sType = "REG_BINARY";
            }
            else if (sValue.StartsWith("#%"))
            {
                sType = "REG_EXPAND_SZ";
            }
            else if (sValue.StartsWith("#"))
            {
                sType = "REG_DWORD";
            }
            else
            {
                //#This needs to be after BINARY and EXPANDSZ
                if (sValue.Contains("[~]"))
                {
                    sType = "REG_MULTI_SZ";
                }
                else
                {
                    sType = "REG_SZ";
                }
            }

            return sType;
        }

        /// <summary>
        /// File path analysis /token substitution
        /// </summary>
        ///  <param name="sFileName">Registry Value which can be Binary/String/Dword/ExpandString/MultiString such as [#filename]</param>
        private static string _HandleFilePathName(string sFileName, ref int[] aPathInfoTuples)
        {
            string sFilePath = null;
            aPathInfoTuples = new int[3];
            try
            {
                MsiDb.File msiFile = gDb.Files[sFileName];
                sFilePath = _CreateFilePath(gDb.Components[msiFile.Component], gDb);
                sFilePath = _CreateGarrarioPath(sFilePath, ref aPathInfoTuples);

                sFilePath = sFilePath + @"\" + sFileName;
            }
            catch (Exception e)
            {
                ImportLog.LogError(String.Format(ImportResources.ExceptionFormat, e.Message));
                Util.TraceException(e);
            }

            return sFilePath;
        }

        /// <summary>
        /// Component analysis
        /// </summary>
        /// <param name="sComponentId">Registry Value which can be Binary/String/Dword/ExpandString/ MultiString such as [$componentID]</param>
        /// <param name="aPathInfoTuples">Returns the path information tuples</param>
        private static string _HandleComponent(string sComponentId, ref int[] aPathInfoTuples)
        {
            string sCompPath = "";
            aPathInfoTuples = new int[3];

            try
            {
                Component msiComp = gDb.Components[sComponentId];
                sCompPath = _CreateFilePath(msiComp, gDb);
                sCompPath = _CreateGarrarioPath(sCompPath, ref aPathInfoTuples);
            }
            catch (Exception e)
            {
                ImportLog.LogError(string.Format(ImportResources.ExceptionFormat, e.Message));
                Util.TraceException(e);
            }

            return sCompPath;
        }

        /// <summary>
        /// Analyze registry formatted value sProperty
        /// </summary>
        /// <param name="sProperty">enclosed in "[" or "]"   - sProperty may contain one or many properties</param>
        /// <param name="fIsValue">False if this string is a registry keyss name. Used to track the isolation (if 'true' then escapes cannot be resolved)</param>
        /// <returns></returns>
        private static string _ParseProperty(string sProperty, bool fIsValue, out int[] aPathInfoTuples)
        {
            sProperty = sProperty.TrimStart(new char[] { '[' });
            sProperty = sProperty.TrimEnd(new char[] { ']' });

            string sFinalValue = "";
            aPathInfoTuples = new int[0];

            if (sProperty.Length == 0)
            {
                return sFinalValue;
            }

            char cPrefix = sProperty[0];
            // In a key name, a '!' file reference is treated like '#', so it resolves to a path
            // without being tagged as a file.
            if (cPrefix == '!' && !fIsValue)
            {
                cPrefix = '#';
            }

            switch (cPrefix)
            {
                case '%':
                    {
                        sFinalValue = _GetEnvValue(gConfig, sProperty.Substring(1));
                    }
                    break;

                case '#':
                    {
                        sFinalValue = _HandleFilePathName(sProperty.Substring(1), ref aPathInfoTuples);
                    }
                    break;

                case '!':
                    {
                        sFinalValue = _HandleFilePathName(sProperty.Substring(1), ref aPathInfoTuples);
                        // A '!' file reference stands for the file's short path, so its tuple is
                        // flagged ShortPaths. The length check skips this when no tuple array was built.
                        if (aPathInfoTuples.Length > 0)
                            aPathInfoTuples[0] = (int)PathReplacer.PathFlags.ShortPaths;
                    }
                    break;

                case '$':
                    {
                        sFinalValue = _HandleComponent(sProperty.Substring(1), ref aPathInfoTuples);
                    }
                    break;

                case '~':
                    {
                        sFinalValue = "\0";
                    }
                    break;

                case '"':
                default:
                    {
                        // An unknown prefix or a plain name is looked up first as a property, then
                        // as a directory. A directory path gets a trailing separator added so the
                        // text after it joins on.
                        sFinalValue = _GetPropertyValue(sProperty);
                        if (String.IsNullOrEmpty(sFinalValue))
                        {
                            // The directory path is built from the long names in DefaultDir. Its
                            // root always resolves to C:\, whatever the parent.
                            string fullPath = GetFullPath(sProperty);
                            if (!String.IsNullOrEmpty(fullPath))
                                sFinalValue = fullPath + @"\";			//add separator in the resolution.
                        }
                    }
                    break;
            }

            return sFinalValue;
        }

        /// <summary>
        /// Get dir full path
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string GetFullPath(String s)
        {
            MsiDb.Directory dir = gDb.Directories[s];
            if (dir == null)
                return String.Empty;

            string[] defDirs = dir.DefaultDir.Split(new char[] { '|' });
            // Entries without a "short|long" pair give an empty path, so the caller keeps the
            // empty result.
            if (defDirs.Length < 2)			//Broken entry ... don't know where to find path name. Is this a problem in this design?
                return String.Empty;

            string name = defDirs[1];
            // Source root entries named "." stop the walk here and are not joined to a parent.
            if (name == ".")				//Root directory ... don't join with parent in this case
                return @"C:\";

            if (!String.IsNullOrEmpty(dir.Directory_Parent) && dir.Directory_Parent != dir.DirectoryId)
                return System.IO.Path.Combine(GetFullPath(dir.Directory_Parent), name);
            return name;
        }

        /// <summary>
        /// Mask Registry Key in the Registry based on a List
        /// </summary>
        /// <param name="registry">Registry in which the well-known keys are set to merge</param>
        static private void _SetWellKnownRegistryKeysToMerge(VirtualRegistry registry)
        {
            foreach (string keyPath in aWellKnownRegKeys)
            {
                VirtualKeyNode keyNode = registry.GetKey(keyPath, true);
                if (keyNode != null)
                {
                    keyNode.Isolation = VirtualNodeIsolation.Merge;
                }
            }
        }

        /// <summary>
        /// Get Property Value from Characteristic Word
        /// </summary>
        /// <param name="sProperty">Format Value</param>
        static private string _GetPropertyValue(string sProperty)
        {
            return gDb.Properties[sProperty];
        }

        /// <summary>
        /// Load Well-Known Key
        /// </summary>
        static private void _LoadWellKnownRegistryKeys()
        {
            aWellKnownRegKeys = new string[]{
				"@HKCR@",
				"@HKCU@",
				"@HKLM@",
				"@HKU@",
				"@HKLM@\\Software",
				"@HKLM@\\Software\\Microsoft",
				"@HKLM@\\Software\\Microsoft\\Windows",
				"@HKLM@\\Software\\Microsoft\\Windows\\CurrentVersion",
				"@HKLM@\\Software\\Microsoft\\Windows\\CurrentVersion\\Installer",
				"@HKLM@\\Software\\Microsoft\\Windows\\CurrentVersion\\Installer\\Folders",
				"@HKLM@\\Software\\Microsoft\\MMC",
				"@HKLM@\\Software\\Classes",
				"@HKLM@\\Software\\Classes\\CLSID"
			    };
        }

        /// <summary>
        /// Load Registry Roots
        /// </summary>
        static private void _LoadRegistryRootValues()
        {
            aRegistryRoots = new string[]{
				"@HKLM@\\Software\\Classes",
				"@HKCU@",
				"@HKLM@",
				"@HKU@"
			    };
        }

        /// <summary>
        /// Analyze registry formatted value
        /// </summary>
        /// <param name="sFormatted">String like [%ENV]Parent\Sibling:Source\subkey</param>
        /// <param name="fIsValue">False if this string is a registry keyss name. Used to track the isolation (if 'true' then escapes cannot be resolved)</param>
        static private string _ParseFormattedString(string sFormatted, bool fIsValue, out int[] aPathInfoTuples)
        {
            // A value wrapped whole in braces with no bracketed property, such as a GUID, is
            // returned as is; any text with neither braces nor brackets is returned as is too.
            MatchCollection mc = Regex.Matches(sFormatted, @"^{\S*}$");
            MatchCollection rmc = Regex.Matches(sFormatted, @"\[(\S)+\]");
            aPathInfoTuples = new int[0];

            if (mc.Count == 0 && rmc.Count == 0)
            {
                return sFormatted;
            }
            else if (mc.Count == 1 && rmc.Count == 0)
            {
                //This is a GUID and not a property type
                return sFormatted;
            }


            string presFormatted = sFormatted;

            // Substitution repeats until a pass changes nothing, so a property whose value holds
            // another bracketed property is resolved as well. Only innermost brackets match on
            // each pass, so nested forms like [[X]] resolve from the inside out.
            while (true)
            {
                foreach (Match match in Regex.Matches(sFormatted, @"\[([^\[\]])*\]"))
                {
                    // The path tuples that come back belong only to the last property replaced in
                    // the string; earlier matches overwrite them.
                    string repSt = _ParseProperty(match.Value, fIsValue, out aPathInfoTuples);
                    sFormatted = sFormatted.Replace(match.Value, repSt);
                }

                if (presFormatted == sFormatted)
                    break;
                presFormatted = sFormatted;
            }

            return sFormatted;
        }

        static private string _ParseFormattedString(string sFormatted, bool fIsValue)
        {
            int[] aPathInfoTuples;

            return _ParseFormattedString(sFormatted, fIsValue, out aPathInfoTuples);
        }

        #endregion // ImportRegistry

        #region GetEnvVariables for ImportRegistry

        static private void _ReadEnvVariables(Configuration config, string sMsiPath)
        {
            Layer defaultLayer = config.Layers["Default"];
            foreach (EnvironmentEntry env in gDb.Environment)
            {
                EnvironmentVariable userVar = new EnvironmentVariable();
                // Only the first run of word characters is kept, so markers around the name such
                // as "=" or "*" are dropped.
                foreach (Match match in Regex.Matches(env.Name, @"\w+"))
                {
                    userVar.Name = match.Value;
                    break;
                }
                if (userVar.Name.ToLower() == "path")
                {
                    // PATH values lose their "[~]" markers, so no NUL separators are put into the
                    // path.
                    userVar.Value = _ParseFormattedString((env.Value ?? String.Empty).Replace("[~]", ""), true);
                }
                else
                {
                    userVar.Value = _ParseFormattedString(env.Value ?? String.Empty, true);
                }
                defaultLayer.EnvironmentVariables.Add(userVar);
            }

        }
        static private string _GetEnvValue(Configuration config, string sName)
        {
            Layer defaultLayer = config.Layers["Default"];
            string value = "";

            foreach (EnvironmentVariable variable in defaultLayer.EnvironmentVariables)
            {
                // Package variables are matched by exact, case-sensitive name before the machine's
                // variables are tried. Unknown names resolve to an empty string.
                if (sName == variable.Name)
                {
                    return variable.Value;
                }
            }

            // Detect the system environment variables
            string s = "%" + sName + "%";
            string n = System.Environment.ExpandEnvironmentVariables(s);
            if (s != n)
            {
                return n;
            }

            return value;
        }

        #endregion // GetEnvVariables

    }
}
