/*
 * Holds the VM version, VM architecture and OS text that LogFile extracts from a log; the version
 * is empty and the others null when the log lacked them.
 */
namespace TelvoVex.Common.Debugger.Logs
{
    public class LogEnvironment
    {
        // Properties:
        public string VmVersion { get; private set; }
        public string VmArchitecture { get; private set; }
        public string OperatingSystemInfo { get; private set; }

        // Constructor:
        public LogEnvironment(string vmVersion, string vmArch, string osInfo)
        {
            VmVersion = vmVersion;
            VmArchitecture = vmArch;
            OperatingSystemInfo = osInfo;
        }
    }
}
