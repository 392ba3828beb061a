using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using lanneren.Engine.Management;
using lanneren.Views;

namespace lanneren.Engine;

/// <summary>
/// The version picker half: filling a drop list or combo with the releases, and the chosen NPI
/// version kept in the settings (index in App.LodBias_NPI_Version, text under NpiVersionKey).
/// </summary>
public static partial class NvidiaNpiCatalog
{
    private const string NpiIndexKey = "LodBias_NPI_Version";
    private const string NpiVersionKey = "LodBias_NPI_VersionString";

    /// <summary>"NPI 2.4.0.4 (latest)" / "NPI 2.4.0.5 (beta)"; without <paramref name="withPrefix"/> just the version.</summary>
    public static string FormatDisplay(bool isLatest, string version, bool isPrerelease, bool withPrefix)
    {
        string text = (withPrefix ? "NPI " : "") + (version ?? "");
        if (isLatest) text += " (latest)";
        else if (isPrerelease) text += " (beta)";
        return text;
    }

    /// <summary>The releases, newest first (cached 30 minutes).</summary>
    public static Task<List<NpiVersionItem>> FetchAsync() => GetVersionsAsync();

    /// <summary>Warms the release list so the pickers fill at once.</summary>
    public static async Task HydrateFromConfigAsync()
    {
        try { await GetVersionsAsync().ConfigureAwait(false); }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException || ex is TaskCanceledException || ex is Newtonsoft.Json.JsonException) { }
    }

    /// <summary>Reloads the release list from the server, keeping the old one when that fails.</summary>
    public static async Task RefreshNpiReferencesAsync()
    {
        try { await GetVersionsAsync(forceRefresh: true).ConfigureAwait(false); }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException || ex is TaskCanceledException || ex is Newtonsoft.Json.JsonException) { }
    }

    public static string ReadSavedVersionString()
    {
        return UserDataVault.GetSettingValue(NpiVersionKey) ?? "";
    }

    /// <summary>Remembers the picked row: its index on the App and in the settings, and its version text.</summary>
    public static void SaveSelection(int index, string version)
    {
        if (Microsoft.UI.Xaml.Application.Current is App app)
            app.LodBias_NPI_Version = Math.Max(0, index);
        UserDataVault.UpsertSettingValue(NpiIndexKey, Math.Max(0, index).ToString(System.Globalization.CultureInfo.InvariantCulture));
        UserDataVault.UpsertSettingValue(NpiVersionKey, version ?? "");
    }

    /// <summary>The version of the picked row, "" when nothing is picked.</summary>
    public static string GetSelectedVersion(GameDropList drop) =>
        (drop?.SelectedTag as NpiVersionItem)?.Version ?? "";

    public static string GetSelectedVersion(ComboBox combo) =>
        ((combo?.SelectedItem as ComboBoxItem)?.Tag as NpiVersionItem)?.Version ?? "";

    /// <summary>Index of the saved version; else the saved index when it is in range; else 0.</summary>
    private static int PickIndex(List<NpiVersionItem> versions, string saved, int savedIndexFallback)
    {
        if (!string.IsNullOrWhiteSpace(saved))
        {
            int at = versions.FindIndex(v => string.Equals(v.Version, saved.Trim(), StringComparison.OrdinalIgnoreCase));
            if (at >= 0) return at;
        }
        return savedIndexFallback >= 0 && savedIndexFallback < versions.Count ? savedIndexFallback : 0;
    }

    private static int ApplyItems(GameDropList drop, List<NpiVersionItem> versions, string saved, int savedIndexFallback)
    {
        drop.ClearItems();
        foreach (var v in versions)
            drop.AddItem(v.Display, v);
        if (versions.Count > 0)
            drop.SetSelectedIndex(PickIndex(versions, saved, savedIndexFallback), raise: false);
        return versions.Count;
    }

    private static int ApplyItems(ComboBox combo, List<NpiVersionItem> versions, string saved, int savedIndexFallback)
    {
        combo.Items.Clear();
        foreach (var v in versions)
            combo.Items.Add(new ComboBoxItem { Content = v.Display, Tag = v });
        if (versions.Count > 0)
            combo.SelectedIndex = PickIndex(versions, saved, savedIndexFallback);
        return versions.Count;
    }
}
