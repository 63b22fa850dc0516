// Stand-in for the native VM runtime (vm.dll inside the VM runtime image), which can't run here.
// A session hands it a launch as "--name value" arguments (file or service, verb, params, dir, env, layer,
// sandbox, logs, pipe, session, ...). It reports itself as the launched process on the session's
// pipe, the way VirtualAppIPC reads it, writes what it was asked to run to the logs folder, and exits.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;

static class Program
{
    const int ConnectExType = 6;
    // bytes of a connect record, its type field included
    const int ConnectExSize = 612;
    const int ConnectExHeaderSize = 28;

    static int Main(string[] args)
    {
        var launch = new List<KeyValuePair<string, string>>();
        for (int i = 0; i + 1 < args.Length; i += 2)
            launch.Add(new KeyValuePair<string, string>(args[i].TrimStart('-'), args[i + 1]));
        Func<string, string> get = name => launch.Where(a => a.Key == name).Select(a => a.Value).FirstOrDefault();

        string file = get("file") ?? get("service") ?? "";
        uint pid = (uint)Process.GetCurrentProcess().Id;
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
            writer.Flush();

            string logs = get("logs") ?? Path.Combine(get("sandbox"), "logs");
            Directory.CreateDirectory(logs);
            File.WriteAllLines(Path.Combine(logs, string.Format("vmruntime_{0}.log", pid)),
                launch.Select(a => a.Key + ": " + a.Value));
        }
        return 0;
    }
}
