using Newtonsoft.Json.Linq;

namespace lanneren.Core;

/// <summary>The phone server's macro and optimisation routes.</summary>
public sealed partial class Mobile_server
{
    partial void RouteApiOp(string op, JObject data, ref JToken? result, ref string? err, ref bool handled)
    {
        handled = true;
        switch (op)
        {
            case "macro.list": result = MobileMacroApi.ListForPhone(); break;
            case "macro.run":
                string? name = MobileMacroApi.Run(data.Value<string>("id") ?? "", out var macroErr);
                result = name == null ? null : new JObject { ["name"] = name };
                err = macroErr;
                break;
            case "opt.state": result = MobileOptApi.Snapshot(); break;
            case "opt.set":
                // SetFlag, SetString and SetDelayMs answer null when the option was set, else an error code.
                // The PRO loop delay (opt.state's delayMs) goes under its setting key, the milliseconds as value
                // (none: 2000, the delay opt.state reports while none is stored).
                string key = data.Value<string>("key") ?? "";
                err = key == "delay_time"
                    ? MobileOptApi.SetDelayMs(int.TryParse(data.Value<string>("value"), out int ms) ? ms : 2000, out _)
                    : MobileOptApi.IsStringOptKey(key)
                    ? MobileOptApi.SetString(key, data.Value<string>("value") ?? "", out _)
                    : MobileOptApi.SetFlag(key, data.Value<bool?>("on") ?? false, out _);
                result = err == null ? new JObject { ["key"] = key } : null;
                break;
            // One PRO process list: opt.get its saved names and candidates, opt.candidates the
            // candidates alone, opt.list replaces its names.
            case "opt.get": result = MobileOptApi.ListBundle(data.Value<string>("list") ?? ""); break;
            case "opt.candidates":
                result = new JObject { ["list"] = data.Value<string>("list") ?? "", ["candidates"] = MobileOptApi.ListBundle(data.Value<string>("list") ?? "")["candidates"] };
                break;
            case "opt.list":
                string list = data.Value<string>("list") ?? "";
                err = MobileOptApi.WriteList(list, data["names"]?.Values<string>() ?? Enumerable.Empty<string>(), out _);
                result = err == null ? MobileOptApi.ListBundle(list) : null;
                break;
            case "opt.profile":
                err = MobileOptApi.SelectProfile(data.Value<string>("id") ?? "", out _);
                result = err == null ? MobileOptApi.Snapshot() : null;
                break;
            default: handled = false; break;
        }
    }
}
