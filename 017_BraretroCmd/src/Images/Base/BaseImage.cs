/*
 * Defines the two well-known images, clean and base, which live in one fixed namespace, plus
 * static checks that tell whether an image or a namespace and name pair refers to one of them.
 * Every check compares the namespace as well as the name, so a same-named image in another
 * namespace does not count.
 */
namespace Braretro.Cmd.Images.Base
{
    public class BaseImage : Image
    {
        public static readonly Name CleanName = Name.Parse("clean");
        public static readonly Name BaseName = Name.Parse("base");
        static readonly Name[] _BaseNames = { BaseName, CleanName };
        public static readonly Namespace BaseNamespace = Namespace.Parse("peltelor", "image name");
        /// <summary>
        /// The shared instances carry an unspecified release and hash, so they name the image
        /// without pinning a version.
        /// </summary>
        public static readonly BaseImage Clean = new BaseImage(CleanName, Release.Unspecified, Hash.Unspecified);
        public static readonly BaseImage Base = new BaseImage(BaseName, Release.Unspecified, Hash.Unspecified);

        public BaseImage(Name name, Release tag, Hash hash)
            : base(BaseNamespace, name, tag, hash, null)
        {
        }

        public static bool IsBaseOrCleanName(Name name)
        {
            foreach (var baseName in _BaseNames)
            {
                if (baseName.Equals(name))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsBase(Image image)
        {
            return image.Namespace.Equals(BaseNamespace) && image.Name.Equals(BaseName);
        }

        public static bool IsClean(Image image)
        {
            return image.Namespace.Equals(BaseNamespace) && image.Name.Equals(CleanName);
        }

        public static bool IsCleanOrBase(Image image)
        {
            return IsCleanOrBase(image.Namespace, image.Name);
        }

        /// <summary>
        /// The namespace is compared first, and the name list is only scanned when it matches.
        /// </summary>
        public static bool IsCleanOrBase(Namespace ns, Name name)
        {
            return BaseNamespace.Equals(ns) && IsBaseOrCleanName(name);
        }
    }
}
