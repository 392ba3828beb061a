/*
 * Builds the WinUI elements for a tray context menu's rows: separators, section headers, item and
 * group rows with badge chips, and a small ON/OFF switch. Colours and the font are read once from
 * application resources, with hard-coded fallbacks. CreateItemRow wires each row's pointer events
 * to hover highlighting, a delayed submenu open, clicks with an optional busy state and
 * right-click editing. Rows given a drag id also get press-and-hold reordering through
 * AttachHoldDrag, MoveDragRow and HitDragIndex. A drag sets TrayMenuDragGate.Active, which the
 * hover handlers of these rows check so that rows the dragged row passes over keep their
 * background. When a drag ends, the parent panel's new order goes to
 * TrayMenuConfigEdit.CommitVisibleOrder.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.UI;
using Windows.UI.Text;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace lanneren.Services
{
    internal static partial class TrayContextMenuRowFactory
    {
        // 팔레트/배지는 테마 토큰(App.xaml)에서 읽는다. 토큰이 없으면 기본값.
        static Color ResColor(string key, Color fallback)
        {
            // The lookup sits inside a try so that anything thrown while reading resources gives
            // the fallback instead of breaking row construction.
            try
            {
                // Application.Current may be null; the null-conditional then yields null, and "==
                // true" sends that case to the fallback.
                if (Microsoft.UI.Xaml.Application.Current?.Resources.TryGetValue(key, out var obj) == true)
                {
                    // A resource stored as a raw Color or as a SolidColorBrush is accepted; any
                    // other type under the key gives the fallback.
                    if (obj is Color c) return c;
                    if (obj is SolidColorBrush b) return b.Color;
                }
            }
            catch { }
            return fallback;
        }

        // 셸 공용 글꼴(행/배지). 없으면 기본 글꼴로 폴백.
        static FontFamily? SwFont()
        {
            try
            {
                // Only a FontFamily value counts; callers treat null as "keep the control's
                // default font".
                if (Microsoft.UI.Xaml.Application.Current?.Resources.TryGetValue("SwFont", out var o) == true && o is FontFamily f) return f;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// These static readonly colours are read once, when the class is first used, so theme
        /// resources must already be loaded by then, and later changes to them are not seen here.
        /// </summary>
        static readonly Color TextDefault = ResColor("SwFgColor", Color.FromArgb(255, 230, 232, 230));   // 이름 텍스트 기본
        static readonly Color TextHover   = Color.FromArgb(255, 255, 255, 255);   // hover 텍스트 (하얗게)
        static readonly Color BgItem      = Color.FromArgb(0, 0, 0, 0);             // idle 배경 (투명 — 라운드 행이 메뉴 카드 위에 뜨게)
        static readonly Color BgItemHover = ResColor("SwCardHiColor", Color.FromArgb(255, 33, 36, 41));  // leaf hover 배경
        static readonly Color BgGroup     = Color.FromArgb(0, 0, 0, 0);             // 그룹 행 idle (투명)
        static readonly Color BgGroupHover= ResColor("SwCardHiColor", Color.FromArgb(255, 33, 36, 41));  // 그룹 행 hover
        /// <summary>
        /// Green and Red also act as markers: any foreground exactly equal to one of them turns a
        /// row into an ON/OFF row in CreateItemRow, which is why OnOffColor hands out these same
        /// values.
        /// </summary>
        static readonly Color Green       = ResColor("SwAccHiColor", Color.FromArgb(255, 106, 218, 76));   // ON 상태색
        static readonly Color Red         = Color.FromArgb(255, 214, 88, 88);       // OFF 상태색
        static readonly Color Muted       = ResColor("SwMutedColor", Color.FromArgb(255, 154, 160, 155));  // 보조/아이콘 톤
        static readonly Color HeaderText  = ResColor("SwDimColor", Color.FromArgb(255, 125, 131, 125));   // 섹션 헤더 라벨
        static readonly Color Divider     = ResColor("SwLineColor", Color.FromArgb(255, 42, 46, 51));      // 섹션 divider 선
        static readonly Color SeparatorLine = ResColor("SwLineColor", Color.FromArgb(255, 42, 46, 51));    // 메뉴 구분선
        static readonly Color Acc         = ResColor("SwAccColor", Color.FromArgb(255, 87, 201, 58));      // 액센트
        static readonly Color AdminBg     = Color.FromArgb(255, 48, 20, 20);        // 관리자 배지 배경
        static readonly Color AdminBorder = Color.FromArgb(255, 196, 74, 74);       // 관리자 배지 테두리
        static readonly Color AdminFg     = Color.FromArgb(255, 255, 107, 107);     // 관리자 배지 글자
        static readonly Color ZoneBg      = Color.FromArgb(255, 31, 48, 32);        // 배치 배지 배경
        static readonly Color ZoneBorder  = Color.FromArgb(255, 108, 190, 69);      // 배치 배지 테두리
        static readonly Color ZoneFg      = Color.FromArgb(255, 155, 229, 141);     // 배치 배지 글자
        static readonly Color BrowserBg   = Color.FromArgb(255, 26, 36, 56);        // 브라우저 배지 배경
        static readonly Color BrowserBorder = Color.FromArgb(255, 76, 125, 255);    // 브라우저 배지 테두리
        static readonly Color BrowserFg   = Color.FromArgb(255, 155, 196, 255);     // 브라우저 배지 글자
        /// <summary>
        /// A new Border and brush are made on each call, so each result can be placed in only one
        /// panel.
        /// </summary>
        public static UIElement CreateSeparator()
        {
            // 섹션을 헤어라인 한 줄 + 여백으로 구분.
            return new Border
            {
                Height = 1,
                Margin = new Thickness(8, 4, 8, 4),
                Background = new SolidColorBrush(SeparatorLine)
            };
        }

        public static UIElement CreateSectionHeader(string text)
        {
            // 섹션 구분: 양쪽 얇은 선 + 가운데 작은 라벨.
            var lbl = new TextBlock { Text = text, Foreground = new SolidColorBrush(HeaderText),
                FontSize = 10, FontWeight = FontWeights.Bold, CharacterSpacing = 60,
                VerticalAlignment = VerticalAlignment.Center };

            // The font is replaced only when the theme defines one.
            var sf = SwFont();
            if (sf != null) lbl.FontFamily = sf;

            // The two star columns split the leftover width equally, so the label stays centred
            // with a line filling each side. The 8-pixel margins keep the lines off the text.
            var grid = new Grid { VerticalAlignment = VerticalAlignment.Center };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var left = new Border { Height = 1, Background = new SolidColorBrush(Divider), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            Grid.SetColumn(left, 0);
            Grid.SetColumn(lbl, 1);
            var right = new Border { Height = 1, Background = new SolidColorBrush(Divider), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            Grid.SetColumn(right, 2);
            grid.Children.Add(left); grid.Children.Add(lbl); grid.Children.Add(right);
            // Unlike having no background, a Transparent brush lets the whole header area receive
            // pointer input.
            return new Border { Margin = new Thickness(3, 4, 3, 2), Background = new SolidColorBrush(Colors.Transparent), Child = grid };
        }

        /// <summary>바로가기 행 우측 배지: 관리자 / 창 배치 / 새 브라우저 창.</summary>
        public static IReadOnlyList<TrayMenuBadge> BuildBadges(Models.ITrayItem item)
        {
            // Capacity 3 matches the at most three badges added below. Anything that is not a
            // TrayShortcut gets an empty list, never null.
            var badges = new List<TrayMenuBadge>(3);
            if (item is not Models.TrayShortcut shortcut) return badges;

            // Badges are added in a fixed order (admin, placement, browser), and CreateItemRow
            // shows them in that order to the right of the name.
            if (shortcut.RunAsAdmin)
                badges.Add(new TrayMenuBadge("A", Properties.Langs.lang.tray_setting_run_as_admin, AdminFg, AdminBg, AdminBorder));
            if (shortcut.HasWindowPlacement)
            {
                // When the shortcut has placement but its summary is null, empty or whitespace,
                // the generic localized label is used as the tooltip instead.
                var tip = string.IsNullOrWhiteSpace(shortcut.WindowPlacementSummary)
                    ? Properties.Langs.lang.tray_shortcut_placement_enable
                    : shortcut.WindowPlacementSummary;
                badges.Add(new TrayMenuBadge("S", tip, ZoneFg, ZoneBg, ZoneBorder));
            }
            if (shortcut.UrlBrowserMode == Models.TrayUrlBrowserMode.NewWindow && IsHttpUrl(shortcut.Command))
                badges.Add(new TrayMenuBadge("B", Properties.Langs.lang.tray_setting_window_short_url_new_window, BrowserFg, BrowserBg, BrowserBorder));
            return badges;
        }

        static bool IsHttpUrl(string command) =>
            !string.IsNullOrWhiteSpace(command) &&
            (command.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
             command.StartsWith("https://", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Builds one menu row as a Border. kind picks the layout, the optional callbacks decide
        /// which pointer handlers are attached, and badges add chips after the text. colorSink,
        /// when given, receives a setter the caller can use later to recolour the row. All per-row
        /// state (busy flag, hover timer, current colour) lives in closures over this call.
        /// </summary>
        public static Border CreateItemRow(
            string text,
            IconElement? icon,
            Color foreground,
            TrayMenuRowKind kind,
            Func<Task>? onClick = null,
            Action<Border>? onSubMenuOpen = null,
            IReadOnlyList<TrayMenuBadge>? badges = null,
            bool keepMenuOpen = false,
            bool busyWhileRunning = false,
            Func<Color>? refreshForeground = null,
            Action? onFlyoutDismiss = null,
            Action<Border>? onRightClick = null,
            string? dragId = null,
            TrayRowColorSink? colorSink = null)
        {
            // SubMenu and EditGroup rows share the group look; every other kind is drawn as a
            // leaf.
            var isGroup = kind == TrayMenuRowKind.SubMenu || kind == TrayMenuRowKind.EditGroup;
            var normalBg = isGroup ? BgGroup : BgItem;
            var hoverBg = isGroup ? BgGroupHover : BgItemHover;

            // ON/OFF 행: green/red는 텍스트색 대신 미니 스위치(색+위치)로 표시.
            var isStatus = foreground == Green || foreground == Red;
            // Status rows keep the normal text colour, and the green/red value only picks the
            // switch's starting state, so a Red foreground gives an OFF switch.
            var currentFg = isStatus ? TextDefault : foreground;
            var statusSwitch = isStatus ? new StatusSwitch(on: foreground == Green) : null;
            var textBlock = new TextBlock
            {
                Text = text,
                Foreground = new SolidColorBrush(currentFg),
                FontSize = 12,
                FontWeight = isGroup ? FontWeights.SemiBold : FontWeights.Normal,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            var tf = SwFont();
            if (tf != null) textBlock.FontFamily = tf;
            // textElement is what goes into the text column: either the bare TextBlock, or a
            // horizontal stack of it followed by one chip per badge.
            FrameworkElement textElement = textBlock;
            if (badges != null && badges.Count > 0)
            {
                var textRow = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center
                };
                textRow.Children.Add(textBlock);
                foreach (var badge in badges)
                    textRow.Children.Add(CreateBadgeChip(badge));
                textElement = textRow;
            }

            var contentGrid = new Grid();
            // 컬럼 인덱스 — 아이콘이 없으면 한 칸 당겨서 배치.
            int col = 0;
            // Group rows get a 3-pixel accent column first, so later content starts at column 1. A
            // SubMenu row also gets a trailing Auto column for the caret, which an EditGroup row
            // lacks.
            if (kind == TrayMenuRowKind.SubMenu || kind == TrayMenuRowKind.EditGroup)
            {
                // 그룹 행: 좌측 액센트 바 + 아이콘 + 텍스트 (+ 서브메뉴 캐럿).
                contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3) });
                contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                if (kind == TrayMenuRowKind.SubMenu) contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var accentBar = new Border
                {
                    Width = 3,
                    CornerRadius = new CornerRadius(2),
                    Background = new SolidColorBrush(Acc)
                };
                Grid.SetColumn(accentBar, 0);
                contentGrid.Children.Add(accentBar);
                col = 1;
            }
            else
            {
                // Leaf rows get columns for icon and text, plus an extra Auto column only when a
                // status switch is shown.
                contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                if (statusSwitch != null) contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            }

            // 아이콘 호스트: 정적 아이콘과 busy 중 로딩 GIF를 같은 자리에 겹쳐 둠.
            FrameworkElement? idleIconHost = null;
            Image? busyImage = null;
            // The icon cell exists if there is an icon or the row may show the busy GIF. Both sit
            // in one 14×14 Grid, so swapping their visibility never shifts the text.
            if (icon != null || busyWhileRunning)
            {
                var iconStack = new Grid
                {
                    Width = 14,
                    Height = 14,
                    Margin = new Thickness(4, 2, 6, 2),
                    VerticalAlignment = VerticalAlignment.Center
                };
                if (icon != null)
                {
                    idleIconHost = new Viewbox
                    {
                        Width = 14,
                        Height = 14,
                        Child = icon
                    };
                    iconStack.Children.Add(idleIconHost);
                }
                if (busyWhileRunning)
                {
                    // The loading image starts collapsed; DoClick shows it only while a kept-open
                    // click is running.
                    busyImage = new Image
                    {
                        Width = 14,
                        Height = 14,
                        Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
                        Visibility = Visibility.Collapsed,
                        Source = Core.EmbeddedAssets.GetBitmap("loading.gif", 0)
                    };
                    iconStack.Children.Add(busyImage);
                }
                Grid.SetColumn(iconStack, col);
                contentGrid.Children.Add(iconStack);
                // Advancing col after the icon cell puts the text into the following column.
                col++;
            }

            Grid.SetColumn(textElement, col);
            contentGrid.Children.Add(textElement);
            // The switch always goes into the last column, which was added only for status rows.
            if (statusSwitch != null) { Grid.SetColumn(statusSwitch.Root, contentGrid.ColumnDefinitions.Count - 1); contentGrid.Children.Add(statusSwitch.Root); }
            // 서브메뉴 행에 '▸' 캐럿 — 하위 패널을 연다는 시각 힌트.
            if (kind == TrayMenuRowKind.SubMenu)
            {
                var caret = new FontIcon { Glyph = "\uE76C", FontSize = 10 };
                caret.Foreground = new SolidColorBrush(Muted);
                caret.Margin = new Thickness(4, 0, 4, 0);
                caret.VerticalAlignment = VerticalAlignment.Center;
                // The caret goes one column past the text, into the extra column added for SubMenu
                // rows.
                Grid.SetColumn(caret, col + 1);
                contentGrid.Children.Add(caret);
            }

            // The border starts with normalBg; the hover handlers swap in new brushes rather than
            // changing this one.
            var border = new Border
            {
                Margin = new Thickness(2, 0, 2, 0),
                Padding = new Thickness(4, 2, 6, 2),
                MinHeight = 26,
                CornerRadius = new CornerRadius(6),
                Background = new SolidColorBrush(normalBg),
                Child = contentGrid
            };
            // 편집(드래그) 대상 행: 드래그 Id를 Tag로 — 순서 커밋 시 식별.
            if (!string.IsNullOrEmpty(dragId)) border.Tag = dragId;
            // rowBusy suppresses hover styling and new clicks while a kept-open action runs.
            // hoverOpenTimer is created only on the first hover of a row that has a submenu.
            var rowBusy = false;
            var hoverOpenTimer = (DispatcherTimer?)null;
            Core.UiCursor.Hand(border);

            void CaptureBackground()
            {
                border.Background = new SolidColorBrush(hoverBg);
            }

            // On a status row the colour only toggles the switch (ON exactly when it equals
            // Green), and the text colour and currentFg stay unchanged. On other rows currentFg is
            // updated too, so PointerExited restores the new colour after a hover.
            void SetForeground(Color color)
            {
                if (statusSwitch != null) { statusSwitch.Set(on: color == Green); return; }
                currentFg = color;
                textBlock.Foreground = new SolidColorBrush(color);
            }

            // Hands SetForeground out so outside code can recolour the row after creation without
            // rebuilding it.
            if (colorSink != null) colorSink.Apply = SetForeground;

            border.PointerEntered += (_, _) =>
            {
                if (rowBusy || TrayMenuDragGate.Active) return; // busy 행은 hover 색 없음·편집 재정렬 중엔 배경 유지(깜빡임 방지)
                CaptureBackground();
                // Hover text is forced to white even on status rows; PointerExited puts currentFg
                // back.
                textBlock.Foreground = new SolidColorBrush(TextHover);
                if (onSubMenuOpen != null)
                {
                    // The timer is reused across hovers. Removing the handler before adding it
                    // keeps exactly one subscription, so hovering a row several times still opens
                    // its submenu once per 120 ms wait.
                    hoverOpenTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
                    hoverOpenTimer.Tick -= HoverOpenTimer_Tick;
                    hoverOpenTimer.Tick += HoverOpenTimer_Tick;
                    hoverOpenTimer.Start();
                }
                else
                {
                    // Hovering a row without a submenu calls onFlyoutDismiss, so moving from a
                    // group row onto a plain row lets the caller close the open submenu.
                    onFlyoutDismiss?.Invoke();
                }
            };

            // Fires once the row has been hovered for 120 ms, then stops and unhooks itself so
            // later ticks do not reopen the submenu. Leaving the row first stops the timer, so a
            // quick pass over it opens nothing.
            void HoverOpenTimer_Tick(object? s, object e)
            {
                hoverOpenTimer!.Stop();
                hoverOpenTimer.Tick -= HoverOpenTimer_Tick;
                onSubMenuOpen!(border);
            }

            border.PointerExited += (_, _) =>
            {
                if (TrayMenuDragGate.Active) return; // 끌면서 스치는 행의 배경 유지(깜빡임 방지)
                hoverOpenTimer?.Stop();
                border.Background = new SolidColorBrush(normalBg);
                textBlock.Foreground = new SolidColorBrush(currentFg);
            };

            // 우클릭 = 바로 편집.
            if (onRightClick != null)
            {
                border.PointerPressed += (_, e) =>
                {
                    // Left presses fall through to the click handlers attached further down. A
                    // right press is marked handled and also cancels a pending hover open.
                    if (!e.GetCurrentPoint(border).Properties.IsRightButtonPressed) return;
                    hoverOpenTimer?.Stop();
                    e.Handled = true;
                    onRightClick(border);
                };
            }

            // This is the shared click path for taps on drag rows and plain left presses. It does
            // nothing when onClick is missing or an action is already running.
            void DoClick()
            {
                if (onClick == null || rowBusy) return;
                if (!keepMenuOpen)
                {
                    // 메뉴를 닫고 동작 실행.
                    TrayContextMenuService.CloseAll();
                    // After closing the menus, the action is queued on the UI dispatcher rather
                    // than run inside the pointer handler; its exceptions are swallowed.
                    Core.Compat.UiDispatcher.BeginInvoke(async () =>
                    {
                        try { await onClick(); } catch { }
                    });
                    return;
                }

                // 메뉴를 유지한 채 행만 잠깐 busy 표시.
                rowBusy = true;
                // Dimming the row and disabling hit testing block further clicks and hover while
                // the action runs, alongside the rowBusy flag.
                border.Opacity = 0.75;
                border.IsHitTestVisible = false;
                if (busyWhileRunning)
                {
                    if (idleIconHost != null) idleIconHost.Visibility = Visibility.Collapsed;
                    if (busyImage != null) busyImage.Visibility = Visibility.Visible;
                }

                Core.Compat.UiDispatcher.BeginInvoke(async () =>
                {
                    try
                    {
                        await onClick();
                        // After a successful action the row recolours itself from
                        // refreshForeground; for example, a toggle returning OnOffColor(newState)
                        // flips the switch. If onClick throws, this is skipped and the old colour
                        // stays.
                        if (refreshForeground != null) SetForeground(refreshForeground());
                    }
                    catch
                    {
                    }
                    finally
                    {
                        // The finally block undoes every busy change whether the action succeeded
                        // or threw.
                        rowBusy = false;
                        border.Opacity = 1.0;
                        border.IsHitTestVisible = true;
                        if (busyWhileRunning)
                        {
                            if (busyImage != null) busyImage.Visibility = Visibility.Collapsed;
                            if (idleIconHost != null) idleIconHost.Visibility = Visibility.Visible;
                        }
                    }
                });
            }

            // Only one primary press handler is wired: a drag id wins, then a submenu, then a
            // plain click. A row with none of these still gets hover handling and, if given,
            // right-click.
            if (!string.IsNullOrEmpty(dragId))
            {
                // 편집 행: 길게 눌러 끌면 재정렬, 짧게 누르면 클릭.
                AttachHoldDrag(border, () =>
                {
                    hoverOpenTimer?.Stop();
                    if (onSubMenuOpen != null)
                    {
                        // On a drag row a short tap opens the submenu if there is one, and
                        // otherwise runs the click.
                        onSubMenuOpen(border);
                    }
                    else
                    {
                        DoClick();
                    }
                });
            }
            else if (onSubMenuOpen != null)
            {
                // 클릭으로 서브메뉴 열기.
                border.PointerPressed += (_, e) =>
                {
                    // Pressing opens the submenu at once instead of waiting for the hover timer.
                    if (!e.GetCurrentPoint(border).Properties.IsLeftButtonPressed) return;
                    hoverOpenTimer?.Stop(); // 서브메뉴가 바로 열리므로 대기 중인 hover 타이머 취소
                    onSubMenuOpen(border);
                    e.Handled = true;
                };
            }
            else if (onClick != null)
            {
                border.PointerPressed += (_, e) =>
                {
                    if (!e.GetCurrentPoint(border).Properties.IsLeftButtonPressed) return;
                    e.Handled = true;
                    DoClick();
                };
            }

            return border;
        }

        /// <summary>
        /// Turns a left press into either a tap or a drag-to-reorder. tracking covers one
        /// press-release cycle, dragged marks that reordering has begun, movedFar records any move
        /// of 6 pixels or more, and held keeps the pointer for recapture.
        /// </summary>
        static void AttachHoldDrag(Border border, Action onTap)
        {
            bool tracking = false;
            bool dragged = false;
            bool movedFar = false;
            Windows.Foundation.Point pressPt = default;
            DateTime pressedAt = default;
            Pointer? held = null;

            border.PointerPressed += (_, e) =>
            {
                var pt = e.GetCurrentPoint(border);
                // A press while any row is being dragged is ignored, so a second drag cannot start
                // during another.
                if (!pt.Properties.IsLeftButtonPressed || TrayMenuDragGate.Active) return;
                tracking = true; dragged = false; movedFar = false;
                pressPt = pt.Position; pressedAt = DateTime.UtcNow;
                held = e.Pointer;
                // Capturing the pointer keeps move and release events coming to this row even when
                // the pointer is outside it.
                border.CapturePointer(e.Pointer);
                e.Handled = true;
            };

            border.PointerMoved += (_, e) =>
            {
                // Once dragging has started, every move just repositions the row.
                if (!tracking || dragged) { if (dragged) MoveDragRow(border, e); return; }
                var p = e.GetCurrentPoint(border).Position;
                double dx = p.X - pressPt.X, dy = p.Y - pressPt.Y;
                // 36 is a squared distance, so the threshold is 6 pixels. Moving from (0,0) to
                // (4,5) gives 16+25=41 and counts as far.
                if (dx * dx + dy * dy >= 36) movedFar = true;
                // A drag starts only when 250 ms have passed and the pointer has moved 6 pixels.
                // movedFar stays set, so a row moved early starts dragging on the first move after
                // 250 ms. A quick flick released sooner is neither drag nor tap, because Finish
                // skips the tap once movedFar is set.
                if ((DateTime.UtcNow - pressedAt).TotalMilliseconds >= 250 && movedFar)
                {
                    dragged = true;
                    TrayMenuDragGate.Active = true;
                    // 끄는 중인 행은 액센트 테두리로 표시.
                    border.BorderBrush = new SolidColorBrush(Acc);
                    border.BorderThickness = new Thickness(1);
                    MoveDragRow(border, e);
                }
            };

            // This is the single exit for a press; the tracking check makes a second call, such as
            // a release followed by capture loss, do nothing. The gate and the drag border are
            // reset before the order is committed.
            void Finish(bool runTap)
            {
                if (!tracking) return;
                tracking = false;
                var wasDragged = dragged;
                dragged = false;
                held = null;
                TrayMenuDragGate.Active = false;
                border.Opacity = 1.0;
                border.BorderThickness = new Thickness(0);
                border.BorderBrush = null;
                if (wasDragged)
                {
                    // The order is committed only after a real drag and is read from the parent
                    // panel the row now sits in; a drag never runs onTap.
                    if (VisualTreeHelper.GetParent(border) is Panel panel)
                        TrayMenuConfigEdit.CommitVisibleOrder(panel);
                    return;
                }
                // A tap needs a release (runTap) and no movement past the 6-pixel threshold.
                if (runTap && !movedFar && onTap != null) onTap();
            }

            border.PointerReleased += (_, _) => Finish(runTap: true);
            // 드래그 중 캡처를 잃어도 버튼이 눌려 있으면 포인터를 다시 캡처.
            border.PointerCaptureLost += (_, e) =>
            {
                // If capture is lost mid-drag while the left button is still down, the same
                // pointer is captured again and the drag continues. Otherwise the press ends
                // without a tap.
                if (dragged && held != null && e.GetCurrentPoint(border).Properties.IsLeftButtonPressed)
                { border.CapturePointer(held); return; }
                Finish(runTap: false);
            };
        }

        /// <summary>
        /// Moves the dragged row to the index under the pointer within its parent panel. Nothing
        /// happens if the row has no Panel parent, the hit finds no tagged row, or the row is
        /// already at that index.
        /// </summary>
        static void MoveDragRow(Border border, PointerRoutedEventArgs e)
        {
            if (VisualTreeHelper.GetParent(border) is not Panel panel) return;
            int from = panel.Children.IndexOf(border);
            if (from < 0) return;
            double y = e.GetCurrentPoint(panel).Position.Y;
            int to = HitDragIndex(panel, y);
            if (to < 0 || to == from) return;
            panel.Children.RemoveAt(from);
            // After RemoveAt the panel has one child fewer, and the clamp keeps the index in
            // range. For example, with 6 children, from=2 and to=5 leave 5 children, and the row
            // is inserted at 5, the end.
            panel.Children.Insert(Math.Clamp(to, 0, panel.Children.Count), border);
        }

        /// <summary>
        /// Maps a y position in panel coordinates to a child index by adding up child heights from
        /// the top. Only children with a string Tag, the rows given a drag id, can be returned,
        /// though other children still add their height. The result is the first tagged row whose
        /// midpoint lies below y, else the last tagged row, or -1 when none is tagged.
        /// </summary>
        static int HitDragIndex(Panel panel, double y)
        {
            double yy = 0;
            int last = -1;
            for (int i = 0; i < panel.Children.Count; i++)
            {
                if (panel.Children[i] is not FrameworkElement fe) continue;
                // Heights under 1, such as unmeasured children, count as 1, so every
                // FrameworkElement child moves the offset forward.
                double h = Math.Max(1, fe.ActualHeight);
                if (fe.Tag is string) // 편집(Order) 대상 행만
                {
                    // Example: three tagged rows 26 high and y=40. Row 0's midpoint 13 and row 1's
                    // midpoint 39 are both passed, but 40 is below row 2's midpoint 65, so index 2
                    // is returned even though 40 lies inside row 1.
                    if (y < yy + h / 2) return i;
                    last = i;
                }
                yy += h;
            }
            return last;
        }

        /// <summary>
        /// Draws one badge as a 15-pixel-high rounded chip with its letter and colours. The 6-pixel
        /// left margin spaces it from the name or the previous chip, and the tooltip shows the
        /// badge's full text.
        /// </summary>
        static Border CreateBadgeChip(TrayMenuBadge badge)
        {
            var text = new TextBlock
            {
                Text = badge.Letter,
                FontSize = 9,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(badge.Foreground),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, -1, 0, 0)
            };

            var chip = new Border
            {
                MinWidth = 15,
                Height = 15,
                Margin = new Thickness(6, 0, 0, 0),
                Padding = new Thickness(3, 0, 3, 0),
                CornerRadius = new CornerRadius(3),
                Background = new SolidColorBrush(badge.Background),
                BorderBrush = new SolidColorBrush(badge.Border),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
                Child = text
            };
            Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(chip, badge.ToolTip);
            return chip;
        }

        public static Color OnOffColor(bool isOn)
        {
            // Returns exactly the Green and Red values that CreateItemRow tests for, so passing
            // the result as a row's foreground gives a status switch.
            return isOn ? Green : Red;
        }

        /// <summary>이름 텍스트 기본색.</summary>
        public static Color DefaultTextColor() => TextDefault;

        /// <summary>보조/아이콘 톤 — 행 강조가 필요 없는 텍스트의 공통 톤.</summary>
        public static Color MutedTextColor() => Muted;

        /// <summary>미니 스위치: trailing OFF/ON 색+위치로 상태 표시(텍스트색 대체). 10pt 원 + 28x16 트랙.</summary>
        sealed class StatusSwitch
        {
            readonly Grid _root;
            readonly Microsoft.UI.Xaml.Shapes.Rectangle _track;
            readonly Microsoft.UI.Xaml.Shapes.Ellipse _knob;

            public FrameworkElement Root => _root;

            /// <summary>
            /// Places track and knob in one Grid, track first so the knob is drawn on top, then
            /// applies the starting state through Set.
            /// </summary>
            public StatusSwitch(bool on)
            {
                _track = new Microsoft.UI.Xaml.Shapes.Rectangle { Width = 28, Height = 16, RadiusX = 8, RadiusY = 8, StrokeThickness = 1.5 };
                _knob = new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 10, Height = 10, Margin = new Thickness(3, 0, 3, 0), VerticalAlignment = VerticalAlignment.Center };
                _root = new Grid { Width = 28, Height = 16, Margin = new Thickness(10, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center, Children = { _track, _knob } };
                Set(on);
            }

            /// <summary>
            /// Builds new brushes on each call. ON fills the track with the accent and puts a white
            /// knob at the right; OFF leaves the track transparent with a muted outline and puts a
            /// muted knob at the left. The 3-pixel knob margin keeps the 10-pixel knob inside the
            /// 28×16 track in both positions.
            /// </summary>
            public void Set(bool on)
            {
                _track.Fill = new SolidColorBrush(on ? Acc : Color.FromArgb(0, 0, 0, 0));
                _track.Stroke = new SolidColorBrush(on ? Acc : Muted);
                _knob.Fill = new SolidColorBrush(on ? Color.FromArgb(255, 255, 255, 255) : Muted);
                _knob.HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left;
                Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(_root, on ? "ON" : "OFF");
            }
        }
    }
}
