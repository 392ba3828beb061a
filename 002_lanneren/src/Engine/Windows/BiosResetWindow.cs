using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Core.Compat;

namespace lanneren.Engine.Windows;

/// <summary>
/// How to reset the BIOS when a tuned setting does not boot: wait out memory training, then clear
/// the CMOS (button, jumper or battery) and load the saved profile. The vendor's usual way comes
/// first when the board name shows who made it.
/// </summary>
public sealed class BiosResetWindow : AppWindowBase
{
    private static BiosResetWindow? _open;

    private BiosResetWindow(string board)
    {
        Title = T("bt_reset_title", "Reset BIOS-u");
        UsePopupDialogChrome(false);
        SetSize(560, 560);
        SetMinSize(420, 420);
        CenterOnScreen();
        if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter p) p.IsMaximizable = false;
        Content = Build(board);
        Closed += (_, _) => { if (ReferenceEquals(_open, this)) _open = null; };
    }

    private static string T(string key, string fallback) => LangExtension.Get(key, fallback);

    /// <summary>Shows the guide for this board (one window at a time); owner is not used for placement.</summary>
    internal static void ShowFor(string board, Window? owner = null)
    {
        try
        {
            _open?.Close();
            _open = new BiosResetWindow(board ?? "");
            _open.ActivatePainted();
        }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine("[BiosResetWindow] " + ex.Message); }
    }

    /// <summary>The vendor's usual clear-CMOS control, from the board name.</summary>
    private static string VendorWay(string board)
    {
        string b = board.ToUpperInvariant();
        if (b.Contains("ROG") || b.Contains("ASUS") || b.Contains("TUF") || b.Contains("PRIME") || b.Contains("PROART"))
            return T("bt_reset_asus", "ASUS: wiele płyt ma przycisk Clear CMOS na tylnym panelu albo zworkę CLRTC przy baterii.");
        if (b.Contains("MSI") || b.Contains("MAG ") || b.Contains("MPG ") || b.Contains("MEG "))
            return T("bt_reset_msi", "MSI: przycisk Clear CMOS na tylnym panelu (wyższe modele) albo zworka JBAT1.");
        if (b.Contains("GIGABYTE") || b.Contains("AORUS"))
            return T("bt_reset_gb", "Gigabyte: zworka CLR_CMOS albo przycisk na tylnym panelu (modele AORUS).");
        if (b.Contains("ASROCK"))
            return T("bt_reset_asrock", "ASRock: zworka CLRMOS1 (zwykle przy baterii) albo przycisk Clear CMOS na tylnym panelu.");
        return T("bt_reset_generic", "Szukaj w instrukcji płyty: przycisk Clear CMOS na tylnym panelu albo zworka oznaczona CLR_CMOS / CLRTC / JBAT.");
    }

    private FrameworkElement Build(string board)
    {
        Brush Res(string key) => (Brush)Application.Current.Resources[key];
        var stack = new StackPanel { Spacing = 12, Padding = new Thickness(24, 20, 24, 20) };
        stack.Children.Add(new TextBlock { Text = Title, FontSize = 20, FontFamily = (FontFamily)Application.Current.Resources["SwFontBold"], Foreground = Res("SwFgBrush") });
        if (board.Length > 0)
            stack.Children.Add(new TextBlock { Text = board, FontSize = 12.5, Foreground = Res("SwDimBrush") });
        string[] steps =
        {
            T("bt_reset_wait", "Najpierw odczekaj: po zmianie pamięci pierwszy start trwa zwykle kilka minut, do 15 (trening pamięci). Czarny ekran nie oznacza jeszcze błędu."),
            T("bt_reset_off", "Jeśli komputer dalej nie startuje: wyłącz go i odłącz zasilanie (wyłącznik z tyłu zasilacza)."),
            VendorWay(board),
            T("bt_reset_battery", "Bez przycisku i zworki: wyjmij baterię płyty (CR2032) na 5 minut i włóż ją z powrotem."),
            T("bt_reset_after", "Po starcie wejdź do BIOS-u, wczytaj zapisany profil albo ustawienia domyślne i wróć do konfiguratora."),
        };
        for (int i = 0; i < steps.Length; i++)
        {
            var row = new Grid { ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(new TextBlock { Text = (i + 1).ToString(System.Globalization.CultureInfo.CurrentCulture) + ".", FontSize = 14, Foreground = Res("SwAccBrush") });
            var text = new TextBlock { Text = steps[i], FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = Res("SwFgBrush") };
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            stack.Children.Add(row);
        }
        var close = new Button { Content = T("bt_close", "Zamknij"), HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 96 };
        close.Click += (_, _) => Close();
        stack.Children.Add(close);
        return new ScrollViewer { Content = stack };
    }
}
