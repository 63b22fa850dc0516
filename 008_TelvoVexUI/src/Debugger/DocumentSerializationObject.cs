/*
 * Converts a document record to and from JSON text through DataContractJsonSerializer. The record
 * holds six optional string members under fixed lowercase JSON keys. Serialize and Deserialize
 * each build their own serializer and memory stream, so an instance keeps no state between calls.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace TelvoVex.UI.Debugger
{
    //Set all the DataMember property default values to NULL to not
    //serialize those if no value is present

    [DataContract]
    public class DocumentSerializationObject
    {
        /// <summary>
        /// With EmitDefaultValue off, a property left null has its key left out of the output, so
        /// "{}" is the result when nothing is set.
        /// </summary>
        [DataMember(Name = "id", EmitDefaultValue = false)]
        public string Id { get; set; }

        [DataMember(Name = "name", EmitDefaultValue = false)]
        public string Name { get; set; }

        [DataMember(Name = "path", EmitDefaultValue = false)]
        public string Path { get; set; }

        [DataMember(Name = "leftPath", EmitDefaultValue = false)]
        public string LeftPath { get; set; }

        [DataMember(Name = "rightPath", EmitDefaultValue = false)]
        public string RightPath { get; set; }

        [DataMember(Name = "content", EmitDefaultValue = false)]
        public string Content { get; set; }

        /// <summary>
        /// The serializer writes UTF-8 bytes into the memory stream, and those bytes are decoded
        /// back into a string once writing is done.
        /// </summary>
        public string Serialize()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(DocumentSerializationObject))
                    .WriteObject(stream, this);

                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// The string is encoded into a byte stream for the serializer to read. The "as" cast gives
        /// null instead of throwing when the object read is not this type.
        /// </summary>
        public static DocumentSerializationObject Deserialize(string json)
        {
            using (MemoryStream stream = new MemoryStream(Encoding.Unicode.GetBytes(json)))
            {
                return new DataContractJsonSerializer(typeof(DocumentSerializationObject))
                    .ReadObject(stream) as DocumentSerializationObject;
            }
        }
    }
}
