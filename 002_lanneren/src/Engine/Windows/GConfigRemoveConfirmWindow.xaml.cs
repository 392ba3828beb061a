/*
 * Shows a fixed-size popup that lists the config files due for removal, in Polish or English, and
 * reports the user's decision to an awaiting caller. ShowAsync builds the window, hooks its Closed
 * event to a TaskCompletionSource, activates it and awaits the task. The two button handlers set
 * Result before calling Close, so the Closed handler reads their choice. Any other way of closing
 * leaves Result null, which is reported as a cancelled result. The listed rows are the targets
 * passed through GConfigRemovePreview.ExistingOnly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using lanneren.Core.Compat;
using lanneren.Services.GConfig;

using Microsoft.UI.Windowing;

namespace lanneren.Engine.Windows
{
    public sealed partial class GConfigRemoveConfirmWindow : AppWindowBase
    {
        private readonly bool _pl;

        public GConfigRemoveConfirmResult Result { get; private set; }

        public GConfigRemoveConfirmWindow(string displayName, IReadOnlyList<GConfigRemoveTargetRow> targets)
        {
            InitializeComponent();

            // Polish text is used only when the app's language equals "pl-PL", ignoring case; a
            // missing App instance or a null language falls back to English.
            _pl = string.Equals((Microsoft.UI.Xaml.Application.Current as App)?.language, "pl-PL", StringComparison.OrdinalIgnoreCase);

            // The rows are materialized once, so the summary count and the list's ItemsSource work
            // on the same snapshot.
            var rows = GConfigRemovePreview.ExistingOnly(targets).ToList();

            UsePopupDialogChrome(true);

            SetTitleBar(TitleBar);
            SetSize(620, 520);
            CenterOnScreen();

            // The window size is locked by turning off resizing, maximizing and minimizing
            // whenever the presenter is an OverlappedPresenter.
            if (AppWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.IsResizable = false;
                presenter.IsMaximizable = false;
                presenter.IsMinimizable = false;
            }

            WindowDwmHelper.TrySetShownInSwitchers(AppWindow, false);
            // The client area is repainted on every activation change except deactivation.
            Activated += (_, e) =>
            {
                if (e.WindowActivationState != Microsoft.UI.Xaml.WindowActivationState.Deactivated)
                    ForceClientPaint();
            };

            var displayNameResolved = string.IsNullOrWhiteSpace(displayName)
                ? (_pl ? "gra" : "game")
                : displayName;

            TitleText.Text = _pl ? "Reset plików config" : "Reset config files";
            HintText.Text = _pl
                ? $"Sprawdź listę plików, które zostaną usunięte z {displayNameResolved}."
                : $"Review the files that will be removed from {displayNameResolved}.";

            // With no rows, the remove button is disabled and the backup option is hidden, so the
            // dialog can only end as cancelled.
            if (rows.Count == 0)
            {
                SummaryText.Text = _pl
                    ? "Nie znaleziono istniejących plików config do usunięcia."
                    : "No existing config files found to remove.";
                BackupBeforeRemoveCheck.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                RemoveButton.IsEnabled = false;
            }
            else
            {
                SummaryText.Text = _pl
                    ? $"Do usunięcia: {rows.Count} {PluralFiles(rows.Count)}."
                    : $"{rows.Count} {(rows.Count == 1 ? "file" : "files")} will be removed.";
                RemoveButton.IsEnabled = true;
            }

            CancelButton.Content = lanneren.Properties.Langs.lang.Btn_Cancel;
            RemoveButton.Content = _pl ? "Usuń pliki" : "Remove files";
            BackupBeforeRemoveCheck.Content = _pl ? "Utwórz backup przed usunięciem" : "Create backup before removing";

            TargetList.ItemsSource = rows;
        }

        /// <summary>
        /// Picks the Polish plural from the count: 1 gives "plik", 2 to 4 give "pliki", and
        /// anything else gives "plików", e.g. 5, 12 or 0.
        /// </summary>
        private string PluralFiles(int count)
        {
            if (count == 1) return "plik";
            if (count >= 2 && count <= 4) return "pliki";
            return "plików";
        }

        private void CancelButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            Result = new GConfigRemoveConfirmResult { Cancelled = true };
            Close();
        }

        private void RemoveButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            Result = new GConfigRemoveConfirmResult
            {
                Cancelled = false,
                Confirmed = true,
                BackupBeforeRemove = BackupBeforeRemoveCheck.IsChecked == true
            };
            Close();
        }

        public static async Task<GConfigRemoveConfirmResult> ShowAsync(string displayName, IReadOnlyList<GConfigRemoveTargetRow> targets)
        {
            var tcs = new TaskCompletionSource<GConfigRemoveConfirmResult>();
            var win = new GConfigRemoveConfirmWindow(displayName, targets);
            // TrySetResult completes the task once; when Result was never set, a cancelled result
            // is supplied instead.
            win.Closed += (_, _) => tcs.TrySetResult(win.Result ?? new GConfigRemoveConfirmResult { Cancelled = true });
            win.ActivatePainted();
            return await tcs.Task;
        }
    }
}
