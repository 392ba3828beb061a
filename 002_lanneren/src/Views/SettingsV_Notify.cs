/*
 * Builds the notification settings card and supplies the small control factories it uses.
 * BuildNotifyTab empties the panel and refills it top to bottom with section labels, notes and
 * rows. Each row is made by Row from an icon, a title, a hint and a control from Combo,
 * ValueCombo, Toggle or PercentSlider. Every control is created already showing the current
 * NotifyPrefs value, and only then is its change callback attached, so building the tab writes
 * nothing back. Later user changes go straight to NotifyPrefs setters, and some of them also
 * trigger a sound preview, a sample notification or a tray icon refresh.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Services;
using System.Linq;

namespace lanneren.Views
{
    // Karta Powiadomienia. Cztery źródła (znajomi / udostępnienia / konto / zgłoszenia) z osobnymi
    // przełącznikami, wyciszenie bez ruszania głośności systemu i mini toast.

    public sealed partial class SettingsV
    {
        private void BuildNotifyTab()
        {
            var panel = SetCat_Notify;
            // Clearing first lets the method run again on the same panel without stacking a second
            // copy of every row.
            panel.Children.Clear();

            // Ogólne.
            panel.Children.Add(Section(N("notify_sec_general", "Powiadomienia")));
            // Toggle receives the current value and a setter lambda, so the switch writes
            // NotifyPrefs.DoNotDisturb directly on each flip.
            panel.Children.Add(Row("\uE708", N("notify_dnd", "Nie przeszkadzać"),
                N("notify_dnd_hint", "Bez toastów i dźwięku. Licznik i dzwonek działają dalej."),
                Toggle(NotifyPrefs.DoNotDisturb,
                    on => NotifyPrefs.DoNotDisturb = on)));
            var sampleBtn = new Button
            {
                Content = N("notify_sample_btn", "Pokaż przykład"),
                Style = (Style)Application.Current.Resources["SwBtn2"],
                MinHeight = 33,
            };
            // The overlay sample button further down passes true here; this one passes false.
            sampleBtn.Click += delegate { NotifyCenter.PostSample(false); };
            panel.Children.Add(Row("\uE8BD", N("notify_style", "Styl powiadomień"),
                N("notify_style_hint", "Jak pokazywać nowe powiadomienia, gdy nie grasz."),
                Pair(Combo(new[]
                {
                    N("notify_style_mini", "Mini toast LanneRen"),
                    N("notify_style_windows", "Baner Windows"),
                    N("notify_style_badge", "Tylko dzwonek i licznik"),
                }, NotifyPrefs.Style, i => NotifyPrefs.Style = i), sampleBtn)));
            // As with the style combo, the stored InGame value is the list index, so reordering
            // these labels changes what existing saved values select.
            panel.Children.Add(Row("\uE7FC", N("notify_ingame", "W trakcie gry"),
                N("notify_ingame_hint", "Nakładka wymaga PRO i działa w trybie okna bez ramki. Pełny ekran wyłączny zasłania okienka."),
                Combo(new[]
                {
                    N("notify_ingame_badge", "Tylko licznik"),
                    N("notify_ingame_overlay", "Pokaż w nakładce (PRO)"),
                    N("notify_ingame_mini", "Mini toast"),
                }, NotifyPrefs.InGame, i => NotifyPrefs.InGame = i)));
            panel.Children.Add(Row("\uE8A1", N("notify_badge", "Licznik na ikonie w zasobniku"),
                N("notify_badge_hint", "Ile masz nieprzeczytanych powiadomień, widać bez otwierania aplikacji."),
                BadgePicker()));

            panel.Children.Add(Section(N("notify_sec_sources", "Źródła")));
            // The four source rows differ only in the NotifyPrefs.Source member, which is passed
            // both to read the starting state and to write changes.
            panel.Children.Add(Row("\uE77B", N("notify_src_friends", "Zaproszenia i znajomi"),
                N("notify_src_friends_hint", "Nowe zaproszenia do znajomych i przyjęte zaproszenia."),
                Toggle(NotifyPrefs.SourceOn(NotifyPrefs.Source.Friends),
                    on => NotifyPrefs.SetSource(NotifyPrefs.Source.Friends, on))));
            panel.Children.Add(Row("\uE72D", N("notify_src_shares", "Udostępnienia"),
                N("notify_src_shares_hint", "Gdy znajomy coś ci udostępni."),
                Toggle(NotifyPrefs.SourceOn(NotifyPrefs.Source.Shares),
                    on => NotifyPrefs.SetSource(NotifyPrefs.Source.Shares, on))));
            panel.Children.Add(Row("\uE8C7", N("notify_src_account", "Konto i płatności"),
                N("notify_src_account_hint", "Płatności, odnowienia i koniec PRO. Toast nie pokazuje kwot."),
                Toggle(NotifyPrefs.SourceOn(NotifyPrefs.Source.Account),
                    on => NotifyPrefs.SetSource(NotifyPrefs.Source.Account, on))));
            panel.Children.Add(Row("\uE8F2", N("notify_src_requests", "Zgłoszenia"),
                N("notify_src_requests_hint", "Komentarze, odpowiedzi zespołu i zmiany statusu."),
                Toggle(NotifyPrefs.SourceOn(NotifyPrefs.Source.Requests),
                    on => NotifyPrefs.SetSource(NotifyPrefs.Source.Requests, on))));
            panel.Children.Add(Note(N("notify_sources_note",
                "Wyłączone źródło nie daje toastu ani dźwięku, ale nadal trafia do dzwonka.")));

            panel.Children.Add(Section(N("notify_sec_sound", "Dźwięk")));
            var soundPlay = new Button
            {
                Content = N("notify_sound_play", "Odtwórz"),
                Style = (Style)Application.Current.Resources["SwBtn2"],
                MinHeight = 33,
            };
            // The preview reads Sound and Volume at click time rather than when the tab was built,
            // so it follows later combo and slider changes.
            soundPlay.Click += delegate { NotifySound.Preview(NotifyPrefs.Sound, NotifyPrefs.Volume); };
            panel.Children.Add(Row("\uE767", N("notify_sound", "Dźwięk powiadomienia"),
                N("notify_sound_hint", "Krótki dźwięk przy nowym powiadomieniu."),
                Pair(ValueCombo(new[]
                {
                    (0, N("notify_sound_none", "Brak")),
                    (1, N("notify_sound_soft", "Delikatny")),
                    (2, N("notify_sound_chime", "Dzwoneczek")),
                    (5, N("notify_sound_marimba", "Marimba")),
                    (6, N("notify_sound_drop", "Kropla")),
                    (7, N("notify_sound_glass", "Szkło")),
                    (8, N("notify_sound_chord", "Akord")),
                    (9, N("notify_sound_harp", "Harfa")),
                    (10, N("notify_sound_dawn", "Świt")),
                    (11, N("notify_sound_pulse", "Puls")),
                    (3, N("notify_sound_pop", "Pop")),
                    (4, N("notify_sound_system", "Systemowy Windows")),
                }, NotifyPrefs.Sound,
                    v => { NotifyPrefs.Sound = v; NotifySound.Preview(v, NotifyPrefs.Volume); }), soundPlay)));
            // The slider and its label are kept in fields rather than locals; each rebuild of the
            // tab replaces both.
            _notifyVolume = new Slider
            {
                Minimum = 0, Maximum = 100, StepFrequency = 5,
                Value = NotifyPrefs.Volume, Width = 180, VerticalAlignment = VerticalAlignment.Center,
            };
            _notifyVolumeText = new TextBlock
            {
                Text = NotifyPrefs.Volume + "%", Width = 40, VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Right,
                Foreground = (Brush)Application.Current.Resources["SwMutedBrush"], FontSize = 12,
            };
            // The handler is attached after Value is set in the initializer, so the starting value
            // does not write back to NotifyPrefs.
            _notifyVolume.ValueChanged += (_, args) =>
            {
                // Rounding before the cast keeps a value such as 49.9999 at 50 instead of
                // truncating it to 49.
                int v = (int)System.Math.Round(args.NewValue);
                NotifyPrefs.Volume = v;
                if (_notifyVolumeText != null) _notifyVolumeText.Text = v + "%";
            };
            // Przy puszczeniu suwaka odtwórz wybrany dźwięk.
            _notifyVolume.AddHandler(UIElement.PointerCaptureLostEvent,
                (PointerEventHandler)((_, _) => NotifySound.Preview(NotifyPrefs.Sound, NotifyPrefs.Volume)), true);
            panel.Children.Add(Row("\uE995", N("notify_volume", "Głośność"),
                N("notify_volume_hint", "Tylko dźwięk powiadomień, głośność systemu zostaje bez zmian."),
                Pair(_notifyVolume, _notifyVolumeText)));
            panel.Children.Add(Row("\uE74F", N("notify_mute_game", "Wycisz w trakcie gry"),
                N("notify_mute_game_hint", "Powiadomienie w grze pojawi się bez dźwięku."),
                Toggle(NotifyPrefs.MuteInGame, on => NotifyPrefs.MuteInGame = on)));

            // Mini toast.
            panel.Children.Add(Section(N("notify_sec_toast", "Mini toast")));
            panel.Children.Add(Row("\uE80A", N("notify_toast_pos", "Pozycja"),
                N("notify_toast_pos_hint", "Gdzie pojawia się okienko. Naraz widać najwyżej trzy."),
                Combo(new[]
                {
                    N("notify_pos_tray", "Przy zasobniku"),
                    N("notify_pos_top_right", "Prawy górny róg"),
                    N("notify_pos_bottom_left", "Lewy dolny róg"),
                    N("notify_pos_top_left", "Lewy górny róg"),
                }, NotifyPrefs.ToastPos, i => NotifyPrefs.ToastPos = i)));
            // IndexOf returns -1 when the saved ToastSeconds is not one of DurationChoices; Max
            // turns that into 0, so the combo then shows the first choice.
            int dIdx = System.Math.Max(0, System.Array.IndexOf(NotifyPrefs.DurationChoices, NotifyPrefs.ToastSeconds));
            panel.Children.Add(Row("\uE916", N("notify_toast_time", "Czas wyświetlania"),
                N("notify_toast_time_hint", "Najechanie kursorem zatrzymuje odliczanie."),
                Combo(NotifyPrefs.DurationChoices.Select(s => s + " s").ToArray(), dIdx,
                    i => NotifyPrefs.ToastSeconds =
                        NotifyPrefs.DurationChoices[System.Math.Clamp(i, 0, NotifyPrefs.DurationChoices.Length - 1)])));
            panel.Children.Add(Row("\uE8A9", N("notify_toast_look", "Wygląd"),
                N("notify_toast_look_hint", "Klik w okienko zawsze otwiera powiadomienie."),
                Combo(new[]
                {
                    N("notify_look_button", "Z przyciskiem „Otwórz”"),
                    N("notify_look_compact", "Kompaktowy"),
                }, NotifyPrefs.ToastWithButton ? 0 : 1, i => NotifyPrefs.ToastWithButton = (i == 0))));

            // Nakładka w grze. Sekcja ma własny nagłówek, bo dotyczy wyłącznie trybu „W trakcie
            // gry → nakładka".
            panel.Children.Add(Section(N("notify_sec_overlay", "W nakładce (PRO)")));
            panel.Children.Add(Row("\uE8B3", N("notify_ov_pos", "Pozycja w grze"),
                N("notify_ov_pos_hint", "Działa, gdy w „W trakcie gry” wybierzesz nakładkę."),
                Combo(new[]
                {
                    N("notify_ov_top_right", "Prawy górny"),
                    N("notify_ov_top_left", "Lewy górny"),
                    N("notify_ov_top_center", "Na środku u góry"),
                    N("notify_ov_bottom_right", "Prawy dolny"),
                    N("notify_ov_bottom_left", "Lewy dolny"),
                }, NotifyPrefs.OverlayPos, i => NotifyPrefs.OverlayPos = i)));
            panel.Children.Add(Row("\uE740", N("notify_ov_scale", "Rozmiar"),
                N("notify_ov_scale_hint", "Wielkość chipa w nakładce."),
                PercentSlider(70, 150, NotifyPrefs.OverlayScale, v => NotifyPrefs.OverlayScale = v)));
            var ovPreview = new Button
            {
                Content = N("notify_ov_sample", "Pokaż w nakładce"),
                Style = (Style)Application.Current.Resources["SwBtn2"],
                MinHeight = 33,
            };
            ovPreview.Click += delegate { NotifyCenter.PostSample(true); };
            panel.Children.Add(Row("\uE7B3", N("notify_ov_opacity", "Krycie"),
                N("notify_ov_opacity_hint", "Im mniej, tym bardziej widać grę pod spodem."),
                Pair(PercentSlider(30, 100, NotifyPrefs.OverlayOpacity, v => NotifyPrefs.OverlayOpacity = v), ovPreview)));
        }

        /// <summary>Wybór wyglądu licznika na ikonie. Pokaż w zasobniku pali go na 6 sekund.</summary>
        private FrameworkElement BadgePicker()
        {
            // The image is stored in a field so PaintBadgePreviewAsync can draw into it both now
            // and after later combo changes.
            _badgePreview = new Image
            {
                Width = 32,
                Height = 32,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var preview = new Border
            {
                Width = 42,
                Height = 42,
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(10),
                Background = (Brush)Application.Current.Resources["SwCardHiBrush"],
                Child = _badgePreview,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The tooltip text speaks of three notifications; the image itself comes from
            // PaintBadgePreviewAsync.
            string previewTip = N("notify_badge_preview_tip", "Tak wygląda ikona w zasobniku przy 3 nowych powiadomieniach.");
            ToolTipService.SetToolTip(preview, previewTip);

            var combo = Combo(new[]
            {
                N("notify_badge_off", "Wyłączony"),
                N("notify_badge_number", "Cyfra"),
                N("notify_badge_dot", "Kropka"),
            }, NotifyPrefs.TrayBadge, i =>
            {
                // The order matters: the preference is saved first so that the tray icon refresh
                // and the preview both see the new badge mode.
                NotifyPrefs.TrayBadge = i;
                // If ResolveMainWindow returns null, the null-conditional call skips the refresh
                // and only the preference and the preview change.
                App.ResolveMainWindow()?.RestoreTrayIcon();
                // Discarding the task lets the handler return at once; the preview image updates
                // whenever the painting finishes.
                _ = PaintBadgePreviewAsync(i);
            });
            combo.MinWidth = 150;

            var test = new Button
            {
                Content = N("notify_badge_try", "Pokaż w zasobniku"),
                Style = (Style)Application.Current.Resources["SwBtn2"],
                MinHeight = 33,
            };
            ToolTipService.SetToolTip(test, N("notify_badge_try_tip",
                "Na 6 sekund pokazuje licznik z liczbą 3 na prawdziwej ikonie w zasobniku."));
            test.Click += delegate
            {
                // The arguments 3 and 6 match the count and the seconds named in the button's
                // tooltip.
                App.ResolveMainWindow()?.PreviewTrayBadge(3, 6);
            };

            var host = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
            };
            host.Children.Add(preview);
            host.Children.Add(combo);
            host.Children.Add(test);
            // The first paint happens here, after _badgePreview exists, using the saved mode;
            // later paints come from the combo callback.
            _ = PaintBadgePreviewAsync(NotifyPrefs.TrayBadge);
            return host;
        }

        /// <summary>
        /// Wybór z listy par (wartość, opis). Nie używa wspólnego Combo, bo indeks listy
        /// i wartość zapisana w preferencjach nie zawsze idą parami.
        /// </summary>
        private ComboBox ValueCombo((int value, string label)[] items, int selected, System.Action<int> changed)
        {
            // The style comes from the page's own Resources, which is why this method and Combo
            // are instance members while the static helpers use application resources.
            var box = new ComboBox { Style = (Style)Resources["SettingsCombo"], MinWidth = 200 };
            // If no item carries the selected value, index stays 0 and the first entry is shown,
            // for example "none" (value 0) in the sound list.
            int index = 0;
            for (int i = 0; i < items.Length; i++)
            {
                box.Items.Add(new ComboBoxItem { Content = items[i].label, Tag = items[i].value });
                // For selected = 5 in the sound list this matches at position 3 (values 0, 1, 2,
                // 5), so Marimba is shown.
                if (items[i].value == selected) index = i;
            }
            // The selection is set before SelectionChanged is subscribed, so the starting value
            // does not call changed.
            box.SelectedIndex = index;
            box.SelectionChanged += delegate
            {
                // The Tag holds the boxed value, so the callback receives the stored id (for
                // example 3 for Pop), not the list position.
                if (box.SelectedItem is ComboBoxItem item && item.Tag is int v) changed(v);
            };
            return box;
        }

        private TextBlock Section(string text) => new()
        {
            Text = text,
            Style = (Style)Resources["SettingsSectionLabel"],
        };

        private static TextBlock Note(string text) => new()
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = (Brush)Application.Current.Resources["SwDimBrush"],
            Margin = new Microsoft.UI.Xaml.Thickness(4, 2, 0, 8),
        };

        /// <summary>
        /// Wiersz z karty Ustawienia, ten sam wygląd co na reszcie strony.
        /// </summary>
        private static Border Row(string glyph, string title, string hint, FrameworkElement control)
        {
            // The middle star column takes the remaining width so the hint can wrap, while the
            // icon and control columns size to their content.
            var grid = new Grid { ColumnSpacing = 14 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var iconWrap = new Border { Style = (Style)Application.Current.Resources["SwSetRowIco"] };
            iconWrap.Child = new FontIcon
            {
                Glyph = glyph,
                FontSize = 16,
                Foreground = (Brush)Application.Current.Resources["SwFgBrush"],
            };
            // The icon stays in column 0 because that is the default when no column is set.
            grid.Children.Add(iconWrap);

            var text = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 10, 0),
            };
            text.Children.Add(new TextBlock
            {
                Text = title,
                Style = (Style)Application.Current.Resources["SwSetRowTitle"],
            });
            text.Children.Add(new TextBlock
            {
                Text = hint,
                Style = (Style)Application.Current.Resources["SwSetRowHint"],
                TextWrapping = TextWrapping.Wrap,
            });
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);

            // Row sets the alignment on the control it was given, so callers do not need to set
            // it.
            control.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(control, 2);
            grid.Children.Add(control);

            // The returned Border carries the row styling; the grid inside only arranges the three
            // parts.
            return new Border { Style = (Style)Application.Current.Resources["SwSetRow"], Child = grid };
        }

        /// <summary>Dwa elementy obok siebie w końcówce wiersza.</summary>
        private static StackPanel Pair(FrameworkElement a, FrameworkElement b) => new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { a, b },
        };

        private ComboBox Combo(string[] items, int selected, System.Action<int> changed)
        {
            var box = new ComboBox
            {
                Style = (Style)Resources["SettingsCombo"],
                MinWidth = 200,
            };
            // Items hold only labels, so the saved value is the list index itself.
            foreach (string item in items) box.Items.Add(new ComboBoxItem { Content = item });
            // Clamp keeps an out-of-range saved index on the nearest end, for example 7 with four
            // items shows index 3. An empty items array would make Math.Clamp throw, because its
            // maximum would be -1.
            box.SelectedIndex = System.Math.Clamp(selected, 0, items.Length - 1);
            // SelectedIndex is read when the event fires, so changed receives the new position.
            box.SelectionChanged += delegate { changed(box.SelectedIndex); };
            return box;
        }

        private static ToggleSwitch Toggle(bool on, System.Action<bool> changed)
        {
            // The empty On and Off contents keep the switch label-free, since Row supplies the
            // title.
            var t = new ToggleSwitch
            {
                Style = (Style)Application.Current.Resources["ToggleSwitchStyle"],
                OnContent = "",
                OffContent = "",
                IsOn = on,
            };
            // Subscribing after IsOn is set keeps the initial state from calling changed.
            t.Toggled += delegate { changed(t.IsOn); };
            return t;
        }

        private static StackPanel PercentSlider(int min, int max, int value, System.Action<int> changed)
        {
            // The label and the slider are created together and the closure below captures the
            // label, so each slider updates only its own percentage text.
            var label = new TextBlock
            {
                Text = value + "%",
                Width = 40,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Right,
                Foreground = (Brush)Application.Current.Resources["SwMutedBrush"],
                FontSize = 12,
            };
            var slider = new Slider
            {
                Minimum = min, Maximum = max, StepFrequency = 5,
                Value = value, Width = 180, VerticalAlignment = VerticalAlignment.Center,
            };
            slider.ValueChanged += (_, args) =>
            {
                // Rounding matches the volume slider: the double from the slider becomes the
                // nearest whole percent before it is shown and passed on.
                int v = (int)System.Math.Round(args.NewValue);
                label.Text = v + "%";
                changed(v);
            };
            return Pair(slider, label);
        }

        /// <summary>
        /// Returns whatever LangExtension.Get gives for the key, with the fallback text supplied as
        /// its second argument.
        /// </summary>
        private static string P(string key, string fallback) => LangExtension.Get(key, fallback);

        private void SetCatProfiles_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire more than once, for example when the element is added to the tree
            // again; the flag limits the profile build to the first time.
            if (_profilesBuilt) return;
            // The flag is set before the rebuild starts, so a second Loaded that arrives during
            // RebuildProfiles returns early.
            _profilesBuilt = true;
            RebuildProfiles();
        }
    }
}
