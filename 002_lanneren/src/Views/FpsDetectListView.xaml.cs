/*
 * A user control that shows, adds and removes process names in the FpsDetectList allowlist. On
 * load it fills in localized texts, rearranges itself if Compact is set, subscribes to
 * FpsDetectList.Changed and draws one chip per name; unloading unsubscribes. Names come from the
 * name box (button or Enter) or from a flyout of open windows, and every route goes through
 * Commit, which turns TryAdd's reason code into a message. After the first build on load, the
 * chips are redrawn only when Changed fires, not directly after an add or remove.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Services;
using Windows.System;

namespace lanneren.Views;

/// <summary>
///  Szybka allowlista dodatkowych procesów FPS.
/// </summary>
public sealed partial class FpsDetectListView : UserControl
{
    /// <summary>
    ///  false: pełny opis. true: wąski pasek, podpowiedź jednowierszowa.
    /// </summary>
    public bool Compact { get; set; }

    /// <summary>
    /// Picks Polish or English for the texts built in code here (Note, Pick_Click, Chip).
    /// </summary>
    private bool _pl;

    public FpsDetectListView() => InitializeComponent();

    private void View_Loaded(object sender, RoutedEventArgs e)
    {
        // The in-code messages exist only in two languages, so the language is inferred from one
        // known localized string; any other language falls back to English.
        _pl = LangExtension.Get("About_3", "").StartsWith("Aktualna", StringComparison.Ordinal);
        TitleText.Text = LangExtension.Get("fps_extra_title");
        HintText.Text = LangExtension.Get("fps_extra_hint");
        NameBox.PlaceholderText = LangExtension.Get("fps_extra_placeholder");
        AddBtn.Content = LangExtension.Get("fps_extra_add");
        PickBtn.Content = LangExtension.Get("fps_extra_pick");
        EmptyText.Text = LangExtension.Get("fps_extra_empty");
        // Compact is read only here, so it must be set before the control loads.
        if (Compact) ApplyCompact();
        FpsDetectList.Changed += OnChanged;
        Rebuild();
    }

    /// <summary>
    ///  Wersja kompaktowa: mniejszy tytuł, podpowiedź w jednym wierszu
    ///  (pełny tekst w podpowiedzi ekranowej), przycisk wyboru obok pola nazwy.
    /// </summary>
    private void ApplyCompact()
    {
        TitleText.FontSize = 13;
        HintText.TextWrapping = TextWrapping.NoWrap;
        HintText.TextTrimming = TextTrimming.CharacterEllipsis;
        // The tooltip gets the hint text as it is now, so this must run after HintText.Text is set
        // in View_Loaded.
        ToolTipService.SetToolTip(HintText, HintText.Text);
        // Moving the button happens only while it still sits in PickRow, so a second Loaded event
        // does not add another column or re-parent it.
        if (PickBtn.Parent == PickRow)
        {
            PickRow.Children.Remove(PickBtn);
            // The new Auto column is index 2, the column PickBtn is placed in below.
            InputRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(PickBtn, 2);
            PickBtn.MinHeight = 37;
            PickBtn.VerticalAlignment = VerticalAlignment.Center;
            InputRow.Children.Add(PickBtn);
            PickRow.Visibility = Visibility.Collapsed;
        }
    }

    private void View_Unloaded(object sender, RoutedEventArgs e) => FpsDetectList.Changed -= OnChanged;

    private void OnChanged()
    {
        // Changed may be raised off the UI thread; the rebuild touches UI elements, so it runs
        // directly only with thread access and is queued otherwise.
        if (DispatcherQueue.HasThreadAccess) Rebuild();
        else DispatcherQueue.TryEnqueue(Rebuild);
    }

    private void Add_Click(object sender, RoutedEventArgs e) => Commit(NameBox.Text);

    private void NameBox_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter) return;
        e.Handled = true;
        Commit(NameBox.Text);
    }

    /// <summary>
    /// On failure the typed text stays in the box for correcting; on success the box and note are
    /// cleared, and the new chip arrives through the Changed event.
    /// </summary>
    private void Commit(string raw)
    {
        if (!FpsDetectList.TryAdd(raw, out string reason))
        {
            Note(reason);
            return;
        }
        NameBox.Text = "";
        Note("");
    }

    private void Note(string reason)
    {
        // Any reason not listed, including the empty string passed on success, gives an empty
        // text, which hides the note below.
        NoteText.Text = reason switch
        {
            "blocked" => _pl ? "Tego procesu systemowego nie da się dodać." : "That system process cannot be added.",
            "bad" => _pl ? "Wpisz samą nazwę procesu, bez spacji." : "Enter only the process name, with no spaces.",
            "full" => _pl ? "Lista ma już 48 pozycji." : "The list already has 48 entries.",
            "dup" => _pl ? "Ten proces już jest na liście." : "That process is already on the list.",
            "empty" => _pl ? "Wpisz nazwę procesu." : "Enter a process name.",
            _ => "",
        };
        NoteText.Visibility = NoteText.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Pick_Click(object sender, RoutedEventArgs e)
    {
        List<FpsDetectChoice> choices;
        // If enumerating windows throws, the list is treated as empty and the user sees the "no
        // window" message instead.
        try { choices = FpsDetectList.WindowChoices(); }
        catch { choices = new List<FpsDetectChoice>(); }
        var list = new ListView { MaxHeight = 280, SelectionMode = ListViewSelectionMode.Single };
        Brush sub = (Brush)Application.Current.Resources["SwMutedBrush"];
        Brush fg = (Brush)Application.Current.Resources["SwFgBrush"];
        FontFamily semi = (FontFamily)Application.Current.Resources["SwFontSemiBold"];
        foreach (FpsDetectChoice c in choices)
        {
            // A window with a blank title is shown by its process name.
            string title = string.IsNullOrWhiteSpace(c.Title) ? c.Name : c.Title;
            var content = new StackPanel { Spacing = 1, Padding = new Thickness(2, 4, 2, 4) };
            content.Children.Add(new TextBlock
            {
                Text = title,
                FontFamily = semi,
                FontSize = 13,
                Foreground = fg,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            content.Children.Add(new TextBlock { Text = c.Name, FontSize = 11, Foreground = sub });
            // Tag holds the process name that the selection handler passes to Commit.
            list.Items.Add(new ListViewItem { Tag = c.Name, Content = content });
        }
        if (list.Items.Count == 0)
        {
            NoteText.Text = _pl ? "Nie ma okna, które da się dopisać." : "No window can be added.";
            NoteText.Visibility = Visibility.Visible;
            return;
        }
        var fly = new Flyout { Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.Bottom };
        fly.Content = new Border { Width = 300, Child = list };
        // A new ListView is built on each click, so no earlier selection can trigger this handler.
        list.SelectionChanged += (_, __) =>
        {
            // Ignores selection changes that leave no item selected or an item without a string
            // Tag.
            if (list.SelectedItem is not ListViewItem item || item.Tag is not string name) return;
            fly.Hide();
            Commit(name);
        };
        fly.ShowAt(PickBtn);
    }

    private void Rebuild()
    {
        // The chips are rebuilt from scratch on each change rather than updated one by one.
        Chips.Children.Clear();
        IReadOnlyList<string> names = FpsDetectList.Names();
        EmptyText.Visibility = names.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (string n in names) Chips.Children.Add(Chip(n));
    }

    /// <summary>
    ///  Płaski żeton z nazwą procesu i przyciskiem usuwania,
    ///  z ramką SwLineBrush.
    /// </summary>
    private Border Chip(string name)
    {
        var label = new TextBlock
        {
            Text = name,
            FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = TitleText.Foreground,
        };
        var remove = new Button
        {
            Content = "×",
            Tag = name,
            MinWidth = 28,
            MinHeight = 28,
            Padding = new Thickness(0),
            FontSize = 16,
            Style = (Style)Application.Current.Resources["SwGhostButton"],
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTipService.SetToolTip(remove, _pl ? "Usuń" : "Remove");
        // The closure captures this chip's name; the chip disappears once Remove raises Changed
        // and Rebuild runs.
        remove.Click += (_, __) => FpsDetectList.Remove(name);
        var inner = new Grid { ColumnSpacing = 4, Height = 32 };
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(remove, 1);
        inner.Children.Add(label);
        inner.Children.Add(remove);
        // The corner radius falls back to 10 when SwRadiusS is missing or not a CornerRadius.
        return new Border
        {
            Margin = new Thickness(0, 0, 8, 8),
            Padding = new Thickness(12, 0, 2, 0),
            MinHeight = 32,
            CornerRadius = Application.Current.Resources["SwRadiusS"] is CornerRadius cr ? cr : new CornerRadius(10),
            Background = (Brush)Application.Current.Resources["SwCardHiBrush"],
            BorderBrush = (Brush)Application.Current.Resources["SwLineBrush"],
            BorderThickness = new Thickness(1),
            Child = inner,
        };
    }
}
