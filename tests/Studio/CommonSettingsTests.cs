using System;
using System.IO;
using Braretro.Common.Utility;
using TelvoVex.Common;
using Xunit;

namespace Braretro.Tests.Studio;

[Collection("CommonSettings")]
public class CommonSettingsTests
{
    [Fact]
    public void TheSettingsFileSetsTheStudioSettingsAndLeavesTheRestAtTheirDefaults()
    {
        using var dir = new TempDirectory();
        var path = Path.Combine(dir.TempPath, "settings.xml");
        Environment.SetEnvironmentVariable("SHIM_TEST_DIR", "/opt/shims");
        File.WriteAllText(path, @"<Settings>
  <ProductCode>  X1  </ProductCode>
  <Unknown><Nested>1</Nested></Unknown>
  <PublicKey>ABCDEF</PublicKey>
  <RequiresLicense>false</RequiresLicense>
  <RegistryBasedTimebombDays>30</RegistryBasedTimebombDays>
  <ShimAssemblyPathX86>%SHIM_TEST_DIR%/shim.dll</ShimAssemblyPathX86>
  <AcceptProductCodeALL>true</AcceptProductCodeALL>
  <BrandingTextColor>FF00FF</BrandingTextColor>
</Settings>");
        new StudioSettings().Init(path);

        Assert.Equal("X1", CommonSettings.ProductCode);
        Assert.Equal("abcdef", CommonSettings.PublicKey);
        Assert.False(CommonSettings.RequiresLicense);
        Assert.Equal(30, CommonSettings.RegistryBasedTimebombDays);
        Assert.Equal("/opt/shims/shim.dll", CommonSettings.ShimAssemblyPathX86);
        Assert.True(CommonSettings.AcceptProductCodeALL);
        Assert.Equal(0xFF00FFu, PelvaZa.Config.ConfigSettings.BrandingTextColor);
        // Not in the file: the defaults.
        Assert.True(CommonSettings.RequiresAccount);
        Assert.Equal(-1, CommonSettings.RegistryBasedTimebombWarningDays);
        Assert.Equal(string.Empty, CommonSettings.Edition);

        // A settings file without the elements keeps the product's key and the ALL product code.
        File.WriteAllText(path, "<Settings/>");
        new StudioSettings().Init(path);
        Assert.Equal(CommonSettings.XenocodePublicKey, CommonSettings.PublicKey);
        Assert.Equal("ALL", CommonSettings.ProductCode);
    }
}
