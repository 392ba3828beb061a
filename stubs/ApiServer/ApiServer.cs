// Stands in for the product's API server (its hosts in the code are placeholders or hidden):
// an HTTP server on 127.0.0.1 that answers the form POSTs the app sends, by their "action"
// field, from its own in-memory state (ApiState). Fields sent in the app's V2 transport (names
// and values encrypted by ApiCryptoV2) are decrypted with the app's own code and the reply is
// encrypted the same way; plain fields get a plain reply. Licence checks always refuse, and the
// only accounts are the ones a test adds, never paid. The app's ApiAddress setting points its
// API addresses here.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;
using lanneren.Engine.ApiCrypto;

namespace ApiServer;

public sealed partial class ApiServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, Func<ApiRequest, string>> _actions = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    /// <param name="port">0 takes a free port.</param>
    public ApiServer(int port = 0)
    {
        if (port == 0) port = FreePort();
        BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseAddress.ToString());
        AddAccountActions();
        AddFriendsActions();
        AddFriendsExtrasActions();
        AddBenchActions();
        AddBiosActions();
        AddRequestsActions();
        AddBoardActions();
        AddGamesActions();
        AddSupportActions();
        AddCatalogueActions();
    }

    /// <summary>The address to put in the app's ApiAddress setting.</summary>
    public Uri BaseAddress { get; }

    public ApiState State { get; } = new();

    public void Start()
    {
        _listener.Start();
        _ = AcceptLoopAsync();
    }

    public void Dispose() => _listener.Close();

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception) when (!_listener.IsListening) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        int status = 200;
        string reply;
        bool encrypted = false;
        try
        {
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            var fields = new Dictionary<string, string>(StringComparer.Ordinal);
            var form = HttpUtility.ParseQueryString(body);
            foreach (string? name in form.AllKeys)
            {
                if (name == null) continue;
                string value = form[name] ?? "";
                if (ApiCryptoV2.IsV2(name))
                {
                    encrypted = true;
                    fields[ApiCryptoV2.Decrypt(name, null)] = ApiCryptoV2.IsV2(value) ? ApiCryptoV2.Decrypt(value, null) : value;
                }
                else fields[name] = value;
            }
            var request = new ApiRequest(context.Request.Url!.AbsolutePath, fields);
            if (context.Request.HttpMethod != "POST" || !_actions.TryGetValue(request["action"], out var action))
            {
                status = 404;
                reply = "unknown action";
            }
            else lock (_gate) reply = action(request);
        }
        catch (Exception ex)
        {
            status = 400;
            reply = ex.GetType().Name;
        }
        if (encrypted) reply = ApiCryptoV2.Encrypt(reply, null);
        byte[] bytes = Encoding.UTF8.GetBytes(reply);
        context.Response.StatusCode = status;
        context.Response.ContentType = "text/plain; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>A JSON reply {"ok":true, ...}.</summary>
    private static string Ok(JsonObject? fields = null)
    {
        var reply = new JsonObject { ["ok"] = true };
        if (fields != null)
            foreach (var (key, value) in fields.ToList())
            {
                fields.Remove(key);
                reply[key] = value;
            }
        return reply.ToJsonString();
    }

    /// <summary>A JSON reply {"ok":false,"error":code}.</summary>
    private static string Fail(string code) => new JsonObject { ["ok"] = false, ["error"] = code }.ToJsonString();

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}

/// <summary>One request: its path and its (decrypted) form fields.</summary>
public sealed class ApiRequest
{
    public ApiRequest(string path, IReadOnlyDictionary<string, string> fields)
    {
        Path = path;
        Fields = fields;
    }

    public string Path { get; }

    public IReadOnlyDictionary<string, string> Fields { get; }

    /// <summary>The field's value; "" when it was not sent.</summary>
    public string this[string name] => Fields.TryGetValue(name, out var value) ? value : "";
}
