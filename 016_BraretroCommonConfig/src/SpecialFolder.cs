/*
 * Named folder locations, numbered in declaration order from Root as zero, covering per-user,
 * common, system and 32-bit folder variants.
 */
using Xenocode.Client.Attributes;

namespace Braretro.Common.Config
{
    [RenameSymbol(false)]
    public enum SpecialFolder
    {
        /// <summary>
        /// Values follow declaration order, so inserting a member anywhere but the end renumbers
        /// every later member.
        /// </summary>
        Root, Application, System, OS, ProgramFilesCommon, 
        ProgramFiles, AppDataLocal, AppData,
        Startup, Programs, StartMenu, Desktop, Templates, 
        Favorites, Documents, Music, Pictures, Profile, 
        AppDataCommon, StartupCommon, ProgramsCommon, StartMenuCommon,
        DesktopCommon, TemplatesCommon, FavoritesCommon, 
        DocumentsCommon, MusicCommon, PicturesCommon, ProfileCommon,
        SysDrive, VirtualDrive, SendTo, SendToCommon,
        SysWOW64, ProgramFilesCommonX86, ProgramFilesX86, Videos,
        AppDataLocalLow, Downloads
    }
}
