/*
 * Runs a short beta feedback survey after an optimization is applied to an item whose function
 * list is tagged "beta". AskAfterOptimizeAsync checks the item's stored state through ShouldAsk,
 * asks the server for questions and passes them to ShowDialogAsync, which builds one input per
 * question. The dialog result is saved under the item's state key, either "sent" or a dated
 * "skip:" stamp, and ShouldAsk reads that key on later calls. Answers are uploaded in the
 * background by SendAsync, and errors only reach debug output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Engine;

namespace lanneren.Services.Optimize;
public static class BetaFeedback
{
public static string Token = new string(new[] { (char)(1915425672u ^ 1915425770u), (char)(2011219838u ^ 2011219739u), (char)(1924225317u ^ 1924225361u), (char)(1809400059u ^ 1809399962u) });

    /// <summary>
    /// Both the question request and the feedback submission post to this endpoint.
    /// </summary>
    private const string ApiUrl = "https://api.lanneren.example/";

    /// <summary>
    /// Entries may be separated by ';' or ',' and are trimmed and compared ignoring case, so "fps;
    /// Beta" returns true, while null or empty input returns false.
    /// </summary>
    public static bool Has(string functions)
    {
        if (string.IsNullOrEmpty(functions)) return false;
        foreach (var raw in functions.Split(';', ','))
            if (raw.Trim().Equals("beta", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Returns false when the current application is not an App or has no language set.
    /// </summary>
    public static bool IsPl() => (Application.Current as App)?.language?.StartsWith("pl", StringComparison.OrdinalIgnoreCase) ?? false;

    // localized strings used by UI (banner label etc.)
    public static string BannerTitle { get { if (IsPl()) { return "BETA"; } return "BETA"; } }
    /// <summary>
    /// The app flag picks the wording, and the false variant adds "in the game".
    /// </summary>
    public static string BannerText(bool app) { if (IsPl()) { return app ? "Ta optymalizacja jest w testach. Po optymalizacji zapytamy Cię o kilka rzeczy, których nie mogliśmy sprawdzić sami." : "Ta optymalizacja jest w testach. Po optymalizacji zapytamy Cię o kilka rzeczy, których nie mogliśmy sprawdzić sami w grze."; } return app ? "This optimization is in testing. After you optimize, we will ask a few questions about things we could not check ourselves." : "This optimization is in testing. After you optimize, we will ask a few questions about things we could not check in the game ourselves."; }

    private static readonly TimeSpan SkipPause = TimeSpan.FromDays(7);

    /// <summary>
    /// Builds one settings key per kind and id pair, for example kind "a" and id "7" give
    /// "beta_fb_a_7".
    /// </summary>
    private static string StateKey(string kind, string id) => "beta_fb_" + kind + "_" + id;

    /// <summary>
    /// Any value other than "sent" or a recent, parseable "skip:yyyyMMdd" stamp allows asking. The
    /// stamp is parsed as midnight of the skip day, so the seven-day pause counts from the start of
    /// that day.
    /// </summary>
    private static bool ShouldAsk(App app, string kind, string id)
    {
        var st = app.SettingStringRead(StateKey(kind, id), "");
        if (st == "sent") return false;
        if (st.StartsWith("skip:", StringComparison.Ordinal) && DateTime.TryParseExact(st.Substring(5), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var sk) && (DateTime.Now - sk) < SkipPause) return false;
        return true;
    }

    /// <summary>
    /// Property names match the server's JSON keys exactly. The type defaults to "yesno", and
    /// choices are used only when the type is "choice".
    /// </summary>
    private sealed class Question { public int id { get; set; } public string q { get; set; } = ""; public string type { get; set; } = "yesno"; public List<string> choices { get; set; } = new(); }

    public static async Task AskAfterOptimizeAsync(XamlRoot root, string kind, string id, string name, string functions)
    {
        // Every precondition fails quietly, and nothing is saved in that case.
        if (root == null || !Has(functions) || string.IsNullOrWhiteSpace(id)) return;
        var app = Application.Current as App;
        if (app == null || !ShouldAsk(app, kind, id)) return;

        var pl = IsPl();

        try
        {
            var re = LegacyMysqlApi.BaseFields("beta_questions");
            re["kind"] = kind; re["id"] = id; re["lang"] = pl ? "pl" : "en";
            string p = await LegacyMysqlApi.PostAsync(ApiUrl, re);
            // Any reply that does not start with a JSON array counts as no questions, and no state
            // is saved, so the next call asks the server again.
            if (string.IsNullOrWhiteSpace(p) || !p.TrimStart().StartsWith("[", StringComparison.Ordinal)) return;
            var questions = JsonSerializer.Deserialize<List<Question>>(p) ?? new List<Question>();
            if (questions.Count == 0) return;

            await ShowDialogAsync(root, app, kind, id, name, questions, pl);
        }
        catch (Exception ex)
        {
            // Network and JSON errors are swallowed here, and the stored state stays unchanged.
            Debug.Write("[S.BetaFb.#6] Err:" + ex.HResult);
        }
    }

    private static async Task ShowDialogAsync(XamlRoot root, App app, string kind, string id, string name, List<Question> questions, bool pl)
    {
        var panel = new StackPanel { Spacing = 14, MaxWidth = 520 };
        panel.Children.Add(new TextBlock { Text = pl ? "Ta optymalizacja jest w wersji BETA. Twoje odpowiedzi pomogą nam ją poprawić." : "This optimization is in BETA. Your answers help us improve it.", TextWrapping = TextWrapping.Wrap, Opacity = 0.8 });
        // Each getter is a closure over its control, and it is read only after the dialog closes.
        var getters = new List<(int qid, Func<string> read)>();
        foreach (var q in questions)
        {
            panel.Children.Add(new TextBlock { Text = q.q, TextWrapping = TextWrapping.Wrap, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            if (q.type == "text")
            {
                var box = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 60, MaxLength = 1000 };
                panel.Children.Add(box);
                getters.Add((q.id, () => box.Text.Trim()));
            }
            else
            {
                // Any type other than "text", or "choice" with an empty list, falls back to Yes,
                // No and Not sure.
                var choices = (q.type == "choice" && q.choices.Count > 0) ? q.choices : new List<string> { pl ? "Tak" : "Yes", pl ? "Nie" : "No", pl ? "Nie wiem" : "Not sure" };
                var radios = new RadioButtons { MaxColumns = 4 };
                foreach (var c in choices) radios.Items.Add(c);
                panel.Children.Add(radios);
                // An unselected group yields an empty string, which is dropped later.
                getters.Add((q.id, () => radios.SelectedItem as string ?? ""));
            }
        }
        panel.Children.Add(new TextBlock { Text = pl ? "Coś jeszcze? (opcjonalnie)" : "Anything else? (optional)", Opacity = 0.8 });
        var comment = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 60, MaxLength = 2000 };
        panel.Children.Add(comment);

        var dlg = new ContentDialog { Title = (pl ? "Jak działa optymalizacja: " : "How did the optimization work: ") + name, Content = new ScrollViewer { Content = panel, MaxHeight = 520 }, PrimaryButtonText = pl ? "Wyślij" : "Send", CloseButtonText = pl ? "Pomiń" : "Skip", DefaultButton = ContentDialogButton.Primary, XamlRoot = root };

        var result = await dlg.ShowAsync();
        // Skip and any other dismissal store today's date in the invariant yyyyMMdd form that
        // ShouldAsk parses.
        if (result != ContentDialogResult.Primary)
        {
            app.SettingStringSave(StateKey(kind, id), "skip:" + DateTime.Now.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture));
            return;
        }
        var answers = new List<Dictionary<string, object>>();
        foreach (var g in getters) { var v = g.read(); if (v.Length > 0) answers.Add(new Dictionary<string, object> { ["qid"] = g.qid, ["answer"] = v }); }
        // Pressing Send with nothing filled in is treated as a skip.
        if (answers.Count == 0 && comment.Text.Trim().Length == 0)
        {
            app.SettingStringSave(StateKey(kind, id), "skip:" + DateTime.Now.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture));
            return;
        }
        // When only the comment is filled, a placeholder with an empty answer for the first
        // question keeps the answer list non-empty. The first question exists because the list was
        // checked for at least one entry before the dialog was shown.
        if (answers.Count == 0) answers.Add(new Dictionary<string, object> { ["qid"] = questions[0].id, ["answer"] = "" });

        // The item is marked sent before the upload, so a failed upload never prompts again.
        app.SettingStringSave(StateKey(kind, id), "sent");
        var commentText = comment.Text.Trim();
        // The comment and the serialized answers are read on the UI thread before the upload is
        // handed to the thread pool. The upload is not awaited.
        _ = Task.Run(() => SendAsync(kind, id, name, pl, JsonSerializer.Serialize(answers), commentText));
    }

    private static async Task SendAsync(string kind, string id, string name, bool pl, string answersJson, string comment)
    {
        try
        {
            var f = new Functions();
            string hw = "";
            // A failed hardware ID or version lookup leaves an empty field instead of aborting the
            // submission.
            try { hw = f.GetHwid() ?? ""; } catch { }
            string ver = "";
            try { ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? ""; } catch { }
            var fd = LegacyMysqlApi.BaseFields("beta_feedback_submit");
            fd["kind"] = kind; fd["id"] = id; fd["item_name"] = name; fd["lang"] = pl ? "pl" : "en";
            fd["answers"] = answersJson; fd["comment"] = comment;
            fd["app_version"] = ver; fd["gpu"] = GpuDisplayPicker.MainVendorKey();
            fd["pc_hwid"] = hw;
            // The server's reply is ignored.
            await LegacyMysqlApi.PostAsync(ApiUrl, fd).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Debug.Write("[S.BetaFb.#6] Err:" + ex.HResult);
        }
    }
}
