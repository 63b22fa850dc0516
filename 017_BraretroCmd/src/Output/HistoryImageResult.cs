/*
 * Image data contract that extends ImageResult with the time the image was last used.
 */
using Braretro.Cmd.Images;

namespace Braretro.Cmd.Output
{
    using System;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;

    [DataContract]
    public class HistoryImageResult : ImageResult
    {
        [DataMember(Name = "lastUsed")]
        public DateTime LastUsed { get; set; }
    }
}
