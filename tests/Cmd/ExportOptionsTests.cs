using System.IO;
using PelvaZa.Config;
using Xunit;

namespace Braretro.Tests.Cmd;

public class ExportOptionsTests
{
    [Fact]
    public void ExecutableOptionsTheExportSetsSurviveSaveAndLoad()
    {
        string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xappl");
        try
        {
            using (var config = new Configuration())
            {
                config.Output.BraretroExeOutputOptions.IncludeRuntimeDotNetImage = true;
                config.Output.BraretroExeOutputOptions.IsoLevel = BraretroExeOutputOptions.IsolationLevel.Full;
                config.Output.BraretroExeOutputOptions.Hub = "http://127.0.0.1:5000/";
                config.Save(path);
            }
            using (var loaded = new Configuration())
            {
                loaded.Load(path);
                Assert.True(loaded.Output.BraretroExeOutputOptions.IncludeRuntimeDotNetImage);
                Assert.Equal(BraretroExeOutputOptions.IsolationLevel.Full, loaded.Output.BraretroExeOutputOptions.IsoLevel);
                Assert.Equal("http://127.0.0.1:5000/", loaded.Output.BraretroExeOutputOptions.Hub);
            }
        }
        finally
        {
            File.Delete(path);
        }
    }
}
