/*
 * Shows a fixed, read-only list of the processes closed this session, with localized text and
 * fallback English strings. Each row gets a badge whose label and colors mark whether the process
 * came from the catalog or from the user's list. Closing raises `Completed` once, then dismisses
 * the window.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace lanneren.Engine.Windows {

    /// <summary>
    /// 이번 세션에 종료한 프로세스 목록을 보여 준다. 닫으면 Completed 를 알린다.
    /// </summary>
    public sealed partial class KillRelaunchPreviewWindow : AppWindowBase
    {
        /// <summary>
        /// This flag is set on the first `Finish`, so `Completed` is raised at most once however
        /// many times close is requested.
        /// </summary>
        private bool _finished;

        /// <summary>
        /// Raised once when the user closes the window.
        /// </summary>
        public event Action Completed;

        public KillRelaunchPreviewWindow(IReadOnlyList<KillRelaunchPending> pending)
        {
            InitializeComponent();

            UsePopupDialogChrome(false);
            SetTitleBar(TitleBar);
            SetSize(460, 520);
            CenterOnScreen();

            if (AppWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.IsResizable = false;
                presenter.IsMaximizable = false;
                presenter.IsMinimizable = false;
            }

            ChromeTitle.Text = LangExtension.Get("pro_kill_relaunch_preview_chrome", "LanneRen");
            TitleText.Text = LangExtension.Get("pro_kill_relaunch_preview_title", "What we will restore");
            // A null `pending` gives a count of 0. The count includes null or blank entries that
            // are skipped below, so the number in the intro can exceed the number of rows.
            int count = pending != null ? pending.Count : 0;
            // The localized template must keep a `{0}` placeholder for the count.
            IntroText.Text = string.Format(
                LangExtension.Get("pro_kill_relaunch_preview_intro",
                    "LanneRen closed these {0} processes this session and can start them again."),
                count);
            CloseButton.Content = LangExtension.Get("pro_kill_relaunch_preview_close", "Close");

            var items = new ObservableCollection<ProcessListEntryItem>();
            if (pending != null)
            {
                foreach (var p in pending)
                {
                    // Entries with no usable name are skipped rather than shown as empty rows.
                    if (p == null || string.IsNullOrWhiteSpace(p.Name)) continue;
                    var entry = ProcessListIconHelper.CreateEntry(p.Name);
                    // SkipBadge 재활용하되 카탈로그(SW)와 사용자 리스트를 색으로 구분한다.
                    StampSource(entry, p.FromCatalog);
                    items.Add(entry);
                }
            }

            // The list is built once here and never changes afterwards.
            ProcessList.ItemsSource = items;
        }

        private static void StampSource(ProcessListEntryItem item, bool fromCatalog)
        {
            // Each source gets one RGB triple. The text and border use it fully opaque, while the
            // background uses alpha 51 of 255, about 20% opacity.
            byte r = fromCatalog ? (byte)0x1E : (byte)0x8A;
            byte g = fromCatalog ? (byte)0xB3 : (byte)0x8A;
            byte b = fromCatalog ? (byte)0x4A : (byte)0x8A;
            item.SkipBadgeVisibility = Visibility.Visible;
            item.SkipBadgeText = fromCatalog
                ? LangExtension.Get("pro_skip_badge_catalog", "SW list")
                : LangExtension.Get("pro_kill_relaunch_source_user", "Your list");
            item.SkipBadgeForeground = new SolidColorBrush(ColorHelper.FromArgb(255, r, g, b));
            item.SkipBadgeBorder = new SolidColorBrush(ColorHelper.FromArgb(255, r, g, b));
            item.SkipBadgeBackground = new SolidColorBrush(ColorHelper.FromArgb(51, r, g, b));
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Finish();

        private void Finish()
        {
            // Repeated calls return immediately once the flag is set.
            if (_finished) return;
            _finished = true;
            // Listeners run before `SafeDismiss`, while the window is still open.
            Completed?.Invoke();
            SafeDismiss();
        }
    }
}
