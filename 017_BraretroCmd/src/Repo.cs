/*
 * Declares the repository metadata types, which are serialized under the names given in their
 * DataMember attributes. Repo finds its newest release by parsing tags as versions and defines
 * value equality and hashing over most of its fields. Verb and Service compare and hash by all of
 * their own string fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Braretro.Cmd.Images;

namespace Braretro.Cmd
{
    [DataContract]
    public class Repo : IEquatable<Repo>
    {
        [DataMember(Name = "created")] public string Created;

        [DataMember(Name = "updated")] public string Updated;

        [DataMember(Name = "readme")] public string Readme;

        [DataMember(Name = "eula")] public string Eula;

        [DataMember(Name = "description")] public string Description;

        [DataMember(Name = "launchConfig")] public Hub.AppConfig LaunchConfig;

        [DataMember(Name = "name")] public string Name;

        [DataMember(Name = "owner")] public string Owner;

        [DataMember(Name = "ownerFullName")] public string OwnerFullName;

        [DataMember(Name = "size")] public long Size;

        [DataMember(Name = "releases")] public string[] Releases;

        [DataMember(Name = "iconUrl")] public string IconUrl;

        [DataMember(Name = "iconFullUrl")] public string IconFullUrl;

        [DataMember(Name = "launchLocation")] public string LaunchLocation;

        [DataMember(Name = "displayName")] public string DisplayName;

        [DataMember(Name = "iconSettings")] public IconSettings IconSettings;

        /// <summary>
        /// Public is false and FileExtensions and Services are null unless serialized data or the
        /// caller sets them.
        /// </summary>
        [DataMember(Name = "public")] public bool Public = false;

        [DataMember(Name = "fileExtensions")] public ShellRegistrationEntry[] FileExtensions = null;

        [DataMember(Name = "services")] public Service[] Services = null;


        /// <summary>
        /// Releases must be non-null here, because Select throws on null. The sequence is lazy, so
        /// each enumeration builds new Release objects.
        /// </summary>
        public IEnumerable<Release> GetTagObjs()
        {
            return Releases.Select(t => new Release(t));
        }

        /// <summary>
        /// A null or empty Releases gives null without scanning.
        /// </summary>
        public string GetLatestVersionTag()
        {
            if (Releases == null || Releases.Length == 0)
            {
                return null;
            }

            return LatestVersionTag(Releases);
        }

        /// <summary>
        /// Version.TryParse needs at least major.minor with numeric parts, so "1", "v1.2" or "beta"
        /// are skipped. Versions compare numerically, so { "1.2", "1.10", "beta" } yields "1.10".
        /// Because the test is strict, equal versions keep the earlier tag. The result is null when
        /// no tag parses.
        /// </summary>
        public static string LatestVersionTag(string[] tags)
        {
            string latest = null;
            Version latestVersion = null;
            foreach (var tag in tags)
            {
                Version v;
                if (Version.TryParse(tag, out v))
                {
                    if (latestVersion == null || v > latestVersion)
                    {
                        latestVersion = v;
                        latest = tag;
                    }
                }
            }

            return latest;
        }

        public override bool Equals(object obj)
        {
            var other = obj as Repo;
            if (other == null)
            {
                return false;
            }

            return Equals(other);
        }

        /// <summary>
        /// String fields compare with ==, which is ordinal and case-sensitive. LaunchConfig,
        /// LaunchLocation and Services take no part in equality, so repos that differ only there
        /// count as equal.
        /// </summary>
        public bool Equals(Repo other)
        {
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            if (ReferenceEquals(other, null))
            {
                return false;
            }

            if (Created != other.Created)
            {
                return false;
            }

            if (Updated != other.Updated)
            {
                return false;
            }

            if (Readme != other.Readme)
            {
                return false;
            }

            if (Eula != other.Eula)
            {
                return false;
            }

            if (Description != other.Description)
            {
                return false;
            }

            if (Name != other.Name)
            {
                return false;
            }

            if (Owner != other.Owner)
            {
                return false;
            }

            if (OwnerFullName != other.OwnerFullName)
            {
                return false;
            }

            if (Size != other.Size)
            {
                return false;
            }

            // A null array is replaced by an empty one, so a null FileExtensions or Releases
            // equals an empty one.
            var fileExA = FileExtensions ?? new ShellRegistrationEntry[0];
            var fileExB = other.FileExtensions ?? new ShellRegistrationEntry[0];

            var releasesA = Releases ?? new string[0];
            var releasesB = other.Releases ?? new string[0];

            // Both null gives true through ReferenceEquals. If only this side is null the result
            // stays false; otherwise IconSettings.Equals decides.
            var settingsEquals = ReferenceEquals(IconSettings, other.IconSettings);
            if (!settingsEquals && IconSettings != null)
            {
                settingsEquals = IconSettings.Equals(other.IconSettings);
            }

            // SequenceEqual is order-sensitive and calls each element's Equals, so the same
            // releases in another order make the repos unequal.
            return releasesA.SequenceEqual(releasesB) && IconUrl == other.IconUrl && IconFullUrl == other.IconFullUrl &&
                   DisplayName == other.DisplayName &&
                   settingsEquals && Public == other.Public && fileExA.SequenceEqual(fileExB);
        }

        /// <summary>
        /// Hashes the same fields Equals compares and skips nulls, which keeps equal repos at equal
        /// hashes, including null versus empty arrays. XOR ignores order and cancels equal pairs,
        /// so Releases of ["1.0", "1.0"] adds nothing, just like null.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 0;
            if (Created != null)
            {
                hash ^= Created.GetHashCode();
            }

            if (Updated != null)
            {
                hash ^= Updated.GetHashCode();
            }

            if (Readme != null)
            {
                hash ^= Readme.GetHashCode();
            }

            if (Eula != null)
            {
                hash ^= Eula.GetHashCode();
            }

            if (Description != null)
            {
                hash ^= Description.GetHashCode();
            }

            if (Name != null)
            {
                hash ^= Name.GetHashCode();
            }

            if (Owner != null)
            {
                hash ^= Owner.GetHashCode();
            }

            if (OwnerFullName != null)
            {
                hash ^= OwnerFullName.GetHashCode();
            }

            hash ^= Size.GetHashCode();
            if (Releases != null)
            {
                foreach (var release in Releases)
                {
                    hash ^= release.GetHashCode();
                }
            }

            if (IconUrl != null)
            {
                hash ^= IconUrl.GetHashCode();
            }

            if (IconFullUrl != null)
            {
                hash ^= IconFullUrl.GetHashCode();
            }

            if (DisplayName != null)
            {
                hash ^= DisplayName.GetHashCode();
            }

            if (IconSettings != null)
            {
                hash ^= IconSettings.GetHashCode();
            }

            hash ^= Public.GetHashCode();

            if (FileExtensions != null)
            {
                foreach (var sets in FileExtensions)
                {
                    hash ^= sets.GetHashCode();
                }
            }

            return hash;
        }
    }

    /// <summary>
    /// Two verbs are equal when both Name and Description match ordinally, with null matching only
    /// null.
    /// </summary>
    [DataContract]
    public class Verb
    {
        [DataMember(Name = "name")] public string Name;

        [DataMember(Name = "desc")] public string Description;

        public override bool Equals(object obj)
        {
            var other = obj as Verb;
            if (other == null)
            {
                return false;
            }

            return string.Equals(Name, other.Name) && string.Equals(Description, other.Description);
        }

        /// <summary>
        /// The XOR of the two field hashes is 0 whenever Name and Description hold the same string.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 0;

            if (Name != null)
            {
                hash ^= Name.GetHashCode();
            }

            if (Description != null)
            {
                hash ^= Description.GetHashCode();
            }

            return hash;
        }
    }

    /// <summary>
    /// Two services are equal only when all four string fields match ordinally, with null matching
    /// only null.
    /// </summary>
    [DataContract]
    public class Service
    {
        [DataMember(Name = "name")] public string Name;

        [DataMember(Name = "displayName")] public string DisplayName;

        [DataMember(Name = "description")] public string Description;

        [DataMember(Name = "commandline")] public string CommandLine;

        public override bool Equals(object obj)
        {
            var other = obj as Service;
            if (other == null)
            {
                return false;
            }

            return string.Equals(Name, other.Name) && string.Equals(DisplayName, other.DisplayName) &&
                   string.Equals(Description, other.Description) && string.Equals(CommandLine, other.CommandLine);
        }

        /// <summary>
        /// Null fields add nothing, and the XOR makes the result independent of the order of the
        /// fields.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 0;

            if (Name != null)
            {
                hash ^= Name.GetHashCode();
            }

            if (DisplayName != null)
            {
                hash ^= DisplayName.GetHashCode();
            }

            if (Description != null)
            {
                hash ^= Description.GetHashCode();
            }

            if (CommandLine != null)
            {
                hash ^= CommandLine.GetHashCode();
            }

            return hash;
        }
    }

}
