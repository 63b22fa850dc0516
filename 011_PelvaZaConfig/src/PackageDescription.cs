/*
 * Describes software packages by name, platform, version and revision, and keeps a process-wide,
 * case-insensitive registry so that each name/platform/version triple maps to one shared instance.
 * GetPackageDescription creates and registers an entry on its first request and returns that same
 * object afterwards. When it registers a Java entry, it also records the highest Java version
 * seen, which JavaHeadVersion exposes. Cache file paths combine the user's local application data
 * folder, a per-publisher folder and a file name built from the package's identity. The static
 * constructor sets up the shared tables before any static member is used.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PelvaZa.Config
{
    public class PackageDescription : IEula
    {
        /// <summary>
        /// Set once by the static constructor to the current user's LocalApplicationData folder; it
        /// is the root of PackageCachePath.
        /// </summary>
        private static readonly string c_CachedLocalApplicationData;

        public const string MSNetName = "MSNet";
        public const string MSNetVersion11 = "1.1.4322";
        public const string MSNetVersion20 = "2.0.50727";
        public const string MSNetVersion30 = "3.0";
        public const string MSNetVersion35 = "3.5";
        public const string MSNetVersion35SP1 = "3.5SP1";
        public const string MSNetVersion35ClientProfile = "3.5ClientProfile";
        public const string MSNetVersion40 = "4.0.30319";
        public const string MSNetVersion401 = "4.0.30319Update1";
        public const string MSNetVersion402 = "4.0.30319Update2";
        public const string MSNetVersion403 = "4.0.30319Update3";
        public const string MSNetVersion451 = "4.5.1";

        public const string FlashName = "Flash";
        public const string FlashVersion9 = "9.0.115.0";
        public const string FlashVersion14 = "14.0.0.125";

        public const string ShockwaveName = "Shockwave";
        public const string ShockwaveVersion10 = "10.1.4";

        public const string ReaderName = "AdobeReader";
        public const string ReaderVersion812 = "8.1.2";
        public const string ReaderVersion90 = "9.0";
        public const string ReaderVersion110 = "11.0";

        public const string DirectXName = "DX";
        public const string DirectXVersion9 = "9.0c";

        public const string JavaName = "Java";
        internal const string JavaVersion5 = "1.5.0.140";
        internal const string JavaVersion6 = "1.6.0.30";

        public const string MSSqlName = "MSSql";
        public const string MSSql2005ExpressVersion = "2005Express";

        /// <summary>
        /// A revision of -1 means unset. Key and GetDefaultCachePath use it as is, so an unset
        /// revision appears as "-1" in both.
        /// </summary>
        public const int UninitializedRevision = -1;

#region XMLTAG

        public string Name;
        public PackagePlatform Platform;
        public string Version;
        public int Revision = UninitializedRevision;
        public string Description;
        public string ShortDescription;
        public PackageType Type;
        public bool EnforcePlatform;

        /// <summary>
        /// The per-instance property bag uses the default, case-sensitive comparer; AddProperty
        /// throws ArgumentException if the key is already present.
        /// </summary>
        private Dictionary<string, string> _props = new Dictionary<string, string>();

        #endregion

        /// <summary>
        /// Keyed by GetKey and compared case-insensitively with the invariant culture, so "java"
        /// and "Java" find the same entry.
        /// </summary>
        private static Dictionary<string, PackageDescription> _tblDescriptions;
        /// <summary>
        /// The highest Java version registered so far; it stays null until a Java entry is
        /// registered and is not lowered by RemovePackageDescription.
        /// </summary>
        private static Version _javaHeadVersion;

        public static string PackageCachePath
        {
            get
            {
                // The result still holds the "{0}" placeholder, so callers must string.Format it
                // with a publisher, as GetDefaultCachePath does.
                return Path.Combine(c_CachedLocalApplicationData, @"{0}\PackageCache");
            }
        }

        public static string JavaHeadVersion
        {
            get
            {
                if (_javaHeadVersion == null)
                    return null;

                return _javaHeadVersion.ToString();
            }
        }

        private string _sPublisher;
        public string Publisher
        {
            get { return _sPublisher; }
            set { _sPublisher = value; }
        }

        private string _sWebsite;
        public string Website
        {
            get { return _sWebsite; }
            set { _sWebsite = value; }
        }

        private string _sEula;
        public string Eula
        {
            get { return _sEula; }
            set { _sEula = value; }
        }

        /// <summary>
        /// False while the cache path is empty (its initial value); true once a non-empty path is
        /// assigned.
        /// </summary>
        public bool Cached
        {
            get { return !string.IsNullOrEmpty(_sCachePath); }
        }

#region PCACHETAG

        public string _sCachePath = string.Empty;
        public string CachePath
        {
            get { return _sCachePath; }
            set { _sCachePath = value; }
        }

#endregion

        public string Key
        {
            get { return string.Format("{0}||{1}||{2}||", Name, Version, Revision); }
        }

        public string GetDefaultCachePath(string sPublisher)
        {
            return Path.Combine(
                string.Format(PackageCachePath, sPublisher),
                string.Format("{0}_{1}_{2}_{3}.svm", Name, Platform, Version, Revision));
        }

        /// <summary>
        /// Returns true if the current <see cref="PackageDescription"/> target architecture is compatible with the
        /// specified call <see cref="TargetArchitecture"/>.
        /// </summary>
        /// <param name="targetArch">The target architecture.</param>
        public bool ValidPackageTargetArchitecture(TargetArchitecture targetArch)
        {
            // Without enforcement, every target architecture is accepted whatever Platform says.
            if (!EnforcePlatform)
            {
                // Same as PackagePlatform.any.
                return true;
            }

            switch (targetArch)
            {
                // AnyCpu is handled like x64, so a package marked x86 is rejected for an AnyCpu
                // target.
                case TargetArchitecture.x64:
                case TargetArchitecture.AnyCpu:
                    if (Platform == PackagePlatform.x64 || Platform == PackagePlatform.any)
                        return true;
                    break;
                case TargetArchitecture.x86:
                    if (Platform == PackagePlatform.x86 || Platform == PackagePlatform.any)
                        return true;
                    break;
                case TargetArchitecture.Arm64:
                    if (Platform == PackagePlatform.arm64 || Platform == PackagePlatform.any)
                        return true;
                    break;
                // Architectures not listed above never match.
                default:
                    return false;
            }
            // Reached when a listed architecture did not match Platform.
            return false;
        }

        static private List<PackageDescription> _listPackages;
        static public List<PackageDescription> Packages
        {
            get { return _listPackages; }
        }

        static PackageDescription()
        {
            c_CachedLocalApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            _javaHeadVersion = null;
            _listPackages = new List<PackageDescription>();
            _tblDescriptions = new Dictionary<string, PackageDescription>(StringComparer.InvariantCultureIgnoreCase);
        }

        public static PackageDescription GetPackageDescription(
            string sName, PackagePlatform platform, string sVersion)
        {
            string tok = GetKey(sName, platform.ToString(), sVersion);

            // Only the first request for a triple builds an object; later calls with the same
            // triple in any casing return the stored instance unchanged.
            if (!_tblDescriptions.ContainsKey(tok))
            {
                PackageDescription pkgDesc = new PackageDescription();
                pkgDesc.Name = sName;
                pkgDesc.Platform = platform;
                pkgDesc.Version = sVersion;

                _tblDescriptions.Add(tok, pkgDesc);

                if (sName == JavaName)
                {
                    // Version parsing throws for strings that are not dotted numbers. Because Add
                    // has already run, the entry stays registered even then.
                    Version vJava = new Version(sVersion);

                    if (_javaHeadVersion == null || vJava > _javaHeadVersion)
                        _javaHeadVersion = vJava;
                }
            }

            return _tblDescriptions[tok];
        }

        public static void RemovePackageDescription(PackageDescription desc)
        {
            string tok = GetKey(desc.Name, desc.Platform.ToString(), desc.Version);
            // Only the lookup entry is dropped. A later GetPackageDescription with the same triple
            // builds a new instance, and JavaHeadVersion is not recalculated.
            _tblDescriptions.Remove(tok);
        }

        public static bool ContainsPackageDescription(
            string sName, PackagePlatform platform, string sVersion)
        {
            string tok = GetKey(sName, platform.ToString(), sVersion);
            return _tblDescriptions.ContainsKey(tok);
        }

        private static string GetKey(string sName, string platform, string sVersion)
        {
            return sName + platform + sVersion;
        }

        public override string ToString()
        {
            return Name + " " + Version + " " + Platform;
        }

        public void AddProperty(string key, string value)
        {
            _props.Add(key, value);
        }

        /// <summary>
        /// A missing key gives null rather than an exception, so callers cannot tell a missing key
        /// from a stored null value.
        /// </summary>
        public string GetProperty(string key)
        {
            if (!_props.ContainsKey(key))
                return null;

            return _props[key];
        }
    }

}
