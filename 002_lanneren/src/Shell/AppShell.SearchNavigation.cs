using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using lanneren.Core;
using lanneren.Services;
using lanneren.Views;

namespace lanneren.Shell
{
    public sealed partial class AppShell : UserControl
    {
        // ════════════════════════════════════════════════════════════════
        //  SEARCH NAVIGATION
        // ════════════════════════════════════════════════════════════════

        void OpenCatalogFromSearch(HeaderSearchHit hit)
        {
            // Any kind other than "game" opens the apps page. Missing ids, exe and image paths are
            // passed as empty strings.
            if (hit.Kind == "game")
            {
                ShowPanel(Menu_OptimizeGames);
                if (_navPanels.TryGetValue(Menu_OptimizeGames, out var pg)
                    && pg is OptimizeGamesV g)
                    g.OpenGameFromSuggestion(hit.CatalogId ?? "", hit.Title, hit.Exe ?? "", hit.ImagePath ?? "", "", "", "", "");
            }
            else
            {
                ShowPanel(Menu_OptimizeApps);
                if (_navPanels.TryGetValue(Menu_OptimizeApps, out var pa)
                    && pa is OptimizeAppsV app)
                    app.ShowAppsOptimize(hit.CatalogId ?? "", hit.Title, hit.Exe ?? "", hit.ImagePath ?? "", "", "");
            }
        }

        /// <summary>
        /// Run a support-menu path guide and pulse what it touches. Real steps
        /// (<see cref="SupportGuideStep.Action"/>) are also applied, after asking.
        ///
        /// Returns the note of what the step did as a JSON object, or null when
        /// there is none.
        /// </summary>
#if SUPPORT_GUIDE_CATALOG_GENERATION // stays out: older generation of the support guide (SupportGuideStep.Page/Highlight/Action/Id, SupportGuideCatalog, SoundSchemeController); the built SupportGuideStep is (Do, Nav, Focus, Value) and AppShell.SupportGuide SupportGuideAsync is the handler
        async Task<Newtonsoft.Json.Linq.JObject> RunSupportGuide(SupportGuideStep step)
        {
            PulseSearchTarget(step.Page, step.Highlight);
            string note = "";
            if (step.Action != null)
            {
                // Steps that carry an action must be in the catalog. Any other step is refused
                // before the user is asked, and returns null.
                if (!SupportGuideCatalog.IsRegistered(step))
                {
                    DebugLogger.Log($"[Support] Refused an unregistered guide step — '{step.Id}'.");
                    return null;
                }
                string label = step.Id;
                string[] what = [];
                switch (step.Action)
                {
                    case SupportAction.SoundSchemeNoSounds:
                        label = Localization.T("_sw_msc22");
                        what = ["voice-notification sound scheme", "windows_ding.wav"];
                        break;
                    case SupportAction.ClassicFileDrag:
                        label = Localization.T("_sw_msc23");
                        what = ["ExplorerPatcher", "runs in your own software environment"];
                        break;
                }
                var requested = await SupportGuideActions.Authorize(_xamlRoot, step.Action.Value,
                    label, what);
                DebugLogger.LogAction($"Authorize guide action: {step.Action.Value}",
                    new[] { Services.UserActionSnapshot.Off }, $"result={requested}");
                // A declined request returns null without applying, saving or showing a toast.
                if (!requested) return null;
                // For backed actions the current sound values are captured before Apply and saved
                // after it, so the originals always describe the state before this change.
                if (SoundSchemeController.IsBacked(step.Action.Value))
                    CaptureSoundOriginals();
                note = SoundSchemeController.Apply(step.Action.Value);
                DebugLogger.LogAction($"Apply guide action: {step.Action.Value}",
                    new[] { Services.UserActionSnapshot.Off }, $"note={note}");
                if (SoundSchemeController.IsBacked(step.Action.Value))
                    SaveSoundOriginals();
                // Say what was just changed instead of leaving it silent.
                _ = ShowToast("Support", note,
                    SoundSchemeController.IsNative(step.Action.Value)
                        ? BubbleTier.Info : BubbleTier.Warn, 3500);
                if (this.GetOptimizationsController()?.BottomStatus is { } st)
                    st.ShowSupport(note);
                FocusImageMakerChime();
            }
            // An empty note, which includes every step with no action, yields null rather than an
            // object with an empty note.
            return note.Length > 0 ? new Newtonsoft.Json.Linq.JObject { ["note"] = note } : null;
        }
#endif

        // ────────────────────────────────────────────────────────────────
        //  SEARCH HIGHLIGHT — flash the target card after navigation
        // ────────────────────────────────────────────────────────────────

        void PulseSearchTarget(string navName, string highlight)
        {
            // A blank highlight name means there is nothing to flash, and navigation alone is left
            // as it is.
            if (string.IsNullOrWhiteSpace(highlight)) return;
            var nav = EnumNavRadios().FirstOrDefault(r => r.Name == navName);
            if (nav == null
                || !_navPanels.TryGetValue(nav, out var panel)
                || panel is not FrameworkElement page)
                return;
            if (page.FindName(highlight) is not FrameworkElement target) return;

            (page as ToolsView)?.ShowListForSearch();
            RevealOptiCategory(page, target);
            CollapsibleSection.RevealAncestors(target);
            // Exceptions from bringing the target into view are swallowed, so the highlight below
            // still runs.
            try
            {
                target.StartBringIntoView(new BringIntoViewOptions
                {
                    AnimationDesired = true,
                    VerticalAlignmentRatio = 0.35
                });
            }
            catch { }

            FrameworkElement pulse = target;
            // When the target is not a Border, the nearest Border ancestor is pulsed, and the
            // target itself is pulsed only if none exists.
            if (target is not Border)
            {
                var parent = FindParentBorder(target);
                if (parent != null) pulse = parent;
            }

            // Restores any earlier highlight before capturing the old brush, thickness or opacity,
            // so the saved values are never the highlight itself.
            ClearSearchHighlight();
            if (pulse is Border bd)
            {
                var oldBrush = bd.BorderBrush;
                var oldTh = bd.BorderThickness;
                bd.BorderBrush = (Brush)Application.Current.Resources["SwAccHiBrush"];
                // The border is at least 1.5 wide while highlighted. A thicker left edge is kept,
                // and that width is used on all sides.
                bd.BorderThickness = new Thickness(Math.Max(oldTh.Left, 1.5));
                _searchHighlightRestore = () =>
                {
                    bd.BorderBrush = oldBrush;
                    bd.BorderThickness = oldTh;
                };
            }
            else
            {
                // Elements with no Border get an opacity dip to 0.72 in place of a border colour.
                double oldOpacity = pulse.Opacity;
                pulse.Opacity = 0.72;
                _searchHighlightRestore = () => pulse.Opacity = oldOpacity;
            }

            // Each call captures the epoch after ClearSearchHighlight has bumped it, so a tick
            // from an older timer finds a newer epoch and leaves the current highlight alone.
            // Without this check, a late tick could restore a card that a later search had just
            // pulsed.
            int epoch = _searchHighlightEpoch;
            _searchHighlightTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(4800) };
            _searchHighlightTimer.Tick += (_, _) =>
            {
                if (epoch == _searchHighlightEpoch) ClearSearchHighlight();
            };
            _searchHighlightTimer.Start();
        }

        /// <summary>
        /// Walks up at most 24 ancestors and checks the nav radio for each named category
        /// container, so a card inside a collapsed category becomes visible. For example, a parent
        /// named "ProCat_Audio" checks "ProCatNav_Audio". The two *CategoriesContent hosts share
        /// the prefix and are excluded.
        /// </summary>
        static void RevealOptiCategory(FrameworkElement pageRoot, FrameworkElement target)
        {
            DependencyObject node = target;
            for (int depth = 0; depth < 24 && node != null; node = VisualTreeHelper.GetParent(node), depth++)
            {
                if (node is not FrameworkElement fe || string.IsNullOrEmpty(fe.Name)) continue;
                string name = fe.Name;
                string navName = "";
                if (name.StartsWith("ProCat_", StringComparison.Ordinal) && name != "ProCategoriesContent")
                    navName = "ProCatNav_" + name["ProCat_".Length..];
                else if (name.StartsWith("BasicCat_", StringComparison.Ordinal) && name != "BasicCategoriesContent")
                    navName = "BasicCatNav_" + name["BasicCat_".Length..];
                else if (name.StartsWith("SetCat_", StringComparison.Ordinal))
                    navName = "SetCatNav_" + name["SetCat_".Length..];
                // The System page names its category grids OptSys*Grid and their tabs SysCatNav_*.
                else if (pageRoot is OptimizeSystem)
                    navName = name switch { "OptSysBasicGrid" => "SysCatNav_Privacy", "OptSysLookGrid" => "SysCatNav_Look", "OptSysGameGrid" => "SysCatNav_Game", "OptSysRegGrid" => "SysCatNav_Windows", _ => "" };

                if (navName.Length > 0 && pageRoot.FindName(navName) is RadioButton rb)
                    rb.IsChecked = true;
            }
        }

        void ClearSearchHighlight()
        {
            // Bumping the epoch first invalidates any tick already queued by the timer being
            // stopped.
            _searchHighlightEpoch++;
            _searchHighlightTimer?.Stop();
            _searchHighlightTimer = null;
            // The restore action is taken and nulled before it runs, so a second clear, or an
            // exception inside restore, never applies it twice.
            var restore = _searchHighlightRestore;
            _searchHighlightRestore = null;
            try { restore?.Invoke(); }
            catch { }
        }

        /// <summary>
        /// Returns the nearest Border above the child, never the child itself, or null when none
        /// exists.
        /// </summary>
        static Border FindParentBorder(DependencyObject child)
        {
            for (var node = VisualTreeHelper.GetParent(child); node != null; node = VisualTreeHelper.GetParent(node))
            {
                if (node is Border b) return b;
            }
            return null;
        }

        /// <summary>
        /// True when root is node itself or one of its visual ancestors. Null for either gives
        /// false.
        /// </summary>
        static bool IsInTree(DependencyObject node, DependencyObject root)
        {
            if (node == null || root == null) return false;
            for (; node != null; node = VisualTreeHelper.GetParent(node))
            {
                if (node == root) return true;
            }
            return false;
        }
    }
}
