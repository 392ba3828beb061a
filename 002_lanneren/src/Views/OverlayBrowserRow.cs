using lanneren.Core;
using lanneren.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace lanneren.Views;

/// <summary>
/// One module's OBS source row under a module card: its address with copy / open and the
/// "Source" switch. Shown only while the streamer module is on.
/// </summary>
public sealed class OverlayBrowserRow : UserControl
{
    private readonly TextBlock _url = new() { FontFamily = new FontFamily("Consolas"), FontSize = 11.5, IsTextSelectionEnabled = true, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
    private readonly ToggleSwitch _source = new() { OnContent = "", OffContent = "", MinWidth = 0, VerticalAlignment = VerticalAlignment.Center };
    private bool _syncing;

    public string Module { get; set; } = "";

    public OverlayBrowserRow()
    {
        var copyIcon = new FontIcon { Glyph = "\uE8C8", FontSize = 13 };
        var copy = new Button { Content = copyIcon, Padding = new Thickness(8, 4, 8, 4) };
        copy.Click += (_, _) => OverlayBrowserUi.Copy(_url.Text, copyIcon);
        var open = new Button { Content = new FontIcon { Glyph = "\uE8A7", FontSize = 13 }, Padding = new Thickness(8, 4, 8, 4) };
        open.Click += (_, _) => OverlayBrowserUi.Open(_url.Text);
        _source.Toggled += (_, _) => { if (!_syncing) OverlayBrowserPrefs.SetSourceOn(Module, _source.IsOn); };

        var grid = new Grid { ColumnSpacing = 6 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(_url);
        Grid.SetColumn(copy, 1); grid.Children.Add(copy);
        Grid.SetColumn(open, 2); grid.Children.Add(open);
        Grid.SetColumn(_source, 3); grid.Children.Add(_source);
        Content = grid;

        Loaded += (_, _) =>
        {
            OverlayBrowserPrefs.Changed -= OnOutsideChange;
            OverlayBrowserPrefs.Changed += OnOutsideChange;
            ToolTipService.SetToolTip(copy, OverlayBrowserUi.Pl ? "Kopiuj adres" : "Copy URL");
            AutomationProperties.SetName(_source, OverlayBrowserPrefs.NameOf(Module, OverlayBrowserUi.Pl) + " - " + "overlay_browser_source_label".Get(OverlayBrowserUi.Pl ? "Źródło" : "Source"));
            Sync();
        };
        Unloaded += (_, _) => OverlayBrowserPrefs.Changed -= OnOutsideChange;
    }

    private void OnOutsideChange()
    {
        if (DispatcherQueue is null) return;
        if (!DispatcherQueue.HasThreadAccess) { DispatcherQueue.TryEnqueue(OnOutsideChange); return; }
        Sync();
    }

    private void Sync()
    {
        _syncing = true;
        _url.Text = OverlayBrowserPrefs.Url(Module);
        _source.IsOn = OverlayBrowserPrefs.SourceOn(Module);
        _syncing = false;
        Visibility = OverlayBrowserPrefs.Enabled ? Visibility.Visible : Visibility.Collapsed;
    }
}
