/*
 * Data contract carrying a single URL, serialized under the name url.
 */
using System.Runtime.Serialization;

namespace Braretro.Cmd.Output
{
    [DataContract]
    public class RedirectResult
    {
        [DataMember(Name = "url")]
        public string Url { get; set; }
    }
}
