/*
 * Implements IGconfigUi by turning config prompts into windows. Each method builds Polish and
 * English text, lets PickLang choose one, and awaits the matching window. Alerts return without
 * waiting, while the confirmations return the OptimizePromptChoice from their window. The
 * missing-file prompt asks a yes/no question first and opens a folder picker only after Yes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using lanneren.Core;
using lanneren.Engine.Windows;

namespace lanneren.Engine;

public sealed partial class OptimizeMessageGconfigUi : IGconfigUi
{
    public void Alert(string pl, string en, object? owner = null)
    {
        // A message with neither text is skipped, so no empty window appears.
        if (string.IsNullOrEmpty(pl) && string.IsNullOrEmpty(en)) return;
        // The discard leaves the window task unawaited, so Alert returns without waiting for the
        // window.
        _ = OptimizeMessageWindow.ShowOnUi(PickLang(pl, en), owner);
    }

    public Task<Services.GConfigFolderPickResult> PickFoldersAsync(
        string title,
        string hint,
        System.Collections.Generic.IList<Services.GConfigFolderChoice> folders,
        object? owner = null)
    {
        return OptimizeFolderPickWindow.ShowOnUiAsync(title, hint, folders, owner);
    }

    public async Task<OptimizePromptChoice> ConfirmWriteMissingAsync(
        string configName,
        IList<string> missingPaths,
        object? owner = null)
    {
        string joined = JoinPaths(missingPaths);
        string body =
            $"Uruchom grę choć raz, żeby wygenerowała ten plik. Czy mimo to wrzucić config {configName} do:\n\n{joined}";
        string bodyEn =
            $"Launch the game at least once so it can generate this file. Write config {configName} into this path anyway?\n\n{joined}";
        return await OptimizeConfirmWindow.ShowThreeAsync(
            PickLang("Nie znaleziono pliku konfiguracji", "Config file not found"),
            PickLang(body, bodyEn),
            PickLang("Anuluj", "Cancel"),
            PickLang("Pomiń", "Skip"),
            PickLang("Wrzuc mimo to", "Write anyway"),
            owner).ConfigureAwait(false);
    }

    public async Task<OptimizePromptChoice> ConfirmMissingCopyFromOldAsync(
        string configName,
        IList<string> missingPaths,
        object? owner = null)
    {
        string joined = JoinPaths(missingPaths);
        string body =
            $"Ten config kopiuje wartości z istniejącego pliku, ale pliku nie znaleziono. Uruchom grę choć raz i zmień coś w opcjach - albo dodaj config mimo to (bez kopiowania starych wartości).\n\nConfig: {configName}\n\nNie znaleziono:\n{joined}";
        string bodyEn =
            $"This config copies values from the existing file, but the file was not found. Launch the game at least once and change a setting - or add the config anyway (without copying old values).\n\nConfig: {configName}\n\nNot found:\n{joined}";
        return await OptimizeConfirmWindow.ShowYesNoAsync(
            PickLang("Nie znaleziono pliku konfiguracji", "Config file not found"),
            PickLang(body, bodyEn),
            PickLang("Dodaj mimo to", "Add anyway"),
            PickLang("Pomiń ten plik", "Skip this file")).ConfigureAwait(false);
    }

    public async Task<string?> AskProvideMissingFilePathAsync(string filename, string expectedPath, object? owner = null)
    {
        // Blank inputs are shown as "-" so the message never has a gap.
        string fn = string.IsNullOrWhiteSpace(filename) ? "-" : filename.Trim();
        string exp = string.IsNullOrWhiteSpace(expectedPath) ? "-" : expectedPath.Trim();
        string body =
            $"Czy chcesz podać ścieżkę do pliku: {fn}, ponieważ go nie znaleziono w ścieżce: {exp}?";
        string bodyEn =
            $"Do you want to provide a path to the file: {fn}, because it was not found at: {exp}?";
        OptimizePromptChoice yn = await OptimizeConfirmWindow.ShowYesNoAsync(
            PickLang("Nie znaleziono pliku", "File not found"),
            PickLang(body, bodyEn),
            PickLang("Tak, podaj ścieżkę", "Yes, provide path"),
            PickLang("Nie", "No")).ConfigureAwait(false);
        // Any answer other than Yes returns null. This differs from the empty string returned when
        // the picker yields nothing usable.
        if (yn != OptimizePromptChoice.Yes) return null;

        (bool folderOk, string folder) = await FolderBrowserDialogHelper
            .PickFolderAsync(PickLang(
                $"Wskaż folder z plikiem {fn}",
                $"Choose the folder that contains {fn}"))
            .ConfigureAwait(false);
        // If the picker is cancelled or gives a blank folder, the result is "" rather than null.
        if (!folderOk || string.IsNullOrWhiteSpace(folder)) return "";
        return folder.Trim();
    }

    private static string JoinPaths(IList<string> paths)
    {
        // A null or empty list is shown as "-" in the message body.
        if (paths == null || paths.Count == 0) return "-";
        return string.Join("\n", paths);
    }

    private static string PickLang(string pl, string en)
    {
        var app = App.Current;
        // Polish is chosen only when the language is exactly "pl-PL". A null App.Current or any
        // other value selects English.
        bool useEn = app?.language != "pl-PL";
        if (!useEn) return pl;
        // An empty English text falls back to Polish. For example, PickLang("Błąd", "") returns
        // "Błąd" in English mode.
        if (!string.IsNullOrEmpty(en)) return en;
        return pl;
    }
}
