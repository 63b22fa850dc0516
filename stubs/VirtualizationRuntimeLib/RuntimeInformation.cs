// Stand-in for the VM runtime's COM interop types (VirtualizationRuntimeLib): the runtime
// information object that reports where the installed runtime lives. Here the runtime counts as
// installed when its program sits beside the running program; otherwise it reports the COM
// failure the real object gives when the runtime is not registered.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace VirtualizationRuntimeLib
{
    public enum RuntimeStringProperty
    {
        XVM_Path
    }

    public class RuntimeInformationClass
    {
        private const string RuntimeProgram = "XVm-Braretro.exe";

        public string GetStringProperty(RuntimeStringProperty property)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, RuntimeProgram);
            if (property != RuntimeStringProperty.XVM_Path || !File.Exists(path))
            {
                throw new COMException("The virtualization runtime is not registered.", unchecked((int)0x80040154));
            }
            return path;
        }
    }
}
