/*
 * Builds and caches the list of custom package descriptions found as .xlayer and .svm files under
 * a publisher's Components folder in the user's Personal folder. The first call to
 * GetCustomPackages fills a static list by passing each file path to GetDescription.
 * GetDescription reads the package configuration and either returns the description already
 * registered for the same name, x86 platform and version, or fills a new one from the file's
 * metadata. Files that fail to load are skipped, and the optional callback is invoked once for
 * each of them.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PelvaZa.Config
{
    public class CustomPackages
    {
        /// <summary>
        /// Invoked with no arguments for each package file whose description could not be read.
        /// </summary>
        public delegate void XLayerUpgradeCallback();

        /// <summary>
        /// Filled once and shared by all callers, so later calls return the same list whatever
        /// publisher or callback they pass.
        /// </summary>
        private static List<PackageDescription> _listCustomPackages;
        public static List<PackageDescription> GetCustomPackages(string sPublisher)
        {
            return GetCustomPackages(sPublisher, null);
        }

        public static string ConstructCustomPackagePath(string sPublisher)
        {
            // For publisher "Pub" this gives "<Personal folder>\Pub\Components".
            return Path.Combine(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), sPublisher), "Components");
        }

        public static List<PackageDescription> GetCustomPackages(string sPublisher, XLayerUpgradeCallback callback)
        {
            // Only the first call scans the disk. A missing folder caches an empty list, so a
            // folder created later is not picked up.
            if (_listCustomPackages == null)
            {
                _listCustomPackages = new List<PackageDescription>();

                string sCustomPackagePath = ConstructCustomPackagePath(sPublisher);
                if(!Directory.Exists(sCustomPackagePath))
                {
                    return _listCustomPackages;
                }

                List<string> packages = new List<string>();
                // All .xlayer files are added before any .svm file, which sets the order of the
                // resulting list.
                packages.AddRange(Directory.GetFiles(sCustomPackagePath, "*.xlayer"));
                packages.AddRange(Directory.GetFiles(sCustomPackagePath, "*.svm"));

                foreach (string sPath in packages)
                {
                    try
                    { 
                        _listCustomPackages.Add(GetDescription(sPath));
                    }
                    catch (Exception)
                    {
                        // The failing file is left out of the list, and scanning continues with
                        // the next one.
                        if(callback != null)
                        {
                            callback();
                        }
                    }
                }
            }

            return _listCustomPackages;
        }

        public static PackageDescription GetDescription(string sPath)
        {
            using (Configuration packageConfig = ConfigStreamerBinary.GetPackageConfig(sPath, true, false))
            {
                PackageDescription packageDescription = null;

                // A blank title falls back to the file name, so "...\Tools.svm" with no title gets
                // the name "Tools".
                string name = !string.IsNullOrEmpty(packageConfig.StandardMetadata.Title) ?
                    packageConfig.StandardMetadata.Title : Path.GetFileNameWithoutExtension(sPath);

                // It shouldn't be possible to have two custom components with the 
                // same name and version, blindly override one of them
                if (PackageDescription.ContainsPackageDescription(name, PackagePlatform.x86, packageConfig.StandardMetadata.Version))
                {
                    // The description registered first keeps its path and metadata, and this
                    // file's values are not applied.
                    packageDescription = PackageDescription.GetPackageDescription(name, PackagePlatform.x86, packageConfig.StandardMetadata.Version);
                }
                else
                {
                    packageDescription = PackageDescription.GetPackageDescription(name, PackagePlatform.x86, packageConfig.StandardMetadata.Version);
                    // Only a description that did not already exist takes its cache path and
                    // metadata from this package.
                    packageDescription.CachePath = sPath;
                    packageDescription.Publisher = packageConfig.StandardMetadata.Publisher;
                    packageDescription.Description = packageConfig.StandardMetadata.Description;
                    packageDescription.Website = packageConfig.StandardMetadata.Website;
                }

                return packageDescription;
            }
        }
    }
}
