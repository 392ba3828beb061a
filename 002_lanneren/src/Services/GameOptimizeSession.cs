/*
 * Runs one optimization pass for a game card while showing a progress window, then closes the
 * window and reports the outcome. The card's semicolon-separated Functions list, checked by
 * HasFunc, decides whether a priority change, a config step, both or neither run. Progress text is
 * Polish when the UI culture is Polish and English otherwise.
 */
using System.Globalization;
using lanneren.Engine;
using lanneren.Engine.Windows;

namespace lanneren.Services;

public static class GameOptimizeSession
{
    public static async Task<GameOptimizeResult> RunAsync(GameCardItem item)
    {
        // Without an id or Pro catalog access nothing runs, and a default result is returned.
        if (item is null || string.IsNullOrWhiteSpace(item.Id))
            return new GameOptimizeResult();

        var app = Microsoft.UI.Xaml.Application.Current as App;
        if (app is null || !app.HasProCatalogAccess())
            return new GameOptimizeResult();

        var pl = IsPl();
        var opt = new optimizeGames();
        var prog = new OptimizeWindowProgress();
        prog.ShowProgress(item.Name ?? "", 0, pl ? "Rozpoczynanie optymalizacji gry" : "Starting to optimize the game");

        var success = false;
        var cancelled = false;
        var hasConfig = false;
        GConfigRunSummary? gconfigSummary = null;
        try
        {
            await Task.Delay(350).ConfigureAwait(true);
            hasConfig = HasFunc(item, "config");
            var wantPriority = HasFunc(item, "priority");
            // A card that asks for neither step counts as a success with no work done.
            if (!hasConfig && !wantPriority)
                success = true;
            if (wantPriority && !string.IsNullOrWhiteSpace(item.Exe))
            {
                prog.UpdateProgress(15, pl ? "Aktualizowanie priorytetu" : "Updating priority");
                await Task.Delay(350).ConfigureAwait(true);
                // The priority result is OR-ed in, but when a config step follows, that step's
                // result replaces success.
                success |= opt.Priority("abovenormal", item.Exe);
            }

            if (hasConfig)
            {
                prog.UpdateProgress(35, pl ? "Optymalizacja konfiguracji" : "Optimizing config");
                await Task.Delay(300).ConfigureAwait(true);
                string res;
                try
                {
                    // The card flags use "1" for running as administrator, and any other value
                    // means false.
                    var runAsAdministratorGame = item.PathNeed == "1";
                    var runAsAdministratorSteam = item.PathNeedSteam == "1";
                    res = await opt
                        .GConfigAsync(item.Id, "optimize", "game", item.Name ?? "", runAsAdministratorGame, runAsAdministratorSteam, prog)
                        .ConfigureAwait(true);
                }
                finally
                {
                    // Read in finally, so LastGConfigRun is taken whether GConfigAsync completes
                    // or throws.
                    gconfigSummary = opt.LastGConfigRun;
                }

                await Task.Delay(250).ConfigureAwait(true);
                // Only ConfigOptimized and FolderPickCancelled, ignoring case, are recognised, and
                // any other string is a failure.
                success = string.Equals(res, "ConfigOptimized", StringComparison.OrdinalIgnoreCase);
                cancelled = string.Equals(res, "FolderPickCancelled", StringComparison.OrdinalIgnoreCase);
            }

            if (success)
            {
                prog.UpdateProgress(100, pl ? "Gra zoptymalizowana" : "Game optimized");
                // LastOptimieUpdate is called only on success, so failed or cancelled runs record
                // nothing here.
                opt.LastOptimieUpdate(item.Id);
            }
            else if (cancelled)
                prog.UpdateProgress(0, pl ? "Anulowano" : "Cancelled");
            else
                prog.UpdateProgress(0, pl ? "Błąd optymalizacji" : "Optimize failed");

            // Keeps the final message visible briefly before the window closes.
            await Task.Delay(900).ConfigureAwait(true);
        }
        finally
        {
            // Errors from Close are swallowed so they cannot replace the result or an exception
            // already leaving the try block.
            try
            {
                prog.Close();
            }
            catch
            {
            }
        }

        return new GameOptimizeResult
        {
            Ok = success,
            PickCancelled = cancelled,
            HasConfig = hasConfig,
            Summary = gconfigSummary,
        };
    }

    public static bool HasFunc(GameCardItem item, string token)
    {
        if (item is null || string.IsNullOrWhiteSpace(item.Functions) || string.IsNullOrWhiteSpace(token))
            return false;
        // For example, Functions "config; Priority" matches both "config" and "priority", and
        // empty segments are dropped.
        return item.Functions
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(f => string.Equals(f.Trim(), token, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsPl() =>
        CultureInfo.CurrentUICulture.Name.StartsWith("pl", StringComparison.OrdinalIgnoreCase);
}
