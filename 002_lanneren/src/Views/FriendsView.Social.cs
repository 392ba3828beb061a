using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Services;

namespace lanneren.Views;

// The names the friends page's parts call, joined onto the FriendsApi/FriendsSync generation the page builds.
public sealed partial class FriendsView : UserControl
{
    /// <summary>The side list re-renders from the newest friends state.</summary>
    private FriendsSnapshot? _lastSnap => FriendsSync.Current;

    private static Brush Theme(string key) => SwRes(key);

    /// <summary>A notice without a tone is an error line.</summary>
    private void ShowNotice(string text) => ShowNotice(text, false);

    private Task<FriendsResult> RunAsync(string action, string? pid, Dictionary<string, string>? fields) =>
        RunAsync(action, pid, fields, null);

    /// <summary>The short action names of the list rows ("accept", "decline", "block", "remove", "set_nick")
    /// as the friends server takes them.</summary>
    private Task<FriendsResult> RunAsync(string action, string? pid, string? okText = null) => action switch
    {
        "accept" => RunAsync("friends_respond", pid, new Dictionary<string, string> { ["accept"] = "1" }, okText),
        "decline" => RunAsync("friends_respond", pid, new Dictionary<string, string> { ["accept"] = "0" }, okText),
        _ => RunAsync(action.StartsWith("friends_", StringComparison.Ordinal) ? action : "friends_" + action, pid, null, okText),
    };

    private Task ShowCardAsync(FriendEntry f) => OpenFriendCardAsync(f);

    private Task LoadSelectedBodyAsync(FriendEntry f) => LoadFriendCardAsync(f);

    private Task OpenShareAsync(ShareItem s) => AcceptShareAsync(s);

    private Task ImportSettingsAsync(App app, ShareItem s, string json) => ImportSettingsShareAsync(json, app, s);

    private Task ShowMyCardAsync() => OpenMyCardAsync();

    private async void MyCard_Click(object sender, RoutedEventArgs e) => await OpenMyCardAsync();

    /// <summary>Tells the server what became of a share ("imported", "declined"); the list follows on the next sync.</summary>
    private async Task AckAsync(string? id, string result)
    {
        if (string.IsNullOrEmpty(id)) return;
        await FriendsApi.CallAsync("friends_share_ack", new Dictionary<string, string> { ["id"] = id, ["result"] = result ?? "" });
        _sharesLoadedFor = -1;
        FriendsSync.RequestNow();
    }

    private Task HandleDeclineShareAsync(ShareItem s) => AckAsync(s.Id, "declined");

    /// <summary>The side search: a friend matches by nick or id, any case; an empty search matches all.</summary>
    private bool Like(string nick, string pid) =>
        _sideFilter.Length == 0
        || (nick ?? "").Contains(_sideFilter, StringComparison.CurrentCultureIgnoreCase)
        || (pid ?? "").Contains(_sideFilter, StringComparison.OrdinalIgnoreCase);
}
