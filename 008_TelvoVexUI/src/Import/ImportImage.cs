/*
 * Imports a container image into a configuration. It finds the image's local svm file, pulling the
 * image from the server with the user's login when the file is missing. It then loads the package
 * configuration from that file and optionally reworks its isolation for prefab use. Finally it
 * exports the result as an .xappl file in the output folder and loads that file into the caller's
 * configuration. Failures are written to ImportLog and reported by returning false rather than by
 * throwing.
 */
using System;
using PelvaZa.Config;
using Braretro.Common.Import;
using PelvaZa.Import;
using Braretro.Common.Import.Merge;
using Braretro.Common.Logging;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using Braretro.Cmd.Output;
using TelvoVex.Common;
using TelvoVex.Common.Container;
using TelvoVex.Common.Constants;


namespace TelvoVex.UI.Import
{
    public class ImportImage
    {
        /// <summary>
        /// Matches DoImport's signature, so the import can be invoked through a delegate.
        /// </summary>
        public delegate bool DoImportImageDelegate(Configuration config, string containerImage, string outputFolder, bool importAsPrefab, Progress status);

        public static bool DoImport(Configuration config, string containerImage, string outputFolder, bool importAsPrefab, Progress status)
        {
            //NOTE: Progress status parameter may be null
            ImportLog.Reset();
            Progress.EnsureNonNull(ref status);

            try
            {
                // Two phases cover the two marquee phases below. The count is raised to 3 when a
                // pull is needed, adding the pull phase in front.
                status.SetPhaseCount(2);
                string svmPath = ContainerUtil.GetSvmPathForImage(containerImage);
                if (string.IsNullOrEmpty(svmPath))
                {
                    //Try to pull the image
                    var credential = LoginControl.TryGetLogin(null, null);
                    if (credential == null)
                    {
                        ImportLog.LogError("{0} Server login required", StringTable.Get("BrandName"));
                        return false;
                    }

                    status.SetPhaseCount(3);
                    status.StartPhase("Pulling image " + containerImage, 100);

                    using (RpcBraretroProcess proc = new RpcBraretroProcess())
                    {
                        // The pull phase has 100 units and the process reports cumulative
                        // percentages, so only the difference since the last report is added.
                        // Reports of 10 then 35 add 10 and then 25.
                        long lastPerc = 0;
                        proc.DataReceived += (p, d) =>
                            {
                                try
                                {
                                    long perc;
                                    if (d.Event == "downloading" && long.TryParse(d.Percentage, out perc))
                                    {

                                        long delta = perc - lastPerc;
                                        lastPerc = perc;
                                        status.StartObject(delta, "");
                                    }
                                }
                                catch (UserCancelledException)
                                {
                                    //exception can occur in this callback that must be propagated on the main thread
                                    proc.Kill();
                                }
                                catch (Exception ex)
                                {
                                    LogManager.Current.Trace(LogManager.TraceLevel.Error, "Exception while handling braretro command output: {0}", ex);
                                }
                            };
                        if (!proc.Start("pull " + containerImage, credential, throwOnError: true))
                        {
                            // This UserCancelledException is caught by the outer catch, so a
                            // cancelled pull also ends with a logged error and a false result.
                            if (status.Cancelled)
                                throw new UserCancelledException();
                            ImportLog.LogError(ImportImageResources.UnableToOpenRepositoryImage);
                            return false;
                        }
                    }
                }

                // Queried again so that a freshly pulled image is found. When no pull was needed,
                // this repeats the first lookup.
                svmPath = ContainerUtil.GetSvmPathForImage(containerImage);
                if (string.IsNullOrEmpty(svmPath))
                {
                    ImportLog.LogError(ImportImageResources.UnableToOpenRepositoryImage);
                    return false;
                }

                status.StartMarqueePhase(ImportImageResources.ImportingImageFromLocalRepository);
                // Slashes and colons become spaces, so an image named repo/app:1.0 is exported as
                // "repo app 1.0.xappl".
                string exportFilename = containerImage.Replace('/', ' ').Replace(':', ' ') + ".xappl";
                string exportPath = System.IO.Path.Combine(outputFolder, exportFilename);

                // Export writes the adjusted package configuration before this block disposes it.
                // The caller's config is then loaded from that exported file at the end.
                using (Configuration cfg = ConfigStreamerBinary.GetPackageConfig(svmPath, false))
                {
                    status.StartMarqueePhase(ImportImageResources.ConfigurationSave);

                    cfg.OutputLocation = outputFolder;
                    cfg.ProjectType = FeatureFlags.TranslateProjectType(ProjectTypeEnum.Component);

                    if (importAsPrefab)
                    {
                        cfg.VirtualMachine.LaunchChildProcsAsUser = true;

                        foreach (Layer layer in cfg.Layers)
                        {
                            // In every layer except the default one, all filesystem and registry
                            // nodes, roots included, are raised to at least Sandboxed.
                            if (layer != cfg.Layers.DefaultLayer)
                            {
                                foreach (VirtualRootDirNode child in layer.Filesystem.Roots)
                                    _IsolateRecurse(child, VirtualNodeIsolation.Sandboxed, true);

                                foreach (VirtualRootKeyNode child in layer.Registry.Roots)
                                    _IsolateRecurse(child, VirtualNodeIsolation.Sandboxed, true);
                            }

                            //Certain folders should be read access isolated to avoid having profiles from other active containers mixed up
                            var readIso = new string[] { "@DESKTOP@", "@DESKTOPCOMMON@", "@DOCUMENTS@", "@DOCUMENTSCOMMON@", "@PICTURES@",
                                "@PICTURESCOMMON@", "@MUSIC@", "@MUSICCOMMON@", "@VIDEOS@", "@TEMPLATES@", "@TEMPLATESCOMMON@", "@DOWNLOADS@"};

                            // This runs for every layer, the default one included. It sets these
                            // folders' own nodes to Normal directly, overriding the Sandboxed
                            // level raised just above.
                            foreach (var path in readIso)
                            {
                                VirtualDirNode dir = layer.Filesystem.GetDir(path);
                                if (dir != null)
                                    dir.Isolation = VirtualNodeIsolation.Normal;
                            }

                            //Shared directories, all files hardlinked to isolation mimic what happens in host isolation mode
                            var iso = layer.Filesystem.Roots["@PROGRAMFILESX86@"];
                            // includeRoot is false, so the program files root node itself is left
                            // as is when it has no Parent. Its subfolders are raised to at least
                            // Mimicked.
                            if (iso != null)
                                _IsolateRecurse(iso, VirtualNodeIsolation.Mimicked, false);

                            iso = layer.Filesystem.Roots["@PROGRAMFILES@"];
                            if (iso != null)
                                _IsolateRecurse(iso, VirtualNodeIsolation.Mimicked, false);
                        }
                    }

                    cfg.Export(exportPath);
                }

                config.Load(exportPath);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including cancellation, is logged with its message and traced,
                // and the import returns false.
                ImportLog.LogError(string.Format(ImportImageResources.ExceptionFormat, ex.Message));
                ex.TraceException();
                return false;
            }
        }

        static void _IsolateRecurse(VirtualContainerNode node, VirtualNodeIsolation isolation, bool includeRoot)
        {
            // A node is changed when includeRoot is set or the node has a Parent. The flag is
            // passed unchanged to children, so with false every parentless node in the walk is
            // skipped.
            if (includeRoot || node.Parent != null)
            {
                // Isolation is only raised, compared by enum value, and never lowered. A node
                // already above the requested level keeps its setting.
                if (node.Isolation < isolation)
                    node.Isolation = isolation;
            }
            foreach (VirtualContainerNode child in node.Containers)
                _IsolateRecurse(child, isolation, includeRoot);
        }
    }
}
