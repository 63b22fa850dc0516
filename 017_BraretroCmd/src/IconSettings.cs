/*
 * Serializable icon display settings, a background color string and a padded flag, compared by
 * value so that two deserialized copies with the same content count as equal.
 */
using System;
using System.Runtime.Serialization;

namespace Braretro.Cmd
{
    [DataContract]
    public class IconSettings
    {
#pragma warning disable 649
        [DataMember(Name = "backgroundColor")]
        public String BackgroundColor;

        [DataMember(Name = "padded")]
        public Boolean Padded;
#pragma warning restore 649

        public override bool Equals(object obj)
        {
            IconSettings other = obj as IconSettings;

            if (other == null)
            {
                return false;
            }

            return String.Equals(this.BackgroundColor, other.BackgroundColor)
                && this.Padded.Equals(other.Padded);
        }

        public override int GetHashCode()
        {
            int hashCode = 0;
            // XOR of both hashes. A null color adds nothing, matching Equals, where two null
            // colors compare equal through String.Equals.
            if (BackgroundColor != null) hashCode ^= BackgroundColor.GetHashCode();
            hashCode ^= Padded.GetHashCode();

            return hashCode;
        }
    }
}
