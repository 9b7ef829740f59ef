/*
 * Stand-in for the launcher's update server and for the game's API, which cannot be reached here.
 * It listens on 127.0.0.1 and answers from local folders, computing every manifest from the files in them:
 *   StubServer.exe <port> updates <folder> <version>
 *     builds/version_launcher.json, builds/main<version>/index.json (relative path -> MD5), builds/main<version>/<path>
 *   StubServer.exe <port> game <game folder> <mods folder> <my mods file>
 *     index.php, manifest.json (relative path -> MD5), game/<path>, ext/manifests/<id>.json (list of path, hash, url
 *     for the files of <mods folder>/<id>), ext/files/<id>/<path>, and branches/ext/my: {"uid": [...]} with the mods
 *     that the my mods file ({"<uid>": ["<id>", ...]}) lists for the uid of the bearer token, 401 without one.
 * Anything else is 404.
 */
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

namespace StubServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            Func<HttpListenerContext, string, Stream> route;
            if (args[1] == "updates") route = (ctx, path) => Updates(args[2], args[3], path);
            else route = (ctx, path) => Game(args[2], args[3], args[4], ctx, path);

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("Serving " + args[1] + " on http://127.0.0.1:" + args[0]);
            while (true)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(context, route));
            }
        }

        static void Serve(HttpListenerContext ctx, Func<HttpListenerContext, string, Stream> route)
        {
            string path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath).TrimStart('/');
            // Each answer closes its connection: a client under Mono can hang at exit on a kept-alive one.
            ctx.Response.KeepAlive = false;
            try
            {
                using (Stream body = route(ctx, path))
                {
                    if (body == null && ctx.Response.StatusCode == 200) ctx.Response.StatusCode = 404;
                    if (body != null)
                    {
                        ctx.Response.ContentLength64 = body.Length;
                        body.CopyTo(ctx.Response.OutputStream);
                    }
                }
            }
            catch (Exception ex) { Console.WriteLine(ex.Message); }
            finally { try { ctx.Response.Close(); } catch { } }
            Console.WriteLine(ctx.Request.HttpMethod + " /" + path + " " + ctx.Response.StatusCode);
        }

        static Stream Updates(string folder, string version, string path)
        {
            string branch = "builds/main" + version + "/";
            if (path == "builds/version_launcher.json") return Json(new { version });
            if (path == branch + "index.json") return Json(Manifest(folder));
            return path.StartsWith(branch) ? FileIn(folder, path.Substring(branch.Length)) : null;
        }

        static Stream Game(string game, string mods, string myMods, HttpListenerContext ctx, string path)
        {
            if (path == "index.php") return Json("ok");
            if (path == "manifest.json") return Json(Manifest(game));
            if (path.StartsWith("game/")) return FileIn(game, path.Substring(5));
            if (path.StartsWith("ext/files/")) return FileIn(mods, path.Substring(10));
            if (path.StartsWith("ext/manifests/") && path.EndsWith(".json"))
            {
                string id = Path.GetFileNameWithoutExtension(path);
                string folder = Path.Combine(mods, id);
                if (!Directory.Exists(folder)) return null;
                string baseUrl = ctx.Request.Url.GetLeftPart(UriPartial.Authority);
                return Json(Manifest(folder).Select(f => new { path = f.Key, hash = f.Value, url = baseUrl + "/ext/files/" + id + "/" + f.Key }));
            }
            if (path == "branches/ext/my")
            {
                string uid = UidOf(ctx.Request.Headers["Authorization"]);
                if (uid == null) { ctx.Response.StatusCode = 401; return null; }
                JToken listed = JObject.Parse(File.ReadAllText(myMods))[uid];
                return Json(new { uid = listed ?? new JArray() });
            }
            return null;
        }

        // The uid claim of "Bearer <header>.<payload>.<signature>"; the signature is the launcher's to check.
        static string UidOf(string authorization)
        {
            try
            {
                string payload = authorization.Substring("Bearer ".Length).Split('.')[1].Replace('-', '+').Replace('_', '/');
                payload += new string('=', (4 - payload.Length % 4) % 4);
                return JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload))).Value<string>("uid");
            }
            catch { return null; }
        }

        static Dictionary<string, string> Manifest(string folder)
        {
            string root = Path.GetFullPath(folder).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
            var manifest = new Dictionary<string, string>();
            foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                using (var md5 = MD5.Create())
                using (var stream = File.OpenRead(file))
                    manifest[file.Substring(root.Length).Replace('\\', '/')] = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
            return manifest;
        }

        static Stream FileIn(string folder, string relative)
        {
            string root = Path.GetFullPath(folder).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(root, relative));
            return full.StartsWith(root) && File.Exists(full) ? File.OpenRead(full) : null;
        }

        static Stream Json(object value)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)));
        }
    }
}
