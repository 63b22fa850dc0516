// Stand-in for the native VM runtime (vm.dll inside the VM runtime image), which can't run here.
// A session hands it a launch as "--name value" arguments (file or service, verb, params, dir, env, layer,
// sandbox, logs, pipe, session, port-map, dns, ...). It reports itself as the launched process, and the
// port maps it was given as the ones in force, on the session's pipe, the way VirtualAppIPC reads them,
// marks the sandbox with its layout version (xsandbox.bin), and writes what it was asked to run into the
// logs folder, in the
// stream and diagnostic logs that the runtime writes there (xcstream_0x{pid}.txt, xclog_0x{pid}.txt). It
// cannot run a Windows program, so a launch in a container (the IsContainer setting) stays running, its pipe
// open, until the session ends it (or the process that launched it is gone); any other launch ends once
// reported. The pipe closing tells the session that the process ended.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

static class Program
{
    const int ConnectExType = 6;
    // bytes of a connect record, its type field included
    const int ConnectExSize = 612;
    const int ConnectExHeaderSize = 28;

    const int PortMappingsType = 8;

    // protobuf's base-128 varints, one after the other
    static byte[] Varints(params uint[] values)
    {
        var bytes = new List<byte>();
        foreach (uint value in values)
        {
            uint v = value;
            for (; v >= 0x80; v >>= 7)
                bytes.Add((byte)(v | 0x80));
            bytes.Add((byte)v);
        }
        return bytes.ToArray();
    }

    [DllImport("libc")]
    static extern int getppid();

    static int Main(string[] args)
    {
        int parent = getppid();
        var launch = new List<KeyValuePair<string, string>>();
        for (int i = 0; i + 1 < args.Length; i += 2)
            launch.Add(new KeyValuePair<string, string>(args[i].TrimStart('-'), args[i + 1]));
        Func<string, string> get = name => launch.Where(a => a.Key == name).Select(a => a.Value).FirstOrDefault();

        string file = get("file") ?? get("service") ?? "";
        uint pid = (uint)Process.GetCurrentProcess().Id;
        // the runtime marks a sandbox with the layout it keeps there (2.2: local and roaming, each with
        // meta and modified), as XSandbox reads the mark
        string sandboxFile = Path.Combine(get("sandbox"), "xsandbox.bin");
        if (!File.Exists(sandboxFile))
            File.WriteAllBytes(sandboxFile, Encoding.ASCII.GetBytes("xvmsbox\0").Concat(BitConverter.GetBytes(2)).Concat(BitConverter.GetBytes(2)).ToArray());
        string logs = get("logs") ?? Path.Combine(get("sandbox"), "logs");
        Directory.CreateDirectory(logs);
        // the first line of each log names the command line, as the logs verb reads it
        string commandLine = "\"" + file + "\"" + (string.IsNullOrEmpty(get("params")) ? "" : " " + get("params"));
        string header = string.Format("Process started with command line: {0}, current pid: {1}", commandLine.Replace("\"", "\\\""), pid);
        File.WriteAllLines(Path.Combine(logs, string.Format("xclog_0x{0:x}.txt", pid)),
            new[] { header }.Concat(launch.Select(a => a.Key + ": " + a.Value)));
        File.WriteAllLines(Path.Combine(logs, string.Format("xcstream_0x{0:x}.txt", pid)), new[] { header,
            string.Format("err {0:HH:mm:ss.fff} The VM stand-in cannot run {1} here; it runs until the container is stopped.", DateTime.Now, commandLine) });

        using (var pipe = new NamedPipeClientStream(".", get("pipe"), PipeDirection.Out))
        {
            pipe.Connect(10000);
            var writer = new BinaryWriter(pipe, Encoding.Unicode);
            string name = Path.GetFileNameWithoutExtension(file);
            // name and path share the record's text space
            string path = file.Substring(0, Math.Min(file.Length, (ConnectExSize - ConnectExHeaderSize) / 2 - name.Length));
            writer.Write(ConnectExType);
            writer.Write(long.Parse(get("session")));
            writer.Write(pid);
            writer.Write(1u); // pseudo pid: the first process of the VM
            writer.Write(name.Length);
            writer.Write(path.Length);
            writer.Write(name.ToCharArray());
            writer.Write(path.ToCharArray());
            writer.Write(new byte[ConnectExSize - ConnectExHeaderSize - 2 * (name.Length + path.Length)]);
            // the port maps it was given ("original:mapped/protocol"), reported as the ones in force: a
            // RuntimePortMappings message, each mapping its original port, mapped port and protocol number
            var maps = launch.Where(a => a.Key == "port-map").Select(a => a.Value.Split(':', '/')).SelectMany(m =>
            {
                var mapping = Varints(0x08, uint.Parse(m[0]), 0x10, uint.Parse(m[1]), 0x18, (uint)(ProtocolType)Enum.Parse(typeof(ProtocolType), m.Length > 2 ? m[2] : "tcp", true));
                return Varints(0x0A, (uint)mapping.Length).Concat(mapping);
            }).ToArray();
            writer.Write(PortMappingsType);
            writer.Write(maps.Length + 4); // the length counts its own 4 bytes
            writer.Write(maps);
            writer.Flush();
            // a launch in a container stays running; any other launch ends once reported
            while (launch.Contains(new KeyValuePair<string, string>("enable", "IsContainer")) && getppid() == parent)
                Thread.Sleep(500);
        }
        return 0;
    }
}
