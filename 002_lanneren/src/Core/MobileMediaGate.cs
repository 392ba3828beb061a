/*
 * Runs a small hand-written HTTP/1.1 server on a TCP port picked near 55701, plus a UDP socket on
 * the same port, and admits only requests whose path carries the current session token. Start
 * opens the listener, issues a token and spawns an accept loop; each connection is then served on
 * its own task, which reads up to 8 KB of headers, splits the request line, checks the token and
 * dispatches on the action that follows it. Actions cover file upload and download (disk first, an
 * in-memory blob table second), phone mic and speaker PCM uploads, camera H.264 uploads, desktop
 * video and audio downloads, desktop snapshots and a ping. All session state (listener, UDP
 * client, port, token bytes, issue time, blob table) sits behind one lock, and Stop resets it so
 * the next Start issues a fresh token.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace lanneren.Core;

/// <summary>
/// Token-gated TCP media gate for the paired phone. One listener (plus UDP on the same port),
/// one random token per session.
/// PUT /m/{token}/file/{id} -> stored via MobileFileApi (preferred) or in-memory blob fallback.
/// GET /m/{token}/file/{id} -> stream bytes, with Range support.
/// Also serves the mic / spk / cam / view streaming routes and desktop snapshots.
/// </summary>
internal static class MobileMediaGate
{
    /// <summary>
    /// Caps only the in-memory blob path: PutBlob rejects larger arrays and the PUT fallback
    /// answers 413. Uploads that MobileFileApi accepts for disk are not checked against it. The
    /// value (16 MiB = 16,777,216 bytes) is also reported to the phone in the hello payload.
    /// </summary>
    public const int MaxBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Applied as the socket receive and send timeout at the start of every connection. Streaming
    /// routes lift it to infinite, and the file route raises the stream timeouts to 180 s.
    /// </summary>
    public const int TimeoutMs = 20000;
    /// <summary>
    /// Token lifetime. Once a token is this old, TokenMatches and TokenBytesEqual reject it, and
    /// HelloPayload issues a new one.
    /// </summary>
    public const int TtlSec = 3600;
    /// <summary>
    /// Size of the buffer that holds the request head. If the blank line has not arrived within
    /// 8192 bytes, parsing uses whatever did arrive. The Drain methods reuse the value as the size
    /// of their copy buffer.
    /// </summary>
    public const int HeaderLimit = 8192;

    /// <summary>
    /// Guards the listener, UDP client, cancellation source, port, token bytes and text, issue
    /// time, blob table and blob generation counter.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// A non-null listener is the running flag that Start, Invalidate, HelloPayload and IsRunning
    /// test.
    /// </summary>
    private static TcpListener? _listener;
    private static UdpClient? _udp;
    private static CancellationTokenSource? _cts;
    private static int _port;
    /// <summary>
    /// Holds the 24 raw random bytes of the current token, and _token holds their lowercase hex (48
    /// characters). An empty array means there is no token, which makes every token check fail.
    /// </summary>
    private static byte[] _tokenBytes = Array.Empty<byte>();
    private static string _token = "";
    /// <summary>
    /// MinValue marks "no token issued"; IsExpiredLocked treats it as expired.
    /// </summary>
    private static DateTime _issuedUtc = DateTime.MinValue;

    public static bool IsRunning
    {
        get { lock (Sync) return _listener != null; }
    }

    public static int Port
    {
        // Reads 0 while the gate is stopped, because Stop resets it.
        get { lock (Sync) return _port; }
    }

    public static void Start()
    {
        lock (Sync)
        {
            // Start is idempotent: a second call while running leaves the existing listener, port
            // and token untouched.
            if (_listener != null) return;
            int port = PickPort(55701);
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            _listener = listener;
            _port = port;
            // One cancellation token is shared by the accept loop, the UDP loop and every Serve
            // call, so a single Cancel in Stop asks all of them to wind down.
            _cts = new CancellationTokenSource();
            // The token is issued before the accept loop starts, so the very first request already
            // has something to match against.
            IssueTokenLocked();
            var token = _cts.Token;
            _ = Task.Run(() => AcceptLoop(listener, token));
            // UDP is optional. If binding the same port fails, the error is only logged, the TCP
            // gate keeps running, and HelloPayload reports udp as 0.
            try
            {
                var udp = new UdpClient(new IPEndPoint(IPAddress.Any, port));
                // A 2 MiB receive buffer leaves room for bursts of datagrams while UdpLoop is busy
                // handing the previous one on.
                udp.Client.ReceiveBufferSize = 2 * 1024 * 1024;
                _udp = udp;
                _ = Task.Run(() => UdpLoop(udp, token));
            }
            catch (Exception ex)
            {
                MobileLiveLog.NoteInfo("media udp", ex.GetType().Name);
            }
        }
    }

    public static void Stop()
    {
        lock (Sync)
        {
            // Cancellation is signalled before the listener is stopped. When the pending accept
            // then throws, the loop sees the cancelled token and breaks instead of continuing.
            try { _cts?.Cancel(); } catch { }
            try { _listener?.Stop(); } catch { }
            try { _udp?.Close(); } catch { }
            _listener = null;
            _udp = null;
            _cts = null;
            _port = 0;
            // Clearing the token bytes makes every token check fail from here on, including checks
            // on connections that are still open.
            _token = "";
            _tokenBytes = Array.Empty<byte>();
            _issuedUtc = DateTime.MinValue;
            // Shared in-memory files are dropped with the session, so a later pairing cannot fetch
            // them under a new token.
            Blobs.Clear();
        }
        // Stop the mobile pumps so a re-pair starts cleanly.
        try { MobileMicPump.Stop(); } catch { }
        try { MobilePhoneView.Stop(); } catch { }
        try { MobileCamPump.Unregister(); } catch { }
        try { MobileDeskPtr.Reset(); } catch { }
        try { MobileDeskView.Stop(); } catch { }
    }

    /// <summary>Issues a new random token while the gate is running.</summary>
    public static void Invalidate()
    {
        lock (Sync)
        {
            // When the gate is stopped this is a no-op, so Invalidate never creates a token
            // without a listener.
            if (_listener == null) return;
            // Issuing a token also clears the blob table, so rotating drops any in-memory files
            // shared under the old token.
            IssueTokenLocked();
        }
    }

    /// <summary>
    /// Returns null when the gate is stopped. Otherwise it issues a new token if asked to rotate,
    /// if none exists or if the current one has expired, then reports the connection details the
    /// phone needs. A rotation invalidates the old token at once and clears the blob table.
    /// </summary>
    public static JObject? HelloPayload(bool rotate)
    {
        lock (Sync)
        {
            if (_listener == null) return null;
            if (rotate || string.IsNullOrEmpty(_token) || IsExpiredLocked())
                IssueTokenLocked();
            return new JObject
            {
                ["token"] = _token,
                ["port"] = _port,
                ["udp"] = _udp != null ? _port : 0,
                ["ttlSec"] = TtlSec,
                ["maxBytes"] = MaxBytes,
                ["timeoutMs"] = TimeoutMs,
            };
        }
    }

    /// <summary>
    /// Callers must hold Sync. The result depends on _issuedUtc, which IssueTokenLocked and Stop
    /// change under that lock.
    /// </summary>
    private static bool IsExpiredLocked()
    {
        if (_issuedUtc == DateTime.MinValue) return true;
        // A token issued at time t still passes at t + 3599.9 s and fails from t + 3600 s.
        return (DateTime.UtcNow - _issuedUtc).TotalSeconds >= TtlSec;
    }

    /// <summary>
    /// Callers must hold Sync. 24 random bytes become a 48-character lowercase hex token. The blob
    /// table is cleared so that in-memory files live no longer than the token they were shared
    /// under.
    /// </summary>
    private static void IssueTokenLocked()
    {
        _tokenBytes = RandomNumberGenerator.GetBytes(24);
        _token = Convert.ToHexString(_tokenBytes).ToLowerInvariant();
        _issuedUtc = DateTime.UtcNow;
        Blobs.Clear();
    }

    /// <summary>
    /// Collects every port with an active TCP or UDP listener, then returns the first free one
    /// among 80 candidates; for 55701 that is 55701 through 55780. If the port lookup throws, the
    /// set stays empty and the start port is returned. If all 80 are taken, the start port is
    /// returned anyway, and listener.Start in Start will fail if it is still occupied.
    /// </summary>
    private static int PickPort(int start)
    {
        var used = new HashSet<int>();
        try
        {
            foreach (var ep in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners())
                used.Add(ep.Port);
            foreach (var ep in IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners())
                used.Add(ep.Port);
        }
        catch (Exception ex)
        {
            CrashProbe.Fail("MobileMediaGate ports", ex);
        }
        for (int p = start; p < start + 80; p++)
            if (!used.Contains(p)) return p;
        return start;
    }

    /// <summary>
    /// A disposed listener (after Stop) ends the loop. Socket errors and other failures skip to the
    /// next accept unless cancellation was requested, so one bad connection attempt does not stop
    /// the gate.
    /// </summary>
    private static async Task AcceptLoop(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient? client = null;
            try
            {
                client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
            }
            catch (ObjectDisposedException) { break; }
            catch (SocketException)
            {
                if (ct.IsCancellationRequested) break;
                continue;
            }
            catch (Exception ex)
            {
                CrashProbe.Fail("MobileMediaGate accept", ex);
                if (ct.IsCancellationRequested) break;
                continue;
            }
            var captured = client;
            // Each connection gets its own task, so a long-lived stream on one socket does not
            // block accepting the next phone request.
            _ = Task.Run(() => Serve(captured, ct));
        }
    }

    /// <summary>
    /// Parses one request per connection and always closes the connection afterwards; no
    /// keep-alive. Token and path errors are answered before any route work. Every route handler
    /// receives the raw head text plus the head buffer and its fill count, because body bytes that
    /// arrived with the head are still in that buffer.
    /// </summary>
    private static void Serve(TcpClient client, CancellationToken ct)
    {
        try
        {
            using (client)
            {
                client.ReceiveTimeout = TimeoutMs;
                client.SendTimeout = TimeoutMs;
                using var stream = client.GetStream();
                var headerBuf = new byte[HeaderLimit];
                int headerN = 0;
                // Reading stops at the blank line, when the buffer is full, when the peer closes,
                // or on cancellation. A single read can return body bytes beyond the blank line;
                // they stay in headerBuf for the route handlers.
                while (headerN < headerBuf.Length && !ct.IsCancellationRequested)
                {
                    int n = stream.Read(headerBuf, headerN, headerBuf.Length - headerN);
                    if (n <= 0) break;
                    headerN += n;
                    if (HeaderComplete(headerBuf, headerN)) break;
                }
                // A peer that connects and sends nothing is closed without a reply.
                if (headerN <= 0) return;
                string headerText = Encoding.ASCII.GetString(headerBuf, 0, headerN);
                int firstCrLf = headerText.IndexOf("\r\n", StringComparison.Ordinal);
                // The request line runs up to the first CRLF. If there is none, the whole trimmed
                // head is used, so a bare "GET /m/x" still parses.
                string requestLine = firstCrLf > 0
                    ? headerText[..firstCrLf]
                    : headerText.Trim();
                // For "GET /m/{token}/shot/1 HTTP/1.1", parts[0] is the method and parts[1] the
                // path; the protocol version is ignored.
                var parts = requestLine.Split(' ');
                if (parts.Length < 2)
                {
                    Write(stream, 400, "{\"ok\":false,\"error\":\"bad_request\"}");
                    return;
                }
                string method = parts[0];
                string path = parts[1];

                // The path is checked for shape before the token, so a malformed path or a token
                // shorter than 16 characters yields 404 rather than 401.
                if (!TryParsePath(path, out var looksToken, out var action))
                {
                    Write(stream, 404, "{\"ok\":false,\"error\":\"not_found\"}");
                    return;
                }
                // A wrong, expired or undecodable token gets 401 before any route-specific check
                // runs.
                if (!TokenMatches(looksToken))
                {
                    Write(stream, 401, "{\"ok\":false,\"error\":\"bad_token\"}");
                    return;
                }

                // Any action that begins with "file" goes to ServeFile. "file/clip" is gated by
                // the clip setting, and every other file id by the files setting.
                if (action.StartsWith("file", StringComparison.OrdinalIgnoreCase))
                {
                    // Per-feature gates for the phone's file panel.
                    int slash = action.IndexOf('/');
                    // Only the text after the first slash is compared: "file/clip" gives "clip"
                    // and so true, "file/abc" gives false, and a bare "file" compares an empty
                    // string and gives false.
                    bool isCb = string.Equals(slash >= 0 ? action[(slash + 1)..] : "",
                        "clip", StringComparison.OrdinalIgnoreCase);
                    if (isCb && !MobileFeatSettings.On("clip"))
                    {
                        Write(stream, 403, "{\"ok\":false,\"error\":\"feat_off\"}");
                        return;
                    }
                    if (!isCb && !MobileFeatSettings.On("files"))
                    {
                        Write(stream, 403, "{\"ok\":false,\"error\":\"feat_off\"}");
                        return;
                    }
                    ServeFile(stream, method, action, headerText, headerBuf, headerN);
                    return;
                }

                // Long-lived streaming routes (mic / cam / spk / view / view.pcm):
                // lift the socket timeouts so an idle-but-alive stream is not severed
                // by Read() timing out.
                if (string.Equals(action, "mic", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(action, "spk", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(action, "cam", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(action, "cam/stream", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(action, "phone/stream", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(action, "view", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(action, "view/pcm", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // On TcpClient a timeout of 0 means no timeout, and the stream timeouts
                        // are set to infinite as well. A paused but still connected stream
                        // therefore waits instead of failing its Read. cam/orient is not in this
                        // list and keeps the 20 s timeouts, being a one-shot request.
                        client.ReceiveTimeout = 0;
                        client.SendTimeout = 0;
                        stream.ReadTimeout = Timeout.Infinite;
                        stream.WriteTimeout = Timeout.Infinite;
                    }
                    catch { /* best effort */ }
                }

                if (string.Equals(action, "mic", StringComparison.OrdinalIgnoreCase))
                {
                    ServeMic(stream, client, method, headerText, headerBuf, headerN, ct);
                    return;
                }
                if (string.Equals(action, "spk", StringComparison.OrdinalIgnoreCase))
                {
                    ServeSpk(stream, client, method, headerText, headerBuf, headerN, ct);
                    return;
                }
                if (string.Equals(action, "cam/orient", StringComparison.OrdinalIgnoreCase))
                {
                    ServeCamOrient(stream, method, headerText, headerBuf, headerN);
                    return;
                }
                if (string.Equals(action, "cam", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(action, "cam/stream", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(action, "phone/stream", StringComparison.OrdinalIgnoreCase))
                {
                    ServeCam(stream, client, method, action, headerText, headerBuf, headerN, ct);
                    return;
                }
                if (string.Equals(action, "view/pcm", StringComparison.OrdinalIgnoreCase))
                {
                    ServeViewPcm(stream, client, method, ct);
                    return;
                }
                if (string.Equals(action, "view", StringComparison.OrdinalIgnoreCase))
                {
                    ServeView(stream, client, method, ct);
                    return;
                }

                // Every route below is GET only. The method is checked before the action, so a
                // POST to an unknown action gets 405 rather than 404.
                if (!string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase))
                {
                    Write(stream, 405, "{\"ok\":false,\"error\":\"method\"}");
                    return;
                }

                // Desktop snapshot.
                // GET /m/{token}/shot  or  /m/{token}/shot/{idx}
                if (action.StartsWith("shot", StringComparison.OrdinalIgnoreCase))
                {
                    // Snapshots have their own setting, separate from the feature gates used by
                    // the other routes.
                    if (!MobileShotSettings.IsEnabled)
                    {
                        Write(stream, 403, "{\"ok\":false,\"error\":\"shot_off\"}");
                        return;
                    }
                    // The index defaults to 0: "shot" and "shots" have no slash, and a non-numeric
                    // suffix such as "shot/x" fails TryParse, which leaves 0. "shot/2" gives 2.
                    int shotIdx = 0;
                    int shotSlash = action.IndexOf('/');
                    if (shotSlash >= 0)
                        int.TryParse(action.AsSpan(shotSlash + 1), out shotIdx);
                    byte[]? shotJpeg = MobileDeskCapture.TryGetJpeg(shotIdx);
                    if (shotJpeg == null || shotJpeg.Length == 0)
                    {
                        Write(stream, 404, "{\"ok\":false,\"error\":\"empty_shot\"}");
                        return;
                    }
                    // Logging happens after the image is sent, and every logging failure is
                    // swallowed, so a problem there cannot change the response.
                    WriteBytes(stream, 200, "image/jpeg", shotJpeg);
                    try
                    {
                        string ip = "";
                        try
                        {
                            ip = (client.Client.RemoteEndPoint as IPEndPoint)?.Address?.ToString() ?? "";
                        }
                        catch { /* unknown */ }
                        MobileLiveLog.NoteHttp("shot/" + shotIdx, ip);
                    }
                    catch { /* never affect capture loop */ }
                    return;
                }

                // An empty action comes from "/m/{token}/", because TryParsePath trims slashes. A
                // path with no slash after the token arrives here as "ping".
                if (action != "ping" && action != "hello" && action != "")
                {
                    Write(stream, 404, "{\"ok\":false,\"error\":\"not_found\"}");
                    return;
                }
                Write(stream, 200, "{\"ok\":true,\"v\":1}");
            }
        }
        catch (Exception ex)
        {
            // Every failure in the request, including the client dropping mid-transfer, ends up
            // here. The using block has already disposed the client by then.
            CrashProbe.Fail("MobileMediaGate serve", ex);
        }
    }

    // ------------------------------------------------------------------ blobs

    private static readonly Regex BlobIdRx = new(@"^[a-z0-9_-]{1,40}$", RegexOptions.CultureInvariant);

    /// <summary>id -> latest shared bytes.</summary>
    private sealed class StoredBlob
    {
        /// <summary>
        /// Holds the value of _blobGen at the time of the store, so a reader can tell one upload
        /// under an id from the next.
        /// </summary>
        public int Gen;
        public byte[] Bytes = Array.Empty<byte>();
        public string ContentType = "application/octet-stream";
    }

    /// <summary>
    /// Maps id to the latest upload. A new put replaces the entry, and it is emptied whenever a
    /// token is issued and on Stop.
    /// </summary>
    private static readonly Dictionary<string, StoredBlob> Blobs = new(StringComparer.Ordinal);
    /// <summary>
    /// Only incremented, under Sync; neither Stop nor token issuing resets it, so generations keep
    /// rising for the life of the process.
    /// </summary>
    private static int _blobGen;
    /// <summary>
    /// Counts camera uploads in progress. ServeCam increments it once the feed is started and
    /// decrements it in a finally block.
    /// </summary>
    private static int _camFeeds;

    /// <summary>Store bytes for the phone GET path.</summary>
    public static int PutBlob(string id, byte[] bytes, string contentType)
    {
        // Returns 0 without storing anything for an invalid id or for a null, empty or
        // over-MaxBytes array, so a return of 0 always means rejection. Accepted stores return a
        // generation of 1 or more.
        if (!BlobIdRx.IsMatch(id ?? "") || bytes == null || bytes.Length == 0 || bytes.Length > MaxBytes)
            return 0;
        // A blank content type falls back to application/octet-stream; other values are only
        // trimmed.
        var ct = string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : contentType.Trim();
        lock (Sync)
        {
            int gen = ++_blobGen;
            // The caller's array is stored as given, and a later put under the same id replaces
            // the entry and its generation.
            Blobs[id] = new StoredBlob { Bytes = bytes, ContentType = ct, Gen = gen };
            return gen;
        }
    }

    /// <summary>Returns null for unknown or empty ids.</summary>
    public static byte[]? TryGetBlob(string id, out string contentType, out int gen)
    {
        // The out values are set before any check, so a miss always reports an empty content type
        // and generation 0.
        contentType = "";
        gen = 0;
        if (!BlobIdRx.IsMatch(id ?? ""))
            return null;
        lock (Sync)
        {
            if (!Blobs.TryGetValue(id, out var b)) return null;
            if (b.Bytes == null || b.Bytes.Length == 0) return null;
            contentType = b.ContentType;
            gen = b.Gen;
            // The stored array itself is returned, so every reader shares the same bytes.
            return b.Bytes;
        }
    }

    /// <summary>
    /// GET streams from MobileFileApi when it can open the id, otherwise from the blob table. PUT
    /// writes to MobileFileApi when it can open the id for writing, with resume through
    /// Content-Range, otherwise buffers the whole body into a blob of at most MaxBytes. Any other
    /// method gets 405.
    /// </summary>
    private static void ServeFile(
        NetworkStream stream,
        string method,
        string action,
        string headerText,
        byte[] headerBuf,
        int headerN)
    {
        // Long transfers: allow a longer idle window.
        try
        {
            // Large transfers get 180 s idle windows in place of the 20 s set in Serve.
            stream.ReadTimeout = 180000;
            stream.WriteTimeout = 180000;
        }
        catch { /* best effort */ }

        // action is "file/{id}" from TryParsePath.
        int slash = action.IndexOf('/');
        // The id is everything after the first slash: "file/notes" gives "notes", "file" gives ""
        // and "file/a/b" gives "a/b"; the last two fail the regex and get 400.
        string id = slash >= 0 ? action[(slash + 1)..] : "";
        if (!BlobIdRx.IsMatch(id))
        {
            Write(stream, 400, "{\"ok\":false,\"error\":\"bad_id\"}");
            return;
        }

        if (string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase))
        {
            // Preferred: MobileFileApi — stream from disk with Range support.
            if (MobileFileApi.TryOpenRead(id, out var readFile, out var readName, out var size))
            {
                using var file = readFile!;
                long from = 0;
                long to = size - 1;
                // When Range is missing or unusable, TryParseByteRange leaves the whole file
                // selected. For "bytes=100-199" on a 1000-byte file this gives from 100, to 199,
                // count 100, status 206 and Content-Range "bytes 100-199/1000".
                TryParseByteRange(ReadHeader(headerText, "Range"), size, out from, out to);
                long count = to - from + 1;
                if (from > 0) file.Seek(from, SeekOrigin.Begin);
                // A range that covers the whole file is answered as 200 without Content-Range. A
                // zero-byte file gives to = -1, count 0 and status 200.
                int status = (from == 0 && to == size - 1) ? 200 : 206;
                WriteFileHead(stream, status, "application/octet-stream", count, readName,
                    status == 206 ? $"bytes {from}-{to}/{size}" : null);
                CopyStream(file, stream, count);
                return;
            }

            // Fallback: in-memory blob.
            byte[]? blob = TryGetBlob(id, out var ct, out _);
            if (blob == null)
            {
                Write(stream, 404, "{\"ok\":false,\"error\":\"empty_file\"}");
                return;
            }
            WriteBytes(stream, 200, ct, blob);
            return;
        }

        if (!string.Equals(method, "PUT", StringComparison.OrdinalIgnoreCase))
        {
            Write(stream, 405, "{\"ok\":false,\"error\":\"method\"}");
            return;
        }

        // PUT needs a Content-Length of at least 1. A missing or unparsable header yields -1, and
        // that and 0 both get 411.
        int len = ReadContentLength(headerText);
        if (len < 1)
        {
            Write(stream, 411, "{\"ok\":false,\"error\":\"length\"}");
            return;
        }

        // Resume: Content-Range: bytes 131072- (append at this offset).
        long appendOff = 0;
        // The resume offset is the number before the dash in Content-Range; without the header it
        // stays 0 and the write starts a fresh file.
        TryParseContentRangeStart(ReadHeader(headerText, "Content-Range"), out appendOff);

        int headerEnd = HeaderEndIndex(headerBuf, headerN);
        // The body starts 4 bytes past the blank line. If the head never completed, bodyStart
        // equals headerN and no body is taken from the buffer. With headerN 600 and the blank line
        // at 350, bodyStart is 354 and 246 body bytes are already buffered.
        int bodyStart = headerEnd >= 0 ? headerEnd + 4 : headerN;
        int bodyInHeader = Math.Max(0, headerN - bodyStart);

        if (MobileFileApi.TryOpenWrite(id, appendOff, out var outFile, out var outName))
        {
            // Preferred: stream straight to disk.
            long totalWritten = 0;
            using (var file = outFile!)
            {
                if (bodyInHeader > 0)
                {
                    // Only len bytes are taken from the buffer, even if more arrived after the
                    // body.
                    int take = Math.Min(bodyInHeader, len);
                    file.Write(headerBuf, bodyStart, take);
                    totalWritten = take;
                }
                var chunk = new byte[256 * 1024];
                long lastReport = 0;
                // Reads continue until exactly len bytes of this request have been written,
                // counting the part that came with the head.
                while (totalWritten < len)
                {
                    int want = (int)Math.Min(chunk.Length, len - totalWritten);
                    int n = stream.Read(chunk, 0, want);
                    // On a short body, what was written is flushed and reported, so the phone can
                    // resume with Content-Range from appendOff + totalWritten.
                    if (n <= 0)
                    {
                        file.Flush();
                        MobileFileApi.NoteProgress(id, appendOff + totalWritten);
                        Write(stream, 400, "{\"ok\":false,\"error\":\"short_body\"}");
                        return;
                    }
                    file.Write(chunk, 0, n);
                    totalWritten += n;
                    // Progress is reported at most once per 256 KiB and never for the final piece;
                    // CompleteRecv reports the end.
                    if (totalWritten < len && totalWritten - lastReport >= 256 * 1024)
                    {
                        MobileFileApi.NoteProgress(id, appendOff + totalWritten);
                        lastReport = totalWritten;
                    }
                }
                file.Flush();
            }
            // Completion is reported only after the file handle has been disposed.
            MobileFileApi.CompleteRecv(id, appendOff + totalWritten);

            // got is the absolute file position after this request and bytes is this request's
            // share. With appendOff 131072 and len 65536 the reply carries got 196608 and bytes
            // 65536.
            Write(stream, 200,
                "{\"ok\":true"
                + ",\"id\":\"" + id + "\""
                + ",\"got\":" + (appendOff + totalWritten) + ",\"bytes\":" + totalWritten + "}");
            return;
        }

        // Fallback: in-memory blob.
        if (len > MaxBytes)
        {
            Write(stream, 413, "{\"ok\":false,\"error\":\"too_big\"}");
            return;
        }
        var body = new byte[len];
        if (bodyInHeader > 0)
            Buffer.BlockCopy(headerBuf, bodyStart, body, 0, Math.Min(bodyInHeader, len));
        int have = Math.Min(bodyInHeader, len);
        while (have < len)
        {
            int n = stream.Read(body, have, len - have);
            if (n <= 0)
            {
                Write(stream, 400, "{\"ok\":false,\"error\":\"short_body\"}");
                return;
            }
            have += n;
        }

        string ctHeader = ReadHeader(headerText, "Content-Type") ?? "application/octet-stream";
        int semi = ctHeader.IndexOf(';');
        // Parameters are dropped: "text/plain; charset=utf-8" is stored as "text/plain".
        if (semi > 0) ctHeader = ctHeader[..semi].Trim();
        // The id already passed the regex and len lies between 1 and MaxBytes, so the generation
        // returned here is at least 1.
        int gen = PutBlob(id, body, ctHeader);
        Write(stream, 200,
            "{\"ok\":true"
            + ",\"id\":\"" + id + "\""
            + ",\"bytes\":" + len + ",\"gen\":" + gen + "}");
    }

    /// <summary>
    /// Writes only the status line and headers. The caller must then send exactly length body
    /// bytes, because the reply declares Content-Length and closes the connection afterwards.
    /// </summary>
    private static void WriteFileHead(
        NetworkStream stream,
        int status,
        string contentType,
        long length,
        string fileName,
        string? contentRange)
    {
        string reason = status == 206 ? "Partial Content" : "OK";
        var sb = new StringBuilder();
        sb.Append("HTTP/1.1 ").Append(status).Append(' ').Append(reason).Append("\r\n");
        sb.Append("Content-Type: ").Append(contentType).Append("\r\n");
        sb.Append("Content-Length: ").Append(length).Append("\r\n");
        if (!string.IsNullOrEmpty(contentRange))
            sb.Append("Content-Range: ").Append(contentRange).Append("\r\n");
        if (!string.IsNullOrEmpty(fileName))
        {
            // Quotes become underscores so the filename cannot end the quoted header value early.
            // The head is ASCII-encoded, so non-ASCII characters in the name become '?'.
            var safe = fileName.Replace("\"", "_");
            sb.Append("Content-Disposition: attachment; filename=\"").Append(safe).Append("\"\r\n");
        }
        sb.Append("Accept-Ranges: bytes\r\n");
        sb.Append("Connection: close\r\n");
        sb.Append("Cache-Control: no-store\r\n\r\n");
        var head = Encoding.ASCII.GetBytes(sb.ToString());
        stream.Write(head, 0, head.Length);
    }

    /// <summary>
    /// Copies up to count bytes in 256 KiB pieces from the current file position. If the file
    /// yields fewer bytes, the loop ends early.
    /// </summary>
    private static void CopyStream(FileStream from, NetworkStream to, long count)
    {
        var buf = new byte[256 * 1024];
        long left = count;
        while (left > 0)
        {
            int want = (int)Math.Min(buf.Length, left);
            int n = from.Read(buf, 0, want);
            if (n <= 0) break;
            to.Write(buf, 0, n);
            left -= n;
        }
        to.Flush();
    }

    /// <summary>
    /// Handles a single "bytes=a-b" range and clamps it to the file. On a 1000-byte file
    /// "bytes=500-" gives 500 to 999, "bytes=0-5000" gives 0 to 999, and "bytes=2000-" gives a
    /// start past the end, so it returns false and leaves the whole file selected.
    /// </summary>
    private static bool TryParseByteRange(string? header, long size, out long from, out long to)
    {
        from = 0;
        to = size - 1;
        // The out values default to the whole file before any check, so callers can ignore the
        // return value.
        if (string.IsNullOrEmpty(header) || size < 1) return false;
        string h = header.Trim();
        if (!h.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase)) return false;
        var spec = h[6..];
        int dash = spec.IndexOf('-');
        if (dash < 0) return false;
        string a = spec[..dash].Trim();
        string b = spec[(dash + 1)..].Trim();
        if (!long.TryParse(a, out var f)) f = 0;
        if (string.IsNullOrEmpty(b) || !long.TryParse(b, out var e)) e = size - 1;
        if (f < 0) f = 0;
        if (e >= size) e = size - 1;
        if (f > e) return false;
        from = f;
        to = e;
        return true;
    }

    /// <summary>
    /// Reads only the start offset. "bytes 131072-2097151/2097152" and "bytes 131072-" both give
    /// 131072. A form with nothing before the dash, or a number that does not parse, leaves 0.
    /// </summary>
    private static void TryParseContentRangeStart(string? header, out long start)
    {
        start = 0;
        if (string.IsNullOrEmpty(header)) return;
        // "bytes 131072-2097151/2097152" or "bytes 131072-"
        string h = header.Trim();
        if (!h.StartsWith("bytes", StringComparison.OrdinalIgnoreCase)) return;
        var rest = h[5..].Trim();
        int dash = rest.IndexOf('-');
        if (dash <= 0) return;
        long.TryParse(rest[..dash].Trim(), out start);
        if (start < 0) start = 0;
    }

    /// <summary>
    /// Returns the index of the first CRLFCRLF in the first n bytes, or -1. The body begins 4 bytes
    /// later.
    /// </summary>
    private static int HeaderEndIndex(byte[] buf, int n)
    {
        for (int i = 0; i + 3 < n; i++)
            if (buf[i] == '\r' && buf[i + 1] == '\n' && buf[i + 2] == '\r' && buf[i + 3] == '\n')
                return i;
        return -1;
    }

    /// <summary>
    /// Phone mic PCM upload (chunked, fixed length or until close).
    /// </summary>
    private static void ServeMic(
        NetworkStream stream,
        TcpClient client,
        string method,
        string headerText,
        byte[] headerBuf,
        int headerN,
        CancellationToken ct)
    {
        // The mic upload needs POST or PUT, the mic setting turned on and the mic pump already
        // live; the last failure gets 409 rather than 403.
        if (!string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(method, "PUT", StringComparison.OrdinalIgnoreCase))
        {
            Write(stream, 405, "{\"ok\":false,\"error\":\"method\"}");
            return;
        }

        if (!MobileFeatSettings.On("mic"))
        {
            Write(stream, 403, "{\"ok\":false,\"error\":\"feat_off\"}");
            return;
        }
        if (!MobileMicPump.IsLive)
        {
            Write(stream, 409, "{\"ok\":false,\"error\":\"mic_off\"}");
            return;
        }

        // Socket tuning for a long-lived upload.
        try
        {
            client.NoDelay = true;
            client.ReceiveBufferSize = 65536;
            // The read waits on the connection itself with no timeout. The loop checks the
            // cancellation token only between reads.
            client.ReceiveTimeout = 0; // we wait on our own ct
            stream.ReadTimeout = System.Threading.Timeout.Infinite;
        }
        catch { /* best effort */ }

        int headerEnd = HeaderEndIndex(headerBuf, headerN);
        int bodyStart = headerEnd >= 0 ? headerEnd + 4 : headerN;
        int bodyInHeader = Math.Max(0, headerN - bodyStart);
        // Wrapping the leftover buffer lets every drain method read body bytes from the head
        // first, then from the socket, as one stream.
        var take = new MicTake(stream, headerBuf, bodyStart, bodyInHeader);

        try
        {
            // Chunked framing wins over Content-Length. Without either, the body is read until the
            // phone closes the connection.
            bool chunked = (ReadHeader(headerText, "Transfer-Encoding") ?? "")
                .Contains("chunked", StringComparison.OrdinalIgnoreCase);
            int len = ReadContentLength(headerText);
            if (chunked)
                DrainChunked(take, ct, MobileMicPump.PushPcm);
            else if (len > 0)
                DrainLength(take, len, ct, MobileMicPump.PushPcm);
            else
                DrainUntilClose(take, ct, MobileMicPump.PushPcm);
        }
        catch (Exception ex)
        {
            // Exceptions are logged only when the gate is not shutting down.
            if (!ct.IsCancellationRequested) CrashProbe.Fail("MobileMediaGate mic", ex);
        }
        // The closing 200 is written after the body ends. If the phone has already closed, the
        // write fails and is ignored.
        try { Write(stream, 200, "{\"ok\":true}"); } catch { /* peer closed */ }
    }

    private static void ServeSpk(
        NetworkStream stream,
        TcpClient client,
        string method,
        string headerText,
        byte[] headerBuf,
        int headerN,
        CancellationToken ct)
    {
        // Same flow as ServeMic, but gated by the share setting and fed to MobilePhoneSpk. The
        // speaker is stopped in the finally block after every upload, whether it ended normally or
        // not.
        if (!string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(method, "PUT", StringComparison.OrdinalIgnoreCase))
        {
            Write(stream, 405, "{\"ok\":false,\"error\":\"method\"}");
            return;
        }
        if (!MobileFeatSettings.On("share"))
        {
            Write(stream, 403, "{\"ok\":false,\"error\":\"feat_off\"}");
            return;
        }
        if (!MobilePhoneSpk.Ensure())
        {
            Write(stream, 409, "{\"ok\":false,\"error\":\"spk_fail\"}");
            return;
        }

        try
        {
            client.NoDelay = true;
            client.ReceiveBufferSize = 65536;
            client.ReceiveTimeout = 0;
            stream.ReadTimeout = System.Threading.Timeout.Infinite;
        }
        catch { /* best effort */ }

        int headerEnd = HeaderEndIndex(headerBuf, headerN);
        int bodyStart = headerEnd >= 0 ? headerEnd + 4 : headerN;
        int bodyInHeader = Math.Max(0, headerN - bodyStart);
        var take = new MicTake(stream, headerBuf, bodyStart, bodyInHeader);

        try
        {
            bool chunked = (ReadHeader(headerText, "Transfer-Encoding") ?? "")
                .Contains("chunked", StringComparison.OrdinalIgnoreCase);
            int len = ReadContentLength(headerText);
            if (chunked) DrainChunked(take, ct, MobilePhoneSpk.PushPcm);
            else if (len > 0) DrainLength(take, len, ct, MobilePhoneSpk.PushPcm);
            else DrainUntilClose(take, ct, MobilePhoneSpk.PushPcm);
        }
        catch (Exception ex)
        {
            if (!ct.IsCancellationRequested) CrashProbe.Fail("MobileMediaGate spk", ex);
        }
        finally { try { MobilePhoneSpk.Stop(); } catch { } }
        try { Write(stream, 200, "{\"ok\":true}"); } catch { /* peer closed */ }
    }

    private static void ServeCamOrient(
        NetworkStream stream,
        string method,
        string headerText,
        byte[] headerBuf,
        int headerN)
    {
        // Takes rotation from the X-Sw-Rotate header and mirror from X-Sw-Mirror. If the rotate
        // header is missing or not numeric, both values come from the request body instead.
        if (!string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(method, "PUT", StringComparison.OrdinalIgnoreCase))
        {
            Write(stream, 405, "{\"ok\":false,\"error\":\"method\"}");
            return;
        }
        // Allowed when either the cam or the share setting is on.
        if (!MobileFeatSettings.On("cam") && !MobileFeatSettings.On("share"))
        {
            Write(stream, 403, "{\"ok\":false,\"error\":\"feat_off\"}");
            return;
        }

        int rot = 0;
        bool mirror = false;
        var rotHdr = ReadHeader(headerText, "X-Sw-Rotate");
        // A failed TryParse leaves rot at 0, and the body branch then overwrites it.
        if (string.IsNullOrEmpty(rotHdr) || !int.TryParse(rotHdr.Trim(), out rot))
        {
            int he = HeaderEndIndex(headerBuf, headerN);
            int bodyStart = he >= 0 ? he + 4 : headerN;
            int bodyN = Math.Max(0, headerN - bodyStart);
            // Only body bytes that arrived together with the head are examined; nothing more is
            // read from the socket. A body of {"rot":90,"mirror":1} gives rot 90 and mirror true.
            string body = bodyN > 0 ? Encoding.ASCII.GetString(headerBuf, bodyStart, bodyN) : "";
            rot = ParseJsonInt(body, "rot", 0);
            mirror = ParseJsonInt(body, "mirror", 0) != 0;
        }
        else
        {
            mirror = ParseFlag(ReadHeader(headerText, "X-Sw-Mirror"));
        }
        MobileCamPump.SetStreamRotate(rot, mirror);
        MobileLiveLog.NoteInfo("cam rot", rot + (mirror ? " m" : ""));
        Write(stream, 200, "{\"ok\":true,\"rot\":" + rot + ",\"mirror\":" + (mirror ? "1" : "0") + "}");
    }

    /// <summary>cam, cam/stream and phone/stream: chunked H.264 AVC upload.</summary>
    private static void ServeCam(
        NetworkStream stream,
        TcpClient client,
        string method,
        string action,
        string headerText,
        byte[] headerBuf,
        int headerN,
        CancellationToken ct)
    {
        // Accepts POST or PUT when the cam or share setting is on, starts the matching feed if it
        // is not live, applies the rotation headers, then hands the body to chunk parsing.
        if (!string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(method, "PUT", StringComparison.OrdinalIgnoreCase))
        {
            Write(stream, 405, "{\"ok\":false,\"error\":\"method\"}");
            return;
        }
        if (!MobileFeatSettings.On("cam") && !MobileFeatSettings.On("share"))
        {
            Write(stream, 403, "{\"ok\":false,\"error\":\"feat_off\"}");
            return;
        }

        // Among the dispatched actions, only "phone/stream" contains "phone"; "cam" and
        // "cam/stream" go to the camera feed.
        bool phone = action.IndexOf("phone", StringComparison.OrdinalIgnoreCase) >= 0;
        if (phone)
        {
            if (!MobileCamPump.IsPhoneLive)
            {
                // The argument is true only when the cam setting is on and
                // MobilePhoneView.WantVcam is set.
                string? err = MobileCamPump.StartPhone(MobileFeatSettings.On("cam") && MobilePhoneView.WantVcam);
                if (err != null)
                {
                    // A non-null string from the start call is passed to the phone as the error
                    // code with a 409.
                    Write(stream, 409, "{\"ok\":false,\"error\":\"" + err + "\"}");
                    return;
                }
            }
        }
        else
        {
            // Start the camera feed if it is not live yet.
            if (!MobileCamPump.IsCamLive)
            {
                string? err = MobileCamPump.StartCam();
                if (err != null)
                {
                    Write(stream, 409, "{\"ok\":false,\"error\":\"" + err + "\"}");
                    return;
                }
            }
        }

        // The counter rises only after the feed is confirmed live. The matching decrement is in
        // the finally block, so early returns inside the try, such as the 415 reply, still undo
        // it.
        Interlocked.Increment(ref _camFeeds);
        try
        {
            client.NoDelay = true;
            client.ReceiveBufferSize = 256 * 1024;
            client.ReceiveTimeout = 0;
            stream.ReadTimeout = System.Threading.Timeout.Infinite;
        }
        catch { /* best effort */ }

        int headerEnd = HeaderEndIndex(headerBuf, headerN);
        int bodyStart = headerEnd >= 0 ? headerEnd + 4 : headerN;
        int bodyInHeader = Math.Max(0, headerN - bodyStart);
        var take = new MicTake(stream, headerBuf, bodyStart, bodyInHeader);

        // Rotation / mirror hints from the X-Sw-Rotate and X-Sw-Mirror headers.
        int streamRot = 0;
        string? rotHdr = ReadHeader(headerText, "X-Sw-Rotate");
        // A missing or non-numeric rotate header leaves 0.
        if (!string.IsNullOrEmpty(rotHdr)) int.TryParse(rotHdr, out streamRot);
        bool mirrorHdr = ParseFlag(ReadHeader(headerText, "X-Sw-Mirror"));
        MobileCamPump.SetStreamRotate(streamRot, mirrorHdr, phone);

        try
        {
            bool chunked = (ReadHeader(headerText, "Transfer-Encoding") ?? "")
                .Contains("chunked", StringComparison.OrdinalIgnoreCase);
            string stype = ReadHeader(headerText, "Content-Type") ?? "";
            // Counts as AVC when the content type says video/avc or the action contains "stream",
            // so cam/stream and phone/stream always take the drain branch. Only a plain "cam"
            // upload that is neither chunked nor video/avc gets 415.
            bool avc = stype.Contains("video/avc", StringComparison.OrdinalIgnoreCase)
                       || action.Contains("stream", StringComparison.OrdinalIgnoreCase);
            MobileLiveLog.NoteInfo(
                phone ? "phone stream" : "cam stream",
                (avc ? "avc " : "raw ") + streamRot + (mirrorHdr ? " m" : ""));
            if (chunked || avc)
                DrainCamChunked(take, ct, phone);
            else
            {
                Write(stream, 415, "{\"ok\":false,\"error\":\"avc_stream\"}");
                return;
            }
        }
        catch (Exception ex)
        {
            if (!ct.IsCancellationRequested) CrashProbe.Fail("MobileMediaGate cam", ex);
        }
        finally
        {
            Interlocked.Decrement(ref _camFeeds);
        }

        // Not reached after the 415 reply, which returns from inside the try.
        try { Write(stream, 200, "{\"ok\":true}"); } catch { /* peer closed */ }
    }

    /// <summary>
    /// Chunk sizes above 8 MiB end a camera upload rather than allocating a buffer that large.
    /// </summary>
    private const int ChunkMax = 8 * 1024 * 1024;

    /// <summary>Chunked framing; each chunk of 4+ bytes is pushed to the camera pump.</summary>
    private static void DrainCamChunked(MicTake take, CancellationToken ct, bool phone)
    {
        var sb = new StringBuilder(32);
        while (!ct.IsCancellationRequested)
        {
            if (!take.ReadLine(sb)) return;
            string hex = sb.ToString().Trim();
            int semi = hex.IndexOf(';');
            if (semi >= 0) hex = hex[..semi].Trim();
            if (!int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out int chunkLen) || chunkLen < 0)
                return;
            if (chunkLen == 0) return;
            if (chunkLen > ChunkMax) return;
            var chunk = new byte[chunkLen];
            int have = 0;
            while (have < chunkLen && !ct.IsCancellationRequested)
            {
                int n = take.Read(chunk, have, chunkLen - have);
                if (n <= 0) return;
                have += n;
            }
            if (have != chunkLen) return;
            // Chunks shorter than 4 bytes are read and discarded without reaching the pump.
            if (have >= 4)
            {
                if (phone) MobileCamPump.PushPhoneAvc(chunk);
                else MobileCamPump.PushAvc(chunk);
            }
            // ReadLine consumes the CRLF after the chunk data; any text it finds there is ignored.
            if (!take.ReadLine(sb)) return; // CRLF after chunk
        }
    }

    /// <summary>
    /// Parses chunk size lines like DrainCamChunked, but passes data to push in pieces of up to
    /// 8192 bytes, so one chunk can arrive as several push calls. Because the buffer is fixed, no
    /// size cap is needed. Trailers after the zero-size chunk are not read.
    /// </summary>
    private static void DrainChunked(MicTake take, CancellationToken ct, Action<byte[], int, int> push)
    {
        var sb = new StringBuilder(16);
        var chunk = new byte[HeaderLimit];
        while (!ct.IsCancellationRequested)
        {
            if (!take.ReadLine(sb)) return;
            string hex = sb.ToString().Trim();
            int semi = hex.IndexOf(';');
            if (semi >= 0) hex = hex[..semi].Trim();
            if (!int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out int chunkLen) || chunkLen < 0)
                return;
            if (chunkLen == 0) return;
            int left = chunkLen;
            while (left > 0 && !ct.IsCancellationRequested)
            {
                int n = take.Read(chunk, 0, Math.Min(chunk.Length, left));
                if (n <= 0) return;
                push(chunk, 0, n);
                left -= n;
            }
            if (!take.ReadLine(sb)) return; // CRLF after chunk
        }
    }

    /// <summary>
    /// Pushes exactly len bytes, unless the stream ends or cancellation comes first.
    /// </summary>
    private static void DrainLength(MicTake take, int len, CancellationToken ct, Action<byte[], int, int> push)
    {
        var chunk = new byte[HeaderLimit];
        int left = len;
        while (left > 0 && !ct.IsCancellationRequested)
        {
            int n = take.Read(chunk, 0, Math.Min(chunk.Length, left));
            if (n <= 0) return;
            push(chunk, 0, n);
            left -= n;
        }
    }

    /// <summary>
    /// Pushes 8192-byte pieces until the peer closes. Because MicTake.Read fills its whole request,
    /// a piece is delivered only once full, except the last one.
    /// </summary>
    private static void DrainUntilClose(MicTake take, CancellationToken ct, Action<byte[], int, int> push)
    {
        var chunk = new byte[HeaderLimit];
        while (!ct.IsCancellationRequested)
        {
            int n = take.Read(chunk, 0, chunk.Length);
            if (n <= 0) return;
            push(chunk, 0, n);
        }
    }

    /// <summary>One logical byte stream: header-leftover bytes first, then the wire stream.</summary>
    private sealed class MicTake
    {
        private readonly NetworkStream _stream;
        /// <summary>
        /// _extra is the head buffer itself; positions _off up to _len hold body bytes not consumed
        /// yet.
        /// </summary>
        private readonly byte[] _extra;
        private int _off;
        private int _len;
        private readonly byte[] _one = new byte[1];

        public MicTake(NetworkStream stream, byte[] extra, int off, int len)
        {
            _stream = stream;
            _extra = extra;
            _off = off;
            // _len is stored as an end index, not a count: off 354 and len 246 give 600. Max keeps
            // it from going negative.
            _len = Math.Max(0, off + len);
        }

        /// <summary>
        /// Fills n bytes, first from the leftover head bytes and then from the socket, looping
        /// until done. It returns fewer than n only when the socket reports end of stream.
        /// </summary>
        public int Read(byte[] dest, int destOff, int n)
        {
            int done = 0;
            while (_off < _len && done < n)
            {
                dest[destOff + done] = _extra[_off];
                _off++;
                done++;
            }
            while (done < n)
            {
                int r = _stream.Read(dest, destOff + done, n - done);
                if (r <= 0) return done;
                done += r;
            }
            return done;
        }

        /// <summary>
        /// Reads one byte at a time, drops CR and returns true at LF, so "1f40\r\n" leaves "1f40"
        /// in sb. It returns false at end of stream or after 80 bytes with no LF, which ends the
        /// calling drain.
        /// </summary>
        public bool ReadLine(StringBuilder sb)
        {
            sb.Clear();
            int guard = 0;
            while (guard++ < 80)
            {
                if (Read(_one, 0, 1) <= 0) return false;
                char c = (char)_one[0];
                if (c == '\n') return true;
                if (c != '\r') sb.Append(c);
            }
            return false;
        }
    }

    private static int ReadContentLength(string headers)
    {
        string? v = ReadHeader(headers, "Content-Length");
        // Missing values, values that do not parse and values larger than int.MaxValue all give
        // -1.
        return v != null && int.TryParse(v, out int n) ? n : -1;
    }

    /// <summary>
    /// Looks only at the text before the blank line and returns the trimmed value of the first line
    /// whose name matches, ignoring case. The colon is part of the prefix, so asking for
    /// "Content-Length" cannot match "Content-Length-Foo". Returns null when there is no match.
    /// </summary>
    private static string? ReadHeader(string headers, string name)
    {
        int end = headers.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        string h = end >= 0 ? headers[..end] : headers;
        string prefix = name + ":";
        foreach (var line in h.Split(new[] { "\r\n" }, StringSplitOptions.None))
        {
            if (line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return line[prefix.Length..].Trim();
        }
        return null;
    }

    private static bool ParseFlag(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return false;
        raw = raw.Trim();
        // "1", "true" and any non-zero integer count as set: "2" gives true, while "yes" and "0"
        // give false.
        if (raw == "1" || raw.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
        if (int.TryParse(raw, out int n)) return n != 0;
        return false;
    }

    /// <summary>
    /// Not a JSON parser. It finds the first quoted key anywhere in the text, ignoring case, then
    /// the first colon after it, skips spaces and tabs and reads an optional minus and digits.
    /// {"rot": 270} gives 270, while {"rot":"90"} gives the fallback because a quote follows the
    /// colon. Overflowing numbers also give the fallback.
    /// </summary>
    private static int ParseJsonInt(string body, string key, int fallback)
    {
        if (string.IsNullOrEmpty(body) || string.IsNullOrEmpty(key)) return fallback;
        int k = body.IndexOf("\"" + key + "\"", StringComparison.OrdinalIgnoreCase);
        if (k < 0) return fallback;
        int colon = body.IndexOf(':', k);
        if (colon < 0) return fallback;
        int p = colon + 1;
        while (p < body.Length && (body[p] == ' ' || body[p] == '\t')) p++;
        int start = p;
        if (p < body.Length && body[p] == '-') p++;
        while (p < body.Length && char.IsDigit(body[p])) p++;
        if (p > start && int.TryParse(body.AsSpan(start, p - start), out int v)) return v;
        return fallback;
    }

    private static bool TryParsePath(string path, out string token, out string action)
    {
        token = "";
        action = "";
        if (string.IsNullOrEmpty(path)) return false;
        int q = path.IndexOf('?');
        // The query string is dropped before matching.
        if (q >= 0) path = path[..q];
        const string pfx = "/m/";
        // The "/m/" prefix is case-sensitive.
        if (!path.StartsWith(pfx, StringComparison.Ordinal)) return false;
        string rest = path[pfx.Length..];
        int slash = rest.IndexOf('/');
        if (slash < 0)
        {
            token = rest;
            action = "ping";
            // "/m/{token}" with no trailing slash is treated as a ping. The 16-character minimum
            // is only a shape check; TokenMatches does the real comparison.
            return token.Length >= 16;
        }
        token = rest[..slash];
        // The action is trimmed of slashes and lowercased: "/m/{token}/Cam/Stream/" yields
        // "cam/stream". The token keeps its case, which FromHexString accepts either way.
        action = rest[(slash + 1)..].Trim('/').ToLowerInvariant();
        return token.Length >= 16;
    }

    /// <summary>
    /// Copies the token bytes under the lock and compares outside it. Hex that will not decode (odd
    /// length, non-hex characters) or decodes to the wrong length fails. The last step uses
    /// FixedTimeEquals, whose time does not depend on where the bytes differ. An issued token is 48
    /// hex characters, which decode to 24 bytes.
    /// </summary>
    private static bool TokenMatches(string hex)
    {
        byte[] want;
        lock (Sync)
        {
            if (_tokenBytes.Length == 0 || string.IsNullOrEmpty(hex)) return false;
            if (IsExpiredLocked()) return false;
            want = _tokenBytes;
        }
        byte[] got;
        try
        {
            got = Convert.FromHexString(hex);
        }
        catch
        {
            return false;
        }
        if (got.Length != want.Length) return false;
        return CryptographicOperations.FixedTimeEquals(got, want);
    }

    /// <summary>Raw token check for UDP packets. Fixed-time, no hex allocation.</summary>
    internal static bool TokenBytesEqual(byte[]? pkt, int n)
    {
        byte[] want;
        lock (Sync)
        {
            // n must equal the token length (24), and pkt must hold at least n bytes.
            if (_tokenBytes.Length == 0 || IsExpiredLocked() || pkt == null || n > pkt.Length)
                return false;
            if (_tokenBytes.Length != n) return false;
            want = _tokenBytes;
        }
        // The first n bytes of the packet are copied into an array of exactly the token's length
        // for the fixed-time comparison.
        var got = new byte[n];
        Buffer.BlockCopy(pkt, 0, got, 0, n);
        return CryptographicOperations.FixedTimeEquals(got, want);
    }

    /// <summary>
    /// Receives datagrams until Stop cancels or closes the socket, and passes each buffer unchanged
    /// to MobileUdpAvc.Take. This loop does no checks of its own, and an exception from Take drops
    /// only that datagram.
    /// </summary>
    private static async Task UdpLoop(UdpClient udp, CancellationToken ct)
    {
        MobileLiveLog.NoteInfo("media udp", ":" + _port);
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try
            {
                r = await udp.ReceiveAsync().ConfigureAwait(false);
            }
            catch (ObjectDisposedException) { break; }
            catch (SocketException)
            {
                if (ct.IsCancellationRequested) break;
                continue;
            }
            catch (Exception)
            {
                if (ct.IsCancellationRequested) break;
                continue;
            }
            try
            {
                MobileUdpAvc.Take(r.Buffer);
            }
            catch { /* corrupt datagram */ }
        }
    }

    /// <summary>
    /// Same scan as HeaderEndIndex, reduced to a yes or no. Serve calls it after every read, and
    /// each call rescans from the start of the buffer.
    /// </summary>
    private static bool HeaderComplete(byte[] buf, int n)
    {
        for (int i = 0; i + 3 < n; i++)
        {
            if (buf[i] == '\r' && buf[i + 1] == '\n' && buf[i + 2] == '\r' && buf[i + 3] == '\n')
                return true;
        }
        return false;
    }

    /// <summary>Desktop audio as 16-bit stereo 48 kHz PCM over a chunked body.</summary>
    private static void ServeViewPcm(NetworkStream stream, TcpClient client, string method, CancellationToken ct)
    {
        // Serves GET only, when the view setting is on and desktop audio is live, and then streams
        // until it is cancelled, audio stops or WaitPcm returns null.
        if (!string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase))
        {
            Write(stream, 405, "{\"ok\":false,\"error\":\"method\"}");
            return;
        }
        if (!MobileFeatSettings.On("view"))
        {
            Write(stream, 403, "{\"ok\":false,\"error\":\"feat_off\"}");
            return;
        }
        if (!MobileDeskAudio.IsLive)
        {
            Write(stream, 409, "{\"ok\":false,\"error\":\"not_live\"}");
            return;
        }
        try
        {
            client.NoDelay = true;
            client.SendBufferSize = 65536;
        }
        catch { /* best effort */ }

        // The head is built here because Write and WriteBytes always send Content-Length, which a
        // chunked stream of unknown length cannot have.
        var head = new StringBuilder();
        head.Append("HTTP/1.1 200 OK\r\n");
        // At 48 kHz stereo 16-bit, one sample frame is 4 bytes and a second of audio is 192,000
        // bytes.
        head.Append("Content-Type: audio/l16;rate=48000;channels=2\r\n");
        head.Append("Transfer-Encoding: chunked\r\n");
        head.Append("Cache-Control: no-store\r\n");
        head.Append("Connection: close\r\n\r\n");
        byte[] headBytes = Encoding.ASCII.GetBytes(head.ToString());
        try
        {
            stream.Write(headBytes, 0, headBytes.Length);
            stream.Flush();
        }
        catch { return; }

        MobileLiveLog.NoteInfo("desk.view", "pcm get");
        try
        {
            while (!ct.IsCancellationRequested && MobileDeskAudio.IsLive)
            {
                byte[]? pcm = MobileDeskAudio.WaitPcm(400);
                if (pcm == null) break;
                // Empty buffers are skipped, since WriteChunk would drop them anyway.
                if (pcm.Length == 0) continue;
                WriteChunk(stream, pcm);
            }
            try
            {
                // The zero-size chunk tells the phone that the stream ended normally.
                byte[] end = Encoding.ASCII.GetBytes("0\r\n\r\n");
                stream.Write(end, 0, end.Length);
                stream.Flush();
            }
            catch { /* client dropped */ }
        }
        catch (Exception ex)
        {
            if (!ct.IsCancellationRequested) CrashProbe.Fail("MobileMediaGate view pcm", ex);
        }
    }

    /// <summary>Desktop H.264 stream over a chunked body.</summary>
    private static void ServeView(NetworkStream stream, TcpClient client, string method, CancellationToken ct)
    {
        // Serves GET only, when the view setting is on and the desktop view is live. It sends the
        // stored SPS first, then one chunk per access unit until it is cancelled, the view stops
        // or WaitAu returns null.
        if (!string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase))
        {
            Write(stream, 405, "{\"ok\":false,\"error\":\"method\"}");
            return;
        }
        if (!MobileFeatSettings.On("view"))
        {
            Write(stream, 403, "{\"ok\":false,\"error\":\"feat_off\"}");
            return;
        }
        if (!MobileDeskView.IsLive)
        {
            Write(stream, 409, "{\"ok\":false,\"error\":\"not_live\"}");
            return;
        }

        try
        {
            client.NoDelay = true;
            client.SendBufferSize = 256 * 1024;
        }
        catch { /* best effort */ }

        var head = new StringBuilder();
        head.Append("HTTP/1.1 200 OK\r\n");
        head.Append("Content-Type: video/avc\r\n");
        head.Append("Transfer-Encoding: chunked\r\n");
        head.Append("Cache-Control: no-store\r\n");
        head.Append("Connection: close\r\n\r\n");
        byte[] headBytes = Encoding.ASCII.GetBytes(head.ToString());
        try
        {
            stream.Write(headBytes, 0, headBytes.Length);
            stream.Flush();
        }
        catch { return; }

        // NoteFeed(true) is called only after the head was sent; the finally block pairs it with
        // NoteFeed(false) on every later exit.
        MobileDeskView.NoteFeed(true);
        // A keyframe is requested before the loop, and the SPS, when available, is sent as the
        // first chunk. A new viewer then gets the H.264 parameter set before any frame data.
        MobileDeskView.RequestIdr();
        MobileLiveLog.NoteInfo("desk.view", "http get");
        byte[]? sps = MobileDeskView.TrySps();
        try
        {
            if (sps != null && sps.Length > 0)
                WriteChunk(stream, sps);

            while (!ct.IsCancellationRequested && MobileDeskView.IsLive)
            {
                byte[]? au = MobileDeskView.WaitAu(1500);
                if (au == null) break; // engine ended or idle timeout
                if (au.Length == 0) continue;
                WriteChunk(stream, au);
            }

            try
            {
                byte[] end = Encoding.ASCII.GetBytes("0\r\n\r\n");
                stream.Write(end, 0, end.Length);
                stream.Flush();
            }
            catch { /* client dropped */ }
        }
        catch (Exception ex)
        {
            if (!ct.IsCancellationRequested) CrashProbe.Fail("MobileMediaGate view", ex);
        }
        finally
        {
            // Runs on every exit after the head was written. Pointer state is reset only if the
            // view itself has stopped, not when just this one viewer disconnects.
            MobileDeskView.NoteFeed(false);
            // Reset pointer state once the view is no longer live.
            if (!MobileDeskView.IsLive) MobileDeskPtr.Reset();
        }
    }

    /// <summary>
    /// Frames data in HTTP chunked format with a lowercase hex size line: 300 bytes become
    /// "12c\r\n", the data, then "\r\n". Empty input is skipped, because a zero-size chunk would
    /// end the body.
    /// </summary>
    private static void WriteChunk(NetworkStream stream, byte[] data)
    {
        if (data == null || data.Length == 0) return;
        byte[] lenLine = Encoding.ASCII.GetBytes(data.Length.ToString("x") + "\r\n");
        stream.Write(lenLine, 0, lenLine.Length);
        stream.Write(data, 0, data.Length);
        stream.Write(new[] { (byte)'\r', (byte)'\n' }, 0, 2);
        stream.Flush();
    }

    private static void Write(NetworkStream stream, int status, string json)
    {
        // Status codes not listed here, such as 415, are sent with the reason phrase "Error".
        string reason = status switch
        {
            200 => "OK",
            400 => "Bad Request",
            401 => "Unauthorized",
            403 => "Forbidden",
            404 => "Not Found",
            405 => "Method Not Allowed",
            409 => "Conflict",
            411 => "Length Required",
            413 => "Payload Too Large",
            _ => "Error",
        };
        // The body is UTF-8 and Content-Length counts its bytes, not its characters.
        byte[] body = Encoding.UTF8.GetBytes(json);
        var sb = new StringBuilder();
        sb.Append("HTTP/1.1 ").Append(status).Append(' ').Append(reason).Append("\r\n");
        sb.Append("Content-Type: application/json; charset=utf-8\r\n");
        sb.Append("Content-Length: ").Append(body.Length).Append("\r\n");
        sb.Append("Connection: close\r\n");
        sb.Append("Cache-Control: no-store\r\n\r\n");
        byte[] head = Encoding.ASCII.GetBytes(sb.ToString());
        stream.Write(head, 0, head.Length);
        stream.Write(body, 0, body.Length);
        stream.Flush();
    }

    private static void WriteBytes(NetworkStream stream, int status, string contentType, byte[] body)
    {
        // Only 200 gets "OK"; every other status is sent as "Error".
        string reason = status == 200 ? "OK" : "Error";
        var sb = new StringBuilder();
        sb.Append("HTTP/1.1 ").Append(status).Append(' ').Append(reason).Append("\r\n");
        sb.Append("Content-Type: ").Append(contentType).Append("\r\n");
        sb.Append("Content-Length: ").Append(body.Length).Append("\r\n");
        sb.Append("Connection: close\r\n");
        sb.Append("Cache-Control: no-store\r\n\r\n");
        byte[] head = Encoding.ASCII.GetBytes(sb.ToString());
        stream.Write(head, 0, head.Length);
        stream.Write(body, 0, body.Length);
        stream.Flush();
    }
}
