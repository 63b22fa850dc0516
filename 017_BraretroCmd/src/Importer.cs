/*
 * Turns an import package into the path of an .svm image, after an optional check that the file
 * opens with the loader for its type. Validate and DoImport both branch on the import type fixed
 * at construction. An svm file is handed back unchanged. msi and thinapp packages go through two
 * steps in the working directory: the matching importer writes an intermediate image.xappl file,
 * then that file is reloaded and built into a newly named .svm component.
 */
using System;
using System.IO;
using PelvaZa.Config;
using Braretro.Common.Import;
using PelvaZa.Import;
using PelvaZa.Build;
using Braretro.Common.Utility;
using Braretro.Cmd.Properties;

namespace Braretro.Cmd
{
    public class Importer
    {
        /// <summary>
        /// Set once at construction; it picks the branch that every later Validate and DoImport
        /// call takes.
        /// </summary>
        private ImportType _importType;
        
        public Importer(ImportType importType)
        {
            _importType = importType;
        }

        /*
         * Validate :
         *       Used to check whether file is valid for import or not
         */
        public Return Validate(string path)
        {
            // Starts as success, so an import type that matches none of the cases is reported as
            // valid.
            Return ret = Return.Success();
            switch (_importType)
            {
				case ImportType.svm:
					try
					{
						// The loaded configuration is discarded; the call only tests that loading
						// works, and any exception it throws marks the file invalid.
						ConfigurationLoader.Get(path);
					}
					catch (Exception)
					{
						ret = Return.Failed(Resources.Import_Command_InvalidFile);
					}
					break;
                case ImportType.msi:
                    if (!ImportMsi.Verify(path))
                    {
                        ret = Return.Failed(Resources.Import_Command_InvalidFile);
                    }
                    break;
                case ImportType.thinapp:
                    if (!ImportThinstall.Verify(path))
                    {
                        ret = Return.Failed(Resources.Import_Command_InvalidFile);
                    }
                    break;
            }
            return ret;
        }
        /// <summary>
        /// Returns the path of the image to run: for svm the input path itself, for msi and thinapp
        /// a new file inside workingDir. Any other import type falls through to null.
        /// </summary>
        public Return<string> DoImport(string workingDir, string filePath)
        {
            switch (_importType)
            {
				case ImportType.svm:
					return filePath;
                case ImportType.msi:
                    // The first configuration only carries the output file name into the importer.
                    // The importer's output file existing in workingDir is the only success check
                    // before the build step.
                    using (var cfg = new Configuration())
                    {
                        cfg.OutputFile = "image.xappl";
                        ImportMsi.DoImport(cfg, filePath, workingDir, cfg.OutputFile, null);
                        var outputImage = Path.Combine(workingDir, cfg.OutputFile);
                        if (!LongFile.FileExists(outputImage))
                        {
                            return Return.Failed(Resources.Import_Command_ImportFailed);
                        }
                    }
                    // The intermediate file is loaded into a fresh configuration and retargeted. A
                    // Guid file name means repeated imports into the same working directory
                    // produce distinct files. The result is built as an uncompressed component in
                    // workingDir.
                    using (var cfg = new Configuration())
                    {
                        var outputImage = Path.Combine(workingDir, "image.xappl");
                        cfg.Load(outputImage);
                        cfg.OutputFile = Guid.NewGuid().ToString() + ".svm";
                        cfg.OutputLocation = workingDir;
                        cfg.ProjectType = ProjectTypeEnum.Component;
                        cfg.VirtualMachine.CompressPayload = false;
                        // The build runs as a callback handed to RollbackChanges, which supplies
                        // the configuration, stream and working directory that the delegate passes
                        // straight to BuildHelper.Build.
                        Configuration.RollbackChanges(cfg, delegate(Configuration c, Stream s, string wd)
                        {
                            BuildHelper.Build(null, c, s, wd, true, true);
                        });
                        // For example, workingDir C:\w gives C:\w\<new guid>.svm, the value
                        // returned to the caller.
                        return Path.Combine(cfg.OutputLocation, cfg.OutputFile);
                    }
                case ImportType.thinapp:
                    // Same two-step sequence as the msi branch, with the ThinApp importer writing
                    // the intermediate file.
                    using (var cfg = new Configuration())
                    {
                        cfg.OutputFile = "image.xappl";
                        ImportThinstall.DoImport(cfg, filePath, workingDir, cfg.OutputFile, null);
                        var outputImage = Path.Combine(workingDir, cfg.OutputFile);
                        if (!LongFile.FileExists(outputImage))
                        {
                            return Return.Failed(Resources.Import_Command_ImportFailed);
                        }
                    }

                    using (var cfg = new Configuration())
                    {
                        var outputImage = Path.Combine(workingDir, "image.xappl");
                        cfg.Load(outputImage);
                        cfg.OutputFile = Guid.NewGuid().ToString() + ".svm";
                        cfg.OutputLocation = workingDir;
                        cfg.ProjectType = ProjectTypeEnum.Component;
                        cfg.VirtualMachine.CompressPayload = false;
                        Configuration.RollbackChanges(cfg, delegate (Configuration c, Stream s, string wd)
                        {
                            BuildHelper.Build(null, c, s, wd, true, true);
                        });
                        return Path.Combine(cfg.OutputLocation, cfg.OutputFile);
                    }
            }
            return null;
        }
    }
}
