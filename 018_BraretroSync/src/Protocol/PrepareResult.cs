/*
 * JSON reply shape holding a "urls" array of strings.
 */
using System.Runtime.Serialization;

namespace Braretro.Sync.Protocol
{
	[DataContract]
    public class PrepareResult
    {
        [DataMember(Name="urls")]
        public string[] Urls;
    }
}
