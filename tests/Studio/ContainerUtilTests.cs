using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Braretro.Cmd;
using Braretro.Cmd.Images;
using Braretro.Common.Utility;
using PelvaZa.Config;
using TelvoVex.Common.Container;
using Xunit;

namespace Braretro.Tests.Studio;

[Collection("Paths")]
public class ContainerUtilTests
{
    [Fact]
    public void AnSvmImportedIntoTheLocalRepositoryIsFoundByNameAndGivesItsFile()
    {
        using var tmp = new TempDirectory();
        var saved = Paths.Current;
        Paths.Current = new Paths(Path.Combine(tmp.TempPath, "root"));
        try
        {
            var svm = Path.Combine(tmp.TempPath, "notes.svm");
            using (var fs = File.Create(svm))
            {
                new ConfigStreamerBinary(new Configuration()).Save(fs);
            }
            string hash;
            using (var sha = SHA256.Create())
            {
                hash = string.Concat(System.Array.ConvertAll(sha.ComputeHash(File.ReadAllBytes(svm)), b => b.ToString("x2")));
            }
            var image = Image.FromString("acme/notes:1.2");

            Assert.False(ContainerUtil.LocalRepos.Exists(image));
            Assert.Null(ContainerUtil.GetSvmPathForImage("acme/notes"));
            ContainerUtil.LocalRepos.ImportSvm(svm, new Hash(hash), image, null);

            Assert.True(ContainerUtil.LocalRepos.Exists(image));
            Assert.False(ContainerUtil.LocalRepos.Exists(Image.FromString("acme/notes:2.0")));
            var path = ContainerUtil.GetSvmPathForImage("acme/notes");
            Assert.StartsWith(Paths.Current.ImagesDir, path);
            Assert.Equal(File.ReadAllBytes(svm), File.ReadAllBytes(path));
            Assert.Equal(path, ContainerUtil.GetSvmPathForImage("acme/notes:1.2"));
            Assert.Null(ContainerUtil.GetSvmPathForImage("acme/other"));

            // The same repository through the command-line client the studio runs.
            var env = new[] { "TURBOROOT", "PATH" }.ToDictionary(v => v, System.Environment.GetEnvironmentVariable);
            System.Environment.SetEnvironmentVariable("TURBOROOT", Path.Combine(tmp.TempPath, "root"));
            System.Environment.SetEnvironmentVariable("PATH", System.AppDomain.CurrentDomain.BaseDirectory + Path.PathSeparator + env["PATH"]);
            try
            {
                Assert.Equal(new[] { "acme/notes:1.2" }, ContainerUtil.GetAllLocalImageNames());
            }
            finally
            {
                foreach (var v in env) System.Environment.SetEnvironmentVariable(v.Key, v.Value);
            }
        }
        finally
        {
            Paths.Current = saved;
        }
    }
}
