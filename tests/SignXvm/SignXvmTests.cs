using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Braretro.Common.Utility;
using PelvaZa.Config;
using SignXvm;
using Xunit;

namespace Braretro.Tests.SignXvm;

public class SignXvmTests
{
    private static readonly string ExePath = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "SignXvm.exe");
    // A PE file that the build makes: the signing tool itself.
    private static readonly string BuiltPe = ExePath;

    private static (int Code, string Output) Run(string file, string args)
    {
        var info = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(info);
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    [Fact]
    public void WithoutArgumentsPrintsUsage()
    {
        var (code, output) = Run("mono", $"\"{ExePath}\"");
        Assert.True(code == 0, output);
        Assert.Contains("--import-vm --xvm=[path]", output);
    }

    [Fact]
    public void ImportVmPutsSmallerDllsIntoTheRuntimeFileAndEndsItAfterItsXLayer()
    {
        using var dir = new TempDirectory();
        var xvm = Path.Combine(dir.TempPath, "xvm.exe");
        var old32 = Path.Combine(dir.TempPath, "old32.dll");
        var old64 = Path.Combine(dir.TempPath, "old64.dll");
        // old dlls that don't compress, so the new, smaller ones end the file an alignment step earlier
        var old = new byte[100000];
        new System.Random(1).NextBytes(old);
        File.WriteAllBytes(old32, old);
        File.WriteAllBytes(old64, old);
        var xlayer = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
        using (var stream = File.Create(xvm))
        {
            var pe = File.ReadAllBytes(BuiltPe);
            stream.Write(pe, 0, pe.Length);
            VmDll.WriteVmDlls(stream, old32, old64);
            stream.Write(xlayer, 0, xlayer.Length);
        }
        long xlayerOffset;
        using (var stream = File.OpenRead(xvm))
        {
            xlayerOffset = ConfigStreamerBinary.OffsetToXLayerPortionOfFile(stream);
        }

        var new32 = Enumerable.Range(0, 9000).Select(i => (byte)(i * 7)).ToArray();
        var new64 = Enumerable.Range(0, 11000).Select(i => (byte)(i * 13)).ToArray();
        Directory.CreateDirectory(Path.Combine(dir.TempPath, "x86"));
        Directory.CreateDirectory(Path.Combine(dir.TempPath, "x64"));
        File.WriteAllBytes(Path.Combine(dir.TempPath, "x86", "vm.dll"), new32);
        File.WriteAllBytes(Path.Combine(dir.TempPath, "x64", "vm.dll"), new64);

        var (code, output) = Run("mono", $"\"{ExePath}\" --import-vm \"--xvm={xvm}\"");
        Assert.True(code == 0, output);

        using (var stream = File.OpenRead(xvm))
        {
            VmDll.ReadVmDlls(stream, out var read32, out var read64, out var readArm64);
            Assert.Equal(new32, read32);
            Assert.Equal(new64, read64);
            Assert.Null(readArm64);
            stream.Position = 0;
            Assert.True(ConfigStreamerBinary.OffsetToXLayerPortionOfFile(stream) < xlayerOffset);
            var tail = new byte[xlayer.Length];
            Assert.Equal(tail.Length, stream.Read(tail, 0, tail.Length));
            Assert.Equal(xlayer, tail);
            Assert.Equal(stream.Length, stream.Position);
        }
    }

    [Fact]
    public void SignToolSignsAPeFileWithTheGivenCertificate()
    {
        using var dir = new TempDirectory();
        string Path_(string name) => Path.Combine(dir.TempPath, name);
        Assert.Equal(0, Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout \"{Path_("k.pem")}\" -out \"{Path_("c.pem")}\" -subj /CN=SignXvmTest -days 2 -addext extendedKeyUsage=codeSigning").Code);
        Assert.Equal(0, Run("openssl", $"pkcs12 -export -in \"{Path_("c.pem")}\" -inkey \"{Path_("k.pem")}\" -out \"{Path_("c.pfx")}\" -passout pass:pw -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1").Code);
        var target = Path_("app.exe");
        File.Copy(BuiltPe, target);

        using (var cert = new X509Certificate2(Path_("c.pfx"), "pw", X509KeyStorageFlags.Exportable))
        using (var signTool = new SignTool())
        {
            signTool.Sign(target, cert, null);
        }

        var (code, output) = Run("osslsigncode", $"verify -in \"{target}\" -CAfile \"{Path_("c.pem")}\"");
        Assert.True(code == 0, output);
        Assert.Contains("SignXvmTest", output);
    }
}
