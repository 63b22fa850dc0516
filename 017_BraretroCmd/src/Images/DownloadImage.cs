/*
 * Defines the value types that identify an image. Name and Namespace each check raw strings
 * against a RegexNameValidator in Parse. Parse returns a Return that holds either the value or a
 * failure message with the bad characters marked. Name compares case-insensitively, while
 * Namespace compares its stored value exactly. DownloadedImage ties a local SvmPath and Hash to
 * the source Image it came from and forwards name, namespace and release lookups to that source.
 */
using System;
using Braretro.Common.Utility;
using System.Linq;
using System.Text.RegularExpressions;
using Braretro.Cmd.Repository;

namespace Braretro.Cmd.Images
{
    public class Name
    {
        /// <summary>
        /// A valid name starts with a letter or digit and continues with letters, digits, dots,
        /// underscores or hyphens. The check runs on the raw input, so a leading space fails.
        /// </summary>
        private static readonly Regex ValidNameRegex = new Regex(@"^[a-z0-9][a-z0-9\._-]*$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches each run of disallowed characters. SanitizeName replaces a whole run with one
        /// underscore, so "my image!!" becomes "my_image_".
        /// </summary>
        private static readonly Regex InvalidCharactersRegex = new Regex(@"[^a-z0-9\._-]+", RegexOptions.IgnoreCase);

        /// <summary>
        /// Wraps an empty string, so IsSpecified is false for it.
        /// </summary>
        public static Name Unspecified = new Name(String.Empty);
        public bool IsSpecified { get { return !String.IsNullOrEmpty(_value); } }
        private static readonly RegexNameValidator ImageNameValidator = new RegexNameValidator(ValidNameRegex, InvalidCharactersRegex);

        public static readonly char[] Delimiters = new [] { '.', '_', '-' };

        private readonly string _value;

        protected Name(string n)
        {
            _value = n;
        }

        /// <summary>
        /// Failure messages are chosen in order: first for a name whose first character is not a
        /// letter or digit, then for a name containing both parentheses, then a generic
        /// invalid-name message.
        /// </summary>
        public static Return<Name> Parse(string name)
        {
            if (!ImageNameValidator.IsValid(name))
            {
                if (name.Length > 0 && !Char.IsLetterOrDigit(name[0]))
                {
                    return Return.Failed(Properties.Resources.Image_InvalidName2, ImageNameValidator.MarkErrors(name));
                }
                // This is reached only when the first character is a letter or digit. The raw name
                // is formatted into this message rather than having its errors marked.
                if (name.Contains("(") && name.Contains(")"))
                {
                    return Return.Failed(String.Format(Properties.Resources.New_Commnad_NotDriver1, name));
                }
                return Return.Failed(Properties.Resources.Image_InvalidName1, ImageNameValidator.MarkErrors(name));
            }
            // Validation already passed on the untrimmed input. The stored value is whatever
            // Util.TrimAndLower returns.
            return new Name(Util.TrimAndLower(name));
        }

        public static string SanitizeName(string name)
        {
            return InvalidCharactersRegex.Replace(name, "_");
        }

        public override string ToString()
        {
            return _value;
        }


        /// <summary>
        /// CaseInsensitiveEquals pairs with the OrdinalIgnoreCase hash below, so "Foo" and "foo"
        /// are equal and hash alike.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as Name;
            if (other == null)
            {
                return false;
            }
            return _value.CaseInsensitiveEquals(other._value);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(_value);
        }

        /// <summary>
        /// Unlike Equals, two Unspecified names never match here, because both sides must be
        /// non-empty.
        /// </summary>
        public bool IsSpecifiedMatch(Name other)
        {
            return IsSpecified && other.IsSpecified && Equals(other);
        }

        /// <summary>
        /// With two arguments this resolves to the static object.Equals, which handles null
        /// operands before calling the override.
        /// </summary>
        public static bool operator ==(Name left, Name right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(Name left, Name right)
        {
            return !Equals(left, right);
        }

        public static implicit operator string(Name name)
        {
            return name._value;
        }

        /// <summary>
        /// The implicit conversion skips validation, so even a string that Parse rejects can become
        /// a Name.
        /// </summary>
        public static implicit operator Name(string value)
        {
            return new Name(value);
        }

    }

    public sealed class Namespace
    {
        /// <summary>
        /// Allows one or more Basic Latin characters, excluding the listed punctuation, space and
        /// semicolon. Non-ASCII characters are rejected, and an empty string does not match.
        /// </summary>
        private static readonly Regex ImageNamespaceRegex = new Regex(@"^[^\P{IsBasicLatin}<>:""/\\|?*+# ;\\]+$");
        private static readonly Regex MarkRegex = new Regex(@"[\P{IsBasicLatin}<>:""/\\|?*+# ;\\]+");
        private static readonly RegexNameValidator ImageNamespaceValidator = new RegexNameValidator(ImageNamespaceRegex, MarkRegex);

        /// <summary>
        /// Unlike Name, the constructor itself applies Util.TrimAndLower, so the implicit
        /// conversion from string also goes through it.
        /// </summary>
        private Namespace(string ns)
        {
            _value = Util.TrimAndLower(ns);
        }

        /// <summary>
        /// Unspecified is built from null and Global from an empty string. They stay distinct
        /// because string.Equals tells null from empty, and PrintablePrefix is empty only for
        /// Unspecified.
        /// </summary>
        public static Namespace Unspecified = new Namespace(null);
        public static Namespace Global = new Namespace(string.Empty);

        public bool IsGlobalOrUnspecified { get { return Equals(Unspecified) || Equals(Global); } }
        public bool IsUnspecified { get { return Equals(Unspecified); } }

        public string PrintablePrefix
        {
            get
            {
                if (Equals(Unspecified)) return string.Empty;

                return _value + "/";
            }
        }

        /// <summary>
        /// Unspecified acts as a wildcard that matches any namespace. Any other namespace matches
        /// only an equal one, so Matches is not symmetric.
        /// </summary>
        public bool Matches(Namespace ns)
        {
            return Equals(Unspecified) || Equals(ns);
        }

        private readonly string _value;

        /// <summary>
        /// Validation sees the TrimAndLower result rather than the raw input, unlike Name.Parse.
        /// elementName only shapes the error text.
        /// </summary>
        public static Return<Namespace> Parse(string name, string elementName = "image name")
        {
            var result = ValidateName(name.TrimAndLower(), elementName);
            if (result.IsFailure)
            {
                return result.AsFailed();
            }
            return new Return<Namespace>(result.Value);
        }

        private static Return<string> ValidateName(string name, string elementName)
        {
            if (!ImageNamespaceValidator.IsValid(name))
            {
                if (name.Length > 0 && !char.IsLetterOrDigit(name[0]))
                {
                    // The third argument capitalises elementName for the message, so "image name"
                    // becomes "Image name".
                    return Return.Failed(string.Format(Properties.Resources.Utils_InvalidText2Format3, elementName, ImageNamespaceValidator.MarkErrors(name), _ToTitleCase(elementName)));
                }
                return Return.Failed(string.Format(Properties.Resources.Utils_InvalidText1Format2, elementName, ImageNamespaceValidator.MarkErrors(name)));
            }
            return name;
        }

        public override string ToString()
        {
          // Unspecified prints as an empty string here, the same as Global, even though the two
          // are not equal.
          return _value ?? "";
        }

        private bool Equals(Namespace other)
        {
            return string.Equals(_value, other._value);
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
            return obj is Namespace && Equals((Namespace) obj);
        }

        public override int GetHashCode()
        {
            // A null value hashes to 0, matching Equals, which treats a null value as Unspecified.
            if (_value == null)
            {
                return 0;
            }
            return _value.GetHashCode();
        }

        public static bool operator ==(Namespace left, Namespace right)
        {
            return object.Equals(left, right);
        }

        public static bool operator !=(Namespace left, Namespace right)
        {
            return !object.Equals(left, right);
        }

        public static implicit operator string(Namespace ns)
        {
            return ns._value;
        }

        public static implicit operator Namespace(string value)
        {
            return new Namespace(value);
        }

        /// <summary>
        /// Upper-cases only the first character. First() throws on an empty string, so elementName
        /// must be non-empty.
        /// </summary>
        private static string _ToTitleCase(string text)
        {
            return text.First().ToString().ToUpper() + text.Substring(1);
        }
    }

    public class DownloadedImage
    {
        private readonly SvmPath _svmPath;
        private readonly Hash _hash;
        private readonly Image _source;
        private readonly Uri _model;

        public DownloadedImage(SvmPath svmPath, Hash hash, Image source, Uri model = null)
        {
            _svmPath = svmPath;
            _hash = hash;
            _source = source;
            _model = model;
        }

        public SvmPath SvmPath { get { return _svmPath; } }
        public string Path { get { return _svmPath.FilePath; } }

        public Hash Hash { get { return _hash; } }

        public Image Source { get { return _source; } }
        public Cmd.Images.Name Name { get { return _source.Name; } }
        public string Namespace { get { return _source.Namespace; } }
        public Release Release { get { return _source.Tag; } }
        public string NameAndNamespace { get { return _source.NamespaceAndName; } }

        public Uri Model { get { return _model; } }

        /// <summary>
        /// Identity is the hash plus the file path; the source image and model URI are ignored. The
        /// static Equals tolerates a null hash, and the path comparison is case-sensitive.
        /// </summary>
        protected bool Equals(DownloadedImage other)
        {
            return Equals(_hash, other._hash) && Path.Equals(other.Path);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact type check means a subclass instance never equals a base instance.
            if (obj.GetType() != GetType()) return false;
            return Equals((DownloadedImage) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Combines the two hashes with XOR. A null hash contributes 0, consistent with the
                // null-tolerant hash comparison in Equals.
                return (_hash != null ? _hash.GetHashCode() : 0) ^ Path.GetHashCode();
            }
        }

        public override string ToString()
        {
            // The placeholders are out of argument order: {1} is the source identifier printed
            // with a trimmed tag, and {0} is the hash.
            return String.Format("Identifier: {1}, Hash: {0}, partial resolved", Hash, _source.PrintIdentifier(Images.TagDisplay.Trimmed, true));
        }
    }

}
