// Build tool of the VM runtime stand-in (stubs/VmRuntime); its project and stubs/BraretroSetup's run it.
//   VmRuntimePack RUNTIME VMDLL
// makes the program RUNTIME a VM runtime file as well: after its PE image it writes the x86 and x64
// vm.dll sections (both VMDLL, the stand-in's own program) with 011's VmDll, the way SignXvm's
// --import-vm puts them in, and pads the file to the alignment where an image's configuration starts.
// Running it again rewrites the sections in place.
//   VmRuntimePack --image OUTPUT RUNTIME PROGRAM
// writes OUTPUT, an executable image as 015's BuildHelper builds one: the runtime file whole, then a
// configuration whose default layer holds PROGRAM in @APPDIR@, its startup file.
using System;
using System.IO;
using PelvaZa.Config;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length == 4 && args[0] == "--image")
        {
            File.Copy(args[2], args[1], true);
            using (var config = new Configuration())
            using (var output = File.Open(args[1], FileMode.Open, FileAccess.ReadWrite))
            {
                output.Seek(0, SeekOrigin.End);
                string program = @"@APPDIR@\" + Path.GetFileName(args[3]);
                config.ProjectType = ProjectTypeEnum.Application;
                config.Layers.DefaultLayer.Filesystem.GetFile(program, true).SetSourcePath(Path.GetFullPath(args[3]));
                config.StartupFiles.Add(new StartupFile(config, program, "", "", true));
                new ConfigStreamerBinary(config).Save(output);
            }
            return 0;
        }
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: VmRuntimePack RUNTIME VMDLL | VmRuntimePack --image OUTPUT RUNTIME PROGRAM");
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
