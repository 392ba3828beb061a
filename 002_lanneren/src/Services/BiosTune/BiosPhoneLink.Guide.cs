using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Media.Imaging;
using lanneren.Core;

namespace lanneren.Services.BiosTune
{
    // The guide page's calls: open the phone room for the current step and render its QR code,
    // read the room's state back, stop the heartbeat.
    internal static partial class BiosPhoneLink
    {
        internal sealed record StartResult(BitmapImage? QrImage, string Error);

        /// <summary>Opens the room with this step's package, keeps it alive and renders the link as a QR code.</summary>
        public static async Task<StartResult> StartAsync(BiosTuneSessionData session, BiosTuneStepPlan plan, BiosTuneMicroStep? micro, BiosTuneDiagnosis d)
        {
            object pkg = micro != null
                ? Pkg(plan, micro, d, session.Screen, Array.Empty<string>(), attempt: session.Attempt)
                : new Dictionary<string, object> { ["v"] = 1, ["lang"] = FriendsApi.Lang(), ["board"] = d.Board, ["screen"] = session.Screen };
            var r = await OpenAsync(session.Id, pkg);
            if (!r.Ok) return new StartResult(null, LangExtension.Get("bt_g_phone_e_fail", "Nie udało się utworzyć kodu. Sprawdź internet i spróbuj ponownie.") + " (" + r.Error + ")");
            session.PhoneUntilUtc = r.UntilUtc;
            StartHeartbeat(session.Id, r.UntilUtc);
            return new StartResult(await QrCodeImageHelper.TryCreateAsync(r.Url, 6), "");
        }

        /// <summary>Stops keeping the room alive (the phone's code runs out on its own).</summary>
        public static void Stop() => StopHeartbeat();

        /// <summary>The room's state as the server keeps it (status, posted, events); Doc is null when the call failed.</summary>
        public static async Task<(JsonDocument? Doc, string Error)> FetchOrNullAsync(string sessionId, bool withEvents)
        {
            var r = await FriendsApi.CallAsync("biosphone_pull", new Dictionary<string, string>
            {
                ["session"] = sessionId,
                ["after"] = withEvents ? "0" : int.MaxValue.ToString(System.Globalization.CultureInfo.InvariantCulture),
            });
            return r.Ok ? (JsonDocument.Parse(r.Root.GetRawText()), "") : (null, r.Error ?? "");
        }

        /// <summary>The events of a fetched room state, in the same form PullAsync gives.</summary>
        public static List<BiosPhoneEvent> ParseEvents(JsonDocument doc)
        {
            var list = new List<BiosPhoneEvent>();
            if (doc.RootElement.TryGetProperty("events", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var e in arr.EnumerateArray())
                    list.Add(new BiosPhoneEvent(
                        e.TryGetProperty("id", out var i) && i.TryGetInt32(out var n) ? n : 0,
                        e.TryGetProperty("kind", out var k) ? k.GetString() ?? "" : "",
                        e.TryGetProperty("key", out var kk) ? kk.GetString() ?? "" : "",
                        e.TryGetProperty("text", out var t) ? t.GetString() ?? "" : ""));
            return list;
        }
    }
}
