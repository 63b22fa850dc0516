/*
 * Holds the settings for building an MSI package from a Configuration: summary fields such as
 * title, subject and author, product identity values, build switches and three GUIDs. Constructors
 * fill in defaults and fresh GUIDs without notifying anyone, while every setter reports a real
 * change to the owning Configuration through MarkChanged. Load and Save exchange the values as
 * attributes of an element that the caller opens and closes. The output path is stored relative on
 * save and resolved on load. CanBuild checks that the required identity values and the
 * configuration's output path are present.
 */
using System;
using System.IO;
using System.Xml;
using System.Runtime.InteropServices;
using PelvaZa.Config.Extensions;
using PelvaZa.Core;

namespace PelvaZa.Config
{
    public class MsiConfig : IConfigHandler
    {

        /// <summary>
        /// Either absolute or empty. The setter rejects relative paths, and Save stores the path
        /// relative to the configuration.
        /// </summary>
        private string _sOutputMsiPath;

        private string _sTitle;

        private string _sSubject;

        private string _sKeywords;

        private string _sProductName;

        private string _sProductVersion;

        private string _sManufacturer;

        /// <summary>
        /// Kept as text. The final constructor substitutes "1033" for null or empty, but Load takes
        /// the attribute verbatim, even an empty one.
        /// </summary>
        private string _sProductLanguage;

        private string _sAuthor;

        private string _sDescription;

        private string _sManufacturerUrl;

        /// <summary>
        /// false when built through the parameterless constructor.
        /// </summary>
        private bool _fAutoBuild;

        /// <summary>
        /// true when built through the parameterless constructor.
        /// </summary>
        private bool _fIsolatePerUser;

        private string _sApplicationFolder;

        /// <summary>
        /// true when built through the parameterless constructor.
        /// </summary>
        private bool _fUpgradePreviousVersion;

        /// <summary>
        /// The product, upgrade and component GUIDs default to new random values per instance
        /// unless Load or the full constructor supplies them, so two fresh objects hold different
        /// codes.
        /// </summary>
        private Guid _guidProductCode;

        private Guid _guidUpgradeCode;

        private Guid _guidComponentId;

        /// <summary>
        /// Shared by all instances and read only while the parameterless constructor runs. Changing
        /// it later leaves existing objects untouched.
        /// </summary>
        private static string s_sDefaultDescription = string.Empty;

        /// <summary>
        /// The owning configuration, set once in the constructor. Setters call its MarkChanged, and
        /// Load and Save use it for path conversion, so those calls need it to be non-null.
        /// </summary>
        private Configuration _config;

        /// <summary>
        /// Reported by Changed and cleared by ResetChanged. The setters in this class signal
        /// through the Configuration instead of through this flag.
        /// </summary>
        private bool _fChanged;

        public static string DefaultDescription
        {
            get
            {
                return s_sDefaultDescription;
            }

            set
            {
                s_sDefaultDescription = value;
            }
        }

        public string OutputMsiPath
        {
            get { return _sOutputMsiPath; }
            set
            {
                // The rooted-path check runs before the equality test, so even reassigning a
                // current relative value throws. Null and empty are accepted and clear the path.
                // For example, "C:\out\setup.msi" passes, while "out\setup.msi" throws
                // ArgumentException.
                if (!string.IsNullOrEmpty(value) && !Path.IsPathRooted(value))
                    throw new ArgumentException("Must specify absolute path.");
                // As with every setter here, MarkChanged runs only for a differing value and
                // before the field changes.
                if (value != _sOutputMsiPath)
                {
                    _config.MarkChanged();
                    _sOutputMsiPath = value;
                }
            }
        }

        public string Title
        {
            get { return _sTitle; }
            set
            {
                if (value != _sTitle)
                {
                    _config.MarkChanged();
                    _sTitle = value;
                }
            }
        }

        public string Subject
        {
            get { return _sSubject; }
            set
            {
                if (value != _sSubject)
                {
                    _config.MarkChanged();
                    _sSubject = value;
                }
            }
        }

        public string Keywords
        {
            get { return _sKeywords; }
            set
            {
                if (value != _sKeywords)
                {
                    _config.MarkChanged();
                    _sKeywords = value;
                }
            }
        }

        public string ProductName
        {
            get { return _sProductName; }
            set
            {
                if (value != _sProductName)
                {
                    _config.MarkChanged();
                    _sProductName = value;
                }
            }
        }

        public string ProductVersion
        {
            get { return _sProductVersion; }
            set
            {
                if (value != _sProductVersion)
                {
                    _config.MarkChanged();
                    _sProductVersion = value;
                }
            }
        }

        public string Manufacturer
        {
            get { return _sManufacturer; }
            set
            {
                if (value != _sManufacturer)
                {
                    _config.MarkChanged();
                    _sManufacturer = value;
                }
            }
        }

        public string ProductLanguage
        {
            get { return _sProductLanguage; }
            set
            {
                if (value != _sProductLanguage)
                {
                    _config.MarkChanged();
                    _sProductLanguage = value;
                }
            }
        }

        public string Author
        {
            get { return _sAuthor; }
            set
            {
                if (value != _sAuthor)
                {
                    _config.MarkChanged();
                    _sAuthor = value;
                }
            }
        }

        public string Description
        {
            get { return _sDescription; }
            set
            {
                if (value != _sDescription)
                {
                    _config.MarkChanged();
                    _sDescription = value;
                }
            }
        }

        public string ManufacturerUrl
        {
            get { return _sManufacturerUrl; }
            set
            {
                if (value != _sManufacturerUrl)
                {
                    _config.MarkChanged();
                    _sManufacturerUrl = value;
                }
            }
        }

        public bool AutoBuild
        {
            get { return _fAutoBuild; }
            set
            {
                if (value != _fAutoBuild)
                {
                    _config.MarkChanged();
                    _fAutoBuild = value;
                }
            }
        }

        public bool IsolatePerUser
        {
            get { return _fIsolatePerUser; }
            set
            {
                if (value != _fIsolatePerUser)
                {
                    _config.MarkChanged();
                    _fIsolatePerUser = value;
                }
            }
        }

        public string ApplicationFolder
        {
            get { return _sApplicationFolder; }
            set
            {
                if (value != _sApplicationFolder)
                {
                    _config.MarkChanged();
                    _sApplicationFolder = value;
                }
            }
        }

        public bool UpgradePreviousVersion
        {
            get { return _fUpgradePreviousVersion; }
            set
            {
                if (value != _fUpgradePreviousVersion)
                {
                    _config.MarkChanged();
                    _fUpgradePreviousVersion = value;
                }
            }
        }

        public Guid ProductCode
        {
            get { return _guidProductCode; }
            set
            {
                // Guids compare by value, so assigning an equal Guid does not mark the
                // configuration changed.
                if (value != _guidProductCode)
                {
                    _config.MarkChanged();
                    _guidProductCode = value;
                }
            }
        }

        public Guid UpgradeCode
        {
            get { return _guidUpgradeCode; }
            set
            {
                if (value != _guidUpgradeCode)
                {
                    _config.MarkChanged();
                    _guidUpgradeCode = value;
                }
            }
        }

        public Guid ComponentId
        {
            get { return _guidComponentId; }
            set
            {
                if (value != _guidComponentId)
                {
                    _config.MarkChanged();
                    _guidComponentId = value;
                }
            }
        }

        public Configuration Config
        {
            get { return _config; }
        }

        /// <summary>
        /// All four strings must be non-null and non-empty. A configuration with product name,
        /// version and manufacturer set but no calculated output path still returns false.
        /// </summary>
        public bool CanBuild
        {
            get
            {
                return !string.IsNullOrEmpty(_sProductName) &&
                    !string.IsNullOrEmpty(_sProductVersion) &&
                    !string.IsNullOrEmpty(_sManufacturer) &&
                    !string.IsNullOrEmpty(_config.CalculatedOutputFilePath);
            }
        }

        /// <summary>
        /// Passes empty strings everywhere except the static default description, with auto-build
        /// off, per-user isolation on and upgrade of previous versions on. It chains on so that
        /// three new GUIDs are generated.
        /// </summary>
        public MsiConfig(Configuration config) :
            this(config, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty,
            string.Empty, string.Empty, string.Empty, s_sDefaultDescription, string.Empty, false, true, string.Empty, true)
        {
        }

        /// <summary>
        /// Generates three independent GUIDs with Guid.NewGuid and forwards every other argument
        /// unchanged.
        /// </summary>
        public MsiConfig(Configuration config, string sOutputMsiPath, string sTitle, string sSubject,
            string sKeywords, string sProductName, string sProductVersion, string sManufacturer,
            string sProductLanguage, string sAuthor, string sDescription, string sManufacturerUrl,
            bool fAutoBuild, bool fIsolatePerUser, string sApplicationFolder, bool fUpgradePreviousVersion) :
            this(config, sOutputMsiPath, sTitle, sSubject, sKeywords, sProductName, sProductVersion, sManufacturer,
            sProductLanguage, sAuthor, sDescription, sManufacturerUrl, fAutoBuild, fIsolatePerUser,
            sApplicationFolder, fUpgradePreviousVersion, Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid())
        {
        }

        /// <summary>
        /// Assigns fields directly, so construction never calls MarkChanged. Three fallbacks apply:
        /// an empty title takes the product name, an empty language becomes "1033", and an empty
        /// author takes the manufacturer. Through the parameterless path all three sources are
        /// empty, so title and author stay empty and only the language is filled.
        /// </summary>
        public MsiConfig(Configuration config, string sOutputMsiPath, string sTitle, string sSubject,
            string sKeywords, string sProductName, string sProductVersion, string sManufacturer,
            string sProductLanguage, string sAuthor, string sDescription, string sManufacturerUrl,
            bool fAutoBuild, bool fIsolatePerUser, string sApplicationFolder, bool fUpgradePreviousVersion,
            Guid guidProductCode, Guid guidUpgradeCode, Guid guidComponentId)
        {
            _config = config;
            _sOutputMsiPath = sOutputMsiPath;
            _sTitle = (string.IsNullOrEmpty(sTitle) ? sProductName : sTitle);
            _sSubject = sSubject;
            _sKeywords = sKeywords;
            _sProductName = sProductName;
            _sProductVersion = sProductVersion;
            _sManufacturer = sManufacturer;
            _sProductLanguage = (string.IsNullOrEmpty(sProductLanguage) ? "1033" : sProductLanguage);
            _sAuthor = (string.IsNullOrEmpty(sAuthor) ? sManufacturer : sAuthor);
            _sDescription = sDescription;
            _sManufacturerUrl = sManufacturerUrl;
            _fAutoBuild = fAutoBuild;
            _sApplicationFolder = sApplicationFolder;
            _fUpgradePreviousVersion = fUpgradePreviousVersion;
            _fIsolatePerUser = fIsolatePerUser;
            _guidProductCode = guidProductCode;
            _guidUpgradeCode = guidUpgradeCode;
            _guidComponentId = guidComponentId;
        }

        /// <summary>
        /// Fixed identifier that this handler reports through IConfigHandler.
        /// </summary>
        public string Name
        {
            get { return "Msi"; }
        }

        public bool Changed
        {
            get { return _fChanged; }
        }

        /// <summary>
        /// Expects the reader on the element whose attributes Save wrote. Each attribute overwrites
        /// its field only when present, so missing ones keep the constructor values, including the
        /// freshly generated GUIDs. Fields are written directly, so loading marks nothing changed.
        /// </summary>
        public void Load(XmlTextReader reader)
        {
            var attVal = reader.GetAttribute("outputMsiPath");
            if (attVal != null)
                _sOutputMsiPath = Config.GetAbsolutePathIf(attVal);

            attVal = reader.GetAttribute("title");
            // Only a missing attribute is skipped. An empty title in the file does overwrite the
            // field, and it is not replaced by the product name here.
            if (attVal != null)
                _sTitle = attVal;

            attVal = reader.GetAttribute("subject");
            if (attVal != null)
                _sSubject = attVal;

            attVal = reader.GetAttribute("keywords");
            if (attVal != null)
                _sKeywords = attVal;

            attVal = reader.GetAttribute("productName");
            if (attVal != null)
                _sProductName = attVal;

            attVal = reader.GetAttribute("productVersion");
            if (attVal != null)
                _sProductVersion = attVal;

            attVal = reader.GetAttribute("manufacturer");
            if (attVal != null)
                _sManufacturer = attVal;

            attVal = reader.GetAttribute("productLanguage");
            if (attVal != null)
                _sProductLanguage = attVal;

            attVal = reader.GetAttribute("author");
            if (attVal != null)
                _sAuthor = attVal;

            attVal = reader.GetAttribute("description");
            if (attVal != null)
                _sDescription = attVal;

            attVal = reader.GetAttribute("manufacturerUrl");
            if (attVal != null)
                _sManufacturerUrl = attVal;

            attVal = reader.GetAttribute("autoBuild");
            // bool.Parse accepts true or false in any letter case, so the True and False written
            // by Save read back correctly. Any other text throws FormatException.
            if (attVal != null)
                _fAutoBuild = bool.Parse(attVal);

            attVal = reader.GetAttribute("isolatePerUser");
            if (attVal != null)
                _fIsolatePerUser = bool.Parse(attVal);

            attVal = reader.GetAttribute("applicationFolder");
            if (attVal != null)
                _sApplicationFolder = attVal;

            attVal = reader.GetAttribute("upgradePreviousVersion");
            if (attVal != null)
                _fUpgradePreviousVersion = bool.Parse(attVal);

            attVal = reader.GetAttribute("productCode");
            // new Guid accepts the braced uppercase form that Save writes. Malformed text throws
            // FormatException, and the attributes after it stay unread.
            if (attVal != null)
                _guidProductCode = new Guid(attVal);

            attVal = reader.GetAttribute("upgradeCode");
            if (attVal != null)
                _guidUpgradeCode = new Guid(attVal);

            attVal = reader.GetAttribute("componentId");
            if (attVal != null)
                _guidComponentId = new Guid(attVal);

            // Child elements carry no settings. Each one is handed to SkipUnknownElement, and the
            // loop ends at the first EndElement.
            if (!reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        reader.SkipUnknownElement("MsiConfig");
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Writes attributes only, with no start or end element. The caller must already have
        /// opened the element and must close it afterwards, and Load expects that same element.
        /// </summary>
        public void Save(XmlTextWriter writer)
        {
            writer.WriteAttributeString("outputMsiPath", Config.GetRelativePath(_sOutputMsiPath));
            writer.WriteAttributeString("title", _sTitle);
            writer.WriteAttributeString("subject", _sSubject);
            writer.WriteAttributeString("keywords", _sKeywords);
            writer.WriteAttributeString("productName", _sProductName);
            writer.WriteAttributeString("productVersion", _sProductVersion);
            writer.WriteAttributeString("manufacturer", _sManufacturer);
            writer.WriteAttributeString("productLanguage", _sProductLanguage);
            writer.WriteAttributeString("author", _sAuthor);
            writer.WriteAttributeString("description", _sDescription);
            writer.WriteAttributeString("manufacturerUrl", _sManufacturerUrl);
            // bool.ToString yields True or False, which bool.Parse in Load reads back.
            writer.WriteAttributeString("autoBuild", _fAutoBuild.ToString());
            writer.WriteAttributeString("isolatePerUser", _fIsolatePerUser.ToString());
            writer.WriteAttributeString("applicationFolder", _sApplicationFolder);
            writer.WriteAttributeString("upgradePreviousVersion", _fUpgradePreviousVersion.ToString());
            // Format "B" gives braces and hyphens, as in {xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx},
            // and ToUpper makes the hex digits uppercase.
            writer.WriteAttributeString("productCode", _guidProductCode.ToString("B").ToUpper());
            writer.WriteAttributeString("upgradeCode", _guidUpgradeCode.ToString("B").ToUpper());
            writer.WriteAttributeString("componentId", _guidComponentId.ToString("B").ToUpper());
        }

        /// <summary>
        /// Clears only the local flag and leaves the Configuration's own change state untouched.
        /// </summary>
        public void ResetChanged()
        {
            _fChanged = false;
        }
    }
}
