/*
 * Handles three buttons that act on the global NVIDIA driver profile through the shared _nvcp
 * object: apply a preset built from the UI, back up the current profile, and restore that backup.
 * Every handler stops silently without an NVIDIA GPU, reads the chosen NPI version and opens a
 * progress window titled with the selected item's name. It also copies each result message into
 * NvidiaCpStatus when that control exists. Texts are Polish when IsPl() is true and English
 * otherwise. On success, apply and restore mark the profile as user-owned, apply and backup
 * refresh the NVIDIA UI, and backup enables the restore button.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Engine;
using lanneren.Engine.Windows;
using System;
using System.Threading.Tasks;

namespace lanneren.Views;

public sealed partial class OptimizeAppsV
{
    private async void NvidiaCpApplyClick(object sender, RoutedEventArgs e)
    {
        // The check runs before any progress window or status text appears, so on other GPUs the
        // click shows nothing.
        if (!NvidiaControlPanel.IsNvidiaGpu()) return;
        var preset = CollectNvidiaCpOptionsFromUi();
        var npiVer = NvidiaNpiCatalog.GetSelectedVersion(ChooseNvidiaCpNpiVersion);
        // Falls back to "NVIDIA CP" when no item is selected (_selected is null).
        var gameTag = _selected?.Name ?? "NVIDIA CP";
        var progress = new OptimizeWindowProgress();
        progress.ShowProgress(gameTag, 0, IsPl() ? "Stosowanie ustawień NVIDIA" : "Applying NVIDIA settings");

        if (NvidiaCpStatus != null) NvidiaCpStatus.Text = IsPl() ? "Aplikuję ustawienia…" : "Applying settings…";
        try
        {
            progress.UpdateProgress(40, IsPl() ? "Wgrywam preset do Base Profile…" : "Writing preset to Base Profile…");
            // Awaiting the 80 ms delay yields to the UI thread, so the 40% step can show before
            // the apply call starts.
            await Task.Delay(80);
            // An empty or null version is turned into null, so the engine gets either a real
            // version or null, never an empty string.
            var ok = await _nvcp.ApplyPresetAsync(preset, string.IsNullOrEmpty(npiVer) ? null : npiVer);
            if (ok) _nvcp.MarkUserOwned();
            // Success moves the bar to 100 and failure drops it to 0; the same message then goes
            // to the status text below.
            progress.UpdateProgress(ok ? 100 : 0,
                ok ? (IsPl() ? "Wgrano do Base Profile (globalny profil NVIDIA)." : "Applied to Base Profile (NVIDIA global profile).")
                   : (IsPl() ? "Nie udało się zastosować ustawień." : "Failed to apply settings."));
            if (NvidiaCpStatus != null)
                NvidiaCpStatus.Text = ok
                    ? (IsPl() ? "Wgrano do Base Profile (globalny profil NVIDIA)." : "Applied to Base Profile (NVIDIA global profile).")
                    : (IsPl() ? "Nie udało się zastosować ustawień." : "Failed to apply settings.");
            // After success, refresh the NVIDIA settings UI.
            if (ok)
            {
                await RefreshNvidiaCpUiAsync();
            }
            // Holds the final message for 900 ms; the finally block then closes the window even if
            // an earlier await threw, and it ignores errors from Close itself.
            await Task.Delay(900);
        }
        finally { try { progress.Close(); } catch { } }
    }

    private async void NvidiaCpBackupClick(object sender, RoutedEventArgs e)
    {
        if (!NvidiaControlPanel.IsNvidiaGpu()) return;
        var npiVer = NvidiaNpiCatalog.GetSelectedVersion(ChooseNvidiaCpNpiVersion);
        var gameTag = _selected?.Name ?? "NVIDIA CP";
        var progress = new OptimizeWindowProgress();
        progress.ShowProgress(gameTag, 10, IsPl() ? "Tworzę backup profilu NVIDIA…" : "Creating NVIDIA profile backup…");
        if (NvidiaCpStatus != null) NvidiaCpStatus.Text = IsPl() ? "Tworzę backup…" : "Creating backup…";
        try
        {
            progress.UpdateProgress(50, IsPl() ? "Zapisuję backup…" : "Saving backup…");
            // Unlike apply and restore, a successful backup does not call MarkUserOwned.
            var ok = await _nvcp.BackupCurrentAsync(string.IsNullOrEmpty(npiVer) ? null : npiVer);
            progress.UpdateProgress(ok ? 100 : 0,
                ok ? (IsPl() ? "Backup zapisany." : "Backup saved.")
                   : (IsPl() ? "Błąd backupu." : "Backup failed."));
            if (NvidiaCpStatus != null)
                NvidiaCpStatus.Text = ok
                    ? (IsPl() ? "Backup zapisany." : "Backup saved.")
                    : (IsPl() ? "Błąd backupu." : "Backup failed.");
            // Only a successful backup enables the restore button; nothing here disables it again.
            if (ok && NvidiaCpRestoreBtn != null) NvidiaCpRestoreBtn.IsEnabled = true;
            if (ok)
            {
                await RefreshNvidiaCpUiAsync();
            }
            await Task.Delay(800);
        }
        finally { try { progress.Close(); } catch { } }
    }

    private async void NvidiaCpRestoreClick(object sender, RoutedEventArgs e)
    {
        if (!NvidiaControlPanel.IsNvidiaGpu()) return;
        var npiVer = NvidiaNpiCatalog.GetSelectedVersion(ChooseNvidiaCpNpiVersion);
        var gameTag = _selected?.Name ?? "NVIDIA CP";
        var progress = new OptimizeWindowProgress();
        progress.ShowProgress(gameTag, 10, IsPl() ? "Przywracam backup profilu NVIDIA…" : "Restoring NVIDIA profile backup…");
        if (NvidiaCpStatus != null) NvidiaCpStatus.Text = IsPl() ? "Przywracam backup…" : "Restoring backup…";
        try
        {
            progress.UpdateProgress(50, IsPl() ? "Wgrywam backup…" : "Writing backup…");
            var ok = await _nvcp.RestoreBackupAsync(string.IsNullOrEmpty(npiVer) ? null : npiVer);
            // Restore marks the profile user-owned like apply does, but unlike apply and backup it
            // does not refresh the NVIDIA UI.
            if (ok) _nvcp.MarkUserOwned();
            progress.UpdateProgress(ok ? 100 : 0,
                ok ? (IsPl() ? "Przywrócono backup." : "Backup restored.")
                   : (IsPl() ? "Błąd przywracania." : "Restore failed."));
            if (NvidiaCpStatus != null)
                NvidiaCpStatus.Text = ok
                    ? (IsPl() ? "Przywrócono backup." : "Backup restored.")
                    : (IsPl() ? "Błąd przywracania." : "Restore failed.");
            await Task.Delay(800);
        }
        finally { try { progress.Close(); } catch { } }
    }
}
