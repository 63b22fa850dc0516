/*
 * Holds a whole packaging configuration: settings objects that each act as an IConfigHandler, plus
 * identity GUIDs, output naming, the project type and an icon resource. Reset builds those objects
 * and registers them in a name table and an ordered list. The list drives XML saving (one child
 * element per handler, in order), change tracking and ResetChanged, while loading routes each XML
 * element to the handler registered under its name. Paths are stored relative to the configuration
 * file's folder and resolved against it on load, so Filename must be set before reading or
 * writing. A configuration backed by a binary stream can be exported to loose files plus XML, and
 * VM options convert to and from two bit masks.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Braretro;
using Braretro.Common.Config;
using Braretro.Common.Config.Config;
using static Braretro.Common.Config.ConfigStreamerBinary;

using Braretro.Common.Utility;
using PelvaZa.Core;
using PelvaZa.Core.Images.PE;
using PelvaZa.Core.Images.Version;
using PelvaZa.Core.Images.SVM;
using PelvaZa.Core.Images.Icon;
using PelvaZa.Core.Images.AssemblyInfo;
using PelvaZa.Core.Metadata;

using System.Diagnostics.CodeAnalysis;
using Xenocode.Client.Attributes;

namespace Braretro.Common.Config
{
    /// <summary>
    /// Root configuration object. It owns the backing stream handed to it, closing it in Dispose
    /// and at the end of Export, and it owns every settings object created in ResetConstruct. A
    /// caller that keeps one of those objects across Reset holds an instance that is no longer
    /// registered, since Reset replaces them all.
    /// </summary>
    [Xenocode.Client.Attributes.RenameSymbol(false, Inherit = true)]
    [SuppressMessage("Microsoft.Maintainability", "CA1506")]
	public class Configuration : IDisposable
    {
        /// <summary>
        /// Handler types added through AddConfigHandler. The list is shared by every Configuration
        /// in the process, and each RegisterConfigHandlers call creates a fresh instance of every
        /// listed type.
        /// </summary>
        private static readonly List<Type> s_listConfigHandlers = new List<Type>();

        /// <summary>
        /// Accepts a type only if GetInterfaces, which also returns interfaces inherited from base
        /// types, includes IConfigHandler, and throws otherwise. The type is later built with
        /// Activator.CreateInstance, so it needs a public parameterless constructor. Configurations
        /// that have already run Reset only pick it up on their next Reset. Adding the same type
        /// twice is not rejected.
        /// </summary>
        public static void AddConfigHandler(Type configType)
        {
            Boolean fImplements = false;
            foreach (Type tThis in configType.GetInterfaces())
            {
                if (tThis.Equals(typeof(IConfigHandler)))
                {
                    fImplements = true;
                    break;
                }
            }
            if (!fImplements)
            {
                throw new Exception("IConfigHandler not implemented in specified type: " + configType.Name);
            }
            s_listConfigHandlers.Add(configType);
        }

        /// <summary>
        /// XML writer that passes every string through a UTF-8 round trip before writing it, so
        /// only text that has a valid UTF-8 form reaches the base writer.
        /// </summary>
        public class CustomXmlWriter : XmlTextWriter
        {
            /// <summary>
            /// The encoder fallback turns characters UTF-8 cannot encode into '?'. The empty
            /// decoder fallback drops invalid byte sequences on the way back.
            /// </summary>
            private Encoding _uftEncoder = Encoding.GetEncoding("UTF-8", new EncoderReplacementFallback("?"), new DecoderReplacementFallback(""));

            public CustomXmlWriter(TextWriter writer)
                : base(writer)
            {
            }
            public CustomXmlWriter(Stream stream, Encoding encoding)
                : base(stream, encoding)
            {
            }
            public CustomXmlWriter(string file, Encoding encoding)
                : base(file, encoding)
            {
            }

            public override void WriteString(String text)
            {
                if (text != null)
                {
                    byte[] encodedBytes = _uftEncoder.GetBytes(text);
                    string encodedString = _uftEncoder.GetString(encodedBytes);
                    base.WriteString(encodedString);
                }
                else
                {
                    base.WriteString(text);
                }
            }
        }

        #region Constants

        /// <summary>
        /// Written into the root element's version attribute as "10.9" by _WriteXml.
        /// </summary>
        public const int MajorVersion = 10;
        public const int MinorVersion = 9;
        public const string XLayerSearchPatternAllXLayers = @"@APPDIR@\*.svm";
        public const string DefaultSandboxPathValue = @"@APPDATALOCAL@\{0}\Sandbox\@TITLE@\@VERSION@";
        /// <summary>
        /// A default that lies inside the 0 to 4 range that the ControlFlowLevel setter clamps to.
        /// </summary>
        public const int DefaultControlFlow = 2;

        /// <summary>
        /// Element and attribute names shared by _WriteXml and ReadXml. If one is renamed, files
        /// written earlier reach the unknown-element branch of ReadXml for that value instead.
        /// </summary>
        private const string ConfigIdName = "Id";
        private const string RecipeIdName = "RecipeId";
        private const string ValueAttribute = "value";
        private const string OutputLocationName = "OutputLocation";
        private const string OutputFileName = "OutputFile";
        private const string ProjectTypeName = "ProjectType";
        private const string FilesLocationName = "FilesLocation";
        /// <summary>
        /// Folder under the configuration's directory that holds exported files.
        /// GetFilesPathForLayer also uses it to recognise layers stored in their own subfolder.
        /// </summary>
        private const string FilesFolderName = "Files";

        #endregion

        #region Vars

        // For binary-loaded configurations, this is the stream from which the configuration and all its layers' data is read.
        private Stream _stmBackingStream = null;

        // For binary-loaded configurations, this is the file offset of the start of the configuration data.
        private long _lBackingStreamOffset = 0;

        /// <summary>
        /// Exposed through DefaultApplicationManifest and not part of the XML that _WriteXml
        /// produces.
        /// </summary>
        private String _defaultApplicationManifest = null;

        /// Path to which this config was saved, or from which it was loaded.
        private String _sFilename = null;

        /// Directory path to which this component was saved and from which it was loaded.
        private String _sBasePath = null;

        /// <summary>
        /// Root folder for exported layer files. It stays empty until FilesRootPath derives it from
        /// Filename, ReadXml reads a FilesLocation element, or Export picks a free folder.
        /// _WriteXml persists it only when it is non-empty.
        /// </summary>
        private String _filesRootPath;

        /// Whether or not anything has been changed.
        private bool _fChanged = false;
        
        /// Whether or not to stop tracking changes.
        private bool _fSuspendChanged = false;

        /// Our unique ID -- generated.
        private Guid _guidConfigId;

        /// Recipe we were generated from.
        private Guid _guidRecipeId;

        /// The last build we were built from.
        private Guid _guidBuildId;

        /// Level of control flow protection being applied
        private int _iControlFlowLevel;

        /// User-specified icon resource for the virtualized application
        private ResourceIcon _iconResource = null;

        /// Title, Version, and Custom Version informations.
        private CustomMetadataCollection _metadata = null;

        private StandardMetadata _standardMetadata = null;
        
        /// Output location.
        private String _sOutputLocation;

        /// <summary>
        /// Explicit output file name. When it is empty, CalculatedOutputFileName derives a name
        /// instead.
        /// </summary>
        private String _sOutputFile;

        /// Project type
        private ProjectTypeEnum _eProjectType = ProjectTypeEnum.Component;

        /// Digest.
        private String _sDigest;
        
        /// Timebomb settings
        private TimebombConfig _timebomb;

        /// Output settings
        private Output _output;

        /// Virtualization settings
        private VirtualizationSettings _vm;

        /// Startup actions: copy and look for files.
        private StartupShims _startupShims;

        /// Shutdown actions: copy and look for files.
        private ShutdownShims _shutdownShims;

        /// Custom startup and shutdown scripts.
        private Scripts _scripts;

        /// Active Directory
        private ActiveDirectory _activeDirectory;

        /// XLayer options
        private XLayers _xlayers;

        /// Named object isolation
        private NamedObjectIsolation _namedObjIso;

        /// DNS actions.
        private DnsEntries _dns;

        /// Device actions.
        private Device _device;

        /// Environment stats (as reported to UVIR and/or Monitor).
        private EnvironmentStats _environmentStats;

        /// WorkingDirectory actions.
        private WorkingDirectory _workingDir;

        /// Startup files: launch
        private StartupFileCollection _startupFiles;

        /// <summary>
        /// The layers added to this component.
        /// </summary>
        private Layers _layers;

        /// Files to copy and skip when harvesting virtual layers
        private HarvestSettings _harvestSettings;

        /// <summary>
        /// Container for package actions (.Net, Java runtime).
        /// </summary>
        private Packages _packages;

        private SplashImage _splash;

        private MsiConfig _msi;

        private Network _network;

        private Clipboard _clipboard;

        private Certificate _cert;

        private Dependencies _dependencies;

        /// <summary>
        /// Environment variables to set.
        /// </summary>
        private EnvironmentVariableExGlobalSettings _environmentVariableExGlobalSettings;

        /// Disabled VM settings.
        private DisabledVmSettings _disabledVmSettings;

        /// <summary>
        /// Changed only through SuppressMarkerAttribute, which marks the configuration changed when
        /// the value differs.
        /// </summary>
        private bool _fSuppressMarkerAttribute = false;

        #endregion

        /// <summary>
        /// Stream behind a binary-loaded configuration. Assigning it hands ownership to this
        /// object: Dispose and Export close and release it, after which LoadedFromBinary is false.
        /// </summary>
        internal Stream BackingStream
        {
            get { return _stmBackingStream; }
            set { _stmBackingStream = value; }
        }
        /// <summary>
        /// True while a backing stream is attached. Export requires this.
        /// </summary>
        public bool LoadedFromBinary
        {
            get { return (_stmBackingStream != null); }
        }

        /// <summary>
        /// The base class has no inherited PE and ignores assignments. Derived classes override
        /// this, and CreateVersionResource prefers it over the startup file when it is non-null.
        /// </summary>
        public virtual PE InheritPE
        {
            get
            {
                return null;
            }
            set
            {
            }
        }

        /// <summary>
        /// Offset paired with BackingStream. Nothing in this class reads it.
        /// </summary>
        internal long BackingStreamOffset
        {
            get { return _lBackingStreamOffset; }
            set { _lBackingStreamOffset = value; }
        }

        private PackageType _type = PackageType.UserDefined;
        public PackageType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        public String DefaultApplicationManifest
        {
            get { return _defaultApplicationManifest; }
            set { _defaultApplicationManifest = value; }
        }

        /// <summary>
        /// True only when the target architecture is x64 and the default startup file exists on
        /// disk and parses as a 64-bit PE. AnyCpu, x86, a missing file, or any failure to open or
        /// parse it yields false.
        /// </summary>
        public bool OutputUseX64Stub
        {
            get
            {
                // If our base isn't x64, we should be using an x86 stub
                if (VirtualMachine.TargetArchitecture == TargetArchitecture.x64)
                {
                    // Note that this will return the insert file if one exists
                    StartupFile sfInsert = StartupFiles.GetDefaultFile();
                    if (sfInsert != null && File.Exists(sfInsert.SourcePath))
                    {
                        try
                        {
                            // Opened read-only and disposed before the getter returns, so no file
                            // handle is left open.
                            using (FileStream inStm = new FileStream(sfInsert.SourcePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                            {
                                PE peInput = new PE(inStm, false, sfInsert.SourcePath, true);
                                if (peInput.IsX64)
                                    return true;
                            }
                        }
                        catch
                        {
                            // If we're not able to open it, we'll ignore it
                        }
                    }
                }

                return false;
            }
        }


        /// <summary>
        /// Disposes the layers and releases the backing stream. The other settings objects are left
        /// as they are.
        /// </summary>
        public void Dispose()
        {
            this.Layers.Dispose();
            _CloseBackingStream();
        }

        public String Filename
        {
            get { return _sFilename; }
            set { _sFilename = value; }
        }

        /// <summary>
        /// On first read, takes the directory of Filename and caches it. A later change to Filename
        /// does not update the cached value unless BasePath is set again. GetAbsolutePathIf
        /// resolves relative paths against this value.
        /// </summary>
        public String BasePath
        {
            get
            {
                if (_sBasePath == null)
                {
                    _sBasePath = LongFile.GetDirectoryName(Filename);
                }

                return _sBasePath;
            }
            set
            {
                _sBasePath = value;
            }
        }

        /// <summary>
        /// Defaults lazily to the Files folder next to the configuration file: C:\proj\config.xml
        /// gives C:\proj\Files. It stays null or empty while no Filename is set and no
        /// FilesLocation was read.
        /// </summary>
        public String FilesRootPath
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
        /// Points the files root at the Files subfolder of the given directory without checking
        /// whether that folder exists. Export then picks another name if it is taken.
        /// </summary>
        public void SetConfigurationRootDirPath(string configRootDir)
        {
            _filesRootPath = Path.Combine(configRootDir, FilesFolderName);
        }

        /// <summary>
        /// Returns the folder that holds a layer's exported files. Normally this is the files root
        /// plus the sanitised layer name, so layer Base gives C:\proj\Files\Base. Throws
        /// InvalidOperationException when no files root can be derived. A name with no matching
        /// layer falls through to the normal path.
        /// </summary>
        public string GetFilesPathForLayer(string layerName)
        {
            if (string.IsNullOrEmpty(FilesRootPath))
            {
                throw new InvalidOperationException("Configuration must have a filename");
            }

            Layer layer = Layers[layerName];

            // Check for previously harvested-layer that was harvested directly to the root directory.  This is not supported anymore,
            // but if we find a layer of this type we will upgrade it when we export it.  Therefore, we should return the root
            // directory so that Export does not complain that the directory already exists.
            if (layer != null)
            {
                // Only the layer's first file is inspected. If its source path does not contain
                // Files\<layer name> (compared case-insensitively), as with C:\proj\Files\app.exe
                // for layer Base, the files root itself is returned instead of a subfolder.
                VirtualFileNode layerFile = layer.Filesystem.Files().FirstOrDefault();
                if (layerFile is not null &&
                    !string.IsNullOrEmpty(layerFile.SourcePath) &&
                    layerFile.SourcePath.IndexOf(Path.Combine(FilesFolderName, layerName), StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return FilesRootPath;
                }
            }

            // SanitizeLayerNameForPath appends a new GUID to names that contain invalid
            // characters, so such a name maps to a different folder on each call.
            return Path.Combine(FilesRootPath, SanitizeLayerNameForPath(layerName));
        }

        /// <summary>
        /// True when this object was marked changed or any registered handler reports a change.
        /// SuspendChanged does not affect the handlers' own flags.
        /// </summary>
        public bool Changed
        {
            get
            {
                if (_fChanged)
                    return true;

                foreach (IConfigHandler h in ConfigHandlers)
                {
                    if (h.Changed)
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// While this is true, _MarkChanged leaves the flag alone, so setters can run without
        /// dirtying the configuration. Reset sets it back to false.
        /// </summary>
        public bool SuspendChanged
        {
            get { return _fSuspendChanged; }
            set { _fSuspendChanged = value; }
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

        /// <summary>
        /// Clamped to the range 0 to 4, so 7 stores 4 and -3 stores 0. The change check compares
        /// the stored value with the value before clamping.
        /// </summary>
        public int ControlFlowLevel
        {
            get { return _iControlFlowLevel; }

            set
            {
                if (_iControlFlowLevel != value)
                    _MarkChanged();

                _iControlFlowLevel = Math.Min(4, Math.Max(value, 0));
            }
        }

        /// <summary>
        /// Set without change tracking. _WriteXml saves it through ResourceIcon.Save, and
        /// GetResourceIcon consults it first.
        /// </summary>
        public ResourceIcon IconResource
        {
            get { return _iconResource; }
            set
            {
                _iconResource = value;
            }
        }

        public CustomMetadataCollection CustomMetadata
        {
            get { return _metadata; }
        }

        public StandardMetadata StandardMetadata
        {
            get { return _standardMetadata; }
        }

        /// <summary>
        /// Accepts null, empty or an absolute path, and throws ArgumentException for a relative
        /// one. For that reason ReadXml resolves stored relative locations with GetAbsolutePathIf
        /// before assigning. The change flag is set only when the value differs.
        /// </summary>
        public string OutputLocation
        {
            get { return _sOutputLocation; }
            set
            {
                if (!string.IsNullOrEmpty(value) && !Path.IsPathRooted(value))
                {
                    throw new ArgumentException("Must specify absolute path.");
                }
                if (_sOutputLocation != value)
                {
                    _MarkChanged();
                }

                _sOutputLocation = value;
            }
        }

        /// <summary>
        /// Stored as given, with no path check, and written verbatim by _WriteXml.
        /// </summary>
        public string OutputFile
        {
            get { return _sOutputFile; }
            set
            {
                if (_sOutputFile != value)
                {
                    _MarkChanged();
                }

                _sOutputFile = value;
            }
        }

        /// <summary>
        /// Combines OutputLocation with CalculatedOutputFileName: C:\Out and app.svm give
        /// C:\Out\app.svm. Returns an empty string if either part is empty.
        /// </summary>
        public string CalculatedOutputFilePath
        {
            get
            {
                var outFilename = CalculatedOutputFileName;
                if (!string.IsNullOrEmpty(OutputLocation) && !string.IsNullOrEmpty(outFilename))
                {
                    return Path.Combine(OutputLocation, outFilename);
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// The extension has no dot, because Path.ChangeExtension inserts the dot itself.
        /// </summary>
        public string PreferredExtension => IsExecutableProjectType ? "exe" : "svm";

        /// <summary>
        /// Uses the first source that is available: an explicit OutputFile, then the startup
        /// inherit node's name, then the Java startup entry when a Java runtime is set, otherwise
        /// an empty string. With no OutputFile and startup file app.exe, a Component gives app.svm
        /// and an Application gives app.exe.
        /// </summary>
        public virtual string CalculatedOutputFileName
        {
            get
            {
                if (!string.IsNullOrEmpty(OutputFile))
                {
                    return OutputFile;
                }

                VirtualFileNode startupFileNode = StartupFiles.GetInheritNode();
                if (startupFileNode is not null && !string.IsNullOrEmpty(startupFileNode.Name))
                {
                    return Path.ChangeExtension(startupFileNode.Name, PreferredExtension);
                }

                if (Packages.Java.Runtime is not null && !string.IsNullOrEmpty(Packages.Java.Startup))
                {
                    return Path.ChangeExtension(Packages.Java.Startup, PreferredExtension);
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Derives a name from the startup inherit node only, ignoring OutputFile. Returns null
        /// when there is no such node or when the project type is neither executable nor Component.
        /// </summary>
        private string _StartupFileSuggestion
        {
            get
            {
                VirtualFileNode startupFileNode = StartupFiles.GetInheritNode();
                if (startupFileNode is not null)
                {
                    if (IsExecutableProjectType)
                    {
                        return Path.ChangeExtension(startupFileNode.Name, ".exe");
                    }
                    else if (ProjectType == ProjectTypeEnum.Component)
                    {
                        return Path.ChangeExtension(startupFileNode.Name, ".svm");
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Marks the configuration changed only on an actual change. ReadXml sets the value through
        /// this property.
        /// </summary>
        public ProjectTypeEnum ProjectType
        {
            get { return _eProjectType; }
            set
            {
                if (_eProjectType != value)
                    _MarkChanged();
                _eProjectType = value;
            }
        }

        /// <summary>
        /// Only Application and BraretroApplication count as executable. Every other project type,
        /// Component included, gets the svm extension.
        /// </summary>
        public bool IsExecutableProjectType => ProjectType == ProjectTypeEnum.Application
                                               || ProjectType == ProjectTypeEnum.BraretroApplication;

        /// <summary>
        /// Plain storage. It is neither change-tracked nor written by _WriteXml.
        /// </summary>
        public string Digest
        {
            get { return _sDigest; }
            set { _sDigest = value; }
        }

        public TimebombConfig Timebomb
        {
            get { return _timebomb; }
        }

        public Output Output
        {
            get { return _output; }
        }

        public VirtualizationSettings VirtualMachine
        {
            get { return _vm; }
        }

        public StartupShims StartupShims
        {
            get { return _startupShims; }
        }

        public ShutdownShims ShutdownShims
        {
            get { return _shutdownShims; }
        }

        public Scripts Scripts
        {
            get { return _scripts; }
        }

        public ActiveDirectory ActiveDirectory
        {
            get { return _activeDirectory; }
        }

        public XLayers XLayers
        {
            get { return _xlayers; }
        }

        public NamedObjectIsolation NamedObjectIsolation
        {
            get { return _namedObjIso; }
        }

        public DnsEntries Dns
        {
            get { return _dns; }
        }

        public Device Device
        {
            get { return _device; }
        }

        public EnvironmentStats EnvironmentStats
        {
            get { return _environmentStats; }
        }

        public WorkingDirectory WorkingDirectory
        {
            get { return _workingDir; }
        }

        public StartupFileCollection StartupFiles
        {
            get { return _startupFiles; }
        }

        public Layers Layers
        {
            get { return _layers; }
        }

        public HarvestSettings HarvestSettings
        {
            get { return _harvestSettings; }
        }

        public Packages Packages
        {
            get { return _packages; }
        }

        public SplashImage Splash
        {
            get { return _splash; }
        }

        public MsiConfig Msi
        {
            get { return _msi; }
        }

        public Network Network
        {
            get { return _network; }
        }

        public Clipboard Clipboard
        {
            get { return _clipboard; }
        }

        public Certificate Certificate
        {
            get { return _cert; }
        }

        public Dependencies Dependencies
        {
            get { return _dependencies; }
        }

        /// <summary>
        /// Assigned only in ResetConstruct and ResetDefaults. The instance set last in
        /// ResetDefaults is the one RegisterConfigHandlers registers.
        /// </summary>
        public Requirements Requirements
        {
            get;
            private set;
        }

        public EnvironmentVariableExGlobalSettings EnvironmentVariableExGlobalSettings
        {
            get { return _environmentVariableExGlobalSettings; }
        }

        public DisabledVmSettings DisabledVmSettings
        {
            get { return _disabledVmSettings; }
        }

        /// <summary>
        /// Assigns and marks the configuration changed only when the value differs, so setting the
        /// same value again leaves Changed untouched.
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

        #region Config handling boilerplate

        // List of known config handlers (order matters).
        private List<IConfigHandler> _alConfigHandlers;

        /// <summary>
        /// Handlers in registration order. _WriteXml writes one element per entry in this order,
        /// and Changed and ResetChanged walk the same list.
        /// </summary>
        private List<IConfigHandler> ConfigHandlers => _alConfigHandlers;

        /// <summary>
        /// Looks up a handler by the exact, case-sensitive name it registered under, and returns
        /// null when none is registered.
        /// </summary>
        public IConfigHandler GetNamedConfigHandler(String sName)
        {
            if (_hashConfigHandlers.ContainsKey(sName))
                return (_hashConfigHandlers[sName] as IConfigHandler);
            else
                return null;
        }

        // Hashtable of config handler names to config handler, to speed up loading. 
        private Hashtable _hashConfigHandlers;

        #endregion

        #region Filesystem

        /// <summary>
        /// Detaches the current layers and installs an empty Layers in their place. The new
        /// instance replaces the old one in the name table and is appended to the end of the
        /// handler list, so from then on the Layers element is written last. The caller owns the
        /// returned layers, which Dispose on this configuration no longer reaches.
        /// </summary>
        public Layers ExtractLayers()
        {
            Layers layers = _layers;

            _layers = new Layers(this);
            RegisterConfigHandler(_layers);

            return layers;
        }

        #endregion

        #region Construction
        /// <summary>
        /// Builds a fully reset configuration with a freshly generated ConfigId.
        /// </summary>
        public Configuration()
            : this(true)
        {
            
        }

        /// <summary>
        /// Passing false skips Reset, which leaves every settings field, the handler list and the
        /// name table null. A derived class that does this must call Reset before the object is
        /// used.
        /// </summary>
        protected Configuration(bool fReset)
        {
            if (fReset)
                Reset();
        }

        /// <summary>
        /// The order of these steps matters. ResetConstruct creates the settings objects.
        /// ResetDefaults then sets identity and output values through setters that can mark
        /// changes, which is why the flags are cleared after it. The handler containers are rebuilt
        /// and filled last, because registration must see the final field values.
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

        /// <summary>
        /// Creates a fresh instance of every settings object. An override should call the base so
        /// that RegisterConfigHandlers finds no null field. The metadata collection and
        /// Requirements made here are replaced again in ResetDefaults.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        protected virtual void ResetConstruct()
        {
            _sDigest = String.Empty;
            _timebomb = new TimebombConfig();
            _output = new Output(this);
            _vm = new VirtualizationSettings(this);
            // Starts the VM settings with a cleared change flag.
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
            _cert = new Certificate();
            _dependencies = new Dependencies();
            Requirements = new Requirements(this);
            _environmentVariableExGlobalSettings = new EnvironmentVariableExGlobalSettings();
            _disabledVmSettings = new DisabledVmSettings(this);

            _metadata = new CustomMetadataCollection();
        }

        /// <summary>
        /// Sets identity and output defaults: a new ConfigId, empty recipe and build IDs, no icon,
        /// empty output values and the Component project type. The output and project values go
        /// through their setters, which may set the change flag; Reset clears it afterwards.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        protected virtual void ResetDefaults()
        {
            _guidConfigId = Guid.NewGuid();
            _guidRecipeId = Guid.Empty;
            _guidBuildId = Guid.Empty;
            _iconResource = null;

            // Replaces the collection and Requirements made in ResetConstruct.
            // RegisterConfigHandlers runs later, so these replacements are the instances it
            // registers.
            _metadata = new CustomMetadataCollection();
            Requirements = new Requirements(this);
            _standardMetadata = new StandardMetadata();
            OutputLocation = "";
            OutputFile = "";
            ProjectType = ProjectTypeEnum.Component;
            SuppressMarkerAttribute = false;
        }


        /// <summary>
        /// Registers the built-in handlers in a fixed order, which becomes the element order of the
        /// saved XML. It then registers one new instance of each type added through
        /// AddConfigHandler. A custom handler whose Name equals a built-in one replaces it and
        /// moves to the end of the list.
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

            foreach (Type type in s_listConfigHandlers)
            {
                // This cast cannot fail, because AddConfigHandler already checked the interface.
                RegisterConfigHandler((IConfigHandler)Activator.CreateInstance(type));
            }
        }

        /// <summary>
        /// Registers a handler under its Name. If the name is taken, the old handler leaves the
        /// ordered list and the new one is appended, so re-registering a handler moves its element
        /// to the end of the saved XML.
        /// </summary>
        public void RegisterConfigHandler(IConfigHandler handler)
        {
            if (_hashConfigHandlers.ContainsKey(handler.Name))
            {
                _alConfigHandlers.Remove(_hashConfigHandlers[handler.Name] as IConfigHandler);
            }

            _hashConfigHandlers[handler.Name] = handler;
            _alConfigHandlers.Add(handler);
        }

        /// <summary>
        /// Clears this object's flag and calls ResetChanged on every handler. Save and Load call it
        /// once their I/O has completed.
        /// </summary>
        public void ResetChanged()
        {
            _fChanged = false;

            foreach (IConfigHandler h in ConfigHandlers)
                h.ResetChanged();
        }

        /// <summary>
        /// Public entry point to the change flag. Like the setters, it does nothing while
        /// SuspendChanged is true.
        /// </summary>
        public void MarkChanged()
        {
            _MarkChanged();
        }

        private void _MarkChanged()
        {
            if (!_fSuspendChanged)
                _fChanged = true;
        }
        #endregion

        #region Paths

        /// <summary>
        /// Converts an absolute path into one relative to the configuration file's directory. A
        /// relative, non-empty input throws ArgumentException. An empty input, or a missing
        /// Filename, returns the input unchanged. A path on another drive comes back absolute.
        /// </summary>
        public string GetRelativePath(string absolutePath)
        {
            if (!string.IsNullOrEmpty(absolutePath) && !Path.IsPathRooted(absolutePath))
            {
                throw new ArgumentException(string.Format("Path {0} must be rooted.", absolutePath));
            }

            if (string.IsNullOrEmpty(Filename) || string.IsNullOrEmpty(absolutePath))
            {
                return absolutePath;
            }

            return _RelativizePath(LongFile.GetDirectoryName(Filename), absolutePath);
        }

        /// <summary>
        /// Reverses GetRelativePath. Empty and rooted inputs return unchanged; anything else is
        /// combined with BasePath and normalised, so BasePath C:\proj with ..\out gives C:\out.
        /// Throws InvalidOperationException when Filename is unset; ReadXml catches this for the
        /// output and files locations.
        /// </summary>
        public string GetAbsolutePathIf(string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath) || Path.IsPathRooted(relativePath))
            {
                return relativePath;
            }

            if (string.IsNullOrEmpty(Filename))
            {
                throw new InvalidOperationException("Config filename not yet set.  Invalid state.");
            }

            return LongFile.GetFullPath(Path.Combine(BasePath, relativePath));
        }

        #endregion

        #region Global Applier Flag

        /// <summary>
        /// Uses string.IndexOf(string), which is case-sensitive and compares with the current
        /// culture. A null argument throws.
        /// </summary>
        public static bool ContainsWatermarkToken(string s)
        {
            return s.IndexOf("#WATERMARK") != -1;
        }

        #endregion

        #region Rollback Changes

        /// <summary>
        /// Callback that receives the prepared copy of the configuration, a stream holding the
        /// original XML positioned at its start, and a temporary working directory path. All three
        /// are released as soon as the callback returns.
        /// </summary>
        public delegate void RollbackOperation(Configuration config, Stream stmConfig, string workingDir);
        /// <summary>
        /// Runs an operation against a copy of app.Config, made by writing it to XML with system
        /// layers included and reading that XML into a new Configuration. Any file in the copy that
        /// came back without a source path takes the source of its counterpart in the original. The
        /// stream, the copy and the working directory are disposed after run returns, so run must
        /// not keep them.
        /// </summary>
        public static void RollbackChanges(IConfigApp app, RollbackOperation run)
        {
            using (var workingDir = new TempDirectory())
            {
                using (var stmOriginalConfigCopy = new TempFileStream())
                using (var configNoSystemLayers = new Configuration())
                {
                    // Produce a copy of the original config with system layers
                    app.Config._WriteXml(stmOriginalConfigCopy, true);

                    // Load the config copy into the configNoSystemsLayers
                    configNoSystemLayers.Filename = app.Config.Filename;
                    stmOriginalConfigCopy.Seek(0, SeekOrigin.Begin);
                    // Filename is set before this call, so relative paths in the XML resolve
                    // against the original file's folder.
                    configNoSystemLayers.ReadXml(stmOriginalConfigCopy);

                    // If the original has no layer named Default, the copy's default layer is
                    // removed so that the two layer lists line up by index.
                    if (!(app.Config.Layers.Contains("Default")))
                    {
                        configNoSystemLayers.Layers.Remove(configNoSystemLayers.Layers.DefaultLayer);
                    }

                    // Ensure that if a file in app.Config doesn't have a source, then neither does its counterpared in configNoSystemsLayers
                    // Side effect of this requirement is that app.Config and configNoSystemsLayers need to be in the same order to find
                    // counterpart layers and virtualfilenodes
                    List<Layer> layersApp = app.Config.Layers.GetAllLayers().ToList();
                    List<Layer> layersCompare = configNoSystemLayers.Layers.GetAllLayers().ToList();

                    for (int i = 0; i < layersApp.Count; ++i)
                    {
                        Layer layerApp = layersApp[i];
                        Layer layerCompare = layersCompare[i];

                        IEnumerator<VirtualFileNode> fileAppEnumerator = layerApp.Filesystem.Files().GetEnumerator();
                        IEnumerator<VirtualFileNode> fileCompareEnumerator = layerCompare.Filesystem.Files().GetEnumerator();
                        // Pairs files by their position in each enumeration and stops at the end
                        // of the shorter list.
                        while (fileAppEnumerator.MoveNext() && fileCompareEnumerator.MoveNext())
                        {
                            VirtualFileNode fileApp = fileAppEnumerator.Current;
                            VirtualFileNode fileCompare = fileCompareEnumerator.Current;

                            // Check if file has no source
                            if (string.IsNullOrEmpty(fileCompare.SourcePath))
                            {
                                // Make the source paths the same
                                fileCompare.SetSameSourceAs(fileApp, true);
                            }
                        }
                    }

                    // ReadXml has consumed the stream, so it is rewound before run receives it.
                    stmOriginalConfigCopy.Seek(0, SeekOrigin.Begin);
                    run(configNoSystemLayers, stmOriginalConfigCopy, workingDir.TempPath);
                }
            }
        }

        #endregion

        #region Icon Resource

        /// <summary>
        /// Gets the appropriate resource icon based on the configuration contents.
        /// If there is a resource icon, use it.  If not, extract it from the startup file.
        /// </summary>
        public ResourceIcon GetResourceIcon()
        {
            // An explicit icon wins. Otherwise the first icon found in the startup inherit node is
            // used. The result is null when there is no node, the node has no stream, or the node
            // holds no icons.
            if (IconResource != null)
            {
                return IconResource;
            }

            if (VirtualMachine != null)
            {
                VirtualFileNode node = StartupFiles.GetInheritNode();
                if (node != null)
                {
                    // The node's stream is disposed once the icons have been extracted.
                    using (Stream stmSource = node.GetStream())
                    {
                        if (stmSource != null)
                        {
                            List<ResourceIcon> listIcons = ResourceIcon.ExtractAllIcons(stmSource, node.Name);
                            if (listIcons.Count > 0)
                            {
                                return listIcons[0];
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Determines if this configuration inherits any metadata values, such as product
        /// name, description, or the resource icon.
        /// </summary>
        public bool InheritsAnyMetadata()
        {
            // A null IconResource counts as inheriting the icon, so this is true whenever no
            // explicit icon is set.
            return (IconResource == null) || StandardMetadata.InheritsAnyMetadata();
        }

        /// <summary>
        /// Determines if this configuration inherits all metadata values, such as product
        /// name, description, and the resource icon.
        /// </summary>
        public bool InheritsAllMetadata()
        {
            // True only when no explicit icon is set and every standard metadata value is
            // inherited.
            return (IconResource == null) && StandardMetadata.InheritsAllMetadata();
        }


        /// <summary>
        /// Converts the configurations's resource icon to the specified image format, if supported.
        /// </summary>
        public byte[] ConvertResourceIcon(System.Drawing.Imaging.ImageFormat format)
        {
            // Returns null when there is no icon or the icon lists no sizes.
            ResourceIcon icon = GetResourceIcon();
            if (icon == null || icon.AvailableSizes.Count == 0)
            {
                return null;
            }

            // Extract the largest available icon
            int nMaxSize = 0;
            for (int ic = 0; ic < icon.AvailableSizes.Count; ic++)
            {
                // A size of 0 stands for 256, the ICO convention for the largest entry. For sizes
                // 16, 32 and 0 the loop picks 256.
                int nSize = icon.AvailableSizes[ic] == 0 ? 256 : icon.AvailableSizes[ic];
                if (nSize > nMaxSize)
                {
                    nMaxSize = nSize;
                }
            }

            using (MemoryStream stm = new MemoryStream())
            {
                // Falls back to 256 when the loop found no positive size.
                if (nMaxSize <= 0)
                {
                    nMaxSize = 256;
                }
                // Writes the image into the memory stream, whose contents are returned as a new
                // byte array.
                PelvaZa.Core.Images.Icon.Converter.IconToImageFormatStream(icon.GetIcon(nMaxSize), stm, format);
                return stm.ToArray();
            }
        }

        #endregion

        #region I/O

        /// <summary>
        /// Sets Filename before writing, so relative paths in the XML are computed against the new
        /// location. Creates the directory if it is missing and overwrites any existing file.
        /// </summary>
        public void Save(String sConfigPath)
        {
            Filename = sConfigPath;

            // Ensure the dir exists
            LongFile.CreateDirectory(LongFile.GetDirectoryName(sConfigPath));

            using (var fs = LongFile.Create(sConfigPath))
            {
                this.Save(fs);
            }
        }

        /// <summary>
        /// Sorts the collections first so the XML comes out in a stable order, then writes and
        /// clears every change flag. Writing starts at the stream's current position, and the
        /// stream is left open.
        /// </summary>
        public void Save(Stream stm)
        {
            this.Sort();

            this.WriteXml(stm);
            this.ResetChanged();
        }


        /// <summary>
        /// Rejects a null or empty name and expands environment variables such as %USERPROFILE%.
        /// The expanded name is stored before parsing because ReadXml resolves relative paths from
        /// it. The change flags are cleared afterwards, so a fresh load leaves Changed false.
        /// </summary>
        public void Load(String sFilename)
        {
            if (String.IsNullOrEmpty(sFilename))
                throw new ArgumentException("Must specify a filename to load", "sFilename");

            // Expand environment variables just in case they are passed as a result of a drag/drop or command line
            sFilename = Environment.ExpandEnvironmentVariables(sFilename);

            this._sFilename = sFilename;

            using (FileStream fs = LongFile.OpenRead(sFilename))
            {
                this.ReadXml(fs);
            }

            this.ResetChanged();
        }

        /// <summary>
        /// Override point for derived classes. The base version writes without system layers.
        /// </summary>
        protected virtual void WriteXml(Stream stream)
        {
            _WriteXml(stream, false);
        }

        /// <summary>
        /// Writes the root Configuration element with version, appVersion and publisher attributes.
        /// Inside it come one element per handler in list order, then the icon, the IDs, the output
        /// settings, the project type and the files location. The writer is flushed but not closed,
        /// so the caller's stream stays open.
        /// </summary>
        private void _WriteXml(Stream stream, bool includeSystemLayers)
        {
            XmlTextWriter textWriter = new CustomXmlWriter(stream, System.Text.Encoding.UTF8);
            textWriter.Formatting = Formatting.Indented;

            textWriter.WriteStartDocument();
            textWriter.WriteStartElement("Configuration");
            textWriter.WriteAttributeString("version", String.Format(CultureInfo.InvariantCulture, "{0}.{1}", MajorVersion, MinorVersion));
            textWriter.WriteAttributeString("appVersion", AppSettings.VersionStringWithBuild);
            textWriter.WriteAttributeString("publisher", AppSettings.Publisher);
            // Each handler writes inside an element named after it, which is the name ReadXml uses
            // to route the element back to the handler.
            foreach (IConfigHandler handler in ConfigHandlers)
            {
                textWriter.WriteStartElement(handler.Name);
                // Only Layers receives the includeSystemLayers choice: RollbackChanges passes true
                // and WriteXml passes false.
                if(handler == _layers)
                {
                    _layers.Save(textWriter, includeSystemLayers);
                }
                else
                {
                    handler.Save(textWriter);
                }

                textWriter.WriteEndElement();
            }

            // Save the icon resource
            ResourceIcon.Save(textWriter, _iconResource);

            // Config ID
            textWriter.WriteStartElement(ConfigIdName);
            // The "B" format gives braces and hyphens, upper-cased here, such as
            // {0F8FAD5B-D9CB-469F-A165-70867728950E}. ReadXml parses it back with new Guid.
            textWriter.WriteAttributeString(ValueAttribute, _guidConfigId.ToString("B").ToUpperInvariant());
            textWriter.WriteEndElement();

            // Recipe ID
            if (_guidRecipeId != Guid.Empty)
            {
                // Written only when the ID is non-empty. If the element is absent on load, the
                // value stays Guid.Empty from Reset.
                textWriter.WriteStartElement(RecipeIdName);
                textWriter.WriteAttributeString(ValueAttribute, _guidRecipeId.ToString("B").ToUpperInvariant());
                textWriter.WriteEndElement();
            }

            // Output Location
            textWriter.WriteStartElement(OutputLocationName);
            // Stored relative to the configuration's folder where possible: C:\proj\out next to
            // C:\proj\config.xml is written as .\out.
            textWriter.WriteAttributeString(ValueAttribute, GetRelativePath(OutputLocation));
            textWriter.WriteEndElement();

            // Output File
            textWriter.WriteStartElement(OutputFileName);
            textWriter.WriteAttributeString(ValueAttribute, OutputFile);
            textWriter.WriteEndElement();

            // Project Type
            textWriter.WriteStartElement(ProjectTypeName);
            // Written as the enum name, such as Component. ReadXml parses it case-insensitively.
            textWriter.WriteAttributeString(ValueAttribute, ProjectType.ToString());
            textWriter.WriteEndElement();

            // Omitted while no files root is known.
            if (!string.IsNullOrEmpty(_filesRootPath))
            {
                textWriter.WriteStartElement(FilesLocationName);
                textWriter.WriteAttributeString(ValueAttribute, GetRelativePath(_filesRootPath));
                textWriter.WriteEndElement();
            }

            textWriter.WriteEndElement();
            textWriter.WriteEndDocument();
            textWriter.Flush();
        }

        /// <summary>
        /// Turns a binary-loaded configuration into loose files plus an XML file at configFilePath.
        /// Each shim and layer file is copied out and its source repointed at the copy. System
        /// layers are then dropped, the XML is saved and the backing stream closed. Throws
        /// InvalidOperationException when the configuration was not loaded from binary.
        /// </summary>
        public void Export(string configFilePath)
        {
            if (!LoadedFromBinary)
                throw new InvalidOperationException("Can only export a configuration if it was loaded from an svm or exe");

            // Picks a files folder that does not exist yet. For C:\Out\app.xml the first choice is
            // C:\Out\Files; if that exists, C:\Out\Files-app, and then C:\Out\Files-app-2,
            // Files-app-3 and so on.
            SetConfigurationRootDirPath(LongFile.GetDirectoryName(configFilePath));
            string originalFilesRoot = _filesRootPath;
            if (LongFile.DirectoryExists(originalFilesRoot))
            {
                originalFilesRoot += "-" + Path.GetFileNameWithoutExtension(configFilePath);
            }

            _filesRootPath = originalFilesRoot;
            int attempt = 2;
            while (LongFile.DirectoryExists(_filesRootPath))
            {
                _filesRootPath = originalFilesRoot + "-" + attempt;
                attempt++;
            }

            // Shims are handled first. Their source nodes are copied into the Shims folder and
            // removed from the layers, so the layer loop below does not export them again.
            _ExportShims();

            foreach (Layer layer in _layers)
            {
                // Export all version nodes in layer and change paths on disk
                var layerOutputDirPath = GetFilesPathForLayer(layer.Name);

                foreach (var fileToExport in layer.Filesystem.Files())
                {
                   string newPath = _ExportFile(fileToExport, layerOutputDirPath);
                    // Points the node at the exported copy, so the saved XML refers to the file on
                    // disk.
                    fileToExport.SetSourcePath(newPath);
                }
            }

            // System layers are left out of the exported configuration.
            _layers.ClearSystemLayers();

            // overwrite config path
            Save(configFilePath);
            // Closed only after every file has been copied and the XML saved. LoadedFromBinary is
            // false afterwards.
            _CloseBackingStream();
        }

        /// <summary>
        /// Copies a node's content to a file under exportRoot and returns that file's path. It
        /// keeps the node's path within the layer when exportFullPath is true, or only its name
        /// otherwise. Parent folders are created, and an existing file is overwritten.
        /// </summary>
        private string _ExportFile(VirtualFileNode node, string exportRoot, bool exportFullPath = true)
        {
            string exportPath = Path.Combine(exportRoot, exportFullPath ? node.GetFullPath() : node.Name);

            LongFile.CreateDirectory(LongFile.GetDirectoryName(exportPath));
            using (var outStream = LongFile.Open(exportPath, FileMode.Create))
            {
                node.GetStream().CopyStream(outStream);
            }

            return exportPath;
        }

        /// <summary>
        /// Copies the source file of every startup and shutdown shim into the Shims folder of the
        /// files root, flat by file name, and repoints each shim at its copy. A shim without a
        /// source node throws FileNotFoundException. Nodes leave their layers only after the loop,
        /// so a throw removes none of them.
        /// </summary>
        private void _ExportShims()
        {
            List<VirtualFileNode> shimsToRemove = new List<VirtualFileNode>();
            string outputDirPath = Path.Combine(_filesRootPath, "Shims");
            foreach (Shim shim in StartupShims.Concat(ShutdownShims))
            {
                // find edited file
                VirtualFileNode node = shim.SourceNode;
                if (node is null)
                {
                    throw new FileNotFoundException($"Unable to find source for shim {shim.SourcePath}");
                }

                // update shims source to new export location
                shim.SourcePath = _ExportFile(node, outputDirPath, false);

                shimsToRemove.Add(node);
            }

            // remove shims from layers
            shimsToRemove.ForEach(n => n.RemoveSelf());
        }

        /// <summary>
        /// Replaces each invalid file-name character with '_' and, only in that case, appends '_'
        /// plus a new GUID, so a:b becomes a_b_ followed by a GUID. Names without invalid
        /// characters return unchanged. The GUID differs on every call, so the result for such a
        /// name cannot be repeated.
        /// </summary>
        public static string SanitizeLayerNameForPath(string name)
        {
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                // Default layer name may have invalid path characters
                foreach (char invalidPathChar in Path.GetInvalidFileNameChars())
                {
                    name = name.Replace(invalidPathChar, '_');
                }
                name += $"_{Guid.NewGuid().ToString()}";
            }

            return name;
        }

        /// <summary>
        /// Nulls the field after closing, so later calls do nothing.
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

        /// <summary>
        /// Joins a relative path onto a base segment by segment, splitting only on
        /// Path.DirectorySeparatorChar. Each ".." drops the last segment and each "." is skipped,
        /// so base C:\A\B with ..\C\f gives C:\A\C\f. A null base returns the relative path
        /// unchanged.
        /// </summary>
        private String _AbsolutizePath(String sBasePath, String sRelativePath)
        {
            if (sBasePath == null)
                return sRelativePath;

            String[] aBasePath = sBasePath.Split(Path.DirectorySeparatorChar);
            String[] aRelativePath = sRelativePath.Split(Path.DirectorySeparatorChar);

            var listElements = new List<String>();
            listElements.AddRange(aBasePath);

            foreach (String sElement in aRelativePath)
            {
                if (sElement == "..")
                {
                    // If there are more ".." segments than the list holds, the list empties and
                    // RemoveAt throws ArgumentOutOfRangeException.
                    listElements.RemoveAt(listElements.Count - 1);
                }
                else if (sElement != ".")
                {
                    listElements.Add(sElement);
                }
            }

            var pathBuilder = new StringBuilder(listElements[0]);
            for (int ii = 1; ii < listElements.Count; ++ii)
            {
                pathBuilder.Append(Path.DirectorySeparatorChar);
                pathBuilder.Append(listElements[ii]);
            }

            return pathBuilder.ToString();
        }

        /// <summary>
        /// Makes sAbsolutePath relative to sBasePath by comparing segments case-insensitively. Base
        /// C:\A\B with C:\A\C\d.txt shares two segments and has one base segment left, giving
        /// ..\C\d.txt; base C:\A with C:\A\x gives .\x. If not even the first segment, such as the
        /// drive, matches, the absolute path is returned. An empty base returns the input.
        /// </summary>
        private String _RelativizePath(String sBasePath, String sAbsolutePath)
        {
            if (string.IsNullOrEmpty(sBasePath)) return sAbsolutePath;

            // To build the relative path we do the following:
            // 1. Split the base path into parts (on the directory separator)
            // 2. Split the absolute path into parts (on the directory separator)
            // 3. Count the leading parts both paths have in common
            // 4. Stitch together ".." parts equal to the number of parts remaining
            //    in the base path and the remaining absolute path parts

            // #1
            string[] baseParts = sBasePath.Split(Path.DirectorySeparatorChar);

            // #2
            string[] absoluteParts = sAbsolutePath.Split(Path.DirectorySeparatorChar);

            // #3
            int iMaxCommonIndex = 0;
            for (; iMaxCommonIndex < baseParts.Length && iMaxCommonIndex < absoluteParts.Length; ++iMaxCommonIndex)
            {
                // String.Compare with ignoreCase true compares under the current culture.
                if (String.Compare(baseParts[iMaxCommonIndex], absoluteParts[iMaxCommonIndex], true) != 0)
                    break;
            }

            if (iMaxCommonIndex == 0)
                return sAbsolutePath;

            // #4
            string sResult = "";
            // The base lies entirely within the absolute path, so the result starts from ".".
            if (baseParts.Length - iMaxCommonIndex <= 0)
            {
                sResult = ".";
            }
            else
            {
                for (int i = 0; i < baseParts.Length - iMaxCommonIndex; ++i)
                {
                    sResult = Path.Combine(sResult, "..");
                }
            }

            for (int i = iMaxCommonIndex; i < absoluteParts.Length; ++i)
            {
                sResult = Path.Combine(sResult, absoluteParts[i]);
            }

            return sResult;
        }

        /// <summary>
        /// Rewinds the stream, which must support seeking, and passes it through
        /// ConfigUpgrader.UpgradeIf. Each child element of the root goes to the handler registered
        /// under its name, which must consume the whole element. Otherwise the names below are
        /// handled here, and anything else is skipped with its content. Every exception is wrapped
        /// in InvalidConfigException, and an upgraded stream that differs from the input is
        /// disposed.
        /// </summary>
        protected virtual void ReadXml(Stream streamOriginal)
        {
            // Seek to the beginning so we aren't trying to read from where the stream was last left.
            streamOriginal.Seek(0, SeekOrigin.Begin);
            Stream streamUpgraded = null;
            try
            {
                streamUpgraded = ConfigUpgrader.UpgradeIf(streamOriginal);
                XmlTextReader reader = new XmlTextReader(streamUpgraded);
                // With no resolver, external DTDs and entities named in the file are not fetched.
                reader.XmlResolver = null;
                // Positions the reader on the root element, so the first Read moves into its
                // content.
                reader.MoveToContent();

                while (reader.Read())
                {
                    XmlNodeType t = reader.NodeType;
                    if (t == XmlNodeType.Element)
                    {
                        // Check to see if the reader has a handler for this element.
                        var handler = _hashConfigHandlers[reader.Name] as IConfigHandler;
                        if (handler is not null)
                        {
                            handler.Load(reader);
                            continue;
                        }
                        
                        switch (reader.Name)
                        {
                            // These names set nothing. continue moves on to the next node without
                            // skipping the element's content.
                            case "SuppressILDASM":
                                continue;
                            case "Fwk":
                                continue;
                            // Extracts icons from the file named by the value attribute and keeps
                            // the first. An empty value leaves the icon unchanged.
                            case "IconPath":
                            {
                                string sIcon = reader.GetAttribute(ValueAttribute);
                                if (String.IsNullOrEmpty(sIcon))
                                    break;
                                var icons = ResourceIcon.ExtractAllIcons(sIcon);
                                if (icons.Count > 0)
                                {
                                    _iconResource = icons[0];
                                }

                                break;
                            }
                            case "IconResource":
                                _iconResource = ResourceIcon.Load(reader);
                                break;
                            case ConfigIdName:
                                // new Guid accepts the brace format that _WriteXml writes. A
                                // malformed or missing value throws, and the load fails with
                                // InvalidConfigException.
                                _guidConfigId = new Guid(reader.GetAttribute(ValueAttribute));
                                break;
                            case RecipeIdName:
                                _guidRecipeId = new Guid(reader.GetAttribute(ValueAttribute));
                                break;
                            case OutputLocationName:
                            {
                                // If the value is relative and no Filename is set, or the setter
                                // rejects it, OutputLocation becomes empty instead of failing the
                                // load.
                                try
                                {
                                    OutputLocation = GetAbsolutePathIf(reader.GetAttribute(ValueAttribute));
                                }
                                catch
                                {
                                    OutputLocation = string.Empty;
                                }

                                break;
                            }
                            case OutputFileName:
                                OutputFile = reader.GetAttribute(ValueAttribute);
                                break;
                            case ProjectTypeName:
                            {
                                string projectType = reader.GetAttribute(ValueAttribute);
                                // The value Appliance is read as Application. Other values parse
                                // case-insensitively, and an unknown name fails the whole load.
                                if (projectType == "Appliance")
                                {
                                    projectType = "Application";
                                }

                                ProjectType = (ProjectTypeEnum)Enum.Parse(typeof(ProjectTypeEnum), projectType, true);
                                break;
                            }
                            case FilesLocationName:
                            {
                                // Resolved against BasePath like OutputLocation. A failure leaves
                                // the files root empty, so FilesRootPath derives it from Filename
                                // again later.
                                try
                                {
                                    _filesRootPath = GetAbsolutePathIf(reader.GetAttribute(ValueAttribute));
                                }
                                catch
                                {
                                    _filesRootPath = string.Empty;
                                }

                                break;
                            }
                            default:
                            {
                                // Unknown elements are written to the trace listeners and skipped
                                // along with their children.
                                Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "Skipping unknown element {0}", reader.Name));
                                reader.Skip();
                                break;
                            }
                        }
                    }
                    // Return if we find the end element of the main config
                    else if (t == XmlNodeType.EndElement)
                    {
                        // Handlers and Skip consume whole elements, so an end element reached here
                        // normally closes the root.
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                throw new InvalidConfigException(e);
            }
            finally
            {
                // Cleanup temporary stream if it is not the same instance returned from ConfigUpgrader
                if (streamUpgraded != null && streamUpgraded != streamOriginal)
                {
                    streamUpgraded.Dispose();
                }
            }
        }

        /// <summary>
        /// Reads forward to the next end-element node without tracking depth, so with nested
        /// content it stops at the first inner closing tag.
        /// </summary>
        private void _SkipAssemblies(XmlTextReader reader)
        {
            while (reader.Read())
            {
                XmlNodeType t = reader.NodeType;
                if (t == XmlNodeType.EndElement)
                    break;
            }
        }
        #endregion

        /// <summary>
        /// Null gives false. Otherwise XmlConvert.ToBoolean accepts true, false, 1 and 0, ignoring
        /// surrounding whitespace, and throws FormatException for anything else, including True
        /// with a capital T.
        /// </summary>
        public static bool SafeToBoolean(string s)
        {
            return (s != null && XmlConvert.ToBoolean(s));
        }


        /// <summary>
        /// Fixed in the base class; derived classes may override it.
        /// </summary>
        public virtual string RandomHash => "XenoCode";

        /// <summary>
        /// Version resources for the package: The version resource from the main executable if we have one.
        /// </summary>
        public VersionResource CreateVersionResource()
        {
            // Starts empty and is filled from InheritPE when a derived class supplies one,
            // otherwise from the startup inherit node. With neither, the empty resource is
            // returned.
            VersionResource versionResource = new VersionResource();
            if (StartupFiles.HasInheritNode() || InheritPE != null)
            {
                Stream stm;
                string sName;
                if (InheritPE != null)
                {
                    // Opened read-only from disk. The using block below disposes whichever stream
                    // was chosen.
                    stm = new FileStream(Path.GetFullPath(InheritPE.SourcePath), FileMode.Open, FileAccess.Read);
                    sName = InheritPE.Name;
                }
                else
                {
                    VirtualFileNode fileInherit = StartupFiles.GetInheritNode();
                    stm = fileInherit.GetStream();
                    sName = fileInherit.Name;
                }
                using (stm)
                {
                    versionResource = new VersionResource(stm, sName);
                }
            }
            return versionResource;
        }

        /// <summary>
        /// Convenience overload that builds the version resource first, which may read the startup
        /// file.
        /// </summary>
        public string CreateLiteralSandboxPath()
        {
            return CreateLiteralSandboxPath(CreateVersionResource());
        }

        /// <summary>
        /// Expands tokens in the VM's sandbox location, then collapses doubled backslashes while
        /// keeping a leading \\ for UNC paths. C:\Data\\App becomes C:\Data\App, and \\srv\\share
        /// becomes \\srv\share. Replace makes a single pass, so a run of four backslashes becomes
        /// two.
        /// </summary>
        public string CreateLiteralSandboxPath(VersionResource versionResource)
        {
            string sandbox = this.StandardMetadata.ReplaceTokens(VirtualMachine.SandboxLocation, versionResource);
            if (sandbox.StartsWith(@"\\"))
            {
                sandbox = @"\\" + sandbox.Substring(2).Replace(@"\\", @"\");
            }
            else
            {
                sandbox = sandbox.Replace(@"\\", @"\");
            }
            return sandbox;
        }

        /// <summary>
        /// Sorts these eight collections in place. Save calls this before writing.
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

        /// <summary>
        /// Packs the VM settings into two masks, both starting from zero, with one flag per enabled
        /// boolean. BreakOnDllHashFailure and DontSetOwnerOfSandboxedObjects are always set. AnyCpu
        /// sets PreferX64ForAnyCpu, x86 sets UseX86ForAnyCpu, and x64 sets neither. DiagnosticsMode
        /// comes from Output rather than VirtualMachine.
        /// </summary>
        public void GetFlags(out uint flags, out ulong flagsEx)
        {
            flags = 0;
            flagsEx = 0;

            if (VirtualMachine.ReadOnlyVirtualization)
                flags |= (uint)VmFlag.ReadOnlyVirtualization;
            if (VirtualMachine.ExeOptimization)
                flags |= (uint)VmFlag.ExeOptimization;
            if (VirtualMachine.EnableLegacySecurityPassthrough)
                flags |= (uint)VmFlag.EnableLegacySecurityPassthrough;
            if (VirtualMachine.HookMsi)
                flags |= (uint)VmFlag.HookMsi;
            if (VirtualMachine.NullifyLpcSID)
                flags |= (uint)VmFlag.NullifyLpcSID;
            if (VirtualMachine.DisableDllInjection)
                flags |= (uint)VmFlag.DisableDllInjection;
            if (VirtualMachine.FaultExecutablesIntoSandbox)
                flags |= (uint)VmFlag.FaultExecutablesIntoSandbox;

            if (VirtualMachine.SuppressLogging)
                flags |= (uint)VmFlag.SuppressLogging;
            if (VirtualMachine.SuppressBranding)
                flags |= (uint)VmFlag.SuppressBranding;
            if (VirtualMachine.DisableXenocodeCommandLine)
                flags |= (uint)VmFlag.DisableXenocodeCommandLine;
            if (VirtualMachine.CompressPayload)
                flags |= (uint)VmFlag.CompressPayload;
            if (VirtualMachine.IsolateWindowClasses)
                flags |= (uint)VmFlag.IsolateWindowClasses;
            if (VirtualMachine.DeleteSandbox)
                flags |= (uint)VmFlag.DeleteSandbox;
            if (VirtualMachine.AccurateFolders)
                flags |= (uint)VmFlag.AccurateFolders;
            if (VirtualMachine.NotifyProcessStarts)
                flags |= (uint)VmFlag.NotifyProcessStarts;
            if (VirtualMachine.ForceReadShareFiles)
                flags |= (uint)VmFlag.ForceReadShareFiles;
            if (VirtualMachine.EnableArmadilloShim)
                flags |= (uint)VmFlag.EnableArmadilloShim;
            if (VirtualMachine.EnableAVStubExeShim)
                flags |= (uint)VmFlag.EnableAVStubExeShim;
            if (VirtualMachine.LaunchChildProcsAsUser)
                flags |= (uint)VmFlag.LaunchChildProcsAsUser;
            if (VirtualMachine.ShutdownProcessTree)
                flags |= (uint)VmFlag.ShutdownProcessTree;
            if (VirtualMachine.EnhancedDEPCompatibility)
                flags |= (uint)VmFlag.EnhancedDEPCompatibility;
            if (VirtualMachine.ForceIndicateRunningElevated)
                flags |= (uint)VmFlag.ForceIndicateRunningElevated;

            // Set unconditionally. ApplyFlags does not read these two back.
            flags |= (uint)VmFlag.BreakOnDllHashFailure;
            flags |= (uint)VmFlag.DontSetOwnerOfSandboxedObjects;
            if (VirtualMachine.TargetArchitecture == TargetArchitecture.AnyCpu)
                flags |= (uint)VmFlag.PreferX64ForAnyCpu;
            if (VirtualMachine.TargetArchitecture == TargetArchitecture.x86)
                flags |= (uint)VmFlag.UseX86ForAnyCpu;
            if (VirtualMachine.ChildProcessVirtualization.SpawnVm)
                flags |= (uint)VmFlag.SpawnVm;
            if (VirtualMachine.ChildProcessVirtualization.SpawnComServers)
                flags |= (uint)VmFlag.SpawnComServers;

            // A value cast through uint is cut to 32 bits before being widened. Only members below
            // 2^32 can use that cast, which is why the later members use ulong.
            if (VirtualMachine.HonorWow6464AccessFlag)
                flagsEx |= (uint)VmFlagEx.HonorWow6464AccessFlag;

            if (VirtualMachine.RequireSessionTicket)
                flagsEx |= (uint)VmFlagEx.RequireSessionTicket;
            if (VirtualMachine.SuppressPopups)
                flagsEx |= (uint)VmFlagEx.SuppressPopups;
            if (VirtualMachine.HideShellWindow)
                flagsEx |= (uint)VmFlagEx.HideWindow;

            if (VirtualMachine.EnableActiveDrm)
                flagsEx |= (uint)VmFlagEx.LicensePolicy;
            if (VirtualMachine.DisableAllDrm)
                flagsEx |= (uint)VmFlagEx.DRMPolicy;

            if (Output.DiagnosticMode)
                flagsEx |= (uint)VmFlagEx.DiagnosticsMode;
            if (VirtualMachine.SuppressSandboxCollisionCheck)
                flagsEx |= (uint)VmFlagEx.SuppressSandboxCollision;

            if (VirtualMachine.IsDriverSVM)
                flagsEx |= (uint)VmFlagEx.DriverPolicy;

            if (VirtualMachine.ForceEntryLayerIsolation)
                flagsEx |= (uint)VmFlagEx.ForceEntryLayerIsolation;
            if (VirtualMachine.HttpUrlPassthrough)
                flagsEx |= (uint)VmFlagEx.HttpUrlPassthrough;

            if (VirtualMachine.WaitForChildOnly)
                flagsEx |= (uint)VmFlagEx.WaitForChildOnly;
            if (VirtualMachine.MergeStartupDir)
                flagsEx |= (uint)VmFlagEx.MergeStartupDir;
            if (VirtualMachine.AllowGlobalWindowHooks)
                flagsEx |= (uint)VmFlagEx.AllowGlobalWindowHooks;
            if (VirtualMachine.BreakIdenticalSendMessageRecursion)
                flagsEx |= (uint)VmFlagEx.BreakIdenticalSendMessageRecursion;
            if (VirtualMachine.ExtendedWinXPCompatibility)
                flagsEx |= (uint)VmFlagEx.ExtendedWinXPCompatibility;
            if (VirtualMachine.IsolateProcessNames)
                flagsEx |= (uint)VmFlagEx.IsolateProcessNames;
            if (VirtualMachine.IsolateNonSystemDrives)
                flagsEx |= (uint)VmFlagEx.IsolateNonSystemDrives;
            if (VirtualMachine.IsolateNetworkShares)
                flagsEx |= (uint)VmFlagEx.IsolateNetworkShares;
            if (VirtualMachine.TrimUACManifest)
                flagsEx |= (uint)VmFlagEx.TrimUACManifest;
            if (VirtualMachine.ForceFIPSCompliance)
                flagsEx |= (ulong)VmFlagEx.ForceFIPSCompliance;
            if (VirtualMachine.DisableProxySupportForRouteMaps)
                flagsEx |= (ulong)VmFlagEx.DisableProxySupportForRouteMaps;
            if (VirtualMachine.IsolateDDE)
                flagsEx |= (ulong)VmFlagEx.IsolateDDE;
            if (VirtualMachine.AggressiveRegistrySandboxCachePolicy)
                flagsEx |= (ulong)VmFlagEx.AggressiveRegistrySandboxCachePolicy;
            if (VirtualMachine.ChromiumSupport)
                flagsEx |= (ulong)VmFlagEx.ChromiumSupport;
            if (VirtualMachine.HandleExplorerShellEx)
                flagsEx |= (ulong)VmFlagEx.HandleExplorerShellEx;
        }

        /// <summary>
        /// Reverses GetFlags. Every listed property is assigned, so a clear bit turns its setting
        /// off. The target architecture and the two always-set flags are not restored from the
        /// masks.
        /// </summary>
        public void ApplyFlags(uint flags, ulong flagsEx)
        {
            VirtualMachine.ExeOptimization = (flags & (uint)VmFlag.ExeOptimization) != 0;
            VirtualMachine.EnableLegacySecurityPassthrough = (flags & (uint)VmFlag.EnableLegacySecurityPassthrough) != 0;
            VirtualMachine.ReadOnlyVirtualization = (flags & (uint)VmFlag.ReadOnlyVirtualization) != 0;
            VirtualMachine.CompressPayload = (flags & (uint)VmFlag.CompressPayload) != 0;
            VirtualMachine.SuppressLogging = (flags & (uint)VmFlag.SuppressLogging) != 0;
            VirtualMachine.SuppressBranding = (flags & (uint)VmFlag.SuppressBranding) != 0;
            VirtualMachine.HookMsi = (flags & (uint)VmFlag.HookMsi) != 0;
            VirtualMachine.DisableXenocodeCommandLine = (flags & (uint)VmFlag.DisableXenocodeCommandLine) != 0;
            VirtualMachine.ChildProcessVirtualization.SpawnVm = (flags & (uint)VmFlag.SpawnVm) != 0;
            VirtualMachine.ChildProcessVirtualization.SpawnComServers = (flags & (uint)VmFlag.SpawnComServers) != 0;
            VirtualMachine.IsolateWindowClasses = (flags & (uint)VmFlag.IsolateWindowClasses) != 0;
            VirtualMachine.DeleteSandbox = (flags & (uint)VmFlag.DeleteSandbox) != 0;
            VirtualMachine.AccurateFolders = (flags & (uint)VmFlag.AccurateFolders) != 0;
            VirtualMachine.NotifyProcessStarts = (flags & (uint)VmFlag.NotifyProcessStarts) != 0;
            VirtualMachine.ForceReadShareFiles = (flags & (uint)VmFlag.ForceReadShareFiles) != 0;
            VirtualMachine.EnableArmadilloShim = (flags & (uint)VmFlag.EnableArmadilloShim) != 0;
            VirtualMachine.EnableAVStubExeShim = (flags & (uint)VmFlag.EnableAVStubExeShim) != 0;
            VirtualMachine.LaunchChildProcsAsUser = (flags & (uint)VmFlag.LaunchChildProcsAsUser) != 0;
            VirtualMachine.ShutdownProcessTree = (flags & (uint)VmFlag.ShutdownProcessTree) != 0;
            VirtualMachine.EnhancedDEPCompatibility = (flags & (uint)VmFlag.EnhancedDEPCompatibility) != 0;
            VirtualMachine.ForceIndicateRunningElevated = (flags & (uint)VmFlag.ForceIndicateRunningElevated) != 0;
            VirtualMachine.NullifyLpcSID = (flags & (uint)VmFlag.NullifyLpcSID) != 0;
            VirtualMachine.DisableDllInjection = (flags & (uint)VmFlag.DisableDllInjection) != 0;
            VirtualMachine.FaultExecutablesIntoSandbox = (flags & (uint)VmFlag.FaultExecutablesIntoSandbox) != 0;

            VirtualMachine.HonorWow6464AccessFlag = (flagsEx & (uint)VmFlagEx.HonorWow6464AccessFlag) != 0;

            VirtualMachine.RequireSessionTicket = (flagsEx & (uint)VmFlagEx.RequireSessionTicket) != 0;
            VirtualMachine.SuppressPopups = (flagsEx & (uint)VmFlagEx.SuppressPopups) != 0;
            VirtualMachine.HideShellWindow = (flagsEx & (uint)VmFlagEx.HideWindow) != 0;

            VirtualMachine.EnableActiveDrm = (flagsEx & (uint)VmFlagEx.LicensePolicy) != 0;
            VirtualMachine.DisableAllDrm = (flagsEx & (uint)VmFlagEx.DRMPolicy) != 0;
            Output.DiagnosticMode = (flagsEx & (uint)VmFlagEx.DiagnosticsMode) != 0;
            VirtualMachine.SuppressSandboxCollisionCheck = (flagsEx & (uint)VmFlagEx.SuppressSandboxCollision) != 0;
            VirtualMachine.IsDriverSVM = (flagsEx & (uint)VmFlagEx.DriverPolicy) != 0;

            VirtualMachine.ForceEntryLayerIsolation = (flagsEx & (uint)VmFlagEx.ForceEntryLayerIsolation) != 0;
            VirtualMachine.WaitForChildOnly = (flagsEx & (uint)VmFlagEx.WaitForChildOnly) != 0;
            VirtualMachine.HttpUrlPassthrough = (flagsEx & (uint)VmFlagEx.HttpUrlPassthrough) != 0;
            VirtualMachine.MergeStartupDir = (flagsEx & (uint)VmFlagEx.MergeStartupDir) != 0;
            VirtualMachine.AllowGlobalWindowHooks = (flagsEx & (uint)VmFlagEx.AllowGlobalWindowHooks) != 0;
            VirtualMachine.BreakIdenticalSendMessageRecursion = (flagsEx & (uint)VmFlagEx.BreakIdenticalSendMessageRecursion) != 0;
            VirtualMachine.ExtendedWinXPCompatibility = (flagsEx & (uint)VmFlagEx.ExtendedWinXPCompatibility) != 0;
            VirtualMachine.IsolateProcessNames = (flagsEx & (uint)VmFlagEx.IsolateProcessNames) != 0 ;
            VirtualMachine.IsolateNonSystemDrives = (flagsEx & (uint)VmFlagEx.IsolateNonSystemDrives) != 0;
            VirtualMachine.IsolateNetworkShares = (flagsEx & (uint)VmFlagEx.IsolateNetworkShares) != 0 ;
            VirtualMachine.TrimUACManifest = (flagsEx & (uint)VmFlagEx.TrimUACManifest) != 0;
            VirtualMachine.ForceFIPSCompliance = (flagsEx & (ulong)VmFlagEx.ForceFIPSCompliance) != 0;
            VirtualMachine.DisableProxySupportForRouteMaps = (flagsEx & (ulong)VmFlagEx.DisableProxySupportForRouteMaps) != 0;
            VirtualMachine.IsolateDDE = (flagsEx & (ulong)VmFlagEx.IsolateDDE) != 0;
            VirtualMachine.AggressiveRegistrySandboxCachePolicy = (flagsEx & (ulong)VmFlagEx.AggressiveRegistrySandboxCachePolicy) != 0;
            VirtualMachine.ChromiumSupport = (flagsEx & (ulong)VmFlagEx.ChromiumSupport) != 0;
            VirtualMachine.HandleExplorerShellEx = (flagsEx & (ulong)VmFlagEx.HandleExplorerShellEx) != 0;
        }

        /// <summary>
        /// Collects the names in DisabledVmSettings and sets the bit of every VmFlag or VmFlagEx
        /// member whose name matches exactly, case included. Names that match no member add
        /// nothing, and a name found in both enums sets a bit in both masks.
        /// </summary>
        public void GetDisabledFlags(out uint disabledFlags, out ulong disabledFlagsEx)
        {
            disabledFlags = 0;
            disabledFlagsEx = 0;

            var setOfDisabledSettings = new HashSet<string>();
            foreach (DisabledVmSettings.DisabledVmSetting setting in DisabledVmSettings.List)
            {
                setOfDisabledSettings.Add(setting.Name);
            }

            foreach (var vmFlag in Enum.GetNames(typeof(VmFlag)))
            {
                if (setOfDisabledSettings.Contains(vmFlag))
                {
                    disabledFlags |= (uint)Enum.Parse(typeof(VmFlag), vmFlag, true);
                }
            }

            foreach (var vmFlagEx in Enum.GetNames(typeof(VmFlagEx)))
            {
                if (setOfDisabledSettings.Contains(vmFlagEx))
                {
                    disabledFlagsEx |= (ulong)Enum.Parse(typeof(VmFlagEx), vmFlagEx, true);
                }
            }
        }

        /// <summary>
        /// Rebuilds DisabledVmSettings from the masks. The list is cleared, then one entry named
        /// after each member found by Enum.HasFlag is added, VmFlag members first. HasFlag requires
        /// all of a member's bits, so a combined member is added only when every one of its bits is
        /// set.
        /// </summary>
        public void ApplyDisabledFlags(VmFlag disabledFlags, VmFlagEx disabledFlagsEx)
        {
            DisabledVmSettings.Clear();
            foreach (var vmFlag in Enum.GetValues(typeof(VmFlag)).Cast<VmFlag>())
            {
                if (disabledFlags.HasFlag(vmFlag))
                {
                    DisabledVmSettings.AddDisabledVmSetting(new DisabledVmSettings.DisabledVmSetting(vmFlag.ToString()));
                }
            }
            foreach (var vmFlagEx in Enum.GetValues(typeof(VmFlagEx)).Cast<VmFlagEx>())
            {
                if (disabledFlagsEx.HasFlag(vmFlagEx))
                {
                    DisabledVmSettings.AddDisabledVmSetting(new DisabledVmSettings.DisabledVmSetting(vmFlagEx.ToString()));
                }
            }
        }
    }
}
