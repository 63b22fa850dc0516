/*
 * Produces .ico files for installed apps and containers and returns their paths. Shared icons live
 * in the shortcuts directory, named after the install name. CreateIcon makes them by downloading
 * from the hub, or failing that by reading the image's svm through StartupFileExtractor and
 * IconExtractor; if both fail it falls back to GetBraretroPathForPersist with ",0" appended.
 * Private icons are kept per container in its sandbox icons folder and are created on first
 * request through a caller-supplied factory.
 */
namespace Braretro.Cmd.Install
{
    using Braretro.Cmd.Hub;
    using Braretro.Cmd.Containers;
    using Braretro.Cmd.Images.Resolver;
    using Braretro.Cmd.Images;
    using Braretro.Cmd.Repository;
    using Braretro.Common.Utility;
    using PelvaZa.Core.Images.Icon;
    using Braretro.Common.Shared;
    using Braretro.Cmd.Output;
    using Braretro.Common.Logging;

    using System;
    using System.IO;
    using System.Linq;

    public class IconStorage
    {
        private readonly StartupFileExtractor _startupFiles;
        private readonly IconExtractor _iconExtractor;
        private readonly HubApi _hubApi;
        private readonly Credential _creds;
        private readonly ImageResolver _resolver;

        public IconStorage(ImageResolver resolver, HubApi hubApi, Credential creds)
        {
            _resolver = resolver;
            _startupFiles = new StartupFileExtractor(resolver);
            _iconExtractor = new IconExtractor(resolver);
            _hubApi = hubApi;
            _creds = creds;
        }

        /// <summary>
        /// GetIconPath creates the container's icons folder if it is missing, so even this
        /// existence check can create that folder.
        /// </summary>
        public bool IconExists(ContainerMeta container, string iconFileName)
        {
            return LongFile.FileExists(GetIconPath(container, iconFileName));
        }

        public bool CreateIconFromSvm(string svmPath, string iconPath)
        {
            // Each stage returns false when a piece is missing: no svm file, no startup entry, or
            // no icon from any source.
            if (!LongFile.FileExists(svmPath)) return false;

            Startup startup = _startupFiles.ExtractImageStartupFile(svmPath);
            if (startup == null) return false;

            ResourceIcon icon = _iconExtractor.ExtractImageIcon(startup, svmPath);
            if (icon == null) return false;

            string iconDir = LongFile.GetDirectoryName(iconPath);
            if (!LongFile.DirectoryExists(iconDir))
            {
                LongFile.CreateDirectory(iconDir, true);
            }

            icon.CreateIcoFile(iconPath);

            // Success is judged by the file being on disk after the write, not by the write call
            // itself.
            return LongFile.FileExists(iconPath);
        }

        public bool CreateIconFromRepo(Image image, string iconPath)
        {
            try
            {
                // The hub passes the icon as a stream to this callback, and the directory is
                // created inside the callback. Any exception, whether from the download or the
                // write, is logged and reported as false.
                _hubApi.DownloadImageIcon(image, stream =>
                {
                    LongFile.CreateDirectory(LongFile.GetDirectoryName(iconPath), true);

                    using (var writer = File.OpenWrite(iconPath))
                    {
                        stream.CopyTo(writer);
                    }
                }, _creds);

                return LongFile.FileExists(iconPath);
            }
            catch (Exception e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Text, "Couldn't get repo icon for {0}. Failed with {1}", image, e);
                return false;
            }
        }

        /// <summary>
        /// Decodes base64 icon data and converts it through IconFile.Convert into iconPath.
        /// Malformed base64 throws FormatException, which is caught, logged and turned into false.
        /// </summary>
        public static bool CreateIconFromData(string iconData, string iconPath)
        {
            try
            {
                using (var m = new System.IO.MemoryStream(Convert.FromBase64String(iconData)))
                {
                    LongFile.CreateDirectory(LongFile.GetDirectoryName(iconPath), true);
                    using (var writer = File.OpenWrite(iconPath))
                    {
                        IconFile.Convert(m, writer);
                    }
                }

                return LongFile.FileExists(iconPath);
            }
            catch (Exception e)
            {
                LogManager.Current.Trace(LogManager.TraceLevel.Text, "Couldn't save icon for {0}. Failed with {1}", iconPath, e);
                return false;
            }
        }

        public string CreateIcon(LineOutput output, ContainerMeta container)
        {
            // Only the container's first image is used, resolved with a local copy preferred. The
            // icon is always made per user and in online mode.
            Image image = container.Images(true).FirstOrDefault();
            if (image != null)
            {
                Return<ResolvedImage> imageResolveAfterPull = _resolver.Resolve(image, ImageFetchRule.LocalFirst);
                return CreateIcon(output, imageResolveAfterPull, container.InstallName, false, false);
            }

            // let's return our own default icon
            return Braretro.Cmd.Util.GetBraretroPathForPersist() + ",0";
        }

        public string CreateIcon(LineOutput output, ResolvedImage image, string iconName, bool allusers, bool offlineMode, AppConfig config = null)
        {
            // The fallback is GetBraretroPathForPersist followed by icon index 0, e.g. "<that
            // path>,0", returned whenever no icon file could be produced.
            string defaultValue = Braretro.Cmd.Util.GetBraretroPathForPersist() + ",0";
            string iconPath = _GetSharedIconPath(iconName, allusers);
            // An icon already at the shared path is reused as is and skips both sources.
            bool iconSuccess = LongFile.FileExists(iconPath);

            using (output.OutputMarquee())
            {
                // When running offline, we don't want to use a shared icon because then the icon can't easily be changed.
                // When running online, however, we want to share the icon so that old containers don't need to be reinstalled just to get icon updates.
                if (!iconSuccess && !offlineMode)
                {
                    // By default we prefer the shared icon
                    TraceSpan repoIcon = Tracer.Current.StartTrace("IconStorage.CreateIcon.RepoIcon", "Creating icon from repository");
                    // The repo download runs only online and only when no shared icon exists. The
                    // svm extraction below runs whenever the icon is still missing, offline
                    // included.
                    iconSuccess = CreateIconFromRepo(image.Source, iconPath);
                    repoIcon.End();
                }

                if (!iconSuccess)
                {
                    TraceSpan svmIcon = Tracer.Current.StartTrace("IconStorage.CreateIcon.SvmIcon", "Creating icon from svm");
                    // The local svm is found by the resolved image's hash.
                    string svmPath = SvmStorage.GetPath(image.Hash);
                    iconSuccess = CreateIconFromSvm(svmPath, iconPath);
                    svmIcon.End();
                }
            }

            return iconSuccess ? iconPath : defaultValue;
        }

        public bool DeleteIcon(string iconName, bool allusers)
        {
            // Uses the same name-to-path mapping as CreateIcon, so the same install name and
            // allusers value remove the icon it made.
            return Braretro.Common.Utility.LongFile.DeleteFile(_GetSharedIconPath(iconName, allusers), throwOnError: true);
        }

        static string _GetSharedIconPath(string name, bool allusers)
        {
            // Commas become underscores so the file name can't clash with the comma that separates
            // path and index in the default value. For example, "Foo, Bar" becomes "Foo_ Bar.ico"
            // under the all-users or per-user shortcuts directory.
            string iconName = name.Replace(",", "_");

            return Path.Combine(
                Paths.Current.ShortcutsDir(allusers),
                iconName + ".ico");
        }

        //
        // The icons provided below are private icons stored in each container.
        // We create icons only when we need them.
        //
        public string GetExistingIconPath(ContainerMeta container, string iconFileName, Func<ResourceIcon> createFunc, string defaultValue)
        {
            // The factory runs only when the file is missing, so an icon once written is served
            // from disk. A null icon returns defaultValue and writes nothing.
            string iconPath = GetIconPath(container, iconFileName);
            if (LongFile.FileExists(iconPath))
            {
                return iconPath;
            }

            ResourceIcon icon = createFunc();
            if (icon == null)
            {
                return defaultValue;
            }

            icon.CreateIcoFile(iconPath);
            return iconPath;
        }

        public string GetIconPath(ContainerMeta container, string iconFileName)
        {
            // Going through GetExistingIconsPath makes sure the icons folder exists before any
            // caller writes into it.
            return Path.Combine(GetExistingIconsPath(container), iconFileName);
        }

        string GetExistingIconsPath(ContainerMeta container)
        {
            string iconsPath = GetIconsPath(container);
            if (!LongFile.DirectoryExists(iconsPath))
            {
                LongFile.CreateDirectory(iconsPath);
            }

            return iconsPath;
        }

        string GetIconsPath(ContainerMeta container)
        {
            // Private icons sit in an icons folder inside the container's sandbox, keyed by
            // container id.
            return Path.Combine(Paths.Current.GetContainerSandboxPath(container.Id), "icons");
        }
    }
}
