/*
 * Data-contract model for one category in a tree: it maps the JSON members id, search_id, title,
 * optional iconSrc, and a map of child categories keyed by string. ToString gives the Id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Braretro.Cmd
{
    [DataContract]
    public class Category
    {
        [DataMemberAttribute(Name = "id")]
        public string Id;
        [DataMemberAttribute(Name = "search_id")]
        public string SearchId;
        [DataMemberAttribute(Name = "title")]
        public string Title;
        [DataMemberAttribute(Name = "iconSrc", EmitDefaultValue = false)]
        public string IconSrc;
        [DataMemberAttribute(Name = "categories", EmitDefaultValue = false)]
        Dictionary<string, Category> _Categories;

        /// <summary>
        /// Yields an empty sequence when no child map was deserialized, so callers can iterate
        /// without a null check.
        /// </summary>
        public IEnumerable<Category> Categories { get { return (_Categories == null) ? Enumerable.Empty<Category>() : _Categories.Values; } }

        public override string ToString()
        {
            return Id;
        }
    }
}
