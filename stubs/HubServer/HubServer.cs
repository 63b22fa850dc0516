// Stand-in for the Hub/API server (the vendor's host is not reachable here). It serves, on
// 127.0.0.1, only the calls the client makes, reading and writing a folder laid out as:
//   users/{owner}/repos/{name}/images/{hash}.svm   an image file; its name is its hash
//   users/{owner}/repos/{name}/tags/{tag}          a tag; the file holds the hash it points at
//   global/repos/{name}/...                        the same for repositories without an owner (xvm)
//   users/{owner}/repos/{name}/streams/{hash}/revisions, .../recipes/{hash}/revisions
//                                                  the registered stream and recipe revisions
//   users/{owner}/containers/{id}/...              saved container sandboxes
//   snapshots/{hash}/..., snapshots/{hash}.json    the states a snapshot upload saved
//   accounts/users/{name}                          a user; the file holds the password
//   accounts/api-keys/{key}                        an API key; the file holds the user name
//   accounts/device-keys/{sha256}.json             a registered device key
// Calls served:
//   GET /service/settings                                  the topology (all roots are this server)
//   GET /0.1/auth/login, /0.1/users/, /0.1/api-keys/login  logins; the answer is a signed JWT ticket
//   POST /0.1/device-keys, GET /0.1/device-keys/login      device key registration and login
//   GET /_hub/repo[-global]/...                            repository, revisions, file-extensions, {name}#{hash}/config;
//   POST .../revisions, .../file-extensions, .../recipes; PUT .../icon
//   GET /_hub/repo/search[/{user}]?q=                      search over the folder's repositories
//   GET /_hub/batch-requests/streams-hashes                tags and revisions of several repositories
//   GET|POST /_hub/streams/...                             stream revisions (pushm)
//   GET /_hub/recipes/users/{ns}/repos/{name}[/recipes/{hash}]   recipes (pushr, harvest)
//   GET /_hub/containers/by-hash/{hash}                    a saved container state (by its hash or a unique start of it)
//   GET|HEAD|PUT under users/ and global/                  files; a folder answers with its listing
//   POST under users/ and global/ with X-Ksync-Snapshot    keeps the listed files as a snapshot
// Writes and per-user calls need a valid ticket (401 without one, 403 for another user's namespace).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HubServer
{
    public class HubServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _root;
        private readonly byte[] _secret;

        public Uri Root { get; }

        public HubServer(string folder, int port)
        {
            _root = Path.GetFullPath(folder);
            Directory.CreateDirectory(_root);
            // The key that signs tickets is kept in the folder, so tickets outlive a restart.
            var secretFile = Path.Combine(_root, "accounts", ".secret");
            if (!File.Exists(secretFile))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(secretFile));
                File.WriteAllBytes(secretFile, Guid.NewGuid().ToByteArray().Concat(Guid.NewGuid().ToByteArray()).ToArray());
            }
            _secret = File.ReadAllBytes(secretFile);
            Root = new Uri($"http://127.0.0.1:{port}/");
            _listener.Prefixes.Add(Root.ToString());
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static int Main(string[] args)
        {
            if (args.Length < 2 || args.Length % 2 != 0)
            {
                Console.Error.WriteLine("usage: HubServer FOLDER PORT [--user NAME:PASSWORD]... [--api-key KEY:NAME]...");
                return 1;
            }
            for (int i = 2; i < args.Length; i += 2)
            {
                var pair = args[i + 1].Split(new[] { ':' }, 2);
                var dir = args[i] == "--user" ? "users" : args[i] == "--api-key" ? "api-keys" : null;
                if (dir == null || pair.Length != 2)
                {
                    Console.Error.WriteLine("unknown option: {0} {1}", args[i], args[i + 1]);
                    return 1;
                }
                AddAccount(args[0], dir, pair[0], pair[1]);
            }
            using (var server = new HubServer(args[0], int.Parse(args[1])))
            {
                Console.WriteLine("Hub stand-in on {0}, serving {1}", server.Root, args[0]);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        /// <summary>Adds a user (name, password) or an API key (key, user name) to the folder.</summary>
        public static void AddAccount(string folder, string kind, string name, string value)
        {
            var dir = Path.Combine(folder, "accounts", kind);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, name), value);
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
                try
                {
                    ctx.Response.Close();
                }
                catch (Exception)
                {
                    // the client went away
                }
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var method = req.HttpMethod;
            // the raw path: an escaped '#' (name#hash) would end the parsed Url's path
            var parts = req.RawUrl.Split('?')[0].Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            var path = string.Join("/", parts);
            if (method == "GET" && path == "service/settings")
            {
                var root = Root.ToString();
                Json(ctx, new { topology = new { domain = root, portal = root, api = root, io = root, start = root } });
            }
            else if (parts[0] == "0.1")
            {
                HandleAccounts(ctx, method, path);
            }
            else if (parts[0] == "_hub")
            {
                HandleHub(ctx, method, parts.Skip(1).ToArray());
            }
            else if ((parts[0] == "users" || parts[0] == "global") && parts.Length >= 3)
            {
                HandleFiles(ctx, method, parts);
            }
            else
            {
                ctx.Response.StatusCode = 404;
            }
        }

        // ---- logins and tickets ----

        private void HandleAccounts(HttpListenerContext ctx, string method, string path)
        {
            var headers = ctx.Request.Headers;
            string user;
            if (method == "GET" && path == "0.1/auth/login")
            {
                user = headers["X-Spoon-User"] ?? "";
                var passwordFile = AccountFile("users", user);
                if (passwordFile != null && File.ReadAllText(passwordFile) == (headers["X-Spoon-Password"] ?? ""))
                {
                    Text(ctx, Ticket(user));
                }
                else
                {
                    ctx.Response.StatusCode = 401;
                }
            }
            else if (method == "GET" && path == "0.1/users")
            {
                user = TicketUser(ctx.Request);
                if (user == null)
                {
                    ctx.Response.StatusCode = 401;
                }
                else
                {
                    Json(ctx, new { username = user });
                }
            }
            else if (method == "GET" && path == "0.1/api-keys/login")
            {
                var keyFile = AccountFile("api-keys", headers["X-Braretro-Api-Key"] ?? "");
                if (keyFile == null)
                {
                    ctx.Response.StatusCode = 401;
                }
                else
                {
                    Text(ctx, Ticket(File.ReadAllText(keyFile).Trim()));
                }
            }
            else if (method == "POST" && path == "0.1/device-keys")
            {
                RegisterDeviceKey(ctx);
            }
            else if (method == "GET" && path == "0.1/device-keys/login")
            {
                user = DeviceKeyUser(headers["X-Braretro-Device-Key"]);
                if (user == null)
                {
                    ctx.Response.StatusCode = 401;
                }
                else
                {
                    Text(ctx, Ticket(user));
                }
            }
            else
            {
                ctx.Response.StatusCode = 404;
            }
        }

        private string AccountFile(string kind, string name)
        {
            if (name == "" || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.StartsWith("."))
            {
                return null;
            }
            var file = Path.Combine(_root, "accounts", kind, name);
            return File.Exists(file) ? file : null;
        }

        private void RegisterDeviceKey(HttpListenerContext ctx)
        {
            var user = TicketUser(ctx.Request);
            if (user == null)
            {
                ctx.Response.StatusCode = 401;
                return;
            }
            var key = JObject.Parse(ReadBody(ctx.Request));
            var owner = (string)key["user"] ?? user;
            var publicKey = (string)key["publicKey"];
            if (string.IsNullOrEmpty(publicKey) || (owner != user && (string)key["member"] != user))
            {
                ctx.Response.StatusCode = 400;
                return;
            }
            using (var sha = SHA256.Create())
            {
                key["publicKeySha256"] = Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(publicKey)));
            }
            key["user"] = owner;
            var dir = Path.Combine(_root, "accounts", "device-keys");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, (string)key["publicKeySha256"] + ".json"), key.ToString());
            Text(ctx, key.ToString(Formatting.None), "application/json");
        }

        /// <summary>The user of a device token signed (RS256) with a registered key, or null.</summary>
        private string DeviceKeyUser(string token)
        {
            var segments = (token ?? "").Split('.');
            if (segments.Length != 3)
            {
                return null;
            }
            var payload = JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(segments[1])));
            var sha = (string)payload["deviceKey"]?["sha256"] ?? "";
            var keyFile = AccountFile("device-keys", sha + ".json");
            if (keyFile == null || !Unexpired(payload))
            {
                return null;
            }
            var key = JObject.Parse(File.ReadAllText(keyFile));
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString((string)key["publicKey"]);
                var signed = Encoding.ASCII.GetBytes(segments[0] + "." + segments[1]);
                if (!rsa.VerifyData(signed, "SHA256", FromBase64Url(segments[2])))
                {
                    return null;
                }
            }
            var user = (string)payload["sub"];
            return user == (string)key["user"] ? user : null;
        }

        /// <summary>A JWT (HS256, signed with the folder's key) whose payload names the user and expires in a day.</summary>
        private string Ticket(string user)
        {
            var exp = (long)(DateTime.UtcNow.AddDays(1) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            var head = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
            var body = Base64Url(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { sub = user, exp })));
            return head + "." + body + "." + Sign(head + "." + body);
        }

        /// <summary>The user a valid ticket in the request names, or null.</summary>
        private string TicketUser(HttpListenerRequest req)
        {
            var ticket = req.Headers["X-Spoon-Ticket"] ?? req.Headers["X-Braretro-Ticket"] ?? "";
            var segments = ticket.Split('.');
            if (segments.Length != 3 || Sign(segments[0] + "." + segments[1]) != segments[2])
            {
                return null;
            }
            var payload = JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(segments[1])));
            return Unexpired(payload) ? (string)payload["sub"] : null;
        }

        private static bool Unexpired(JObject payload)
        {
            var exp = payload["exp"];
            return exp != null && new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds((long)exp) > DateTime.UtcNow;
        }

        private string Sign(string text)
        {
            using (var hmac = new HMACSHA256(_secret))
            {
                return Base64Url(hmac.ComputeHash(Encoding.ASCII.GetBytes(text)));
            }
        }

        private static string Base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static byte[] FromBase64Url(string text)
        {
            text = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '='));
        }

        /// <summary>
        /// Sets 401 without a valid ticket and 403 when the ticket's user may not write to the
        /// namespace (an empty namespace, the global one, is open to every user); true if allowed.
        /// </summary>
        private bool MayWrite(HttpListenerContext ctx, string ns)
        {
            var user = TicketUser(ctx.Request);
            if (user == null)
            {
                ctx.Response.StatusCode = 401;
                return false;
            }
            if (!string.IsNullOrEmpty(ns) && !string.Equals(ns, user, StringComparison.OrdinalIgnoreCase))
            {
                ctx.Response.StatusCode = 403;
                return false;
            }
            return true;
        }

        // ---- the /_hub API ----

        private void HandleHub(HttpListenerContext ctx, string method, string[] p)
        {
            var req = ctx.Request;
            if (p.Length >= 2 && p[0] == "repo" && p[1] == "search")
            {
                var q = req.QueryString["q"] ?? "";
                var owner = p.Length > 2 ? p[2] : null;
                if (owner != null && !MayWrite(ctx, owner))
                {
                    return;
                }
                var repos = AllRepos().Where(r => (owner == null || string.Equals(r.Item1, owner, StringComparison.OrdinalIgnoreCase))
                    && (r.Item2.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 || (r.Item1 + "/" + r.Item2).Equals(q, StringComparison.OrdinalIgnoreCase)));
                Json(ctx, new { repos = repos.Select(r => RepoJson(r.Item1, r.Item2)).ToArray(), hasMore = false });
            }
            else if (p.Length >= 3 && (p[0] == "repo" && p.Length >= 3 || p[0] == "repo-global"))
            {
                var ns = p[0] == "repo" ? p[1] : "";
                var rest = p.Skip(p[0] == "repo" ? 2 : 1).ToArray();
                HandleRepo(ctx, method, ns, rest[0], rest.Skip(1).ToArray());
            }
            else if (p.Length == 2 && p[0] == "repo-global")
            {
                HandleRepo(ctx, method, "", p[1], new string[0]);
            }
            else if (method == "GET" && p.Length == 2 && p[0] == "batch-requests" && p[1] == "streams-hashes")
            {
                Json(ctx, (req.Headers.GetValues("X-Dorneren-Batch-Get") ?? new string[0])
                    .SelectMany(v => v.Split(',')).Select(v => v.Trim()).Select(BatchEntry).Where(e => e != null).ToArray());
            }
            else if (p.Length == 3 && p[0] == "streams" && method == "POST")
            {
                if (!MayWrite(ctx, p[1]))
                {
                    return;
                }
                var body = JObject.Parse(ReadBody(req));
                var file = Path.Combine(RepoDir(p[1], p[2]), "streams", (string)body["imageId"], "revisions");
                AppendLine(file, (string)body["streamId"]);
                Json(ctx, StreamJson(p[1], p[2], (string)body["imageId"]));
            }
            else if (p.Length == 7 && p[0] == "streams" && p[1] == "users" && p[3] == "repos" && p[5] == "images" && method == "GET")
            {
                var meta = StreamJson(p[2], p[4], p[6]);
                if (meta == null)
                {
                    ctx.Response.StatusCode = 404;
                }
                else
                {
                    Json(ctx, meta);
                }
            }
            else if (p.Length >= 5 && p[0] == "recipes" && p[1] == "users" && p[3] == "repos" && method == "GET")
            {
                var recipesDir = Path.Combine(RepoDir(p[2], p[4]), "recipes");
                var ids = p.Length == 7 && p[5] == "recipes" ? new[] { p[6] }
                    : Directory.Exists(recipesDir) ? Directory.GetDirectories(recipesDir).Select(Path.GetFileName).ToArray() : new string[0];
                var recipes = ids.Select(id => RecipeJson(p[2], p[4], id)).Where(r => r != null).ToArray();
                if (p.Length == 7)
                {
                    if (recipes.Length == 0)
                    {
                        ctx.Response.StatusCode = 404;
                    }
                    else
                    {
                        Json(ctx, recipes[0]);
                    }
                }
                else
                {
                    Json(ctx, recipes);
                }
            }
            else if (p.Length == 3 && p[0] == "containers" && p[1] == "by-hash" && method == "GET")
            {
                // a state is named by its hash or by the short hash that `save` prints, when only one starts so
                var states = Directory.Exists(Path.Combine(_root, "snapshots")) ? Directory.GetFiles(Path.Combine(_root, "snapshots"), "*.json").Where(f => Path.GetFileName(f).StartsWith(p[2], StringComparison.OrdinalIgnoreCase)).ToArray() : new string[0];
                var state = states.Length == 1 ? states[0] : null;
                if (state != null)
                {
                    Text(ctx, File.ReadAllText(state), "application/json");
                }
                else
                {
                    ctx.Response.StatusCode = 404;
                }
            }
            else
            {
                ctx.Response.StatusCode = 404;
            }
        }

        private void HandleRepo(HttpListenerContext ctx, string method, string ns, string name, string[] rest)
        {
            var req = ctx.Request;
            var hashed = name.Split(new[] { '#' }, 2); // name#hash names one image of the repository
            name = hashed[0];
            var dir = RepoDir(ns, name);
            var sub = rest.Length > 0 ? rest[0] : "";
            if (method == "GET" && !Directory.Exists(dir))
            {
                ctx.Response.StatusCode = 404;
            }
            else if (method == "GET" && rest.Length == 0)
            {
                Json(ctx, RepoJson(ns, name));
            }
            else if (method == "GET" && sub == "revisions")
            {
                var tag = req.QueryString["withTags"] ?? "";
                var hashPrefix = req.QueryString["hashPrefix"] ?? "";
                Json(ctx, Revisions(ns, name).Where(r => r.imageId.StartsWith(hashPrefix, StringComparison.OrdinalIgnoreCase)
                    && (tag == "" || r.tags.Any(t => t.StartsWith(tag, StringComparison.OrdinalIgnoreCase)))));
            }
            else if (method == "GET" && sub == "file-extensions" && File.Exists(Path.Combine(dir, "file-extensions.json")))
            {
                Text(ctx, File.ReadAllText(Path.Combine(dir, "file-extensions.json")), "application/json");
            }
            else if (method == "GET" && sub == "config" && hashed.Length == 2 && File.Exists(Path.Combine(dir, "configs", Path.GetFileName(hashed[1]) + ".xreg")))
            {
                SendFile(ctx, Path.Combine(dir, "configs", Path.GetFileName(hashed[1]) + ".xreg")); // the configuration push uploaded
            }
            else if (method == "GET" && sub == "icon.ico" && File.Exists(Path.Combine(dir, "icon")))
            {
                SendFile(ctx, Path.Combine(dir, "icon"));
            }
            else if (method == "GET")
            {
                ctx.Response.StatusCode = 404;
            }
            else if (!MayWrite(ctx, ns))
            {
                return;
            }
            else if (method == "POST" && sub == "revisions")
            {
                // The revision's image must have been uploaded first; its tags now point at it.
                var revision = JObject.Parse(ReadBody(req));
                var hash = (string)revision["imageId"] ?? "";
                if (!File.Exists(Path.Combine(dir, "images", Path.GetFileName(hash) + ".svm")))
                {
                    ctx.Response.StatusCode = 400;
                    return;
                }
                Directory.CreateDirectory(Path.Combine(dir, "tags"));
                foreach (var tag in (revision["tags"] ?? new JArray()).Select(t => (string)t).Where(t => !string.IsNullOrEmpty(t)))
                {
                    File.WriteAllText(Path.Combine(dir, "tags", Path.GetFileName(tag)), hash);
                }
                Json(ctx, Revisions(ns, name).First(r => r.imageId == hash));
            }
            else if (method == "POST" && sub == "file-extensions")
            {
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "file-extensions.json"), ReadBody(req));
                Json(ctx, new { });
            }
            else if (method == "PUT" && sub == "icon")
            {
                Directory.CreateDirectory(dir);
                using (var fs = File.Create(Path.Combine(dir, "icon")))
                {
                    req.InputStream.CopyTo(fs);
                }
                Json(ctx, new { });
            }
            else if (method == "POST" && sub == "recipes")
            {
                var body = JObject.Parse(ReadBody(req));
                var id = Path.GetFileName((string)body["recipeId"] ?? "");
                AppendLine(Path.Combine(dir, "recipes", id, "revisions"), (string)body["revision"] + " " + (string)body["release"]);
                Json(ctx, RecipeJson(ns, name, id));
            }
            else
            {
                ctx.Response.StatusCode = 405;
            }
        }

        private string RepoDir(string owner, string name)
        {
            return string.IsNullOrEmpty(owner)
                ? Path.Combine(_root, "global", "repos", name)
                : Path.Combine(_root, "users", owner, "repos", name);
        }

        /// <summary>(owner, name) of every repository; the global ones have an empty owner.</summary>
        private IEnumerable<Tuple<string, string>> AllRepos()
        {
            var users = Path.Combine(_root, "users");
            var owned = (Directory.Exists(users) ? Directory.GetDirectories(users) : new string[0])
                .Where(u => Directory.Exists(Path.Combine(u, "repos")))
                .SelectMany(u => Directory.GetDirectories(Path.Combine(u, "repos")).Select(r => Tuple.Create(Path.GetFileName(u), Path.GetFileName(r))));
            var global = Path.Combine(_root, "global", "repos");
            return owned.Concat((Directory.Exists(global) ? Directory.GetDirectories(global) : new string[0]).Select(r => Tuple.Create("", Path.GetFileName(r))));
        }

        private object RepoJson(string owner, string name)
        {
            var revisions = Revisions(owner, name);
            var description = Path.Combine(RepoDir(owner, name), "description");
            return new
            {
                name, owner, @public = true,
                description = File.Exists(description) ? File.ReadAllText(description).Trim() : null,
                releases = revisions.SelectMany(r => r.tags).Distinct().ToArray(),
                size = revisions.Sum(r => r.downloadSize)
            };
        }

        private object BatchEntry(string path)
        {
            // repo/{ns}/{name}[/tags/{tag}] or repo-global/{name}[/tags/{tag}]
            var p = path.Split('/');
            var global = p[0] == "repo-global";
            var ns = global ? "" : p.ElementAtOrDefault(1);
            var name = p.ElementAtOrDefault(global ? 1 : 2);
            var tag = p.ElementAtOrDefault(global ? 3 : 4);
            if (name == null || !Directory.Exists(RepoDir(ns, name)))
            {
                return null;
            }
            var tags = Revisions(ns, name).SelectMany(r => r.tags.Select(t => new { id = t, revision = r }))
                .Where(t => tag == null || t.id == tag).ToArray();
            return new { url = path, tags };
        }

        private object StreamJson(string ns, string name, string hash)
        {
            var file = Path.Combine(RepoDir(ns, name), "streams", Path.GetFileName(hash), "revisions");
            if (!File.Exists(file))
            {
                return null;
            }
            return new
            {
                repoId = name, userId = ns, imageId = hash, @public = true,
                revisions = File.ReadAllLines(file).Where(l => l != "").Select(l => new { streamId = l }).ToArray()
            };
        }

        private object RecipeJson(string ns, string name, string id)
        {
            var file = Path.Combine(RepoDir(ns, name), "recipes", Path.GetFileName(id), "revisions");
            if (!File.Exists(file))
            {
                return null;
            }
            return new
            {
                userId = ns, repoId = name, recipeId = id, @public = true,
                revisions = File.ReadAllLines(file).Where(l => l != "").Select(l => l.Split(new[] { ' ' }, 2))
                    .Select(l => new { revision = l[0], release = l.Length > 1 ? l[1] : "" }).ToArray()
            };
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

        // ---- files, as the sync tool and the image download use them ----

        private void HandleFiles(HttpListenerContext ctx, string method, string[] parts)
        {
            var req = ctx.Request;
            var full = Path.GetFullPath(Path.Combine(_root, Path.Combine(parts)));
            if (!full.StartsWith(_root + Path.DirectorySeparatorChar) || parts.Contains(".."))
            {
                ctx.Response.StatusCode = 403;
                return;
            }
            var revision = req.QueryString["revision"];
            if ((method == "GET" || method == "HEAD") && !string.IsNullOrEmpty(revision))
            {
                // A saved state: the path under the snapshot's location is served from the snapshot.
                var state = Path.Combine(_root, "snapshots", Path.GetFileName(revision) + ".json");
                var location = File.Exists(state) ? ((string)JObject.Parse(File.ReadAllText(state))["location"]).Split('?')[0].Trim('/') : null;
                var path = string.Join("/", parts);
                if (location == null || !(path + "/").StartsWith(location + "/"))
                {
                    ctx.Response.StatusCode = 404;
                    return;
                }
                full = Path.Combine(_root, "snapshots", Path.GetFileName(revision), path.Substring(location.Length).TrimStart('/'));
            }
            // Writable: repositories' images, configs, extensions, streams and recipes, and containers.
            var writable = parts[0] == "users" && (parts[2] == "containers" || parts.Length >= 5 && parts[2] == "repos"
                && new[] { "images", "configs", "extensions", "streams", "recipes" }.Contains(parts[4]))
                || parts[0] == "global" && parts.Length >= 5 && parts[1] == "repos" && parts[3] == "images";
            if (method == "GET" || method == "HEAD")
            {
                if (File.Exists(full))
                {
                    SendFile(ctx, full);
                }
                else if (Directory.Exists(full))
                {
                    // A folder answers with the relative paths of its files, for the sync tool.
                    var files = Directory.GetFiles(full, "*", SearchOption.AllDirectories)
                        .Select(f => f.Substring(full.Length + 1).Replace(Path.DirectorySeparatorChar, '/')).ToArray();
                    Text(ctx, JsonConvert.SerializeObject(files), "application/x-ksync-listing");
                }
                else
                {
                    ctx.Response.StatusCode = 404;
                }
            }
            else if (!writable)
            {
                ctx.Response.StatusCode = 405;
            }
            else if (!MayWrite(ctx, parts[0] == "users" ? parts[1] : ""))
            {
                return;
            }
            else if (method == "PUT")
            {
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                var tmp = full + ".uploading";
                using (var fs = File.Create(tmp))
                {
                    req.InputStream.CopyTo(fs);
                }
                if (File.Exists(full))
                {
                    File.Delete(full);
                }
                File.Move(tmp, full);
                ctx.Response.StatusCode = 201;
            }
            else if (method == "POST" && req.Headers["X-Ksync-Snapshot"] != null)
            {
                Text(ctx, Snapshot(string.Join("/", parts), full, JsonConvert.DeserializeObject<string[]>(ReadBody(req))));
            }
            else
            {
                ctx.Response.StatusCode = 405;
            }
        }

        /// <summary>
        /// Keeps the listed files of a folder as a snapshot named by a hash of their paths and
        /// contents, and records the state (location, container id, version) that
        /// /_hub/containers/by-hash answers with; returns the hash.
        /// </summary>
        private string Snapshot(string path, string full, string[] files)
        {
            files = files.Select(f => f.Replace('\\', '/').TrimStart('/')).Where(f => !f.Split('/').Contains("..")).OrderBy(f => f, StringComparer.Ordinal).ToArray();
            string hash;
            using (var sha = SHA256.Create())
            {
                var all = new StringBuilder();
                foreach (var f in files)
                {
                    all.Append(f).Append('\n').Append(Hex(sha.ComputeHash(File.ReadAllBytes(Path.Combine(full, f))))).Append('\n');
                }
                hash = Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(all.ToString())));
            }
            var dir = Path.Combine(_root, "snapshots", hash);
            foreach (var f in files)
            {
                var target = Path.Combine(dir, f);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(Path.Combine(full, f), target, true);
            }
            Directory.CreateDirectory(dir);
            File.WriteAllText(dir + ".json", JsonConvert.SerializeObject(new { location = path + "?t=d", containerId = Path.GetFileName(full), version = hash }));
            return hash;
        }

        // ---- plumbing ----

        private static string ReadBody(HttpListenerRequest req)
        {
            using (var reader = new StreamReader(req.InputStream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private static void AppendLine(string file, string line)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.AppendAllText(file, line + "\n");
        }

        private static string Hex(byte[] bytes)
        {
            return string.Concat(bytes.Select(b => b.ToString("x2")));
        }

        private static void Json(HttpListenerContext ctx, object value)
        {
            Text(ctx, JsonConvert.SerializeObject(value), "application/json");
        }

        private static void Text(HttpListenerContext ctx, string text, string contentType = "text/plain")
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            ctx.Response.ContentType = contentType;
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
                if (ctx.Request.HttpMethod != "HEAD")
                {
                    fs.CopyTo(ctx.Response.OutputStream);
                }
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
