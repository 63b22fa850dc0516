using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using PelvaZa.Config;
using PelvaZa.Core.Images.Icon;

namespace Braretro.Cmd
{
    [DataContract]
    public class ShellRegistrationEntry
    {
        /// <summary>
        /// Null extensions are left out of the serialized form, so entries from CreateProgId carry
        /// no "name" member.
        /// </summary>
        [DataMember(Name = "name", EmitDefaultValue = false)]
        public string FileExtension;

        [DataMember(Name = "progid")]
        public string ProgIdName;

        [DataMember(Name = "desc")]
        public string ProgIdDescription;

        [DataMember(Name = "enabled")]
        public bool Enabled = true;

        [DataMember(Name = "verbs")]
        public Verb[] Verbs;

        [DataMember(Name = "iconPath")]
        public string IconPath;

        /// <summary>
        /// Not a data member, so it is lost on serialization; a deserialized entry has an icon only
        /// through IconPath, and SaveIcon does nothing for it.
        /// </summary>
        private ResourceIcon _resourceIcon;

        public static ShellRegistrationEntry CreateFileAssociation(MsiExtension ext, MsiProgId progid)
        {
            ShellRegistrationEntry fileAssociation = CreateProgId(progid);

            // CreateProgId returns null when no usable verbs exist; that null is passed on
            // unchanged.
            if (fileAssociation == null)
            {
                return null;
            }

            fileAssociation.FileExtension = ext.Name;
            return fileAssociation;
        }

        public static ShellRegistrationEntry CreateProgId(MsiProgId progid)
        {
            ShellRegistrationEntry shellopen = new ShellRegistrationEntry();
            shellopen.ProgIdName = progid.ProgIdName;
            shellopen.ProgIdDescription = progid.Description;
            shellopen._resourceIcon = progid.ResourceIcon;

            List<Verb> verbs = new List<Verb>();
            foreach (MsiVerb msiverb in progid.Verbs)
            {
                // Verbs with a Target are skipped and never become shell commands.
                if (string.IsNullOrEmpty(msiverb.Target))
                {
                    Verb verb = new Verb();
                    verb.Name = msiverb.Name;
                    verb.Description = msiverb.Command;

                    // Matching ignores case. The default verb goes to index 0; if several match,
                    // the last one wins that spot.
                    if (msiverb.Name.Equals(progid.DefaultVerbName, StringComparison.OrdinalIgnoreCase))
                    {
                        verbs.Insert(0, verb);
                    }
                    else
                    {
                        verbs.Add(verb);
                    }
                }
            }

            // Entries without a command are not created, so Verbs is never empty on a created
            // entry.
            if (verbs.Count == 0)
            {
                return null;
            }

            shellopen.Verbs = verbs.ToArray();

            return shellopen;
        }

        public override string ToString()
        {
            if (!string.IsNullOrEmpty(FileExtension))
            {
                // The result reads as "extension (progid)".
                return string.Format("{0} ({1})", FileExtension, ProgIdName);
            }

            return ProgIdName;
        }

        public bool HasIcon()
        {
            return _resourceIcon != null || !string.IsNullOrEmpty(IconPath);
        }

        public void SaveIcon(string path)
        {
            if (_resourceIcon == null)
            {
                return;
            }

            _resourceIcon.CreateIcoFile(path);
            // Set only after the file was written; if CreateIcoFile throws, IconPath keeps its old
            // value.
            IconPath = path;
        }

        public override bool Equals(object obj)
        {
            ShellRegistrationEntry right = obj as ShellRegistrationEntry;

            if (right == null)
            {
                return false;
            }

            // Verb order and Enabled count here; IconPath does not.
            return string.Equals(FileExtension, right.FileExtension)
                && string.Equals(ProgIdName, right.ProgIdName)
                && string.Equals(ProgIdDescription, right.ProgIdDescription)
                && Verbs.SequenceEqual(right.Verbs) 
                && Enabled.Equals(right.Enabled);
        }

        public override int GetHashCode()
        {
            // Uses the same fields as Equals. XOR does not depend on verb order.
            int hash = 0;
            if (FileExtension != null)
            {
                hash ^= FileExtension.GetHashCode();
            }
            if (ProgIdName != null)
            {
                hash ^= ProgIdName.GetHashCode();
            }
            if (ProgIdDescription != null)
            {
                hash ^= ProgIdDescription.GetHashCode();
            }
            if (Verbs != null)
            {
                foreach (Verb verb in Verbs)
                {
                    hash ^= verb.GetHashCode();
                }
            }

            hash ^= Enabled.GetHashCode();
            return hash;
        }
    }
}
