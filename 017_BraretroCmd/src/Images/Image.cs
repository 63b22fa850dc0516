/*
 * Models a container image reference made of namespace, name, release tag, content hash and an
 * optional driver parameter string. Images are built by Parse, FromString, Create or Update, never
 * by direct construction. Parse strips the parts off an identifier string in a fixed order, then
 * hands them to Create. Create chooses an XvmImage, BaseImage, DriverImage or plain Image from the
 * namespace and name. Update builds a new image through Create and links it back to the image it
 * came from through Source, so Root can walk that chain back to the first image.
 */
using System;
using System.Security.Cryptography;
using Braretro.Cmd.Hub;
using Braretro.Cmd.Images.Base;
using Braretro.Cmd.Images.Xvm;
using Braretro.Cmd.Properties;

namespace Braretro.Cmd.Images
{
    public class Image
    {
        #region fields

        private readonly Namespace _namespace;
        private readonly Name _name;
        protected readonly Release _tag;
        private readonly Hash _hash;
        private Image _source;
        private string _args;
        #endregion fields

        #region accessors

        public Namespace    Namespace   { get { return _namespace; }}
        public Name         Name        { get { return _name; }}
        public Release      Tag         { get { return _tag; }}
        public Hash         Hash        { get { return _hash; }}

        public Image        Source      { get { return _source; }}
        /// <summary>
        /// Follows Source links until one is null. The result is the original image that a chain of
        /// Update calls started from, or this image if it was never derived.
        /// </summary>
        public Image        Root        { get { var root = this; while (root.Source != null) root = root.Source; return root; } }

        public string       NamespaceAndName { get { return Namespace.PrintablePrefix + (string)Name; } }

        /// <summary>
        /// Builds a hub page URL from only the scheme, host and port of the repository base URL. A
        /// global or unspecified namespace gives "repos/&lt;name&gt;", any other namespace gives
        /// "users/&lt;namespace&gt;", and in that case the image name is left out.
        /// </summary>
        public string GetRemoteDisplayName(HubApi hubApi)
        {
            var baseRepoUrlDocker = hubApi.RepoBaseUrl((string)Namespace, (string)Name);
            var baseUrl = baseRepoUrlDocker.GetLeftPart(UriPartial.Authority);
            var url = "";
            if (Namespace.IsGlobalOrUnspecified)
            {
                url = Paths.UrlCombine(baseUrl, "repos/" + (string)Name);
            }
            else
            {
                url = Paths.UrlCombine(baseUrl, "users/" + (string)Namespace);
            }

            return url;
        }

        #endregion accessors

        #region construction

        /// <summary>
        /// Chains to the full constructor with an unspecified hash and no driver parameters.
        /// </summary>
        protected Image(Namespace ns, Name name, Release tag):this(ns, name, tag, Hash.Unspecified, null)
        {
        }

        /// <summary>
        /// Protected, so outside code gets instances through Create, which picks the subclass from
        /// the namespace and name.
        /// </summary>
        protected Image(Namespace ns, Name imageName, Release tag, Hash hash, string args)
        {
            _namespace = ns;
            _name = imageName;
            if (!tag.IsEmpty)
                _hash = Hash.Unspecified;
            _tag = tag;
            _hash = hash;
            _args = args;
        }

        public static Image Create(Namespace ns, Name name, Release tag)
        {
            return Create(ns, name, tag, Hash.Unspecified);
        }

        /// <summary>
        /// The checks run in order and the first match wins: xvm, then base or clean, then driver,
        /// then a plain Image. The XvmImage and BaseImage constructors receive no namespace or
        /// args, and XvmImage receives no name either.
        /// </summary>
        public static Image Create(Namespace ns, Name name, Release tag, Braretro.Cmd.Images.Hash hash, string args = null)
        {
            if (XvmImage.IsXvm((string)ns, (string)name))
                return new XvmImage(tag, hash);

            if (BaseImage.IsCleanOrBase(ns, name))
                return new BaseImage(name, tag, hash);

            if (DriverImage.IsDriver((string)ns, (string)name))
                return new DriverImage(name, tag, hash, args);

            return new Image(ns, name, tag, hash, args);
        }

        public static Image FromString(string imageIdentifier)
        {
            var parse = Parse(imageIdentifier);
            if (parse.IsFailure)
                throw new ArgumentException(String.Format("Invalid image identifier: {0}", parse.ErrorMsg));
            return parse.Value;
        }

        /// <summary>
        /// Returns a failure result instead of throwing. Parts are cut off in this order: namespace
        /// before the first '/', hash after the first '#', tag after the first ':', driver
        /// parameters inside parentheses, and the remainder is the name. Example: "acme/drv(a=1):2"
        /// gives namespace "acme", tag "2", args "a=1", name "drv". Because the tag is split before
        /// the parentheses, a ':' inside the parameter list is read as the start of the tag.
        /// </summary>
        public static Return<Image> Parse(string imageIdentifier, Namespace defaultNamespace = null, bool forceNamespacelessBase = false)
        {
            var ns = defaultNamespace ?? Namespace.Unspecified;
            
            var tag = Release.Unspecified;
            var hash = Hash.Unspecified;
            var args = imageIdentifier;

            // Parse the image namespace -- "ns/repo"
            var p = imageIdentifier.IndexOf('/');
            // Without a '/', the default namespace passed by the caller (or Unspecified) is kept
            // and args still holds the whole identifier.
            if (p != -1)
            {
                var parsedNs = Namespace.Parse(imageIdentifier.Substring(0, p), "image name");
                if (parsedNs.IsFailure)
                    return parsedNs.AsFailed();
                ns = parsedNs.Value;
                args = imageIdentifier.Substring(p+1);
            }

            // Parse the hash suffix -- "#sha256-deadbeef..."
            p = args.IndexOf('#');
            // The hash is cut before the tag, so in "name:tag#hash" the hash text never reaches
            // Release.Parse.
            if (p != -1)
            {
                var parsedHash = Hash.Parse(args.Substring(p+1));
                if (parsedHash.IsFailure)
                    return parsedHash.AsFailed();
                hash = parsedHash.Value;
                args = args.Substring(0, p);
            }

            // Parse the tag suffix -- ":id_123..."
            p = args.IndexOf(':');
            if (p != -1)
            {
                var parsedTag = Release.Parse(args.Substring(p+1));
                if (parsedTag.IsFailure)
                    return parsedTag.AsFailed();
                tag = parsedTag.Value;
                args = args.Substring(0, p);
            }

            // Parse extra params for drivers -- "name(param1=val1,param2=val2)"
            var firstParenthesis = args.IndexOf("(");
            string localArgs = null;
            // Parameters are taken only when a ')' follows the '('. If no ')' follows, the '('
            // stays in the text given to Name.Parse.
            if (firstParenthesis != -1)
            {
                var lastParenthesis = args.IndexOf(")", firstParenthesis);
                if (lastParenthesis != -1)
                {
                    localArgs = args.Substring(firstParenthesis + 1, lastParenthesis - (firstParenthesis + 1));
                    args = args.Substring(0, firstParenthesis);
                }
            }

            // The remaining string is the image name
            // Try to parse that into a bona fide {Namespace, Name} pair, stored in a Name
            var parsedName = Name.Parse(args);
            if (parsedName.IsFailure)
                return parsedName.AsFailed();
            var name = parsedName.Value;

            // Now, if expected behavior was to give priority to Base Images, but the user is not
            // including a namespace, add the "base" namespace.
            if (forceNamespacelessBase && ns.IsUnspecified && BaseImage.IsBaseOrCleanName(name))
                ns = BaseImage.BaseNamespace; // Also takes care of clean
            
            // An identifier fails only when both name and hash are empty, so a bare "#hash"
            // identifier is accepted.
            if (!name.IsSpecified && !hash.IsSpecified)
                return Return.Failed(Braretro.Cmd.Properties.Resources.Image_InvalidName1, imageIdentifier);

            // We've got everything!
            return Create (ns, name, tag, hash, localArgs);
        }

        /// <summary>
        /// Compares namespace, name, tag, hash and driver args, but not Source. Two images reached
        /// through different Update chains can therefore be equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as Image;
            if (other == null)
                return false;
            return
                Namespace.Equals(other.Namespace)
                && Name.Equals(other.Name)
                && Tag.Equals(other.Tag)
                && Hash.Equals(other.Hash)
                && String.Equals(_args, other._args)
                ;
        }

        /// <summary>
        /// XORs the same parts that Equals compares. Args are folded in only when non-null, which
        /// matches String.Equals treating two nulls as equal.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = Name.GetHashCode()
                       ^ Tag.GetHashCode()
                       ^ Hash.GetHashCode()
                       ^ Namespace.GetHashCode();
            if (_args != null)
                hash ^= _args.GetHashCode();
            return hash;
        }

        #endregion construction

        public virtual string GetTypeString()
        {
            return "image";
        }

        public override string ToString()
        {
            return PrintIdentifierFull;
        }

        public string PrintIdentifierFull
        {
            get { return PrintIdentifier(TagDisplay.Full, true); }
        }

        /// <summary>
        /// Produces "&lt;namespace prefix&gt;&lt;name&gt;[:&lt;tag&gt;][&lt;hash suffix&gt;]". The
        /// tag suffix is empty for an empty release. ToString uses the Full tag display with the
        /// hash included.
        /// </summary>
        public virtual string PrintIdentifier(TagDisplay tagDisplay = TagDisplay.Trimmed, bool includeHash = true)
        {
            var str = Namespace.PrintablePrefix + (string)Name + Tag.PrintTagSuffix(tagDisplay);
            if (includeHash)
                str += Hash.PrintableSuffix;
            return str;
        }

        public virtual string PrintNameTag(TagDisplay tagDisplay = TagDisplay.Trimmed)
        {
            return (string)Name + Tag.PrintTagSuffix(tagDisplay);
        }

        public string PrintTag(TagDisplay tagDisplay = TagDisplay.Trimmed)
        {
            return Tag.PrintTag(tagDisplay);
        }

        public Image Update(Namespace ns, Release tag, Hash hash)
        {
            return Update(ns, null, tag, hash);
        }

        /// <summary>
        /// Any argument left null keeps the current value, so this overload cannot clear args back
        /// to null. The result goes through Create, so changing the namespace or name can return a
        /// different subclass.
        /// </summary>
        public virtual Image Update(Namespace ns=null, Name name=null, Release release=null, Hash hash=null, string args = null)
        {
            // Special-case: set null values to their existing field value.
            if (ns == null)
                ns = _namespace;
            if (name == null)
                name = _name;
            if (release == null)
                release = _tag;
            if (hash == null)
                hash = _hash;
            if (args == null)
                args = _args;

            var ret = Create(ns, name, release, hash, args);
            // Links the new image back to this one, which is what Source and Root walk.
            ret._source = this;
            return ret;
        }

        public Image UpdateNamespaceIfUnspecified(Namespace ns)
        {
            // Returns the same instance when a namespace is already set, and otherwise a derived
            // image whose Source is this one.
            return Namespace.IsUnspecified ? Update(ns) : this;
        }

        public virtual string UsingMessage()
        {
            var typeString = GetTypeString();
            var prettyName = PrintNameTag();
            return String.Format(Resources.Utils_UseLocal2, typeString, prettyName);
        }


    }
}
