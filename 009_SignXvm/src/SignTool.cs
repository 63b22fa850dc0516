using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace SignXvm;

/// <summary>
/// Signs PE files with Authenticode. The signing engine is osslsigncode (on the PATH, or named by the
/// OSSLSIGNCODE environment variable); the certificate is handed to it as a pfx written to a folder
/// that lives as long as this object.
/// </summary>
internal sealed class SignTool : IDisposable {
    private readonly string _workDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private readonly string _password = Guid.NewGuid().ToString(@"N");
    private string _pfxPath;
    private string _pfxThumbprint;

    public SignTool() {
        Directory.CreateDirectory(_workDir);
    }

    public void Sign(string path, X509Certificate2 cert, string timestampUrl) {
        if ( _pfxThumbprint != cert.Thumbprint ) {
            _pfxPath = Path.Combine(_workDir, cert.Thumbprint + @".pfx");
            File.WriteAllBytes(_pfxPath, cert.Export(X509ContentType.Pkcs12, _password));
            _pfxThumbprint = cert.Thumbprint;
        }

        var signedPath = Path.Combine(_workDir, Path.GetFileName(path));
        var args = $"sign -pkcs12 \"{_pfxPath}\" -pass {_password} -h sha256";
        if ( !string.IsNullOrEmpty(timestampUrl) ) {
            args += $" -t \"{timestampUrl}\"";
        }
        args += $" -in \"{path}\" -out \"{signedPath}\"";

        var startInfo = new ProcessStartInfo(Environment.GetEnvironmentVariable(@"OSSLSIGNCODE") ?? @"osslsigncode", args) {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var process = Process.Start(startInfo);
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if ( process.ExitCode != 0 ) {
            throw new Exception(string.Format(@"Signing {0} failed: {1}", path, error.Result.Trim()));
        }
        File.Copy(signedPath, path, true);
        File.Delete(signedPath);
    }

    public void Dispose() {
        try {
            Directory.Delete(_workDir, true);
        }
        catch ( IOException ) {
        }
    }
}
