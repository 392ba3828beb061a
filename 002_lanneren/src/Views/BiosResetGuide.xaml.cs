/*
 * Shows a recovery guide for a PC that will not boot after changing BIOS or memory settings: a
 * list of eight methods, numbered steps with an optional note, and an animated motherboard diagram
 * on the Board canvas. SetBoard looks the board name up in a small table, picks the starting
 * method and calls Select. Select rebuilds the list, the steps and the note from that board data,
 * then redraws the diagram. Draw always stops the previous looping storyboard before building a
 * new one, and Stop also runs when the control unloads, so Resume is needed to animate again.
 * PhoneMethods builds the same titles, steps and notes as dictionaries without touching instance
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;

namespace lanneren.Views;

public sealed partial class BiosResetGuide : UserControl
{
    /// <summary>
    /// Board facts behind the steps and notes. The nullable flags have three states: true and false
    /// come only from a specific board entry, and null means unknown, which every check treats as
    /// neither. Source is non-empty only for specifically matched boards, and NoteFor relies on
    /// that to choose the generic note.
    /// </summary>
    private sealed record BoardHelp(
        string Vendor,
        bool? RearClearCmos,   // panel tylny: przycisk Clear CMOS
        bool? Clrtc,           // zworka CLRTC
        bool? FlashBack,       // port FlashBack
        string FlashBackFile,
        string ProfilePath,
        string Leds,
        string Source);

    /// <summary>
    /// Id is the key used by Select, Open and the switches in StepsFor and Draw. Code is the short
    /// badge, shared by a3a and a3b. TitleKey is looked up through T, with TitlePl as the fallback.
    /// </summary>
    private sealed record Method(string Id, string Code, string TitleKey, string TitlePl);

    /// <summary>
    /// Array order sets both the list order and the order PhoneMethods returns. Ids must stay
    /// unique, because Select takes the first match.
    /// </summary>
    private static readonly Method[] Methods =
    {
        new("a1", "A1", "rg_a1", "Czekaj na trening pamięci"),
        new("a2", "A2", "rg_a2", "Wyłącz i włącz ponownie"),
        new("a3a", "A3", "rg_a3a", "Przycisk Clear CMOS"),
        new("a3b", "A3", "rg_a3b", "Zworka CLRTC"),
        new("a4", "A4", "rg_a4", "Wyjmij baterię"),
        new("a5", "A5", "rg_a5", "Wczytaj zapisany profil"),
        new("a6", "A6", "rg_a6", "BIOS FlashBack"),
        new("a7", "A7", "rg_a7", "Jeden moduł w A2"),
    };

    /// <summary>
    /// Acc highlights the element each method animates.
    /// </summary>
    private static readonly Windows.UI.Color Acc = Windows.UI.Color.FromArgb(255, 106, 218, 76);
    /// <summary>
    /// Warn marks the unplug hint, the DRAM LED, glowing slots and the screwdriver handle.
    /// </summary>
    private static readonly Windows.UI.Color Warn = Windows.UI.Color.FromArgb(255, 217, 160, 33);
    /// <summary>
    /// Line is the default outline colour for diagram parts.
    /// </summary>
    private static readonly Windows.UI.Color Line = Windows.UI.Color.FromArgb(255, 58, 64, 72);
    /// <summary>
    /// Dim is the colour of the static part labels.
    /// </summary>
    private static readonly Windows.UI.Color Dim = Windows.UI.Color.FromArgb(255, 93, 99, 107);

    /// <summary>
    /// The storyboard currently running. It is null whenever nothing is animating, so Stop is
    /// harmless to repeat.
    /// </summary>
    private Storyboard? _loop;
    /// <summary>
    /// Generic("") yields the all-empty fallback, so Select works even before SetBoard is called.
    /// </summary>
    private BoardHelp _board = Generic("");
    /// <summary>
    /// The method highlighted in the list. Resume redraws it.
    /// </summary>
    private string _selected = "a1";

    public BiosResetGuide()
    {
        InitializeComponent();
        // The storyboard repeats forever, so it is stopped once the control leaves the tree.
        Unloaded += (_, _) => Stop();
    }

    /// <summary>
    /// Localised text for key, or the Polish fallback.
    /// </summary>
    private static string T(string key, string fallback) => Core.LangExtension.Get(key, fallback);

    // Za wąsko na lewą kolumnę obok schematu: lista siada nad szczegółami, nie nachodzą na siebie.
    private void RootGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Below 620 px the list takes the only star column, the second column collapses to zero,
        // and the details move to row 1. For example, 600 px puts the list above the details, and
        // 700 px puts the list in a 230 px column with the details beside it.
        bool narrow = e.NewSize.Width < 620;
        ListCol.Width = narrow ? new GridLength(1, GridUnitType.Star) : new GridLength(230);
        RootGrid.ColumnDefinitions[1].Width = narrow ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        RootGrid.ColumnSpacing = narrow ? 0 : 16;
        Grid.SetColumn(DetailStack, narrow ? 0 : 1);
        Grid.SetRow(DetailStack, narrow ? 1 : 0);
    }

    public void SetBoard(string board)
    {
        // Null is treated as an empty name, which falls through to the no-vendor entry.
        _board = Lookup(board ?? "");
        // Płyta bez przycisku na panelu tylnym, ale ze zworką: zaczynamy od zworki. Inaczej od A1.
        _selected = _board.RearClearCmos == false && _board.Clrtc == true ? "a3b" : "a1";
        // Builds the rows first so the list exists even before Select runs.
        BuildList();
        Select(_selected);
    }

    public void Stop()
    {
        // Errors from stopping are swallowed, so Draw and Unloaded can always call this.
        try { _loop?.Stop(); } catch { /* nieistotne */ }
        _loop = null;
    }

    // Po wejściu na stronę. Animacja nie wraca sama po Stop().
    public void Resume() => Select(_selected);

    public void Open(string id)
    {
        // Unknown ids are ignored, because Select would throw on them through First.
        if (Methods.Any(m => m.Id == id)) Select(id);
    }

    /// <summary>
    /// Static twin of SetBoard and Select that returns plain dictionaries. The "first" rule repeats
    /// the one in SetBoard and must be kept in step with it. "off" matches the struck-out row in
    /// BuildList, and steps are copied into a list.
    /// </summary>
    internal static List<Dictionary<string, object?>> PhoneMethods(string board)
    {
        var b = Lookup(board ?? "");
        string first = b.RearClearCmos == false && b.Clrtc == true ? "a3b" : "a1";
        return Methods.Select(m => new Dictionary<string, object?>
        {
            ["id"] = m.Id,
            ["code"] = m.Code,
            ["title"] = T(m.TitleKey, m.TitlePl),
            ["steps"] = StepsFor(m.Id, b).ToList(),
            ["note"] = NoteFor(m.Id, b),
            ["off"] = m.Id == "a3a" && b.RearClearCmos == false,
            ["first"] = m.Id == first,
        }).ToList();
    }
    // Dopasowanie na podstawie instrukcji płyt.
    private static BoardHelp Lookup(string board)
    {
        // The name is uppercased so that both the Contains test and the StartsWith tests in
        // Generic ignore letter case.
        string b = board.ToUpperInvariant();
        // The one board with known facts: no rear Clear CMOS button, a CLRTC jumper, a FlashBack
        // file name and Q-LED. Its non-empty Source suppresses the generic note.
        if (b.Contains("TUF GAMING X670E-PLUS", StringComparison.Ordinal))
            return new BoardHelp("ASUS", false, true, true,
                "TX670EPL.CAP (BIOSRenamer)", "Tool → ASUS User Profile", "Q-LED",
                T("rg_src_tuf", "instrukcja ASUS TUF GAMING X670E-PLUS"));
        // Gets the already uppercased name, so an input such as "Asus Prime" still matches the
        // ASUS prefix.
        return Generic(b);   // schemat poglądowy, bez położeń sprawdzonych na tej konkretnej płycie
    }

    /// <summary>
    /// Matches on the vendor prefix only, so all three flags stay null and Source stays empty. Any
    /// other name, including "", gets an empty ProfilePath, and StepsFor and Draw then fall back to
    /// generic wording.
    /// </summary>
    private static BoardHelp Generic(string b)
    {
        if (b.StartsWith("ASUS", StringComparison.Ordinal))
            return new BoardHelp("ASUS", null, null, null,
                "", "Tool → ASUS User Profile", "", "");
        if (b.StartsWith("MSI", StringComparison.Ordinal))
            return new BoardHelp("MSI", null, null, null,
                "", "OC → OC Profile", "", "");
        if (b.StartsWith("GIGABYTE", StringComparison.Ordinal))
            return new BoardHelp("Gigabyte", null, null, null,
                "", "Save & Exit → Load Profiles", "", "");
        if (b.StartsWith("ASROCK", StringComparison.Ordinal))
            return new BoardHelp("ASRock", null, null, null,
                "", "Tool → UEFI Setup Profile", "", "");
        return new BoardHelp("", null, null, null, "", "", "", "");
    }

    /// <summary>
    /// Recreates every row on each call, so highlight and strike-through always reflect the current
    /// _selected and _board.
    /// </summary>
    private void BuildList()
    {
        MethodList.Children.Clear();
        foreach (var m in Methods)
        {
            // A row is crossed out only when the board is known to lack a rear button. A null flag
            // leaves it enabled.
            bool off = m.Id == "a3a" && _board.RearClearCmos == false;
            bool active = m.Id == _selected;

            var row = new Grid
            {
                ColumnSpacing = 10,
                Padding = new Thickness(10, 7, 10, 7),
                CornerRadius = new CornerRadius(6),
                Background = active ? Res("SwAccSoftBrush", Colors.DarkGreen)
                                    : new SolidColorBrush(Colors.Transparent),
                Opacity = off ? 0.45 : 1,
                Tag = m.Id,
            };
            // Fixed 28 px column for the code badge. The title wraps in the remaining width.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            row.Children.Add(new TextBlock
            {
                Text = m.Code, FontSize = 11,
                FontFamily = Font("SwFontBold"),
                Foreground = active ? Res("SwAccHiBrush", Colors.LightGreen) : Res("SwDimBrush", Colors.Gray),
                VerticalAlignment = VerticalAlignment.Center,
            });

            var text = new TextBlock
            {
                Text = T(m.TitleKey, m.TitlePl), FontSize = 12.5,
                FontFamily = Font("SwFontMedium"),
                Foreground = active ? Res("SwFgBrush", Colors.White) : Res("SwMutedBrush", Colors.Gray),
                TextDecorations = off ? Windows.UI.Text.TextDecorations.Strikethrough
                                      : Windows.UI.Text.TextDecorations.None,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(text, 1);
            row.Children.Add(text);

            // Selecting rebuilds the whole list, which replaces this row and its handlers.
            row.PointerPressed += (_, _) => Select(m.Id);
            // Hover recolours only rows that are not selected, so the selected background is never
            // overwritten.
            row.PointerEntered += (_, _) => { if (m.Id != _selected) row.Background = Res("SwRowBrush", Colors.DimGray); };
            row.PointerExited += (_, _) => { if (m.Id != _selected) row.Background = new SolidColorBrush(Colors.Transparent); };
            Core.UiCursor.SetKind(row, "Hand");

            MethodList.Children.Add(row);
        }
    }

    private void Select(string id)
    {
        // Must be set before BuildList, which reads it for the highlight.
        _selected = id;
        BuildList();
        // Throws on an id that is not in Methods. Open guards against that, and the other callers
        // pass known ids.
        var m = Methods.First(x => x.Id == id);
        MethodTitle.Text = m.Code + " · " + T(m.TitleKey, m.TitlePl);

        StepList.Children.Clear();
        // Steps are numbered from 1 in the order StepsFor returns them.
        int n = 1;
        foreach (var step in Steps(id))
            StepList.Children.Add(StepRow(n++, step));

        BoardNote.Text = Note(id);
        // Hidden when NoteFor returns "", for example any method other than a3a or a3b on the
        // specifically matched board.
        BoardNote.Visibility = string.IsNullOrWhiteSpace(BoardNote.Text) ? Visibility.Collapsed : Visibility.Visible;

        // Drawn last, after the text is updated.
        Draw(id);
    }

    private IEnumerable<string> Steps(string id) => StepsFor(id, _board);

    /// <summary>
    /// Static so PhoneMethods can use it. The parameter shares the field's name and hides it.
    /// Localised strings that contain {0} must keep that placeholder for string.Format.
    /// </summary>
    private static IEnumerable<string> StepsFor(string id, BoardHelp _board)
    {
        // Without a vendor path, the a5 step names the manufacturer's profile menu in general
        // terms.
        string profile = string.IsNullOrWhiteSpace(_board.ProfilePath)
            ? T("rg_a5_any", "menu profili producenta płyty")
            : _board.ProfilePath;
        return id switch
        {
            "a1" => new[]
            {
                T("rg_a1_s1", "Czarny ekran, ale wentylatory się kręcą: to zwykle trening pamięci. Na AM5 pierwszy start po zmianie trwa zwykle kilka minut, do 15."),
                T("rg_a1_s2", "Nie wyłączaj komputera. Przerwanie zaczyna trening od nowa."),
                _board.Leds == "Q-LED"
                    ? T("rg_a1_s3q", "Na płycie świeci dioda DRAM (Q-LED). Gdy zgaśnie i pojawi się obraz, trening się udał.")
                    : T("rg_a1_s3", "Jeśli płyta ma diody albo wyświetlacz kodów, świeci DRAM (na ASUS-ie często kod 15)."),
            },
            "a2" => new[]
            {
                T("rg_a2_s1", "Po 15 minutach bez obrazu przytrzymaj przycisk zasilania, aż komputer się wyłączy."),
                T("rg_a2_s2", "Włącz ponownie. Wiele płyt po 2-3 nieudanych próbach samo wraca do bezpiecznych ustawień."),
                T("rg_a2_s3", "Komunikat „Overclocking failed”, „OC failed” albo „press F1”: wejdź do BIOS-u, ustawienia są bezpieczne."),
            },
            "a4" => new[]
            {
                T("rg_a4_s1", "Gdy nie ma przycisku ani zworki albo nie pomogły: wyłącz komputer i odłącz kabel zasilania."),
                T("rg_a4_s2", "Wyjmij okrągłą baterię CR2032 z płyty i odczekaj kilka minut."),
                T("rg_a4_s3", "Włóż baterię, podłącz zasilanie i włącz."),
            },
            "a5" => new[]
            {
                T("rg_a5_s1", "Po resecie wejdź do BIOS-u (Del albo F2, albo przycisk „Restart do UEFI” w aplikacji)."),
                string.Format(System.Globalization.CultureInfo.CurrentCulture, T("rg_a5_s2", "Wczytaj profil zapisany przed zmianą: {0}. Albo ustaw tylko EXPO."), profile),
                T("rg_a5_s3", "Zapisz (F10). Po starcie Windows LanneRen pokaże, na którym kroku byliśmy."),
            },
            "a6" => new[]
            {
                T("rg_a6_s1", "Gdy nie da się wejść do BIOS-u: pobierz plik BIOS-u dla swojej płyty ze strony producenta."),
                string.IsNullOrWhiteSpace(_board.FlashBackFile)
                    ? T("rg_a6_s2", "Wgraj go na pendrive FAT32 pod nazwą z instrukcji płyty.")
                    : string.Format(System.Globalization.CultureInfo.CurrentCulture, T("rg_a6_s2b", "Wgraj go na pendrive FAT32 jako {0}."), _board.FlashBackFile),
                T("rg_a6_s3", "Włóż pendrive do portu FlashBack z tyłu i przytrzymaj przycisk FlashBack."),
                T("rg_a6_s4", "Dioda miga = trwa wgrywanie (nie wyłączaj). Świeci stale = błąd, sprawdź plik."),
            },
            "a3a" => new[]
            {
                T("rg_a3a_s1", "Wyłącz komputer i odłącz kabel zasilania."),
                T("rg_a3a_s2", "Na panelu tylnym (przy portach USB) znajdź przycisk CLR CMOS i przytrzymaj go kilka sekund."),
                T("rg_a3a_s3", "Podłącz zasilanie i włącz. Pierwszy start trwa zwykle kilka minut, do 15."),
            },
            "a3b" => new[]
            {
                T("rg_a3b_s1", "Wyłącz komputer i odłącz kabel zasilania."),
                T("rg_a3b_s2", "Znajdź zworkę CLRTC (dwa piny, zwykle przy baterii albo na dolnej krawędzi płyty)."),
                T("rg_a3b_s3", "Zewrzyj piny 1-2 metalowym śrubokrętem na 5-10 sekund."),
                T("rg_a3b_s4", "Podłącz zasilanie i włącz. Pierwszy start trwa zwykle kilka minut, do 15."),
            },
            _ => new[]
            {
                T("rg_a7_s1", "Nic nie pomaga: zostaw jeden moduł w slocie A2 (drugi od procesora) i spróbuj ponownie."),
                T("rg_a7_s2", "Jeśli startuje, sprawdź po kolei drugi moduł w tym samym slocie."),
                T("rg_a7_s3", "Dalej nic: napisz do wsparcia LanneRen, dołączymy raport sesji konfiguratora."),
            },
        };
    }

    private string Note(string id) => NoteFor(id, _board);

    /// <summary>
    /// The checks run in order. Case a3a on a board with no rear button redirects to the jumper and
    /// cites Source. Case a3b on a board with a confirmed jumper cites Source. Otherwise the
    /// generic disclaimer appears only when Source is empty. For example, a generic ASUS board on
    /// a3a has a null flag and gets the disclaimer, while the specific board on a1 gets "".
    /// </summary>
    private static string NoteFor(string id, BoardHelp _board)
    {
        if (id == "a3a" && _board.RearClearCmos == false)
            return string.Format(System.Globalization.CultureInfo.CurrentCulture,
                T("rg_note_nobtn", "Twoja płyta nie ma przycisku Clear CMOS na panelu tylnym (wg: {0}). Użyj zworki CLRTC (A3)."), _board.Source);
        if (id == "a3b" && _board.Clrtc == true)
            return string.Format(System.Globalization.CultureInfo.CurrentCulture,
                T("rg_note_clrtc", "Twoja płyta ma zworkę CLRTC (wg: {0}). Położenie sprawdź na schemacie w instrukcji płyty."), _board.Source);
        if (string.IsNullOrWhiteSpace(_board.Source))
            return T("rg_note_generic", "Schemat jest poglądowy. Położenie elementów na Twojej płycie sprawdź w jej instrukcji.");
        return "";
    }

    /// <summary>
    /// One step row: an auto-width 20×20 number badge, and the text wrapping in the star column
    /// beside it.
    /// </summary>
    private FrameworkElement StepRow(int n, string text)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        grid.Children.Add(new Border
        {
            Width = 20, Height = 20, CornerRadius = new CornerRadius(6),
            Background = Res("SwRowBrush", Colors.DimGray),
            BorderBrush = Res("SwTileBorderBrush", Colors.DimGray), BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = n.ToString(System.Globalization.CultureInfo.InvariantCulture), FontSize = 10.5,
                FontFamily = Font("SwFontBold"),
                Foreground = Res("SwMutedBrush", Colors.Gray),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        });
        var t = new TextBlock
        {
            Text = text, FontSize = 12.5,
            Foreground = Res("SwFgBrush", Colors.White),
            TextWrapping = TextWrapping.Wrap, LineHeight = 18,
        };
        Grid.SetColumn(t, 1);
        grid.Children.Add(t);
        return grid;
    }

    // --- płyta ---

    private void Draw(string id)
    {
        // Stops the old storyboard before its targets are cleared from the canvas. The new one
        // loops until the next Draw or Stop.
        Stop();
        Board.Children.Clear();
        // The storyboard's cycle lasts as long as its longest child. Most keyframe tracks below
        // end at 6 s.
        var sb = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };

        // Zarysy
        Board.Children.Add(Box(40, 20, 400, 260, Windows.UI.Color.FromArgb(255, 20, 23, 26), Windows.UI.Color.FromArgb(255, 44, 48, 54), 10)); // płyta
        // Kept in a variable, but only added to the canvas after this.
        var io = Box(52, 36, 64, 128, Windows.UI.Color.FromArgb(255, 27, 31, 36), Windows.UI.Color.FromArgb(255, 44, 48, 54), 4);              // panel tylny
        Board.Children.Add(io);
        Label("I/O", 84, 150, Dim, 10);

        // Gniazdo procesora
        Board.Children.Add(Box(170, 55, 90, 90, Windows.UI.Color.FromArgb(255, 29, 34, 40), Line, 6));
        Label("AM5", 215, 100, Windows.UI.Color.FromArgb(255, 125, 131, 125), 12);

        // Sloty RAM, cztery
        var slots = new[] { ("A1", 300.0), ("A2", 316.0), ("B1", 332.0), ("B2", 348.0) };
        var slotRects = new Microsoft.UI.Xaml.Shapes.Rectangle[4];
        for (int i = 0; i < 4; i++)
        {
            slotRects[i] = Box(slots[i].Item2, 40, 9, 130, Windows.UI.Color.FromArgb(255, 35, 40, 48), Line, 2);
            Board.Children.Add(slotRects[i]);
            Label(slots[i].Item1, slots[i].Item2 + 4.5, 180, Dim, 8);
        }

        // Złącze PCIe x16
        Board.Children.Add(Box(70, 200, 300, 14, Windows.UI.Color.FromArgb(255, 29, 34, 40), Line, 3));
        Label("PCIe", 220, 228, Dim, 9);

        // Bateria RTC
        var battery = new Microsoft.UI.Xaml.Shapes.Ellipse
        {
            Width = 36, Height = 36,
            Fill = Brush(Windows.UI.Color.FromArgb(255, 29, 34, 40)), Stroke = Brush(Line), StrokeThickness = 1,
            RenderTransform = new TranslateTransform(),
        };
        Place(battery, 377, 225);
        Board.Children.Add(battery);
        Label("CR2032", 395, 271, Dim, 8);

        // Zworka CLRTC
        var straps = Box(286, 240, 28, 16, Windows.UI.Color.FromArgb(255, 14, 16, 18), Line, 3);
        Board.Children.Add(straps);
        // The two pins sit 10 px apart around x = 300, the centre of the 28 px strap box placed at
        // 286.
        var pin1 = Dot(295, 248, 3.5, Windows.UI.Color.FromArgb(255, 58, 63, 69));
        var pin2 = Dot(305, 248, 3.5, Windows.UI.Color.FromArgb(255, 58, 63, 69));
        Board.Children.Add(pin1);
        Board.Children.Add(pin2);
        Label("CLRTC", 300, 268, Dim, 9);

        // Diody POST
        var leds = new[] { "CPU", "DRAM", "VGA", "BOOT" };
        var led = new Microsoft.UI.Xaml.Shapes.Ellipse[4];
        for (int i = 0; i < 4; i++)
        {
            led[i] = Dot(392, 46 + i * 16, 4, Windows.UI.Color.FromArgb(255, 42, 47, 54));
            Board.Children.Add(led[i]);
            Label(leds[i], 418, 46 + i * 16, Dim, 8);
        }

        // Przycisk Clear CMOS i dioda FlashBack (panel tylny, na górze I/O)
        var rearBtn = Dot(84, 128, 7, Windows.UI.Color.FromArgb(255, 42, 47, 54));
        var flashPort = Box(58, 56, 22, 12, Windows.UI.Color.FromArgb(255, 42, 47, 54), Line, 2);
        var flashLed = Dot(92, 62, 3, Windows.UI.Color.FromArgb(255, 42, 47, 54));
        Board.Children.Add(rearBtn);
        Board.Children.Add(flashPort);
        Board.Children.Add(flashLed);

        // Wtyczka zasilania i kabel, z podpisem "230 V" jako jedno ciało, żeby cały się przesunął
        var plug = new Canvas { RenderTransform = new TranslateTransform() };
        plug.Children.Add(Box(0, 0, 46, 26, Windows.UI.Color.FromArgb(255, 42, 47, 54), Windows.UI.Color.FromArgb(255, 74, 80, 88), 5));
        plug.Children.Add(Box(46, 8, 30, 10, Windows.UI.Color.FromArgb(255, 74, 80, 88), Windows.UI.Color.FromArgb(255, 74, 80, 88), 2));
        var v = new TextBlock
        {
            Text = "230 V", FontSize = 9, FontFamily = Font("SwFontMedium"),
            Foreground = Brush(Windows.UI.Color.FromArgb(255, 154, 160, 155)), Width = 46,
            TextAlignment = TextAlignment.Center,
        };
        Place(v, 0, 6);
        plug.Children.Add(v);
        // Placement happens after the parts are added, so the outline, prong and "230 V" label
        // share one transform.
        Place(plug, 470, 64);
        Board.Children.Add(plug);

        // Przycisk zasilania
        var power = Dot(500, 170, 16, Windows.UI.Color.FromArgb(255, 29, 34, 40));
        power.Stroke = Brush(Line);
        Board.Children.Add(power);
        Label("⏻", 500, 170, Windows.UI.Color.FromArgb(255, 154, 160, 155), 14);

        // Metody wymagające odłączenia zasilania: wtyczka odsuwa się od gniazda
        if (id == "a3a" || id == "a3b" || id == "a4")
        {
            // X stays at 0 until 0.6 s, eases out 34 px by 1 s, holds until 5.2 s, returns by 5.7
            // s and rests until 6 s.
            Move(sb, (TranslateTransform)plug.RenderTransform, "X", (0, 0), (0.6, 0), (1, 34), (5.2, 34), (5.7, 0), (6, 0));
            Label(T("rg_anim_unplug", "odłącz"), 508, 104, Warn, 10, true);
        }

        // Animacja per metoda.
        switch (id)
        {
            case "a1":
            {
                // Index 1 is the DRAM LED.
                Blink(sb, led[1], Warn, 0.5);                      // DRAM pali się podczas treningu
                Glow(sb, slotRects[0], slotRects[1], slotRects[2], slotRects[3]); // moduły pulsują podczas treningu
                Ring(sb, 140, 250, T("rg_anim_wait", "do 15 min"));
                break;
            }
            case "a2":
            {
                Pulse(sb, power, 0.8);
                Halo(sb, 500, 170, 26);
                break;
            }
            case "a4":
            {
                // Bateria wypada z gniazda
                battery.Fill = Brush(Windows.UI.Color.FromArgb(255, 58, 64, 72));
                battery.Stroke = Brush(Acc);
                // Falls 60 px between 1.2 s and 2.0 s, stays out until 4.6 s, and is back by 5.4
                // s.
                Move(sb, (TranslateTransform)battery.RenderTransform, "Y", (0, 0), (1.2, 0), (2.0, 60), (4.6, 60), (5.4, 0), (6, 0));
                Ring(sb, 140, 250, T("rg_anim_minutes", "kilka min"));
                break;
            }
            case "a5":
            {
                // Monitor z BIOS-em
                var screen = new Canvas();
                // The 150×92 screen is placed at (160, 120), so labels at x = 235 sit on its
                // centre line.
                screen.Children.Add(Box(0, 0, 150, 92, Windows.UI.Color.FromArgb(255, 16, 20, 26), Acc, 6));
                Place(screen, 160, 120);
                Board.Children.Add(screen);
                Label("BIOS", 235, 138, Acc, 12, true);

                // Bez ścieżki producenta pokazujemy ogólny podpis
                string profile = string.IsNullOrWhiteSpace(_board.ProfilePath) ? T("rg_anim_profile", "Profil → Wczytaj") : _board.ProfilePath;
                var stepLabel = Label(profile, 235, 166, Windows.UI.Color.FromArgb(255, 230, 232, 230), 10);
                // The returned label is pulsed, which is why Label returns the TextBlock.
                Pulse(sb, stepLabel, 0.9);
                Label("F10", 235, 192, Warn, 11, true);
                break;
            }
            case "a6":
            {
                flashPort.Stroke = Brush(Acc);
                // Pendrive wsuwa się w port, dioda FlashBack miga podczas zapisu
                var stick = new Canvas { RenderTransform = new TranslateTransform() };
                stick.Children.Add(Box(0, 0, 30, 18, Windows.UI.Color.FromArgb(255, 74, 80, 88), Windows.UI.Color.FromArgb(255, 106, 112, 120), 3));
                stick.Children.Add(Box(30, 4, 10, 10, Windows.UI.Color.FromArgb(255, 201, 206, 212), Windows.UI.Color.FromArgb(255, 201, 206, 212), 1));
                // Starts at x = 4. The translation goes from −10 to 14 between 1 s and 1.8 s and
                // then stays in the port.
                Place(stick, 4, 53);
                Board.Children.Add(stick);
                Move(sb, (TranslateTransform)stick.RenderTransform, "X", (0, -10), (1, -10), (1.8, 14), (6, 14));
                Blink(sb, flashLed, Acc, 0.4);
                Label("FLASHBACK", 84, 18, Acc, 9, true);
                break;
            }
            case "a3a":
            {
                rearBtn.Fill = Brush(Acc);
                // Same centre as rearBtn, with radius 16 against the button's 7, so it rings the
                // button.
                Halo(sb, 84, 128, 16);
                Label("CLR CMOS", 84, 178, Acc, 9, true);
                break;
            }
            case "a3b":
            {
                // Śrubokręt zwiera piny
                pin1.Fill = Brush(Acc);
                pin2.Fill = Brush(Acc);
                straps.Stroke = Brush(Acc);
                // Centred at (300, 248), midway between the two pins.
                Halo(sb, 300, 248, 24);
                var tool = new Canvas { RenderTransform = new TranslateTransform() };
                // The shaft runs from y 40 to 118 inside the tool. At (290, 120) its tip reaches y
                // ≈ 238, just above the strap box at y 240.
                tool.Children.Add(Box(6, 40, 8, 78, Windows.UI.Color.FromArgb(255, 201, 206, 212), Windows.UI.Color.FromArgb(255, 201, 206, 212), 2));
                tool.Children.Add(Box(0, 0, 20, 44, Warn, Warn, 6));
                Place(tool, 290, 120);
                Board.Children.Add(tool);
                var tt = (TranslateTransform)tool.RenderTransform;
                // X and Y move together from (150, −120), above and to the right, to (0, 0) by 2
                // s. They hold until 5 s and go back by 5.7 s.
                Move(sb, tt, "X", (0, 150), (1.2, 150), (2.0, 0), (5.0, 0), (5.7, 150), (6, 150));
                Move(sb, tt, "Y", (0, -120), (1.2, -120), (2.0, 0), (5.0, 0), (5.7, -120), (6, -120));
                Ring(sb, 140, 250, "5-10 s");
                break;
            }
            default:
            {
                // Reszta: jeden moduł wsuwa się w slot A2, pozostałe przygaszone
                foreach (var s in slotRects) if (s != slotRects[1]) s.Opacity = 0.35;
                slotRects[1].Stroke = Brush(Acc);
                var mod = Box(0, 0, 9, 120, Acc, Acc, 2);
                mod.RenderTransform = new TranslateTransform();
                // x = 316 is slot A2's left edge. The module drops 140 px into it between 1 s and
                // 2 s.
                Place(mod, 316, 45);
                Board.Children.Add(mod);
                Move(sb, (TranslateTransform)mod.RenderTransform, "Y",
                     (0, -140), (1, -140), (2, 0), (5.2, 0), (6, 0));
                Label("A2", 320.5, 30, Acc, 10, true);
                break;
            }
        }

        // _loop is assigned only for a storyboard that has started, so Stop always acts on a
        // running one.
        if (sb.Children.Count > 0)
        {
            _loop = sb;
            sb.Begin();
        }
    }

    // --- narzędzia rysunku ---

    private static SolidColorBrush Brush(Windows.UI.Color c) => new(c);

    // Kolory z zasobów aplikacji, a gdy klucza brak, kolor zapasowy.
    private static Brush Res(string key, Windows.UI.Color fallback)
    {
        // The shared brush is used only when the key exists and holds a Brush. Anything else gets
        // a new solid brush in the fallback colour.
        if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue(key, out object? v) && v is Brush b)
            return b;
        return new SolidColorBrush(fallback);
    }

    /// <summary>
    /// Unlike Res, there is no fallback, and the resource must be a FontFamily for the cast to
    /// succeed.
    /// </summary>
    private static FontFamily Font(string key) => (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources[key];
    private static void Place(UIElement e, double x, double y)
    {
        // All diagram coordinates are Board canvas units. Every element is positioned by its
        // top-left corner.
        Canvas.SetLeft(e, x);
        Canvas.SetTop(e, y);
    }

    /// <summary>
    /// Positioned by its top-left corner (x, y), with outline thickness 1.2 and corner radius r.
    /// </summary>
    private static Microsoft.UI.Xaml.Shapes.Rectangle Box(double x, double y, double w, double h,
        Windows.UI.Color fill, Windows.UI.Color stroke, double r)
    {
        var rect = new Microsoft.UI.Xaml.Shapes.Rectangle
        {
            Width = w, Height = h,
            Fill = Brush(fill), Stroke = Brush(stroke), StrokeThickness = 1.2,
            RadiusX = r, RadiusY = r,
        };
        Place(rect, x, y);
        return rect;
    }

    /// <summary>
    /// Positioned by its centre. For example, Dot(84, 128, 7) spans 77 to 91 horizontally.
    /// </summary>
    private static Microsoft.UI.Xaml.Shapes.Ellipse Dot(double cx, double cy, double r, Windows.UI.Color fill)
    {
        var e = new Microsoft.UI.Xaml.Shapes.Ellipse { Width = r * 2, Height = r * 2, Fill = Brush(fill) };
        Place(e, cx - r, cy - r);
        return e;
    }

    /// <summary>
    /// Centres the text on (cx, cy): a fixed 140 px centred box starting at cx − 70, with top
    /// offset size × 0.7. For example, "AM5" at (215, 100) with size 12 lands at left 145 and top
    /// 91.6. Labels are added to Board immediately, so they draw above earlier shapes.
    /// </summary>
    private TextBlock Label(string text, double cx, double cy, Windows.UI.Color color, double size, bool bold = false)
    {
        var t = new TextBlock
        {
            Text = text, FontSize = size,
            FontFamily = Font(bold ? "SwFontBold" : "SwFontMedium"),
            Foreground = Brush(color),
            Width = 140, TextAlignment = TextAlignment.Center,
        };
        Place(t, cx - 70, cy - size * 0.7);
        Board.Children.Add(t);
        return t;
    }

    /// <summary>
    /// Animates X or Y of a translation through (seconds, value) pairs, each eased in and out
    /// quadratically. Several tracks can target one transform if their properties differ.
    /// </summary>
    private static void Move(Storyboard sb, TranslateTransform target, string prop,
        params (double t, double v)[] keys)
    {
        var a = new DoubleAnimationUsingKeyFrames();
        foreach (var (t, v) in keys)
            a.KeyFrames.Add(new EasingDoubleKeyFrame
            {
                KeyTime = TimeSpan.FromSeconds(t), Value = v,
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut },
            });
        Storyboard.SetTarget(a, target);
        Storyboard.SetTargetProperty(a, prop);
        sb.Children.Add(a);
    }

    /// <summary>
    /// Alternates opacity between 1.0 at even multiples of seconds and 0.35 at odd ones, linear in
    /// between, up to 6 s. The 6.001 bound keeps a final keyframe at 6 s despite float drift from
    /// repeated addition, and Math.Round recovers the index for the same reason. For example, 0.5 s
    /// gives 13 keyframes, 0.8 s stops at 5.6 s, and 0.9 s stops at 5.4 s.
    /// </summary>
    private static void Pulse(Storyboard sb, UIElement target, double seconds)
    {
        var a = new DoubleAnimationUsingKeyFrames();
        for (double t = 0; t <= 6.001; t += seconds)
            a.KeyFrames.Add(new LinearDoubleKeyFrame
            {
                KeyTime = TimeSpan.FromSeconds(t),
                Value = ((int)Math.Round(t / seconds)) % 2 == 0 ? 1.0 : 0.35,
            });
        Storyboard.SetTarget(a, target);
        Storyboard.SetTargetProperty(a, "Opacity");
        sb.Children.Add(a);
    }

    /// <summary>
    /// Colours the shape before pulsing it, so it blinks in that colour instead of its idle fill.
    /// </summary>
    private static void Blink(Storyboard sb, Microsoft.UI.Xaml.Shapes.Shape led, Windows.UI.Color color, double seconds)
    {
        led.Fill = Brush(color);
        Pulse(sb, led, seconds);
    }

    /// <summary>
    /// Gives each shape a Warn outline and its own 1 s pulse.
    /// </summary>
    private static void Glow(Storyboard sb, params Microsoft.UI.Xaml.Shapes.Shape[] shapes)
    {
        foreach (var s in shapes)
        {
            s.Stroke = Brush(Warn);
            Pulse(sb, s, 1.0);
        }
    }

    /// <summary>
    /// An unfilled Acc circle of radius r centred on (cx, cy), pulsing every 0.6 s.
    /// </summary>
    private void Halo(Storyboard sb, double cx, double cy, double r)
    {
        var halo = new Microsoft.UI.Xaml.Shapes.Ellipse
        {
            Width = r * 2, Height = r * 2,
            Stroke = Brush(Acc), StrokeThickness = 2,
        };
        Place(halo, cx - r, cy - r);
        Board.Children.Add(halo);
        Pulse(sb, halo, 0.6);
    }

    /// <summary>
    /// A grey ring with an Acc arc that fills around it, and the text centred inside.
    /// </summary>
    private void Ring(Storyboard sb, double cx, double cy, string text)
    {
        const double size = 68;
        const double r = size / 2;                 // 34, zgodnie z Width/Height niżej
        double left = cx - r, top = cy - r;        // lewy górny róg

        // Szary okrąg postępu
        Board.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse
        {
            Width = size, Height = size, Stroke = Brush(Line), StrokeThickness = 6,
            Margin = new Thickness(0),
        });
        // The ring is not held in a variable, so the last added child is positioned instead. This
        // is equivalent to Place.
        Canvas.SetLeft(Board.Children[Board.Children.Count - 1], left);
        Canvas.SetTop(Board.Children[Board.Children.Count - 1], top);

        // Zielony łuk postępu
        var arc = new Microsoft.UI.Xaml.Shapes.Ellipse
        {
            Width = size, Height = size, Stroke = Brush(Acc), StrokeThickness = 6,
            StrokeDashArray = new DoubleCollection { 36, 36 },
            StrokeDashOffset = 36,
        };
        arc.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
        arc.RenderTransform = new RotateTransform { Angle = -90 };  // start u góry
        Place(arc, left, top);
        Board.Children.Add(arc);

        // The offset moves from 36 (hidden) to 0 (full ring) between 2 s and 5 s, and holds until
        // 6 s.
        var fill = new DoubleAnimationUsingKeyFrames();
        fill.KeyFrames.Add(new LinearDoubleKeyFrame { KeyTime = TimeSpan.FromSeconds(0), Value = 36 });
        fill.KeyFrames.Add(new LinearDoubleKeyFrame { KeyTime = TimeSpan.FromSeconds(2), Value = 36 });
        fill.KeyFrames.Add(new LinearDoubleKeyFrame { KeyTime = TimeSpan.FromSeconds(5), Value = 0 });
        fill.KeyFrames.Add(new LinearDoubleKeyFrame { KeyTime = TimeSpan.FromSeconds(6), Value = 0 });
        // Needed because StrokeDashOffset animations are dependent animations, which WinUI skips
        // unless this is set.
        fill.EnableDependentAnimation = true;
        Storyboard.SetTarget(fill, arc);
        Storyboard.SetTargetProperty(fill, "StrokeDashOffset");
        sb.Children.Add(fill);

        // Nudged 2 px up, on top of the ring because it is added last.
        Label(text, cx, cy - 2, Windows.UI.Color.FromArgb(255, 230, 232, 230), 13, true);
    }
}
