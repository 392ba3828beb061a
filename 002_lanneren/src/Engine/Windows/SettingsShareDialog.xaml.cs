/*
 * Shows a dialog of settings sections as checkbox rows and uses it both to export the chosen
 * sections to a JSON file and to import them from JSON. The constructor builds export-mode rows
 * for every section. PrepareImport switches the dialog to import mode, relabels it and rebuilds
 * the rows from the sections found in the JSON, locking PRO sections when no PRO catalog is
 * available. ApplyRows reads each row's checkbox and optional "add as new" radio button, calls
 * SettingsShareExport, and stores the outcome in Exported, Imported and ImportResult for the
 * caller to read after the window closes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Engine.ApiCrypto;
using lanneren.Engine.Management;
using lanneren.Properties.Langs;
using WinRT.Interop;

namespace lanneren.Engine.Windows
{
    public sealed partial class SettingsShareDialog : lanneren.Core.Compat.AppWindowBase
    {
        /// <summary>
        /// Set only by PrepareImport; it picks the import or export branch in ApplyRows and the
        /// title of the "pick one" message.
        /// </summary>
        private bool _importMode;
        /// <summary>
        /// Kept from PrepareImport until the user applies, because the import itself runs only in
        /// ApplyRows.
        /// </summary>
        private string _importJson;

        /// <summary>
        /// True only after the file has been written and just before the window closes.
        /// </summary>
        public bool Exported { get; private set; }
        /// <summary>
        /// True only when Import returned a non-null result with Ok set.
        /// </summary>
        public bool Imported { get; private set; }
        public SettingsShareExport.ImportResult ImportResult { get; private set; }

        /// <summary>
        /// Looks up a localized string and uses the given Polish text when the key is missing.
        /// </summary>
        private static string L(string key, string fallback) => LangExtension.Get(key, fallback);

        /// <summary>
        /// Holds one entry per row added to SectionsPanel, in the same order; BuildRows rebuilds
        /// both together.
        /// </summary>
        private readonly List<Row> _rows = new List<Row>();

        public SettingsShareDialog()
        {
            this.InitializeComponent();
            UsePopupDialogChrome(true);
            SetTitleBar(TitleBar);
            SetSize(560, 760);
            CenterOnScreen();
            if (this.AppWindow.Presenter is OverlappedPresenter presenter) presenter.IsMaximizable = false;

            BtnAll.Content = L("settings_share_all", "Zaznacz wszystko");
            BtnNone.Content = L("settings_share_none", "Odznacz wszystko");
            // A null importJson means no row is locked and no mode switch is added, so export can
            // offer every section.
            BuildRows(SettingsShareExport.AllSections, null);
        }

        /// <summary>
        /// Call this after construction and before the user applies. systemTweaksOff unchecks the
        /// "system" rows but leaves them enabled, so the user can still tick them.
        /// </summary>
        public void PrepareImport(string json, bool systemTweaksOff = false)
        {
            _importMode = true;
            _importJson = json;

            TxtKicker.Text = lang.settings_share_import_kicker;
            TxtTitle.Text = lang.settings_share_import_title;
            TxtBody.Text = lang.settings_share_import_body;
            TxtPrivacy.Text = lang.settings_share_import_privacy;
            BtnPrimary.Content = lang.settings_share_import_apply;
            // If the section list cannot be read, the dialog shows no rows, and applying then only
            // shows the "pick one" message.
            if (!SettingsShareExport.TryGetPresentSections(json, out var present, out _)) present = new List<string>();
            BuildRows(present, json);
            // This must run after BuildRows, because BuildRows ticks every unlocked row by
            // default.
            if (systemTweaksOff)
                foreach (var row in _rows.Where(r => r.Section == "system")) row.Box.IsChecked = false;
        }

        private void BuildRows(IEnumerable<string> sections, string importJson)
        {
            // Clearing both the panel and the list lets PrepareImport replace the export rows
            // without leaving duplicates behind.
            SectionsPanel.Children.Clear();
            _rows.Clear();
            // Evaluates to false when the current Application is not an App, so PRO sections are
            // then locked on import.
            bool hasPro = Microsoft.UI.Xaml.Application.Current is App app && LicenseAccessGate.HasProCatalog(app);

            foreach (var section in sections)
            {
                // Przy imporcie bez PRO sekcje PRO zostają zablokowane.
                bool locked = importJson != null && !hasPro
                    && SettingsShareExport.ProSections.Contains(section);
                var row = new Row { Section = section, Locked = locked };
                SectionsPanel.Children.Add(BuildRow(row, importJson != null));
                _rows.Add(row);
            }
        }

        /// <summary>
        /// Builds a two-column grid with the checkbox in the auto-width column and the texts in the
        /// star column. A locked row starts unchecked and disabled.
        /// </summary>
        private UIElement BuildRow(Row row, bool import)
        {
            var grid = new Grid { ColumnSpacing = 10 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.Box = new CheckBox
            {
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SwChk"],
                IsChecked = !row.Locked,
                IsEnabled = !row.Locked,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 1, 0, 0),
            };
            grid.Children.Add(row.Box);

            var text = new StackPanel { Spacing = 2 };
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);

            var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var title = new TextBlock { Text = Title(row.Section), Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SwBodyText"], FontFamily = (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["SwFontSemiBold"], VerticalAlignment = VerticalAlignment.Center };
            head.Children.Add(title);
            // The "system" section gets no badge even if it is listed in ProSections.
            if (SettingsShareExport.ProSections.Contains(row.Section) && row.Section != "system")
            {
                var pro = new TextBlock { Text = "PRO", Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SwBadgeProText"] };
                head.Children.Add(new Border { Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SwBadgePro"], Child = pro });
            }
            text.Children.Add(head);
            // A locked row shows the lock notice in place of the section description.
            var desc = new TextBlock { Text = row.Locked
                    ? L("settings_share_locked", "Wymaga PRO albo triala. Ta sekcja nie zostanie wczytana.")
                    : Desc(row.Section),
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SwDimText"], TextWrapping = TextWrapping.Wrap };
            text.Children.Add(desc);

            // The overwrite/add switch appears only in import mode, and only for unlocked sections
            // that can be merged.
            if (import && !row.Locked && SettingsShareExport.MergeableSections.Contains(row.Section))
                text.Children.Add(BuildMode(row));

            // Klik w opis przełącza sekcję, ale klik w przełącznik trybu już nie.
            text.Tapped += (a, e) =>
            {
                // Walks up from the tapped element, so a tap anywhere inside a mode radio button
                // leaves the checkbox alone.
                if (e.OriginalSource is FrameworkElement fe && FindParent<RadioButton>(fe) != null) return;
                // Locked rows are disabled, so taps do nothing for them. A null IsChecked counts
                // as unchecked, so a tap then ticks the box.
                if (row.Box.IsEnabled) row.Box.IsChecked = !(row.Box.IsChecked == true);
            };
            return grid;
        }

        private UIElement BuildMode(Row row)
        {
            // A group name per section keeps each row's radio pair separate from the others.
            string group = "mode_" + row.Section;

            var overwrite = new RadioButton { Content = L("settings_share_mode_overwrite", "Nadpisz"), GroupName = group, Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SwSeg"] };
            // Add-as-new is the default. ApplyRows reads only this button, so overwrite is implied
            // whenever this one is not checked.
            var addNew = new RadioButton { Content = L("settings_share_mode_add", "Dodaj jako nowe"), GroupName = group, IsChecked = true, Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SwSeg"] };
            row.AddNew = addNew;

            var hint = new TextBlock { Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SwMutedText"], FontSize = 12, TextWrapping = TextWrapping.Wrap };
            // Builds the lookup key from the section and the mode; for example, "zones" with
            // add-as-new selected gives "zones+".
            void Refresh() => hint.Text = ModeHint(row.Section, addNew.IsChecked == true);
            overwrite.Checked += (a, b) => Refresh();
            addNew.Checked += (a, b) => Refresh();
            // IsChecked was set in the initializer before the handlers were attached, so no
            // Checked event fired; this call fills in the first hint.
            Refresh();

            var track = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
            track.Children.Add(addNew);
            track.Children.Add(overwrite);
            var strip = new StackPanel { Spacing = 6, Margin = new Thickness(0, 8, 0, 0) };
            strip.Children.Add(new Border { Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SwSegBar"], HorizontalAlignment = HorizontalAlignment.Left, Child = track });
            strip.Children.Add(hint);

            // Unticking the row only dims the mode strip to 0.45 opacity; the radio buttons stay
            // clickable.
            row.Box.Checked += (a, b) => strip.Opacity = 1.0;
            row.Box.Unchecked += (a, b) => strip.Opacity = 0.45;
            return strip;
        }

        /// <summary>
        /// Returns the node itself when it is already a T; returns null at the root of the visual
        /// tree.
        /// </summary>
        private static T FindParent<T>(DependencyObject node) where T : DependencyObject
        {
            while (node != null) { if (node is T t) return t; node = VisualTreeHelper.GetParent(node); }
            return null;
        }

        /// <summary>
        /// An unknown section key is shown as its raw name.
        /// </summary>
        private static string Title(string section) => section switch
        {
            "app" => L("settings_share_t_app", "Aplikacja"),
            "system" => L("settings_share_t_system", "Optimize System"),
            "pro" => L("settings_share_t_pro", "Optimize PRO"),
            "look" => L("settings_share_t_look", "Wygląd"),
            "overlay" => L("settings_share_t_overlay", "Nakładka i FPS"),
            "tray" => L("settings_share_t_tray", "Zasobnik"),
            "crosshair" => L("settings_share_t_xh", "Celowniki"),
            "basic" => L("settings_share_t_basic", "Optimize Basic"),
            "zones" => L("settings_share_t_zones", "Strefy okien"),
            _ => section,
        };

        /// <summary>
        /// An unknown section gets an empty description.
        /// </summary>
        private static string Desc(string section) => section switch
        {
            "app" => L("settings_share_d_app", "Język, autostart Windows, start w zasobniku, aplikacja mobilna i monitor sprzętu."),
            "system" => L("settings_share_d_system", "Prywatność, telemetria, Game Mode, Recall i plan zasilania."),
            "pro" => L("settings_share_d_pro", "Przełączniki PRO, listy procesów i profile PRO."),
            "look" => L("settings_share_d_look", "Motyw, własne kolory, szkło okna i zwinięte menu. Motywy premium tylko z PRO."),
            "overlay" => L("settings_share_d_overlay", "Moduły nakładki, wygląd HUD, pozycje, skróty i pomiar FPS. Bez wyboru monitora."),
            "tray" => L("settings_share_d_tray", "Menu zasobnika i piny kokpitu."),
            "crosshair" => L("settings_share_d_xh", "Aktywny celownik i zapisane celowniki, także z obrazkiem PNG."),
            "basic" => L("settings_share_d_basic", "Autostart i przełączniki Basic."),
            "zones" => L("settings_share_d_zones", "Układy stref z cyframi, odstęp i skróty. Bez włącznika i bez przypisania układów do monitorów."),
            _ => "",
        };

        /// <summary>
        /// Only pro, crosshair and zones have hints; any other combination gives an empty string.
        /// </summary>
        private static string ModeHint(string section, bool addNew) => (section + (addNew ? "+" : "-")) switch
        {
            "pro+" => L("settings_share_mode_pro_add", "Twoje przełączniki PRO zostają. Profile z pliku dochodzą jako nowe, a procesy dopisują się do Twoich list."),
            "pro-" => L("settings_share_mode_pro_over", "Zastępuje Twoje przełączniki PRO, listy procesów i wszystkie profile PRO."),
            "crosshair+" => L("settings_share_mode_xh_add", "Twoje celowniki zostają. Celowniki z pliku dochodzą do zapisanych (maks. 24)."),
            "crosshair-" => L("settings_share_mode_xh_over", "Zastępuje aktywny celownik i wszystkie zapisane celowniki."),
            "zones+" => L("settings_share_mode_zones_add", "Twoje układy i skróty zostają. Układy z pliku dochodzą jako nowe (bez dubli, zajęta cyfra zostaje u Ciebie)."),
            "zones-" => L("settings_share_mode_zones_over", "Zastępuje Twoje układy, cyfry, odstęp i skróty. Włącznik i układy monitorów zostają Twoje."),
            _ => "",
        };

        /// <summary>
        /// Skips locked rows so their disabled boxes stay unchecked.
        /// </summary>
        private void SelectAll_Click(object sender, RoutedEventArgs e) { foreach (var r in _rows.Where(r => !r.Locked)) r.Box.IsChecked = true; }

        /// <summary>
        /// Includes locked rows, which are already unchecked, so this has no effect on them.
        /// </summary>
        private void SelectNone_Click(object sender, RoutedEventArgs e) { foreach (var r in _rows) r.Box.IsChecked = false; }

        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

        private void Primary_Click(object sender, RoutedEventArgs e) => ApplyRows();

        private void ApplyRows()
        {
            // Locked rows are excluded even if their box is somehow checked.
            var chosen = _rows.Where(r => !r.Locked && r.Box.IsChecked == true).Select(r => r.Section).ToList();
            if (chosen.Count == 0)
            {
                // Nothing is exported or imported without at least one section; the dialog stays
                // open.
                new OptimizeMessageWindow(lang.settings_share_pick_one, _importMode ? lang.settings_share_import_title : lang.settings_share_title, null, 0, 0, null).Activate();
                return;
            }

            if (_importMode)
            {
                // This list is not filtered by the checked rows. Rows without a mode switch have a
                // null AddNew and are left out, and Import receives both lists.
                var addNew = _rows.Where(r => r.AddNew?.IsChecked == true).Select(r => r.Section).ToList();
                // A null import JSON is passed on as an empty string.
                ImportResult = SettingsShareExport.Import(_importJson ?? "", chosen, addNew);
                Imported = ImportResult != null && ImportResult.Ok;
                if (Imported)
                {
                    // The window closes only on success. On failure it stays open, so the user can
                    // change the selection and retry or cancel.
                    Close();
                    return;
                }
                new OptimizeMessageWindow(lang.settings_share_import_fail, lang.settings_share_import_title, null, 0, 0, null).Activate();
                return;
            }

            // Cancelling the save dialog gives a blank path; nothing is written and the dialog
            // stays open.
            var path = NativeFileDialog.SaveJson(WindowNative.GetWindowHandle(this), lang.settings_share_card_title, "lanneren-settings.json");
            if (string.IsNullOrWhiteSpace(path)) return;
            var content = SettingsShareExport.ToReadableJson(SettingsShareExport.Build(chosen));
            // UTF8Encoding(false) writes the file without a byte order mark.
            File.WriteAllText(path, content, new UTF8Encoding(false));
            Exported = true;
            Close();
        }

        /// <summary>
        /// Starts with the given ok text and appends a sentence for each count above zero, the
        /// locked section titles and the language restart notice, joined by spaces. For example,
        /// two added profiles give ok followed by "Dodane profile PRO: 2."
        /// </summary>
        public static string ResultText(SettingsShareExport.ImportResult result, string ok)
        {
            var parts = new List<string> { ok };
            if (result.ProfilesAdded > 0) parts.Add(string.Format(L("settings_share_res_profiles", "Dodane profile PRO: {0}."), result.ProfilesAdded));
            if (result.CrosshairsAdded > 0) parts.Add(string.Format(L("settings_share_res_xh", "Dodane celowniki: {0}."), result.CrosshairsAdded));
            if (result.CrosshairsSkipped > 0) parts.Add(string.Format(L("settings_share_res_xh_full", "Pominięte celowniki: {0} (limit 24 zapisanych)."), result.CrosshairsSkipped));
            if (result.LockedSections.Count > 0)
                parts.Add(L("settings_share_res_locked", "Sekcje PRO pominięte, bo wymagają PRO albo triala:") + " " + string.Join(", ", result.LockedSections.Select(Title)) + ".");
            if (result.LanguageChanged) parts.Add(lang.settings_share_import_lang_restart);
            return string.Join(" ", parts);
        }

        // --- model wiersza ---------------------------------------------

        private sealed class Row
        {
            /// <summary>
            /// Section key used for titles, descriptions, hints and the Import and Build calls.
            /// </summary>
            public string Section = "";
            /// <summary>
            /// Box is set by BuildRow. AddNew stays null unless BuildMode ran for this row.
            /// </summary>
            public CheckBox Box;
            public bool Locked;
            public RadioButton AddNew;
        }
    }
}
