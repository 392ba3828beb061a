using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Fleck;
using lanneren.Engine.Management;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace lanneren.Core;

/// <summary>
/// Phone companion server: a WebSocket on <see cref="TCP_PORT"/> (all interfaces, plain ws://).
/// Text frames are JSON objects. A phone pairs first with
/// <c>{"function":"PASSWORD","value":"1234"}</c> (the PIN on screen) or with the QR ticket
/// <c>{"function":"PASSWORD","ticket":"..."}</c>; the reply is
/// <c>{"function":"PASSWORD","value":"ok"|"bad"}</c>. After that it calls the Mobile* APIs with
/// <c>{"function":"SWAPI","op":"file.list","id":1,"data":{...}}</c>, answered with
/// <c>{"function":"SWAPI","op":"file.list","id":1,"ok":true,"data":{...}}</c> or
/// <c>"ok":false,"error":"..."</c>. The PC pushes option changes as
/// <c>{"function":"OptimizePro","value":"ON"|"OFF"}</c>; a paired phone sends the same to switch Basic or PRO
/// (<c>"value":"check"</c> reads it) and gets the state back. A UDP datagram "swfind" on the same port is
/// answered with the pairing payload of <see cref="MobileLanInfo"/>.
/// </summary>
public sealed partial class Mobile_server
{
    public int TCP_PORT = 55691;

    private readonly object _sync = new();
    private WebSocketServer? _server;
    private UdpClient? _discovery;
    private readonly ConcurrentDictionary<Guid, IWebSocketConnection> _sockets = new();
    private readonly ConcurrentDictionary<Guid, bool> _authed = new();
    private string _generatedPin = "";

    public event EventHandler? RunningStateChanged;

    /// <summary>PIN the phone must send: the one set on the Mobile page while its PIN switch is on, else one made at start.</summary>
    public string DisplayPin
    {
        get
        {
            // The same store App.MobilePin and the page's PIN switch (PINCodeMobileAppBool) write.
            string set = UserDataVault.IsInitialized && UserDataVault.GetSettingBool("PINCodeMobileAppBool", false)
                ? UserDataVault.GetSettingValue("LanneRenMobilePIN") ?? "" : "";
            return set.Length == 4 && set.All(char.IsAsciiDigit) ? set : _generatedPin;
        }
    }

    /// <summary>One-time pairing ticket carried by the QR; renewed at every start.</summary>
    public string? PairTicket { get; private set; }

    /// <summary>True while the UDP discovery answerer holds its port.</summary>
    public bool DiscoveryBound => _discovery != null;

    public bool CheckServerStatus()
    {
        lock (_sync) return _server != null;
    }

    /// <summary>Phones that are paired read live hardware data.</summary>
    public bool NeedsHardwareMonitoring() => CheckServerStatus() && _authed.Values.Any(a => a);

    public Task StartServerAsync() => Task.Run(() =>
    {
        lock (_sync)
        {
            if (_server != null) return;
            _generatedPin = RandomNumberGenerator.GetInt32(0, 10000).ToString("D4");
            PairTicket = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
            var server = new WebSocketServer("ws://0.0.0.0:" + TCP_PORT);
            server.Start(Configure);
            _server = server;
            try
            {
                var udp = new UdpClient(new IPEndPoint(IPAddress.Any, TCP_PORT));
                _discovery = udp;
                _ = DiscoveryLoop(udp);
            }
            catch (SocketException) { _discovery = null; }
            OnStarted();
        }
        RunningStateChanged?.Invoke(this, EventArgs.Empty);
    });

    public void StopServer()
    {
        lock (_sync)
        {
            if (_server == null) return;
            foreach (var s in _sockets.Values) { try { s.Close(); } catch { } }
            _sockets.Clear();
            _authed.Clear();
            try { _server.Dispose(); } catch { }
            try { _discovery?.Close(); } catch { }
            _server = null;
            _discovery = null;
            PairTicket = null;
            OnStopped();
        }
        RunningStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Tells paired phones that an option was switched on the PC.</summary>
    public void SendOptionChangeONOFF(string function, bool on) =>
        Broadcast(new JObject { ["function"] = function, ["value"] = on ? "ON" : "OFF" });

    private void Broadcast(JObject message)
    {
        string text = message.ToString(Formatting.None);
        foreach (var (id, s) in _sockets)
            if (_authed.TryGetValue(id, out bool a) && a && s.IsAvailable) _ = s.Send(text);
    }

    private void Configure(IWebSocketConnection socket)
    {
        var id = socket.ConnectionInfo.Id;
        socket.OnOpen = () =>
        {
            id = socket.ConnectionInfo.Id;
            _sockets[id] = socket;
            _authed[id] = false;
            OnPhoneOpened(socket);
        };
        socket.OnClose = () =>
        {
            _sockets.TryRemove(id, out _);
            _authed.TryRemove(id, out _);
            OnPhoneClosed(socket);
        };
        socket.OnMessage = text =>
        {
            JObject reply;
            try { reply = Handle(socket, id, JObject.Parse(text)); }
            catch (JsonException) { reply = new JObject { ["ok"] = false, ["error"] = "bad_json" }; }
            _ = socket.Send(reply.ToString(Formatting.None));
        };
    }

    private JObject Handle(IWebSocketConnection socket, Guid id, JObject msg)
    {
        string function = msg.Value<string>("function") ?? "";
        if (function == "PASSWORD")
        {
            string pin = msg.Value<string>("value") ?? "";
            string ticket = msg.Value<string>("ticket") ?? "";
            bool ok = Same(pin, DisplayPin) || (PairTicket != null && Same(ticket, PairTicket));
            _authed[id] = ok;
            if (ok) OnPhoneAuthed(socket); else OnPhonePinBad(socket);
            return new JObject { ["function"] = "PASSWORD", ["value"] = ok ? "ok" : "bad" };
        }

        // The phone's optimisation switches, answered in the shape the PC pushes them (SendOptionChangeONOFF).
        if (function is "OptimizeBasic" or "OptimizePro")
        {
            var state = new JObject { ["function"] = function };
            if (!(_authed.TryGetValue(id, out bool paired) && paired)) return Fail(state, "auth");
            string value = msg.Value<string>("value") ?? "";
            if (!MobileFeatSettings.AllowPipe(function, value)) return Fail(state, "feat_off");
            MobileLiveLog.NoteOp(function, value);
            state["value"] = SwitchOptimize(function == "OptimizePro", value) ? "ON" : "OFF";
            return state;
        }

        string op = msg.Value<string>("op") ?? "";
        var reply = new JObject { ["function"] = "SWAPI", ["op"] = op, ["id"] = msg["id"]?.DeepClone() };
        var data = msg["data"] as JObject ?? new JObject();
        if (function != "SWAPI") return Fail(reply, "unknown_function");
        if (op == "ping") { reply["ok"] = true; return reply; }
        // Identity may come before pairing, so the PC can show which phone asks.
        if (op != "hello" && !(_authed.TryGetValue(id, out bool a) && a)) return Fail(reply, "auth");

        bool allowed = true;
        GateOp(op, ref allowed);
        if (!allowed) return Fail(reply, "feat_off");
        OnOp(op);

        string? err = null;
        JToken? result;
        switch (op)
        {
            case "hello":
                OnPhoneHello(socket, data.Value<string>("name"), data.Value<string>("model"), data.Value<string>("os"));
                result = new JObject { ["pc"] = Environment.MachineName, ["user"] = Environment.UserName };
                break;
            case "file.list": result = MobileFileApi.Snapshot(); break;
            case "file.offer":
                result = MobileFileApi.Offer(data.Value<string>("name") ?? "", data.Value<long?>("bytes") ?? 0, out err);
                break;
            case "file.cancel": case "file.delete":
                result = MobileFileApi.Delete(data.Value<string>("id") ?? "") ? new JObject() : null;
                err = result == null ? "not_found" : null;
                break;
            case "hw.spec": result = MobileHwSpecApi.Snapshot(data.Value<bool?>("fresh") ?? false); break;
            case "media.key":
                result = MobileMediaKeys.Key(data.Value<string>("key"), out err) ? new JObject() : null;
                break;
            case "media.vol":
                result = MobileMediaKeys.Vol(data.Value<string>("dir"), out err) ? new JObject() : null;
                break;
            default:
                result = null;
                bool handled = false;
                RouteOp(op, data, ref result, ref err, ref handled);
                if (!handled) err = "unknown_op";
                break;
        }
        if (result == null) return Fail(reply, err ?? "failed");
        reply["ok"] = true;
        reply["data"] = result;
        return reply;
    }

    /// <summary>
    /// ON/OFF switches Basic or PRO as the tray does (PRO only with its licence or trial); any other
    /// value ("check") only reads it. Answers the state the switch goes to.
    /// </summary>
    private static bool SwitchOptimize(bool pro, string value)
    {
        App? app;
        try { app = Microsoft.UI.Xaml.Application.Current as App; } catch { app = null; }
        if (app == null) return false;
        bool on = pro ? app.optimizePro : app.optimize;
        bool want = string.Equals(value, "ON", StringComparison.OrdinalIgnoreCase);
        if (want == on || (!want && !string.Equals(value, "OFF", StringComparison.OrdinalIgnoreCase))) return on;
        if (pro && !app.HasProCatalogAccess()) return on;
        _ = pro ? lanneren.Services.OptimizeRunner.OptimizePro_Run(true, want) : lanneren.Services.OptimizeRunner.OptimizeBasic_Run(want);
        return want;
    }

    private static JObject Fail(JObject reply, string error)
    {
        reply["ok"] = false;
        reply["error"] = error;
        return reply;
    }

    private static bool Same(string given, string expected) =>
        given.Length > 0 && expected.Length > 0 &&
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(given), Encoding.UTF8.GetBytes(expected));

    private async Task DiscoveryLoop(UdpClient udp)
    {
        while (true)
        {
            UdpReceiveResult r;
            try { r = await udp.ReceiveAsync().ConfigureAwait(false); }
            catch { return; }
            if (Encoding.ASCII.GetString(r.Buffer).Trim() != "swfind") continue;
            string ip = MobileLanInfo.ListV4ForPhone().FirstOrDefault()?.Ip ?? "";
            var payload = Encoding.UTF8.GetBytes(MobileLanInfo.Payload(ip, TCP_PORT, Environment.UserName));
            try { await udp.SendAsync(payload, r.RemoteEndPoint).ConfigureAwait(false); } catch { }
        }
    }

    // Hooks to the live log, the media gate and the APIs that come with Mobile_server.Live.cs.
    partial void OnStarted();
    partial void OnStopped();
    partial void OnPhoneOpened(IWebSocketConnection socket);
    partial void OnPhoneClosed(IWebSocketConnection socket);
    partial void OnPhoneAuthed(IWebSocketConnection socket);
    partial void OnPhonePinBad(IWebSocketConnection socket);
    partial void OnPhoneHello(IWebSocketConnection socket, string? name, string? model, string? os);
    partial void OnOp(string op);
    partial void GateOp(string op, ref bool allowed);
    partial void RouteOp(string op, JObject data, ref JToken? result, ref string? err, ref bool handled);
}
