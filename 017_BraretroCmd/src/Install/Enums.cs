using System;

namespace Braretro.Cmd.Install
{
    [Flags]
    public enum IntegrationFlags
    {
        NoIntegration = 0,
        AllIntegrations = -1,
        /// <summary>
        /// Every bit except Services and GenerateDefaultShortcuts, so services and auto-shortcuts
        /// need opting in.
        /// </summary>
        DefaultIntegrations = AllIntegrations & ~(Services | GenerateDefaultShortcuts),
        FileAssociations = (1 << 0),
        ShellExtensions = (1 << 1),
        Services = (1 << 2),
        /// <summary>
        /// Install desktop shortcuts for auto-shortcuts.
        /// </summary>
        DesktopShortcuts = (1 << 3),
        StartMenuShortcuts = (1 << 4),
        SendToShortcuts = (1 << 5),
        /// <summary>
        /// True to install shortcuts that have "AutoShortcut=True"
        /// </summary>
        GenerateDefaultShortcuts = (1 << 6),
        /// <summary>
        /// Combines all four shortcut flags, including GenerateDefaultShortcuts.
        /// </summary>
        AllShorcuts = DesktopShortcuts | StartMenuShortcuts | SendToShortcuts | GenerateDefaultShortcuts,
        Fonts = (1 << 7),
        UrlHandlers = (1 << 8)
    }

    /// <summary>
    /// Controls how much stuff is overwritten during the installation process.
    /// Can be thought of as "dirty" vs "clean". The "Existing" flag controls whether existing
    /// files get overwritten, though File In Use errors might still prevent it. The "Shortcuts" flag
    /// controls existing shortcuts. Some of these functions require "Existing" to be true too, since
    /// an existing shortcut would also result in an existing file.
    /// </summary>
    [Flags]
    public enum OverwriteFlags
    {
        /// <summary>
        /// Bit flags, so they can be combined; Fonts and Shortcuts may need Existing as well to
        /// have an effect.
        /// </summary>
        None =      0,
        Existing =  (1 << 0),
        Fonts    =  (1 << 1),
        Shortcuts = (1 << 2),
    }
}
