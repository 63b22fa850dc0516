using System.IO;
using Braretro.Cmd;
using Braretro.Cmd.Images;
using Braretro.Common.Utility;
using PelvaZa.Config;
using PelvaZa.Import;
using TelvoVex.Common.Container;
using TelvoVex.UI.Import;
using Xunit;

namespace Braretro.Tests.StudioUI;

[Collection("StudioPaths")]
public class ImportImageTests
{
    [Fact]
    public void ALocalImageBecomesAProjectInTheOutputFolder()
    {
        // As the studio starts: its settings in place.
        TelvoVex.Common.StudioSettings.MainVersion.Init();
        using var tmp = new TempDirectory();
        var saved = Paths.Current;
        Paths.Current = new Paths(Path.Combine(tmp.TempPath, "root"));
        try
        {
            var image = new Configuration();
            image.StartupFiles.Add(new StartupFile(image, @"@PROGRAMFILES@\Notes\notes.exe", "notes", "", true));
            var plugins = new Layer(image) { Name = "plugins" };
            image.Layers.Add(plugins);
            plugins.Filesystem.GetDir(@"@APPDATA@\Notes\Plugins", true, VirtualNodeIsolation.Merge);
            var svm = Path.Combine(tmp.TempPath, "notes.svm");
            using (var fs = File.Create(svm))
            {
                new ConfigStreamerBinary(image).Save(fs);
            }
            ContainerUtil.LocalRepos.ImportSvm(svm, new Hash(Braretro.Cmd.Util.GetHash(svm)), Image.FromString("acme/notes:1.2"), null);
            var output = Path.Combine(tmp.TempPath, "project");
            Directory.CreateDirectory(output);
            var project = new Configuration();

            Assert.True(ImportImage.DoImport(project, "acme/notes:1.2", output, false, null), ImportLog.GetFinalLog());

            var xappl = Path.Combine(output, "acme notes 1.2.xappl");
            Assert.True(File.Exists(xappl));
            Assert.Equal(output, project.OutputLocation);
            Assert.Equal(ProjectTypeEnum.Sandbox, project.ProjectType);
            Assert.Contains(project.StartupFiles, f => f.FullPath.EndsWith("notes.exe"));
            Assert.Equal(VirtualNodeIsolation.Merge, project.Layers["plugins"].Filesystem.GetDir(@"@APPDATA@\Notes\Plugins").Isolation);

            // As a prefab, every folder of a layer other than the default one is made private.
            var prefab = new Configuration();
            Assert.True(ImportImage.DoImport(prefab, "acme/notes:1.2", output, true, null), ImportLog.GetFinalLog());
            Assert.Equal(VirtualNodeIsolation.Full, prefab.Layers["plugins"].Filesystem.GetDir(@"@APPDATA@\Notes\Plugins").Isolation);
            Assert.Equal(VirtualNodeIsolation.Full, prefab.Layers["plugins"].Filesystem.Roots["@APPDATA@"].Isolation);
            Assert.True(prefab.VirtualMachine.LaunchChildProcsAsUser);
        }
        finally
        {
            Paths.Current = saved;
        }
    }
}
