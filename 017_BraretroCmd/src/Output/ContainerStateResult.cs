/*
 * Data contract holding a container state id, with a helper that serializes the object to JSON
 * text.
 */
using Braretro.Cmd.Commands.Diff;

namespace Braretro.Cmd.Output
{
    using System.Linq;
    using System.Text;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;
    using System.IO;

    [DataContract]
    public class ContainerStateResult
    {
        [DataMember(Name = "id", EmitDefaultValue = false)]
        public string Id { get; set; }
        
        public string ToJsonString()
        {
            // Writes this object through DataContractJsonSerializer into an in-memory stream and
            // decodes the bytes as UTF-8. A null Id is omitted, so such an object has no members.
            DataContractJsonSerializer jsonSerializer = new DataContractJsonSerializer(typeof(ContainerStateResult));

            using (MemoryStream memoryStream = new MemoryStream())
            {  
                jsonSerializer.WriteObject(memoryStream, this);  
                return Encoding.UTF8.GetString(memoryStream.ToArray()); 
            }  
        }
    }
}
