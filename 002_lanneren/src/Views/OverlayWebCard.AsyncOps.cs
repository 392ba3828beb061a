/*
 * Drives the WebView2 parts of the overlay card that need awaiting. It builds the per-site list of
 * remembered launch choices and permissions, whose forget buttons reset one entry and rebuild the
 * list. It runs find-on-page against the active tab, keeping the last started term in _findTerm.
 * It finishes pending extensions and lowers page memory, polls Open until a new window's card
 * exists and then moves a tab into it, and runs a browser import on the thread pool and turns the
 * result into a localized message.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using WinRT.Interop;
using Windows.ApplicationModel.DataTransfer;
using Windows.Data.Xml.Dom;
using Windows.Foundation;
using Windows.Storage;
using Windows.UI;
using Windows.UI.Notifications;
using lanneren.Core;

namespace lanneren.Views
{
    // Karta WebView2 w nakładce: uprawnienia stron, wyszukiwanie na stronie, przenoszenie kart
    // między oknami, import z innych przeglądarek i usypianie stron.
    public sealed partial class OverlayWebCard : UserControl
    {
        // Lista zapamiętanych decyzji per strona: programy otwierane z linków oraz uprawnienia
        // WebView2 (stan „dozwolone/zablokowane”), każda z przyciskiem „zapomnij”.
        private async Task BuildSitePermissions(StackPanel list)
        {
            // Cleared here and again after the await. Forget handlers start rebuilds without
            // awaiting them, so overlapping calls can occur, and the second clear leaves only the
            // rows of the call that resumes last.
            list.Children.Clear();
            var core = AnyCore();
            // Without any CoreWebView2 only a hint row is shown.
            if (core == null) { list.Children.Add(Hint("overlay_web_ext_need_page")); return; }
            IReadOnlyList<CoreWebView2PermissionSetting> settings;
            try
            {
                // On failure the list stays cleared and the error is only logged.
                settings = await core.Profile.GetNonDefaultPermissionSettingsAsync();
            }
            catch (Exception e) { CrashProbe.Line("OverlayWeb: lista uprawnien stron: " + e.Message); return; }
            list.Children.Clear();
            var sites = lanneren.Services.OverlayWebPrefs.LaunchSites();
            // The "none" hint appears only when both launch choices and permission settings are
            // empty.
            if (settings.Count == 0 && sites.Count == 0) list.Children.Add(Hint("overlay_web_site_none"));

            // Each entry pairs an origin with a scheme. These rows keep the order LaunchSites
            // returns and come before all permission rows.
            foreach (var (o, sch) in sites)
            {
                    var row = new Grid { ColumnSpacing = 8, MinHeight = 32 };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.Children.Add(new FontIcon { Glyph = "\uE8A7", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 14, Foreground = Brush("SwMutedBrush"), VerticalAlignment = VerticalAlignment.Center });
                    var t = new TextBlock { Text = Host(o) + " - " + string.Format(LangExtension.Get("overlay_web_launch_row", "open {0}"), ProgramName(sch)), FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Brush("SwFgBrush"), VerticalAlignment = VerticalAlignment.Center };
                    Grid.SetColumn(t, 1); row.Children.Add(t);
                    // The handler removes the stored choice and then rebuilds the whole list. The
                    // rebuild task is not awaited.
                    var forget = Icon("\uE74D", "overlay_web_site_forget", (_, _) => { lanneren.Services.OverlayWebPrefs.ForgetLaunch(o, sch); BuildSitePermissions(list); }, 30, 12);
                    Grid.SetColumn(forget, 2); row.Children.Add(forget);
                    list.Children.Add(row);
            }

            // Ordinal case-insensitive sorting by origin keeps all settings of one site next to
            // each other.
            foreach (var setting in settings.OrderBy(x => x.PermissionOrigin, StringComparer.OrdinalIgnoreCase))
            {
                var row = new Grid { ColumnSpacing = 8, MinHeight = 32 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // Four columns here, holding the glyph, the text, the state label and the forget
                // button. The launch rows have no state column.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.Children.Add(new FontIcon { Glyph = SitePermGlyph(setting.PermissionKind), FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 14, Foreground = Brush("SwMutedBrush"), VerticalAlignment = VerticalAlignment.Center });
                var t = new TextBlock { Text = Host(setting.PermissionOrigin) + " - " + SitePermText(setting.PermissionKind), FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Brush("SwFgBrush"), VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(t, 1); row.Children.Add(t);
                // Every state other than Allow gets the blocked label and warning brush.
                bool allowed = setting.PermissionState == CoreWebView2PermissionState.Allow;
                var state = new TextBlock { Text = LangExtension.Get(allowed ? "overlay_web_site_allowed" : "overlay_web_site_blocked"), FontSize = 12, Foreground = Brush(allowed ? "SwAccBrush" : "SwWarnBrush"), VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(state, 2); row.Children.Add(state);
                // Setting the state back to Default takes the entry out of the non-default
                // settings, so the rebuild drops the row. If the call fails, the list is not
                // rebuilt. The core used is the one captured when this list was built.
                var forget = Icon("\uE74D", "overlay_web_site_forget", async (_, _) => { try { await core.Profile.SetPermissionStateAsync(setting.PermissionKind, setting.PermissionOrigin, CoreWebView2PermissionState.Default); } catch (Exception e) { CrashProbe.Line("OverlayWeb: zapomnij uprawnienie strony: " + e.Message); return; } BuildSitePermissions(list); }, 30, 12);
                Grid.SetColumn(forget, 3); row.Children.Add(forget);
                list.Children.Add(row);
            }
        }

        // Szukanie na stronie: nowa fraza startuje wyszukiwanie, ta sama przechodzi do
        // następnego (step > 0) lub poprzedniego (step < 0) trafienia.
        private async Task RunFindAsync(int step)
        {
            // Only the active tab's page is searched.
            var core = Active()?.View?.CoreWebView2;
            if (core == null) return;
            string term = _findBox.Text;
            try
            {
                // An empty box forgets the term and stops find, so later text always counts as
                // new.
                if (term.Length == 0)
                {
                    _findTerm = "";
                    core.Find.Stop();
                }
                else if (term != _findTerm)
                {
                    // The term is stored before starting, so the next call with the same text
                    // steps instead of restarting. For example, typing "ab" starts a search, then
                    // Enter with step 1 calls FindNext.
                    _findTerm = term;
                    var options = core.Environment.CreateFindOptions();
                    options.FindTerm = term;
                    // The built-in find dialog is suppressed and all matches are highlighted.
                    options.SuppressDefaultFindDialog = true;
                    options.ShouldHighlightAllMatches = true;
                    await core.Find.StartAsync(options);
                }
                else if (step > 0) core.Find.FindNext();
                else if (step < 0) core.Find.FindPrevious();
            }
            catch (Exception e) { CrashProbe.Line("OverlayWeb find: " + e.Message); }
            // Only stepping waits 150 ms before PaintFind. With step 0 the repaint happens right
            // away.
            if (step != 0) await Task.Delay(150);
            PaintFind();
        }

        /// <summary>
        /// Static, so it repaints pinned items on every card in Open, not only on this one.
        /// </summary>
        private static async Task FinishPendingExtensionsAsync(CoreWebView2 core)
        {
            await lanneren.Services.OverlayWebExtensions.FinishPendingAsync(core);
            foreach (var card in Open) card.PaintPinned();
        }

        private static async Task LimitPageMemoryAsync(CoreWebView2 core)
        {
            try
            {
                // Lowers the memory target, pauses every video and audio element only when the
                // page reports playing audio, then tries to suspend. Any exception is swallowed,
                // so a failed step just ends the attempt.
                core.MemoryUsageTargetLevel = CoreWebView2MemoryUsageTargetLevel.Low;
                if (core.IsDocumentPlayingAudio)
                    await core.ExecuteScriptAsync(
                        "document.querySelectorAll('video,audio').forEach(m=>m.pause())");
                await core.TrySuspendAsync();
            }
            catch { }
        }

        // Czeka (do 30 × 100 ms), aż powstanie nowe okno o danym id, i przenosi do niego kartę.
        private async Task MoveTabToNewWindowAsync(string id, Tab tab)
        {
            for (int attempt = 0; attempt < 30; attempt++)
            {
                var target = Open.FirstOrDefault(c => c.WindowId == id);
                if (target != null)
                {
                    // Checked after each wait. If the tab moved to another owner or was closed in
                    // the meantime, nothing happens.
                    if (tab.Owner != this || !_tabs.Contains(tab)) return;
                    GiveTab(tab, target, true);
                    // Empty tabs in the target are dropped before IndexOf, so the index reflects
                    // the shifted positions. _active is cleared to -1 before Show selects the
                    // moved tab, and the session is then saved.
                    target.DropEmptyTabs();
                    target._active = -1;
                    target.Show(target._tabs.IndexOf(tab));
                    target.SaveSession();
                    CrashProbe.Line("OverlayWeb: karta w nowym oknie " + id);
                    return;
                }
                await Task.Delay(100);
            }
            // When no card with this id appears within the attempts, the tab stays here and only a
            // log line records it.
            CrashProbe.Line("OverlayWeb: nowe okno " + id + " nie powstalo - karta zostaje");
        }

        /// <summary>
        /// Static. The import runs on the thread pool, and both success and exceptions end as a
        /// user-facing string.
        /// </summary>
        private static async Task<string> ImportFromAsync(lanneren.Services.OverlayWebImport.Source source, bool marks, bool history)
        {
            try
            {
                // The import returns counts of bookmarks, history pages and extensions still to be
                // added.
                var (bookmarks, pages, extensions) = await Task.Run(() => lanneren.Services.OverlayWebImport.Import(source, marks, history));
                CrashProbe.Line("OverlayWeb: import z " + source.Key + ": zakladki " + bookmarks + ", historia " + pages + ", rozszerzenia do dodania " + extensions);
                string done = string.Format(LangExtension.Get("overlay_web_import_done", "{0}: {1} bookmarks and {2} history pages imported."), source.Name, bookmarks, pages);
                // The extension sentence is appended only for a positive count. For example, 3
                // gives "... 3 extensions can be added in settings."
                return extensions > 0
                    ? done + " " + string.Format(LangExtension.Get("overlay_web_import_exts_left", "{0} extensions can be added in settings."), extensions)
                    : done;
            }
            catch (Exception e)
            {
                // The full exception goes to the log, while the user sees only its message after
                // the localized failure text.
                CrashProbe.Line("OverlayWeb: import z " + source.Key + ": " + e);
                return LangExtension.Get("overlay_web_import_failed", "Import failed") + " (" + e.Message + ")";
            }
        }
    }
}
