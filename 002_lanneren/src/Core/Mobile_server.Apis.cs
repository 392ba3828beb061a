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
                // SetFlag answers null when the switch was set, else an error code.
                string key = data.Value<string>("key") ?? "";
                err = MobileOptApi.SetFlag(key, data.Value<bool?>("on") ?? false, out _);
                result = err == null ? new JObject { ["key"] = key } : null;
                break;
            default: handled = false; break;
        }
    }
}
