#region Using Directives

using System.Runtime.Serialization;
using PelvaZa;

#endregion

namespace Braretro.Cmd.Output
{
    [DataContract]
    public class ObjectMappingResult
    {
        [DataMember(Name = "mappedName")]
        public string MappedName { get; set; }

        [DataMember(Name = "originalName")]
        public string OriginalName { get; set; }

        [DataMember(Name = "objectType")]
        public string ObjectType { get; set; }

        public static ObjectMappingResult FromRuntimeObjectMapping(RuntimeObjectMapping runtimeObjectMapping)
        {
            return new ObjectMappingResult
            {
                MappedName = runtimeObjectMapping.MappedNameString,
                OriginalName = runtimeObjectMapping.NameString,
                ObjectType = runtimeObjectMapping.ObjectTypeEnum.ToString()
            };
        }

        public static ObjectMappingResult FromString(string runtimeObjectMapping)
        {
            int index = runtimeObjectMapping.IndexOf("://");
            if (index == -1)
            {
                return null;
            }

            string mappingType = runtimeObjectMapping.Substring(0, index).ToLowerInvariant();
            // Skipping three characters drops the "://" separator itself.
            string mappingPair = runtimeObjectMapping.Substring(index + 3);

            int pairIndex = mappingPair.IndexOf(":");
            if (pairIndex == -1)
            {
                return new ObjectMappingResult
                {
                    MappedName = mappingPair,
                    OriginalName = mappingPair,
                    ObjectType = mappingType
                };
            }

            return new ObjectMappingResult
            {
                MappedName = mappingPair.Substring(pairIndex + 1),
                OriginalName = mappingPair.Substring(0, pairIndex),
                ObjectType = mappingType
            };
        }
    }
}
