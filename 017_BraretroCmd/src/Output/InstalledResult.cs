using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Braretro.Cmd.Output
{
    /// <summary>
    /// One installed application as the installed verb reports it.
    /// </summary>
    [DataContract]
    public class InstalledResult
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "subscription", EmitDefaultValue = false)]
        public string Subscription { get; set; }

        [DataMember(Name = "images")]
        public List<ImageResult> Images { get; set; }
    }
}
