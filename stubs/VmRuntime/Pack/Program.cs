// Build step of the VM runtime stand-in (stubs/VmRuntime), run by its project after each build.
//   VmRuntimePack RUNTIME VMDLL
// makes the program RUNTIME a VM runtime file as well: after its PE image it writes the x86 and x64
// vm.dll sections (both VMDLL, the stand-in's own program) with 011's VmDll, the way SignXvm's
// --import-vm puts them in, and pads the file to the alignment where an image's configuration starts.
// Running it again rewrites the sections in place.
using System;
using System.IO;
using PelvaZa.Config;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: VmRuntimePack RUNTIME VMDLL");
            return 1;
        }
        using (var runtime = File.Open(args[0], FileMode.Open, FileAccess.ReadWrite))
        {
            VmDll.SeekToVmDllHeader(runtime);
            VmDll.WriteVmDlls(runtime, args[1], args[1]);
            runtime.SetLength(runtime.Position);
        }
        return 0;
    }
}
