/*
 * Builds a tuning prompt in Polish or English from the diagnosis, the current stage and
 * micro-step, the session log and the user's questions, capped at 1900 characters. AskAsync packs
 * that prompt through SupportAppBridge, posts it as a support chat action and takes the last
 * non-user message from the JSON reply. Any failure becomes a Reply with Ok false and a localized
 * error, not an exception. IsEnglish drives both the prompt language and the posted locale, so
 * they stay consistent.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace lanneren.Services.BiosTune;

/// <summary>AI tuning advisor (beta): builds a prompt from current diagnosis/step and tuning
/// log, then asks the chat backend. The prompt is packed with SupportAppBridge before sending.</summary>
internal static class BiosTuneAi
{
    private static string T(string key, string fallback) => lanneren.Core.LangExtension.Get(key, fallback);

    /// <summary>
    /// AskAsync fills either Text (Ok true, Error empty) or Error (Ok false, Text empty).
    /// </summary>
    internal sealed record Reply(bool Ok, string Text, string Error);

    public static string BuildPrompt(BiosTuneDiagnosis d, BiosTuneStepPlan plan,
        BiosTuneMicroStep micro, BiosTuneSessionData s, string userQuestions)
    {
        var sb = new StringBuilder();
        // Any language not starting with "en", or no running App, gives the Polish instructions.
        bool pl = !IsEnglish();
        sb.AppendLine(pl ? "Konfigurator BIOS LanneRen (beta): przeanalizuj ten krok strojenia pamięci. " +
                           "Odpowiedz krótko i konkretnie: czy zmiana ma sens dla tego sprzętu, ryzyko, na co uważać, co zrobić, jeśli test nie przejdzie. " +
                           "Nie proponuj napięć powyżej limitów z planu."
                       : "LanneRen BIOS configurator (beta): analyze this memory tuning step. " +
                           "Answer briefly and concretely: does the change make sense for this hardware, the risk, what to watch, " +
                           "what to do if the test fails. Do not suggest voltages above the plan limits.");
        sb.AppendLine();
        sb.AppendLine("Platform: " + d.Platform + " · CPU: " + d.Cpu + " · Board: " + d.Board + " (" + d.BoardMeta + ")");
        sb.AppendLine("RAM: " + d.Ram + " " + d.RamMeta + " · " + d.Clock);
        var U = d.Timings;
        // Secondary refresh values appear only when RFC2 is positive, e.g. "560/416/256". Cmd2T of
        // zero prints 1T and any other value prints 2T.
        if (U != null)
            sb.AppendLine("Now: " + U.Primary + " tRC " + U.RC + " tRFC " + U.RFC +
                (U.RFC2 > 0 ? "/" + U.RFC2 + "/" + U.RFCsb : "") + " tREFI " + U.REFI +
                (U.RefreshMode.Length > 0 ? " refresh " + U.RefreshMode : "") +
                " CR " + (U.Cmd2T == 0 ? "1T" : "2T") + " GDM " + U.GDM + " PDM " + U.PDM);
        if (d.Fclk is { } fclk) sb.AppendLine("FCLK: " + fclk.ToString("0", CultureInfo.InvariantCulture));
        if (d.Ppt is { } ppt)
            sb.AppendLine("PBO: PPT " + ppt.ToString("0", CultureInfo.InvariantCulture) + " W, TDC " + d.Tdc + " A, EDC " + d.Edc +
                " A, scalar " + d.Scalar + ", boost +" + d.BoostMhz + ", CO " + d.CoMin + ".." + d.CoMax);
        // The stage total is fixed at 11, and micro.Index is zero-based, so index 0 with Count 3
        // prints "step 1/3".
        sb.AppendLine("Stage " + plan.Number + "/" + 11 + ": " + plan.Title + " · step " +
            (micro.Index + 1) + "/" + micro.Count + ": " + BiosTuneMicro.Title(micro.Group));
        // Uses the most recent log entry that carries a measure, because entries without one hold
        // no test data.
        var lastMeta = s.Log.LastOrDefault(l => l.Measure != null);
        if (lastMeta != null) sb.AppendLine("Last test measure: " + BiosTuneMeter.Summary(lastMeta.Measure));
        foreach (var ch in micro.Changes)
            sb.AppendLine("- " + ch.Option + " (" + ch.Short + "): " + ch.Now + " -> " + ch.Target + (ch.Same ? " (already set)" : ""));
        sb.AppendLine("Plan note: " + plan.Why);
        // Only failed, retried or non-booting attempts of the current stage are listed, at most
        // the four latest in log order.
        foreach (var l in s.Log.Where(l => l.Number == plan.Number &&
                    l.Result is "fail" or "retry" or "no_boot").TakeLast(4))
            sb.AppendLine("Earlier attempt: " + l.Result + " " + l.Detail);
        if (!string.IsNullOrWhiteSpace(userQuestions))
        {
            sb.AppendLine();
            sb.AppendLine(pl ? "Pytania użytkownika:" : "User questions:");
            sb.AppendLine(userQuestions.Trim());
        }
        var prompt = sb.ToString();
        // The prompt is cut from the end, so user questions are lost first. A 2000-character
        // prompt keeps its first 1900.
        return prompt.Length <= 1900 ? prompt : prompt[..1900];
    }

    public static async Task<Reply> AskAsync(string prompt)
    {
        try
        {
            var packText = await SupportAppBridge.PackAsync(prompt).ConfigureAwait(true);
            var chatPost = new System.Collections.Generic.Dictionary<string, string>
            {
                ["action"] = "support_chat_send",
                ["locale"] = IsEnglish() ? "en" : "pl",
                ["chat_text"] = packText
            };
            var raw = await new lanneren.Engine.SwApiClient().PostRequestAsync(
                "https://api-v2.example/", chatPost).ConfigureAwait(true);
            // An empty body or the literal "error" is treated as no connection, before any JSON
            // parsing.
            if (string.IsNullOrWhiteSpace(raw) || raw == "error")
                return new Reply(false, "", T("support_offline", "Brak połączenia z czatem AI."));
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            string err = root.TryGetProperty("error", out var ej) ? ej.GetString() ?? "" : "";
            // Requires "ok" to be JSON true. A missing or false "ok", or any non-empty error code,
            // goes through ErrorText.
            if (!(root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True)
                || err.Length > 0)
                return new Reply(false, "", ErrorText(err));
            string lastAssistant = "";
            if (root.TryGetProperty("messages", out var messages) && messages.ValueKind == JsonValueKind.Array)
                foreach (var message in messages.EnumerateArray())
                {
                    string role = message.TryGetProperty("role", out var roleEl) ? roleEl.GetString() ?? "" : "";
                    string content = message.TryGetProperty("content", out var contentEl) ? contentEl.GetString() ?? "" : "";
                    // Every non-user role with content counts, and later messages overwrite
                    // earlier ones, so the last one in the array wins.
                    if (role != "user" && content.Length > 0) lastAssistant = content;
                }
            if (lastAssistant.Length == 0)
                return new Reply(false, "", T("support_fail", "Nie udało się uzyskać odpowiedzi."));
            // The answer is filtered first by SupportGuide.Visible and then by KnowledgeOnly.
            // Visible's out value is discarded.
            var visible = SupportGuide.Visible(lastAssistant, out _);
            string text = SupportGuide.KnowledgeOnly(visible);
            return new Reply(true, text.Trim(), "");
        }
        catch (Exception)
        {
            // Any exception, including malformed JSON or a failed pack, yields the same generic
            // failure text.
            return new Reply(false, "", T("support_fail", "Nie udało się uzyskać odpowiedzi."));
        }
    }

    /// <summary>
    /// An empty or unrecognized code falls back to the generic failure text.
    /// </summary>
    private static string ErrorText(string code) => code switch
    {
        "daily_limit" => T("support_limit", "Wykorzystano dzienny limit wiadomości AI."),
        "rate_limited" => T("support_rate", "Za dużo wiadomości naraz. Spróbuj za chwilę."),
        "not_configured" => T("support_offline", "Czat AI jest niedostępny."),
        "forbidden" => T("support_forbidden", "Brak dostępu do czatu AI."),
        "banned" => T("support_banned", "Dostęp do czatu AI jest zablokowany."),
        _ => T("support_fail", "Nie udało się uzyskać odpowiedzi.")
    };

    private static bool IsEnglish()
    {
        if (Microsoft.UI.Xaml.Application.Current is App a)
            return (a.language ?? "").StartsWith("en", StringComparison.OrdinalIgnoreCase);
        return false;
    }
}
