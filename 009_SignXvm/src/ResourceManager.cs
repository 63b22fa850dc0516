using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using PelvaZa.Core.Images.PE;

namespace SignXvm;

internal static class ResourceManager {
    private const uint RT_RCDATA = 10;
    private const uint LOAD_LIBRARY_AS_DATAFILE = 2;

    private delegate bool EnumResNameDelegate(IntPtr hModule, IntPtr lpszType, IntPtr lpszName, IntPtr lParam);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, uint dwFlags);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FreeLibrary(IntPtr hModule);
    
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumResourceNames(IntPtr hModule, uint lpszType, EnumResNameDelegate lpEnumFunc, IntPtr lParam);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr FindResource(IntPtr hModule, IntPtr lpName, IntPtr lpszType);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint SizeofResource(IntPtr hModule, IntPtr hResInfo);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr LoadResource(IntPtr hModule, IntPtr hResInfo);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr BeginUpdateResource(string pFileName, [MarshalAs(UnmanagedType.Bool)] bool bDeleteExistingResources);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool UpdateResource(IntPtr hUpdate, IntPtr lpType, IntPtr lpName, ushort wLanguage, byte[] lpData, uint cbData);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool EndUpdateResource(IntPtr hUpdate, bool fDiscard);

    [DllImport("Imagehlp.dll")]
    private static extern bool ImageRemoveCertificate(IntPtr handle, int index);

    /// <summary>
    /// Equality compares type, id and every byte of the data. The hash XORs the bytes, so equal
    /// resources always hash the same.
    /// </summary>
    public class StubexeResource {
        public IntPtr  Type;
        public IntPtr  Id;
        public byte[]  Data;

        public StubexeResource(IntPtr type, IntPtr id, byte[] data) {
            Type = type;
            Id   = id;
            Data = data;
        }

        public override bool Equals(object obj) {
            if ( !(obj is StubexeResource other) ) return false;

            if ( Type != other.Type ) return false;
            if ( Id != other.Id ) return false;
            if ( Data.Length != other.Data.Length ) return false;

            for ( int i = 0 ; i < Data.Length ; ++i ) {
                if ( Data[i] != other.Data[i] ) return false;
            }

            return true;
        }

        public override int GetHashCode() {
            int hash = Type.GetHashCode() ^ Id.GetHashCode();
            for ( int i = 0 ; i < Data.Length ; ++i ) {
                hash ^= Data[i];
            }

            return hash;
        }
    }

    /// <summary>
    /// The dll is loaded as a data file, so its code never runs. Only RCDATA resources whose bytes
    /// parse as a PE image count as stubexes; other RCDATA is skipped.
    /// </summary>
    public static List<StubexeResource> ExtractStubexeResources(string dllPath) {
        var hModule = LoadLibraryEx(dllPath, IntPtr.Zero, LOAD_LIBRARY_AS_DATAFILE);
        if ( hModule == IntPtr.Zero ) {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        try {
            var stubexeData = new List<StubexeResource>();
            // Type and id are native pointers, valid only while the module is loaded. Integer ids
            // still work after FreeLibrary, but string names would not.
            var callback = new EnumResNameDelegate((hModule, type, resId, param) => {
                var hResInfo = FindResource(hModule, resId, type);
                if ( hResInfo == IntPtr.Zero ) {
                    Trace.WriteLine(string.Format(@"Unable to find resource {0} in {1}", (uint)resId, dllPath));
                }
                else {
                    var size  = SizeofResource(hModule, hResInfo);
                    var data  = LoadResource(hModule, hResInfo);
                    var bytes = new byte[size];
                    // LoadResource returns a pointer into the mapped module, so the bytes are
                    // copied out before FreeLibrary releases it.
                    Marshal.Copy(data, bytes, 0, (int)size);
                    using var ms = new MemoryStream(bytes);
                    if ( PE.IsPE(ms) ) {
                        stubexeData.Add(new StubexeResource(type, resId, bytes));
                    }
                }
                // Returning true keeps the enumeration going even when a resource cannot be found,
                // which is reported to Trace only.
                return true;
            });

            if ( !EnumResourceNames(hModule, RT_RCDATA, callback, IntPtr.Zero) ) {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            return stubexeData;
        }
        finally {
            FreeLibrary(hModule);
        }
    }

    public static void UpdateStubexeResources(string dllPath, List<StubexeResource> stubexeResources) {
        // Certificates are stripped first because an update leaves any old signature invalid; the
        // file is re-signed later.
        _RemoveCerts(dllPath);
        var hUpdate = BeginUpdateResource(dllPath, false);
        if ( hUpdate == IntPtr.Zero ) {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        foreach ( var resource in stubexeResources ) {
            // Language 0 is the neutral language. A resource stored under a different language
            // would be added beside it rather than replaced.
            if ( !UpdateResource(hUpdate, resource.Type, resource.Id, 0, resource.Data, (uint)resource.Data.Length) ) {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
        // On any earlier throw the update handle is never ended, and the file stays unchanged
        // until EndUpdateResource commits it.
        if ( !EndUpdateResource(hUpdate, false) ) {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }

    private static void _RemoveCerts(string assemblyPath) {
        using var reader = new FileStream(assemblyPath, FileMode.Open, FileAccess.ReadWrite);
        // Removing a certificate moves the next one to index 0, so index 0 is removed until the
        // call fails, which happens when the file has no certificate left.
        while ( ImageRemoveCertificate(reader.SafeFileHandle.DangerousGetHandle(), 0) ) {
        }
    }
}
