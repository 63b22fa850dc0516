/*
 * Represents the VM as an image named "xvm" in the global namespace, and supplies its type label
 * and display messages. Only the tag, and for the second constructor the hash, vary between
 * instances. IsXvm recognises the VM by an empty namespace and a case-insensitive name match.
 */
using System;

namespace Braretro.Cmd.Images.Xvm
{
    public class XvmImage : Image
    {
        public const string XvmName = "xvm";
        public const string XvmNamespace = "";

        /// <summary>
        /// A shared instance with an unspecified release and hash.
        /// </summary>
        public static readonly XvmImage Image = new XvmImage(Release.Unspecified, Hash.Unspecified);

        /// <summary>
        /// Only the tag is taken from the given image. Its namespace and name are replaced by the
        /// VM's.
        /// </summary>
        public XvmImage(Image image)
            : base(Namespace.Global, XvmName, image.Tag)
        {
        }

        public XvmImage(Release tag, Hash hash)
            : base(Namespace.Global, XvmName, tag, hash, null)
        {
        }

        public static bool IsXvm(Image image)
        {
            return IsXvm(image.Namespace, image.Name);
        }

        public static bool IsXvm(string ns, string name)
        {
            // A null or empty namespace counts as the VM namespace, and the name matches in any
            // letter case.
            return string.IsNullOrEmpty(ns) && XvmName.Equals(name, StringComparison.OrdinalIgnoreCase);
        }

        public override string GetTypeString()
        {
            return "VM";
        }

        public override string PrintNameTag(TagDisplay tagDisplay = TagDisplay.Trimmed)
        {
            return string.Format(Properties.Resources.XvmNameFormat, Tag);
        }

        public override string UsingMessage()
        {
            var typeString = GetTypeString();
            var xvmVersion = Tag;

            return string.Format(Properties.Resources.Utils_UseLocal2, typeString, xvmVersion);
        }
    }
}
