/*
 * A registry key at the top of a registry, belonging to the registry's layer.
 */
namespace PelvaZa.Config
{
    public class VirtualRootKeyNode : VirtualKeyNode
    {
        internal VirtualRootKeyNode(VirtualRegistry reg, string name, VirtualNodeIsolation isolation)
            : base(reg.Layer, reg, name, isolation)
        {
        }
    }
}
