/*
 * Votes on request cards optimistically. The card's counts change locally and are mirrored before
 * the vote call. Server counts then replace them on success, or the pre-vote snapshot is restored
 * on failure, followed by a purchase prompt or an error dialog.
 */
using CommunityToolkit.WinUI.Animations;
using Microsoft.UI.Xaml.Controls.Primitives;
using lanneren.Engine.Windows;
using lanneren.Services;
using System.Threading.Tasks;
using D = Microsoft.UI.Xaml.Controls;
using UI = Microsoft.UI.Xaml;

namespace lanneren.Views;
public sealed partial class RequestsView : D.UserControl
{
    private async Task ShowMessageAsync(string message)
    {
        // Any exception from building or showing the dialog is swallowed.
        try { var dialog = new D.ContentDialog { Title = "LanneRen", Content = message, CloseButtonText = "OK", XamlRoot = this.RootBorder.XamlRoot }; await dialog.ShowAsync(); }
        catch { }
    }

    private async Task VoteAsync(RequestCard card, int dir)
    {
        if (card.Busy || !CanWrite(card.Cat)) return;
        // Repeating the current vote sends 0, which clears it; My=1, dir=1 gives 0.
        int d = card.My == dir ? 0 : dir;
        // Captured before the local change so failure can roll back.
        var (s, ups, downs, my) = card.Snapshot();
        // Busy blocks overlapping votes until the response arrives.
        card.Busy = true;
        card.ApplyLocalVote(d);
        Mirror(card);
        FriendsResult r;
        // A thrown call becomes an "unavailable" failure so the rollback still runs.
        try { r = await RequestsApi.VoteAsync(card.Id, d); }
        catch { r = FriendsResult.Fail("unavailable"); }
        card.Busy = false;
        if (r.Ok) card.SetCounts(RequestsApi.Int(r.Root, "score"), RequestsApi.Int(r.Root, "ups"), RequestsApi.Int(r.Root, "downs"), RequestsApi.Int(r.Root, "my"));
        else
        {
            card.Restore((s, ups, downs, my));
            if (r.Error == "need_pro") TrialUpsellService.OpenPurchase(card.Cat == "app" ? "app_vote" : "game_vote", true);
            else await ShowMessageAsync(ErrorText(r.Error));
        }
        Mirror(card);
    }
}
