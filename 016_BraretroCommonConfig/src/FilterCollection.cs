/*
 * Declares two string lists, one saved as PortMap elements and one saved as ObjectMap elements.
 * Each inherits storage, XML mapping and change tracking from StringCollection and adds only a
 * CreateCopy.
 */
using Braretro.Common.Config.Extensions;

namespace Braretro.Common.Config
{
    public class PortMapCollection : StringCollection
    {
        public PortMapCollection(Configuration config) : base(config, "PortMap")
        {
        }

        public PortMapCollection CreateCopy(Configuration config)
        {
            PortMapCollection ce = new PortMapCollection(config);
            // The strings are added one by one through Add, so the copy starts with the same order
            // and marks the target configuration as changed.
            foreach (string ext in this)
            {
                ce.Add(ext);
            }
            return ce;
        }
    }

    public class ObjectMapCollection : StringCollection
    {
        public ObjectMapCollection(Configuration config) : base(config, "ObjectMap")
        {
        }

        public ObjectMapCollection CreateCopy(Configuration config)
        {
            ObjectMapCollection ce = new ObjectMapCollection(config);
            foreach (string ext in this)
            {
                ce.Add(ext);
            }
            return ce;
        }
    }
}
