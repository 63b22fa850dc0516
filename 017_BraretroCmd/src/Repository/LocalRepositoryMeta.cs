/*
 * Holds display metadata for a local repository: title, icon URL, icon background and padding, a
 * parent to inherit from, and shell file-extension registrations. The values are copied from a
 * remote Repo or filled by deserialization.
 */
#region Using Directives

using System;
using System.Runtime.Serialization;

#endregion

namespace Braretro.Cmd.Repository
{
    /// <summary>
    /// Local repository metadata.  This mixes 
    /// repository-level metadata and repository tag-level
    /// metadata.
    /// </summary>
    [DataContract]
    public class LocalRepositoryMeta
    {
        [DataMember(Name = "iconFullUrl")]
        public string IconFullUrl;

        [DataMember(Name = "appTitle")]
        public string Title;

        /// <summary>
        /// Serialized under "backgroundColor" through the private field; the read-only property
        /// below substitutes "transparent" for null or empty.
        /// </summary>
        [DataMember(Name = "backgroundColor")]
        private string _iconBackgroundColor;
        public string IconBackgroundColor
        {
            get
            {
                if (String.IsNullOrEmpty(_iconBackgroundColor))
                {
                    return "transparent";
                }

                return _iconBackgroundColor;
            }
        }

        [DataMember(Name = "padded")]
        public bool IconPadded;

        public LocalRepositoryMeta()
        {

        }

        [DataMember(Name = "inheritFrom")]
        public string InheritFrom;

        /// <summary>
        /// A null remoteRepo leaves every field at its default; icon settings and extensions are
        /// copied only when the remote repo has them.
        /// </summary>
        public LocalRepositoryMeta(Repo remoteRepo)
        {
            if (remoteRepo != null)
            {
                this.Title = remoteRepo.DisplayName;
                this.IconFullUrl = remoteRepo.IconFullUrl;
                if (remoteRepo.IconSettings != null)
                {
                    this._iconBackgroundColor = remoteRepo.IconSettings.BackgroundColor;
                    this.IconPadded = remoteRepo.IconSettings.Padded;
                }

                if (remoteRepo.FileExtensions != null)
                {
                    // Clone gives this object its own array, so replacing elements in the remote
                    // repo's array does not change it; the entries themselves are shared.
                    this._fileExtensions = (ShellRegistrationEntry[])remoteRepo.FileExtensions.Clone();
                }
            }
        }

        public ShellRegistrationEntry[] FileExtensions
        {
            get
            {
                // A null array, whether from the constructor or the setter, reads back as one
                // shared static empty array, so callers can enumerate without a null check.
                if (this._fileExtensions == null)
                {
                    return NoFileExtensions;
                }

                return this._fileExtensions;
            }
            set
            {
                this._fileExtensions = value;
            }
        }

        [DataMember(Name = "fileExtensions")]
        private ShellRegistrationEntry[] _fileExtensions;

        private static readonly ShellRegistrationEntry[] NoFileExtensions = new ShellRegistrationEntry[0];
    }
}
