using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using PelvaZa.Core.Images.Icon;
using PelvaZa.Core.Images.PE;
using PelvaZa.Core.Images.Version;
using Xunit;

namespace Braretro.Tests.Core;

/// <summary>
/// Reads assemblies the build makes: PelvaZa.Core.dll, and IconData.dll (tests/Core/IconData),
/// whose Win32 resources carry app.ico.
/// </summary>
public class ImagesTests
{
    static readonly string OutDir = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string CoreDll = Path.Combine(OutDir, "PelvaZa.Core.dll");

    [Fact]
    public void ReadsTheVersionResource()
    {
        using (var stm = File.OpenRead(CoreDll))
        {
            var vr = new VersionResource(stm, CoreDll);
            Assert.Equal("PelvaZa.Core", vr.Title);
            Assert.Equal(typeof(PE).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion, vr.Version);
        }
    }

    [Fact]
    public void ExtractsTheIconItWasBuiltWith()
    {
        ResourceIcon icon = Assert.Single(ResourceIcon.ExtractAllIcons(Path.Combine(OutDir, "IconData.dll")));
        Assert.Equal(new[] { 16 }, icon.AvailableSizes.ToArray());
        using (var ms = new MemoryStream())
        {
            icon.CreateIcoFile(ms);
            Assert.Equal(File.ReadAllBytes(Path.Combine(OutDir, "app.ico")), ms.ToArray());
        }
    }

    [Fact]
    public void A16PixelWideBitmapKeepsItsTransparentPixelInItsMaskRow()
    {
        using (var bmp = new Bitmap(16, 2, PixelFormat.Format32bppArgb))
        {
            using (var g = Graphics.FromImage(bmp)) g.Clear(Color.Black);
            bmp.SetPixel(0, 0, Color.Transparent);
            byte[] data = ((ResourceEntry)Converter.BitmapToIcon(bmp).Icons[0].ResourceTable.IdEntries[0]).Data;
            // 40-byte header, 16 x 2 pixels of 4 bytes, then mask rows of 2 bytes padded to 4,
            // bottom row first: the top row's first pixel (transparent) is bit 7 of byte 4.
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0x80, 0, 0, 0 }, data.Skip(40 + 128).ToArray());
        }
    }
}
