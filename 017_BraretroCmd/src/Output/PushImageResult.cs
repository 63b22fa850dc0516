/*
 * Image data contract for a pushed image. Namespace, name and trimmed tag come from the remote
 * image, the hash comes from the local one, and a visibility of public or private is added.
 */
using Braretro.Cmd.Images;
using Braretro.Cmd.Repository;

namespace Braretro.Cmd.Output
{
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;

    [DataContract]
    public class PushImageResult : ImageResult
    {
        public PushImageResult(Hash localImage, Image remoteImage, RemoteRepository.PushResult pushResult)
        {
            // The null Id is still written, because ImageResult's members keep the default
            // EmitDefaultValue, and ToString returns null for this object.
            Id = null; // we don't have the id
            Namespace = remoteImage.Namespace;
            Name = remoteImage.Name;
            Tag = remoteImage.PrintTag(TagDisplay.Trimmed);
            Hash = localImage.ToString(); // we don't have the hash in image's string
            Visibility = pushResult.IsPublic ? "public" : "private";
        }
        [DataMember(Name = "visibility")]
        public string Visibility { get; set; }
    }
}
