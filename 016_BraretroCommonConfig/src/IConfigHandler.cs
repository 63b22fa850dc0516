/*
 * A named configuration section that reads and writes itself as XML and tracks unsaved changes
 * until ResetChanged clears them.
 */
using System.Xml;

namespace Braretro.Common.Config
{
    public interface IConfigHandler
    {
        string Name { get; }
        bool Changed { get; }

        void Load(XmlTextReader reader);
        void Save(XmlTextWriter writer);

        void ResetChanged();
    }
}
