/*
 * Shows a resizable, non-maximizable window that lists RAM detail sections built by
 * RamDetailsBuilder from optional timings, frequency and usage strings. The constructor sets up
 * chrome and size, builds the dump, keeps its copy text for the Copy button and renders each
 * section as a card through Paint. Brush, font and corner-radius lookups fall back to fixed values
 * when a resource lookup fails, and LangOr does the same for localized strings. Show wraps
 * construction and activation so that any failure is swallowed instead of reaching the caller.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using lanneren.Core;
using lanneren.Core.Compat;

namespace lanneren.Engine.Windows
{
    public sealed partial class RamDetailsWindow : AppWindowBase
    {
        /// <summary>
        /// Text that Copy_Click puts on the clipboard; it stays empty if building fails, which
        /// makes the Copy button do nothing.
        /// </summary>
        private string _copyText = "";

        public RamDetailsWindow(string? timings = null, string? mhz = null, string? usage = null)
        {
            InitializeComponent();
            UsePopupDialogChrome(false);

            SetTitleBar(TitleBar);
            SetSize(560, 680);
            SetMinSize(420, 420);
            CenterOnScreen();

            if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter op)
            {
                op.IsResizable = true;
                op.IsMaximizable = false;
            }

            // If building or painting throws, the note becomes a localized "not found" message,
            // and _copyText keeps whatever was assigned before the exception.
            try
            {
                RamDetailsDump dump = RamDetailsBuilder.Build(timings, mhz, usage);
                _copyText = dump.CopyText ?? "";
                NoteText.Text = dump.Note ?? "";
                Paint(dump.Sections);
            }
            catch (Exception) { NoteText.Text = LangOr("ram_id_not_found", "Not found"); }
        }

        public static void Show(string? timings = null, string? mhz = null, string? usage = null)
        {
            try { new RamDetailsWindow(timings, mhz, usage).ActivatePainted(); } catch (Exception) { }
        }

        private void Paint(IReadOnlyList<RamDetailSection> sections)
        {
            // Clearing first means a repeated call replaces the cards instead of appending to
            // them.
            BodyHost.Children.Clear();
            if (sections == null) return;
            foreach (RamDetailSection section in sections)
            {
                // Null sections and sections without rows are skipped, so a title never appears
                // with nothing beneath it.
                if (section == null || section.Rows == null || section.Rows.Count == 0) continue;
                StackPanel box = new() { Spacing = 4 };
                box.Children.Add(new TextBlock
                {
                    Text = section.Title,
                    FontFamily = FontOf("SwFontSemiBold"),
                    Foreground = BrushOf("SwAccHiBrush"),
                    FontSize = 12,
                    Margin = new Thickness(0, 0, 0, 2)
                });
                foreach (RamDetailRow row in section.Rows)
                {
                    // Each row is a two-column grid: a fixed 130-pixel label column and a star
                    // column that takes the remaining width. Both texts wrap, so a long value
                    // makes the row taller instead of being cut off.
                    Grid line = new() { ColumnSpacing = 10 };
                    line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
                    line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    TextBlock label = new()
                    {
                        Text = row.Label,
                        Foreground = BrushOf("SwMutedBrush"),
                        FontSize = 12,
                        TextWrapping = TextWrapping.Wrap
                    };
                    TextBlock value = new()
                    {
                        Text = row.Value,
                        Foreground = BrushOf("SwFgBrush"),
                        FontSize = 12,
                        TextWrapping = TextWrapping.Wrap
                    };
                    // The label stays in the default column 0, so only the value needs its column
                    // set.
                    Grid.SetColumn(value, 1);
                    line.Children.Add(label);
                    line.Children.Add(value);
                    box.Children.Add(line);
                }
                Border card = new()
                {
                    Background = BrushOf("SwCardHiBrush"),
                    BorderBrush = BrushOf("SwLineBrush"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = RadiusOf(),
                    Padding = new Thickness(12, 10, 12, 10),
                    Child = box
                };
                BodyHost.Children.Add(card);
            }
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // Whitespace-only text counts as nothing to copy, so the click does nothing and the
            // button caption is left unchanged.
            if (string.IsNullOrWhiteSpace(_copyText)) return;
            try
            {
                DataPackage package = new() { RequestedOperation = DataPackageOperation.Copy };
                package.SetText(_copyText);
                Clipboard.SetContent(package);
                // Flush keeps the copied text available after the app exits; a failure here is
                // ignored so the caption still changes to "Copied".
                try { Clipboard.Flush(); } catch { }
                CopyButton.Content = LangOr("ram_more_copied", "Copied");
            }
            catch (Exception) { }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            try { SafeDismiss(); } catch (Exception) { }
        }

        private static Brush BrushOf(string key)
        {
            // Any exception from the lookup or from the cast to Brush is caught and returns a
            // fixed light-gray brush.
            try { return (Brush)Application.Current.Resources[key]; } catch { return new SolidColorBrush(global::Windows.UI.Color.FromArgb(0xFF, 0xC8, 0xC8, 0xC8)); }
        }

        private static CornerRadius RadiusOf()
        {
            try
            {
                object? s = Application.Current.Resources["SwRadiusS"];
                // Unlike the cast-based lookups, a value of the wrong type does not throw here; it
                // falls through to the 6-pixel default.
                if (s is CornerRadius c) return c;
            }
            catch { }
            return new CornerRadius(6);
        }

        private static FontFamily FontOf(string key)
        {
            try { return (FontFamily)Application.Current.Resources[key]; } catch { return new FontFamily("Segoe UI"); }
        }

        private static string LangOr(string key, string fallback)
        {
            try
            {
                string v = LangExtension.Get(key);
                // A blank result, or one equal to the key itself, is treated as untranslated. For
                // example, if Get returns "ram_more_copied" for that key, LangOr returns "Copied".
                return string.IsNullOrWhiteSpace(v) || v == key ? fallback : v;
            }
            catch { return fallback; }
        }
    }
}
