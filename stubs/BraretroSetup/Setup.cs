// Stand-in for the client's setup program (braretro-setup.exe), outside code that can't be had here.
// `export --type=exe` builds an installer on the setup program's image, cached on this machine in
// Exporter.SetupLayerCache, and makes this program its startup file, started with
// "--sandbox=DIR --skip-version-installed --app-title=TITLE" beside after-install-commands.txt.
// Installing the client is left out (the client is the one on this machine, on the PATH): it runs each
// line of after-install-commands.txt with the client, and stops at the first that fails.
using System;
using System.Diagnostics;
using System.IO;

static class Setup
{
    static int Main(string[] args)
    {
        string commands = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "after-install-commands.txt");
        foreach (string line in File.ReadAllLines(commands))
        {
            if (line.Trim().Length == 0)
                continue;
            using (var client = Process.Start(new ProcessStartInfo("braretro", line) { UseShellExecute = false }))
            {
                client.WaitForExit();
                if (client.ExitCode != 0)
                    return client.ExitCode;
            }
        }
        return 0;
    }
}
