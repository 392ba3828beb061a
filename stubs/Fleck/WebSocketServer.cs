// Stands in for Fleck (a WebSocket server library, not served by NuGet here): WebSocketServer,
// IWebSocketConnection and its connection info, with the members the app calls. The work is
// done by System.Net.WebSockets: a TcpListener accepts the client, the HTTP upgrade handshake
// (RFC 6455) is answered here, and WebSocket.CreateFromStream carries the frames. Plain ws://
// only (no TLS).
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;

namespace Fleck;

public class WebSocketServer : IDisposable
{
    private readonly IPAddress _address;
    private TcpListener? _listener;
    private Action<IWebSocketConnection>? _config;

    /// <param name="location">ws://host:port, e.g. ws://0.0.0.0:55691; port 0 takes a free port.</param>
    public WebSocketServer(string location)
    {
        var uri = new Uri(location);
        if (uri.Scheme != "ws")
            throw new NotSupportedException("Only ws:// locations are served: " + location);
        Location = location;
        Port = uri.Port;
        _address = ParseAddress(uri.Host);
    }

    public string Location { get; }

    /// <summary>The listening port; after Start, the port actually bound.</summary>
    public int Port { get; private set; }

    /// <summary>Starts listening; config is called for every new connection to set its handlers.</summary>
    public void Start(Action<IWebSocketConnection> config)
    {
        _config = config;
        _listener = new TcpListener(_address, Port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoopAsync(_listener);
    }

    public void Dispose()
    {
        _listener?.Stop();
        _listener = null;
    }

    private async Task AcceptLoopAsync(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { if (_listener != listener) return; continue; }
            _ = new WebSocketConnection(client).RunAsync(_config!);
        }
    }

    private static IPAddress ParseAddress(string host)
    {
        if (host == "localhost") return IPAddress.Loopback;
        return IPAddress.Parse(host.Trim('[', ']'));
    }
}

public interface IWebSocketConnectionInfo
{
    Guid Id { get; }
    string ClientIpAddress { get; }
    int ClientPort { get; }
    string Path { get; }
    string Host { get; }
    string Origin { get; }
    IDictionary<string, string> Headers { get; }
}

public interface IWebSocketConnection
{
    Action OnOpen { get; set; }
    Action OnClose { get; set; }
    Action<string> OnMessage { get; set; }
    Action<byte[]> OnBinary { get; set; }
    Action<Exception> OnError { get; set; }
    IWebSocketConnectionInfo ConnectionInfo { get; }
    bool IsAvailable { get; }
    Task Send(string message);
    Task Send(byte[] message);
    void Close();
}

internal sealed class WebSocketConnectionInfo : IWebSocketConnectionInfo
{
    public Guid Id { get; } = Guid.NewGuid();
    public string ClientIpAddress { get; init; } = "";
    public int ClientPort { get; init; }
    public string Path { get; set; } = "";
    public string Host => Headers.TryGetValue("Host", out var v) ? v : "";
    public string Origin => Headers.TryGetValue("Origin", out var v) ? v : "";
    public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}

internal sealed class WebSocketConnection : IWebSocketConnection
{
    private const string HandshakeGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
    private readonly TcpClient _client;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private WebSocket? _socket;
    private int _closed;

    public WebSocketConnection(TcpClient client) => _client = client;

    public Action OnOpen { get; set; } = () => { };
    public Action OnClose { get; set; } = () => { };
    public Action<string> OnMessage { get; set; } = _ => { };
    public Action<byte[]> OnBinary { get; set; } = _ => { };
    public Action<Exception> OnError { get; set; } = _ => { };
    public IWebSocketConnectionInfo ConnectionInfo { get; private set; } = new WebSocketConnectionInfo();
    public bool IsAvailable => _closed == 0 && _socket?.State == WebSocketState.Open;

    public Task Send(string message) => SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text);

    public Task Send(byte[] message) => SendAsync(message, WebSocketMessageType.Binary);

    public void Close() => _ = CloseAsync();

    public async Task RunAsync(Action<IWebSocketConnection> config)
    {
        try
        {
            NetworkStream stream = _client.GetStream();
            var remote = (IPEndPoint)_client.Client.RemoteEndPoint!;
            var info = new WebSocketConnectionInfo
            {
                ClientIpAddress = remote.Address.IsIPv4MappedToIPv6 ? remote.Address.MapToIPv4().ToString() : remote.Address.ToString(),
                ClientPort = remote.Port
            };
            info.Path = await ReadHandshakeAsync(stream, info.Headers).ConfigureAwait(false) ?? "";
            ConnectionInfo = info;

            if (!info.Headers.TryGetValue("Sec-WebSocket-Key", out var key) ||
                !info.Headers.TryGetValue("Upgrade", out var upgrade) ||
                !upgrade.Equals("websocket", StringComparison.OrdinalIgnoreCase))
            {
                await WriteAsciiAsync(stream, "HTTP/1.1 400 Bad Request\r\nConnection: close\r\nContent-Length: 0\r\n\r\n").ConfigureAwait(false);
                _client.Dispose();
                return;
            }

            string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key.Trim() + HandshakeGuid)));
            await WriteAsciiAsync(stream, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                                          "Sec-WebSocket-Accept: " + accept + "\r\n\r\n").ConfigureAwait(false);

            config(this);
            _socket = WebSocket.CreateFromStream(stream, isServer: true, subProtocol: null, keepAliveInterval: TimeSpan.FromSeconds(30));
            OnOpen();
            await ReceiveLoopAsync(_socket).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            if (_socket != null) OnError(ex);
        }
        finally
        {
            bool opened = _socket != null;
            if (Interlocked.Exchange(ref _closed, 1) == 0 && opened) OnClose();
            _socket?.Dispose();
            _client.Dispose();
        }
    }

    private async Task ReceiveLoopAsync(WebSocket socket)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            WebSocketReceiveResult result = await socket.ReceiveAsync(buffer, CancellationToken.None).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                if (socket.State == WebSocketState.CloseReceived)
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false);
                return;
            }
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            byte[] data = message.ToArray();
            message.SetLength(0);
            if (result.MessageType == WebSocketMessageType.Text)
                OnMessage(Encoding.UTF8.GetString(data));
            else
                OnBinary(data);
        }
    }

    private async Task SendAsync(byte[] data, WebSocketMessageType type)
    {
        if (!IsAvailable) return;
        await _sendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await _socket!.SendAsync(data, type, true, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            OnError(ex);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task CloseAsync()
    {
        WebSocket? socket = _socket;
        if (socket == null || socket.State != WebSocketState.Open) return;
        await _sendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            OnError(ex);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>Reads the HTTP upgrade request up to its blank line into headers; returns the request path.</summary>
    private static async Task<string?> ReadHandshakeAsync(NetworkStream stream, IDictionary<string, string> headers)
    {
        var head = new List<byte>(1024);
        var one = new byte[1];
        while (head.Count < 16 * 1024)
        {
            if (await stream.ReadAsync(one).ConfigureAwait(false) == 0) return null;
            head.Add(one[0]);
            int n = head.Count;
            if (n >= 4 && head[n - 4] == '\r' && head[n - 3] == '\n' && head[n - 2] == '\r' && head[n - 1] == '\n') break;
        }
        string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0) return null;
        string[] request = lines[0].Split(' ');
        if (request.Length < 3 || request[0] != "GET") return null;
        foreach (string line in lines.Skip(1))
        {
            int colon = line.IndexOf(':');
            if (colon > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }
        return request[1];
    }

    private static Task WriteAsciiAsync(NetworkStream stream, string text) =>
        stream.WriteAsync(Encoding.ASCII.GetBytes(text)).AsTask();
}
