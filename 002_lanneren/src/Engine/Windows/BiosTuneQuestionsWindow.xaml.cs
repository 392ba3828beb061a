/*
 * Collects memory settings from the user and stores them with BiosTuneStore: DRAM voltages,
 * refresh mode, tRFC2/tRFCsb, fan and kit name. The form is prefilled from the previously declared
 * values. BIOS photos come from the PC file picker or from the phone inbox watched through
 * MobileFileApi, and are shown as thumbnails with a large preview. BiosPhotoReader reads them, and
 * each value it returns goes into a confirm list; only ticked rows are copied into the form, and
 * those keys are remembered as photo-sourced for the saved "via" tag. ShowAsync wraps the window
 * in a task that completes from the Closed handler, reporting whether Save stored anything.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Services.BiosTune;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace lanneren.Engine.Windows
{
    public sealed partial class BiosTuneQuestionsWindow : AppWindowBase
    {
        /// <summary>
        /// Loaded once at construction; used both to prefill the form and, on save, to keep the
        /// previous Via tag of a value that did not change.
        /// </summary>
        private readonly Dictionary<string, BiosTuneDeclared> _declared;
        /// <summary>
        /// Snapshot of the PhotoAi setting taken at open; it gates the read button and Read_Click,
        /// and later changes to the setting are not seen.
        /// </summary>
        private readonly bool _photoAllowed;
        /// <summary>
        /// Cap enforced in AddPhotos; the fallback tip text in BuildShotGuide states the number 8
        /// on its own, so the two must be kept in step.
        /// </summary>
        private const int MaxPhotos = 8;
        /// <summary>
        /// Set only by Save_Click after the store call; it is the value Completed reports.
        /// </summary>
        private bool _saved;
        /// <summary>
        /// Guard so Completed is raised at most once.
        /// </summary>
        private bool _finished;
        /// <summary>Informacje o plytce (VENDOR / BOARD PN).</summary>
        private readonly string _vendor;
        private readonly string _board;

        /// <summary>
        /// Raised by Finish with true only when Save_Click stored data, false for cancel or a plain
        /// close.
        /// </summary>
        public event Action<bool> Completed;

        /// <summary>
        /// Field key to its ComboBox or TextBox, filled by BuildForm; Save_Click indexes it
        /// directly for every Field, so BuildForm must have run first.
        /// </summary>
        private readonly Dictionary<string, Control> _inputs = new Dictionary<string, Control>();
        /// <summary>
        /// Keys filled from a photo by Apply_Click; on save they are tagged "photo" even if the
        /// user edited the text afterwards.
        /// </summary>
        private readonly HashSet<string> _fromPhoto = new HashSet<string>();
        /// <summary>
        /// One entry per value of the last read result, holding its editable box and its "agrees"
        /// check box; rebuilt on each ShowConfirm.
        /// </summary>
        private readonly List<(BiosPhotoValue Value, TextBox Box, CheckBox Check)> _confirm = new List<(BiosPhotoValue Value, TextBox Box, CheckBox Check)>();
        /// <summary>
        /// Full paths in the order they were added; duplicate checks ignore case.
        /// </summary>
        private readonly List<string> _photos = new List<string>();
        /// <summary>
        /// Index of the photo in the large preview, -1 when none is shown.
        /// </summary>
        private int _shown = -1;
        /// <summary>
        /// Later phone scans only accept files written from 5 seconds before this moment.
        /// </summary>
        private readonly DateTime _openedUtc = DateTime.UtcNow;

        private BiosTuneQuestionsWindow(BiosTuneDiagnosis diagnosis)
        {
            // A null diagnosis gives an empty vendor, which turns off menu-map hints and makes the
            // shot guide fall back to its generic rows.
            _vendor = diagnosis?.Vendor ?? "";
            _board = diagnosis?.Board ?? "";
            InitializeComponent();
            UsePopupDialogChrome(false);
            Title = T("bt_q_title", "Uzupełnij dane");
            SetTitleBar(TitleBar);
            SetSize(980, 720);
            SetMinSize(560, 520);
            CenterOnScreen();
            // Only the overlapped presenter has a maximize option to switch off.
            if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter p) p.IsMaximizable = false;

            // Both loads must come before BuildForm (prefill) and RefreshPhotos (the read button
            // depends on _photoAllowed).
            _declared = BiosTuneStore.LoadDeclared();
            _photoAllowed = BiosTuneStore.LoadSettings().PhotoAi;
            BuildForm();
            BuildShotGuide();
            BuildPhoneBox();
            RefreshPhotos();
            if (!_photoAllowed) ShowPhotoStatus(T("bt_photo_off", "Odczyt zdjęć przez AI jest wyłączony w Ustawieniach konfiguratora."));

            // Subscribed before the first scan so a file arriving meanwhile still triggers a
            // rescan; the Closed handler unsubscribes so the closed window is no longer called.
            MobileFileApi.InboxReady += OnPhoneFile;
            // 30 minut wstecz: zdjecia z telefonu mogly przyjsc zanim okno zostalo otwarte.
            ScanPhoneFolder(DateTime.UtcNow.AddMinutes(-30), false);
            // Runs for every way of closing, so Completed fires for save, cancel and the title-bar
            // close alike.
            Closed += (_, _) =>
            {
                MobileFileApi.InboxReady -= OnPhoneFile;
                Finish();
            };
            ActivatePainted();
        }

        private static string T(string key, string fallback) => LangExtension.Get(key, fallback);

        /// <summary>
        /// Returns a task resolved by Completed; RunContinuationsAsynchronously keeps the awaiting
        /// code from running inline inside the Closed handler. If construction throws, the task
        /// ends with false at once.
        /// </summary>
        internal static Task<bool> ShowAsync(BiosTuneDiagnosis diagnosis)
        {
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                var window = new BiosTuneQuestionsWindow(diagnosis);
                // Completed is only raised from the Closed handler, so subscribing after the
                // constructor cannot miss it.
                window.Completed += saved => done.TrySetResult(saved);
            }
            catch (Exception)
            {
                done.TrySetResult(false);
            }
            return done.Task;
        }

        // ---------------- layout: dwie kolumny zamiast przewijania ----------------

        private void Columns_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Below 680 px the photo column collapses to zero width and the photo card moves to
            // row 1 of column 0, stacking under the form; for example a 620 px wide grid gives the
            // stacked layout, 700 px the two columns.
            bool narrow = e.NewSize.Width < 680;
            PhotoCol.Width = narrow ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
            Columns.ColumnSpacing = narrow ? 0 : 16;
            Grid.SetColumn(PhotoCard, narrow ? 0 : 1);
            Grid.SetRow(PhotoCard, narrow ? 1 : 0);
        }

        // ---------------- pytania ----------------

        private void BuildForm()
        {
            // Cleared first so a second build does not duplicate the questions.
            FormList.Children.Clear();
            foreach (var f in Fields)
            {
                var wrap = new StackPanel { Spacing = 4 };
                wrap.Children.Add(new TextBlock
                {
                    Text = T(f.LabelKey, f.LabelPl),
                    FontSize = 12.5,
                    FontFamily = (FontFamily)Application.Current.Resources["SwFontMedium"],
                    Foreground = (Brush)Application.Current.Resources["SwFgBrush"],
                });

                // have stays null when nothing was declared for this key, which leaves the control
                // at "unknown" or empty.
                _declared.TryGetValue(f.Key, out var have);
                Control input;
                if (f.Choices != null)
                {
                    var combo = new ComboBox { MinWidth = 220, HorizontalAlignment = HorizontalAlignment.Stretch };
                    // First item means "don't know"; its empty Tag makes Save_Click skip the
                    // field.
                    combo.Items.Add(new ComboBoxItem { Content = T("bt_q_unknown", "Nie wiem"), Tag = "" });
                    foreach (var c in f.Choices)
                        combo.Items.Add(new ComboBoxItem
                        {
                            Content = c == "yes" ? T("bt_q_yes", "Tak") : c == "no" ? T("bt_q_no", "Nie") : c,
                            Tag = c,
                        });
                    combo.SelectedIndex = 0;
                    // Exact, case-sensitive match against the stored value; no match keeps "don't
                    // know" selected.
                    if (have != null)
                        for (int i = 0; i < combo.Items.Count; i++)
                            if ((combo.Items[i] as ComboBoxItem)?.Tag as string == have.Value) combo.SelectedIndex = i;
                    input = combo;
                }
                else
                {
                    // Voltage fields get a placeholder showing a decimal-comma example; an empty
                    // box means "don't know".
                    input = new TextBox
                    {
                        Text = have?.Value ?? "",
                        PlaceholderText = f.Volt ? T("bt_q_volt_ph", "np. 1,40 (puste = nie wiem)") : T("bt_q_text_ph", "puste = nie wiem"),
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                    };
                }
                // Keyed by field key so Apply_Click can route a photo value by its Key.
                _inputs[f.Key] = input;
                wrap.Children.Add(input);
                wrap.Children.Add(new TextBlock
                {
                    Text = Hint(f),
                    FontSize = 11,
                    Foreground = (Brush)Application.Current.Resources["SwDimBrush"],
                    TextWrapping = TextWrapping.Wrap,
                });
                FormList.Children.Add(wrap);
            }
        }

        /// <summary>Do podpowiedzi wybranych pytan dopinamy nazwe i sciezke opcji z mapy menu BIOS dla tej plytki.</summary>
        private string Hint(Field f)
        {
            // Only the three voltages, refresh, trfc2 and trfcsb get a menu location, and only
            // when a vendor is known; others return the translated base hint. For vpp the location
            // is prefixed to the base hint, for the rest it replaces it, e.g. "Where: Path › Name
            // (to check). Note".
            string baseHint = T(f.HintKey, f.HintPl);
            bool wantSpot = f.Key is "vdd" or "vddq" or "vpp" or "refresh" or "trfc2" or "trfcsb";
            if (!wantSpot || string.IsNullOrWhiteSpace(_vendor)) return baseHint;
            var spot = BiosMenuMap.Find(_vendor, _board, f.Key, false, false);
            string where = string.Format(CultureInfo.CurrentCulture, T("bt_q_where", "Gdzie: {0} › {1}"), spot.Path, spot.Name);
            // Marks a location the menu map does not flag as sure.
            if (!spot.Sure) where += " (" + T("bt_menu_unsure", "do sprawdzenia") + ")";
            if (!string.IsNullOrWhiteSpace(spot.Note)) where += ". " + spot.Note;
            return f.Key == "vpp" ? where + " " + baseHint : where;
        }

        /// <summary>
        /// Compares the lower-cased extension with ImageExt, so ".JPG" counts and a file without an
        /// extension does not.
        /// </summary>
        private static bool IsImage(string path) =>
            ImageExt.Contains(Path.GetExtension(path).ToLowerInvariant());

        // ---------------- co zdjąć ----------------

        private void BuildShotGuide()
        {
            ShotGuide.Children.Clear();
            ShotGuide.Children.Add(new TextBlock
            {
                Text = T("bt_photo_what", "CO SFOTOGRAFOWAĆ"),
                FontSize = 11,
                FontFamily = (FontFamily)Application.Current.Resources["SwFontSemiBold"],
                Foreground = (Brush)Application.Current.Resources["SwMutedBrush"],
                CharacterSpacing = 60,
            });

            // Groups the eight settings by menu path in order of first appearance, with names
            // de-duplicated, so each row is one BIOS screen to photograph; vdd and vddq on the
            // same path give one row listing both names.
            var byPath = new List<(string Path, List<string> Names)>();
            if (!string.IsNullOrWhiteSpace(_vendor))
                foreach (var key in new[] { "vdd", "vddq", "vpp", "refresh", "trfc1", "trfc2", "trfcsb", "trefi" })
                {
                    var spot = BiosMenuMap.Find(_vendor, _board, key, false, false);
                    // Paths are matched as exact strings.
                    int i = byPath.FindIndex(x => x.Path == spot.Path);
                    if (i < 0) byPath.Add((spot.Path, new List<string> { spot.Name }));
                    else if (!byPath[i].Names.Contains(spot.Name)) byPath[i].Names.Add(spot.Name);
                }

            int n = 1;
            // With no vendor nothing is grouped, so three generic rows (voltages, timings, refresh
            // mode) are shown instead.
            if (byPath.Count == 0)
            {
                ShotGuide.Children.Add(ShotRow(n++, T("bt_photo_s_volt", "Ekran z napięciami pamięci (DRAM VDD, VDDQ, VPP)."), ""));
                ShotGuide.Children.Add(ShotRow(n++, T("bt_photo_s_timing", "Ekran timingów pamięci (strona z tRFC, tRFC2, tRFCsb, tREFI)."), ""));
                ShotGuide.Children.Add(ShotRow(n++, T("bt_photo_s_refresh", "Opcja trybu odświeżania (Refresh / Bank Refresh Mode), jeśli jest."), ""));
            }
            else
                foreach (var (path, names) in byPath)
                    ShotGuide.Children.Add(ShotRow(n++, path, string.Join(", ", names)));

            ShotGuide.Children.Add(new TextBlock
            {
                Text = T("bt_photo_tips", "Rób zdjęcie prosto, cały ekran, bez odbić. Jeśli lista się nie mieści, przewiń i zrób kolejne zdjęcie. Możesz dodać do 8 zdjęć."),
                FontSize = 11,
                Foreground = (Brush)Application.Current.Resources["SwDimBrush"],
                TextWrapping = TextWrapping.Wrap,
            });
        }

        /// <summary>
        /// Builds a numbered row: an auto-width badge with the number and a star-width column with
        /// the title, plus a second dimmer line only when names is not empty.
        /// </summary>
        private static FrameworkElement ShotRow(int n, string title, string names)
        {
            var grid = new Grid { ColumnSpacing = 8 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.Children.Add(new Border
            {
                Width = 20, Height = 20, CornerRadius = new CornerRadius(6),
                Background = (Brush)Application.Current.Resources["SwRowBrush"],
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = n.ToString(CultureInfo.InvariantCulture),
                    FontSize = 10.5,
                    FontFamily = (FontFamily)Application.Current.Resources["SwFontBold"],
                    Foreground = (Brush)Application.Current.Resources["SwMutedBrush"],
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            });
            var col = new StackPanel { Spacing = 1 };
            col.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 12,
                FontFamily = (FontFamily)Application.Current.Resources["SwFontSemiBold"],
                Foreground = (Brush)Application.Current.Resources["SwFgBrush"],
                TextWrapping = TextWrapping.Wrap,
            });
            if (names.Length > 0)
                col.Children.Add(new TextBlock
                {
                    Text = names,
                    FontSize = 11,
                    Foreground = (Brush)Application.Current.Resources["SwDimBrush"],
                    TextWrapping = TextWrapping.Wrap,
                });
            Grid.SetColumn(col, 1);
            grid.Children.Add(col);
            return grid;
        }

        // ---------------- telefon jako kamera ----------------

        private void BuildPhoneBox()
        {
            PhoneList.Children.Clear();
            PhoneList.Children.Add(new TextBlock
            {
                Text = T("bt_photo_phone_title", "Najwygodniej: zdjęcia telefonem przez aplikację LanneRen"),
                FontSize = 12.5,
                FontFamily = (FontFamily)Application.Current.Resources["SwFontSemiBold"],
                Foreground = (Brush)Application.Current.Resources["SwFgBrush"],
                TextWrapping = TextWrapping.Wrap,
            });
            PhoneList.Children.Add(ShotRow(1, T("bt_photo_phone_1", "W BIOS-ie zrób telefonem zdjęcia ekranów z listy powyżej."), ""));
            PhoneList.Children.Add(ShotRow(2, T("bt_photo_phone_2", "Po starcie Windows otwórz aplikację LanneRen na telefonie (połączoną z tym PC)."), ""));
            PhoneList.Children.Add(ShotRow(3, T("bt_photo_phone_3", "W aplikacji: Pliki → Wyślij plik i wybierz zdjęcia (na razie Android). Pojawią się tutaj same."), ""));

            // Both start false, so any failure below shows the "connection off" hint.
            bool connected = false, filesAllowed = false;
            try
            {
                // Reads the phone server state from the running App; any exception is swallowed
                // and leaves the defaults.
                if (Microsoft.UI.Xaml.Application.Current is App app)
                {
                    connected = app._mobileServer?.CheckServerStatus() ?? false;
                    filesAllowed = app.MobileFeatFiles;
                }
            }
            catch (Exception) { }

            // Priority of messages: no connection first, then file sending disabled, otherwise
            // waiting for photos.
            string hint = !connected
                ? T("bt_photo_phone_off", "Połączenie z telefonem jest wyłączone. Włączysz je w zakładce Telefon. iPhone: na razie wyślij zdjęcia inną drogą i dodaj je z komputera.")
                : !filesAllowed
                    ? T("bt_photo_phone_nofiles", "Wysyłanie plików z telefonu jest wyłączone w ustawieniach zakładki Telefon.")
                    : T("bt_photo_phone_wait", "Czekam na zdjęcia z telefonu…");
            // Accent colour only when both connection and file sending are on, warning colour
            // otherwise.
            PhoneList.Children.Add(new TextBlock
            {
                Text = hint,
                FontSize = 11.5,
                Foreground = (Brush)Application.Current.Resources[(connected && filesAllowed) ? "SwAccHiBrush" : "SwWarnBrush"],
                TextWrapping = TextWrapping.Wrap,
            });
        }

        /// <summary>
        /// The file name is ignored and the whole folder is rescanned; the scan touches controls,
        /// so it is queued on the window's DispatcherQueue, and with no dispatcher nothing happens.
        /// </summary>
        private void OnPhoneFile(string name)
        {
            DispatcherQueue?.TryEnqueue(() => ScanPhoneFolder(_openedUtc.AddSeconds(-5), true));
        }

        /// <summary>
        /// Picks image files written at or after sinceUtc that are not already listed, oldest
        /// first, so the newest ends up previewed. Any IO error is swallowed. At open announce is
        /// false, so no status message is shown.
        /// </summary>
        private void ScanPhoneFolder(DateTime sinceUtc, bool announce)
        {
            try
            {
                string dir = MobileFileApi.Folder();
                if (!Directory.Exists(dir)) return;
                var fresh = Directory.GetFiles(dir)
                    .Where(IsImage)
                    .Where(f => File.GetLastWriteTimeUtc(f) >= sinceUtc)
                    .Where(f => !_photos.Contains(f, StringComparer.OrdinalIgnoreCase))
                    .OrderBy(File.GetLastWriteTimeUtc)
                    .ToList();
                if (fresh.Count == 0) return;
                // May add fewer than found, when the cap is reached.
                int added = AddPhotos(fresh);
                if (announce && added > 0)
                {
                    ShowPhotoStatus(string.Format(CultureInfo.CurrentCulture, T("bt_photo_phone_got", "Dodano zdjęcia z telefonu: {0}."), added));
                    // ShowPhotoStatus only sets text and visibility, so the colour is set here and
                    // stays until something else changes it.
                    PhotoStatus.Foreground = (Brush)Application.Current.Resources["SwAccHiBrush"];
                }
            }
            catch (Exception) { }
        }

        // ---------------- zdjęcia ----------------

        /// <returns>Ile realnie dopisano (bez pominietych duplikatow i ucietych przy limicie).</returns>
        private int AddPhotos(IEnumerable<string> paths)
        {
            // Adds paths in order, skipping non-images and paths already listed (ignoring case),
            // and stops with a status message at the cap; with 6 photos held and 4 new ones
            // offered, 2 are added and the message appears.
            int added = 0;
            foreach (var p in paths)
            {
                if (_photos.Count >= MaxPhotos)
                {
                    ShowPhotoStatus(string.Format(CultureInfo.CurrentCulture, T("bt_photo_max", "Najwyżej {0} zdjęć. Usuń któreś, żeby dodać nowe."), MaxPhotos));
                    break;
                }
                if (!IsImage(p) || _photos.Contains(p, StringComparer.OrdinalIgnoreCase)) continue;
                _photos.Add(p);
                added++;
            }
            if (added > 0)
            {
                // Newly added photos move the preview to the last one.
                _shown = _photos.Count - 1;
                RefreshPhotos();
            }
            return added;
        }

        /// <summary>
        /// Rebuilds every thumbnail from _photos on each call, then the preview and the read
        /// button.
        /// </summary>
        private void RefreshPhotos()
        {
            ThumbList.Children.Clear();
            for (int i = 0; i < _photos.Count; i++)
            {
                // Copy for the closures; the loop variable would be past the end when a button is
                // clicked.
                int index = i;
                var thumb = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
                // An invalid path leaves the thumbnail blank instead of failing the whole list.
                try { thumb.Source = new BitmapImage(new Uri(_photos[index])) { DecodePixelWidth = 140 }; }
                catch (Exception) { }

                var openBtn = new Button
                {
                    Padding = new Thickness(0),
                    Width = 72,
                    Height = 54,
                    BorderThickness = new Thickness(index == _shown ? 2 : 1),
                    BorderBrush = (Brush)Application.Current.Resources[index == _shown ? "SwAccBrush" : "SwTileBorderBrush"],
                    Content = thumb,
                };
                // Selecting a thumbnail only changes _shown and redraws.
                openBtn.Click += (_, _) => { _shown = index; RefreshPhotos(); };

                var removeBtn = new Button
                {
                    Content = "×",
                    Padding = new Thickness(5, 0, 5, 1),
                    MinHeight = 0,
                    MinWidth = 0,
                    FontSize = 11,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 2, 2, 0),
                };
                removeBtn.Click += (_, _) =>
                {
                    // After removal _shown is clamped to the new last index; with photo 3 of 4
                    // shown, removing any photo gives _shown 2, and removing the only photo gives
                    // -1, which shows the empty placeholder.
                    _photos.RemoveAt(index);
                    _shown = Math.Min(_shown, _photos.Count - 1);
                    RefreshPhotos();
                };

                var cell = new Grid();
                cell.Children.Add(openBtn);
                cell.Children.Add(removeBtn);
                ThumbList.Children.Add(cell);
            }

            if (_shown >= 0 && _shown < _photos.Count)
            {
                try { PhotoImage.Source = new BitmapImage(new Uri(_photos[_shown])) { DecodePixelWidth = 900 }; }
                catch (Exception) { }
                PhotoEmpty.Visibility = Visibility.Collapsed;
            }
            else
            {
                PhotoImage.Source = null;
                PhotoEmpty.Visibility = Visibility.Visible;
            }
            // Reading needs both the setting and at least one photo; the count appears in the
            // label.
            ReadBtn.IsEnabled = _photoAllowed && _photos.Count > 0;
            ReadBtn.Content = _photos.Count > 0
                ? string.Format(CultureInfo.CurrentCulture, T("bt_photo_read_n", "Odczytaj przez AI ({0})"), _photos.Count)
                : T("bt_photo_read", "Odczytaj przez AI");
        }

        private void Pick_Click(object sender, RoutedEventArgs e)
        {
            // The filter uses the Win32 format: description and pattern separated and ended by
            // "\0", the list closed by a double "\0"; "jpg" is the default extension.
            var paths = NativeFileDialog.OpenMany(
                WinRT.Interop.WindowNative.GetWindowHandle(this),
                T("bt_photo_pick2", "Dodaj zdjęcia z komputera"),
                "Obrazy (*.png;*.jpg;*.jpeg;*.webp;*.heic)\0*.png;*.jpg;*.jpeg;*.webp;*.heic\0\0",
                "jpg");
            if (paths.Count == 0) return;
            // Hides any earlier status once at least one photo was accepted.
            if (AddPhotos(paths) > 0) PhotoStatus.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Disables the button while reading; ConfigureAwait(true) resumes on the UI thread so the
        /// controls below can be touched. A copy of the list is passed, so thumbnails removed
        /// meanwhile do not change the request.
        /// </summary>
        private async void Read_Click(object sender, RoutedEventArgs e)
        {
            if (_photos.Count == 0 || !_photoAllowed) return;
            ReadBtn.IsEnabled = false;
            var result = await BiosPhotoReader.ReadAsync(_photos.ToList()).ConfigureAwait(true);
            ReadBtn.IsEnabled = true;
            // An unavailable result only shows its message; the confirm list from any earlier read
            // stays as it was.
            if (!result.Available)
            {
                ShowPhotoStatus(result.Message);
                return;
            }
            ShowConfirm(result);
        }

        /// <summary>
        /// Fills the confirm list from the reader's demo data; ShowConfirm shows the demo chip for
        /// it.
        /// </summary>
        private void Demo_Click(object sender, RoutedEventArgs e) => ShowConfirm(BiosPhotoReader.DemoResult());

        private void ShowPhotoStatus(string text)
        {
            PhotoStatus.Text = text;
            // Empty or whitespace text hides the status line.
            PhotoStatus.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Replaces the confirm list with one row per read value: label, editable value box and an
        /// unchecked "agrees" box, so nothing reaches the form until the user ticks it.
        /// </summary>
        private void ShowConfirm(BiosPhotoResult result)
        {
            _confirm.Clear();
            ConfirmList.Children.Clear();
            DemoChip.Visibility = result.Demo ? Visibility.Visible : Visibility.Collapsed;

            foreach (var v in result.Values)
            {
                var grid = new Grid { ColumnSpacing = 8 };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.Children.Add(new TextBlock
                {
                    Text = v.Label,
                    FontSize = 12,
                    Foreground = (Brush)Application.Current.Resources["SwMutedBrush"],
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                });
                var box = new TextBox { Text = v.Value, MinWidth = 0 };
                Grid.SetColumn(box, 1);
                grid.Children.Add(box);
                var check = new CheckBox { Content = T("bt_photo_ok", "zgadza się"), IsChecked = false, MinWidth = 0 };
                Grid.SetColumn(check, 2);
                grid.Children.Add(check);
                ConfirmList.Children.Add(grid);
                _confirm.Add((v, box, check));
            }

            ConfirmCard.Visibility = Visibility.Visible;
            PhotoStatus.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Copies only ticked rows whose Key has a form control. Text boxes get the trimmed text;
        /// combo boxes select the item whose Tag matches ignoring case, so "fgr" selects FGR, and
        /// no match leaves the selection as it was. The key is still counted and marked as from a
        /// photo either way.
        /// </summary>
        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            int used = 0;
            foreach (var (v, box, check) in _confirm)
            {
                if (check.IsChecked != true) continue;
                if (!_inputs.TryGetValue(v.Key, out var input)) continue;
                string value = box.Text.Trim();
                if (input is TextBox tb) tb.Text = value;
                else if (input is ComboBox cb)
                    for (int i = 0; i < cb.Items.Count; i++)
                        if (string.Equals((cb.Items[i] as ComboBoxItem)?.Tag as string, value, StringComparison.OrdinalIgnoreCase))
                            cb.SelectedIndex = i;
                _fromPhoto.Add(v.Key);
                used++;
            }
            ShowPhotoStatus(used == 0
                ? T("bt_photo_none", "Zaznacz „zgadza się” przy wartościach, które widzisz na zdjęciu.")
                : string.Format(CultureInfo.CurrentCulture, T("bt_photo_applied", "Wpisano {0} wartości do formularza. Sprawdź je i zapisz."), used));
            PhotoStatus.Foreground = (Brush)Application.Current.Resources[used == 0 ? "SwWarnBrush" : "SwAccHiBrush"];
        }

        /// <summary>
        /// Builds the stored map from scratch, so fields left empty or at "don't know" drop out of
        /// the saved data.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var map = new Dictionary<string, BiosTuneDeclared>();
            foreach (var f in Fields)
            {
                string raw = _inputs[f.Key] is TextBox tb ? tb.Text.Trim()
                    : _inputs[f.Key] is ComboBox cb ? ((cb.SelectedItem as ComboBoxItem)?.Tag as string ?? "") : "";
                if (raw.Length == 0) continue;
                if (f.Volt)
                {
                    // Voltages must parse into 0.9–2.1 V, otherwise saving stops with a message
                    // and nothing is stored; a parsed 1.4 is stored as "1.400" in invariant
                    // culture.
                    double volt = BiosTuneDiagnosis.Volt(raw);
                    if (volt < 0.9 || volt > 2.1)
                    {
                        SaveNote.Text = string.Format(CultureInfo.CurrentCulture, T("bt_q_bad_volt", "{0}: to nie wygląda na napięcie (np. 1,40)."), T(f.LabelKey, f.LabelPl));
                        SaveNote.Foreground = (Brush)Application.Current.Resources["SwWarnBrush"];
                        return;
                    }
                    raw = volt.ToString("0.000", CultureInfo.InvariantCulture);
                }
                // "photo" wins for keys applied from a photo; otherwise an unchanged value
                // (compared after normalising) keeps its earlier Via, and anything else is "form".
                // Utc is stamped now for every field, changed or not.
                string via = _fromPhoto.Contains(f.Key) ? "photo"
                    : (_declared.TryGetValue(f.Key, out var prev) && prev.Value == raw) ? prev.Via : "form";
                map[f.Key] = new BiosTuneDeclared { Value = raw, Via = via, Utc = DateTime.UtcNow };
            }
            BiosTuneStore.SaveDeclared(map);
            _saved = true;
            SafeDismiss();
        }

        /// <summary>
        /// Closing without saving leaves _saved false, so Completed reports false.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) => SafeDismiss();

        private void Finish()
        {
            if (_finished) return;
            _finished = true;
            Completed?.Invoke(_saved);
        }

        // ---------------- dane pytań ----------------

        private static readonly Field[] Fields =
        {
            new Field("vdd", "bt_q_vdd", "DRAM VDD (V)", "bt_q_vdd_h", "ASUS: Ai Tweaker → DRAM VDD Voltage · MSI: DRAM Voltage", null, true),
            new Field("vddq", "bt_q_vddq", "DRAM VDDQ (V)", "bt_q_vddq_h", "ASUS: DRAM VDDQ Voltage · MSI: DRAM VDDQ Voltage", null, true),
            new Field("vpp", "bt_q_vpp", "DRAM VPP (V)", "bt_q_vpp_h", "Zwykle 1,80 V. Jeśli nie zmieniałeś, zostaw puste.", null, true),
            new Field("refresh", "bt_q_refresh", "Tryb odświeżania", "bt_q_refresh_h", "ASUS: DRAM Timing Control → Bank Refresh Mode", new[] { "Auto", "Normal", "Mixed", "FGR" }, false),
            new Field("trfc2", "bt_q_trfc2", "tRFC2", "bt_q_trfc2_h", "DRAM Timing Control → Trfc2 (liczba albo Auto)", null, false),
            new Field("trfcsb", "bt_q_trfcsb", "tRFCsb", "bt_q_trfcsb_h", "DRAM Timing Control → Trfcsb (liczba albo Auto)", null, false),
            new Field("fan", "bt_q_fan", "Wentylator nad pamięcią", "bt_q_fan_h", "Bez wentylatora tREFI zostaje niżej (chyba że czujnik na module pokaże niską temperaturę).", new[] { "yes", "no" }, false),
            new Field("kit", "bt_q_kit", "Pełna nazwa zestawu RAM", "bt_q_kit_h", "Z naklejki na module, np. F5-6000J3038F16GX2-TZ5N", null, false),
        };

        /// <summary>
        /// Also used by the phone-folder scan, so ".bmp" files from the inbox are accepted even
        /// though the picker filter does not list them.
        /// </summary>
        private static readonly string[] ImageExt = { ".png", ".jpg", ".jpeg", ".webp", ".heic", ".bmp" };

        /// <summary>
        /// Choices null means a free-text box; Volt turns on the range check and 3-decimal
        /// formatting on save.
        /// </summary>
        private sealed record Field(string Key, string LabelKey, string LabelPl, string HintKey, string HintPl, string[] Choices, bool Volt);
    }
}
