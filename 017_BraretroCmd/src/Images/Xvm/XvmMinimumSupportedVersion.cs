/*
 * Holds the lowest VM release that is accepted, and checks a given release against it.
 */
namespace Braretro.Cmd.Images.Xvm
{
    public static class XvmMinimumSupportedVersion
    {
        public const string MinimumVersionString = "11.6.372";

        static Release _minimumVersion = new Release(MinimumVersionString);
        public static Release MinimumVersion { get { return _minimumVersion; } }

        public static bool IsSatisfied(Release xvmVersion)
        {
            // A release equal to the minimum passes, because the check uses greater than or equal
            // to zero.
            return xvmVersion.CompareTo(MinimumVersion) >= 0;
        }
    }
}
