using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Braretro.Common.Utility;
using Braretro.Common.Utility.Win32;
using PelvaZa.Config;

namespace SignXvm;

/// <summary>
/// Entry point and shared state for the signing tool. Options are held in static fields filled by
/// _ParseArgs, so Main reads them only after parsing has run.
/// </summary>
internal class Program {
    private static string _xvmPath;
    private static string _vmRootDirPath;
    private static string _certPath;
    private static string _certSubject;
    private static string _certPassword;
    private static string _certTimestampServer;
    private static bool _export;
    private static bool _importStubexe;
    private static bool _importVm;

    /// <summary>
    /// The export layout sits next to the executable: x86, x64 and arm64 folders each hold a
    /// vm.dll, and a stubexe folder holds the stub executables. Export and both import modes must
    /// agree on these paths.
    /// </summary>
    private static void _GetExportPaths(string xvmPath, out string vm32Path, out string vm64Path, out string vmArm64Path, out string stubexeDir) {
        var xvmDirPath = Path.GetDirectoryName(xvmPath);
        vm32Path  = Path.Combine(xvmDirPath, @"x86", @"vm.dll");
        vm64Path  = Path.Combine(xvmDirPath, @"x64", @"vm.dll");
        vmArm64Path  = Path.Combine(xvmDirPath, @"arm64", @"vm.dll");
        stubexeDir = Path.Combine(xvmDirPath, @"stubexe");
    }

    private static void Main(string[] args) {
        _ParseArgs(args);

        // The modes are checked in a fixed order: export, then stubexe import, then vm import,
        // then signing. When several flags are given, only the first one that is set runs.
        if ( _export) {
            _GetExportPaths(_xvmPath, out var vm32Path, out var vm64Path, out var vmArm64Path, out var stubexeDir);
            Directory.CreateDirectory(Path.GetDirectoryName(vm32Path));
            Directory.CreateDirectory(Path.GetDirectoryName(vm64Path));
            Directory.CreateDirectory(Path.GetDirectoryName(vmArm64Path));
            Directory.CreateDirectory(stubexeDir);

            _ExtractVmDll(_xvmPath, vm32Path, vm64Path, vmArm64Path);

            Console.WriteLine(@"Extract stubexes from {0}", vm32Path);
            // Stubexes are read only from the x86 vm.dll. The files are numbered by their position
            // in the enumeration, so import depends on enumeration order staying the same.
            var stubexeResources = ResourceManager.ExtractStubexeResources(vm32Path);
            for ( int i = 0 ; i < stubexeResources.Count ; ++i ) {
                var stubexeResource = stubexeResources[i];
                var stubexePath = Path.Combine(stubexeDir, @$"{i}.exe");
                Console.WriteLine(@"Extracting to {0}", stubexePath);
                File.WriteAllBytes(stubexePath, stubexeResource.Data);
            }
            return;
        }

        if ( _importStubexe ) {
            Console.WriteLine(@"Importing stubexes");
            _GetExportPaths(_xvmPath, out var vm32Path, out var vm64Path, out var vmArm64Path, out var stubexeDir);

            // Resource types and ids come from the exported x86 vm.dll again. Only the data is
            // replaced from 0.exe, 1.exe and so on, so every indexed file must exist or
            // ReadAllBytes throws.
            var stubexeResources = ResourceManager.ExtractStubexeResources(vm32Path);
            for ( int i = 0 ; i < stubexeResources.Count ; ++i ) {
                var stubexeResource = stubexeResources[i];
                var stubexePath = Path.Combine(stubexeDir, @$"{i}.exe");
                Console.WriteLine(@"Importing stubexe from {0}", stubexePath);
                stubexeResource.Data = File.ReadAllBytes(stubexePath);
            }

            Console.WriteLine(@"Updating stubexes for {0}", vm32Path);
            ResourceManager.UpdateStubexeResources(vm32Path, stubexeResources);
            Console.WriteLine(@"Updating stubexes for {0}", vm64Path);
            ResourceManager.UpdateStubexeResources(vm64Path, stubexeResources);
            // The arm64 dll is optional; older runtimes may have no arm64 export, which leaves the
            // file absent or empty.
            if ( _HasData(vmArm64Path) ) {
                Console.WriteLine(@"Updating stubexes for {0}", vmArm64Path);
                ResourceManager.UpdateStubexeResources(vmArm64Path, stubexeResources);
            }
            return;
        }

        if ( _importVm ) {
            _GetExportPaths(_xvmPath, out var vm32Path, out var vm64Path, out var vmArm64Path, out var stubexeDir);
            _InjectVmDll(_xvmPath, vm32Path, vm64Path, vmArm64Path);
            return;
        }

        // Signing needs a certificate even when only --vm is given. _GetCert throws before any
        // file is touched if no certificate can be found.
        using var signtool = new SignTool();
        using var cert = _GetCert();
        if ( !string.IsNullOrEmpty(_xvmPath) ) {
            using var tempVm32File = new TempFile();
            using var tempVm64File = new TempFile();
            // An empty temp file for arm64 stays empty when the runtime has no arm64 dll. _HasData
            // then skips it during signing and injection.
            using var tempVmArm64File = new TempFile();
            var vm32Path = tempVm32File.FilePath;
            var vm64Path = tempVm64File.FilePath;
            var vmArm64Path  = tempVmArm64File.FilePath;
            // The order matters. The dlls are signed before they go back into the executable, and
            // the executable is signed last, so its signature covers the signed dlls.
            _ExtractVmDll(_xvmPath, vm32Path, vm64Path, vmArm64Path);
            _SignVmDll(signtool, cert, vm32Path, vm64Path, vmArm64Path);
            _InjectVmDll(_xvmPath, vm32Path, vm64Path, vmArm64Path);

            Console.WriteLine(@"Signing {0}", _xvmPath);
            signtool.Sign(_xvmPath, cert, _certTimestampServer);
            return;
        }

        if ( !string.IsNullOrEmpty(_vmRootDirPath) ) {
            var vm32Path = Path.Combine(_vmRootDirPath, @"x86", @"vm.dll");
            var vm64Path = Path.Combine(_vmRootDirPath, @"x64", @"vm.dll");
            // The directory mode handles x86 and x64 only; arm64 is never signed here.
            _SignVmDll(signtool, cert, vm32Path, vm64Path);
        }
    }
    
    /// <summary>
    /// A missing or zero-length file counts as absent.
    /// </summary>
    private static bool _HasData(string path) {
        return !string.IsNullOrEmpty(path) && File.Exists(path) && new FileInfo(path).Length > 0;
    }

    /// <summary>
    /// Rewrites the embedded dlls in place, then appends the trailing xlayer data again, because
    /// the new dlls may differ in size from the old ones.
    /// </summary>
    private static void _InjectVmDll(string xvmPath, string vm32Path, string vm64Path, string vmArm64Path = null) {
        Console.WriteLine(@"Update vm.dll for {0}", xvmPath);
        using var xvmFile = File.Open(xvmPath, FileMode.Open, FileAccess.ReadWrite);

        // get xlayer portion of file offset
        var xlayerOffset = ConfigStreamerBinary.OffsetToXLayerPortionOfFile(xvmFile);

        // copy the xlayer portion of the file to a byte array
        xvmFile.Seek(xlayerOffset, SeekOrigin.Begin);
        // This array is replaced below by the copy from the stream. Its length only reflects the
        // expected size of the tail.
        var xlayerPortion = new byte[xvmFile.Length - xlayerOffset];
        using (var memoryStream = new MemoryStream()) {
            Util.CopyStream(xvmFile, memoryStream);
            xlayerPortion = memoryStream.ToArray();
        }

        // set the vm arm64 file to save
        var saveVmArm64Path = _HasData(vmArm64Path) ? vmArm64Path : null;

        // overwrite the vm dlls   
        VmDll.SeekToVmDllHeader(xvmFile);
        
        Console.WriteLine(@"Updating vm.dll from {0}", vm32Path);
        Console.WriteLine(@"Updating vm.dll from {0}", vm64Path);
        if ( saveVmArm64Path != null ) {
            Console.WriteLine(@"Updating vm.dll from {0}", saveVmArm64Path);
        }
        // WriteVmDlls starts at the header position that SeekToVmDllHeader set. The xlayer bytes
        // are then written right after the new dlls.
        VmDll.WriteVmDlls(xvmFile, vm32Path, vm64Path, saveVmArm64Path);

        // write the xlayer portion back to the file
        xvmFile.Write(xlayerPortion, 0, xlayerPortion.Length);
        // smaller dlls leave the old file's tail after the xlayer portion
        xvmFile.SetLength(xvmFile.Position);
    }

    private static void _ExtractVmDll(string xvmPath, string vm32Path, string vm64Path, string vmArm64Path = null) {
        Console.WriteLine(@"Extract vm.dll from {0}...", xvmPath);
        byte[] vm32Data, vm64Data, vmArm64Data;
        using ( var xvmFile = File.OpenRead(xvmPath) ) {
            VmDll.ReadVmDlls(xvmFile, out vm32Data, out vm64Data, out vmArm64Data);
        }

        Console.WriteLine(@"Extracting vm.dll x86 to {0}", vm32Path);
        File.WriteAllBytes(vm32Path, vm32Data);
        Console.WriteLine(@"Extracting vm.dll x64 to {0}", vm64Path);
        File.WriteAllBytes(vm64Path, vm64Data);
        // The arm64 output is written only when the executable contains arm64 data and the caller
        // gave a path for it.
        if ( vmArm64Data != null && !string.IsNullOrEmpty(vmArm64Path) ) {
            Console.WriteLine(@"Extracting vm.dll arm64 to {0}", vmArm64Path);
            File.WriteAllBytes(vmArm64Path, vmArm64Data);
        }
    }

    /// <summary>
    /// The stubexes are signed once and that single set is written into every dll. This is why the
    /// x86 and x64 sets must match exactly, both in resource ids and in bytes.
    /// </summary>
    private static void _SignVmDll(SignTool signtool, X509Certificate2 cert, string vm32Path, string vm64Path, string vmArm64Path = null) {
        Console.WriteLine(@"Extract stubexes");
        var stubexeData32 = ResourceManager.ExtractStubexeResources(vm32Path);
        var stubexeData64 = ResourceManager.ExtractStubexeResources(vm64Path);
        if ( stubexeData32.Count != stubexeData64.Count ) {
            throw new Exception(@"Unexpected stubexe counts");
        }

        // sanity check they have the same stubexes
        for ( int i = 0 ; i < stubexeData32.Count ; ++i ) {
            if ( !stubexeData32[i].Equals(stubexeData64[i]) ) {
                throw new Exception(@"Unexpected stubexes in vm.dll");
            }
        }

        // sign the stubexes
        for ( int i = 0 ; i < stubexeData32.Count ; ++i ) {
            using var tempFile = new TempFile();
            Console.WriteLine(@"Signing stubexe {0}/{1}", i + 1, stubexeData32.Count);
            var resource = stubexeData32[i];
            File.WriteAllBytes(tempFile.FilePath, resource.Data);
            signtool.Sign(tempFile.FilePath, cert, _certTimestampServer);
            resource.Data = File.ReadAllBytes(tempFile.FilePath);
        }

        // save the stubexes
        Console.WriteLine(@"Updating stubexes");
        // Updating the resources invalidates any existing signature, so each dll is signed only
        // after its stubexes are replaced.
        ResourceManager.UpdateStubexeResources(vm32Path, stubexeData32);
        ResourceManager.UpdateStubexeResources(vm64Path, stubexeData32);
        if ( _HasData(vmArm64Path) ) {
            ResourceManager.UpdateStubexeResources(vmArm64Path, stubexeData32);
        }

        // sign the vms
        Console.WriteLine(@"Signing vm.dll");
        signtool.Sign(vm32Path, cert, _certTimestampServer);
        signtool.Sign(vm64Path, cert, _certTimestampServer);
        if ( _HasData(vmArm64Path) ) {
            signtool.Sign(vmArm64Path, cert, _certTimestampServer);
        }
    }

    /// <summary>
    /// A pfx file takes priority over the store when the file exists. A store certificate found by
    /// subject is returned as-is and is disposed along with the wrapper.
    /// </summary>
    private static MaybeDisposable<X509Certificate2> _GetCert() {
        if ( !string.IsNullOrEmpty(_certPath) && File.Exists(_certPath) ) {
            return new MaybeDisposable<X509Certificate2>(new X509Certificate2(_certPath, _certPassword));
        }
        if ( !string.IsNullOrEmpty(_certSubject) ) {
            // Get the "Personal" certificate store
            var store = new X509Store(StoreLocation.CurrentUser);
            try {
                store.Open(OpenFlags.OpenExistingOnly);
                // The last argument, true, restricts the search to certificates that are currently
                // valid.
                var certs = store.Certificates.Find(X509FindType.FindBySubjectName, _certSubject, true);
                if ( certs.Count == 1 ) {
                    return new MaybeDisposable<X509Certificate2>(certs[0]);
                }
                if ( certs.Count > 1 ) {
                    // X509FindType.FindBySubjectName does a partial match, so there could be multiple results
                    // but only return if we find a full match for the subject
                    X509Certificate2 subjectMatch = null;
                    foreach ( var c in certs ) {
                        // An exact match requires the whole subject to be just the CN. A subject
                        // with more attributes never matches here.
                        if ( c.SubjectName.Name.Equals(@"CN=" + _certSubject, StringComparison.InvariantCultureIgnoreCase) ) {
                            if ( subjectMatch != null ) {
                                // multiple certificates match the subject name
                                throw new Exception(@"Multiple certificates match the subject name");
                            }
                            subjectMatch = c;
                        }
                    }
                    if ( subjectMatch != null ) {
                        return new MaybeDisposable<X509Certificate2>(subjectMatch);
                    }

                    throw new Exception(@"Multiple certificates match the subject name");
                }
            }
            finally {
                store.Close();
            }
        }

        throw new Exception(@"Certificate not found");
    }

    /// <summary>
    /// Arguments take the form name=value. The split happens at the first '=', so values may
    /// contain '='. The password is not stripped of quotes, so any quotes become part of it.
    /// </summary>
    private static void _ParseArgs(string[] args) {
        if ( args.Length == 0 ) {
            // _PrintUsage exits the process, so this return is never reached.
            _PrintUsage();
            return;
        }

        for ( var i = 0 ; i < args.Length ; i++ ) {
            var pair = args[i].Split(new[] { '=' }, 2);
            switch ( pair[0].ToLowerInvariant() ) {
                case @"--help":
                    _PrintUsage();
                    break;
                case @"--xvm":
                    if ( pair.Length < 2 ) {
                        throw new ArgumentException(@"Missing value");
                    }
                    _xvmPath = pair[1].Trim('"');
                    break;
                case @"--vm":
                    if ( pair.Length < 2 ) {
                        throw new ArgumentException(@"Missing value");
                    }
                    _vmRootDirPath = pair[1].Trim('"');
                    break;
                case @"--cert-path":
                    if ( pair.Length < 2 ) {
                        throw new ArgumentException(@"Missing value");
                    }
                    _certPath = pair[1].Trim('"');
                    break;
                case @"--cert-subject":
                    if ( pair.Length < 2 ) {
                        throw new ArgumentException(@"Missing value");
                    }
                    _certSubject = pair[1].Trim('"');
                    break;
                case @"--password":
                    if ( pair.Length < 2 ) {
                        throw new ArgumentException(@"Missing value");
                    }
                    _certPassword = pair[1];
                    break;
                case @"--timestamp-server":
                    if ( pair.Length < 2 ) {
                        throw new ArgumentException(@"Missing value");
                    }
                    _certTimestampServer = pair[1].Trim('"');
                    break;
                case @"--export":
                    _export = true;
                    break;
                case @"--import-stubexe":
                    _importStubexe = true;
                    break;
                case @"--import-vm":
                    _importVm = true;
                    break;
                default:
                    throw new Exception(@"Unknown parameter: " + args[i]);
            }
        }

        if ( string.IsNullOrEmpty(_xvmPath) && string.IsNullOrEmpty(_vmRootDirPath) ) {
            throw new Exception(@"Missing --xvm or --vm parameter");
        }

        // Export and import work without a certificate; plain signing requires a path or a
        // subject.
        if ( !_export && !_importStubexe && !_importVm ) {
            if ( string.IsNullOrEmpty(_certPath) && string.IsNullOrEmpty(_certSubject) ) {
                throw new Exception(@"Certificate to use was not specified");
            }
        }
    }

    private static void _PrintUsage() {
        var assembly = Assembly.GetExecutingAssembly();
        var ver = FileVersionInfo.GetVersionInfo(assembly.Location);
        var exeName = Path.GetFileName(assembly.Location);

        Console.WriteLine(@"{0} {1}", ver.ProductName, ver.ProductMajorPart);
        Console.WriteLine(ver.LegalCopyright);
        Console.WriteLine();
        Console.WriteLine(@"{0} --xvm=[path] --cert-path=[path] --password=[password] --timestamp-server=[url]", exeName);
        Console.WriteLine(@"{0} --xvm=[path] --cert-subject=[subject] --timestamp-server=[url]", exeName);
        Console.WriteLine(@"{0} --export --xvm=[path]", exeName);
        Console.WriteLine(@"{0} --import-stubexe --xvm=[path]", exeName);
        Console.WriteLine(@"{0} --import-vm --xvm=[path]", exeName);
        Console.WriteLine(@"{0} --help", exeName);
        Console.WriteLine();
        Console.WriteLine(@"  --xvm - The path to the xvm.exe.");
        Console.WriteLine(@"  --cert-path - The path to pfx certificate file to use.");
        Console.WriteLine(@"  --cert-subject - The subject of the certificate to search for in the current user's personal certificate store.");
        Console.WriteLine(@"  --password - The certificate password used to unlock a pfx file.");
        Console.WriteLine(@"  --timestamp-server - The url to a timestamp server.");
        Console.WriteLine(@"  --export - Exports vm.dll and stubexes from the specified xvm.exe path.");
        Console.WriteLine(@"  --import-stubexe - Imports stubexes into x86 and x64 vm.dll. Path is to the xvm.exe that was previously exported.");
        Console.WriteLine(@"  --import-vm - Imports x86 and x64 vm.dll into xvm.exe. Path is to the xvm.exe that was previously exported.");
        Console.WriteLine();
        Environment.Exit(0);
    }

    /// <summary>
    /// Wraps a value so that `using` disposes it only if it is IDisposable. The implicit conversion
    /// lets the wrapper be passed wherever T is expected.
    /// </summary>
    private class MaybeDisposable<T> : IDisposable {
        private T _obj;

        public MaybeDisposable(T obj) {
            _obj = obj;
        }

        public void Dispose() {
            if ( _obj is IDisposable disp ) {
                disp.Dispose();
            }
        }

        public static implicit operator T(MaybeDisposable<T> f) {
            return f._obj;
        }
    }
}
