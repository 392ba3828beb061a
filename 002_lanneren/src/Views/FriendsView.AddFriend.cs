/*
 * Adds a friend from the input box and asks yes/no questions through a modal dialog. The add
 * handler sends the trimmed input to the "friends_add" action through RunAsync, as either a code
 * or a nickname. On success it clears the box and shows a notice whose wording depends on the
 * returned state.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Input;
using lanneren.Engine.Management;
using lanneren.Engine.Windows;
using lanneren.Services;

namespace lanneren.Views;

public sealed partial class FriendsView : UserControl
{
    private async void AddButton_Click(object sender, RoutedEventArgs e)
    {
        var text = (AddBox.Text ?? "").Trim();
        if (text.Length == 0) return;
        // Input counts as a code if it contains "/f/" in any case, or is eight letters or digits
        // in two groups of four split by an optional space or hyphen, with an optional "sw"
        // prefix; "SW-ab12 cd34" is a code, "anna" is a nickname.
        var isCode = text.Contains("/f/", StringComparison.OrdinalIgnoreCase)
                     || Regex.IsMatch(text, "^(sw[\\s-]?)?[a-z0-9]{4}[\\s-]?[a-z0-9]{4}$", RegexOptions.IgnoreCase);
        var args = isCode
            ? new Dictionary<string, string> { ["code"] = text }
            : new Dictionary<string, string> { ["nick"] = text };
        var r = await RunAsync("friends_add", null, args);
        if (r.Ok)
        {
            AddBox.Text = "";
            // Only a "state" of "accepted" gives the friends message; any other state is shown as
            // a sent invitation.
            ShowNotice(FriendsSnapshot.Str(r.Root, "state") == "accepted"
                ? L("friends_add_accepted", "Jesteście znajomymi.")
                : L("friends_add_sent", "Zaproszenie wysłane."), true);
        }
    }

    private async Task<bool> ConfirmAsync(string text, string? primary = null, string? glyph = null, bool danger = false)
    {
        var dlg = new FriendDialogWindow(480, 290);
        // When danger is set, a fixed glyph replaces the one passed in, and the Danger button
        // style is used below.
        dlg.SetIconHeader(danger ? "\uE7BA" : glyph, primary ?? L("friends_confirm_title", "Potwierdź"), null, null);
        dlg.SetBody(new TextBlock
        {
            Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 13.5, LineHeight = 20,
            Foreground = (Brush)Application.Current.Resources["SwMutedBrush"],
        });
        dlg.AddButton("cancel", L("friends_cancel", "Anuluj"), FriendDialogWindow.Look.Secondary, null, null, false);
        dlg.AddButton("ok", primary ?? L("friends_yes", "Tak"), danger ? FriendDialogWindow.Look.Danger : FriendDialogWindow.Look.Primary, null, null, false);
        // Only the "ok" button result returns true; any other result, including the cancel button,
        // gives false.
        return await dlg.ShowModalAsync() == "ok";
    }
}
