// Stand-in for the external sync tool ksync.exe (not served by any registry). 017's
// Ksync/SyncObject.cs starts it as `ksync.exe [--verbosity X] --client-mode PORT --db-root DIR`;
// it connects back to 127.0.0.1:PORT and answers each line the client sends:
//   ping                  -> exit 0
//   exit                  -> exit 0, then it stops
//   SRC DST -v [options]  -> copies SRC to DST, one of them remote (`user@http://...`), writes JSON
//                            progress lines ({"operation":...}, {"log":...}, and with --snapshot
//                            {"message":{"snapshotHash":...}}), then `exit 0`, or `exit 1` on failure.
// The remote side is the Hub stand-in (stubs/HubServer): a file goes up with PUT and comes down
// with GET; a folder goes up file by file (and, with --snapshot, is kept as a snapshot by a POST
// listing its files) and comes down through the listing that a GET of the folder answers with.
// The ticket (--ticket) and --header values go with every request. Options it does not act on
// (--index, --db-root, locks, --no-sync-meta) are accepted and left alone; encryption is refused.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Ksync
{
    public static class Program
    {
        private static readonly string[] ValueOptions =
        {
            "--logFormat", "--cryptoKeyBase64", "--sync", "--db-root", "--shared-lock-name", "--run-lock-name",
            "--exclude", "--exclude-from", "--ticket", "--index", "--index-exclude", "--header", "--proxy-host",
            "--proxy-port", "--proxy-user", "--proxy-password", "--verbosity", "--client-mode", "--connection-info-file"
        };

        public static int Main(string[] args)
        {
            var launch = Parse(args);
            if (!launch.Options.ContainsKey("--client-mode"))
            {
                Console.Error.WriteLine("usage: ksync --client-mode PORT [--db-root DIR] [--verbosity LEVEL]");
                return 1;
            }
            var port = int.Parse(launch.Options["--client-mode"][0]);
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, port);
                var stream = client.GetStream();
                var reader = new StreamReader(stream, new UTF8Encoding(false));
                var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line == "exit")
                    {
                        writer.WriteLine("exit 0");
                        break;
                    }
                    if (line == "ping")
                    {
                        writer.WriteLine("exit 0");
                        continue;
                    }
                    int code;
                    try
                    {
                        code = Run(Parse(Tokenize(line)), writer);
                    }
                    catch (Exception e)
                    {
                        Log(writer, "error: " + e.Message);
                        code = 1;
                    }
                    writer.WriteLine("exit " + code);
                }
            }
            return 0;
        }

        private class Command
        {
            public readonly List<string> Paths = new List<string>();
            public readonly Dictionary<string, List<string>> Options = new Dictionary<string, List<string>>();
            public readonly HashSet<string> Flags = new HashSet<string>();

            public string Option(string name)
            {
                return Options.TryGetValue(name, out var values) ? values[0] : null;
            }
        }

        /// <summary>Splits a command line at spaces outside double quotes; the quotes are dropped.</summary>
        private static string[] Tokenize(string line)
        {
            var tokens = new List<string>();
            var current = new StringBuilder();
            bool quoted = false, any = false;
            foreach (var c in line)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    any = true;
                }
                else if (c == ' ' && !quoted)
                {
                    if (any)
                    {
                        tokens.Add(current.ToString());
                    }
                    current.Clear();
                    any = false;
                }
                else
                {
                    current.Append(c);
                    any = true;
                }
            }
            if (any)
            {
                tokens.Add(current.ToString());
            }
            return tokens.ToArray();
        }

        private static Command Parse(string[] tokens)
        {
            var command = new Command();
            for (int i = 0; i < tokens.Length; i++)
            {
                if (ValueOptions.Contains(tokens[i]) && i + 1 < tokens.Length)
                {
                    if (!command.Options.ContainsKey(tokens[i]))
                    {
                        command.Options[tokens[i]] = new List<string>();
                    }
                    command.Options[tokens[i]].Add(tokens[++i]);
                }
                else if (tokens[i].StartsWith("-"))
                {
                    command.Flags.Add(tokens[i]);
                }
                else
                {
                    command.Paths.Add(tokens[i]);
                }
            }
            return command;
        }

        private static readonly Regex RemotePattern = new Regex(@"^(?:(?<user>[^@]*)@)?(?<url>https?://.*)$", RegexOptions.IgnoreCase);

        private static int Run(Command command, StreamWriter output)
        {
            if (command.Paths.Count != 2)
            {
                Log(output, "expected a source and a destination");
                return 2;
            }
            if (command.Flags.Contains("--encrypt") || command.Flags.Contains("--decrypt"))
            {
                Log(output, "encryption is not supported by this sync tool");
                return 2;
            }
            var headers = new Dictionary<string, string>();
            foreach (var header in command.Options.TryGetValue("--header", out var list) ? list : new List<string>())
            {
                var pair = header.Split(new[] { '=' }, 2);
                headers[pair[0]] = pair.Length > 1 ? pair[1] : "";
            }
            var excludes = (command.Options.TryGetValue("--exclude", out var ex) ? ex : new List<string>()).ToList();
            var excludesFile = command.Option("--exclude-from");
            if (excludesFile != null)
            {
                excludes.AddRange(File.ReadAllLines(LocalPath(excludesFile)).Where(l => l.Trim() != ""));
            }
            var excluded = excludes.Select(e => new Regex("^" + Regex.Escape(e.Replace('\\', '/')).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase)).ToList();

            var up = RemotePattern.Match(command.Paths[1]);
            var down = RemotePattern.Match(command.Paths[0]);
            var remote = up.Success ? up : down;
            if (!remote.Success || up.Success == down.Success)
            {
                Log(output, "one of source and destination must be remote");
                return 2;
            }
            var http = new Http(new Uri(remote.Groups["url"].Value), remote.Groups["user"].Value, command.Option("--ticket"), headers);
            Func<string, bool> isExcluded = path => excluded.Any(r => r.IsMatch(path.Replace('\\', '/')));
            return up.Success
                ? Upload(LocalPath(command.Paths[0]), http, command.Flags.Contains("--snapshot"), isExcluded, output)
                : Download(http, LocalPath(command.Paths[1]), isExcluded, output);
        }

        private static int Upload(string local, Http http, bool snapshot, Func<string, bool> isExcluded, StreamWriter output)
        {
            if (File.Exists(local))
            {
                http.Put("", local, Path.GetFileName(local), output);
                return 0;
            }
            if (!Directory.Exists(local))
            {
                Log(output, "not found: " + local);
                return 3;
            }
            var files = Directory.GetFiles(local, "*", SearchOption.AllDirectories).Where(f => !isExcluded(f))
                .Select(f => f.Substring(local.TrimEnd('/').Length + 1).Replace('\\', '/')).ToArray();
            foreach (var relative in files)
            {
                http.Put(relative, Path.Combine(local, relative), relative, output);
            }
            if (snapshot)
            {
                var hash = http.Snapshot(files);
                output.WriteLine(JsonConvert.SerializeObject(new { message = new { snapshotHash = hash } }));
            }
            return 0;
        }

        private static int Download(Http http, string local, Func<string, bool> isExcluded, StreamWriter output)
        {
            var listing = http.List();
            if (listing == null)
            {
                if (Directory.Exists(local))
                {
                    local = Path.Combine(local, Path.GetFileName(http.Remote.AbsolutePath));
                }
                http.Get("", local, output);
                return 0;
            }
            Directory.CreateDirectory(local);
            foreach (var relative in listing)
            {
                var target = Path.Combine(local, relative.Replace('/', Path.DirectorySeparatorChar));
                if (!isExcluded(target))
                {
                    http.Get(relative, target, output);
                }
            }
            return 0;
        }

        private static void Log(StreamWriter output, string text)
        {
            output.WriteLine(JsonConvert.SerializeObject(new { log = text }));
        }

        /// <summary>
        /// The client lowercases local paths (its file system ignores case); each part that exists
        /// here under another case is taken as it is on disk.
        /// </summary>
        private static string LocalPath(string path)
        {
            path = Path.GetFullPath(path);
            if (File.Exists(path) || Directory.Exists(path))
            {
                return path;
            }
            var root = Path.GetPathRoot(path);
            var resolved = root;
            var parts = path.Substring(root.Length).Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                var match = Directory.Exists(resolved)
                    ? Directory.GetFileSystemEntries(resolved).FirstOrDefault(e => string.Equals(Path.GetFileName(e), parts[i], StringComparison.OrdinalIgnoreCase))
                    : null;
                resolved = match ?? Path.Combine(resolved, parts[i]);
            }
            return resolved;
        }

        /// <summary>Requests to the Hub stand-in under one remote address.</summary>
        private class Http
        {
            public readonly Uri Remote;
            private readonly string _user, _ticket;
            private readonly Dictionary<string, string> _headers;

            public Http(Uri remote, string user, string ticket, Dictionary<string, string> headers)
            {
                Remote = remote;
                _user = user;
                _ticket = ticket;
                _headers = headers;
            }

            private HttpWebRequest Request(string relative, string method)
            {
                var uri = Remote;
                if (relative != "")
                {
                    uri = new Uri(Remote.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/"
                        + string.Join("/", relative.Split('/').Select(Uri.EscapeDataString)) + Remote.Query);
                }
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = method;
                if (!string.IsNullOrEmpty(_ticket))
                {
                    request.Headers["X-Spoon-User"] = _user;
                    request.Headers["X-Spoon-Ticket"] = _ticket;
                }
                foreach (var header in _headers)
                {
                    request.Headers[header.Key] = header.Value;
                }
                return request;
            }

            public void Put(string relative, string file, string item, StreamWriter output)
            {
                var request = Request(relative, "PUT");
                request.ContentType = "application/octet-stream";
                using (var source = File.OpenRead(file))
                {
                    request.ContentLength = source.Length;
                    using (var target = request.GetRequestStream())
                    {
                        Copy(source, target, source.Length, "upload", item, output);
                    }
                }
                request.GetResponse().Dispose();
            }

            public void Get(string relative, string file, StreamWriter output)
            {
                using (var response = Request(relative, "GET").GetResponse())
                using (var source = response.GetResponseStream())
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    using (var target = File.Create(file))
                    {
                        Copy(source, target, response.ContentLength, "download", relative == "" ? Path.GetFileName(file) : relative, output);
                    }
                }
            }

            /// <summary>The relative paths of the files under a remote folder; null for a file.</summary>
            public string[] List()
            {
                using (var response = Request("", "GET").GetResponse())
                {
                    if (!response.ContentType.StartsWith("application/x-ksync-listing"))
                    {
                        return null;
                    }
                    using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        return JsonConvert.DeserializeObject<string[]>(reader.ReadToEnd());
                    }
                }
            }

            public string Snapshot(string[] files)
            {
                var request = Request("", "POST");
                request.Headers["X-Ksync-Snapshot"] = "1";
                request.ContentType = "application/json";
                var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(files));
                using (var target = request.GetRequestStream())
                {
                    target.Write(body, 0, body.Length);
                }
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    return reader.ReadToEnd().Trim();
                }
            }

            private static void Copy(Stream source, Stream target, long total, string operation, string item, StreamWriter output)
            {
                var buffer = new byte[1 << 16];
                long done = 0, reported = 0;
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    target.Write(buffer, 0, read);
                    done += read;
                    if (done - reported >= 1 << 22)
                    {
                        reported = done;
                        Progress(output, operation, item, done, total);
                    }
                }
                Progress(output, operation, item, done, total < 0 ? done : total);
            }

            private static void Progress(StreamWriter output, string operation, string item, long current, long total)
            {
                output.WriteLine(JsonConvert.SerializeObject(new { operation, item, progress = new { current, total } }));
            }
        }
    }
}
