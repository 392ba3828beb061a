using lanneren.Core;
using Microsoft.UI.Xaml;

namespace lanneren.Views;

/// <summary>Set while a page's modal picker has the main window put aside (Spawn(true) before, Spawn(false) after).</summary>
internal static class Suppress
{
    internal static bool Active { get; private set; }

    internal static void Spawn(bool on) => Active = on;
}

internal enum DcsOpenSaveStatus { Success, Cancelled, UnsafePath }

internal sealed record DcsOpenResult(DcsOpenSaveStatus Status, IReadOnlyList<string> Paths);

/// <summary>The common file dialogs the pages open with the main window put aside.</summary>
internal static class DcsUiAutomation
{
    private const string ImageMasks = "*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp";

    /// <summary>
    /// Picks one or more background images. The window is hidden before the dialog and shown
    /// again after it; a network or device path (\\server\..., \\?\...) is refused as unsafe.
    /// </summary>
    internal static Task<DcsOpenResult> PickBackgroundImagesAsync(string title, string filterDescription, Action hide, Action show)
    {
        List<string> paths;
        hide?.Invoke();
        try { paths = NativeFileDialog.OpenMany(IntPtr.Zero, title, $"{filterDescription}\0{ImageMasks}\0\0", "jpg"); }
        finally { show?.Invoke(); }

        if (paths.Count == 0) return Task.FromResult(new DcsOpenResult(DcsOpenSaveStatus.Cancelled, paths));
        if (paths.Any(p => p.StartsWith(@"\\", StringComparison.Ordinal) || !Path.IsPathFullyQualified(p)))
            return Task.FromResult(new DcsOpenResult(DcsOpenSaveStatus.UnsafePath, Array.Empty<string>()));
        return Task.FromResult(new DcsOpenResult(DcsOpenSaveStatus.Success, paths));
    }
}

internal static class ConfirmDialogHelper
{
    /// <summary>A styled notice with an OK button over the page's root (not awaited by callers).</summary>
    internal static void ShowStyled(XamlRoot root, string message, string title)
        => _ = new ConfirmationDialog(message, title) { XamlRoot = root }.ShowAsync();
}

public sealed partial class SettingsV
{
    /// <summary>Brings the main window back in front after a picker hid it.</summary>
    private static void ForceRestore()
    {
        var main = App.ResolveMainWindow();
        if (main == null) return;
        main.ShowFromTray();
    }
}
