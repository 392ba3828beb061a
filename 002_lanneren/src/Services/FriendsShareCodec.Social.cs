using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using lanneren.Engine.Management;

namespace lanneren.Services;

// The other kinds of share (PRO profile, settings, request) and taking a received crosshair or PRO profile in.
internal static partial class FriendsShareCodec
{
    /// <summary>A PRO profile: its name and settings ({"name", "settings"}); the processes it is bound to stay here.</summary>
    public static Outgoing ProProfile(ProSettingsProfile profile)
    {
        var payload = new JObject
        {
            ["name"] = profile.Name,
            ["settings"] = JObject.FromObject(profile.Settings ?? new ProSettingsSnapshot()),
        };
        return new Outgoing(KindPro, Clip(profile.Name, 64), "", payload.ToString(Formatting.None));
    }

    /// <summary>A request for the friend's settings: no payload.</summary>
    public static Outgoing Request(string title) => new(KindRequest, Clip(title, 64), "", "");

    /// <summary>The chosen sections of my settings as a settings export (the same file the settings page shares).</summary>
    public static Outgoing Settings(IReadOnlyList<string> sections, string title) =>
        new(KindSettings, Clip(title, 64), string.Join(",", sections),
            SettingsShareExport.ToReadableJson(SettingsShareExport.Build(sections.ToList())));

    /// <summary>The current crosshair is kept as a preset first, then the friend's code is set and kept under name.</summary>
    public static bool ImportCrosshair(App app, string payload, string name)
    {
        if (string.IsNullOrWhiteSpace(payload)) return false;
        OverlayXhPresetStore.SaveCurrent(app, Clip(Core.LangExtension.Get("friends_xh_before", "Przed importem") + " " + DateTime.Now.ToString("g"), 64));
        if (!OverlayXhCode.TryImport(app, payload)) return false;
        OverlayXhPresetStore.SaveCurrent(app, Clip(name, 64));
        return true;
    }

    /// <summary>Adds the friend's PRO profile as a new custom profile ("nick: name"); false for a payload without settings.</summary>
    public static bool ImportProProfile(string payload, string fromNick, out ProSettingsProfile? profile)
    {
        profile = null;
        try
        {
            var o = JObject.Parse(payload);
            if (o["settings"] is not JObject s) return false;
            var settings = s.ToObject<ProSettingsSnapshot>();
            if (settings == null) return false;
            var name = (string?)o["name"] ?? "";
            profile = ProSettingsProfileStore.CreateCustom(Clip(fromNick + ": " + name, 64), settings);
            return true;
        }
        catch (JsonException) { return false; }
    }
}
