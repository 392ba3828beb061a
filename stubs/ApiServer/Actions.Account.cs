using System.Text.Json.Nodes;

namespace ApiServer;

// Sign-in, licence, trial and device seats, catalogues, updater and the small reports (SwApiClient, Functions,
// LegacyMysqlApi, StartupPipeline, UpdaterLaunchHelper, SecurityNoticeGate, SensCalcData,
// MonitorOcReporter, ProFreezeCatalog, BetaFeedback).
public sealed partial class ApiServer
{
    private void AddAccountActions()
    {
        _actions["check_username"] = r => State.HasAccount(r["username"]) ? "User found" : "User not found";
        _actions["check_login"] = r => State.SignsIn(r["username"], r["password"]) ? "Authentication pass" : "Authentication failed";
        // The start probes reachability before any sign-in: a guest is answered, a named account only with its password.
        _actions["its_ok"] = r => r["username"].Length == 0 || State.SignsIn(r["username"], r["password"]) ? "its_ok: ok" : "its_ok: denied";
        // The licence check always refuses: the lowest of the four tiers the client knows (the
        // one it falls back to itself), whoever asks.
        _actions["check_LicenseType"] = _ => "0easyoptimizer.4.0.s";
        // Licence, trial, partner, payment and device seats refuse likewise: no licence is active,
        // no trial starts, nothing is paid, and an account has no device seat to take or swap.
        _actions["check_license_status"] = _ => "inactive";
        _actions["next_payment"] = _ => "No data";
        _actions["check_trial"] = _ => "none";
        _actions["check_trial_start"] = _ => "";
        _actions["trial_ip_ban_check"] = _ => "none";
        _actions["start_trial"] = _ => "Trial not available";
        _actions["partner_license"] = _ => "None";
        _actions["partner_name"] = _ => "";
        _actions["check_hwid_set_login"] = _ => "Error";
        _actions["list_devices"] = _ => new JsonObject { ["limit"] = 0, ["devices"] = new JsonArray() }.ToJsonString();
        _actions["replace_device"] = _ => "Error";
        _actions["redeem_login_code"] = r => State.RedeemLoginCode(r["code"].Trim()) ?? "invalid";
        // The browser/QR sign-in: a session for the app's secret, its state, and once an account is
        // confirmed for it (State.ConfirmAutoLogin) that account's login, handed out once.
        _actions["autologin_start"] = r => r["hash_al"].Length == 0 ? "error" : State.OpenAutoLogin(r["hash_al"]);
        _actions["autologin_status"] = r => State.AutoLoginStatus(r["session"], r["hash_al"]);
        _actions["autologin_credentials"] = r => State.TakeAutoLogin(r["session"], r["hash_al"]) ?? "invalid";
        _actions["free_api_login"] = r => Record(r);
        _actions["client_stamp"] = r => Record(r);
        _actions["online_heartbeat"] = r => Record(r);
        _actions["get_current_date"] = _ => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);

        _actions["get_games_lite"] = _ => new JsonArray(State.GamesLite.Select(g => (JsonNode)g.DeepClone()).ToArray()).ToJsonString();
        _actions["get_apps_lite"] = _ => new JsonArray(State.AppsLite.Select(a => (JsonNode)a.DeepClone()).ToArray()).ToJsonString();
        _actions["retrieve_distinctApp"] = _ => string.Concat(State.DistinctApps.Select(name => name + ".ext"));
        _actions["get_games_addon_names_list"] = _ => new JsonArray(State.AddonGameNames.Select(n => (JsonNode)n).ToArray()).ToJsonString();
        _actions["get_process_to_suspend"] = _ => string.Join(";", State.ProcessesToSuspend);
        _actions["get_excludes_process_to_suspend"] = _ => string.Join(";", State.ExcludesProcessToSuspend);

        _actions["updater_version_check"] = _ => State.UpdaterVersion.Length > 0 ? State.UpdaterVersion : "0";
        _actions["get_update_updater_url"] = _ => State.UpdaterUrl.Length > 0 ? State.UpdaterUrl : "0";

        _actions["security_notice"] = _ => State.SecurityNotice is { } notice
            ? new JsonObject { ["ok"] = 1, ["show"] = 1, ["pl"] = notice.Pl, ["en"] = notice.En }.ToJsonString()
            : new JsonObject { ["ok"] = 1, ["show"] = 0 }.ToJsonString();

        _actions["get_sens_calculator"] = r =>
        {
            if (State.SensGames.Count == 0) return new JsonObject { ["ok"] = 0 }.ToJsonString();
            if (r["v"] == State.SensVersion) return new JsonObject { ["ok"] = 1, ["same"] = 1 }.ToJsonString();
            return new JsonObject { ["ok"] = 1, ["v"] = State.SensVersion, ["games"] = State.SensGames.DeepClone() }.ToJsonString();
        };

        _actions["beta_questions"] = _ => new JsonArray(State.BetaQuestions.Select(q => (JsonNode)q.DeepClone()).ToArray()).ToJsonString();
        _actions["beta_feedback_submit"] = r => Record(r);
        _actions["monitor_oc_report"] = r => Record(r);
    }

    private string Record(ApiRequest request)
    {
        State.Reports.Add((request["action"], new Dictionary<string, string>(request.Fields)));
        return "ok";
    }
}
