/*
 * Holds a packaging project in memory as a set of named sections (config handlers) plus a few
 * top-level values: ids, output location and file, project type and files folder. Construction
 * calls Reset, which builds new section objects, applies defaults and registers each section in an
 * ordered list and a name-keyed table. Save writes the sections in list order as XML elements.
 * ReadXml hands each top-level element to the handler registered under its name and reads the
 * remaining values itself. Export turns a configuration loaded from a binary into a project on
 * disk by copying its virtual files into a new files folder, while GetFlags and ApplyFlags convert
 * VM settings to and from two bitfields.
 */
namespace PelvaZa.Config
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using System.Xml;
    using Xenocode.Client.Attributes;
    using Braretro.Common.Utility;
    using PelvaZa.Core.Images.Icon;
    using PelvaZa.Core.Images.PE;
    using PelvaZa.Core.Images.Version;

    /// <summary>
    /// Disposable because it may hold an open stream of the binary it was loaded from, and because
    /// its layer collection is disposed with it; dispose it when done with the configuration.
    /// </summary>
    [RenameSymbol(false, Inherit = true)]
    public class Configuration : IDisposable
    {
        #region Private Variables

        /// <summary>
        /// Counts ReadXml calls now in progress. FilesystemNamesExact is true while this is above
        /// zero, and ReadXml decrements it exactly once on both the success and the failure path,
        /// so it returns to its earlier value.
        /// </summary>
        private int _xmlReadDepth = 0;
        /// <summary>
        /// Not touched by Reset, so a type chosen before Reset survives it; only the Type setter
        /// changes it.
        /// </summary>
        private PackageType _type = PackageType.UserDefined;
        /// <summary>
        /// Exposed as the live list, not a copy, and not cleared by Reset.
        /// </summary>
        private List<string> _fontCandidates = new List<string>();
        /// <summary>
        /// Shared by every instance. Each Configuration that is reset afterwards creates one
        /// instance of every type listed here, so a type must be added before the configurations
        /// that should carry it are built or reset.
        /// </summary>
        private static readonly List<Type> s_listConfigHandlers = new List<Type>();

        /// <summary>
        /// Written together into the root element as the "version" attribute, giving "10.18".
        /// </summary>
        public const int MajorVersion = 10;
        public const int MinorVersion = 18;
        public const string XLayerSearchPatternAllXLayers = "@APPDIR@\\*.svm";
        public const string DefaultSandboxPathValue = "@APPDATALOCAL@\\{0}\\Sandbox\\@TITLE@\\@VERSION@";
        /// <summary>
        /// Lies inside the 0 to 4 range that the ControlFlowLevel setter clamps to.
        /// </summary>
        public const int DefaultControlFlow = 2;

        /// <summary>
        /// These names are both written by _WriteXml and matched by the switch in ReadXml, so
        /// renaming one leaves existing project files with elements that are no longer recognised.
        /// Each element keeps its value in the ValueAttribute attribute.
        /// </summary>
        private const string ConfigIdName = "Id";
        private const string RecipeIdName = "RecipeId";
        private const string ValueAttribute = "value";
        private const string OutputLocationName = "OutputLocation";
        private const string OutputFileName = "OutputFile";
        private const string ProjectTypeName = "ProjectType";
        private const string FilesLocationName = "FilesLocation";
        /// <summary>
        /// Joined to the project directory to form the default files root, and searched for inside
        /// source paths by GetFilesPathForLayer to tell a layer's own files from imported ones.
        /// </summary>
        private const string FilesFolderName = "Files";

        /// <summary>
        /// Non-null only for a configuration read from a binary; its presence is what
        /// LoadedFromBinary reports, and _CloseBackingStream clears it.
        /// </summary>
        private Stream _stmBackingStream;
        private long _lBackingStreamOffset;
        private string _defaultApplicationManifest;
        private string _sFilename;
        /// <summary>
        /// Filled lazily from Filename on the first BasePath read; after that it is kept even if
        /// Filename changes, unless BasePath is set again.
        /// </summary>
        private string _sBasePath;
        /// <summary>
        /// Absolute folder that holds the project's files on disk; empty when it could not be
        /// resolved while reading.
        /// </summary>
        private string _filesRootPath;
        /// <summary>
        /// Only this configuration's own flag; Changed also asks every registered handler.
        /// </summary>
        private bool _fChanged;
        private bool _fSuspendChanged;
        /// <summary>
        /// A new GUID is created on each ResetDefaults, so every fresh configuration gets its own
        /// id until one is read from XML.
        /// </summary>
        private Guid _guidConfigId;
        private Guid _guidRecipeId;
        private Guid _guidBuildId;
        private int _iControlFlowLevel;
        private ResourceIcon _iconResource;
        private CustomMetadataCollection _metadata;
        private StandardMetadata _standardMetadata;
        private string _sOutputLocation;
        private string _sOutputFile;
        private ProjectTypeEnum _eProjectType;
        private string _sDigest;
        private TimebombConfig _timebomb;
        private Output _output;
        private VirtualizationSettings _vm;
        private StartupShims _startupShims;
        private ShutdownShims _shutdownShims;
        private Scripts _scripts;
        private ActiveDirectory _activeDirectory;
        private XLayers _xlayers;
        private NamedObjectIsolation _namedObjIso;
        private DnsEntries _dns;
        private Device _device;
        private EnvironmentStats _environmentStats;
        private WorkingDirectory _workingDir;
        private StartupFileCollection _startupFiles;
        private Layers _layers;
        private HarvestSettings _harvestSettings;
        private Packages _packages;
        private SplashImage _splash;
        private MsiConfig _msi;
        private Network _network;
        private Clipboard _clipboard;
        private Config.Certificate _cert;
        private Dependencies _dependencies;
        private EnvironmentVariableExGlobalSettings _environmentVariableExGlobalSettings;
        private Config.DisabledVmSettings _disabledVmSettings;
        private bool _fSuppressMarkerAttribute;
        /// <summary>
        /// The list and the table are kept in step by RegisterConfigHandler: the list fixes the
        /// element order written by _WriteXml, the table lets ReadXml find a handler by element
        /// name.
        /// </summary>
        private List<IConfigHandler> _alConfigHandlers;
        private Hashtable _hashConfigHandlers;

        #endregion

        public static int FileSourceStreamFactoryVersion => 1;
        /// <summary>
        /// When set, Load opens the project through this factory instead of the file system; a null
        /// result makes Load throw InvalidOperationException.
        /// </summary>
        public Func<string, Stream> FileSourceStreamFactory { get; set; }

        public static int ProjectXmlReadVersion => 1;

        #region Filesystem name comparison modes

        /// <summary>
        /// Are filenames compared exactly?  This is true while a project is being read
        /// and whenever the target platform is macOS.
        /// </summary>
        internal bool FilesystemNamesExact => _xmlReadDepth > 0 || VirtualMachine.TargetPlatform == TargetPlatformEnum.macOS;

        /// <summary>
        /// Walks the file system of every layer once the xml read depth returns to 0.
        /// </summary>
        private void _ApplyFilesystemNameComparison()
        {
            foreach (var folderNode in Layers.GetAllLayers().SelectMany(layer => layer.Filesystem.All()))
            {
            }
        }

        #endregion

        #region Icon Attributes

        public static int IconAttributesVersion => 2;

        #endregion

        #region Custom Metadata Build Settings

        /// <summary>
        /// These three read build information out of the custom metadata by property name and yield
        /// null when no entry with that name exists.
        /// </summary>
        public string VmVersion => _ReadCustomMetadataBuildProperty(VmVersionName);
        public string Packager => _ReadCustomMetadataBuildProperty(PackagerName);
        public string PackagerVersion => _ReadCustomMetadataBuildProperty(PackagerVersionName);

        private string _ReadCustomMetadataBuildProperty(string property)
        {
            // SingleOrDefault throws when two entries share the property name, so duplicates make
            // these properties fail rather than pick one.
            var field = CustomMetadata.Where(x => x.Property == property).SingleOrDefault();
            if (field != null) return field.Value;

            return null;
        }
        public const string VmVersionName = "VmVersion";
        public const string PackagerName = "Packager";
        public const string PackagerVersionName = "PackagerVersion";

        #endregion

        #region Registration Methods

        /// <summary>
        /// Accepts only types whose interface list includes IConfigHandler, otherwise throws.
        /// Instances are later made with Activator.CreateInstance(type), so the type needs a public
        /// parameterless constructor. Adding the same type twice is kept as two entries;
        /// RegisterConfigHandler then replaces by name, so only the last instance stays registered.
        /// </summary>
        public static void AddConfigHandler(Type configType)
        {
            bool fIsHandler = false; foreach (var item in configType.GetInterfaces())
                if (item.Equals(typeof(IConfigHandler))) { fIsHandler = true; break; }
            if (!fIsHandler) throw new Exception("IConfigHandler not implemented in specified type: " + configType.Name);
            s_listConfigHandlers.Add(configType);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Assigning a stream here makes LoadedFromBinary true and hands ownership to this
        /// configuration, which closes it in Dispose or at the end of Export.
        /// </summary>
        internal Stream BackingStream { get => _stmBackingStream; set => _stmBackingStream = value; }
        internal long BackingStreamOffset { get => _lBackingStreamOffset; set => _lBackingStreamOffset = value; }

        public bool LoadedFromBinary => _stmBackingStream != null;

        /// <summary>
        /// Looks for the executable whose resources this configuration inherits: first the startup
        /// collection's inherit node, opened through its own stream, then the default startup file
        /// if it exists on disk. Returns null when neither yields a source. The caller owns the
        /// returned object and must dispose it to close the stream.
        /// </summary>
        public InheritNodeInfo GetInheritNodeInfo()
        {
            var inheritNode = StartupFiles.GetInheritNode();
            if (inheritNode != null) return new InheritNodeInfo(inheritNode.SourcePath, inheritNode.CreateStream());

            // For engines, we can fall back to the default file start path
            var defaultFile = StartupFiles.GetDefaultFile();
            if (defaultFile != null)
            {
                // The default file's full path is run through RevertPath before the disk check,
                // and only a path that exists on disk is opened, read-only.
                var path = PathReplacer.RevertPath(defaultFile.FullPath, false);
                if (File.Exists(path)) return new InheritNodeInfo(path, new FileStream(path, FileMode.Open, FileAccess.Read));
            }

            return null;
        }

        /// <summary>
        /// Pairs a source path with an open stream. Dispose closes the stream, which is why
        /// GetResourceIcon and CreateVersionResource wrap it in using.
        /// </summary>
        public class InheritNodeInfo : IDisposable
        {
            public string SourcePath { get; private set; }
            public Stream Stream { get; private set; }
            public InheritNodeInfo(string sourcePath, Stream stream)
            {
                SourcePath = sourcePath;
                Stream = stream;
            }
            public void Dispose()
            {
                Stream.Dispose();
            }
        }

        /// <summary>
        /// The type, various defaults and behaviors are derived from this
        /// </summary>
        public PackageType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        public string DefaultApplicationManifest
        {
            get { return _defaultApplicationManifest; }
            set { _defaultApplicationManifest = value; }
        }

        /// <summary>
        /// Disposes the layer collection first, then closes and releases the backing stream, if
        /// any.
        /// </summary>
        public void Dispose()
        {
            Layers.Dispose();
            _CloseBackingStream();
        }

        /// <summary>
        /// An absolute path to this project
        /// </summary>
        public string Filename
        {
            get { return _sFilename; }
            set { _sFilename = value; }
        }

        /// <summary>
        /// The absolute path to the directory this config is relative to.  If Filename is not
        /// null, this defaults to Path.GetDirectoryName(Filename).
        /// 
        /// NOTE:  This value is set when reading the (relative) OutputLocation from
        /// the disk and while reading the project, the absolute output path
        /// cannot be determined as the BasePath is not yet loaded.  
        /// 
        /// Calculate the absolute OutputLocation after reading all project fields.
        /// </summary>
        /// 
        public string BasePath
        {
            get
            {
                // Cached on first read: with Filename C:\proj\app.xappl this gives C:\proj. With
                // no Filename the result stays null and is computed again on the next read.
                if (_sBasePath == null) _sBasePath = LongFile.GetDirectoryName(Filename);
                return _sBasePath;
            }
            set
            {
                _sBasePath = value;
            }
        }

        /// <summary>
        /// When no root is set but a Filename is, the root is derived and stored on first read; for
        /// Filename C:\proj\app.xappl it becomes C:\proj\Files. Without a Filename it stays null or
        /// empty.
        /// </summary>
        public string FilesRootPath
        {
            get
            {
                if (string.IsNullOrEmpty(_filesRootPath) && !string.IsNullOrEmpty(Filename))
                {
                    SetConfigurationRootDirPath(LongFile.GetDirectoryName(Filename));
                }

                return _filesRootPath;
            }
        }

        /// <summary>
        /// Only records the path; no folder is created or checked, and a later FilesRootPath read
        /// returns this value as is.
        /// </summary>
        public void SetConfigurationRootDirPath(string configRootDir)
        {
            // At this stage we don't create the folder, we just set the path internally.
            _filesRootPath = Path.Combine(configRootDir, FilesFolderName);
        }

        /// <summary>
        /// Gives the folder that holds a layer's files. Throws when no root can be found. If the
        /// layer's first file has a source path that does not contain "Files\&lt;layer&gt;"
        /// (compared case-insensitively), the shared root itself is returned; otherwise the result
        /// is the root plus the layer name. For layer "Default" under root C:\proj\Files this gives
        /// C:\proj\Files\Default.
        /// </summary>
        public string GetFilesPathForLayer(string layerName)
        {
            if (string.IsNullOrEmpty(FilesRootPath))
            {
                throw new InvalidOperationException("Configuration must have a filename");
            }

            // We allow imported xlayers to come from wherever they're needed
            var xlayer = Layers[layerName];
            if (xlayer != null)
            {
                // Only the first file is examined; a layer with no files, or whose first file has
                // no source path, always takes the per-layer folder.
                var file = xlayer.Filesystem.Files().FirstOrDefault();
                if (file != null
                    && !string.IsNullOrEmpty(file.SourcePath)
                    && file.SourcePath.IndexOf(Path.Combine(FilesFolderName, layerName), StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return FilesRootPath;
                }
            }

            // A layer name with invalid characters gets a new GUID suffix on every call, so two
            // calls for such a layer return different folders.
            var sAdjustedLayerName = SanitizeLayerNameForPath(layerName);  // make sure this doesn't contain any invalid chars for a path
            return Path.Combine(FilesRootPath, sAdjustedLayerName);
        }

        public bool Changed
        {
            get
            {
                // True when this configuration's own flag is set or when any registered handler
                // reports a change; the handler list must exist, so Reset has to have run.
                if (_fChanged) return true;
                foreach (IConfigHandler handler in ConfigHandlers) if (handler.Changed) return true;
                return false;
            }
        }

        /// <summary>
        /// While true, _MarkChanged leaves the flag alone, so setter calls made in this window do
        /// not count as changes to this configuration.
        /// </summary>
        public bool SuspendChanged
        {
            get
            {
                return _fSuspendChanged;
            }
            set
            {
                _fSuspendChanged = value;
            }
        }

        public Guid ConfigId
        {
            get { return _guidConfigId; }
            set { _guidConfigId = value; }
        }

        public Guid RecipeId
        {
            get { return _guidRecipeId; }
            set { _guidRecipeId = value; }
        }

        public Guid BuildId
        {
            get { return _guidBuildId; }
            set { _guidBuildId = value; }
        }

        public int ControlFlowLevel
        {
            get { return _iControlFlowLevel; }
            set
            {
                // The change check compares the raw value before clamping, so setting 9 when the
                // stored level is already 4 still marks a change even though the value stays 4.
                if (_iControlFlowLevel != value) _MarkChanged();
                // Clamped into 0 to 4: -1 is stored as 0 and 7 as 4.
                _iControlFlowLevel = Math.Min(4, Math.Max(value, 0));
            }
        }

        public ResourceIcon IconResource
        {
            get { return _iconResource; }
            set { _iconResource = value; }
        }

        public CustomMetadataCollection CustomMetadata => _metadata;

        public StandardMetadata StandardMetadata => _standardMetadata;

        /// <summary>
        /// Kept as an absolute path or empty; a relative value throws ArgumentException. _WriteXml
        /// stores it relative to the project file and ReadXml turns it back into an absolute path
        /// with GetAbsolutePathIf.
        /// </summary>
        public string OutputLocation
        {
            get { return _sOutputLocation; }
            set
            {
                if (!string.IsNullOrEmpty(value) && !Path.IsPathRooted(value))
                    throw new ArgumentException("Must specify absolute path.");

                if (_sOutputLocation != value) _MarkChanged();
                _sOutputLocation = value;
            }
        }

        /// <summary>
        /// The file name part of the output.  This field really isn't a file, since it doesn't
        /// have a directory name, but more of a package (or family) name.  Think of this as the
        /// output location for svm filename.
        /// </summary>
        public string OutputFile
        {
            get { return _sOutputFile; }
            set
            {
                if (_sOutputFile != value) _MarkChanged();
                _sOutputFile = value;
            }
        }

        /// <summary>
        /// Joins OutputLocation and OutputFile into a full path to the desired output.
        /// </summary>
        public string CalculatedOutputFilePath
        {
            get
            {
                // Empty unless both parts are set; for example C:\out with "app" gives C:\out\app.
                // No extension is added here.
                return !String.IsNullOrEmpty(OutputLocation) && !String.IsNullOrEmpty(OutputFile)
                    ? Path.Combine(OutputLocation, OutputFile)
                    : String.Empty;
            }
        }

        /// <summary>
        /// Follows IsExecutableProjectType: both application project types give "exe", every other
        /// type gives "svm".
        /// </summary>
        public string PreferredExtension => IsExecutableProjectType ? "exe" : "svm";

        /// <summary>
        /// The type of project, which determines what the output file should be
        /// </summary>
        public ProjectTypeEnum ProjectType
        {
            get { return _eProjectType; }
            set
            {
                if (_eProjectType != value) _MarkChanged();
                _eProjectType = value;
            }
        }

        public bool IsExecutableProjectType => ProjectType == ProjectTypeEnum.Application
                                               || ProjectType == ProjectTypeEnum.BraretroApplication;

        /// <summary>
        /// Reset to an empty string by ResetConstruct.
        /// </summary>
        public string Digest
        {
            get { return _sDigest; }
            set { _sDigest = value; }
        }

        /// <summary>
        /// Each section property returns the object made in ResetConstruct; Reset replaces them
        /// all, so a reference taken before a Reset points at an object that is no longer
        /// registered or saved.
        /// </summary>
        public TimebombConfig Timebomb => _timebomb;

        public Output Output => _output;

        public VirtualizationSettings VirtualMachine => _vm;

        public StartupShims StartupShims => _startupShims;

        public ShutdownShims ShutdownShims => _shutdownShims;

        public Scripts Scripts => _scripts;

        public ActiveDirectory ActiveDirectory => _activeDirectory;

        public XLayers XLayers => _xlayers;

        /// <summary>
        /// Named object isolation feature
        /// </summary>
        public NamedObjectIsolation NamedObjectIsolation => _namedObjIso;

        public DnsEntries Dns => _dns;

        public Device Device => _device;

        public EnvironmentStats EnvironmentStats => _environmentStats;

        public WorkingDirectory WorkingDirectory => _workingDir;

        public StartupFileCollection StartupFiles => _startupFiles;

        public Layers Layers => _layers;

        public HarvestSettings HarvestSettings => _harvestSettings;

        public Packages Packages => _packages;

        public SplashImage Splash => _splash;

        /// <summary>
        /// Not created by Reset and not registered as a handler, so it is neither saved nor read by
        /// this class's XML methods.
        /// </summary>
        public License License { get; internal set; }

        public MsiConfig Msi => _msi;

        /// <summary>
        /// A network virtualization config
        /// </summary>
        public Network Network => _network;

        public Clipboard Clipboard => _clipboard;

        public Config.Certificate Certificate => _cert;

        public Dependencies Dependencies => _dependencies;
        /// <summary>
        /// Created in ResetConstruct and again in ResetDefaults; the second instance is the one
        /// RegisterConfigHandlers registers.
        /// </summary>
        public Requirements Requirements { get; private set; }
        public EnvironmentVariableExGlobalSettings EnvironmentVariableExGlobalSettings => _environmentVariableExGlobalSettings;
        public Config.DisabledVmSettings DisabledVmSettings => _disabledVmSettings;

        #endregion

        #region Loading & Saving

        /// <summary>
        /// Unlike the other change-tracking setters, this one assigns only when the value differs,
        /// and marks the change before storing it.
        /// </summary>
        public bool SuppressMarkerAttribute
        {
            get { return _fSuppressMarkerAttribute; }
            set
            {
                if (value != _fSuppressMarkerAttribute)
                {
                    _MarkChanged();
                    _fSuppressMarkerAttribute = value;
                }
            }
        }

        /// <summary>
        /// Output the stub appropriate to the designated output architecture.  This value is determined
        /// by properties of the VirtualizationSettings
        /// </summary>
        public TargetArchitecture OutputStubArchitecture
        {
            // Decides which stub to emit in a fixed order. An Arm64 target always gives Arm64, and
            // DLL injection then forces x64. For an x64 target with no default startup file the
            // target is returned; with one, its PE machine type decides. A missing file, a read
            // failure or any other machine type falls through to x86, as do the x86 and AnyCpu
            // targets.
            get
            {
                if (VirtualMachine.TargetArchitecture == TargetArchitecture.Arm64) return TargetArchitecture.Arm64;

                if (VirtualMachine.UseDllInjection)
                    return TargetArchitecture.x64;

                if (VirtualMachine.TargetArchitecture == TargetArchitecture.x64)
                {
                    // Try and determine if the appliance is natively x64, as opposed to virtualizing x64 on 32-bit
                    var defaultFile = StartupFiles.GetDefaultFile();
                    if (defaultFile != null)
                    {
                        if (File.Exists(defaultFile.SourcePath))
                        {
                            try
                            {
                                using (var stm = new FileStream(defaultFile.SourcePath, FileMode.Open, FileAccess.Read))
                                {
                                    // The PE header is read with exceptions turned off and
                                    // metadata parsing skipped; only the machine type is used.
                                    var actualArchitecture = new PE(stm, isFileNameOfCurrentModule: false, defaultFile.SourcePath, skipMetadataParsing: true, parseLinkerData: true, throwExceptions: false).MachineType;
                                    switch (actualArchitecture)
                                    {
                                        case PE.MachineTypeValue.x64:
                                            return TargetArchitecture.x64;
                                        case PE.MachineTypeValue.x86:
                                            return TargetArchitecture.x86;
                                        case PE.MachineTypeValue.ARM64:
                                            return TargetArchitecture.Arm64;
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                    else
                    {
                        return VirtualMachine.TargetArchitecture;
                    }
                }

                return TargetArchitecture.x86;
            }
        }

        /// <summary>
        /// Not cleared by Reset, so entries added before a Reset remain.
        /// </summary>
        public List<string> FontCandidates => _fontCandidates;

        #endregion

        #region Protected Properties

        private List<IConfigHandler> ConfigHandlers => _alConfigHandlers;

        #endregion

        #region Public Methods

        /// <summary>
        /// Looks a section up by the element name it saves under; yields null for a name that is
        /// not registered.
        /// </summary>
        public IConfigHandler GetNamedConfigHandler(string sName)
        {
            if (_hashConfigHandlers.ContainsKey(sName)) return _hashConfigHandlers[sName] as IConfigHandler;
            return null;
        }

        /// <summary>
        /// Hands the current layer collection to the caller and installs a new empty one under the
        /// same handler name. Registration removes the old collection from the list, so it is no
        /// longer saved, and appends the new one, so the layers element now comes last when saving.
        /// </summary>
        public Layers ExtractLayers()
        {
            Layers layerCollection = _layers;
            _layers = new Layers(this);
            RegisterConfigHandler(_layers);
            return layerCollection;
        }

        /// <summary>
        /// The order matters: sections are built, then the defaults are applied through setters
        /// that call _MarkChanged, then the flags are cleared so a fresh configuration reports no
        /// change, and only then are the handler list and table rebuilt and filled.
        /// </summary>
        public void Reset()
        {
            ResetConstruct();
            ResetDefaults();

            _fChanged = false;
            _fSuspendChanged = false;
            _alConfigHandlers = new List<IConfigHandler>();
            _hashConfigHandlers = new Hashtable();

            RegisterConfigHandlers();
        }

        #endregion

        #region Construction

        /// <summary>
        /// Builds a new object for every section. Derived classes may override it to add or swap
        /// sections, which must happen before RegisterConfigHandlers registers them.
        /// </summary>
        protected virtual void ResetConstruct()
        {
            _sDigest = string.Empty;
            _timebomb = new TimebombConfig();
            _output = new Output(this);
            _vm = new VirtualizationSettings(this);
            // Clears the change state of the new VM settings object right after it is created.
            _vm.ResetChanged();
            _startupShims = new StartupShims(this);
            _shutdownShims = new ShutdownShims(this);
            _scripts = new Scripts(this);
            _activeDirectory = new ActiveDirectory(this);
            _xlayers = new XLayers(this);
            _namedObjIso = new NamedObjectIsolation(this);
            _dns = new DnsEntries();
            _device = new Device();
            _environmentStats = new EnvironmentStats();
            _workingDir = new WorkingDirectory(this);
            _startupFiles = new StartupFileCollection(this);
            _layers = new Layers(this);
            _harvestSettings = new HarvestSettings(this);
            _packages = new Packages(this);
            _splash = new SplashImage(this);
            _msi = new MsiConfig(this);
            _network = new Network();
            _clipboard = new Clipboard();
            _cert = new Config.Certificate();
            _dependencies = new Dependencies();
            Requirements = new Requirements(this);
            _environmentVariableExGlobalSettings = new EnvironmentVariableExGlobalSettings();
            _disabledVmSettings = new Config.DisabledVmSettings(this);
            _metadata = new CustomMetadataCollection();
        }

        /// <summary>
        /// Restores the top-level values: a new config id, empty recipe and build ids, no icon, new
        /// metadata and requirements, empty output location and file, Component project type,
        /// marker attribute off.
        /// </summary>
        protected virtual void ResetDefaults()
        {
            _guidConfigId = Guid.NewGuid();
            _guidRecipeId = Guid.Empty;
            _guidBuildId = Guid.Empty;
            _iconResource = null;
            _metadata = new CustomMetadataCollection();
            Requirements = new Requirements(this);
            _standardMetadata = new StandardMetadata();
            OutputLocation = "";
            OutputFile = "";
            ProjectType = ProjectTypeEnum.Component;
            SuppressMarkerAttribute = false;
        }
        /// <summary>
        /// The public constructor always resets, so a new instance has every section built and
        /// registered.
        /// </summary>
        public Configuration() : this(true) { }

        /// <summary>
        /// With fReset false nothing is built: sections, the handler list and the table stay null
        /// until Reset runs, so a derived class that passes false must call Reset before using
        /// members that depend on them.
        /// </summary>
        protected Configuration(bool fReset)
        {
            if (fReset) Reset();
        }
        /// <summary>
        /// The order here is the order of the elements in saved XML. Types added through
        /// AddConfigHandler are created last, and one whose Name matches a built-in section
        /// replaces it.
        /// </summary>
        protected virtual void RegisterConfigHandlers()
        {
            RegisterConfigHandler(_timebomb);
            RegisterConfigHandler(_output);
            RegisterConfigHandler(_msi);
            RegisterConfigHandler(_network);
            RegisterConfigHandler(_clipboard);
            RegisterConfigHandler(_cert);
            RegisterConfigHandler(_environmentVariableExGlobalSettings);
            RegisterConfigHandler(_dependencies);
            RegisterConfigHandler(Requirements);
            RegisterConfigHandler(_packages);
            RegisterConfigHandler(_vm);
            RegisterConfigHandler(_xlayers);
            RegisterConfigHandler(_namedObjIso);
            RegisterConfigHandler(_dns);
            RegisterConfigHandler(_device);
            RegisterConfigHandler(_environmentStats);
            RegisterConfigHandler(_workingDir);
            RegisterConfigHandler(_disabledVmSettings);
            RegisterConfigHandler(_startupShims);
            RegisterConfigHandler(_shutdownShims);
            RegisterConfigHandler(_scripts);
            RegisterConfigHandler(_activeDirectory);
            RegisterConfigHandler(_metadata);
            RegisterConfigHandler(_standardMetadata);
            RegisterConfigHandler(_splash);
            RegisterConfigHandler(_startupFiles);
            RegisterConfigHandler(_layers);
            RegisterConfigHandler(_harvestSettings);

            foreach (var configType in s_listConfigHandlers) RegisterConfigHandler((IConfigHandler)Activator.CreateInstance(configType));
        }

        /// <summary>
        /// Registering under an existing name removes the old handler from the list and appends the
        /// new one at the end, so the name keeps one entry but moves to the end of the save order.
        /// </summary>
        public void RegisterConfigHandler(IConfigHandler handler)
        {
            if (_hashConfigHandlers.ContainsKey(handler.Name))
                _alConfigHandlers.Remove(_hashConfigHandlers[handler.Name] as IConfigHandler);

            _hashConfigHandlers[handler.Name] = handler;
            _alConfigHandlers.Add(handler);
        }

        #endregion

        /// <summary>
        /// Clears this configuration's flag and asks every registered handler to clear its own;
        /// Save and Load call it after writing or reading.
        /// </summary>
        public void ResetChanged()
        {
            _fChanged = false;
            foreach (IConfigHandler handler in ConfigHandlers) handler.ResetChanged();
        }

        public void MarkChanged()
        {
            _MarkChanged();
        }

        private void _MarkChanged()
        {
            if (!_fSuspendChanged) _fChanged = true;
        }

        /// <summary>
        /// Throws for a non-rooted path. An empty path, or a configuration without a Filename,
        /// returns the input unchanged; otherwise the path is made relative to the project file's
        /// directory (not BasePath) by _RelativizePath.
        /// </summary>
        public string GetRelativePath(string absolutePath)
        {
            if (!string.IsNullOrEmpty(absolutePath) && !Path.IsPathRooted(absolutePath))
                throw new ArgumentException(string.Format("Path {0} must be rooted.", absolutePath));

            if (string.IsNullOrEmpty(Filename) || string.IsNullOrEmpty(absolutePath))
                return absolutePath;

            return _RelativizePath(LongFile.GetDirectoryName(Filename), absolutePath);
        }

        /// <summary>
        /// Empty and rooted paths come back unchanged. A relative one needs a Filename, otherwise
        /// this throws, and is joined to BasePath and normalised; "..\out" with BasePath
        /// C:\proj\app gives C:\proj\out.
        /// </summary>
        public string GetAbsolutePathIf(string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath) || Path.IsPathRooted(relativePath))
                return relativePath;

            if (string.IsNullOrEmpty(Filename))
                throw new InvalidOperationException("Config filename not yet set.  Invalid state.");

            return LongFile.GetFullPath(Path.Combine(BasePath, relativePath));
        }

        /// <summary>
        /// A plain culture-sensitive, case-sensitive IndexOf; a null argument throws.
        /// </summary>
        public static bool ContainsWatermarkToken(string s)
        {
            if (s.IndexOf("#WATERMARK") != -1)
                return true;
            return false;
        }

        public delegate void RollbackOperation(Configuration config, Stream stmConfig, string workingDir);

        /// <summary>
        /// Runs an operation on a copy of the configuration: the original is serialized to a temp
        /// file, system layers included, and read back into a new Configuration. The callback gets
        /// the copy, the serialized XML rewound to its start, and a temp directory path. The copy,
        /// the temp file and the temp directory are disposed when the callback returns or throws.
        /// </summary>
        public static void RollbackChanges(Configuration config, RollbackOperation run)
        {
            using (var tempDir = new TempDirectory())
            using (var stmTemp = new TempFileStream())
            using (var configLoaded = new Configuration())
            {
                // The copy is made by writing the configuration to a temp file and reading a new copy from it
                config._WriteXml(stmTemp, includeSystemLayers: true);
                // Set before reading so relative output and files paths in the XML resolve against
                // the original project's directory.
                configLoaded.Filename = config.Filename;
                stmTemp.Seek(0, SeekOrigin.Begin);
                configLoaded.ReadXml(stmTemp);

                // We need to be able to distinguish between failure to load files, and successfully loading nothing, so in
                // some cases we artificially create a layer in order to support the syntax that follows.
                if (!config.Layers.Contains("Default"))
                    configLoaded.Layers.Remove(configLoaded.Layers.DefaultLayer);

                // Files of the copy that have no source take the source of the matching original file.
                var sourceXLayers = config.Layers.GetAllLayers().ToList();
                // Layers are paired by position, so the copy's layer list has to come out in the
                // same order as the original's for each source file to match the right copy.
                var destinationXLayers = configLoaded.Layers.GetAllLayers().ToList();
                for (int iXCounter = 0; iXCounter < sourceXLayers.Count; iXCounter++)
                {
                    var sourceXLayer = sourceXLayers[iXCounter];
                    var destinationXLayer = destinationXLayers[iXCounter];

                    var enumSource = sourceXLayer.Filesystem.Files().GetEnumerator();
                    var enumDestination = destinationXLayer.Filesystem.Files().GetEnumerator();
                    // Files are paired by position too, and the walk stops at the end of the
                    // shorter sequence; only copies that came back without a source path take the
                    // original's source.
                    while (enumSource.MoveNext() && enumDestination.MoveNext())
                    {
                        var sourceFileNode = enumSource.Current;
                        var destinationFileNode = enumDestination.Current;
                        if (string.IsNullOrEmpty(destinationFileNode.SourcePath))
                        {
                            destinationFileNode.SetSameSourceAs(sourceFileNode, true);
                        }
                    }
                }

                // ReadXml consumed the temp stream, so it is rewound before being passed to the
                // callback.
                stmTemp.Seek(0, SeekOrigin.Begin);
                run(configLoaded, stmTemp, tempDir.TempPath);
            }
        }

        /// <summary>
        /// Returns the explicitly set icon when there is one; otherwise the first icon extracted
        /// from the inherit source, or null when there is no source or it has no icons.
        /// </summary>
        public ResourceIcon GetResourceIcon()
        {
            if (IconResource != null)
                return IconResource;

            if (VirtualMachine != null)
            {
                using (var inheritNodeInfo = GetInheritNodeInfo())
                    if (inheritNodeInfo != null)
                    {
                        var icons = ResourceIcon.ExtractAllIcons(inheritNodeInfo.Stream, inheritNodeInfo.SourcePath);
                        if (icons.Count > 0)
                            return icons[0];
                    }
            }

            return null;
        }

        /// <summary>
        /// Misnomer.  Operative value is really:  returns true if configuration inherits any metadata
        /// such as icon, version or version strings
        /// </summary>
        public bool InheritsAnyMetadata()
        {
            // True when no explicit icon is set, or when the standard metadata inherits anything.
            return IconResource == null || StandardMetadata.InheritsAnyMetadata();
        }

        /// <summary>
        /// Misnomer.  Operative value is really:  returns true if configuration inherits all metadata
        /// such as icon, version or version strings
        /// </summary>
        public bool InheritsAllMetadata()
        {
            // True only when no explicit icon is set and the standard metadata inherits
            // everything.
            return IconResource == null && StandardMetadata.InheritsAllMetadata();
        }

        /// <summary>
        /// Converts the largest size of the resource icon to an image of the given format.
        /// </summary>
        /// <param name="format"></param>
        public byte[] ConvertResourceIcon(ImageFormat format)
        {
            // Returns null when no icon can be found or it lists no sizes.
            var resourceIcon = GetResourceIcon();

            if (resourceIcon == null || resourceIcon.AvailableSizes.Count == 0)
                return null;

            int maxSize = 0;
            for (var index = 0; index < resourceIcon.AvailableSizes.Count; index++)
            {
                // An icon size of 0 is read as 256, as icon directories store 256 that way; sizes
                // 16, 32 and 0 give a maximum of 256.
                var size = resourceIcon.AvailableSizes[index] == 0 ? 256 : resourceIcon.AvailableSizes[index];
                if (size > maxSize)
                    maxSize = size;
            }

            using (var stream = new MemoryStream())
            {
                // Covers the case where every listed size is negative, so a usable size is still
                // requested.
                if (maxSize <= 0)
                    maxSize = 256;

                var icon = resourceIcon.GetIcon(maxSize);
                // Converts the chosen size into the requested image format and returns the bytes
                // written to the memory stream.
                PelvaZa.Core.Images.Icon.Converter.IconToImageFormatStream(icon, stream, format);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Sets Filename before writing so that _WriteXml stores output and files paths relative to
        /// the new location, and creates the target directory if needed. An existing file at the
        /// path is replaced.
        /// </summary>
        public void Save(string sConfigPath)
        {
            Filename = sConfigPath;
            LongFile.CreateDirectory(LongFile.GetDirectoryName(sConfigPath));
            using (var stmConfig = LongFile.Create(sConfigPath))
                Save(stmConfig);
        }

        /// <summary>
        /// Sorting first reorders the collections in place, so saving changes the order seen by
        /// later readers; change flags are cleared only after a successful write.
        /// </summary>
        public void Save(Stream stm)
        {
            Sort();
            WriteXml(stm);
            ResetChanged();
        }

        /// <summary>
        /// Environment variables in the path, such as %TEMP%, are expanded. Filename is set before
        /// reading so relative paths in the XML resolve against it; a BasePath cached earlier is
        /// kept. The input stream is disposed after reading, and change flags are cleared last
        /// because reading goes through setters that mark changes.
        /// </summary>
        public void Load(string sFilename)
        {
            if (string.IsNullOrEmpty(sFilename))
                throw new ArgumentException("Must specify a filename to load", "sFilename");

            sFilename = Environment.ExpandEnvironmentVariables(sFilename);

            _sFilename = sFilename;
            using (var stm = FileSourceStreamFactory != null
                ? (FileSourceStreamFactory(sFilename) ?? throw new InvalidOperationException("The file source factory returned no stream."))
                : LongFile.OpenRead(sFilename))
                ReadXml(stm);
            ResetChanged();
        }

        /// <summary>
        /// Normal saves leave system layers out; RollbackChanges calls _WriteXml directly to keep
        /// them.
        /// </summary>
        protected virtual void WriteXml(Stream stream)
        {
            _WriteXml(stream, includeSystemLayers: false);
        }

        /// <summary>
        /// Writes the root element with version, app version and publisher attributes, then one
        /// element per registered handler in list order, then the icon, ids, output location and
        /// file, project type and files location. The writer is flushed but not closed, so the
        /// caller's stream stays open.
        /// </summary>
        private void _WriteXml(Stream stream, bool includeSystemLayers)
        {
            XmlTextWriter writer = new CustomXmlWriter(stream, System.Text.Encoding.UTF8);
            writer.Formatting = Formatting.Indented;

            writer.WriteStartDocument();
            writer.WriteStartElement("Configuration");
            writer.WriteAttributeString("version", string.Format("{0}.{1}", MajorVersion, MinorVersion));
            writer.WriteAttributeString("appVersion", AppSettings.VersionStringWithBuild);
            writer.WriteAttributeString("publisher", AppSettings.Publisher);

            foreach (IConfigHandler handler in ConfigHandlers)
            {
                writer.WriteStartElement(handler.Name);
                // Only the layers section takes the system-layer switch; every other handler
                // writes itself with its own Save.
                if (handler == _layers)
                    _layers.Save(writer, includeSystemLayers);
                else
                    handler.Save(writer);
                writer.WriteEndElement();
            }

            ResourceIcon.Save(writer, _iconResource);

            writer.WriteStartElement(ConfigIdName);
            // GUIDs are written in braces and upper case, for example {0A1B2C3D-...}.
            writer.WriteAttributeString(ValueAttribute, _guidConfigId.ToString("B").ToUpper());
            writer.WriteEndElement();

            // The recipe id is written only when set; when it is missing from the XML it keeps its
            // reset value.
            if (_guidRecipeId != Guid.Empty)
            {
                writer.WriteStartElement(RecipeIdName);
                writer.WriteAttributeString(ValueAttribute, _guidRecipeId.ToString("B").ToUpper());
                writer.WriteEndElement();
            }

            writer.WriteStartElement(OutputLocationName);
            // Written relative to the project file so the project can be moved with its output
            // folder.
            writer.WriteAttributeString(ValueAttribute, GetRelativePath(OutputLocation));
            writer.WriteEndElement();

            writer.WriteStartElement(OutputFileName);
            writer.WriteAttributeString(ValueAttribute, OutputFile);
            writer.WriteEndElement();

            writer.WriteStartElement(ProjectTypeName);
            writer.WriteAttributeString(ValueAttribute, ProjectType.ToString());
            writer.WriteEndElement();

            // The files location is written only when a root has been set or derived.
            if (!String.IsNullOrEmpty(_filesRootPath))
            {
                writer.WriteStartElement(FilesLocationName);
                writer.WriteAttributeString(ValueAttribute, GetRelativePath(_filesRootPath));
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Flush();
        }

        public void Export(string configFilePath)
        {
            Export(configFilePath, false);
        }

        /// <summary>
        /// Only a configuration read from a binary can be exported. Unless xapplOnly is set, every
        /// virtual file is copied into a new files folder and repointed there; in both cases system
        /// layers are dropped, the project is saved at configFilePath and the backing stream is
        /// closed.
        /// </summary>
        public void Export(string configFilePath, bool xapplOnly)
        {
            if (!LoadedFromBinary)
            {
                throw new InvalidOperationException("Can only export a configuration if it was loaded from an svm or exe");
            }

            if (!xapplOnly)
            {
                SetConfigurationRootDirPath(LongFile.GetDirectoryName(configFilePath));
                string baseRootPath = _filesRootPath;
                // If the files folder already exists, use a folder named after the config file instead
                if (LongFile.DirectoryExists(baseRootPath))
                {
                    // Example: for C:\out\app.xappl, if C:\out\Files exists the base becomes
                    // C:\out\Files-app; if that exists too, the loop tries C:\out\Files-app-2, -3
                    // and so on until a free name is found.
                    baseRootPath = string.Concat(baseRootPath, "-", Path.GetFileNameWithoutExtension(configFilePath));
                }
                _filesRootPath = baseRootPath;
                var directoryIndex = 2;
                while (LongFile.DirectoryExists(_filesRootPath))
                {
                    _filesRootPath = string.Concat(baseRootPath, "-", directoryIndex.ToString());
                    directoryIndex++;
                }

                // Export files
                _ExportShims();
                _ExportSplash();

                // Export layer files
                foreach (Layer layer in _layers)
                {
                    string layerFileRootPath = GetFilesPathForLayer(layer.Name);

                    foreach (VirtualFileNode node in layer.Filesystem.Files())
                    {
                        // Each file is written under its layer folder at its full virtual path,
                        // and its source is repointed to the copy so the saved project refers to
                        // files on disk.
                        string newPath = _ExportFile(node, layerFileRootPath);
                        node.SetSourcePath(newPath);
                    }
                }
            }

            _layers.ClearSystemLayers();
            Save(configFilePath);
            // Closing the stream clears LoadedFromBinary, so a second Export on the same instance
            // throws.
            _CloseBackingStream();
        }

        /// <summary>
        /// Copies a node's contents to exportRoot plus either its full virtual path or only its
        /// name, creating folders as needed. FileMode.Create overwrites an existing file, so two
        /// shims with the same name leave only the last one.
        /// </summary>
        private string _ExportFile(VirtualFileNode node, string exportRoot, bool exportFullPath = true)
        {
            string newPath = Path.Combine(exportRoot, exportFullPath ? node.GetFullPath() : node.Name);
            LongFile.CreateDirectory(LongFile.GetDirectoryName(newPath));
            using (LongFileStream stm = LongFile.Open(newPath, FileMode.Create))
            {
                Util.CopyStream(node.CreateStream(), stm);
            }
            return newPath;
        }

        /// <summary>
        /// Copies every startup and shutdown shim flat into Files\Shims and points each shim at its
        /// copy. A shim with no source node throws FileNotFoundException. The source nodes are
        /// removed from the virtual file system only after all copies are done.
        /// </summary>
        private void _ExportShims()
        {
            List<VirtualFileNode> nodesToDelete = new List<VirtualFileNode>();
            string shimRoot = Path.Combine(_filesRootPath, "Shims");
            foreach (Shim shim in StartupShims.Concat(ShutdownShims))
            {
                if (shim.SourceNode == null)
                    throw new FileNotFoundException("Unable to find source for shim " + shim.SourcePath);
                shim.SourcePath = _ExportFile(shim.SourceNode, shimRoot, false);
                nodesToDelete.Add(shim.SourceNode);
            }
            nodesToDelete.ForEach(n => n.RemoveSelf());
        }

        private void _ExportSplash()
        {
            // The splash image is looked up in the system layer first, then in the default layer.
            var file = _layers.GetSystemLayer(Layers.SystemLayer.Braretro).Filesystem.GetFile("@APPDIR@\\__Xenocode\\splash.bmp", false)
                ?? _layers.DefaultLayer.Filesystem.GetFile("@APPDIR@\\__Xenocode\\splash.bmp", false);
            // Nothing is exported when neither layer holds the splash file.
            if (file == null) return;
            // The copy goes into Files\Splash, the splash setting is pointed at it, and the
            // virtual node is removed so the layer pass does not copy it again.
            Splash.SplashPath = _ExportFile(file, Path.Combine(_filesRootPath, "Splash"), false);
            file.RemoveSelf();
        }

        /// <summary>
        /// A valid name comes back unchanged. Otherwise each invalid character becomes '_' and
        /// "_&lt;new guid&gt;" is appended, so "a:b" gives "a_b_" followed by a GUID that differs
        /// on every call. A null name throws.
        /// </summary>
        public static string SanitizeLayerNameForPath(string name)
        {
            // Sanitize the layer name and ensure it is unique in case of a collision
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
                return name;

            foreach (char invalidFileNameChar in Path.GetInvalidFileNameChars())
                name = name.Replace(invalidFileNameChar, '_');

            // A new guid keeps the sanitized name different from layer names that are already stored
            name += "_" + Guid.NewGuid().ToString();
            return name;
        }

        /// <summary>
        /// Closes and drops the stream, which makes LoadedFromBinary false; calling it again does
        /// nothing.
        /// </summary>
        private void _CloseBackingStream()
        {
            if (_stmBackingStream != null)
            {
                _stmBackingStream.Close();
                _stmBackingStream.Dispose();
                _stmBackingStream = null;
            }
        }

        private string _AbsolutizePath(string sBasePath, string sRelativePath)
        {
            // If the base path is null then the relative and absolute are the same.
            if (sBasePath == null)
                return sRelativePath;

            string[] vsBase = sBasePath.Split(new char[] { Path.DirectorySeparatorChar });
            string[] vsRelative = sRelativePath.Split(new char[] { Path.DirectorySeparatorChar });
            List<string> al = new List<string>();

            al.AddRange(vsBase);
            foreach (string s in vsRelative)
            {
                if (s == "..") al.RemoveAt(al.Count - 1);
                else if (s != ".") al.Add(s);
            }
            StringBuilder sb = new StringBuilder(al[0]);

            for (int i = 1; i < al.Count; i++)
            {
                sb.Append(Path.DirectorySeparatorChar);
                sb.Append(al[i]);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Splits both paths on the separator and counts leading segments that match, ignoring
        /// case. With no common first segment, such as different drives, the absolute path comes
        /// back unchanged. Otherwise one ".." is added per unmatched base segment, or "." when the
        /// whole base matched, then the rest of the absolute path. Base C:\p\proj and C:\p\out\bin
        /// give ..\out\bin; base C:\p and C:\p\Files give .\Files.
        /// </summary>
        private string _RelativizePath(string sBasePath, string sAbsolutePath)
        {
            if (string.IsNullOrEmpty(sBasePath)) return sAbsolutePath;

            string[] vsBase = sBasePath.Split(new char[] { Path.DirectorySeparatorChar });
            string[] vsAbsolute = sAbsolutePath.Split(new char[] { Path.DirectorySeparatorChar });

            int iMatchCount = 0;
            for (; iMatchCount < vsBase.Length && iMatchCount < vsAbsolute.Length; iMatchCount++)
                if (string.Compare(vsBase[iMatchCount], vsAbsolute[iMatchCount], true) != 0)
                    break;

            if (iMatchCount == 0)
                return sAbsolutePath;

            string sRelativePath = "";

            if (vsBase.Length - iMatchCount <= 0)
            {
                sRelativePath = ".";
            }
            else
            {
                for (int i = 0; i < vsBase.Length - iMatchCount; i++)
                    sRelativePath = Path.Combine(sRelativePath, "..");
            }

            for (int i = iMatchCount; i < vsAbsolute.Length; i++)
                sRelativePath = Path.Combine(sRelativePath, vsAbsolute[i]);

            return sRelativePath;
        }


        /// <summary>
        /// Reads a project: the stream is rewound, possibly upgraded, then each top-level element
        /// under the root is handed to the handler registered under that name or read by the switch
        /// below. Any exception comes out wrapped in InvalidConfigException, and the read depth is
        /// restored on every path.
        /// </summary>
        protected virtual void ReadXml(Stream streamOriginal)
        {
            streamOriginal.Seek(0, SeekOrigin.Begin);             // Seems to be not always at 0

            Stream stmUpgradedInput = null;
            // Incremented before the try so the finally block can always balance it.
            _xmlReadDepth++;
            // Stays true until the normal decrement below has run, telling the finally block
            // whether it still has to decrement.
            bool fRethrow = true;
            try
            {
                // Rewind and check for an upgrade
                stmUpgradedInput = ConfigUpgrader.UpgradeIf(streamOriginal);

                XmlTextReader reader = new XmlTextReader(stmUpgradedInput);
                // With no resolver, external DTDs and entities are not fetched while reading.
                reader.XmlResolver = null;
                // Positions the reader on the root element, so the loop below walks its children.
                reader.MoveToContent();
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        // Registered config handlers read their own elements
                        if (_hashConfigHandlers[reader.Name] != null)
                        {
                            ((IConfigHandler)_hashConfigHandlers[reader.Name]).Load(reader);
                        }
                        else
                        {
                            switch (reader.Name)
                            {
                                // Keeping the old one around for any old xva that haven't been
                                // upgraded to the latest format
                                case "IconPath":
                                    // Legacy form: the icon is extracted from the file named by
                                    // the attribute and the first icon found is kept; an empty
                                    // value leaves the icon unchanged.
                                    string iconPath = reader.GetAttribute(ValueAttribute);
                                    if (string.IsNullOrEmpty(iconPath)) break;
                                    var icons = ResourceIcon.ExtractAllIcons(iconPath);
                                    if (icons.Count > 0)
                                        _iconResource = icons[0];
                                    break;

                                // Current default format which includes information that we can't glean from the raw icons
                                case "IconResource":
                                    _iconResource = ResourceIcon.Load(reader);
                                    break;

                                case ConfigIdName:
                                    // A missing or malformed GUID throws here, and the whole read
                                    // fails with InvalidConfigException.
                                    _guidConfigId = new Guid(reader.GetAttribute(ValueAttribute));
                                    break;

                                case RecipeIdName:
                                    _guidRecipeId = new Guid(reader.GetAttribute(ValueAttribute));
                                    break;

                                case OutputLocationName:
                                    try
                                    {
                                        // Resolved against BasePath; if that fails, for instance
                                        // because no Filename is set, the location falls back to
                                        // empty instead of failing the read.
                                        OutputLocation = GetAbsolutePathIf(reader.GetAttribute(ValueAttribute));
                                    }
                                    catch
                                    {
                                        OutputLocation = string.Empty;
                                    }
                                    break;

                                case OutputFileName:
                                    // Goes through the change-marking setter like the other
                                    // values; Load clears the flags after reading.
                                    OutputFile = reader.GetAttribute(ValueAttribute);
                                    break;

                                case ProjectTypeName:
                                    string projectType = reader.GetAttribute(ValueAttribute);
                                    // handle default assumption due to Appliance project type being deprecated
                                    if (projectType == "Appliance") projectType = "Application";
                                    // Parsed ignoring case; a value that is not an enum name
                                    // throws and fails the read.
                                    ProjectType = (ProjectTypeEnum)Enum.Parse(typeof(ProjectTypeEnum), projectType, true);
                                    break;

                                case FilesLocationName:
                                    try
                                    {
                                        // Resolved like the output location, with an empty root
                                        // when resolution fails.
                                        _filesRootPath = GetAbsolutePathIf(reader.GetAttribute(ValueAttribute));
                                    }
                                    catch
                                    {
                                        // We couldn't decide where to put the files.
                                        _filesRootPath = string.Empty;
                                    }
                                    break;

                                // Obsolete elements are skipped like unknown ones
                                case "SuppressILDASM":
                                case "Fwk":
                                default:
                                    // Unknown element
                                    Trace.WriteLine(string.Format("Skipping unknown element {0}", reader.Name));
                                    // Draining the subtree reader leaves the main reader on the
                                    // skipped element's end tag, which the outer Read then moves
                                    // past instead of treating it as the root's end.
                                    using (var subReader = reader.ReadSubtree())
                                    {
                                        while (subReader.Read()) { }
                                    }

                                    break;
                            }
                        }
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        // Because handlers and the skip path consume whole elements, the first end
                        // tag met here belongs to the root, and reading stops.
                        break;
                    }
                }

                _xmlReadDepth--;
                fRethrow = false;
                // Only the outermost read runs the post-read step once the depth is back to zero.
                if (_xmlReadDepth == 0)
                    _ApplyFilesystemNameComparison();
            }
            catch (Exception ex)
            {
                throw new InvalidConfigException(ex);
            }
            finally
            {
                // Reached with the flag still true only when an exception came before the normal
                // decrement.
                if (fRethrow)
                    _xmlReadDepth--;

                // Close the upgraded stream.
                if (stmUpgradedInput != null && stmUpgradedInput != streamOriginal)
                    stmUpgradedInput.Dispose();
            }
        }

        private void _SkipAssemblies(XmlTextReader reader)
        {
            while (reader.Read())
                if (reader.NodeType == XmlNodeType.EndElement)
                    break;
        }

        /// <summary>
        /// Null gives false; otherwise XmlConvert accepts "true", "false", "1" and "0" and throws
        /// FormatException for anything else.
        /// </summary>
        public static bool SafeToBoolean(string s)
        {
            return (s != null && XmlConvert.ToBoolean(s));
        }

        public virtual string RandomHash => "XenoCode";

        /// <summary>
        /// Returns an empty version resource when there is no inherit source; otherwise one built
        /// from the source stream, which is disposed as soon as the constructor returns.
        /// </summary>
        public VersionResource CreateVersionResource()
        {
            var versionResource = new VersionResource();

            using (var inheritNodeInfo = GetInheritNodeInfo())
            {
                if (inheritNodeInfo != null)
                {
                    versionResource = new VersionResource(inheritNodeInfo.Stream, inheritNodeInfo.SourcePath);
                }
            }

            return versionResource;
        }

        public string CreateLiteralSandboxPath()
        {
            return CreateLiteralSandboxPath(CreateVersionResource());
        }

        /// <summary>
        /// Replaces the tokens in the sandbox location, then collapses doubled backslashes in one
        /// pass while keeping a leading UNC prefix: \\srv\\share\\x becomes \\srv\share\x.
        /// </summary>
        public string CreateLiteralSandboxPath(VersionResource versionResource)
        {
            string sPath = StandardMetadata.ReplaceTokens(VirtualMachine.SandboxLocation, versionResource);
            if (sPath.StartsWith(@"\\"))
                sPath = @"\\" + sPath.Substring(2).Replace(@"\\", @"\");
            else
                sPath = sPath.Replace(@"\\", @"\");
            return sPath;
        }

        /// <summary>
        /// Reorders these collections in place; Save calls it before writing.
        /// </summary>
        public void Sort()
        {
            _startupShims.Sort();
            _shutdownShims.Sort();
            _startupFiles.Sort();
            _layers.Sort();
            _xlayers.Sort();
            _namedObjIso.Sort();
            _dns.Sort();
            _disabledVmSettings.Sort();
        }

        #region SVM/EXE Flag Conversion

        /// <summary>
        /// Builds the two bitfields from the VM settings. PayloadPageAligned and UseX64Folders are
        /// always set. The architecture is encoded as CompiledAnyCPU or CompiledX86 in flags, or
        /// CompiledArm64 in flagsEx, while x64 sets none of them. ApplyFlags reads the same bits
        /// back.
        /// </summary>
        public void GetFlags(out uint flags, out ulong flagsEx)
        {
            flags = 0;
            flagsEx = 0;
            if (VirtualMachine.ReadOnlyVirtualization)
                flags |= (uint)ConfigStreamerBinary.VmFlag.ReadOnly;
            if (VirtualMachine.ExeOptimization)
                flags |= (uint)ConfigStreamerBinary.VmFlag.ExeOptimization;
            if (VirtualMachine.EnableLegacySecurityPassthrough)
                flags |= (uint)ConfigStreamerBinary.VmFlag.EnableLegacySecurityPassthrough;
            if (VirtualMachine.HookMsi)
                flags |= (uint)ConfigStreamerBinary.VmFlag.HookMsi;
            if (VirtualMachine.NullifyLpcSID)
                flags |= (uint)ConfigStreamerBinary.VmFlag.NullifyLpcSID;
            if (VirtualMachine.DisableDllInjection)
                flags |= (uint)ConfigStreamerBinary.VmFlag.DisableDllInjection;
            if (VirtualMachine.FaultExecutablesIntoSandbox)
                flags |= (uint)ConfigStreamerBinary.VmFlag.FaultExecutablesIntoSandbox;
            if (VirtualMachine.SuppressLogging)
                flags |= (uint)ConfigStreamerBinary.VmFlag.SuppressLogging;
            if (VirtualMachine.SuppressBranding)
                flags |= (uint)ConfigStreamerBinary.VmFlag.SuppressBranding;
            if (VirtualMachine.DisableXenocodeCommandLine)
                flags |= (uint)ConfigStreamerBinary.VmFlag.DisableXCmdLine;
            if (VirtualMachine.CompressPayload)
                flags |= (uint)ConfigStreamerBinary.VmFlag.CompressPayload;
            if (VirtualMachine.IsolateWindowClasses)
                flags |= (uint)ConfigStreamerBinary.VmFlag.IsolateWindowClasses;
            if (VirtualMachine.DeleteSandbox)
                flags |= (uint)ConfigStreamerBinary.VmFlag.DeleteSandbox;
            if (VirtualMachine.AccurateFolders)
                flags |= (uint)ConfigStreamerBinary.VmFlag.AccurateFolders;
            if (VirtualMachine.NotifyProcessStarts)
                flags |= (uint)ConfigStreamerBinary.VmFlag.NotifyProcessStarts;
            if (VirtualMachine.ForceReadShareFiles)
                flags |= (uint)ConfigStreamerBinary.VmFlag.ForceReadShareFiles;
            if (VirtualMachine.EnableArmadilloShim)
                flags |= (uint)ConfigStreamerBinary.VmFlag.EnableArmadilloShim;
            if (VirtualMachine.EnableAVStubExeShim)
                flags |= (uint)ConfigStreamerBinary.VmFlag.EnableAVStubExeShim;
            if (VirtualMachine.LaunchChildProcsAsUser)
                flags |= (uint)ConfigStreamerBinary.VmFlag.LaunchChildProcsAsUser;
            if (VirtualMachine.ShutdownProcessTree)
                flags |= (uint)ConfigStreamerBinary.VmFlag.ShutdownProcessTree;
            if (VirtualMachine.EnhancedDEPCompatibility)
                flags |= (uint)ConfigStreamerBinary.VmFlag.EnhancedDEPCompatibility;
            if (VirtualMachine.ForceIndicateRunningElevated)
                flags |= (uint)ConfigStreamerBinary.VmFlag.ForceIndicateRunningElevated;
            // Set for every configuration, whatever the settings; ApplyFlags does not read either
            // bit.
            flags |= (uint)ConfigStreamerBinary.VmFlag.PayloadPageAligned;
            flags |= (uint)ConfigStreamerBinary.VmFlag.UseX64Folders;
            if (VirtualMachine.TargetArchitecture == TargetArchitecture.AnyCpu)
                flags |= (uint)ConfigStreamerBinary.VmFlag.CompiledAnyCPU;

            if (VirtualMachine.TargetArchitecture == TargetArchitecture.x86)
                flags |= (uint)ConfigStreamerBinary.VmFlag.CompiledX86;

            if (VirtualMachine.TargetArchitecture == TargetArchitecture.Arm64)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.CompiledArm64;

            // macOS is written as the TargetsMacOS bit, which ApplyFlags reads back.
            if (VirtualMachine.TargetPlatform == TargetPlatformEnum.macOS)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.TargetsMacOS;

            if (VirtualMachine.ChildProcessVirtualization.SpawnVm)
                flags |= (uint)ConfigStreamerBinary.VmFlag.SpawnVm;
            if (VirtualMachine.ChildProcessVirtualization.SpawnComServers)
                flags |= (uint)ConfigStreamerBinary.VmFlag.SpawnComServers;

            if (VirtualMachine.HonorWow6464AccessFlag)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.HonorWow6464AccessFlag;
            if (VirtualMachine.RequireSessionTicket)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.RequireSessionTicket;
            if (VirtualMachine.SuppressPopups)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.SuppressPopups;
            if (VirtualMachine.HideShellWindow)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.HideShellWindow;
            if (VirtualMachine.EnableActiveDrm)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.EnableActiveDrm;
            if (VirtualMachine.DisableAllDrm)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.DisableAllDrm;
            if (Output.DiagnosticMode)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.EnableDiagnostics;
            if (VirtualMachine.SuppressSandboxCollisionCheck)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.SuppressSandboxCollisionCheck;
            if (VirtualMachine.IsDriverSVM)
            {
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.IsDriverSVM;
            }
            if (VirtualMachine.ForceEntryLayerIsolation)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.ForceEntryLayerIsolation;
            if (VirtualMachine.HttpUrlPassthrough)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.HttpUrlPassthrough;
            if (VirtualMachine.WaitForChildOnly)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.WaitForChildOnly;
            if (VirtualMachine.MergeStartupDir)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.MergeStartupDir;
            if (VirtualMachine.AllowGlobalWindowHooks)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.AllowGlobalWindowHooks;
            if (VirtualMachine.BreakIdenticalSendMessageRecursion)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.BreakIdenticalSendMessageRecursion;
            if (VirtualMachine.ExtendedWinXPCompatibility)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.ExtendedWinXPCompatibility;
            if (VirtualMachine.IsolateProcessNames)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.IsolateProcessNames;
            if (VirtualMachine.IsolateNonSystemDrives)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.IsolateNonSystemDrives;
            if (VirtualMachine.IsolateNetworkShares)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.IsolateNetworkShares;
            if (VirtualMachine.TrimUACManifest)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.TrimUACManifest;
            if (VirtualMachine.ForceFIPSCompliance)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.ForceFIPSCompliance;
            if (VirtualMachine.DisableProxySupportForRouteMaps)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.DisableProxySupportForRouteMaps;
            if (VirtualMachine.IsolateDDE)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.IsolateDDE;
            if (VirtualMachine.AggressiveRegistrySandboxCachePolicy)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.AggressiveRegistrySandboxCachePolicy;
            if (VirtualMachine.ChromiumSupport)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.ChromiumSupport;
            if (VirtualMachine.HandleExplorerShellEx)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.HandleExplorerShellEx;
            if (VirtualMachine.HideElevated)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.HideElevated;
            if (VirtualMachine.UseDllInjection)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.UseDllInjection;
            if (VirtualMachine.IsolateComActiveObjects)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.IsolateComActiveObjects;
            if (VirtualMachine.IsolateProcessEnumeration)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.IsolateProcessEnumeration;
            if (VirtualMachine.IsolateDragDrop)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.IsolateDragDrop;
            if (VirtualMachine.CacheFileInfo)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.CacheFileInfo;
            if (VirtualMachine.IsolatePrinters)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.IsolatePrinters;
            if (VirtualMachine.FastPathResolution)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.FastPathResolution;
            if (VirtualMachine.IsolateScreenCapture)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.IsolateScreenCapture;
            if (VirtualMachine.UseNativeConsoleHost)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.UseNativeConsoleHost;
            if (VirtualMachine.IsolateOfficeSppLicensing)
                flagsEx |= (ulong)ConfigStreamerBinary.VmFlagEx.IsolateOfficeSppLicensing;
        }

        /// <summary>
        /// Every listed setting is assigned from its bit, so a clear bit turns a setting off rather
        /// than leaving it as it was.
        /// </summary>
        public void ApplyFlags(uint flags, ulong flagsEx)
        {
            VirtualMachine.ExeOptimization = (flags & (uint)ConfigStreamerBinary.VmFlag.ExeOptimization) != 0;
            VirtualMachine.EnableLegacySecurityPassthrough = (flags & (uint)ConfigStreamerBinary.VmFlag.EnableLegacySecurityPassthrough) != 0;
            VirtualMachine.ReadOnlyVirtualization = (flags & (uint)ConfigStreamerBinary.VmFlag.ReadOnly) != 0;
            VirtualMachine.CompressPayload = (flags & (uint)ConfigStreamerBinary.VmFlag.CompressPayload) != 0;
            VirtualMachine.SuppressLogging = (flags & (uint)ConfigStreamerBinary.VmFlag.SuppressLogging) != 0;
            VirtualMachine.SuppressBranding = (flags & (uint)ConfigStreamerBinary.VmFlag.SuppressBranding) != 0;
            VirtualMachine.HookMsi = (flags & (uint)ConfigStreamerBinary.VmFlag.HookMsi) != 0;
            VirtualMachine.DisableXenocodeCommandLine = (flags & (uint)ConfigStreamerBinary.VmFlag.DisableXCmdLine) != 0;
            VirtualMachine.ChildProcessVirtualization.SpawnVm = (flags & (uint)ConfigStreamerBinary.VmFlag.SpawnVm) != 0;
            VirtualMachine.ChildProcessVirtualization.SpawnComServers = (flags & (uint)ConfigStreamerBinary.VmFlag.SpawnComServers) != 0;
            VirtualMachine.IsolateWindowClasses = (flags & (uint)ConfigStreamerBinary.VmFlag.IsolateWindowClasses) != 0;
            VirtualMachine.DeleteSandbox = (flags & (uint)ConfigStreamerBinary.VmFlag.DeleteSandbox) != 0;
            VirtualMachine.AccurateFolders = (flags & (uint)ConfigStreamerBinary.VmFlag.AccurateFolders) != 0;
            VirtualMachine.NotifyProcessStarts = (flags & (uint)ConfigStreamerBinary.VmFlag.NotifyProcessStarts) != 0;
            VirtualMachine.ForceReadShareFiles = (flags & (uint)ConfigStreamerBinary.VmFlag.ForceReadShareFiles) != 0;
            VirtualMachine.EnableArmadilloShim = (flags & (uint)ConfigStreamerBinary.VmFlag.EnableArmadilloShim) != 0;
            VirtualMachine.EnableAVStubExeShim = (flags & (uint)ConfigStreamerBinary.VmFlag.EnableAVStubExeShim) != 0;
            VirtualMachine.LaunchChildProcsAsUser = (flags & (uint)ConfigStreamerBinary.VmFlag.LaunchChildProcsAsUser) != 0;
            VirtualMachine.ShutdownProcessTree = (flags & (uint)ConfigStreamerBinary.VmFlag.ShutdownProcessTree) != 0;
            VirtualMachine.EnhancedDEPCompatibility = (flags & (uint)ConfigStreamerBinary.VmFlag.EnhancedDEPCompatibility) != 0;
            VirtualMachine.ForceIndicateRunningElevated = (flags & (uint)ConfigStreamerBinary.VmFlag.ForceIndicateRunningElevated) != 0;
            VirtualMachine.NullifyLpcSID = (flags & (uint)ConfigStreamerBinary.VmFlag.NullifyLpcSID) != 0;
            VirtualMachine.DisableDllInjection = (flags & (uint)ConfigStreamerBinary.VmFlag.DisableDllInjection) != 0;
            VirtualMachine.FaultExecutablesIntoSandbox = (flags & (uint)ConfigStreamerBinary.VmFlag.FaultExecutablesIntoSandbox) != 0;

            // Precedence when reading the architecture: AnyCPU first, then Arm64 in flagsEx, then
            // x86, and x64 when none of these bits is set.
            if ((flags & (uint)ConfigStreamerBinary.VmFlag.CompiledAnyCPU) != 0)
                VirtualMachine.TargetArchitecture = TargetArchitecture.AnyCpu;
            else if ((flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.CompiledArm64) != 0)
                VirtualMachine.TargetArchitecture = TargetArchitecture.Arm64;
            else
                VirtualMachine.TargetArchitecture = (flags & (uint)ConfigStreamerBinary.VmFlag.CompiledX86) != 0 ? TargetArchitecture.x86 : TargetArchitecture.x64;

            // The macOS bit selects macOS; without it the platform is Windows.
            VirtualMachine.TargetPlatform = ((flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.TargetsMacOS) != 0)
                ? TargetPlatformEnum.macOS
                : TargetPlatformEnum.Windows;

            VirtualMachine.HonorWow6464AccessFlag = (flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.HonorWow6464AccessFlag) != 0;
            VirtualMachine.RequireSessionTicket = (flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.RequireSessionTicket) != 0;
            VirtualMachine.SuppressPopups = (flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.SuppressPopups) != 0;
            VirtualMachine.HideShellWindow = (flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.HideShellWindow) != 0;
            VirtualMachine.EnableActiveDrm = (flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.EnableActiveDrm) != 0;
            VirtualMachine.DisableAllDrm = (flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.DisableAllDrm) != 0;
            Output.DiagnosticMode = (flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.EnableDiagnostics) != 0;
            VirtualMachine.SuppressSandboxCollisionCheck = (flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.SuppressSandboxCollisionCheck) != 0;
            VirtualMachine.IsDriverSVM = (flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.IsDriverSVM) != 0;
            VirtualMachine.ForceEntryLayerIsolation = (flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.ForceEntryLayerIsolation) != 0;
            VirtualMachine.WaitForChildOnly = (flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.WaitForChildOnly) != 0;
            VirtualMachine.HttpUrlPassthrough = (flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.HttpUrlPassthrough) != 0;
            VirtualMachine.MergeStartupDir = (flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.MergeStartupDir) != 0;
            VirtualMachine.AllowGlobalWindowHooks = (flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.AllowGlobalWindowHooks) != 0;
            VirtualMachine.BreakIdenticalSendMessageRecursion = (flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.BreakIdenticalSendMessageRecursion) != 0;
            VirtualMachine.ExtendedWinXPCompatibility = (flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.ExtendedWinXPCompatibility) != 0;
            VirtualMachine.IsolateProcessNames = (flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.IsolateProcessNames) != 0;
            VirtualMachine.IsolateNonSystemDrives = (flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.IsolateNonSystemDrives) != 0;
            VirtualMachine.IsolateNetworkShares = (flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.IsolateNetworkShares) != 0;
            VirtualMachine.TrimUACManifest = (flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.TrimUACManifest) != 0;
            VirtualMachine.ForceFIPSCompliance = (flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.ForceFIPSCompliance) != 0;
            VirtualMachine.DisableProxySupportForRouteMaps = (flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.DisableProxySupportForRouteMaps) != 0;
            VirtualMachine.IsolateDDE = (flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.IsolateDDE) != 0;
            VirtualMachine.AggressiveRegistrySandboxCachePolicy = (flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.AggressiveRegistrySandboxCachePolicy) != 0;
            VirtualMachine.ChromiumSupport = (flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.ChromiumSupport) != 0;
            VirtualMachine.HandleExplorerShellEx = (flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.HandleExplorerShellEx) != 0;
            VirtualMachine.HideElevated = (flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.HideElevated) != 0;
            VirtualMachine.UseDllInjection = (flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.UseDllInjection) != 0;
            VirtualMachine.IsolateComActiveObjects = (flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.IsolateComActiveObjects) != 0;
            VirtualMachine.IsolateProcessEnumeration = (flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.IsolateProcessEnumeration) != 0;
            VirtualMachine.IsolateDragDrop = (flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.IsolateDragDrop) != 0;
            VirtualMachine.CacheFileInfo = (flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.CacheFileInfo) != 0;
            VirtualMachine.IsolatePrinters = (flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.IsolatePrinters) != 0;
            VirtualMachine.FastPathResolution = (flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.FastPathResolution) != 0;
            VirtualMachine.IsolateScreenCapture = (flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.IsolateScreenCapture) != 0;
            VirtualMachine.UseNativeConsoleHost = (flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.UseNativeConsoleHost) != 0;
            VirtualMachine.IsolateOfficeSppLicensing = (flagsEx & (ulong)ConfigStreamerBinary.VmFlagEx.IsolateOfficeSppLicensing) != 0;
        }

        /// <summary>
        /// Maps the names stored in DisabledVmSettings to bits. A name counts only if it equals an
        /// enum member name exactly, since the set uses default case-sensitive string comparison;
        /// other names are ignored, and a name present in both enums sets a bit in each output.
        /// </summary>
        public void GetDisabledFlags(out uint disabledFlags, out ulong disabledFlagsEx)
        {
            disabledFlags = 0;
            disabledFlagsEx = 0;

            var allowedListToCompare = new HashSet<string>();
            foreach(var disabledSettings in DisabledVmSettings.List)
            {
                allowedListToCompare.Add(disabledSettings.Name);
            }
            
            // for VmFlag
            foreach (var tempFlag in Enum.GetNames(typeof(ConfigStreamerBinary.VmFlag)))
            {
                if (allowedListToCompare.Contains(tempFlag))
                    disabledFlags |= (uint)Enum.Parse(typeof(ConfigStreamerBinary.VmFlag), tempFlag, ignoreCase: true);

            }

            // for VmFlagEx
            foreach (var tempFlagEx in Enum.GetNames(typeof(ConfigStreamerBinary.VmFlagEx)))
            {
                if (allowedListToCompare.Contains(tempFlagEx))
                    disabledFlagsEx |= (ulong)Enum.Parse(typeof(ConfigStreamerBinary.VmFlagEx), tempFlagEx, ignoreCase: true);
            }
        }

        /// <summary>
        /// Rebuilds the disabled list from two masks, adding one entry per enum member whose bits
        /// are all present. HasFlag is true for any member whose value is zero, and a member made
        /// of several bits is added only when all of them are set.
        /// </summary>
        public void ApplyDisabledFlags(ConfigStreamerBinary.VmFlag disabledFlags, ConfigStreamerBinary.VmFlagEx disabledFlagsEx)
        {
            DisabledVmSettings.Clear();
            foreach (ConfigStreamerBinary.VmFlag flag in Enum.GetValues(typeof(ConfigStreamerBinary.VmFlag)).Cast<ConfigStreamerBinary.VmFlag>().ToList())
            {
                if (disabledFlags.HasFlag(flag))
                {
                    DisabledVmSettings.AddDisabledVmSetting(new Config.DisabledVmSettings.DisabledVmSetting(flag.ToString()));
                }
            }

            foreach (ConfigStreamerBinary.VmFlagEx flag in Enum.GetValues(typeof(ConfigStreamerBinary.VmFlagEx)).Cast<ConfigStreamerBinary.VmFlagEx>().ToList())
            {
                if (disabledFlagsEx.HasFlag(flag))
                {
                    DisabledVmSettings.AddDisabledVmSetting(new Config.DisabledVmSettings.DisabledVmSetting(flag.ToString()));
                }
            }
        }
        #endregion

        /// <summary>
        /// An XML writer whose WriteString first runs text through a UTF-8 encoder with a "?"
        /// fallback, so characters UTF-8 cannot encode, such as lone surrogate halves, are written
        /// as "?".
        /// </summary>
        public class CustomXmlWriter : XmlTextWriter
        {
            /// <summary>
            /// The decoder fallback drops bytes it cannot decode, but the bytes it sees here come
            /// from the encoder above.
            /// </summary>
            Encoding _uftEncoder = Encoding.GetEncoding("UTF-8", new System.Text.EncoderReplacementFallback("?"), new System.Text.DecoderReplacementFallback(""));

            public CustomXmlWriter(TextWriter writer) : base(writer) { }

            public CustomXmlWriter(Stream stream, Encoding encoding) : base(stream, encoding) { }

            public CustomXmlWriter(string file, Encoding encoding) : base(file, encoding) { }

            public override void WriteString(string text)
            {
                if (text != null)
                {
                    // Encoding and then decoding the same text yields it unchanged except for the
                    // characters the encoder replaced.
                    var bytesCopyString = _uftEncoder.GetBytes(text);
                    string strCopyString = _uftEncoder.GetString(bytesCopyString);
                    base.WriteString(strCopyString);
                }
                else
                {
                    base.WriteString(text);
                }
            }
        }
    }

}
