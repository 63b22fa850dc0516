/*
 * Holds one diff entry, a change kind and a path, and renders it as a one-letter code then the
 * path, or as an empty string for unchanged entries.
 */
namespace Braretro.Cmd.Commands.Diff
{
    public class Change
    {
        public ChangeType Type { get; private set; }
        public string Path { get; private set; }

        public Change(ChangeType type, string path)
        {
            this.Type = type;
            this.Path = path;
        }

        public string TypeString()
        {
            // The letter is picked by the enum's integer value, so this array's order must match
            // ChangeType's member order.
            string[] typeStrings = { "X", "A", "C", "D" };
            if (Type == ChangeType.Unchanged)
            {
                return string.Empty;
            }

            return typeStrings[(int)Type];
        }

        public string Display()
        {
            string typeString = TypeString();
            if (string.IsNullOrEmpty(typeString))
            {
                return string.Empty;
            }

            return typeString + " " + Path;
        }
    }
}
