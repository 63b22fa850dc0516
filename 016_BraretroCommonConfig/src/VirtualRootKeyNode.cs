namespace Braretro.Common.Config
{
    /// <summary>
    /// Top key of a registry; its parent is the registry object.
    /// </summary>
    public class VirtualRootKeyNode : VirtualKeyNode
    {
        // ctor from a enumerated item type
        internal VirtualRootKeyNode(VirtualRegistry reg, string name, VirtualNodeIsolation isolation)
            : base(reg.Config, reg, name, isolation)
        {}
    }
}
