namespace PelvaZa.Core.Images.PE
{
    /// <summary>
    /// A place in an image that holds the address of a relocation target.
    /// </summary>
    public interface IRelocSource
    {
        uint SourceRva { get; }
        uint OriginalVirtualAddress { get; }
        void Rebase(IRelocTarget target, bool fIs64Bit);
    }

    /// <summary>
    /// What a relocation source points at.
    /// </summary>
    public interface IRelocTarget
    {
        uint VirtualAddress { get; }
    }
}
