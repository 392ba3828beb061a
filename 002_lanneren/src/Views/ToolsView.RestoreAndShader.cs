/*
 * Builds the ToolsView dialogs and handlers for restore points, shader cache cleaning, reserved
 * storage and a paywall offer. Each dialog is assembled from helper-made panels and buttons, then
 * awaited with ShowModalAsync. Slow system calls run inside Task.Run, and the code resumes on the
 * UI thread to toggle progress bars, status text and button states. The shader flow saves the
 * chosen targets, calls LoadShaderOpts, and then ShaderCleanAsync reads them back through
 * ShaderTargets.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Engine.Windows;
using lanneren.Services;
using static lanneren.Core.LangExtension;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace lanneren.Views;

public sealed partial class ToolsView : UserControl
{
    private static async Task StartRestorePoint()
    {
        // The progress bar and status text start collapsed and are placed in the dialog body, so
        // the run callback can show and update them in place.
        var statusTb = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            Visibility = Visibility.Collapsed
        };
        var busy = new ProgressBar
        {
            IsIndeterminate = true,
            Visibility = Visibility.Collapsed
        };

        var intro = ToolWindow(
            "\uE777",
            L("Punkt przywracania", "Restore point"),
            L("Zapis stanu Windows, do którego możesz wrócić.",
              "A snapshot of Windows you can go back to."),
            widthDip: 400);
        var introBody = new StackPanel { Spacing = 14 };
        introBody.Children.Add(Card(
            Muted(L("Zapisuje rejestr, sterowniki i pliki systemowe. Gdy po zmianach coś przestanie działać, wrócisz do tego punktu. Twoje pliki, zdjęcia i gry nie są ruszane. Trwa zwykle do minuty.",
                    "Saves the registry, drivers and system files. If something stops working after changes, you can go back to this point. Your files, photos and games are not touched. It usually takes up to a minute."))));
        introBody.Children.Add(busy);
        introBody.Children.Add(statusTb);
        intro.SetBody(introBody);
        intro.AddButton("settings", L("Ustawienia", "Settings"), FriendDialogWindow.Look.Secondary,
            "\uE713", () => { RestorePoint.RestorePointSettingOpen(); return Task.FromResult(false); }, true);
        intro.AddButton("cancel", L("Zamknij", "Close"), FriendDialogWindow.Look.Secondary, null, null, false);
        intro.AddButton("run", L("Utwórz punkt", "Create point"), FriendDialogWindow.Look.Primary,
            "\uE777", async () =>
            {
                busy.Visibility = Visibility.Visible;
                // Hiding the old status before a repeated run keeps a previous result from showing
                // next to the spinner.
                statusTb.Visibility = Visibility.Collapsed;
                // Creation runs on a thread-pool thread, and the await resumes on the captured UI
                // context, so the Visibility and Text changes below happen on the UI thread.
                var result = await Task.Run(RestorePointManager.CreateRestorePointDetailed);
                busy.Visibility = Visibility.Collapsed;
                // Only Created and ProtectionDisabled get their own text; every other result value
                // falls through to the generic failure message.
                statusTb.Text = result switch
                {
                    RestorePointManager.RestorePointResult.Created =>
                        L("Punkt przywracania utworzony.", "Restore point created."),
                    RestorePointManager.RestorePointResult.ProtectionDisabled =>
                        L("Ochrona systemu jest wyłączona. Włącz ją w ustawieniach przywracania.",
                          "System Protection is off. Enable it in restore settings."),
                    _ =>
                        L("Nie udało się utworzyć punktu przywracania.", "Could not create a restore point.")
                };
                statusTb.Visibility = Visibility.Visible;
                return false;
            }, false);
        await intro.ShowModalAsync();
    }

    /// <summary>
    /// This variant uses the page's own RestoreProgressBar and reports the result in a separate
    /// OptimizeMessageWindow instead of a dialog.
    /// </summary>
    private async void RunRestorePointAsync()
    {
        RestoreProgressBar.Visibility = Visibility.Visible;
        var result = await Task.Run(RestorePointManager.CreateRestorePointDetailed)
            .ConfigureAwait(true);
        RestoreProgressBar.Visibility = Visibility.Collapsed;

        // Polish is chosen only when Application.Current is an App whose language is exactly
        // "pl-PL"; any other case gives English.
        var msg = result switch
        {
            RestorePointManager.RestorePointResult.Created =>
                (Application.Current is App okApp && okApp.language == "pl-PL"
                    ? "Punkt przywracania utworzony."
                    : "Restore point created."),
            RestorePointManager.RestorePointResult.ProtectionDisabled =>
                (Application.Current is App offApp && offApp.language == "pl-PL"
                    ? "Ochrona systemu jest wyłączona. Włącz ją w ustawieniach przywracania."
                    : "System Protection is off. Enable it in restore settings."),
            _ =>
                (Application.Current is App failApp && failApp.language == "pl-PL"
                    ? "Nie udało się utworzyć punktu przywracania."
                    : "Could not create a restore point.")
        };
        new OptimizeMessageWindow(msg).ActivatePainted();
    }

    private async Task StartShaderClean()
    {
        var dlg = ToolWindow(
            "\uE81E",
            L("Cache shaderów", "Shader cache"),
            L("Usuwa cache shaderów DirectX i sterowników GPU.",
              "Clears the DirectX and GPU driver shader cache."),
            widthDip: 500);

        // The saved value is a set of target flags, and each checkbox starts checked when its bit
        // is present.
        var saved = ShaderCachePrefs.Load();
        // Each entry holds the target flag, a lookup key for Get and the fallback label used when
        // the key has no text.
        var kinds = new[]
        {
            (ShaderCacheCleaner.ShaderCacheTarget.DirectX, "ShaderCache_OptDx", "DirectX (D3DSCache)"),
            (ShaderCacheCleaner.ShaderCacheTarget.Nvidia, "ShaderCache_OptNvidia", "NVIDIA"),
            (ShaderCacheCleaner.ShaderCacheTarget.Amd, "ShaderCache_OptAmd", "AMD"),
            (ShaderCacheCleaner.ShaderCacheTarget.Intel, "ShaderCache_OptIntel", "Intel"),
            (ShaderCacheCleaner.ShaderCacheTarget.Vulkan, "ShaderCache_OptVulkan", "Vulkan"),
        };
        var checks = new List<(CheckBox, ShaderCacheCleaner.ShaderCacheTarget)>();
        var opts = new StackPanel { Spacing = 6 };
        opts.Children.Add(Strong(L("Co wyczyścić", "What to clear")));
        foreach (var (flag, key, label) in kinds)
        {
            var cb = new CheckBox
            {
                Content = Get(key, label),
                IsChecked = (saved & flag) != 0,
                Style = (Style)Application.Current.Resources["SwChk"]
            };
            checks.Add((cb, flag));
            opts.Children.Add(cb);
        }
        var body = new StackPanel { Spacing = 14 };
        body.Children.Add(Card(opts));
        body.Children.Add(Muted(L("Zamknij gry przed czyszczeniem. Cache odbuduje się sam przy następnym uruchomieniu gry, pierwsze minuty mogą lekko przycinać.",
                                  "Close your games first. The cache rebuilds itself the next time a game runs, the first minutes may stutter a little.")));
        dlg.SetBody(body);
        dlg.AddButton("cancel", L("Anuluj", "Cancel"), FriendDialogWindow.Look.Secondary, null, null, false);
        var runBtn = dlg.AddButton("run", Get("tools_clean", "Clean"),
            FriendDialogWindow.Look.Primary, "\uE74D", null, false);
        // Rebuilds the OR of all checked flags and enables Run only when at least one is set. For
        // example, with only NVIDIA and Vulkan checked, picked is Nvidia|Vulkan and Run is
        // enabled; unchecking both leaves None and disables it.
        Action refreshRun = () =>
        {
            var picked = ShaderCacheCleaner.ShaderCacheTarget.None;
            foreach (var (box, flag) in checks)
                if (box.IsChecked == true)
                    picked |= flag;
            runBtn.IsEnabled = picked != ShaderCacheCleaner.ShaderCacheTarget.None;
        };
        foreach (var (box, _) in checks)
            box.Click += (_, _) => refreshRun();
        // One call before showing makes the Run button match the saved choices, so saved prefs
        // with no bits open the dialog with Run disabled.
        refreshRun();

        var choice = await dlg.ShowModalAsync();
        // Any result other than "run", such as Cancel, returns without saving or cleaning.
        if (choice != "run") return;

        // The flags are read again from the final checkbox states after the dialog closes.
        var flags = ShaderCacheCleaner.ShaderCacheTarget.None;
        foreach (var (box, flag) in checks)
            if (box.IsChecked == true)
                flags |= flag;
        // A failed save is ignored, and the flow still goes on to reload the options and clean.
        try { ShaderCachePrefs.Save(flags); } catch { }
        LoadShaderOpts();

        await ShaderCleanAsync();
    }

    /// <summary>
    /// Returns at once when no targets are set. Otherwise it disables the button and shows progress
    /// until the session finishes.
    /// </summary>
    private async Task ShaderCleanAsync()
    {
        var targets = ShaderTargets();
        if (targets == ShaderCacheCleaner.ShaderCacheTarget.None) return;
        ToolsShaderBtn.IsEnabled = false;
        ToolsShaderProgress.Visibility = Visibility.Visible;
        try
        {
            await ShaderCacheSession.RunAsync(App.ResolveMainWindow(), targets)
                .ConfigureAwait(true);
            ToolsShaderDone.Visibility = Visibility.Visible;
            // The finally block runs only after this five-second wait, so the button stays
            // disabled while the done marker is visible.
            await Task.Delay(5000).ConfigureAwait(true);
            ToolsShaderDone.Visibility = Visibility.Collapsed;
        }
        catch { }
        finally
        {
            ToolsShaderProgress.Visibility = Visibility.Collapsed;
            ToolsShaderBtn.IsEnabled = true;
        }
    }

    private async void OnReserveToggle(object s, RoutedEventArgs e)
    {
        // While _tweakSync is true, switch changes trigger no storage change.
        if (_tweakSync) return;
        MarkToolSeen("tool-reserve");
        bool want = FeatureOn(ReserveSwitch.IsOn);
        bool ok = false;
        bool inUse = false;
        try
        {
            ReserveSwitch.IsEnabled = false;
            // The switch is disabled during the call so it can't be toggled again before the
            // result is known.
            ok = await Task.Run(() =>
            {
                bool done = want ? ReserveStorage.Enable() : ReserveStorage.Disable();
                if (!done)
                    inUse = ReserveStorage.ReservationInUse();
                return done;
            }).ConfigureAwait(true);
            // The refresh runs whether Enable or Disable succeeded or not.
            await RefreshReserveAsync().ConfigureAwait(true);
        }
        catch { }
        finally
        {
            // An exception leaves ok false, so the switch is enabled again and the generic failure
            // message is shown.
            ReserveSwitch.IsEnabled = true;
        }

        // For example, if Disable fails and ReservationInUse is true, the user gets the message
        // about the pending update; otherwise they get the general one.
        if (!ok)
            Notify(inUse
                ? T("Windows właśnie używa tego miejsca na aktualizację. Zainstaluj aktualizacje, uruchom komputer ponownie i spróbuj jeszcze raz.",
                    "Windows is using this space for an update right now. Install updates, restart the PC and try again.")
                : T("Windows nie zmienił zarezerwowanego miejsca.",
                    "Windows didn't change reserved storage."));
    }

    private async void StartAiToolOffer(string source, string titlePl, string titleEn, string bodyPl, string bodyEn)
    {
        // With no XamlRoot there is nothing to host the dialog, so the method does nothing.
        if (XamlRoot == null)
            return;

        // A window hidden in the tray waits for startup to finish, then comes forward.
        var state = App.ResolveMainWindow();
        if (state != null && !state.AppWindow.IsVisible)
        {
            // Waits for startup in 250 ms steps up to 240 times, about 60 seconds. The window is
            // then shown from the tray even if startup never finished.
            for (int i = 0; i < 240 && !StartupPipeline.Done; i++)
                await Task.Delay(250);
            App.ShowMainWindowFromTray(state);
            await Task.Delay(500);
            // XamlRoot is checked again because it can change during the waits above.
            if (XamlRoot == null) return;
        }

        App app = Application.Current as App;
        // No trial is offered when Application.Current is not an App.
        bool canTrial = app != null && TrialUiHelper.CanOfferTrial(app);
        bool isPl = (Application.Current as App)?.language == "pl-PL";
        // The dialog gets two callbacks: one records that the upsell was shown, and one starts the
        // trial through Functions.BTNTrial.
        PaywallCatalogUpsellDialog.Show(
            XamlRoot,
            isPl ? titlePl : titleEn,
            isPl ? bodyPl : bodyEn,
            () => UpsellScreen.MarkUpsellShownRecord(true),
            () => new Functions().BTNTrial(),
            canTrial);
    }
}
