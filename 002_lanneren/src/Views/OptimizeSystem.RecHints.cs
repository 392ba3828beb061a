/*
 * Pairs each recommendation label (a TextBlock) with the toggle switch or check box beside it,
 * records whether that control should be on or off, and keeps the label, an injected chip and a
 * summary banner in step with the control's state. GetRecHint builds each hint once, hooks its
 * control and caches it. Control changes funnel into QueueRecHintSync, which merges bursts into
 * one SyncRecHints pass on the dispatcher. The same class pins a category header with a
 * composition expression, switches grid columns with width, plays an entry animation and shows the
 * pro panel or the paywall from the license state.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using lanneren.Core;
using lanneren.Engine.Management;
using lanneren.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace lanneren.Views
{
    public sealed partial class OptimizeSystem : UserControl
    {
        /// <summary>
        /// Cache keyed by the label element, holding one RecHint per label; GetRecHint fills it
        /// lazily.
        /// </summary>
        private readonly Dictionary<TextBlock, RecHint> _recHints = new();
        /// <summary>
        /// Controls whose change events are already subscribed, so a control shared by several
        /// labels is hooked only once.
        /// </summary>
        private readonly HashSet<FrameworkElement> _recHookedControls = new();

        /// <summary>
        /// Returns the cached hint. On first use it resolves the label's sibling control and
        /// category grid, injects the chip and hooks the control before caching. Later calls get
        /// the same instance, so flags set on it persist between syncs.
        /// </summary>
        private RecHint GetRecHint(TextBlock rec)
        {
            if (_recHints.TryGetValue(rec, out RecHint? found))
                return found;

            var hint = new RecHint
            {
                Control = FindRecControl(rec),
                Category = FindCategoryGrid(rec)
            };
            hint.Chip = AttachRecChip(rec);
            HookRecControl(hint.Control);
            _recHints[rec] = hint;
            return hint;
        }

        /// <summary>
        /// Records advice and clears any earlier block, so the label becomes an ordinary
        /// recommendation again; visibility changes only on the next SyncRecHints.
        /// </summary>
        private void RegisterRecAdvice(TextBlock rec, bool recommendOn)
        {
            RecHint hint = GetRecHint(rec);
            hint.RecommendOn = recommendOn;
            hint.HasAdvice = true;
            hint.Blocked = false;
        }

        /// <summary>
        /// A blocked label stays visible with its chip hidden whatever the control's state; only
        /// RegisterRecAdvice clears the flag.
        /// </summary>
        private void MarkRecBlocked(TextBlock rec) => GetRecHint(rec).Blocked = true;

        /// <summary>
        /// For each hint the label shows when it is blocked or when its advice is not followed, and
        /// the chip shows only when the advice is followed and the hint is not blocked. The label
        /// and chip are therefore never visible together, and a hint with no advice shows neither.
        /// </summary>
        private void SyncRecHints()
        {
            foreach ((TextBlock rec, RecHint hint) in _recHints)
            {
                // Followed requires advice, a resolved control and an on-state equal to the
                // recommendation, so a hint without a control never counts as followed. Example:
                // RecommendOn true with the switch off gives followed false, and the label shows.
                bool followed = hint.HasAdvice
                                && hint.Control != null
                                && IsControlOn(hint.Control) == hint.RecommendOn;
                rec.Visibility = hint.Blocked
                                 || (hint.HasAdvice && !followed)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                if (hint.Chip != null)
                {
                    hint.Chip.Visibility = !hint.Blocked && followed
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                    // The chip text is rewritten on every pass to show the recommended direction,
                    // replacing the generic text set in AttachRecChip.
                    if (hint.Chip.Child is TextBlock tb)
                        tb.Text = hint.RecommendOn
                            ? LangExtension.Get("sysopt_rec_badge_on", "✓ Recommended: ON")
                            : LangExtension.Get("sysopt_rec_badge_off", "✓ Recommended: OFF");
                }
            }

            // Collapsing labels or chips changes card heights, so the grids are relaid out at low
            // priority after this pass.
            UpdateRecSummary();
            DispatcherQueue.TryEnqueue(
                Microsoft.UI.Dispatching.DispatcherQueuePriority.Low,
                RelayoutOptSysCards);
        }

        // Banner tá»•ng hợp đầu phần Optimize System. Ná»n + mũi tên ci theo ñng
        // tráº¡ng thái: xanh = Ä‘Ã£ theo Ä‘Ò° tá»‘i thÆ°á»Ÿ, vng = cÃ²n sĂ³t má»¥ cha tá»‘i thÆ°á»Ÿ.
        private void UpdateRecSummary()
        {
            // The banner parts are looked up by name and may be absent, in which case nothing is
            // updated.
            if (SysRecSummaryChip == null || SysRecSummaryText == null || SysRecSummaryIcon == null)
                return;

            // The first visible category grid decides which hints count; when none is visible,
            // hints from every category are counted.
            AutoHeightUniformGrid? visibleGrid = new[]
                {
                    OptSysBasicGrid, OptSysLookGrid, OptSysGameGrid, OptSysRegGrid
                }.FirstOrDefault(g => g != null && g.Visibility == Visibility.Visible);

            // Only hints with advice and a resolved control are counted; the Blocked flag is not
            // checked here.
            List<RecHint> recommended = _recHints.Values
                .Where(h => h.HasAdvice
                            && h.Control != null
                            && (visibleGrid == null || h.Category == visibleGrid))
                .ToList();

            // With nothing to count, the banner is hidden rather than showing a zero ratio.
            if (recommended.Count == 0)
            {
                SysRecSummaryChip.Visibility = Visibility.Collapsed;
                return;
            }

            // Example: five counted hints with four controls matching their recommendation gives
            // followed 4 and all false, so the warning brushes are used and the text is formatted
            // with 4 and 5.
            int followed = recommended.Count(h => IsControlOn(h.Control!) == h.RecommendOn);
            bool all = followed == recommended.Count;

            ResourceDictionary resources = Application.Current.Resources;
            // When every hint is followed the accent brushes are used, otherwise the warning
            // brushes; both come from application resources by key.
            SysRecSummaryChip.Background = (Brush)resources[all ? "SwAccSoftBrush" : "SwWarnSoftBrush"];
            Brush accent = (Brush)resources[all ? "SwAccHiBrush" : "SwWarnBrush"];
            SysRecSummaryText.Foreground = accent;
            SysRecSummaryIcon.Foreground = accent;
            SysRecSummaryIcon.Glyph = all ? "\uE73E" : "\uE7BA";
            // The localized format string receives the followed count as argument 0 and the total
            // as argument 1.
            SysRecSummaryText.Text = string.Format(
                LangExtension.Get("sysopt_rec_summary", null),
                followed, recommended.Count);
            SysRecSummaryChip.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Walks logical parents from the element upward and returns the first one that is one of
        /// the four category grids, or null if the chain ends first.
        /// </summary>
        private FrameworkElement? FindCategoryGrid(FrameworkElement start)
        {
            FrameworkElement?[] categories =
            {
                OptSysBasicGrid, OptSysLookGrid, OptSysGameGrid, OptSysRegGrid
            };
            // The walk stops at an ancestor that is not a FrameworkElement, since only that type
            // exposes Parent.
            for (DependencyObject? cur = start; cur != null; cur = (cur as FrameworkElement)?.Parent)
            {
                if (cur is FrameworkElement fe && categories.Contains(fe))
                    return fe;
            }
            return null;
        }

        // Gom nhiá»u sá»± kiá»‡n Ä‘á»•i toggle trong cĂ¹ng má»™t khung hĂ¬nh thĂ nh má»™t láº§n Ä‘Ă¡nh giĂ¡ thay vĂ¬ diá»…n hĂ³a lá»—i 86 lá»c
        // (BulkToggleButton báº­t táº¯t lá»¥n ngay trong máº«t vĂ²ng pipeline).
        private void QueueRecHintSync()
        {
            // A sync is already pending and will pick up this change, so several toggles flipped
            // in one pass lead to one evaluation.
            if (_recSyncQueued)
                return;
            _recSyncQueued = true;
            DispatcherQueue.TryEnqueue(
                Microsoft.UI.Dispatching.DispatcherQueuePriority.Low,
                () =>
                {
                    // The flag is cleared before syncing, so a change raised during the sync
                    // schedules a fresh pass.
                    _recSyncQueued = false;
                    SyncRecHints();
                });
        }

        /// <summary>
        /// A check box counts as on only when fully checked, so both unchecked and indeterminate
        /// are off. Any control type other than ToggleSwitch or CheckBox is off.
        /// </summary>
        private static bool IsControlOn(FrameworkElement control) => control switch
        {
            ToggleSwitch ts => ts.IsOn,
            CheckBox cb => cb.IsChecked == true,
            _ => false
        };

        private void HookRecControl(FrameworkElement? control)
        {
            // HashSet.Add returns false for a control already hooked, which skips it. Controls of
            // other types are still recorded but get no handler.
            if (control == null || !_recHookedControls.Add(control))
                return;
            switch (control)
            {
                case ToggleSwitch ts: ts.Toggled += (_, _) => QueueRecHintSync(); break;
                // Checked and Unchecked fire separately, so both are needed to catch every change
                // of the box.
                case CheckBox cb:
                    cb.Checked += (_, _) => QueueRecHintSync();
                    cb.Unchecked += (_, _) => QueueRecHintSync();
                    break;
            }
        }

        // Tìm đúng một toggle/checkbox anh em của nhãn rec (hàng/thẻ chứa nó).
        private static FrameworkElement? FindRecControl(TextBlock rec)
        {
            // Searches at most three logical ancestors, starting at the label's parent. In each
            // panel it returns the first direct child that is a toggle switch or check box, or
            // else a check box one panel level deeper. A toggle switch nested in an inner panel is
            // not matched.
            DependencyObject? parent = rec.Parent;
            for (int depth = 0; depth < 3 && parent != null; depth++)
            {
                if (parent is Panel panel)
                {
                    foreach (UIElement child in panel.Children)
                    {
                        if (child is ToggleSwitch or CheckBox)
                            return (FrameworkElement)child;
                        if (child is Panel inner)
                        {
                            foreach (UIElement deep in inner.Children)
                                if (deep is CheckBox innerCheck)
                                    return innerCheck;
                        }
                    }
                }
                // A parent that is not a FrameworkElement ends the walk, and null is returned.
                parent = (parent as FrameworkElement)?.Parent;
            }

            return null;
        }

        /// <summary>
        /// Adds a hidden chip to the label's row after the row's first child and returns it. It
        /// returns null when the label is not in a panel, the row is empty, or the first child has
        /// another shape; SyncRecHints then skips the chip.
        /// </summary>
        private static Border? AttachRecChip(TextBlock rec)
        {
            if (rec.Parent is not Panel row || row.Children.Count == 0)
                return null;

            var chip = new Border
            {
                Background = (Brush)Application.Current.Resources["SwAccSoftBrush"],
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(7, 1, 7, 2),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
                Child = new TextBlock
                {
                    Text = LangExtension.Get("sysopt_rec_badge", "Recommended"),
                    FontSize = 10,
                    FontFamily = (FontFamily)Application.Current.Resources["SwFontSemiBold"],
                    Foreground = (Brush)Application.Current.Resources["SwAccHiBrush"]
                }
            };

            // If the first child is already a horizontal stack panel, the chip is simply appended
            // to it.
            UIElement firstChild = row.Children[0];
            if (firstChild is StackPanel { Orientation: Orientation.Horizontal } sp)
            {
                sp.Children.Add(chip);
                return chip;
            }
            // A title TextBlock is moved into a new horizontal group with the chip so they share
            // one line; the label itself is excluded. It must leave the row before joining the
            // group, because an element can have only one parent.
            if (firstChild is TextBlock tb && tb != rec)
            {
                row.Children.RemoveAt(0);
                var group = new StackPanel { Orientation = Orientation.Horizontal };
                group.Children.Add(tb);
                group.Children.Add(chip);
                row.Children.Insert(0, group);
                return chip;
            }

            return null;
        }

        /// <summary>
        /// Pins the header by animating its Translation.Y from the scroller's manipulation property
        /// set, so the compositor evaluates the position as the content scrolls.
        /// </summary>
        private void SetupStickyCategoryHeader()
        {
            if (SysOptStickyHeader == null || OptimizeSystemMain == null)
                return;

            ScrollViewer? scroller = FindAncestor<ScrollViewer>(SysOptStickyHeader);
            if (scroller == null)
                return;
            // Setup runs once per scroller. Later loads with the same scroller only refresh the
            // bounds, which avoids duplicate animations and handlers.
            if (scroller == _stickyScroller)
            {
                UpdateStickyBounds();
                return;
            }

            _stickyScroller = scroller;
            Microsoft.UI.Composition.Visual headerVisual =
                Microsoft.UI.Xaml.Hosting.ElementCompositionPreview.GetElementVisual(SysOptStickyHeader);
            Microsoft.UI.Composition.Compositor compositor = headerVisual.Compositor;
            _stickyBounds = compositor.CreatePropertySet();
            // Both bounds start at zero and are filled in by UpdateStickyBounds.
            _stickyBounds.InsertScalar("top", 0f);
            _stickyBounds.InsertScalar("max", 0f);
            // Translation must be enabled on the element before its Translation property can be
            // animated.
            Microsoft.UI.Xaml.Hosting.ElementCompositionPreview.SetIsTranslationEnabled(SysOptStickyHeader, true);

            // scroll.Translation.Y is negative when scrolled down, so its negation is the scroll
            // offset. Subtracting top gives how far the header has passed the viewport top,
            // clamped to 0..max. Example: top 300, max 800 and offset 450 give a translation of
            // 150.
            Microsoft.UI.Composition.ExpressionAnimation pin =
                compositor.CreateExpressionAnimation("Clamp(-scroll.Translation.Y - p.top, 0, p.max)");
            pin.SetReferenceParameter("scroll",
                Microsoft.UI.Xaml.Hosting.ElementCompositionPreview.GetScrollViewerManipulationPropertySet(scroller));
            pin.SetReferenceParameter("p", _stickyBounds);
            headerVisual.StartAnimation("Translation.Y", pin);

            // Scrolling and resizing of the main content can both move the header or change its
            // allowed travel, so either one recomputes the bounds.
            scroller.ViewChanged += (_, _) => UpdateStickyBounds();
            OptimizeSystemMain.SizeChanged += (_, _) => UpdateStickyBounds();
            UpdateStickyBounds();
        }

        private void UpdateStickyBounds()
        {
            // Nothing is written until setup has run and layout has given the header a height.
            if (_stickyBounds == null
                || _stickyScroller?.Content is not UIElement content
                || SysOptStickyHeader?.Parent is not UIElement headerParent
                || OptimizeSystemMain == null
                || SysOptStickyHeader.ActualHeight <= 0)
                return;

            try
            {
                // top is the header's offset within the scroll content: the parent's position in
                // the content plus the header's layout slot inside that parent.
                double top = headerParent.TransformToVisual(content)
                                 .TransformPoint(new Windows.Foundation.Point(0, 0)).Y
                             + Microsoft.UI.Xaml.Controls.Primitives.LayoutInformation
                                 .GetLayoutSlot(SysOptStickyHeader).Y;
                // Travel is limited to the main content's height minus the header height and a
                // 24-pixel margin, with a floor of zero. Example: content 1200 high with a 60-high
                // header gives 1116.
                double max = OptimizeSystemMain.ActualHeight - SysOptStickyHeader.ActualHeight - 24;
                _stickyBounds.InsertScalar("top", (float)top);
                _stickyBounds.InsertScalar("max", (float)Math.Max(0, max));
            }
            catch (ArgumentException)
            {
            }
        }

        /// <summary>
        /// Walks the visual tree rather than the logical Parent chain used by the other helpers. It
        /// starts from the element's parent, so the element itself is never returned.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject start) where T : DependencyObject
        {
            for (DependencyObject? cur = VisualTreeHelper.GetParent(start);
                 cur != null;
                 cur = VisualTreeHelper.GetParent(cur))
            {
                if (cur is T found)
                    return found;
            }
            return null;
        }

        private readonly LicenseUiStamp _licenseStamp = new();
        private readonly HashSet<ToggleSwitch> _toggleApplyBusy = new();

        public OptimizeSystem()
        {
            InitializeComponent();
            // Copy and new-badge state are applied right after InitializeComponent, because they
            // write to the named elements it creates.
            ApplySystemTopicCopy();
            ApplyStartRecCopy();
            ApplyMenuDelayCopy();
            ApplyRecallTitle();

            SyncSystemNew();

            // Paywall options preview + buy/try CTA.
            PaywallOptionsPreview.ConfigureHandlers(
                () => upgradeLicensce_click(null, null),
                () => test_pro_click(null, null));
            PaywallOptionsPreview.SetKind(PaywallOptionsPreviewKind.System);

            if (Application.Current is App app)
                app.LicenseUiChanged += (_, _) =>
                {
                    // The handler does its work through the dispatcher queue, and _licenseStamp
                    // drops notifications whose license state has not changed since the last
                    // check.
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        if (!_licenseStamp.Changed(AppCurrent))
                            return;
                        ApplyLicenseGateUi();
                        // The system view is warmed only once the license grants pro access.
                        if (_isProLicense)
                            WarmSystemViewAsync();
                    });
                };
        }

        private void PaywallHero_SizeChanged(object sender, SizeChangedEventArgs e)
            => PaywallHeroLayout.Apply(PaywallHeroGrid, PaywallHeroActions, e.NewSize.Width);

        /// <summary>
        /// Null when the application object is not an App.
        /// </summary>
        private static App AppCurrent => Application.Current as App;

        // Two-column option layout follows the LicensePro panel width.
        private void LicensePro_SizeChanged(object sender, SizeChangedEventArgs e)
            => UpdateOptSysOptionColumns(e.NewSize.Width);

        /// <summary>
        /// Widths at or above OptSysTwoColumnMinWidth give two columns in all four grids, and
        /// smaller widths give one. Cards are then relaid out at low priority.
        /// </summary>
        private void UpdateOptSysOptionColumns(double width)
        {
            int columns = width >= OptSysTwoColumnMinWidth ? 2 : 1;
            SetOptGridColumns(OptSysBasicGrid, columns);
            SetOptGridColumns(OptSysLookGrid, columns);
            SetOptGridColumns(OptSysGameGrid, columns);
            SetOptGridColumns(OptSysRegGrid, columns);
            DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, RelayoutOptSysCards);
        }

        /// <summary>
        /// Null grids are ignored, and the column count is assigned only when it differs.
        /// </summary>
        private static void SetOptGridColumns(AutoHeightUniformGrid? grid, int columns)
        {
            if (grid != null && grid.Columns != columns)
                grid.Columns = columns;
        }

        private void RelayoutOptSysCards()
        {
            RelayoutOptSysGrid(OptSysBasicGrid);
            RelayoutOptSysGrid(OptSysLookGrid);
            RelayoutOptSysGrid(OptSysGameGrid);
            RelayoutOptSysGrid(OptSysRegGrid);
            // Card heights may have changed, so a blur/acrylic refresh is scheduled on the pro
            // panel after the grids are relaid out.
            if (LicensePro != null)
                BlurAcrylicRefreshHelper.ScheduleRefresh(LicensePro);
        }

        private static void RelayoutOptSysGrid(AutoHeightUniformGrid? grid)
        {
            if (grid == null)
                return;

            // Clear stale card heights and let this grid drive the row height.
            foreach (FrameworkElement card in grid.Children.OfType<FrameworkElement>())
                card.ClearValue(HeightProperty);
            grid.ClearValue(HeightProperty);
            grid.VerticalAlignment = VerticalAlignment.Top;

            // Measure is invalidated from the grid up through its visual ancestors, stopping at
            // this control, so every container re-measures for the new card heights.
            for (DependencyObject? parent = grid;
                 parent != null;
                 parent = VisualTreeHelper.GetParent(parent))
            {
                (parent as UIElement)?.InvalidateMeasure();
                if (parent is OptimizeSystem)
                    break;
            }
        }

        private void upgradeLicensce_click(object sender, RoutedEventArgs e)
            => TrialUpsellService.OpenPurchase("system_view");

        private async void test_pro_click(object sender, RoutedEventArgs e)
        {
            try
            {
                var app = AppCurrent;
                if (app == null)
                    return;

                var trial = new TrialManager();
                // The license state is refreshed before the gate is reapplied, so
                // ApplyLicenseGateUi reads the access the trial granted.
                TrialResult result = await trial.ActivateTrialAsync();
                System.Diagnostics.Debug.WriteLine($"Trial: {result}");
                await app.RefreshLicenseStateAsync();
                ApplyLicenseGateUi();
            }
            catch
            { }
        }

        /// <summary>
        /// Runs on every load. PlayEnter is guarded by _entered, and the sticky setup by the stored
        /// scroller, so repeated loads do not repeat either of them.
        /// </summary>
        private void CheckLicenseType_load(object sender, RoutedEventArgs e)
        {
            ApplyLicenseGateUi();
            PlayEnter();
            SetupStickyCategoryHeader();
        }

        /// <summary>
        /// Fades the content root from 0 to 1 over 420 ms while moving ContentShift's Y from 18 to
        /// 0 over 460 ms, both easing out. It does not run again while _entered stays set.
        /// </summary>
        private void PlayEnter()
        {
            if (_entered || sys_content_root == null || ContentShift == null)
                return;

            _entered = true;

            DoubleAnimation opacity = new()
            {
                From = 0,
                To = 1,
                Duration = new Duration(TimeSpan.FromMilliseconds(420)),
                EasingFunction = new QuadraticEase { EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseOut }
            };
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(opacity, sys_content_root);
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(opacity, "Opacity");
            DoubleAnimation rise = new()
            {
                From = 18,
                To = 0,
                Duration = new Duration(TimeSpan.FromMilliseconds(460)),
                EasingFunction = new QuadraticEase { EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseOut }
            };
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(rise, ContentShift);
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(rise, "Y");

            _enterStoryboard = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
            _enterStoryboard.Children.Add(opacity);
            _enterStoryboard.Children.Add(rise);
            _enterStoryboard.Begin();
        }

        private void ApplyLicenseGateUi()
        {
            App? app = AppCurrent;
            // Calling Changed here records the state being applied, so the LicenseUiChanged
            // handler skips a notification that matches it.
            _ = _licenseStamp.Changed(app);
            // When there is no App, this counts as no pro access.
            _isProLicense = app?.HasProCatalogAccess() ?? false;

            if (_isProLicense)
            {
                LicensePro.Visibility = Visibility.Visible;
                NotInLicenseBasic.Visibility = Visibility.Collapsed;
                BindAutoHealCheckbox();
                if (loading_anim != null)
                    loading_anim.Visibility = Visibility.Collapsed;
                BlurAcrylicRefreshHelper.ScheduleStartupRefresh(LicensePro);
            }
            else
            {
                LicensePro.Visibility = Visibility.Collapsed;
                NotInLicenseBasic.Visibility = Visibility.Visible;
            }

            // The trial button shows only when TrialUiHelper allows offering a trial in the
            // current app state.
            if (test_pro != null)
                test_pro.Visibility = TrialUiHelper.CanOfferTrial(app)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
        }

        private void RestorePoint_open_settings(object sender, RoutedEventArgs e)
        {
            RestorePoint.RestorePointSettingOpen();
        }

        private async void RestorePoint_create(object sender, RoutedEventArgs e)
        {
            await RestorePoint.CreateStartupRestorePointAsync();
        }

        private async void Remove_Unnecessary_apps_Click(object sender, RoutedEventArgs e)
        {
            await Task.Run(() => Services.Debloat.WindowsDebloatService.ApplyWindowsOnlyDebloat());
        }

        private void CreateRestorePointLabel_Click(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            if (CreateRestorePointOnOptimizeCheckBox == null)
                return;

            // Tapping the label toggles the check box; a null state counts as unchecked, so the
            // box becomes checked.
            CreateRestorePointOnOptimizeCheckBox.IsChecked =
                !(CreateRestorePointOnOptimizeCheckBox.IsChecked ?? false);
        }
    }
}
