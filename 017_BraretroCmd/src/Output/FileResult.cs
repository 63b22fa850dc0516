/*
 * Data contract holding one file path, serialized under the JSON member "path".
 */
using Braretro.Cmd.Images;

namespace Braretro.Cmd.Output
{
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;

    [DataContract]
    public class FileResult
    {
        [DataMember(Name = "path")]
        public string Path { get; set; }
    }
}
