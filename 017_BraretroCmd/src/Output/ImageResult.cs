/*
 * Base data contract for images: identifier, namespace, name, tag and hash as public fields,
 * filled by FromImage and extended by subclasses.
 */
using Braretro.Cmd.Images;

namespace Braretro.Cmd.Output
{
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;

    [DataContract]
    public class ImageResult
    {
        [DataMember(Name = "id")]
        public string Id;
        [DataMember(Name = "namespace")]
        public string Namespace;
        [DataMember(Name = "name")]
        public string Name;
        [DataMember(Name = "tag")]
        public string Tag;
        [DataMember(Name = "hash")]
        public string Hash;

        public static ImageResult FromImage(Image image)
        {
            // Id is the printed identifier with the trimmed tag display. Tag and Hash go through
            // ToString, so a null Tag or Hash on the image throws a NullReferenceException.
            return new ImageResult
            {
                Id = image.PrintIdentifier(TagDisplay.Trimmed, true),
                Namespace = image.Namespace,
                Name = image.Name,
                Tag = image.Tag.ToString(),
                Hash = image.Hash.ToString(),
            };
        }

        public override string ToString()
        {
            // Only Id is shown, which is null for subclasses that leave it unset.
            return Id;
        }
    }
}
