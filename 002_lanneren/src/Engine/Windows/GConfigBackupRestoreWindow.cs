using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Services.GConfig;

namespace lanneren.Engine.Windows
{
    /// <summary>
    /// The G-Config backup / restore prompt of the games and apps pages: the entity's backup
    /// sessions (newest first) to restore one, or "snapshot" for a new backup. Shown as a dialog
    /// over the main window; any close other than the two actions is a cancel.
    /// </summary>
    public sealed class GConfigBackupRestoreWindow
    {
        public GConfigBackupRestoreResult? Result { get; private set; }

        /// <summary>The backup folder of one game or app: &lt;root&gt;\Backup\Games|Apps\&lt;id&gt; (as the config run writes it).</summary>
        public static string EntityBackupDir(string rootFolder, string gameOrApp, string gameId)
            => Path.Combine(rootFolder ?? "", "Backup", gameOrApp == "app" ? "Apps" : "Games", gameId ?? "");

        /// <summary>The entity's backup sessions, newest first (none when it has no catalog).</summary>
        public static List<GConfigBackupSession> LoadSessions(string rootFolder, string gameOrApp, string gameId)
        {
            var doc = GConfigBackupCatalog.TryLoad(EntityBackupDir(rootFolder, gameOrApp, gameId), gameOrApp, gameId);
            return (doc?.Sessions ?? new List<GConfigBackupSession>())
                .Where(s => s != null && !string.IsNullOrWhiteSpace(s.Id))
                .OrderByDescending(s => s.Id, StringComparer.Ordinal)
                .ToList();
        }

        public static async Task<GConfigBackupRestoreResult> ShowAsync(string rootFolder, string gameId, string gameOrApp, string displayName)
        {
            bool pl = lanneren.Core.LangExtension.Get("About_3", "").StartsWith("Aktualna", StringComparison.Ordinal);
            var sessions = LoadSessions(rootFolder, gameOrApp, gameId);
            var list = new ListView { SelectionMode = ListViewSelectionMode.Single, MaxHeight = 320 };
            foreach (var s in sessions)
            {
                string title = GConfigBackupCatalog.FormatSessionTitle(s.Id, pl);
                string label = string.IsNullOrWhiteSpace(s.Label) ? GConfigBackupCatalog.DefaultLabel(s.Source) : s.Label;
                list.Items.Add(new ListViewItem
                {
                    Tag = s.Id,
                    Content = (string.IsNullOrEmpty(title) ? s.Id : title) + " · " + label + " · " + s.Files.Count + (pl ? " plik(ów)" : " file(s)"),
                });
            }
            var panel = new StackPanel { Spacing = 8 };
            panel.Children.Add(new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = sessions.Count == 0
                    ? (pl ? "Brak backupów configu." : "No config backups yet.")
                    : (pl ? "Wybierz backup do przywrócenia:" : "Pick a backup to restore:"),
            });
            if (sessions.Count > 0) panel.Children.Add(list);

            var dialog = new ContentDialog
            {
                Title = displayName ?? "",
                Content = panel,
                PrimaryButtonText = pl ? "Przywróć" : "Restore",
                SecondaryButtonText = pl ? "Utwórz backup" : "Create backup",
                CloseButtonText = pl ? "Anuluj" : "Cancel",
                DefaultButton = ContentDialogButton.Close,
                IsPrimaryButtonEnabled = false,
                XamlRoot = App.ResolveMainWindow()?.Content?.XamlRoot,
            };
            list.SelectionChanged += (_, _) => dialog.IsPrimaryButtonEnabled = list.SelectedItem != null;

            var win = new GConfigBackupRestoreWindow();
            ContentDialogResult answer;
            try { answer = await dialog.ShowAsync(); }
            catch { answer = ContentDialogResult.None; }
            win.Result = answer switch
            {
                ContentDialogResult.Primary when list.SelectedItem is ListViewItem { Tag: string id }
                    => new GConfigBackupRestoreResult { Action = "restore", SessionId = id },
                ContentDialogResult.Secondary => new GConfigBackupRestoreResult { Action = "snapshot" },
                _ => new GConfigBackupRestoreResult { Cancelled = true },
            };
            return win.Result;
        }
    }
}
