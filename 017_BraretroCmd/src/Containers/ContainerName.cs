/*
 * Wraps a validated container name. Every constructor and Parse run the input through the shared
 * name parser, so an invalid string throws from a constructor and gives a failure Return from
 * Parse. NiceContainerName builds a readable name from an image's name and tag.
 */
using System.Linq;
using Braretro.Cmd.Images;
using Braretro.Cmd.Properties;

namespace Braretro.Cmd.Containers
{
    public class ContainerName : Name
    {
        private ContainerName(string name) : base(AssertValidName(name)) { }

        public ContainerName(Name name) : base(AssertValidName((string)name)) { }

        public static Return<ContainerName> Parse(string name)
        {
            return NamedId.ParseName(name, Resources.Container_InvalidName1)
                .Select(n => new ContainerName(n));
        }

        /// <summary>
        /// Throws the parser's own error object on failure, so callers get the same error that
        /// Parse would have returned.
        /// </summary>
        public static string AssertValidName(string name)
        {
            var sn = NamedId.ParseName(name, Resources.Container_InvalidName1);
            if (sn.IsFailure)
                throw sn.Error;
            return sn.Value;
        }

        /// <summary>
        /// Splits the image name on Delimiters, drops empty pieces and joins the rest with "-". A
        /// tag suffix is added only while the total stays under 24 characters, trying the trimmed
        /// form first and the compact form second. For example, a 10-character name with an
        /// 8-character trimmed suffix gives 18, so the trimmed suffix is added. If the trimmed
        /// suffix were 15 characters (25 total) and the compact one 12 (22 total), the compact one
        /// would be added.
        /// </summary>
        public static ContainerName NiceContainerName(Image mainImage)
        {
            //make the nice name from the image with generating a - rather than - or /
            var nn = "";
            var explodedNames = mainImage.Name.ToString().Split(Delimiters, System.StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < explodedNames.Length; i++)
            {
                if (nn != "") nn += "-";
                nn += explodedNames[i];
            }

            //if a descriptive tag, use it, otherwise, stick with the image name
            Release t = mainImage.Tag;
            string tfullname = t.PrintTagSuffix(TagDisplay.Compact);
            string tDesc = t.PrintTagSuffix(TagDisplay.Trimmed);
            if ((nn.Length + tDesc.Length) < 24)
                nn += tDesc;
            else if ((nn.Length + tfullname.Length) < 24)
                nn += tfullname;

            // The built name still goes through validation and throws if the result is invalid.
            return new ContainerName(nn);
        }

    }
}
