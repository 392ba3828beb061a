using lanneren.Engine;
using lanneren.Models;
using Xunit;

namespace Lanneren.Tests.Core;

public class TrayShortcutCommandTests
{
    [Fact]
    public void Stored_commands_round_trip_through_kind_and_display_value()
    {
        var stored = TrayShortcutCommandHelper.BuildStoredCommand(TrayShortcutCommandKind.Url, "example.com/a");
        Assert.Equal("URL|https://example.com/a", stored);
        Assert.Equal(TrayShortcutCommandKind.Url, TrayShortcutCommandHelper.DetectKind(stored));
        Assert.Equal("https://example.com/a", TrayShortcutCommandHelper.GetDisplayValue(stored, TrayShortcutCommandKind.Url));

        var epic = TrayShortcutCommandHelper.BuildStoredCommand(TrayShortcutCommandKind.Epic, "Fortnite");
        Assert.Equal(TrayShortcutCommandKind.Epic, TrayShortcutCommandHelper.DetectKind(epic));
        Assert.Equal("Fortnite", TrayShortcutCommandHelper.GetDisplayValue(epic, TrayShortcutCommandKind.Epic));
    }

    [Fact]
    public void Legacy_path_url_is_rewritten_and_blank_or_placeholder_values_stay_empty()
    {
        Assert.Equal("URL|https://www.example.com", TrayShortcutCommandHelper.NormalizeStoredCommand("PATH|www.example.com"));
        Assert.Equal(TrayShortcutCommandKind.Folder, TrayShortcutCommandHelper.DetectKind("PATH|C:\\Games"));
        Assert.Equal("URL|", TrayShortcutCommandHelper.NormalizeStoredCommand("URL|"));
        Assert.Equal(string.Empty, TrayShortcutCommandHelper.BuildStoredCommand(TrayShortcutCommandKind.Shell, "   "));
        Assert.True(TrayShortcutCommandHelper.IsPlaceholderValue(TrayShortcutCommandKind.Url, "HTTPS://EXAMPLE.COM"));
        Assert.False(TrayShortcutCommandHelper.IsPlaceholderValue(TrayShortcutCommandKind.Steam, "steam://run/<GAME_ID>"));
    }

    // A URL shortcut set to a browser and "new window" opens the link in that browser's new window
    // (StartApp's OPEN_URL hands the shortcut's mode and browser to OpenBrowserSafe; StartApp itself needs WinUI).
    [Fact]
    public void A_url_shortcut_opens_in_its_chosen_browser_with_its_mode()
    {
        if (OperatingSystem.IsWindows()) return;
        string dir = Directory.CreateTempSubdirectory("lanneren-browser-").FullName;
        string browser = Path.Combine(dir, "firefox"), args = Path.Combine(dir, "args.txt");
        File.WriteAllText(browser, $"#!/bin/sh\necho \"$@\" > '{args}'\n");
        File.SetUnixFileMode(browser, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        Assert.NotNull(new Functions().OpenBrowserSafe("https://example.org/a", TrayUrlBrowserMode.NewWindow, browser));

        for (int i = 0; i < 50 && (!File.Exists(args) || new FileInfo(args).Length == 0); i++) Thread.Sleep(100);
        Assert.Equal("-new-window https://example.org/a", File.ReadAllText(args).Trim());
    }

    // A stored link of a scheme other than http(s) keeps its scheme; "https://ftp://..." would not launch.
    [Fact]
    public void A_legacy_link_of_another_scheme_keeps_its_scheme()
        => Assert.Equal("URL|ftp://example.com/a", TrayShortcutCommandHelper.NormalizeStoredCommand("PATH|ftp://example.com/a"));
}
