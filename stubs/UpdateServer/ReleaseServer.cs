// Stands in for the LanneRen update server: the API hosts that UpdaterApi posts its four
// actions to (app_version_check, get_update_url, get_update_manifest, get_update_plan) and
// the download host of the release zips. It listens on 127.0.0.1 only and answers from a
// release folder: the version is lanneren.exe's file version, the file list and SHA-256
// hashes are computed from the files, and the zips are built from them and served with
// HTTP Range support. Earlier release folders, when given, let get_update_plan answer a
// delta from their version. Requests and replies use the updater's own transport: each form
// key and value, and the reply, Rijndael-256-CBC-PKCS7 + Base64 with UpdaterApi's key and IV
// (its own EncryptV1/DecryptV1 are called, so no secret is copied here).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Updater_LanneRen;

namespace UpdateServer
{
    public sealed class ReleaseServer : IDisposable
    {
        private sealed class Release
        {
            public string Version;
            public string ExeSha256;
            public Dictionary<string, string> Files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, long> Sizes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        }

        private static readonly Type Api = typeof(UpdatePlanDto).Assembly.GetType("Updater_LanneRen.UpdaterApi", true);

        private readonly HttpListener _listener = new HttpListener();
        private readonly Release _current;
        private readonly Dictionary<string, byte[]> _zips = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, UpdatePlanDto> _deltas = new Dictionary<string, UpdatePlanDto>(StringComparer.OrdinalIgnoreCase);

        public string BaseUrl { get; private set; }

        public ReleaseServer(string releaseDir, params string[] earlierReleaseDirs)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port + "/";

            _current = Read(releaseDir);
            _zips["full.zip"] = Zip(releaseDir, _current.Files.Keys);
            foreach (string dir in earlierReleaseDirs)
            {
                Release from = Read(dir);
                List<UpdatePlanFileDto> changed = new List<UpdatePlanFileDto>();
                foreach (KeyValuePair<string, string> f in _current.Files)
                {
                    string old;
                    if (!from.Files.TryGetValue(f.Key, out old) || old != f.Value)
                    {
                        changed.Add(new UpdatePlanFileDto { Path = f.Key, Sha256 = f.Value, Bytes = _current.Sizes[f.Key] });
                    }
                }
                List<string> removed = new List<string>();
                foreach (string rel in from.Files.Keys)
                {
                    if (!_current.Files.ContainsKey(rel))
                    {
                        removed.Add(rel);
                    }
                }
                string name = "delta-" + from.Version + ".zip";
                List<string> rels = changed.ConvertAll(f => f.Path);
                _zips[name] = Zip(releaseDir, rels);
                _deltas[from.Version] = new UpdatePlanDto
                {
                    Mode = "delta",
                    ToVersion = _current.Version,
                    Url = BaseUrl + "files/" + name,
                    Sha256 = Hex(_zips[name]),
                    Bytes = _zips[name].Length,
                    FromExeSha256 = from.ExeSha256,
                    Files = changed,
                    Removed = removed
                };
            }

            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            try
            {
                _listener.Close();
            }
            catch
            {
            }
        }

        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("UpdateServer <release folder> [earlier release folders...]");
                return;
            }
            string[] earlier = new string[args.Length - 1];
            Array.Copy(args, 1, earlier, 0, earlier.Length);
            using (ReleaseServer server = new ReleaseServer(args[0], earlier))
            {
                Console.WriteLine("Serving version " + server._current.Version + " at " + server.BaseUrl + " (Enter stops)");
                Console.ReadLine();
            }
        }

        private static Release Read(string dir)
        {
            Release r = new Release();
            string root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (string full in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                string rel = full.Substring(root.Length).Replace('\\', '/');
                r.Files[rel] = Hex(File.ReadAllBytes(full));
                r.Sizes[rel] = new FileInfo(full).Length;
            }
            string exe = Path.Combine(root, "lanneren.exe");
            r.Version = FileVersionInfo.GetVersionInfo(exe).FileVersion;
            r.ExeSha256 = r.Files["lanneren.exe"];
            return r;
        }

        private static byte[] Zip(string dir, IEnumerable<string> rels)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    foreach (string rel in rels)
                    {
                        zip.CreateEntryFromFile(Path.Combine(dir, rel), rel);
                    }
                }
                return ms.ToArray();
            }
        }

        private static string Hex(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            }
        }

        private static string V1(string method, string text)
        {
            return (string)Api.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { text });
        }

        private static string Const(string name)
        {
            return (string)Api.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
        }

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = _listener.GetContext();
                }
                catch
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            try
            {
                string path = ctx.Request.Url.AbsolutePath;
                byte[] zip;
                if (ctx.Request.HttpMethod == "POST")
                {
                    byte[] reply = Encoding.UTF8.GetBytes(V1("EncryptV1", Answer(ReadForm(ctx.Request))));
                    ctx.Response.ContentLength64 = reply.Length;
                    ctx.Response.OutputStream.Write(reply, 0, reply.Length);
                }
                else if (path.StartsWith("/files/", StringComparison.Ordinal) && _zips.TryGetValue(path.Substring(7), out zip))
                {
                    SendRange(ctx, zip);
                }
                else
                {
                    ctx.Response.StatusCode = 404;
                }
            }
            catch
            {
                // A bad request gets 500; once the body has started (a speed sample that stops
                // early drops the connection) the status can no longer change.
                try
                {
                    ctx.Response.StatusCode = 500;
                }
                catch
                {
                }
            }
            try
            {
                ctx.Response.Close();
            }
            catch
            {
            }
        }

        private static Dictionary<string, string> ReadForm(HttpListenerRequest request)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            string body;
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            foreach (string pair in body.Split('&'))
            {
                string[] kv = pair.Split('=');
                if (kv.Length == 2)
                {
                    fields[V1("DecryptV1", Unform(kv[0]))] = V1("DecryptV1", Unform(kv[1]));
                }
            }
            return fields;
        }

        private static string Unform(string s)
        {
            return Uri.UnescapeDataString(s.Replace('+', ' '));
        }

        private string Answer(Dictionary<string, string> form)
        {
            string value;
            if (!form.TryGetValue("api_user", out value) || value != Const("ApiUser")
                || !form.TryGetValue("api_password", out value) || value != Const("ApiPassword")
                || !form.TryGetValue("secret_code", out value) || value != Const("ApiSecret"))
            {
                return "Wrong credentials";
            }
            form.TryGetValue("action", out value);
            switch (value)
            {
                case "app_version_check":
                    return _current.Version;
                case "get_update_url":
                    return BaseUrl + "files/full.zip";
                case "get_update_manifest":
                    return Json(Full());
                case "get_update_plan":
                    string from;
                    UpdatePlanDto delta;
                    form.TryGetValue("from_version", out from);
                    return Json(from != null && _deltas.TryGetValue(from, out delta) ? delta : Full());
                default:
                    return "handler_missing";
            }
        }

        private UpdatePlanDto Full()
        {
            UpdatePlanDto plan = new UpdatePlanDto
            {
                Mode = "full",
                ToVersion = _current.Version,
                Url = BaseUrl + "files/full.zip",
                Sha256 = Hex(_zips["full.zip"]),
                Bytes = _zips["full.zip"].Length,
                Files = new List<UpdatePlanFileDto>(),
                Removed = new List<string>()
            };
            foreach (KeyValuePair<string, string> f in _current.Files)
            {
                plan.Files.Add(new UpdatePlanFileDto { Path = f.Key, Sha256 = f.Value, Bytes = _current.Sizes[f.Key] });
            }
            return plan;
        }

        private static string Json(UpdatePlanDto plan)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(UpdatePlanDto)).WriteObject(ms, plan);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        private static void SendRange(HttpListenerContext ctx, byte[] data)
        {
            long from = 0;
            long to = data.Length - 1;
            string range = ctx.Request.Headers["Range"];
            ctx.Response.AddHeader("Accept-Ranges", "bytes");
            if (!string.IsNullOrEmpty(range) && range.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase))
            {
                string[] parts = range.Substring(6).Split('-');
                from = long.Parse(parts[0]);
                if (parts.Length > 1 && parts[1].Length > 0)
                {
                    to = Math.Min(to, long.Parse(parts[1]));
                }
                if (from > to)
                {
                    ctx.Response.StatusCode = 416;
                    ctx.Response.AddHeader("Content-Range", "bytes */" + data.Length);
                    return;
                }
                ctx.Response.StatusCode = 206;
                ctx.Response.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + data.Length);
            }
            ctx.Response.ContentType = "application/zip";
            ctx.Response.ContentLength64 = to - from + 1;
            ctx.Response.OutputStream.Write(data, (int)from, (int)(to - from + 1));
        }
    }
}
