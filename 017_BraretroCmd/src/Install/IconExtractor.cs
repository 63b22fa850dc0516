/*
 * Finds an icon for an image's startup command by trying three sources in turn. The first is the
 * shortcut icon recorded for that command in the image configuration. The second is the icon file
 * read from the image's layered file system, and the last is the same path on the host.
 * ExtractImageIcon drives the chain, and each helper returns null to hand control to the next one.
 */
namespace Braretro.Cmd.Install
{
    using Braretro.Cmd.Images.Resolver;
    using PelvaZa.Core.Images.Icon;
    using PelvaZa.Config;
    using Braretro.Common.Logging;

    using System;
    using System.Linq;

    public class IconExtractor
    {
        private readonly ImageResolver _imageResolver;

        public IconExtractor(ImageResolver imageResolver)
        {
            _imageResolver = imageResolver;
        }

        public ResourceIcon ExtractImageIcon(Startup startup, string imgPath)
        {
            // The command is passed both as the command to match and as the icon file to read, so
            // the file-system fallback reads icons from the command's own file.
            ResourceIcon icon = _ExtractIconFromImage(imgPath, startup.Command, startup.Command);
            if (icon == null)
            {
                return _ExtractIconFromNative(startup.Command);
            }

            return icon;
        }

        ResourceIcon _ExtractIconFromImage(string imagePath, string command, string iconFile)
        {
            // A configuration that can't be loaded gives null here instead of an exception, which
            // sends the caller on to the host lookup.
            Configuration config = ConfigurationLoader.GetFullNoThrow(imagePath);
            if (config == null)
            {
                return null;
            }

            ResourceIcon result = _ExtractIconFromStartupFiles(config.StartupFiles, PathReplacer.ReplacePath(command));
            if (result != null)
            {
                return result;
            }

            return _ExtractIconFromImageFileSystem(PathReplacer.ReplacePath(iconFile), config);
        }

        ResourceIcon _ExtractIconFromStartupFiles(StartupFileCollection startupFiles, string command)
        {
            foreach (StartupFile file in startupFiles)
            {
                // The comparison ignores case under the current culture. Only the first shortcut
                // of a matching file is checked, and a match without an icon keeps the loop going.
                if (StringComparer.CurrentCultureIgnoreCase.Compare(file.FullPath, command) == 0)
                {
                    PelvaZa.Config.Shortcut shortcut = file.Shortcuts.FirstOrDefault();
                    if (shortcut != null && shortcut.ResourceIcon != null)
                    {
                        return shortcut.ResourceIcon;
                    }
                }
            }

            return null;
        }

        ResourceIcon _ExtractIconFromImageFileSystem(string iconFile, Configuration config)
        {
            foreach (Layer layer in config.Layers)
            {
                // Layers are searched in configuration order. The first layer holding the file
                // decides the result, even if no icon can be read from it.
                VirtualFileNode file = layer.Filesystem.GetFile(iconFile);

                if (file != null)
                {
                    return ResourceIcon.ExtractAllIcons(file.CreateStream(), String.Empty).FirstOrDefault();
                }
            }

            return null;
        }

        ResourceIcon _ExtractIconFromNative(string iconFile)
        {
            // RevertPath turns the image path back into a host path, and the case-sensitive
            // Replace swaps sysnative for system32 before icons are read. Only the first icon
            // found is returned, or null when there is none.
            return ResourceIcon.ExtractAllIcons(
                PathReplacer.RevertPath(iconFile).Replace("sysnative", "system32")).FirstOrDefault();
        }
    }
}
