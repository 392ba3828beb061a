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
}
