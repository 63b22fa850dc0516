using System;
using System.IO;
using System.Linq;
using PelvaZa.Core.Images.PE;
using Xunit;

namespace Braretro.Tests.Core;

/// <summary>
/// Reads PelvaZa.Core.dll, as the build made it.
/// </summary>
public class PETests
{
    static readonly string OutDir = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string CoreDll = Path.Combine(OutDir, "PelvaZa.Core.dll");

    [Fact]
    public void ReadsMachineTypeSectionsAndWhereTheImageEnds()
    {
        byte[] image = File.ReadAllBytes(CoreDll);
        // Data appended after the image, as the VM runtime file carries its payload.
        var stm = new MemoryStream(image.Concat(new byte[] { 1, 2, 3 }).ToArray());
        Assert.True(PE.IsPE(stm));
        using (var pe = new PE(stm, false, CoreDll, true))
        {
            Assert.Equal(PE.MachineTypeValue.Intel386, pe.MachineType);
            Assert.False(pe.IsX64);
            Assert.Equal(new[] { ".text", ".rsrc", ".reloc" }, pe.Sections.Select(s => s.Name).ToArray());
            Assert.Equal(image.Length, (long)pe.RawSizeOfPE);
        }
    }

    [Fact]
    public void IsPEIsFalseForAnMZHeaderThatPointsPastTheEndAndKeepsThePosition()
    {
        byte[] data = new byte[200];
        data[0] = (byte)'M';
        data[1] = (byte)'Z';
        BitConverter.GetBytes(5000).CopyTo(data, 0x3C);
        var stm = new MemoryStream(data) { Position = 17 };
        Assert.False(PE.IsPE(stm));
        Assert.Equal(17, stm.Position);
    }

    [Fact]
    public void ATruncatedImageThrowsUnlessToldNotToAndKeepsItsHeaders()
    {
        byte[] head = File.ReadAllBytes(CoreDll).Take(0x200).ToArray();
        Assert.ThrowsAny<Exception>(() => new PE(new MemoryStream(head), false, null, true));
        var pe = new PE(new MemoryStream(head), false, null, true, true, false, null, null);
        Assert.Equal(PE.MachineTypeValue.Intel386, pe.MachineType);
        Assert.Null(pe.ResourceTable);
    }

    [Fact]
    public void AResourceDirectoryThatPointsAtItselfIsRejected()
    {
        byte[] image = File.ReadAllBytes(CoreDll);
        long root;
        using (var pe = new PE(new MemoryStream(image), false, null, true))
            root = pe.RVAtoFP(pe.GetDataDirectoryEntry(PEDataDirectoryEntry.StandardHeaders.Resource).VirtualAddress);
        // First entry's OffsetToData: a sub-directory at offset 0, the root itself.
        BitConverter.GetBytes(0x80000000u).CopyTo(image, root + 16 + 4);
        Assert.Throws<BadImageFormatException>(() => new PE(new MemoryStream(image), false, null, true));
    }
}
