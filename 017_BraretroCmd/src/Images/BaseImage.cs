/*
 * Represents images placed by default in BaseNamespace and offers static checks for the base and
 * clean names. IsBase and IsClean require exactly BaseNamespace. IsCleanOrBase also accepts
 * Peltelor unless allowPeltelor is false. Clean and Base are shared instances with an unspecified
 * release and hash.
 */
namespace Braretro.Cmd.Images
{
	/// <summary>
	/// Identifies the built-in "base" and "clean" images, which live in the "windows" namespace and
	/// are also accepted under "peltelor".
	/// </summary>
	public class BaseImage : Image
	{
		public static readonly Name CleanName = (Name)Braretro.Cmd.Images.Name.Parse("clean");
		public static readonly Name BaseName = (Name)Braretro.Cmd.Images.Name.Parse("base");
		/// <summary>
		/// IsBaseOrCleanName scans this array, so adding a name here widens every IsCleanOrBase
		/// check.
		/// </summary>
		static private readonly Name[] _BaseNames = { BaseName, CleanName };
		public static readonly Namespace BaseNamespace = (Namespace)Namespace.Parse("windows", "image name");
		public static readonly Namespace Peltelor = (Namespace)Namespace.Parse("peltelor", "image name");

		/// <summary>
		/// Static fields initialize top to bottom, so these must stay below the names and namespace
		/// they use.
		/// </summary>
		public static readonly BaseImage Clean = new BaseImage(CleanName, Release.Unspecified, Hash.Unspecified);
		public static readonly BaseImage Base = new BaseImage(BaseName, Release.Unspecified, Hash.Unspecified);

		public BaseImage(Name name, Release tag, Hash hash) : base(BaseImage.BaseNamespace, name, tag, hash, null)
		{
		}

		public BaseImage(Namespace ns, Name name, Release tag, Hash hash) : base(ns, name, tag, hash, null)
		{
		}

		public static bool IsBaseOrCleanName(Name name)
		{
			foreach (var baseName in _BaseNames)
			{
				if (baseName.Equals(name))
					return true;
			}

			return false;
		}

		public static bool IsBase(Image image)
		{
			// Only BaseNamespace counts here, so peltelor/base is false for IsBase but true for
			// IsCleanOrBase.
			return image.Namespace.Equals(BaseNamespace) && image.Name.Equals(BaseName);
		}

		public static bool IsClean(Image image)
		{
			return image.Namespace.Equals(BaseNamespace) && image.Name.Equals(CleanName);
		}

		public static bool IsCleanOrBase(Image image, bool allowPeltelor = true)
		{
			return IsCleanOrBase(image.Namespace, image.Name, allowPeltelor);
		}

		public static bool IsCleanOrBase(Namespace ns, Name name, bool allowPeltelor = true)
		{
			// Example: (peltelor, clean) gives true with the default, false with allowPeltelor
			// false, and (windows, other) gives false.
			return (BaseNamespace.Equals(ns) || (allowPeltelor && Peltelor.Equals(ns))) && IsBaseOrCleanName(name);
		}

	}
}
