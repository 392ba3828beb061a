/*
 * Builds the consent panel and permission list shown before a browser extension is added, and
 * lists the extensions the browser profile already holds. Holds the pointer for a locked tab: raw
 * moves and button presses from the input hook are forwarded to that tab's LockSink as small JSON
 * messages, while the cursor is clipped, hidden over the card's windows and swapped system-wide
 * for a blank one, with a marker file so a later start can restore it. Also runs the find bar on
 * the active tab's engine, and Show switches the visible tab, winding down the previous one first.
 * FreeCursor undoes what the holding and hiding code set up, driven by _holding, _cursorHidden,
 * _hiddenOver and _blanked.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using System.Runtime.CompilerServices;
using Windows.System;
using Windows.UI.Core;
using lanneren.Core;
using lanneren.Services;

namespace lanneren.Views;

/// <summary>
/// A web page in a window of its own, drawn by a real browser engine (WebView2 = Chromium).
///
/// Tabs: each one has its own WebView2. A tab left in the background can go to sleep;
/// only the selected tab is shown.
/// </summary>
public sealed partial class OverlayWebCard : UserControl
{
    /// <summary>
    /// Returns a detached panel; the caller gets done(true) from Add and done(false) from Cancel.
    /// When prepared.Blocked is set, Add starts disabled, so only the Cancel path can report back.
    /// </summary>
    FrameworkElement ConsentPanel(OverlayWebExtensions.Prepared prepared, Func<bool, Task> done)
    {
        StackPanel panel = new() { Spacing = 8 };

        StackPanel identity = new() { Orientation = Orientation.Horizontal, Spacing = 10 };
        // The font emblem is created first so that a failed icon load below still leaves something
        // in the identity row.
        FrameworkElement icon = new FontIcon
        {
            Glyph = "\uEA86", FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 28
        };
        if (prepared.IconFile != null)
        {
            try
            {
                // Both the Uri and the bitmap are built inside the try, so a path that does not
                // parse as a Uri also falls back to the emblem. The image is decoded at 64 pixels
                // wide and drawn at 32.
                icon = new Image
                {
                    Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(prepared.IconFile)) { DecodePixelWidth = 64 },
                    Width = 32, Height = 32
                };
            }
            catch
            {
                // the bitmap code does not take every icon - keep the generic emblem instead of none
            }
        }
        identity.Children.Add(icon);

        StackPanel names = new() { VerticalAlignment = VerticalAlignment.Center };
        names.Children.Add(new TextBlock
        {
            Text = string.Format(LangExtension.Get("overlay_web_perm_title", "Add \"{0}\"?"), prepared.Name),
            FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("SwFgBrush")
        });
        // Local decides the tone: a local file gets the warning brush and wrapping, a store copy
        // gets the muted brush.
        names.Children.Add(prepared.Local
            ? new TextBlock
            {
                // this one vouches for nothing - say so in colour, not in a footnote
                Text = string.Format(LangExtension.Get("overlay_web_perm_version_local", "Version {0} from your file - not from the Chrome Web Store, nobody checked it"), prepared.Version),
                FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Brush("SwWarnBrush")
            }
            : new TextBlock
            {
                Text = string.Format(LangExtension.Get("overlay_web_perm_version", "Version {0} from the Chrome Web Store, signature verified"), prepared.Version),
                FontSize = 12, Foreground = Brush("SwMutedBrush")
            });
        identity.Children.Add(names);
        panel.Children.Add(identity);

        panel.Children.Add(new TextBlock
        {
            Text = LangExtension.Get("overlay_web_perm_can", "It will be able to:"),
            FontSize = 12, Foreground = Brush("SwFgBrush")
        });
        panel.Children.Add(PermList(prepared.Permissions));

        panel.Children.Add(prepared.Blocked != null
            ? new TextBlock
            {
                // a blocked file can never be added, so the reason replaces the usual warning
                Text = prepared.Blocked, FontSize = 12, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Foreground = Brush("SwWarnBrush")
            }
            : new TextBlock
            {
                Text = LangExtension.Get("overlay_web_perm_all_or_nothing", "The browser gives an extension all the permissions it asks for - it cannot be limited. Add it only if you trust the author."),
                FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Brush("SwMutedBrush")
            });

        StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The Add button's enabled state is fixed when the panel is built from prepared.Blocked;
        // nothing here changes it later.
        Button add = new()
        {
            Content = LangExtension.Get("overlay_web_perm_add", "Add"), Style = Res("SwAccentButton") as Microsoft.UI.Xaml.Style,
            IsEnabled = prepared.Blocked == null
        };
        AutomationProperties.SetAutomationId(add, "WebExtConsentAdd");
        Button cancel = new()
        {
            Content = LangExtension.Get("overlay_web_perm_cancel", "Cancel"), Style = Res("SwGhostButton") as Microsoft.UI.Xaml.Style
        };
        AutomationProperties.SetAutomationId(cancel, "WebExtConsentCancel");
        add.Click += async (_, _) => await done(true);
        cancel.Click += async (_, _) => await done(false);
        row.Children.Add(add);
        row.Children.Add(cancel);
        panel.Children.Add(row);

        return panel;
    }

    static FrameworkElement PermList(List<OverlayWebExtensions.Permission> permissions)
    {
        StackPanel list = new() { Spacing = 3 };
        // An empty list gets one placeholder line, and the loop below then adds nothing.
        if (permissions.Count == 0)
            list.Children.Add(new TextBlock
            {
                Text = LangExtension.Get("overlay_web_perm_none", "No special permissions"), FontSize = 12, Foreground = Brush("SwMutedBrush")
            });

        // A risky permission differs from a plain one in glyph, brush and weight. Rows wrap at 520
        // pixels.
        foreach (OverlayWebExtensions.Permission permission in permissions)
        {
            StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
            row.Children.Add(new FontIcon
            {
                Glyph = permission.Risky ? "\uE7BA" : "\uE73E", FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 12, Foreground = Brush(permission.Risky ? "SwWarnBrush" : "SwMutedBrush"),
                VerticalAlignment = VerticalAlignment.Top, Margin = new Microsoft.UI.Xaml.Thickness(0, 2, 0, 0)
            });
            row.Children.Add(new TextBlock
            {
                Text = permission.Text, FontSize = 12, MaxWidth = 520, TextWrapping = TextWrapping.Wrap,
                FontWeight = permission.Risky ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
                Foreground = Brush(permission.Risky ? "SwWarnBrush" : "SwFgBrush")
            });
            list.Children.Add(row);
        }

        return list;
    }

    /// <summary>The add-ons the browser profile already has.</summary>
    async Task FillExtList(StackPanel list)
    {
        // The old rows are removed before the await, so the list stays empty while the profile is
        // read.
        list.Children.Clear();
        // The profile is read on a pool thread; the rows are added after the await.
        List<OverlayWebExtensions.Resolved> resolved = await Task.Run(OverlayWebExtensions.Existing);
        if (resolved.Count == 0)
        {
            list.Children.Add(new TextBlock
            {
                Text = LangExtension.Get("overlay_web_ext_list_empty", "No extensions in your browser profile"),
                FontSize = 11, Foreground = Brush("SwMutedBrush")
            });
            return;
        }

        foreach (OverlayWebExtensions.Resolved extension in resolved)
        {
            // Shows the name and the first eight characters of the id, so each Id must be at least
            // eight characters long or the range throws.
            list.Children.Add(new TextBlock
            {
                Text = $"{extension.Name}  {extension.Id[..8]}",
                FontSize = 11, Foreground = Brush("SwFgBrush")
            });
        }
    }

    // ── Keeping the pointer ─────────────────────────────────────────

    void FreeCursor()
    {
        // Hook handlers and clipping are only undone when a hold is active, so calling this with
        // nothing held is harmless.
        if (_holding)
        {
            _holding = false;
            lanneren.Services.OverlayInputListener.Motion -= OnRawMotion;
            lanneren.Services.OverlayInputListener.MouseButton -= OnRawButton;
            ClipCursor(nint.Zero);
        }

        // Called on every release; BlankSystemCursors returns at once when the cursors are not
        // blanked.
        BlankSystemCursors(false);
        if (_cursorHidden)
        {
            _cursorHidden = false;
            // Raises the display counter that was lowered when the cursor was hidden, then removes
            // the subclass from exactly the windows HideAll recorded, using the same id.
            ShowCursor(true);
            foreach (nint child in _hiddenOver) RemoveWindowSubclass(child, BlankCursorProc, (nuint)0x534F);
            _hiddenOver.Clear();
        }
    }

    // Written before the cursors are replaced and cleared again on the way out, so a process that dies in between cannot leave the system cursor gone for good.
    static string BlankMarker => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanneRen", "cursor-blank.flag");

    /// <summary>Swaps every SYSTEM cursor in BlankIds - the i-beam in an address bar, the hand over a link, the arrows for resizing - for an invisible one. Subclassing the page covers its own cursor, not these.</summary>
    static void BlankSystemCursors(bool on)
    {
        // _blanked makes repeated calls with the same value do nothing, so the marker, hook and
        // cursor copies are only handled on a real change.
        if (on == _blanked) return;
        try
        {
            if (on)
            {
                // The marker exists before any cursor is replaced, matching the startup check in
                // RestoreCursorsAfterCrash.
                Directory.CreateDirectory(Path.GetDirectoryName(BlankMarker)!);
                File.WriteAllText(BlankMarker, "1");
                // The exit handler is attached only once per process, however many times blanking
                // is switched on.
                if (!_exitHooked)
                {
                    _exitHooked = true;
                    AppDomain.CurrentDomain.ProcessExit += (_, _) => BlankSystemCursors(false);
                }

                // A 32 by 32 one-bit plane takes 32 × 32 / 8 = 128 bytes. With every AND bit set
                // and every XOR bit clear, the screen under the cursor is left unchanged, so the
                // cursor is invisible.
                var andPlane = new byte[128];
                Array.Fill(andPlane, (byte)0xFF);
                var xorPlane = new byte[128];
                // A fresh cursor is created for each id, because a copy taken by SetSystemCursor
                // cannot be handed to a second id.
                foreach (int id in BlankIds)
                {
                    nint copy = CreateCursor(nint.Zero, 0, 0, 32, 32, andPlane, xorPlane);
                    if (copy != nint.Zero && !SetSystemCursor(copy, id)) DestroyCursor(copy);   // only a refused copy - a taken one belongs to the system now
                }
            }
            else
            {
                SystemParametersInfo(0x57, 0, nint.Zero, 0);    // SPI_SETCURSORS - restores the user's own cursors
                // The marker goes only after the restore call, so a failure in between leaves it
                // for the next start.
                File.Delete(BlankMarker);
            }

            // Only reached without an exception; after a failure _blanked keeps its old value, so
            // the next call tries again.
            _blanked = on;
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed; the caller carries on.
            CrashProbe.Line("OverlayWeb: kursory systemowe: " + ex.Message);
        }
    }

    /// <summary>Runs once per process, before any cursor APIs are touched.</summary>
    [ModuleInitializer]
    internal static void RestoreCursorsAfterCrash()
    {
        try
        {
            // A marker left on disk means an earlier process blanked the cursors and never
            // restored them. Errors here are ignored so startup is not stopped.
            if (!File.Exists(BlankMarker)) return;
            SystemParametersInfo(0x57, 0, nint.Zero, 0);
            File.Delete(BlankMarker);
        }
        catch { }
    }

    /// <summary>
    /// Arrives on the hook thread and is handed to the UI thread. _holding is checked again there
    /// because the hold may have been released in between.
    /// </summary>
    void OnRawButton(int button, bool down) => DispatcherQueue.TryEnqueue(() =>
    {
        if (!_holding) return;
        Tab? tab = _tabs.FirstOrDefault(t => t.Locked);
        System.Action<string>? sink = tab?.LockSink;
        if (sink == null) return;

        // Button presses carry the centre of the view instead of a delta. For example, button 0
        // pressed over an 800 × 600 view sends state "leftDown" with x 400 and y 300; any other
        // button number is reported as right.
        double x = tab!.View! is { ActualWidth: var width } ? width / 2 : 0;
        double y = tab.View.ActualHeight / 2;
        try
        {
            // Invariant culture keeps a dot as the decimal separator, so the JSON stays valid in
            // every locale. A throwing sink is ignored.
            sink("{\"sw\":\"lock\",\"state\":\"" + (button == 0 ? "left" : "right") + (down ? "Down" : "Up") + "\",\"x\":" + x.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",\"y\":" + y.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}");
        }
        catch { }
    });

    /// <summary>Cursor moves arrive from the hook thread. They are summed up here and flushed by a single queued dispatcher job, so the UI thread is not flooded with one job per move.</summary>
    void OnRawMotion(int dx, int dy)
    {
        // Deltas are added atomically because the hook thread can write while FlushMotion reads.
        Interlocked.Add(ref _moveX, dx);
        Interlocked.Add(ref _moveY, dy);
        // Exchange returns the old flag, so only the first move after a flush queues a job. For
        // example, moves (2,0), (3,1) and (-1,0) before the flush runs produce one message with x
        // 4 and y 1.
        if (Interlocked.Exchange(ref _moveQueued, 1) == 0) DispatcherQueue.TryEnqueue(FlushMotion);
    }

    void FlushMotion()
    {
        // The flag is cleared before the sums are taken, so a move that lands during this flush
        // queues a new job instead of waiting unseen.
        Interlocked.Exchange(ref _moveQueued, 0);
        long dx = Interlocked.Exchange(ref _moveX, 0);
        long dy = Interlocked.Exchange(ref _moveY, 0);
        // Moves that cancel out to zero, or that arrive after the hold ended, send nothing; their
        // sums were still reset above.
        if (!_holding || (dx == 0 && dy == 0)) return;

        Tab? tab = _tabs.FirstOrDefault(t => t.Locked);
        System.Action<string>? sink = tab?.LockSink;
        if (sink == null) return;

        // The clip rectangle is applied again on every flushed move, not only when the hold
        // begins.
        Rehold();
        ClipCursor(ref _holdRect);  // `ref` makes .NET marshal a pointer
        SetCursor(nint.Zero);       // shape only; the screen cursor stays hidden and clipped

        try
        {
            sink("{\"sw\":\"lock\",\"state\":\"move\",\"x\":" + dx + ",\"y\":" + dy + "}");
        }
        catch { }
    }

    static nint BlankCursor()
    {
        SetCursor(nint.Zero);
        return (nint)1;
    }

    /// <summary>
    /// Clears the shape at once, then subclasses the card's window and all its descendants.
    /// </summary>
    void HideAll()
    {
        SetCursor(nint.Zero);

        // WebView2 draws through child windows - subclass every one of them that belongs to this thread.
        nint own = OwnHwnd();
        // Without a window handle only the immediate SetCursor takes effect.
        if (own == nint.Zero) return;

        var windows = new List<nint> { own };
        EnumChildWindows(own, (child, _) => { windows.Add(child); return true; }, nint.Zero);

        uint guiThread = GetCurrentThreadId();
        foreach (nint hwnd in windows)
        {
            // Only windows owned by this thread are subclassed. The ones that succeed are recorded
            // in _hiddenOver, so FreeCursor removes the subclass from the same set.
            if (GetWindowThreadProcessId(hwnd, out _) == guiThread && SetWindowSubclass(hwnd, BlankCursorProc, (nuint)0x534F, nint.Zero)) _hiddenOver.Add(hwnd);
        }
    }

    // ── Find (Ctrl+F) ───────────────────────────────────────────────
    // Search runs inside the page's own engine, so it can mark and scroll to the matches.

    void BuildFindBar()
    {
        _findBox.PlaceholderText = LangExtension.Get("overlay_web_find_hint", "Find on page");
        AutomationProperties.SetAutomationId(_findBox, "WebFind");
        // Typing searches again with direction 0. Enter steps forward and Shift+Enter steps back,
        // with the Shift state read for the current thread when the key arrives.
        _findBox.TextChanged += (_, _) => Find(0);
        _findBox.KeyDown += (_, e) =>
        {
            if (e.Key == VirtualKey.Enter)
            {
                e.Handled = true;
                bool back = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift).HasFlag(CoreVirtualKeyStates.Down);
                _ = Find(back ? -1 : 1);
                return;
            }
            if (e.Key == VirtualKey.Escape)
            {
                e.Handled = true;
                // Escape is marked handled so it ends here after closing the bar.
                CloseFind();
            }
        };

        StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 2 };
        row.Children.Add(_findBox);
        row.Children.Add(_findCount);
        row.Children.Add(Icon("\uE70E", "overlay_web_find_prev", (_, _) => Find(-1), 30, 12));
        row.Children.Add(Icon("\uE70D", "overlay_web_find_next", (_, _) => Find(1), 30, 12));
        row.Children.Add(Icon("\uE711", "overlay_web_find_close", (_, _) => CloseFind(), 30, 12));

        _findBar.Child = row;
        // Alpha 250 of 255 keeps the bar almost fully opaque over the page.
        _findBar.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(250, 30, 30, 36));
        _findBar.BorderBrush = Brush("SwAccSoftBrush");
        // The bar is placed in row index 4. The Auto row appended here is that row only when
        // _chrome already holds four rows.
        _chrome.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(_findBar, 4);
        _chrome.Children.Add(_findBar);
    }

    void OpenFind()
    {
        // Without a running engine on the active tab the bar is not opened at all.
        if (Active()?.View?.CoreWebView2 == null) return;
        _findBar.Visibility = Visibility.Visible;
        _findBox.Focus(FocusState.Programmatic);
        _findBox.SelectAll();
        // The term is reset before Find(0) runs, and PaintFind shows an empty counter while the
        // term is empty.
        _findTerm = "";
        Find(0);
    }

    void CloseFind()
    {
        // Returns early when the bar is already closed, so Show can call this on every switch
        // without stopping a search that never ran.
        if (_findBar.Visibility != Visibility.Visible) return;
        _findBar.Visibility = Visibility.Collapsed;
        try
        {
            // Clears the engine's highlights; any error from the engine is ignored.
            Active()?.View?.CoreWebView2?.Find.Stop();
        }
        catch { }
        _findTerm = "";
        _findCount.Text = "";
    }

    void PaintFind()
    {
        int count = 0;
        int index = 0;
        try
        {
            // Counts are only read while a term is set and the tab has an engine; otherwise, or on
            // an error, both stay 0.
            if (_findTerm.Length > 0)
            {
                var core = Active()?.View?.CoreWebView2;
                if (core != null)
                {
                    count = core.Find.MatchCount;
                    index = core.Find.ActiveMatchIndex;
                }
            }
        }
        catch { }
        // Negative values are shown as 0. For example, the second of three matches reads "2/3".
        _findCount.Text = _findTerm.Length == 0 ? "" : $"{Math.Max(index, 0)}/{Math.Max(count, 0)}";
    }

    void Show(int index)
    {
        // An index outside the tab list is ignored and nothing changes.
        if (index < 0 || index >= _tabs.Count) return;
        // The previous tab is wound down only on a real switch, and before _active moves, so find,
        // lock and the Away call still apply to that tab.
        if (_active != index && _active >= 0 && _active < _tabs.Count)
        {
            _tabs[_active].Seen = DateTime.UtcNow;
            CloseFind();
            ReleaseLock(_tabs[_active]);
            Rebalance();
            Away(_tabs[_active], false);
        }

        // The settings panel is closed and the gear reset on every call, including a call for the
        // tab already shown.
        _settings.Visibility = Visibility.Collapsed;
        SetGlyph(_gear, "\uE713", null);
        SetOn(_gear, false);
        _active = index;
        Tab tab = _tabs[index];
        tab.Seen = DateTime.UtcNow;
        // Media painting is queued instead of run here, so it happens after the rest of this
        // switch.
        DispatcherQueue.TryEnqueue(PaintMedia);
        // A tab that was asleep is marked awake and its label repainted.
        if (tab.Slept)
        {
            tab.Slept = false;
            PaintLabel(tab);
        }

        foreach (Tab other in _tabs)
        {
            bool on = other == tab;
            other.Chip.Background = on ? Brush("SwCardHiBrush") : new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent);
            other.Chip.BorderBrush = on ? Brush("SwAccBrush") : new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent);
            other.Label.Foreground = on ? Brush("SwFgBrush") : Brush("SwMutedBrush");
        }

        // A tab with no URL shows the start panel and hides the install prompt. Only a tab with a
        // URL, and only while the card is not asleep, gets its view ensured; that task is not
        // awaited.
        _start.Visibility = tab.Url.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (tab.Url.Length == 0) _install.Visibility = Visibility.Collapsed;
        if (tab.Url.Length == 0) PaintStart();
        if (tab.Url.Length > 0 && !_asleep) _ = EnsureView(tab);
        if (tab.View != null)
        {
            // An existing view stays collapsed while the card is asleep. If its engine is running,
            // it gets back the normal memory level and is resumed if it was suspended.
            tab.View.Visibility = _asleep ? Visibility.Collapsed : Visibility.Visible;
            if (tab.View.CoreWebView2 != null)
            {
                tab.View.CoreWebView2.MemoryUsageTargetLevel = Microsoft.Web.WebView2.Core.CoreWebView2MemoryUsageTargetLevel.Normal;
                if (tab.View.CoreWebView2.IsSuspended) tab.View.CoreWebView2.Resume();
            }
        }

        _address.Text = tab.Url;
        // Every tab is resized after FitTabs, then the selected chip is scrolled into view without
        // animation.
        FitTabs();
        foreach (Tab other in _tabs) SizeTab(other);
        tab.Chip.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false });
        PaintCrash();
        PaintPerm();
        PaintNav();
        // The session is saved on every call, including a reshow of the same tab.
        SaveSession();
    }
}
