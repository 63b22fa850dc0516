// Stand-in for the Hub/API server (the vendor's host is not reachable here). It serves, on
// 127.0.0.1, only the calls the client makes to pull an image, reading a folder laid out as:
//   users/{owner}/repos/{name}/images/{hash}.svm   an image file; its name is its hash
//   users/{owner}/repos/{name}/tags/{tag}          a tag; the file holds the hash it points at
// Calls served:
//   GET /service/settings                                  the topology (all roots are this server)
//   GET /_hub/repo/{owner}/{name}?eula=true                the repository: name, owner, releases
//   GET /_hub/repo/{owner}/{name}/revisions?withTags=&hashPrefix=   the revisions, with their tags
//   GET /users/{owner}/repos/{name}/images/{hash}.svm?t=f  the image file (Range honoured)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace HubServer
{
    public class HubServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _root;

        public Uri Root { get; }

        public HubServer(string folder, int port)
        {
            _root = Path.GetFullPath(folder);
            Root = new Uri($"http://127.0.0.1:{port}/");
            _listener.Prefixes.Add(Root.ToString());
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: HubServer FOLDER PORT");
                return 1;
            }
            using (var server = new HubServer(args[0], int.Parse(args[1])))
            {
                Console.WriteLine("Hub stand-in on {0}, serving {1}", server.Root, args[0]);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Handle(ctx);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("{0} {1}: {2}", ctx.Request.HttpMethod, ctx.Request.Url, ex.Message);
                    ctx.Response.StatusCode = 500;
                }
                Console.WriteLine("{0} {1} {2}", ctx.Request.HttpMethod, ctx.Request.Url.PathAndQuery, ctx.Response.StatusCode);
                ctx.Response.Close();
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var parts = req.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            if (req.HttpMethod != "GET")
            {
                ctx.Response.StatusCode = 405;
            }
            else if (parts.Length == 2 && parts[0] == "service" && parts[1] == "settings")
            {
                var root = Root.ToString();
                Json(ctx, new { topology = new { domain = root, portal = root, api = root, io = root, start = root } });
            }
            else if (parts.Length >= 4 && parts[0] == "_hub" && parts[1] == "repo" && Directory.Exists(RepoDir(parts[2], parts[3])))
            {
                var revisions = Revisions(parts[2], parts[3]);
                if (parts.Length == 4)
                {
                    Json(ctx, new
                    {
                        name = parts[3], owner = parts[2], @public = true,
                        releases = revisions.SelectMany(r => r.tags).Distinct().ToArray(),
                        size = revisions.Sum(r => r.downloadSize)
                    });
                }
                else if (parts.Length == 5 && parts[4] == "revisions")
                {
                    var tag = req.QueryString["withTags"] ?? "";
                    var hashPrefix = req.QueryString["hashPrefix"] ?? "";
                    Json(ctx, revisions.Where(r => r.imageId.StartsWith(hashPrefix, StringComparison.OrdinalIgnoreCase)
                        && (tag == "" || r.tags.Any(t => t.StartsWith(tag, StringComparison.OrdinalIgnoreCase)))));
                }
                else
                {
                    ctx.Response.StatusCode = 404;
                }
            }
            else if (parts.Length == 6 && parts[0] == "users" && parts[2] == "repos" && parts[4] == "images"
                && File.Exists(Path.Combine(RepoDir(parts[1], parts[3]), "images", parts[5])))
            {
                SendFile(ctx, Path.Combine(RepoDir(parts[1], parts[3]), "images", parts[5]));
            }
            else
            {
                ctx.Response.StatusCode = 404;
            }
        }

        private string RepoDir(string owner, string name)
        {
            return Path.Combine(_root, "users", owner, "repos", name);
        }

        private class Rev
        {
            public string imageId, user, created;
            public List<string> tags;
            public long downloadSize;
            public bool @public = true;
        }

        private List<Rev> Revisions(string owner, string name)
        {
            var dir = RepoDir(owner, name);
            var tagsDir = Path.Combine(dir, "tags");
            var tags = (Directory.Exists(tagsDir) ? Directory.GetFiles(tagsDir) : new string[0])
                .Select(f => new { tag = Path.GetFileName(f), hash = File.ReadAllText(f).Trim() }).ToList();
            var imagesDir = Path.Combine(dir, "images");
            var images = Directory.Exists(imagesDir) ? Directory.GetFiles(imagesDir, "*.svm") : new string[0];
            return images.Select(f => new FileInfo(f)).Select(f => new Rev
            {
                imageId = Path.GetFileNameWithoutExtension(f.Name),
                user = owner,
                created = f.LastWriteTimeUtc.ToString("s"),
                downloadSize = f.Length,
                tags = tags.Where(t => string.Equals(t.hash, Path.GetFileNameWithoutExtension(f.Name), StringComparison.OrdinalIgnoreCase))
                    .Select(t => t.tag).ToList()
            }).ToList();
        }

        private static void Json(HttpListenerContext ctx, object value)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        // Serves the file from the offset a "Range: bytes=N-" header asks for, as the client resumes.
        private static void SendFile(HttpListenerContext ctx, string path)
        {
            using (var fs = File.OpenRead(path))
            {
                long from = 0;
                var range = ctx.Request.Headers["Range"];
                if (range != null && range.StartsWith("bytes="))
                {
                    from = long.Parse(range.Substring(6).Split('-')[0]);
                    if (from >= fs.Length)
                    {
                        ctx.Response.StatusCode = 416;
                        return;
                    }
                    ctx.Response.StatusCode = 206;
                    ctx.Response.AddHeader("Content-Range", $"bytes {from}-{fs.Length - 1}/{fs.Length}");
                }
                fs.Position = from;
                ctx.Response.ContentType = "application/octet-stream";
                ctx.Response.ContentLength64 = fs.Length - from;
                fs.CopyTo(ctx.Response.OutputStream);
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
