/*
 * Pairs an image name with an optional Hash, read from text of the form name#hash. Parse splits at
 * the first '#', checks the hash part with Hash.Parse and the name part with ParseName, and
 * returns the first failure. ToString rebuilds that form, and NameAsId lets a bare hex name act as
 * an id.
 */
using System;

namespace Braretro.Cmd.Images
{
    public class NamedId
    {
        public readonly Name Name;
        public readonly Hash Id;

        public NamedId(Name name, Hash id)
        {
            Name = name;
            Id = id;
        }

        /// <summary>
        /// Trims the text and rejects any '#', since that character separates name from hash; null
        /// becomes an empty name.
        /// </summary>
        public static Return<string> ParseName(string name, string parseErrorTemplate)
        {
            var result = (name ?? string.Empty).Trim();
            if (result.Contains("#"))
            {
                return Return.Failed(parseErrorTemplate, result);
            }
            return Return.Success(result);
        }

        public static Return<NamedId> Parse(string input, string parseErrorTemplate)
        {
            // Only the first '#' splits, so a later '#' lands in the hash part and fails hex
            // validation. Example: "app#ab12" gives name "app" and hash "ab12".
            var splitIdx = input.IndexOf('#');
            Return<string> nameResult;
            var id = Hash.Unspecified;
            if (splitIdx < 0)
            {
                nameResult = ParseName(input, parseErrorTemplate);
            }
            else
            {
                // The hash is checked before the name, so when both parts are bad the hash error
                // is the one returned.
                var idResult = Hash.Parse(input.Substring(splitIdx + 1));
                if (idResult.IsFailure)
                {
                    return idResult.AsFailed();
                }
                id = idResult.Value;
                nameResult = ParseName(input.Substring(0, splitIdx), parseErrorTemplate);
            }
            if (nameResult.IsFailure)
            {
                return nameResult.AsFailed();
            }
            return Return.Success(new NamedId(nameResult.Value, id));
        }

        public override string ToString()
        {
            return ToString(false);
        }

        public string ToString(bool shortId)
        {
            string result = "";
            if (!String.IsNullOrEmpty(Name.ToString()))
                result = Name;
            // An unspecified id adds no '#' suffix.
            var idStr = Id.ToString(shortId);
            if (!string.IsNullOrEmpty(idStr))
                result += "#" + idStr;
            return result;
        }

        /// <summary>
        /// A name typed without '#', such as "ab12", becomes the id when it is valid hex and no id
        /// was given.
        /// </summary>
        public Hash NameAsId()
        {
            if (Name.IsSpecified && !Id.IsSpecified)
            {
                var nameStr = Name.ToString();
                if (Hash.IsValidHash(nameStr))
                {
                    return new Hash(nameStr);
                }
            }
            return Hash.Unspecified;
        }

        protected bool Equals(NamedId other)
        {
            return Name.Equals(other.Name) && Id.Equals(other.Id);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // Exact type check, so a subclass never equals a base NamedId with the same fields.
            if (obj.GetType() != GetType())
            {
                return false;
            }
            return Equals((NamedId) obj);
        }

        public override int GetHashCode()
        {
            return Name.GetHashCode() ^ Id.GetHashCode();
        }
    }
}
