namespace Braretro.Cmd.BraretroScript.Handlers
{
    
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Text.RegularExpressions;
    using PelvaZa.Config;
    using Braretro.Common.Utility;
    using Braretro.Cmd.Containers;
    using Braretro.Cmd.Images;
    using Braretro.Cmd.Output;
    using Braretro.Cmd.VFS;
    using Braretro.Cmd.Properties;

    /// <summary>
    /// Resolves a WORKDIR argument against the current working directory and stores it only when
    /// that directory exists in the container's file system.
    /// </summary>
    public class WorkdirHandler
    {
        public Return Handle(BraretroScriptEngine context, string dir)
        {
            // Normalize the path (eg. removal of quotes, normalization
            // of @'s, etc).
            //
            string workingDir = _NormalizeWorkingDir(dir.Replace("\"", ""));
            //
            // Recompute the Workingdir
            //
            if (!workingDir.StartsWith("@") && !Path.IsPathRooted(workingDir))
            {

                // A relative path is joined to the current working directory: "c:\app" with "bin"
                // gives "c:\app\bin".
                var referenceDir = context.Meta.WorkingDir;
                bool haveEnterPrefix = referenceDir.StartsWith("@");

                if (haveEnterPrefix) {
                    // An "@"-prefixed directory is turned back into a plain path so Path.Combine
                    // and GetFullPath see a real path. The prefix is put back below.
                    referenceDir = PathReplacer.RevertPath(referenceDir, false) + Path.DirectorySeparatorChar;
                }
                workingDir = Path.Combine(referenceDir, workingDir);
                // The trailing separator makes a drive-only result come out as "c:\". Longer
                // results then lose it, so "c:\app\" becomes "c:\app" while "c:\" stays.
                workingDir = Path.GetFullPath(workingDir + Path.DirectorySeparatorChar);
                //
                // Handle trailing namespace in root paths (the drive)
                // c: would result in c:\path which should be c:\
                //
                if (workingDir.Length > 3) { workingDir = workingDir.TrimEnd(Path.DirectorySeparatorChar); }

                // If enter prefix, add back the prefix
                if (haveEnterPrefix)
                {
                    workingDir = PathReplacer.ReplacePath(workingDir);
                }
            }
            else if (workingDir.StartsWith("\\"))
            {
                // A leading backslash is relative to the root of the current working directory:
                // "c:\app" with "\tools" gives "c:\tools".
                var referenceDir = context.Meta.WorkingDir;
                bool haveEnterPrefix = referenceDir.StartsWith("@");
                if (haveEnterPrefix)
                {
                    referenceDir = PathReplacer.RevertPath(referenceDir, false) + Path.DirectorySeparatorChar;
                }
                workingDir = Path.Combine(Path.GetPathRoot(referenceDir), workingDir.Substring(1));
                workingDir = Path.GetFullPath(workingDir + Path.DirectorySeparatorChar);
                //
                // Handle trailing namespace in root paths (the drive)
                // c: would result in c:\path which should be c:\
                //
                if (workingDir.Length > 3) { workingDir = workingDir.TrimEnd(Path.DirectorySeparatorChar); }

                // If enter prefix, add back the prefix
                if (haveEnterPrefix)
                {
                    workingDir = PathReplacer.ReplacePath(workingDir);
                }
            }
            //
            // Validate the working directory
            //
            var result = ValidateWorkingDir(context.Meta, workingDir, context.LayerImages);
            //
            if (result.IsFailure)
            {
                // On failure context.Meta.WorkingDir keeps its previous value.
                return result.AsFailed();
            }
            //
            context.Meta.WorkingDir = workingDir;
            return Return.Success();
        }

        /// <summary>
        /// Besides checking, this creates the directory at the sandbox path when the directory
        /// exists.
        /// </summary>
        public static Return ValidateWorkingDir(ContainerMeta meta, string workingDir, IEnumerable<DownloadedImages> images)
        {
            var vfs = VirtualFileSystem.Create(Paths.Current.GetContainerSandboxPath(meta.Id), meta.MountConfig, images);
            //
            // Make sure that the working directory exists in any of the images
            // If so, it's user-path is returned otherwise null is returned.
            //
            if (vfs.DirectoryExists(workingDir))
            {
                LongFile.CreateDirectory(vfs.GetSandboxedDirectory(workingDir));
                return Return.Success();
            }
            else
            {
                return Return.Failed(Resources.Build_Command_Error_InvalidWorkdir1, workingDir);
            }
        }

        private string _NormalizeWorkingDir(string p)
        {
            //
            // Remove any duplicate path backslashes
            // 
            p = Regex.Replace(p, @"\\{2,}", @"\");
            //
            // Convert any xvm portions to uppercase
            //
            var builder = new StringBuilder();
            var inXvm = false;
            //
            for (int i = 0, l = p.Length; i < l; i++)
            {
                //
                // Check for @'ish
                //
                if (p[i] == '@') { inXvm = !inXvm; }
                //
                if (inXvm) { builder.Append(char.ToUpper(p[i])); }
                else { builder.Append(p[i]); }
            }
            //
            return builder.ToString();
        }
    }
}
