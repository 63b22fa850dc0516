/*
 * A list of ResourceIcon whose two properties build a fresh PE resource type entry on every get,
 * so edits to a returned entry do not reach the list.
 */
using System.Collections.Generic;
using PelvaZa.Core.Images.PE;

namespace PelvaZa.Core.Images.Icon
{
    public class ResourceIconCollection : List<ResourceIcon>
    {
        public ResourceIconCollection()
            : base()
        {
        }

        public ResourceEntry RT_GROUP_ICON
        {
            get
            {
                ResourceEntry re = new ResourceEntry();
                re.ResourceTable = new ResourceTable();
                re.Id = (uint)ResourceEntry.ResourceTypeId.Rt_groupIcon;

                foreach (ResourceIcon ri in this)
                {
                    // Adds one group entry per icon, in list order.
                    re.ResourceTable.IdEntries.Add(ri.GroupIcon);
                }

                return re;
            }
        }

        public ResourceEntry RT_ICON
        {
            get
            {
                ResourceEntry re = new ResourceEntry();
                re.ResourceTable = new ResourceTable();
                re.Id = (uint)ResourceEntry.ResourceTypeId.Rt_icon;

                foreach (ResourceIcon ri in this)
                {
                    // Collects all image entries of every icon into one RT_ICON entry, in list
                    // order.
                    re.ResourceTable.IdEntries.AddRange(ri.Icons);
                }

                return re;
            }
        }
    }
}
