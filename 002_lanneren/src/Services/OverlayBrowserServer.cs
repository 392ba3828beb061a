using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;

namespace lanneren.Services;

/// <summary>
/// Browser source of the overlay (OBS "Browser" source): serves the index, /overlay and
/// /overlay/{module} pages from <see cref="OverlayBrowserPage"/> and their /ws WebSocket, which
/// carries the overlay surfaces' frames, moves, alpha and hides (OverlayLayeredSurface) to the
/// sources of their module, on
/// <see cref="OverlayBrowserPrefs.Port"/>. Loopback only unless <see cref="OverlayBrowserLan"/>
/// is on; a LAN device then needs the access key (?k= or cookie k).
/// </summary>
internal static class OverlayBrowserServer
{
    private static readonly object Sync = new();
    private static TcpListener? _listener;
    private static CancellationTokenSource? _cts;
    private static int _port;
    private static bool _lan;
    private static readonly List<Client> Clients = new();
    // The last frame of each surface, so a source that connects later starts with what is on screen.
    private static readonly Dictionary<string, Shot> Shots = new();
    private static (int X, int Y, int W, int H) _stage = (0, 0, 1920, 1080);

    public static bool IsRunning { get; private set; }
    public static string? LastError { get; private set; }
    public static event Action? StatusChanged;

    /// <summary>Starts, stops or rebinds the server to match the prefs (enabled, port, LAN).</summary>
    public static void Apply()
    {
        bool want = OverlayBrowserPrefs.Enabled;
        int port = OverlayBrowserPrefs.Port;
        bool lan = OverlayBrowserLan.Ready;
        lock (Sync)
        {
            if (IsRunning && want && port == _port && lan == _lan)
            {
                // A module whose source went off leaves the pages.
                string[] off;
                lock (Clients) off = Shots.Where(s => !OverlayBrowserPrefs.Serves(s.Value.Module)).Select(s => s.Key).ToArray();
                foreach (var id in off) Hide(id);
                return;
            }
            StopCore();
            if (want)
            {
                try
                {
                    var listener = new TcpListener(lan ? IPAddress.Any : IPAddress.Loopback, port);
                    listener.Start();
                    _listener = listener;
                    _port = port;
                    _lan = lan;
                    _cts = new CancellationTokenSource();
                    IsRunning = true;
                    LastError = null;
                    _ = AcceptLoop(listener, _cts.Token);
                }
                catch (SocketException ex) { LastError = ex.Message; }
            }
        }
        StatusChanged?.Invoke();
    }

    public static void Stop()
    {
        lock (Sync) StopCore();
        StatusChanged?.Invoke();
    }

    private static void StopCore()
    {
        _cts?.Cancel();
        try { _listener?.Stop(); } catch { }
        _listener = null;
        _cts = null;
        IsRunning = false;
        lock (Clients)
        {
            foreach (var c in Clients) { try { c.Ws.Abort(); } catch { } }
            Clients.Clear();
            Shots.Clear();
        }
    }

    /// <summary>Game rectangle on the desktop; pages with all modules lay out against it.</summary>
    public static void SetStage(int x, int y, int w, int h)
    {
        if (_stage == (x, y, w, h)) return;
        _stage = (x, y, w, h);
        Broadcast(StageJson());
    }

    private static string StageJson() =>
        $"{{\"t\":\"stage\",\"x\":{_stage.X},\"y\":{_stage.Y},\"w\":{_stage.W},\"h\":{_stage.H}}}";

    /// <summary>A surface's new frame (PNG) at its desktop spot and alpha, for the sources of its module.</summary>
    public static void Frame(string id, string module, int x, int y, int w, int h, byte alpha, byte[] png)
    {
        var shot = new Shot(module, x, y, w, h, alpha, Convert.ToBase64String(png));
        lock (Clients) { if (!IsRunning) return; Shots[id] = shot; }
        Broadcast(shot.Json(id), module);
    }

    public static void Move(string id, int x, int y) =>
        Update(id, s => s with { X = x, Y = y }, s => $"{{\"t\":\"move\",\"id\":{Str(id)},\"x\":{x},\"y\":{y}}}");

    public static void Alpha(string id, byte alpha) =>
        Update(id, s => s with { A = alpha }, s => $"{{\"t\":\"alpha\",\"id\":{Str(id)},\"a\":{alpha}}}");

    public static void Hide(string id)
    {
        Shot? shot;
        lock (Clients) { if (Shots.Remove(id, out var s)) shot = s; else return; }
        Broadcast($"{{\"t\":\"hide\",\"id\":{Str(id)}}}", shot.Module);
    }

    private static void Update(string id, Func<Shot, Shot> change, Func<Shot, string> json)
    {
        Shot next;
        lock (Clients)
        {
            if (!Shots.TryGetValue(id, out var shot)) return;
            next = change(shot);
            if (next == shot) return;
            Shots[id] = next;
        }
        Broadcast(json(next), next.Module);
    }

    private static string Str(string s) => System.Text.Json.JsonSerializer.Serialize(s);

    private sealed record Shot(string Module, int X, int Y, int W, int H, byte A, string Png)
    {
        public string Json(string id) =>
            $"{{\"t\":\"frame\",\"id\":{Str(id)},\"m\":{Str(Module)},\"x\":{X},\"y\":{Y},\"w\":{W},\"h\":{H},\"a\":{A},\"png\":\"{Png}\"}}";
    }

    /// <summary>A connected source: its module (null: all) and a gate so its sends go out one at a time.</summary>
    private sealed class Client(WebSocket ws, string? module)
    {
        public WebSocket Ws { get; } = ws;
        public string? Module { get; } = module;
        public SemaphoreSlim Gate { get; } = new(1, 1);
    }

    private static void Broadcast(string json, string? module = null)
    {
        Client[] all;
        lock (Clients) all = Clients.ToArray();
        var bytes = Encoding.UTF8.GetBytes(json);
        foreach (var c in all)
            if (module == null || c.Module == null || c.Module == module)
                _ = SendAsync(c, bytes, CancellationToken.None);
    }

    private static async Task SendAsync(Client c, byte[] bytes, CancellationToken ct)
    {
        await c.Gate.WaitAsync(ct).ConfigureAwait(false);
        try { await c.Ws.SendAsync(bytes, WebSocketMessageType.Text, true, ct).ConfigureAwait(false); }
        catch { /* the source went away */ }
        finally { c.Gate.Release(); }
    }

    private static async Task AcceptLoop(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false); }
            catch { break; }
            _ = Task.Run(() => ServeAsync(client, ct));
        }
    }

    private static async Task ServeAsync(TcpClient tcp, CancellationToken ct)
    {
        try
        {
            using (tcp)
            {
                var stream = tcp.GetStream();
                var head = await ReadHeadAsync(stream).ConfigureAwait(false);
                if (head == null) return;
                var (path, query, headers) = head.Value;
                var remote = (tcp.Client.RemoteEndPoint as IPEndPoint)?.Address ?? IPAddress.None;
                if (!Allowed(remote, headers.GetValueOrDefault("host", ""), query, headers.GetValueOrDefault("cookie", "")))
                { await WriteAsync(stream, 403, "text/plain; charset=utf-8", "Forbidden").ConfigureAwait(false); return; }

                if (path == "/ws" && headers.GetValueOrDefault("upgrade", "").Equals("websocket", StringComparison.OrdinalIgnoreCase))
                { await ServeSocketAsync(stream, headers.GetValueOrDefault("sec-websocket-key", ""), query.GetValueOrDefault("m"), ct).ConfigureAwait(false); return; }

                string? page = path switch
                {
                    "/" => OverlayBrowserPage.Index(_port),
                    "/overlay" => OverlayBrowserPage.Overlay(null),
                    _ when path.StartsWith("/overlay/", StringComparison.Ordinal) && OverlayBrowserPrefs.IsModule(path[9..])
                        => OverlayBrowserPage.Overlay(path[9..]),
                    _ => null,
                };
                if (page == null) await WriteAsync(stream, 404, "text/plain; charset=utf-8", "Not found").ConfigureAwait(false);
                else await WriteAsync(stream, 200, "text/html; charset=utf-8", page).ConfigureAwait(false);
            }
        }
        catch { /* client went away */ }
    }

    /// <summary>Loopback with a loopback Host; LAN only when on, from a private address, to an own IP, with the key.</summary>
    private static bool Allowed(IPAddress remote, string host, Dictionary<string, string> query, string cookie)
    {
        if (IPAddress.IsLoopback(remote))
        {
            string h = host.Split(':')[0].ToLowerInvariant();
            return h is "127.0.0.1" or "localhost" || OverlayBrowserLan.IsOwnIpHost(host);
        }
        if (!_lan || !OverlayBrowserLan.Enabled || !OverlayBrowserLan.IsPrivate(remote) || !OverlayBrowserLan.IsOwnIpHost(host))
            return false;
        string? key = query.GetValueOrDefault("k");
        if (string.IsNullOrEmpty(key))
            key = cookie.Split(';').Select(c => c.Trim()).FirstOrDefault(c => c.StartsWith("k=", StringComparison.Ordinal))?[2..];
        return OverlayBrowserLan.KeyMatches(key);
    }

    private static async Task ServeSocketAsync(NetworkStream stream, string key, string? module, CancellationToken ct)
    {
        string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        await stream.WriteAsync(Encoding.ASCII.GetBytes(
            "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
            $"Sec-WebSocket-Accept: {accept}\r\n\r\n"), ct).ConfigureAwait(false);
        using var ws = WebSocket.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
        var client = new Client(ws, OverlayBrowserPrefs.IsModule(module ?? "") ? module : null);
        string[] start;
        lock (Clients)
        {
            Clients.Add(client);
            start = Shots.Where(s => client.Module == null || s.Value.Module == client.Module)
                .Select(s => s.Value.Json(s.Key)).Prepend(StageJson()).ToArray();
        }
        try
        {
            foreach (var json in start)
                await SendAsync(client, Encoding.UTF8.GetBytes(json), ct).ConfigureAwait(false);
            var buf = new byte[1024];
            while (ws.State == WebSocketState.Open)
                if ((await ws.ReceiveAsync(buf, ct).ConfigureAwait(false)).MessageType == WebSocketMessageType.Close) break;
        }
        finally { lock (Clients) Clients.Remove(client); }
    }

    private static async Task<(string path, Dictionary<string, string> query, Dictionary<string, string> headers)?> ReadHeadAsync(NetworkStream stream)
    {
        var data = new List<byte>(2048);
        var one = new byte[1];
        // Byte by byte up to the blank line, so nothing of a WebSocket stream is read ahead.
        while (data.Count < 16384)
        {
            if (await stream.ReadAsync(one).ConfigureAwait(false) <= 0) return null;
            data.Add(one[0]);
            int n = data.Count;
            if (n >= 4 && data[n - 4] == '\r' && data[n - 3] == '\n' && data[n - 2] == '\r' && data[n - 1] == '\n') break;
        }
        var lines = Encoding.ASCII.GetString(data.ToArray()).Split("\r\n");
        var first = lines[0].Split(' ');
        if (first.Length < 2) return null;
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            int colon = line.IndexOf(':');
            if (colon > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }
        var parts = first[1].Split('?', 2);
        var query = new Dictionary<string, string>(StringComparer.Ordinal);
        if (parts.Length > 1)
            foreach (var kv in parts[1].Split('&'))
            {
                var p = kv.Split('=', 2);
                query[WebUtility.UrlDecode(p[0])] = p.Length > 1 ? WebUtility.UrlDecode(p[1]) : "";
            }
        return (parts[0], query, headers);
    }

    private static async Task WriteAsync(NetworkStream stream, int status, string contentType, string body)
    {
        byte[] payload = Encoding.UTF8.GetBytes(body);
        string reason = status switch { 200 => "OK", 403 => "Forbidden", _ => "Not Found" };
        await stream.WriteAsync(Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status} {reason}\r\nContent-Type: {contentType}\r\nContent-Length: {payload.Length}\r\n" +
            "Cache-Control: no-store\r\nConnection: close\r\n\r\n")).ConfigureAwait(false);
        await stream.WriteAsync(payload).ConfigureAwait(false);
    }
}
