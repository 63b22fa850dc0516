/*
 * Pairs an SVM file path with whether it belongs to the all-users store. Two instances are equal
 * only when both the path, compared ordinally and case-sensitively, and the flag match.
 */
namespace Braretro.Cmd.Repository
{
    public class SvmPath
    {
        public readonly string FilePath;
        public readonly bool AllUsers;

        public SvmPath(string path, bool allUsers)
        {
            this.FilePath = path;
            this.AllUsers = allUsers;
        }

        public override string ToString()
        {
            return FilePath;
        }

        public override bool Equals(object obj)
        {
            var item = obj as SvmPath;
            if (item == null)
            {
                return false;
            }

            return string.Equals(FilePath, item.FilePath) && AllUsers.Equals(item.AllUsers);
        }

        public override int GetHashCode()
        {
            // Combines the same two fields that Equals compares.
            return FilePath.GetHashCode() ^ AllUsers.GetHashCode();
        }
    }
}
