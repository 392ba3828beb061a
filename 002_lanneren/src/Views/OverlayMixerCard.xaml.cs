/*
 * Shows a WinUI overlay volume mixer that polls the mixer service every two seconds while the card
 * is loaded and on screen. Each poll result replaces the stored lists of outputs (buses) and app
 * sessions. Render then filters those lists by the selected tab and the saved preferences into
 * master rows and app rows. Render keeps a layout key string: when the key is unchanged it only
 * repaints the numbers, and when it changes it rebuilds the rows. The shared _syncing flag stops
 * slider and toggle handlers from reacting while code sets values. _gen lets a poll that finishes
 * after unload be dropped.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Services;

namespace lanneren.Views;

public sealed partial class OverlayMixerCard : UserControl
{
    /// <summary>
    /// Controls of one master or app row plus its local state. Mute mirrors the last known mute.
    /// Dragging is set by HookDrag while the pointer is down. Touch holds the TickCount64 of the
    /// last user change, which Paint uses to skip live updates for 1200 ms.
    /// </summary>
    private sealed class Row
    {
        public required Grid Root;
        public required Slider Slider;
        public required TextBlock Value;
        public required FontIcon Glyph;
        public bool Mute, Dragging;
        public long Touch;
    }

    /// <summary>
    /// Each tick calls Pull(false); Loaded starts the timer and Unloaded stops it.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };

    /// <summary>
    /// App rows keyed by Key(app), bus id and pid joined by a newline, compared ordinally.
    /// </summary>
    private readonly Dictionary<string, Row> _rows = new(StringComparer.Ordinal);
    /// <summary>
    /// Master rows keyed by bus id, case-insensitive like the other bus id comparisons here.
    /// </summary>
    private readonly Dictionary<string, Row> _masters = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Snapshot from the last accepted poll, cleared and refilled as a whole in Pull's callback.
    /// </summary>
    private readonly List<MixerBus> _buses = [];
    private readonly List<MixerApp> _apps = [];

    /// <summary>
    /// _syncing is set while code writes control values. _many means more than one output is
    /// listed. _picked stops PickTab from switching tabs on its own. _got is true once a poll has
    /// arrived since load.
    /// </summary>
    private bool _syncing, _many, _picked, _got;
    /// <summary>
    /// Incremented on unload; Pull captures it and ignores a callback whose captured value no
    /// longer matches.
    /// </summary>
    private int _gen;
    private string _tab = "game";
    /// <summary>
    /// Last keys used to build the mix rows and the settings lists. An empty string forces the next
    /// build.
    /// </summary>
    private string _layout = "", _hideKey = "";

    public OverlayMixerCard()
    {
        InitializeComponent();
        _timer.Tick += (_, _) => Pull(false);
        Loaded += (_, _) =>
        {
            // The switches are set under _syncing, so their Toggled handlers neither write the
            // prefs back nor render.
            _syncing = true;
            ShowMasterSwitch.IsOn = OverlayMixerPrefs.ShowMasters;
            ShowAppsSwitch.IsOn = OverlayMixerPrefs.ShowApps;
            ActiveOnlySwitch.IsOn = OverlayMixerPrefs.ActiveOnly;
            IdleVmSwitch.IsOn = OverlayMixerPrefs.ShowIdleVirtual;
            _syncing = false;
            MarkTabs();
            // Clearing _layout and _got means the first poll after load rebuilds every row, and
            // the loading hint stays up until then.
            _layout = "";
            _got = false;
            TabHint.Text = LangExtension.Get("overlay_mixer_loading", "Reading outputs...");
            TabHint.Visibility = Visibility.Visible;
            // The first pull is forced; later ticks pass false.
            Pull(true);
            _timer.Start();
        };
        Unloaded += (_, _) =>
        {
            // Any poll callback still in flight sees a changed _gen and returns without touching
            // the controls.
            _gen++;
            _timer.Stop();
            OverlayMixer.Release();
        };
    }

    /// <summary>
    /// Walks from this control up the visual tree. A collapsed ancestor means the card is not
    /// shown, and a card with no XamlRoot is not attached, so polling is skipped in both cases.
    /// </summary>
    private bool OnScreen()
    {
        for (var n = (DependencyObject?)this; n != null; n = VisualTreeHelper.GetParent(n))
            if (n is UIElement e && e.Visibility == Visibility.Collapsed) return false;
        return XamlRoot != null;
    }

    private void Pull(bool force)
    {
        // A hidden card does no polling, and ticks keep trying until it shows again.
        if (!OnScreen()) return;
        var expect = _gen;
        int pid = 0;
        // If the game pid can't be read, the request goes out with pid 0.
        try { pid = OverlayHudService.GamePid(); } catch { /* best effort */ }
        // The dispatcher queue is captured here so the callback can post the update back to this
        // control's UI thread.
        var queue = DispatcherQueue;
        OverlayMixer.Request(pid, (buses, apps) =>
        {
            queue.TryEnqueue(() =>
            {
                // Drops results that arrive after the card was unloaded.
                if (expect != _gen) return;
                _buses.Clear(); _buses.AddRange(buses);
                _apps.Clear(); _apps.AddRange(apps);
                _got = true;
                // PickTab runs first so the vm tab's visibility and the chosen tab are settled
                // before Render filters by _tab.
                PickTab();
                Render();
            });
        }, force);
    }

    /// <summary>
    /// The clicked tab's Tag holds its key, with "game" as the fallback when there is none. Setting
    /// _picked stops PickTab from overriding the user's choice.
    /// </summary>
    private void Tab_Click(object sender, RoutedEventArgs e)
    {
        _picked = true;
        _tab = (sender as FrameworkElement)?.Tag as string ?? "game";
        MarkTabs();
        Render();
    }

    private void MarkTabs()
    {
        Mark(TabGame, _tab == "game");
        Mark(TabTalk, _tab == "talk");
        Mark(TabVm, _tab == "vm");
        Mark(TabSet, _tab == "set");
    }

    /// <summary>
    /// IsChecked is written only when it differs. The visual state is set every time, so the tab's
    /// look follows _tab either way.
    /// </summary>
    private static void Mark(RadioButton tab, bool on)
    {
        if (tab.IsChecked != on) tab.IsChecked = on;
        VisualStateManager.GoToState(tab, on ? "Checked" : "Unchecked", false);
    }

    /// <summary>
    /// Each settings switch ignores programmatic changes, saves its preference and re-renders. The
    /// three handlers below follow the same pattern.
    /// </summary>
    private void ShowMaster_Toggled(object sender, RoutedEventArgs e)
    {
        if (_syncing) return;
        OverlayMixerPrefs.ShowMasters = ShowMasterSwitch.IsOn;
        Render();
    }

    private void ShowApps_Toggled(object sender, RoutedEventArgs e)
    {
        if (_syncing) return;
        OverlayMixerPrefs.ShowApps = ShowAppsSwitch.IsOn;
        Render();
    }

    private void ActiveOnly_Toggled(object sender, RoutedEventArgs e)
    {
        if (_syncing) return;
        OverlayMixerPrefs.ActiveOnly = ActiveOnlySwitch.IsOn;
        Render();
    }

    private void IdleVm_Toggled(object sender, RoutedEventArgs e)
    {
        if (_syncing) return;
        OverlayMixerPrefs.ShowIdleVirtual = IdleVmSwitch.IsOn;
        Render();
    }

    private void PickTab()
    {
        // The vm tab also stays when a hidden device's name looks like Voicemeeter or VB-Audio, so
        // hiding every virtual output does not remove the tab.
        bool hasVm = _buses.Any(b => b.Virtual) || OverlayMixerPrefs.HiddenDevices().Any(d => IsVmName(d.Item2));
        TabVm.Visibility = hasVm ? Visibility.Visible : Visibility.Collapsed;
        // If the vm tab disappears while it is selected, the card falls back to the game tab.
        if (TabVm.Visibility == Visibility.Collapsed && _tab == "vm") _tab = "game";

        var game = _buses.FirstOrDefault(b => b.Kind == "game");
        // One-time auto switch: when the user has not picked a tab and the game output is virtual,
        // the vm tab opens. _picked then blocks any further switching.
        if (!_picked && game != null && game.Virtual && TabVm.Visibility == Visibility.Visible)
        { _picked = true; _tab = "vm"; }
        MarkTabs();
    }

    // --- Decide what goes on the overlay out of everything the app mixer returned. ---
    private void Render()
    {
        // The settings tab only needs the hide lists; the mix filtering below is skipped.
        if (_tab == "set")
        {
            MixPane.Visibility = Visibility.Collapsed;
            SetPane.Visibility = Visibility.Visible;
            FillHides();
            return;
        }

        MixPane.Visibility = Visibility.Visible;
        SetPane.Visibility = Visibility.Collapsed;
        // The hide lists are refreshed on mix tabs too, but FillHides returns early when its key
        // is unchanged.
        FillHides();
        // Before the first poll there is nothing to filter, so the loading hint set in Loaded
        // stays.
        if (!_got) return;

        // When Redirect returns true, the tab shows only its hint: no buses and no apps card.
        bool notHere = Redirect(out var hint);
        if (!notHere && !OverlayMixerPrefs.ShowMasters && !OverlayMixerPrefs.ShowApps)
            hint = LangExtension.Get("overlay_mixer_hidden_all", "Volume and apps are turned off in Settings.");

        var buses = notHere ? [] : Visible();
        // Set of shown bus ids, used to keep only apps that play on a listed output.
        var ids = new HashSet<string>(buses.Select(b => b.Id), StringComparer.OrdinalIgnoreCase);
        var apps = new List<MixerApp>();
        // An app is kept when its bus is listed and its process is not hidden. With ActiveOnly on,
        // it must also be playing.
        if (OverlayMixerPrefs.ShowApps && !notHere)
            foreach (var app in _apps)
                if (ids.Contains(app.BusId) && !OverlayMixerPrefs.IsAppHidden(app.Process))
                    if (!OverlayMixerPrefs.ActiveOnly || app.Playing) apps.Add(app);

        TabHint.Text = hint;
        TabHint.Visibility = hint.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        bool masters = OverlayMixerPrefs.ShowMasters && buses.Count > 0;
        // The master card stays visible for a hint even when there are no master rows.
        MasterCard.Visibility = masters || hint.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        AppsCard.Visibility = OverlayMixerPrefs.ShowApps && !notHere ? Visibility.Visible : Visibility.Collapsed;

        EmptyText.Text = _tab switch
        {
            "talk" => LangExtension.Get("overlay_mixer_empty_talk", "Nothing is playing on the communication output."),
            "vm" => LangExtension.Get("overlay_mixer_empty_vm", "Nothing is playing on the Voicemeeter inputs."),
            _ => LangExtension.Get("overlay_mixer_empty", null),
        };

        // _many feeds BuildRow. Because the bus ids are part of the layout key, a change in bus
        // count also forces the rebuild that applies it.
        _many = buses.Count > 1;
        // App rows name their output only when more than one output is listed.
        var layout = _tab + (masters ? "M" : "") + (AppsCard.Visibility == Visibility.Visible ? "A" : "") + hint + "|"
            + string.Join(",", buses.Select(b => b.Id)) + "#" + string.Join(",", apps.Select(Key));
        if (layout == _layout)
        {
            PaintLive(buses, apps);        // Nothing moved. Repaint the numbers, keep the slider the user holds.
            return;
        }
        _layout = layout;
        // A full rebuild, so every row is painted fresh from the poll data regardless of dragging
        // or recent touches.
        RebuildMasters(masters ? buses : []);
        Rebuild(apps);
    }

    /// <summary>
    /// Repaints rows in place under _syncing with live set to true, so Paint skips rows being
    /// dragged or touched in the last 1200 ms. Buses or apps with no row are skipped.
    /// </summary>
    private void PaintLive(List<MixerBus> buses, List<MixerApp> apps)
    {
        _syncing = true;
        foreach (var bus in buses)
            if (_masters.TryGetValue(bus.Id, out var row)) Paint(row, bus.Volume, bus.Mute, true);
        foreach (var app in apps)
            if (_rows.TryGetValue(Key(app), out var row)) Paint(row, app.Volume, app.Mute, true);
        _syncing = false;
    }

    // Game or talk on a virtual output points at the Voicemeeter tab; talk sharing the default output says so.
    // True tells the sliders to step aside.
    private bool Redirect(out string hint)
    {
        hint = "";
        var game = _buses.FirstOrDefault(b => b.Kind == "game");
        var talk = _buses.FirstOrDefault(b => b.Kind == "talk");
        // follows is true when there is no talk output or talk shares the game output's id.
        bool follows = talk == null
            || (game != null && string.Equals(talk.Id, game.Id, StringComparison.OrdinalIgnoreCase));

        if (_tab == "game" && game != null && game.Virtual)
        {
            hint = OnVm(game.Name);
            return true;
        }

        // Only the game and talk tabs can redirect. The vm tab always shows its sliders.
        if (_tab != "talk") return false;
        if (talk != null && talk.Virtual) { hint = OnVm(talk.Name); return true; }
        // Example: talk tab, game on non-virtual speakers, no talk bus. follows is true, so the
        // hint says voice chat uses the Default output and the method returns true.
        if (!follows) return false;

        // Same card as Default: say where the mix really lives rather than just naming the device.
        hint = game != null && game.Virtual ? OnVm(game.Name) : LangExtension.Get("overlay_mixer_same", "Voice chat uses the same output as Default.");
        return true;
    }

    /// <summary>
    /// An empty device name falls back to "Voicemeeter" in the formatted hint.
    /// </summary>
    private static string OnVm(string name)
    {
        string whose = name.Length > 0 ? name : "Voicemeeter";
        return string.Format(LangExtension.Get("overlay_mixer_on_vm", "This output is {0}. The slider is on the Voicemeeter tab."), whose);
    }

    /// <summary>
    /// Filters _buses for the current tab in poll order. Hidden devices go first. The vm tab takes
    /// virtual buses, the talk tab takes talk buses, and the game tab takes non-virtual, non-talk
    /// buses. A virtual bus with no counted apps is also dropped unless ShowIdleVirtual is on.
    /// </summary>
    private List<MixerBus> Visible()
    {
        var list = new List<MixerBus>();
        foreach (var bus in _buses)
        {
            if (OverlayMixerPrefs.IsDeviceHidden(bus.Id, bus.Name)) continue;
            bool on = _tab switch
            {
                "vm" => bus.Virtual,
                "talk" => bus.Kind == "talk",
                _ => !bus.Virtual && bus.Kind != "talk",
            };
            if (!on) continue;
            if (bus.Virtual && !OverlayMixerPrefs.ShowIdleVirtual && Idle(bus)) continue;
            list.Add(bus);
        }
        return list;
    }

    /// <summary>
    /// A bus is busy when any non-hidden app is on it, and with ActiveOnly that app must also be
    /// playing. A bus with no apps counts as idle.
    /// </summary>
    private bool Idle(MixerBus bus)
    {
        foreach (var app in _apps)
            if (string.Equals(app.BusId, bus.Id, StringComparison.OrdinalIgnoreCase)
                && !OverlayMixerPrefs.IsAppHidden(app.Process))
                if (!OverlayMixerPrefs.ActiveOnly || app.Playing) return false;
        return true;
    }

    // --- Toggles, rebuilt only when the lists change. ---------------------------------------------
    private void FillHides()
    {
        var devices = new List<(string Id, string Name)>();
        var apps = new List<(string Process, string Name)>();

        foreach (var bus in _buses) AddDevice(devices, bus.Id, bus.Name);
        foreach (var (id, name) in OverlayMixerPrefs.HiddenDevices()) AddDevice(devices, id, name);
        // Devices are sorted by name after merging, so hidden entries mix in with live ones.
        devices.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));

        foreach (var app in _apps.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)) AddApp(apps, app.Process, app.Name);
        foreach (var process in OverlayMixerPrefs.HiddenApps()) AddApp(apps, process, process);

        // The key holds only ids and processes. Toggling a switch does not change it, because the
        // switch already shows its new state and needs no rebuild.
        string key = string.Join("|", devices.Select(d => d.Id)) + "#" + string.Join("|", apps.Select(a => a.Process));
        if (key == _hideKey) return;
        _hideKey = key;

        // Rows are rebuilt under _syncing so the new toggles don't fire handlers while they are
        // built.
        _syncing = true;
        HideBusHost.Children.Clear();
        HideAppHost.Children.Clear();
        HideBusEmpty.Visibility = devices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        HideAppEmpty.Visibility = apps.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        foreach (var (id, name) in devices)
            BuildHideRow(HideBusHost, name.Length > 0 ? name : id, "", !OverlayMixerPrefs.IsDeviceHidden(id, name),
                shown => { OverlayMixerPrefs.HideDevice(id, name, !shown); Render(); });

        foreach (var (process, name) in apps)
            BuildHideRow(HideAppHost, name, process, !OverlayMixerPrefs.IsAppHidden(process),
                shown => { OverlayMixerPrefs.HideApp(process, !shown); Render(); });
        _syncing = false;
    }

    /// <summary>
    /// Skips entries with neither id nor name. Another entry is a duplicate when it matches on a
    /// non-empty id or a non-empty name, case-insensitive, and the first entry wins. Example: a
    /// saved hidden ("", "Speakers") is dropped when a live bus is named "Speakers".
    /// </summary>
    private static void AddDevice(List<(string Id, string Name)> list, string id, string name)
    {
        if (id.Length == 0 && name.Length == 0) return;
        if (list.Any(d => (id.Length > 0 && string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase))
            || (name.Length > 0 && string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)))) return;
        list.Add((id, name));
    }

    /// <summary>
    /// Empty processes are skipped and the first entry per process wins. A blank name falls back to
    /// the process.
    /// </summary>
    private static void AddApp(List<(string Process, string Name)> list, string process, string name)
    {
        if (process.Length == 0) return;
        if (list.Any(a => string.Equals(a.Process, process, StringComparison.OrdinalIgnoreCase))) return;
        list.Add((process, name.Length > 0 ? name : process));
    }

    /// <summary>
    /// One settings row: a title and optional subtitle in the stretching column, with a toggle in
    /// the auto column. The subtitle is left out when it repeats the title.
    /// </summary>
    private void BuildHideRow(Panel host, string title, string sub, bool shown, Action<bool> changed)
    {
        var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(0, 4, 0, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var label = new StackPanel { VerticalAlignment = VerticalAlignment.Center, MinWidth = 0 };
        label.Children.Add(new TextBlock
        {
            Text = title,
            Style = (Style)Application.Current.Resources["SwSetRowTitle"],
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        if (sub.Length > 0 && !string.Equals(sub, title, StringComparison.OrdinalIgnoreCase))
            label.Children.Add(new TextBlock
            {
                Text = sub,
                FontSize = 11,
                Foreground = (Brush)Application.Current.Resources["SwDimBrush"],
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        grid.Children.Add(label);

        var toggle = new ToggleSwitch
        {
            Style = (Style)Application.Current.Resources["ToggleSwitchStyle"],
            OnContent = "", OffContent = "",
            IsOn = shown,
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(toggle, title);
        Grid.SetColumn(toggle, 1);
        toggle.Toggled += (_, _) =>
        {
            // Changes made under _syncing are ignored; user flips pass the new IsOn to the
            // caller's action.
            if (_syncing) return;
            changed(toggle.IsOn);
        };
        grid.Children.Add(toggle);

        host.Children.Add(grid);
    }

    // --- Master rows. One per visible output. ----------------------------------------------------
    private void RebuildMasters(List<MixerBus> buses)
    {
        _masters.Clear();
        MasterHost.Children.Clear();
        _syncing = true;
        foreach (var bus in buses)
        {
            var row = BuildMaster(bus);
            _masters[bus.Id] = row;
            MasterHost.Children.Add(row.Root);
            Paint(row, bus.Volume, bus.Mute, false);
        }
        _syncing = false;
    }

    private Row BuildMaster(MixerBus bus)
    {
        // Talk and default kinds get a fixed label with the device name below it. A "bus" row is
        // titled by the device name and has no subtitle.
        string title = bus.Kind switch
        {
            "talk" => LangExtension.Get("overlay_mixer_talk", "Communication"),
            "bus" => bus.Name,
            _ => LangExtension.Get("overlay_mixer_master", "System volume"),
        };
        string sub = bus.Kind == "bus" ? "" : bus.Name;
        // The mute button's accessible name uses the device name, or the title when the name is
        // empty.
        var row = BuildChrome(title, sub, bus.Name.Length > 0 ? bus.Name : title, bus.Id);
        string id = bus.Id;
        row.Slider.ValueChanged += (_, e) =>
        {
            if (_syncing) return;
            // Stamping Touch makes the next 1200 ms of live polls leave this row alone.
            row.Touch = Environment.TickCount64;
            // The slider's 0 to 100 range maps to 0 to 1, so 37 sends 0.37.
            OverlayMixer.SetMaster(id, (float)(e.NewValue / 100));
            row.Mute = row.Mute && e.NewValue <= 0;   // Dragging the level up takes it out of mute, as it does for apps.
            Paint(row, (float)(e.NewValue / 100.0), row.Mute, false);
        };
        HookDrag(row);
        return row;
    }

    // --- App rows. Rebuilt only when the set of processes changes. --------------------------------
    private void Rebuild(List<MixerApp> apps)
    {
        _rows.Clear();
        AppRows.Children.Clear();

        EmptyText.Visibility = apps.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _syncing = true;
        foreach (var app in apps)
        {
            var row = BuildRow(app);
            _rows[Key(app)] = row;
            AppRows.Children.Add(row.Root);
            Paint(row, app.Volume, app.Mute, false);
        }
        _syncing = false;
    }

    /// <summary>
    /// Four columns: process icon, name with optional game badge, bus name and slider, then percent
    /// text and mute button.
    /// </summary>
    private Row BuildRow(MixerApp app)
    {
        var grid = new Grid { ColumnSpacing = 10, Padding = new Thickness(0, 4, 0, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.Children.Add(new Image
        {
            Width = 24, Height = 24,
            VerticalAlignment = VerticalAlignment.Center,
            Source = ProcessListIconHelper.ResolveIcon(app.Process, true),
        });

        var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var top = new Grid { ColumnSpacing = 6 };
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.Children.Add(new TextBlock
        {
            Text = app.Name,
            FontSize = 12.5,
            FontFamily = (FontFamily)Application.Current.Resources["SwFontSemiBold"],
            Foreground = (Brush)Application.Current.Resources["SwFgBrush"],
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        });
        if (app.IsGame)
        {
            var badge = new Border
            {
                Padding = new Thickness(6, 1, 6, 1),
                CornerRadius = new CornerRadius(4),
                Background = (Brush)Application.Current.Resources["SwAccBrush"],
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = LangExtension.Get("overlay_mixer_game", null), FontSize = 10,
                    FontFamily = (FontFamily)Application.Current.Resources["SwFontSemiBold"],
                    Foreground = (Brush)Application.Current.Resources["SwAccInkBrush"],
                },
            };
            Grid.SetColumn(badge, 1);
            top.Children.Add(badge);
        }
        labels.Children.Add(top);
        // The output name line appears only when more than one output is listed.
        if (_many && app.BusName.Length > 0)
        {
            labels.Children.Add(new TextBlock
            {
                Text = app.BusName,
                FontSize = 11,
                Foreground = (Brush)Application.Current.Resources["SwDimBrush"],
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        }
        var slider = new Slider { Minimum = 0, Maximum = 100, StepFrequency = 1 };
        AutomationProperties.SetName(slider, app.Name);
        labels.Children.Add(slider);
        Grid.SetColumn(labels, 1);
        grid.Children.Add(labels);

        var value = new TextBlock
        {
            MinWidth = 40,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = (FontFamily)Application.Current.Resources["SwFontSemiBold"],
            Foreground = (Brush)Application.Current.Resources["SwFgBrush"],
        };
        Grid.SetColumn(value, 2);
        grid.Children.Add(value);

        var glyph = new FontIcon { Glyph = "\uE767", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 15 };
        var mute = new Button
        {
            Width = 34, Height = 34,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            Style = (Style)Application.Current.Resources["SwGhostButton"],
            Content = glyph,
        };
        AutomationProperties.SetName(mute, LangExtension.Get("overlay_mixer_mute", null) + " " + app.Name);
        Grid.SetColumn(mute, 3);
        grid.Children.Add(mute);

        var row = new Row { Root = grid, Slider = slider, Value = value, Glyph = glyph };
        // The handlers capture the bus id and pid, not the app, so they keep addressing the same
        // session after later polls.
        string bus = app.BusId;
        int pid = app.Pid;
        slider.ValueChanged += (_, e) =>
        {
            if (_syncing) return;
            row.Touch = Environment.TickCount64;
            OverlayMixer.SetApp(bus, pid, (float)(e.NewValue / 100));
            row.Mute = row.Mute && e.NewValue <= 0;
            Paint(row, (float)(e.NewValue / 100.0), row.Mute, false);
        };
        HookDrag(row);
        // Mute flips the local state, sends it, then repaints with the current slider value so the
        // level stays and only the glyph and opacity change.
        mute.Click += (_, _) =>
        {
            row.Touch = Environment.TickCount64;
            row.Mute = !row.Mute;
            OverlayMixer.MuteApp(bus, pid, row.Mute);
            Paint(row, (float)(row.Slider.Value / 100.0), row.Mute, false);
        };
        return row;
    }

    // Master row layout: mute button, name, volume. The slider's handler is left to the caller.
    private Row BuildChrome(string title, string sub, string access, string busId)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var glyph = new FontIcon { Glyph = "\uE767", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 16 };
        var mute = new Button
        {
            Width = 36, Height = 36,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            Style = (Style)Application.Current.Resources["SwGhostButton"],
            Content = glyph,
        };
        AutomationProperties.SetName(mute, LangExtension.Get("overlay_mixer_mute", null) + " " + access);
        grid.Children.Add(mute);

        var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center, MinWidth = 0 };
        labels.Children.Add(new TextBlock
        {
            Text = title,
            Style = (Style)Application.Current.Resources["SwSetRowTitle"],
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        if (sub.Length > 0)
            labels.Children.Add(new TextBlock
            {
                Text = sub,
                FontSize = 11,
                Foreground = (Brush)Application.Current.Resources["SwDimBrush"],
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.Wrap,
            });
        var slider = new Slider { Minimum = 0, Maximum = 100, StepFrequency = 1 };
        AutomationProperties.SetName(slider, title);
        labels.Children.Add(slider);
        Grid.SetColumn(labels, 1);
        grid.Children.Add(labels);

        var value = new TextBlock
        {
            MinWidth = 40,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = (FontFamily)Application.Current.Resources["SwFontSemiBold"],
            Foreground = (Brush)Application.Current.Resources["SwFgBrush"],
        };
        Grid.SetColumn(value, 2);
        grid.Children.Add(value);

        var row = new Row { Root = grid, Slider = slider, Value = value, Glyph = glyph };
        // The bus id is read from the button's Tag, which is set just below. A Tag that is not a
        // string makes the click do nothing.
        mute.Click += (_, _) =>
        {
            if (mute.Tag is not string id) return;
            row.Touch = Environment.TickCount64;
            row.Mute = !row.Mute;
            OverlayMixer.MuteMaster(id, row.Mute);
            Paint(row, (float)(row.Slider.Value / 100.0), row.Mute, false);
        };
        mute.Tag = busId;
        return row;
    }

    // Track dragging, so a poll can't yank it from under the finger.
    private void HookDrag(Row row)
    {
        row.Slider.PointerCaptureLost += (_, _) => row.Dragging = false;
        row.Slider.AddHandler(PointerPressedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) => row.Dragging = true), true);
        row.Slider.AddHandler(PointerReleasedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) => row.Dragging = false), true);
    }

    // Shows a row's level and mute state. Live updates skip a row that is being dragged or was just touched.
    private void Paint(Row row, float volume, bool mute, bool live)
    {
        // Only live repaints are skipped. Rebuilds and the user's own changes always paint.
        if (live && (row.Dragging || Environment.TickCount64 - row.Touch < 1200)) return;
        row.Mute = mute;
        // The earlier _syncing value is restored rather than cleared, so a Paint inside
        // RebuildMasters or Rebuild leaves the flag on for the rest of that loop.
        bool was = _syncing;
        _syncing = true;
        row.Slider.Value = Math.Round(volume * 100);
        _syncing = was;
        // Example: volume 0.374 sets the slider to 37 and the text to "37%".
        row.Value.Text = ((int)Math.Round(volume * 100)) + "%";
        row.Glyph.Glyph = MuteGlyph(mute, volume);
        // A muted row keeps its level but dims the slider.
        row.Slider.Opacity = mute ? 0.45 : 1.0;
    }

    /// <summary>
    /// Picks one of five glyphs. Mute wins first, then the level bands: at most 0.01, below 0.34,
    /// below 0.67, and the rest. For example, 0.5 falls in the third band.
    /// </summary>
    private static string MuteGlyph(bool mute, float volume)
    {
        if (mute) return "\uE74F";
        if (volume <= 0.01f) return "\uE992";
        if (volume < 0.34f) return "\uE993";
        if (volume < 0.67f) return "\uE994";
        return "\uE995";
    }

    /// <summary>
    /// The same pid can appear on more than one bus, so the bus id is part of the key.
    /// </summary>
    private static string Key(MixerApp app) => app.BusId + "\n" + app.Pid;

    // Voicemeeter and VB-Audio devices count as virtual mixer outputs.
    private static bool IsVmName(string name) =>
        name.Contains("voicemeeter", StringComparison.OrdinalIgnoreCase)
        || name.Contains("vb-audio", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Clearing _layout makes the next Render rebuild every row even if nothing moved, and the pull
    /// is forced.
    /// </summary>
    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        OverlayMixer.Invalidate();
        _layout = "";
        Pull(true);
    }
}
