using Braretro.Common.Utility;

namespace PelvaZa.Config
{
    /// <summary>
    /// Headless build output types.
    /// </summary>
    public enum BuildType
    {
        /// <summary>An XLayer with runtimes and settings.</summary>
        XLayer = 0,
        /// <summary>A standalone self-extracting executable.</summary>
        Exe,
        /// <summary>A VMSetup packeg to which you can add XLayers.</summary>
        Msi,
    }

    /// <summary>
    /// Specifies the Host to VM and VM to Host clipboard data transfer direction.
    /// </summary>
    [Xenocode.Client.Attributes.RenameSymbol(false)]
    public enum ClipboardDirectionMode
    {
        /// <summary>Enable Host to VM and VM to Host clipboard data transfer.</summary>
        Bidirectional = 0,
        /// <summary>Allow only data transfer from Host to VM.</summary>
        InboundOnly,
        /// <summary>Allow only data transfer from VM to Host.</summary>
        OutboundOnly,
        /// <summary>Disable clipboard data transfer between Host and VM.</summary>
        Isolated
    }

    /// <summary>
    /// Specifies environment variable isolation mode.
    /// </summary>
    [Xenocode.Client.Attributes.RenameSymbol(false)]
    public enum EnvironmentVariableExIsolationMode
    {
        /// <summary>Inherit environment variables from host.</summary>
        Inherit = 0,
        /// <summary>Don't inherit environment variables from host.</summary>
        Full,
        /// <summary>Don't inherit environment variables from host, but read from host only. All write operations are performed in VM.</summary>
        WriteCopy
    }

    /// <summary>
    /// Specifies environment variable merge mode.
    /// </summary>
    [Xenocode.Client.Attributes.RenameSymbol(false)]
    public enum EnvironmentVariableExMergeMode
    {
        /// <summary>Discard existing variable.</summary>
        Replace = 0,
        /// <summary>Use existing variable.</summary>
        Host,
        /// <summary>Merge existing variable with new one. Place existing variable after new one.</summary>
        Prepend,
        /// <summary>Merge existing variable with new one. Place new variable after existing one.</summary>
        Append
    }

    /// <summary>
    /// Specifies the type of a Harvest action.
    /// </summary>
    [Xenocode.Client.Attributes.RenameSymbol(false, Inherit = true)]
    public enum HarvestActionType
    {
        /// <summary>
        /// The numeric values are implied by declaration order starting at zero, so inserting a
        /// member in the middle renumbers the ones after it.
        /// </summary>
        Add = 0,
        Delete,
        Change
    }

    /// <summary>
    /// Specifies the type of target for a Harvest action.
    /// </summary>
    [Xenocode.Client.Attributes.RenameSymbol(false, Inherit = true)]
    public enum HarvestPathType
    {
        Folder = 0,
        File,
        Key,
        Value,
        Layer
    }

    /// <summary>
    /// Each handler reads and writes one named section of the configuration XML and keeps its own
    /// changed flag apart from the configuration's.
    /// </summary>
    public interface IConfigHandler
    {
        string Name { get; }
        bool Changed { get; }
        /// <summary>
        /// Load is handed the reader on the section's start element and should leave it on the
        /// matching end element so the next section is read correctly.
        /// </summary>
        void Load(System.Xml.XmlTextReader reader);
        void Save(System.Xml.XmlTextWriter writer);
        /// <summary>
        /// Called after a save so the handler no longer reports unsaved changes.
        /// </summary>
        void ResetChanged();
    }

    public interface IEula
    {
        [Xenocode.Client.Attributes.RenameSymbol(false)]
        string Eula { get; }
        string Key { get; }
        [Xenocode.Client.Attributes.RenameSymbol(false)]
        string Publisher { get; }
    }

    public interface IHost : System.IDisposable
    {
        System.Collections.Generic.IEnumerable<string> GetDirectories(string dirPath);
        HostFileInfo GetDirectoryInfo(string dirPath);
        System.Collections.Generic.IEnumerable<string> GetFiles(string dirPath);
        HostFile CopyFileAndHash(string source, string target);
        System.Collections.Generic.IEnumerable<string> GetSubKeyNames(string keyPath);
        System.Collections.Generic.IEnumerable<HostValue> GetValues(string keyPath);
        HostValue GetValue(string keyPath, string valueName);
        string GetShortcutLinkTarget(string linkPath);
    }

    public interface IPopulator
    {
        /// <summary>
        /// Returns a success flag rather than throwing; paths in the exception set are left out of
        /// the copy.
        /// </summary>
        bool PopulateFromHost(VirtualNode node, string sDestinationPath, CaseInsensativeHashSet hshExceptionPaths, Progress progress, int iProgressDepth);
        string GetEnvironmentVariable(string sName);
        void StoreSnapshotSpecialDirectories(Configuration config);
    }

    /// <summary>
    /// Defines the permissions for the network socket ports.
    /// </summary>
    [Xenocode.Client.Attributes.RenameSymbol(false)]
    public enum NetworkDnsUdpMode
    {
        /// <summary>Ports are opened.</summary>
        Enabled = 0,
        /// <summary>Ports are silently closed.</summary>
        Disabled,
        /// <summary>Ports are blocked and the calling application receives appropriate error response.</summary>
        Blocked
    }

    /// <summary>
    /// Defines the possible proxy types.
    /// </summary>
    [Xenocode.Client.Attributes.RenameSymbol(false)]
    public enum NetworkProxyType
    {
        /// <summary>
        /// Values are implied by order, so any stored numeric value depends on keeping this order.
        /// </summary>
        Socks5 = 0,
        Socks4,
        Https,
        Http
    }

    /// <summary>
    /// Operating system CPU architecture.
    /// </summary>
    [Xenocode.Client.Attributes.RenameSymbol(false)]
    public enum OSArchitecture
    {
        /// <summary>x86 architecture (i.e. 32-bit).</summary>
        x86 = 0,
        /// <summary>x64 architecture (i.e. 64-bit).</summary>
        x64,
        /// <summary>Arm64 architecture.</summary>
        Arm64
    }

    /// <summary>
    /// Specific information about a package's contentws, used at build-time and load-time.
    /// </summary>
    public struct PackageFileInfo
    {
        /// <summary>The position in the transient package where the data can be found.</summary>
        public long StartOffset;
        /// <summary>The number of bytes of compressed data.</summary>
        public int CompressedSize;
        /// <summary>The number of bytes of uncompressed data.</summary>
        public int FullSize;
        /// <summary>The random seed, for pointer-level determinism in the compressor.</summary>
        public int RandomSeed;
    }

    /// <summary>
    /// Specifies the processor architecture of a package.
    /// </summary>
    [Xenocode.Client.Attributes.RenameSymbol(false)]
    public enum PackagePlatform
    {
        /// <summary>Targets x86 architecture.</summary>
        x86 = 0,
        /// <summary>Targets x64 architecture.</summary>
        x64 = 1,
        /// <summary>Any architecture is allowed.</summary>
        any = 2,
        /// <summary>Targets ARM64 architecture.</summary>
        arm64 = 3,
    }

    /// <summary>
    /// Specifies the type of a package.
    /// </summary>
    [Xenocode.Client.Attributes.RenameSymbol(false)]
    public enum PackageType
    {
        /// <summary>Package contains programs used for diagnostic purposes.</summary>
        Diagnostics = 0,
        /// <summary>Package contains .NET runtime.</summary>
        DotNetRuntime = 1,
        /// <summary>Package contains Java runtime.</summary>
        JavaRuntime = 2,
        /// <summary>Package contains DirectX.</summary>
        DirectX = 3,
        /// <summary>User-defined package.</summary>
        UserDefined = 4,
        /// <summary>Internal (hidden from user) package.</summary>
        Internal = 5,
        /// <summary>Prefab package (supplemental structure).</summary>
        Prefab = 6,
        /// <summary>Other packages with unspecified type.</summary>
        Other = 7
    }

    /// <summary>
    /// No explicit values are given, so Application is 0 and the others follow in order.
    /// </summary>
    [Xenocode.Client.Attributes.RenameSymbol(false)]
    public enum ProjectTypeEnum
    {
        Application,
        Component,
        Sandbox,
        BraretroApplication
    }

    /// <summary>
    /// These explicit values must stay fixed because they are the numbers a service failure action
    /// is stored as.
    /// </summary>
    public enum SC_ACTION_TYPE
    {
        None = 0,
        RestartService = 1,
        RebootComputer = 2,
        RunCommand = 3
    }

    /// <summary>
    /// Defines known Windows special folders, which provides consistency
    /// when invoking Braretro commands and dealing with clients.
    /// </summary>
    [Xenocode.Client.Attributes.RenameSymbol(false)]
    public enum SpecialFolder
    {
        /// <summary>Root folder.</summary>
        Root = 0,
        /// <summary>Folder containing virtualized application and data redirected by the application.</summary>
        Application,
        /// <summary>Directory containing the OS system files (for 64-bit OS, the 64-bit system files).</summary>
        System,
        /// <summary>Directory containing the OS installation.</summary>
        OS,
        /// <summary>Directory for files shared by all applications.</summary>
        ProgramFilesCommon,
        /// <summary>Directory that serves as the default installation directory for applications.</summary>
        ProgramFiles,
        /// <summary>Directory that serves as a common repository for application-specific local data.</summary>
        AppDataLocal,
        /// <summary>Directory that serves as a common repository for application-specific roaming data.</summary>
        AppData,
        /// <summary>Directory corresponding to the user’s Startup program group.</summary>
        Startup,
        /// <summary>Directory that contains the user’s program groups (as folder objects).</summary>
        Programs,
        /// <summary>Directory associated with the Start menu.</summary>
        StartMenu,
        /// <summary>Directory used to physically store file objects on the desktop.</summary>
        Desktop,
        /// <summary>Directory that serves as a common repository for document templates.</summary>
        Templates,
        /// <summary>Directory that serves as a common repository for the user's favorite items.</summary>
        Favorites,
        /// <summary>Directory that serves as a common repository for user documents.</summary>
        Documents,
        /// <summary>Directory that serves as a common repository for user music.</summary>
        Music,
        /// <summary>Directory that serves as a common repository for user pictures.</summary>
        Pictures,
        /// <summary>Directory that serves as a common repository for the user's profile.</summary>
        Profile,
        /// <summary>Directory that serves as a common repository for application-specific data that is used by all users.</summary>
        AppDataCommon,
        /// <summary>Directory corresponding to the Startup program group for all users.</summary>
        StartupCommon,
        /// <summary>Directory that contains the program groups for all users.</summary>
        ProgramsCommon,
        /// <summary>Not supported.</summary>
        StartMenuCommon,
        /// <summary>Directory used to physically store file objects on the desktop for all users.</summary>
        DesktopCommon,
        /// <summary>Directory that serves as a common repository for document templates for all users.</summary>
        TemplatesCommon,
        /// <summary>Directory that serves as a common repository for favorite items common to all users.</summary>
        FavoritesCommon,
        /// <summary>Directory that serves as a common repository for documents for all users.</summary>
        DocumentsCommon,
        /// <summary>Directory that serves as a common repository for music files common to all users.</summary>
        MusicCommon,
        /// <summary>Directory that serves as a common repository for image files common to all users.</summary>
        PicturesCommon,
        /// <summary>The directory for the public profile.</summary>
        ProfileCommon,
        /// <summary>Not supported.</summary>
        SysDrive,
        /// <summary>Not supported.</summary>
        VirtualDrive,
        /// <summary>SendTo folder</summary>
        SendTo,
        /// <summary>Common SendTo folder</summary>
        SendToCommon,
        /// <summary>x86 System folder in x64 system</summary>
        SysWOW64,
        /// <summary>Not supported</summary>
        ProgramFilesCommonX86,
        /// <summary>x86 Program Files in x64 systems, Program Files in x86 systems</summary>
        ProgramFilesX86,
        /// <summary>Not supported</summary>
        Videos,
        /// <summary>AppDataLocalLow folder</summary>
        AppDataLocalLow,
        /// <summary>%USERPROFILE%\Downloads</summary>
        Downloads,
    }

    /// <summary>
    /// Defines common registry roots, potentially to be used by plugins.
    /// </summary>
    [Xenocode.Client.Attributes.RenameSymbol(false)]
    public enum SpecialRegRoots
    {
        /// <summary>Root.</summary>
        Root = 0,
        /// <summary>Root of classes.</summary>
        ClassesRoot,
        /// <summary>Settings for currently logged-in user.</summary>
        CurrentUser,
        /// <summary>Settings for local machine.</summary>
        LocalMachine,
        /// <summary>Settings for all users.</summary>
        Users
    }

    /// <summary>
    /// Defines possible Subsystem settings.
    /// </summary>
    [Xenocode.Client.Attributes.RenameSymbol(false)]
    public enum Subsystem
    {
        /// <summary>Specifies a graphical user interface application, which manages its own windows.</summary>
        GUI = 1,
        /// <summary>Specifies a console application which operates in the console and manages its own windows.</summary>
        Console = 2,
        /// <summary>Inherits subsystem from host VM environment.</summary>
        Inherit = 3
    }

    /// <summary>
    /// Defines possible TargetArchitecture settings.
    /// </summary>
    [Xenocode.Client.Attributes.RenameSymbol(false)]
    public enum TargetArchitecture
    {
        /// <summary>
        /// AnyCpu is 2 here, while in PackagePlatform the "any" architecture is also 2 but Arm64 is
        /// 3; mapping between the two enums relies on these matching numbers.
        /// </summary>
        x86 = 0,
        x64,
        AnyCpu,
        Arm64,
    }

    /// <summary>
    /// Defines possible TargetPlatformEnum settings.
    /// </summary>
    [Xenocode.Client.Attributes.RenameSymbol(false)]
    public enum TargetPlatformEnum
    {
        /// <summary>
        /// Windows is the zero value, so it is what an unset field of this type holds.
        /// </summary>
        Windows = 0,
        macOS
    }

    [Xenocode.Client.Attributes.RenameSymbol(false, Inherit = true)]
    public interface IPlugin
    {
        /// <summary>
        /// Runs during a build and may change the configuration in place before output is produced.
        /// </summary>
        void PermuteConfigInBuild(Configuration config);
    }

#if RETIRED_EXE_OPTIONS // repeat of 016's BraretroExeOutputOptions, the copy Output and its callers use
    /// <summary>
    /// Isolation options applied to the Braretro-exe output.
    /// </summary>
    [System.Obsolete("The Braretro-exe output options are retired. Use Output.IsolationLevel and VirtualNodeIsolation.")]
    public static class BraretroExeOutputOptions
    {
        /// <summary>Specifies isolation level for the output root VM.</summary>
        [Xenocode.Client.Attributes.RenameSymbol(false)]
        public enum IsolationLevel
        {
            /// <summary>Isolate all application files, registry keys and folders from the host.</summary>
            Full = 0,
            /// <summary>Don't modify the host system.</summary>
            WriteCopy,
            /// <summary>Merge application changes with host system.</summary>
            Merge
        }

        /// <summary>Specifies additional isolation options.</summary>
        [Xenocode.Client.Attributes.RenameSymbol(false)]
        [System.Flags]
        public enum IsolationOption
        {
            /// <summary>Application only.</summary>
            None = 0,
            /// <summary>Combined result of USER and APP.</summary>
            MergeUser = 1
        }
    }

#endif

    /// <summary>
    /// Set of isolation settings for the Virtual Node level.
    /// </summary>
    [Xenocode.Client.Attributes.RenameSymbol(false)]
    public enum VirtualNodeIsolation
    {
        /// <summary>Merge application changes with host system.</summary>
        Merge = 0,
        /// <summary>Don't modify the host system.</summary>
        WriteCopy,
        /// <summary>Isolate all application files, registry keys and folders from the host.</summary>
        Full,
        /// <summary>Hide file/folder/key/value from application.</summary>
        Hide,
        /// <summary>Value is not explicitly set (internal).</summary>
        Defaulted,
        /// <summary>Save or restore changes in the snapshot session.</summary>
        Snapshot
    }
}
