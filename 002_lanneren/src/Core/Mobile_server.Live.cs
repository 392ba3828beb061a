using Fleck;
using Newtonsoft.Json.Linq;

namespace lanneren.Core;

/// <summary>
/// The rest of the phone server: live log rows, feat gates, the media gate (started and stopped
/// with the server, its token handed out on media.hello), the near-tray notice of a file received
/// from the phone, the mic and camera pumps and Find My PC.
/// </summary>
public sealed partial class Mobile_server
{
    partial void OnStarted()
    {
        MobileMediaGate.Start();
        MobileLiveLog.ServerOn();
        MobileFileApi.InboxReady += MobileFileNotice.ShowInbox;
    }

    partial void OnStopped()
    {
        MobileMediaGate.Stop();
        MobileLiveLog.ServerOff();
        MobileFileApi.InboxReady -= MobileFileNotice.ShowInbox;
    }

    partial void OnPhoneOpened(IWebSocketConnection socket) => MobileLiveLog.PhoneOpened(socket, false);
    partial void OnPhoneClosed(IWebSocketConnection socket) => MobileLiveLog.PhoneClosed(socket);
    partial void OnPhoneAuthed(IWebSocketConnection socket) => MobileLiveLog.PhoneAuthed(socket);
    partial void OnPhonePinBad(IWebSocketConnection socket) => MobileLiveLog.PhonePinBad(socket);
    partial void OnPhoneHello(IWebSocketConnection socket, string? name, string? model, string? os) =>
        MobileLiveLog.SetPhoneIdentity(socket, name, model, os);
    partial void OnOp(string op) => MobileLiveLog.NoteOp("SWAPI", op);
    partial void GateOp(string op, ref bool allowed) => allowed = MobileFeatSettings.AllowOp(op);

    partial void RouteOp(string op, JObject data, ref JToken? result, ref string? err, ref bool handled)
    {
        handled = true;
        switch (op)
        {
            case "media.hello": result = MobileMediaGate.HelloPayload(data.Value<bool?>("rotate") ?? false); err = "media_off"; break;
            case "feat.state": result = MobileFeatSettings.Snapshot(); break;
            // A feat the phone found off: the PC window comes up on that feat's switch.
            case "feat.highlight": MobileFeatHighlight.Show(data.Value<string>("key") ?? ""); result = new JObject(); break;
            case "macro.list": case "macro.run": case "opt.state": case "opt.set":
            case "opt.candidates": case "opt.get": case "opt.list": case "opt.profile":
                handled = false;
                RouteApiOp(op, data, ref result, ref err, ref handled);
                break;
            // Phone mic into a PC output and the phone camera as a virtual camera (their feats gate them first).
            case "mic.start":
                err = MobileMicPump.StartAsync(data).GetAwaiter().GetResult();
                result = err == null ? MobileMicPump.Snapshot() : null;
                break;
            case "mic.set": MobileMicPump.ApplyLive(data); result = MobileMicPump.Snapshot(); break;
            case "mic.stop": MobileMicPump.Stop(); result = MobileMicPump.Snapshot(); break;
            case "mic.level": result = MobileMicPump.Snapshot(); break;
            case "cam.start":
                err = MobileCamPump.StartCam();
                result = err == null ? MobileCamPump.Snapshot() : null;
                break;
            case "cam.stop": MobileCamPump.StopCam(); result = MobileCamPump.Snapshot(); break;
            case "pc.find.start":
                err = MobileFindPc.Start();
                result = err == null ? MobileFindPc.Snapshot() : null;
                break;
            case "pc.find.stop": MobileFindPc.Stop(); result = MobileFindPc.Snapshot(); break;
            default: handled = false; break;
        }
    }

    // Macro and optimisation routes (Mobile_server.Apis.cs); unknown_op while that part is out of the build.
    partial void RouteApiOp(string op, JObject data, ref JToken? result, ref string? err, ref bool handled);

    /// <summary>Find My PC state to every paired phone.</summary>
    public void PushFindState() =>
        Broadcast(new JObject { ["function"] = "SWAPI", ["op"] = "pc.find.state", ["ok"] = true, ["data"] = MobileFindPc.Snapshot() });

    /// <summary>Feat switches changed: paired phones get the new feat state.</summary>
    public void ApplyClipWatch() =>
        Broadcast(new JObject { ["function"] = "SWAPI", ["op"] = "feat.state", ["ok"] = true, ["data"] = MobileFeatSettings.Snapshot() });
}
