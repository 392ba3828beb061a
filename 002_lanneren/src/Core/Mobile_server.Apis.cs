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
                string? set = MobileOptApi.SetFlag(data.Value<string>("key") ?? "", data.Value<bool?>("on") ?? false, out var optErr);
                result = set == null ? null : new JObject { ["key"] = set };
                err = optErr;
                break;
            default: handled = false; break;
        }
    }
}
