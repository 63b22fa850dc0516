using System.Reflection;
using Braretro.Common.Utility;
using PelvaZa.Config;
using TelvoVex.UI;
using Xunit;

namespace Braretro.Tests.StudioUI;

public class BuildUITests
{
    [Fact]
    public void AnApplicationBuildGoesOnAfterTheImageWithoutALogin()
    {
        // BuildUI's step after BuildHelper has written the image: only a BraretroApplication
        // project signs in, pushes the image to the Hub and embeds it into the setup program.
        var step = typeof(BuildUI).GetMethod("_PostbuildProcessBraretroExeIf", BindingFlags.NonPublic | BindingFlags.Static);
        var status = new Progress();
        using var config = new Configuration { ProjectType = ProjectTypeEnum.Application };

        Assert.True((bool)step.Invoke(null, new object[] { status, config, config.CalculatedOutputFilePath }));
        Assert.False(status.Exception);
    }
}
