/*
 * Drives the custom-OS repair panel, the DNS chooser dialog and the system fix button.
 * CustomOsCheckAsync runs detection off the UI thread and renders the findings. CustomOsFix_Click
 * repairs the ticked findings, re-runs that check so the list shows what remains, and then reports
 * the outcome through a nullable restart flag. The DNS chooser stores the picked radio key and
 * hands off to the search, manual or reset click handlers. Descendants walks a tree of panels,
 * borders, content controls and viewboxes depth-first.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Windows;
using lanneren.Scripts.SystemOpt;
using lanneren.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using FrameworkElement = Microsoft.UI.Xaml.FrameworkElement;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using Panel = Microsoft.UI.Xaml.Controls.Panel;

namespace lanneren.Views
{
    public sealed partial class ToolsView : UserControl
    {
        private async Task CustomOsCheckAsync()
        {
            // The check button is disabled for the duration of the scan, and the old list is
            // cleared before scanning, so stale findings never sit beside a new result.
            CustomOsCheckBtn.IsEnabled = false;
            CustomOsFixBtn.Visibility = Visibility.Collapsed;
            CustomOsList.Children.Clear();
            CustomOsProgress.Visibility = Visibility.Visible;
            try
            {
                MarkToolSeen("tool-customos");
                // Both calls share one Task.Run, so both reads happen off the UI thread; the tuple
                // is then deconstructed after the await.
                var (name, findings) = await Task.Run(() => (CustomOsRepair.BuildName(), CustomOsRepair.Detect()));
                var lines = new List<string>();
                // Worked case: a detected name with zero findings gives two lines, the name and
                // "no changes". Findings that are all unfixable add no hint, so only the name line
                // appears, or empty text if the name is null.
                if (name != null) lines.Add(T("Wykryty system: " + name + ".", "Detected system: " + name + "."));
                if (findings.Count == 0) lines.Add(T("Nie widzimy zmian, które psułyby Windows. Wszystko na domyślnych.", "We see no changes that break Windows. Everything is on defaults."));
                else if (findings.Any(f => f.Fixable)) lines.Add(T("Odznacz to, co chcesz zostawić tak, jak jest.", "Untick what you want to keep as it is."));
                ShowCustomOsList(findings);
                CustomOsResult.Text = string.Join(Environment.NewLine, lines);
                CustomOsResult.Visibility = Visibility.Visible;
            }
            catch (Exception)
            {
                // Any exception from detection or from building the list lands here, and a list
                // that was partly built stays visible above the generic message.
                CustomOsResult.Text = T("Nie udało się sprawdzić systemu.", "Couldn't check the system.");
                CustomOsResult.Visibility = Visibility.Visible;
            }
            finally
            {
                CustomOsProgress.Visibility = Visibility.Collapsed;
                CustomOsCheckBtn.IsEnabled = true;
            }
        }

        private async void CustomOsFix_Click(object sender, RoutedEventArgs e)
        {
            // The selection is read before any control is disabled; an empty selection returns
            // without touching the UI.
            var findings = SelectedCustomOsFindings();
            if (findings.Count == 0) return;
            CustomOsFixBtn.IsEnabled = false;
            CustomOsCheckBtn.IsEnabled = false;
            // Blocking hit testing stops ticks from changing while Fix runs, so findings.Count in
            // the message matches the set that was actually sent.
            CustomOsList.IsHitTestVisible = false;
            CustomOsProgress.Visibility = Visibility.Visible;
            // Null means Fix threw, since the exception is swallowed below; that null selects the
            // failure message.
            bool? needsRestart = null;
            try
            {
                needsRestart = await Task.Run(() => CustomOsRepair.Fix(findings));
            }
            catch (Exception)
            {
            }
            finally
            {
                // The fix button is not re-enabled here. The re-check below collapses it as its
                // first step anyway.
                CustomOsProgress.Visibility = Visibility.Collapsed;
                CustomOsCheckBtn.IsEnabled = true;
                CustomOsList.IsHitTestVisible = true;
            }
            // The re-check runs even after a failure, because the failure message points the user
            // at the refreshed list. Example: Fix returns true for 3 findings, giving "Defaults
            // restored (3). Restart the PC…".
            await CustomOsCheckAsync();
            string message;
            if (needsRestart.HasValue)
                message = needsRestart.Value
                    ? T($"Przywrócono domyślne ustawienia ({findings.Count}). Uruchom komputer ponownie, żeby wszystko zadziałało.", $"Defaults restored ({findings.Count}). Restart the PC for everything to take effect.")
                    : T($"Przywrócono domyślne ustawienia ({findings.Count}).", $"Defaults restored ({findings.Count}).");
            else
                message = T("Naprawa się nie udała. Lista powyżej pokazuje, co zostało.", "The repair failed. The list above shows what's left.");
            Notify(message);
        }

        private async void DNS_Manual_Click(object sender, RoutedEventArgs e)
        {
            var dns = await new OptimizePC().ShowManualDnsDialogAsync(null);
            // A blank result, such as a cancelled dialog, leaves the current DNS display
            // unchanged.
            if (!string.IsNullOrWhiteSpace(dns)) SetDnsCurrentDisplay(dns);
        }

        private async void DNS_Search_Click(object sender, RoutedEventArgs e)
        {
            var dns = await new OptimizePC().GetBestDNSAsync(App.ResolveMainWindow());
            // Same rule as the manual path: only a non-blank server string updates the display.
            if (!string.IsNullOrWhiteSpace(dns)) SetDnsCurrentDisplay(dns);
        }

        /// <summary>
        /// Iterative pre-order traversal that never yields the root. Only Panel, Border,
        /// ContentControl and Viewbox are opened; every other element is treated as a leaf.
        /// </summary>
        private static IEnumerable<FrameworkElement> Descendants(FrameworkElement root)
        {
            if (root == null) yield break;
            var stack = new Stack<FrameworkElement>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var current = stack.Pop();
                if (!ReferenceEquals(current, root)) yield return current;
                IEnumerable<object> children = current switch
                {
                    Panel panel => panel.Children,
                    Border border => new object[] { border.Child },
                    ContentControl contentControl => new object[] { contentControl.Content },
                    Viewbox viewbox => new object[] { viewbox.Child },
                    _ => Array.Empty<object>()
                };
                // OfType drops null content and non-element content such as strings. Pushing in
                // reverse makes siblings pop in their original order: children A, B, C are pushed
                // as C, B, A, so A and its whole subtree come out before B.
                foreach (var child in children.OfType<FrameworkElement>().Reverse()) stack.Push(child);
            }
        }

        private async Task ShowDnsChooserAsync()
        {
            var dlg = ToolWindow("\uE968", "DNS", L("Serwer, który zamienia adresy stron i gier na IP.", "The server that turns site and game addresses into IPs."), 540);
            string current;
            // If reading the current DNS throws, the card shows "-" instead of failing the dialog.
            try { current = new OptimizePC().GetCurrentDnsDisplay(); }
            catch { current = "-"; }
            var body = new StackPanel { Spacing = 12 };
            var currentPanel = new StackPanel { Spacing = 2 };
            currentPanel.Children.Add(Muted(LangExtension.Get("tools_dns_current", "Your current DNS:")));
            currentPanel.Children.Add(Strong(string.IsNullOrWhiteSpace(current) ? "-" : current));
            body.Children.Add(Card(currentPanel));
            var options = new (string Key, string Title, string Detail)[]
            {
                ("search", L("Znajdź najszybszy", "Find the fastest"), L("Test kilkunastu publicznych serwerów, potem wybierzesz najszybszy.", "Tests a dozen public servers, then you pick the fastest.")),
                ("manual", L("Ustaw ręcznie", "Set it manually"), L("Cloudflare, Google, Quad9 albo własne adresy.", "Cloudflare, Google, Quad9 or your own addresses.")),
                ("reset", L("Przywróć automatyczny", "Back to automatic"), L("DNS od dostawcy internetu, jak przed zmianami.", "Your internet provider's DNS, as before any changes."))
            };
            // Starts as "search" to match the radio that is checked initially; each radio's
            // Checked handler overwrites this captured local.
            var pick = "search";
            var list = new StackPanel { Spacing = 4 };
            foreach (var option in options)
            {
                var content = new StackPanel { Spacing = 1 };
                content.Children.Add(Strong(option.Title));
                content.Children.Add(Muted(option.Detail));
                var radio = new RadioButton { GroupName = "SwDnsAction", Content = content, IsChecked = option.Key == pick };
                AccentRadio(radio);
                AutomationProperties.SetName(radio, option.Title);
                // Each lambda captures its own iteration's option, so a radio always sets its own
                // key.
                radio.Checked += (_, _) => pick = option.Key;
                list.Children.Add(radio);
            }
            body.Children.Add(Card(list));
            dlg.SetBody(body);
            dlg.AddButton("cancel", L("Anuluj", "Cancel"), FriendDialogWindow.Look.Secondary);
            dlg.AddButton("run", L("Dalej", "Continue"), FriendDialogWindow.Look.Primary, "\uE72A");
            // Any result other than "run", including Cancel or closing the window, exits without
            // changing DNS.
            if (await dlg.ShowModalAsync() != "run") return;
            switch (pick)
            {
                case "search":
                    // The async void handlers are fire-and-forget here, and this method does not
                    // wait for the search or manual dialogs to finish.
                    DNS_Search_Click(this, new RoutedEventArgs());
                    break;
                case "manual":
                    DNS_Manual_Click(this, new RoutedEventArgs());
                    break;
                case "reset":
                    DNS_Reset_Click(this, new RoutedEventArgs());
                    // The confirmation opens as soon as the reset handler returns, without
                    // awaiting anything.
                    new OptimizeMessageWindow(L("DNS wrócił do automatycznego od dostawcy internetu.", "DNS is back to your internet provider's automatic setting.")).ActivatePainted();
                    break;
            }
        }

        private async void FixSystemBTN_Click(object sender, RoutedEventArgs e)
        {
            bool system = FixSystemOption.IsChecked.GetValueOrDefault();
            bool apps = FixAppsOption.IsChecked.GetValueOrDefault();
            bool services = FixServicesOption.IsChecked.GetValueOrDefault();
            // With no option ticked the click does nothing and no progress is shown.
            if (!system && !apps && !services) return;
            FixSystemProgressBar.Visibility = Visibility.Visible;
            FixSystemBTN.IsEnabled = false;
            // The done status is hidden at the start and shown only if RunAsync completes without
            // throwing; finally restores the progress bar and button either way.
            Status_Fix_done.Visibility = Visibility.Collapsed;
            try
            {
                await SystemFixSession.RunAsync(system, apps, services, App.ResolveMainWindow());
                Status_Fix_done.Visibility = Visibility.Visible;
            }
            finally
            {
                FixSystemProgressBar.Visibility = Visibility.Collapsed;
                FixSystemBTN.IsEnabled = true;
            }
        }
    }
}
