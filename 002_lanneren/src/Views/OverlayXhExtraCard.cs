/*
 * A WinUI control that edits the extra crosshair settings stored on OverlayXhExtra (inner and
 * outer lines, two-tone colour, resolution scaling, line stretch) and imports or exports game
 * codes through the clipboard. Every user edit writes a static setting and then calls Changed,
 * which refreshes the live overlay and runs PaintAll to recompute which sections are visible, the
 * colour swatch and the optional preview. Bind copies the stored settings into the controls while
 * _syncing is set, so handlers that check the flag do not write loaded values back. The Part
 * property picks which sections this instance shows. A static ShapeChanged event lets any caller
 * make every loaded card repaint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using lanneren.Core;
using lanneren.Services;
using Windows.ApplicationModel.DataTransfer;
using WinDrawing = System.Drawing;
using WinImaging = System.Drawing.Imaging;

namespace lanneren.Views
{
    public sealed partial class OverlayXhExtraCard : UserControl
    {
        // Colours offered as one-click choices beneath the editable field.
        private static readonly string[] Color2Choices =
            { "#FFFFFF", "#FF4D4D", "#2FEA15", "#7ECBFF", "#E84DFF", "#FFD23F", "#08080A" };

        /// <summary>
        /// Filled by BuildStretch so that Bind can check the button whose Tag equals the saved
        /// stretch value.
        /// </summary>
        private readonly List<RadioButton> _stretchButtons = new();
        /// <summary>
        /// True only while Bind pushes stored values into controls. Handlers that check it return
        /// early, so loading does not trigger Changed.
        /// </summary>
        private bool _syncing;
        /// <summary>
        /// Incremented on each preview request. PaintPreviewAsync compares its own copy against it
        /// to drop results that are out of date.
        /// </summary>
        private int _previewRev;
        private string _part = "all";

        // Host opts in to a 160x160 crosshair preview.
        public bool ShowPreview { get; set; }

        // Which part of the card set to render - "all" keeps the single full card,
        // anything else shows only the matching section.
        public string Part
        {
            get => _part;
            set
            {
                // A null value falls back to "all", so the getter never returns null.
                _part = value ?? "all";
                // Valo and Tone rendered on their own drop the card chrome of their Border.
                if (_part is "valo" or "tone")
                {
                    foreach (var card in new Border[] { ValoCard, ToneCard })
                    {
                        // The style is cleared first, and then each chrome property is zeroed
                        // explicitly.
                        card.Style = null;
                        card.Background = null;
                        card.BorderThickness = new Thickness(0);
                        card.CornerRadius = new CornerRadius(0);
                        card.Padding = new Thickness(0);
                    }
                }
            }
        }

        // Shared by every card instance, so a shape change repaints all loaded cards.
        private static event Action ShapeChanged;
        /// <summary>
        /// Static, so callers need no instance. With no subscribers the null-conditional does
        /// nothing.
        /// </summary>
        public static void RaiseShapeChanged() => ShapeChanged?.Invoke();

        // Fires after a game-code import writes settings.
        public static event Action Imported;

        public OverlayXhExtraCard()
        {
            // The stretch buttons and colour presets are built once per instance, after
            // InitializeComponent has created StretchHost and Color2Presets.
            InitializeComponent();
            BuildStretch();
            BuildColorPresets();
            Loaded += (_, _) =>
            {
                // Loaded can fire again when the control is re-added to the tree. Removing the
                // handler before adding it keeps one subscription per instance, so one event never
                // paints twice.
                ShapeChanged -= OnShapeChanged;
                ShapeChanged += OnShapeChanged;
                // This is decided at load time, so ShowPreview must be set before the control
                // loads. The preview box appears only for the "all" and "rest" parts.
                PreviewBox.Visibility = ShowPreview && (Part == "all" || Part == "rest")
                    ? Visibility.Visible : Visibility.Collapsed;
                Bind();
            };
            // Unsubscribing stops the static event from holding this instance and repainting it
            // while it is off screen.
            Unloaded += (_, _) => ShapeChanged -= OnShapeChanged;
        }

        private void OnShapeChanged()
        {
            // The event can be raised from any thread. The card paints directly on its own UI
            // thread and otherwise queues PaintAll. With no DispatcherQueue nothing is painted.
            if (DispatcherQueue?.HasThreadAccess == true) { PaintAll(); return; }
            DispatcherQueue?.TryEnqueue(PaintAll);
        }

        private static App CurrentApp => Application.Current as App;

        private void Bind()
        {
            _syncing = true;
            var tone = OverlayXhExtra.TwoTone;
            // TwoTone is 0 for off, 1 for gradient and 2 for tips. Any other value leaves all
            // three buttons unchecked.
            ToneOff.IsChecked = tone == 0; ToneGrad.IsChecked = tone == 1; ToneTips.IsChecked = tone == 2;
            Color2Box.Text = OverlayXhExtra.Color2;
            ResSwitch.IsOn = OverlayXhExtra.ResScale;
            var stretch = OverlayXhExtra.Stretch;
            foreach (var rb in _stretchButtons) rb.IsChecked = (rb.Tag as string) == stretch;
            _syncing = false;
            // BuildValo recreates the sliders from the current values, so an import shows up in
            // them. Their handlers are attached after the initial values are set, so building them
            // commits nothing.
            BuildValo();
            PaintAll();
        }

        private void PaintAll()
        {
            var shape = OverlayPrefs.NormalizeShape(CurrentApp?.OverlayXhShape);
            // UiForShape reports whether the normalized shape supports the Valo and Tone sections.
            var ui = OverlayPrefs.UiForShape(shape);
            bool all = Part == "all";
            // Example: with Part "valo" and a shape whose ui.Valo is false, every section is
            // collapsed, so the check below collapses the whole control.
            ValoCard.Visibility = (all || Part == "valo") && ui.Valo ? Visibility.Visible : Visibility.Collapsed;
            ToneCard.Visibility = (all || Part == "tone") && ui.Tone ? Visibility.Visible : Visibility.Collapsed;
            CodesCard.Visibility = all || Part == "rest" || Part == "codes" ? Visibility.Visible : Visibility.Collapsed;
            ScreenCard.Visibility = all || Part == "rest" || Part == "screen" ? Visibility.Visible : Visibility.Collapsed;
            // Collapse the whole card when none of its sections is shown.
            Visibility = ValoCard.Visibility != Visibility.Visible && ToneCard.Visibility != Visibility.Visible
                && CodesCard.Visibility != Visibility.Visible && ScreenCard.Visibility != Visibility.Visible
                ? Visibility.Collapsed : Visibility.Visible;
            Color2Row.Visibility = OverlayXhExtra.TwoTone == 0 ? Visibility.Collapsed : Visibility.Visible;
            Color2Swatch.Background = new SolidColorBrush(ParseColor(OverlayXhExtra.Color2));
            // Fire-and-forget. PaintPreviewAsync catches its own rendering failures and uses the
            // revision counter to order results.
            if (ShowPreview) _ = PaintPreviewAsync();
        }

        private void Changed()
        {
            // Persist and rebuild the live layer in the same step.
            OverlayHudService.RefreshLook();
            PaintAll();
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            var app = CurrentApp;
            if (app is null) return;
            // On success, game holds the game name that goes into the status message.
            if (OverlayXhGameCodes.TryImport(app, CodeBox.Text, out var game))
            {
                CodeStatus.Text = string.Format(LangExtension.Get("overlay_xhx_import_ok"), game);
                // Bind reloads the controls from the imported settings. RaiseShapeChanged follows
                // because an import may change the shape, and that event repaints every loaded
                // card, this one included.
                Bind();
                Imported?.Invoke();
                RaiseShapeChanged();
                OverlayHudService.RefreshLook();
            }
            else CodeStatus.Text = LangExtension.Get("overlay_xhx_import_bad");
        }

        // Puts the code on the clipboard and shows it in the box; if the clipboard
        // can't be written, the box still holds the code so it can be copied by hand.
        private void Copy(string text, string doneKey)
        {
            try
            {
                var package = new DataPackage { RequestedOperation = DataPackageOperation.Copy };
                package.SetText(text);
                Clipboard.SetContent(package);
                // Flush asks the system to keep the data on the clipboard after the app closes.
                Clipboard.Flush();
                CodeBox.Text = text;
                CodeStatus.Text = LangExtension.Get(doneKey);
            }
            catch
            {
                // The status text is not updated on failure, so it still shows its previous
                // message.
                CodeBox.Text = text;
            }
        }

        private void ExportCs2_Click(object sender, RoutedEventArgs e)
        {
            var app = CurrentApp;
            // Each export handler does nothing when no App instance is current.
            if (app != null) Copy(OverlayXhGameCodes.ExportCs2(app), "overlay_xhx_copied_cs2");
        }

        private void ExportConsole_Click(object sender, RoutedEventArgs e)
        {
            var app = CurrentApp;
            if (app != null) Copy(OverlayXhGameCodes.ExportCs2Console(app), "overlay_xhx_copied_console");
        }

        private void ExportValorant_Click(object sender, RoutedEventArgs e)
        {
            var app = CurrentApp;
            if (app != null) Copy(OverlayXhGameCodes.ExportValorant(app), "overlay_xhx_copied_valorant");
        }

        // ---------- Valorant inner/outer ----------

        private void BuildValo()
        {
            // The panel is cleared first so repeated Bind calls do not stack duplicate rows.
            ValoHost.Children.Clear();
            AddLines(LangExtension.Get("overlay_xhx_valo_inner"), OverlayXhExtra.Inner, v => OverlayXhExtra.Inner = v);
            AddLines(LangExtension.Get("overlay_xhx_valo_outer"), OverlayXhExtra.Outer, v => OverlayXhExtra.Outer = v);
        }

        private void AddLines(string title, OverlayXhLines start, Action<OverlayXhLines> save)
        {
            // A local copy that the closures below share. Each edit starts from the last committed
            // value, so changing one field keeps the others as they were last saved.
            var current = start;
            var header = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.Children.Add(new TextBlock
            {
                Text = title,
                FontFamily = (FontFamily)Application.Current.Resources["SwFontSemiBold"],
                FontSize = 13.5,
                VerticalAlignment = VerticalAlignment.Center,
            });
            var show = new ToggleSwitch
            {
                Style = (Style)Application.Current.Resources["ToggleSwitchStyle"],
                OnContent = "", OffContent = "", IsOn = current.Show,
            };
            Grid.SetColumn(show, 1);
            header.Children.Add(show);
            ValoHost.Children.Add(header);

            var rows = new StackPanel { Spacing = 2 };

            void Commit(OverlayXhLines next)
            {
                // This updates the shared copy, stores the value through the caller's setter, and
                // dims the sliders to 0.45 opacity while the lines are hidden.
                current = next;
                save(next);
                rows.Opacity = next.Show ? 1.0 : 0.45;
                Changed();
            }
            // This handler does not check _syncing. The switch's IsOn is set in its initializer
            // before this subscription, so building the row does not commit anything.
            show.Toggled += (_, _) => { var next = current; next.Show = show.IsOn; Commit(next); };
            rows.Opacity = current.Show ? 1.0 : 0.45;

            // Ranges: length, vertical and offset run 0–20, thickness runs 1–10, and opacity runs
            // 0–100.
            AddSlider(rows, "overlay_xhx_valo_length", 0, 20, current.Length, v => { var next = current; next.Length = v; Commit(next); });
            AddSlider(rows, "overlay_xhx_valo_vertical", 0, 20, current.Vertical, v => { var next = current; next.Vertical = v; Commit(next); });
            AddSlider(rows, "overlay_xhx_valo_thick", 1, 10, current.Thick, v => { var next = current; next.Thick = v; Commit(next); });
            AddSlider(rows, "overlay_xhx_valo_offset", 0, 20, current.Offset, v => { var next = current; next.Offset = v; Commit(next); });
            AddSlider(rows, "overlay_xhx_valo_opacity", 0, 100, current.Opacity, v => { var next = current; next.Opacity = v; Commit(next); });

            ValoHost.Children.Add(rows);
        }

        private static void AddSlider(StackPanel host, string key, int min, int max, int value, Action<int> changed)
        {
            var label = new TextBlock { FontSize = 12, Foreground = (Brush)Application.Current.Resources["SwMutedBrush"] };
            var slider = new Slider { Minimum = min, Maximum = max, StepFrequency = 1, Value = value };
            // The label shows the localized name and the whole-number value, for example "…: 7".
            void UpdateLabel() => label.Text = LangExtension.Get(key) + ": " + (int)slider.Value;
            UpdateLabel();
            // The initial Value is set in the initializer before this subscription, so creating
            // the slider never calls changed. StepFrequency 1 keeps values whole, and the cast
            // drops any fraction.
            slider.ValueChanged += (_, _) => { UpdateLabel(); changed((int)slider.Value); };
            host.Children.Add(label);
            host.Children.Add(slider);
        }

        // ---------- Tone ----------

        private void Tone_Click(object sender, RoutedEventArgs e)
        {
            // The sender's Tag carries the mode as text. For example, "2" parses to 2 and selects
            // tips. A missing or unparsable tag is ignored.
            if (_syncing || sender is not FrameworkElement fe || fe.Tag is not string tag
                || !int.TryParse(tag, out int value)) return;
            OverlayXhExtra.TwoTone = value;
            Changed();
        }

        private void BuildColorPresets()
        {
            foreach (var hex in Color2Choices)
            {
                var b = new Button
                {
                    Width = 26, Height = 26,
                    Padding = new Thickness(0),
                    Margin = new Thickness(0, 0, 6, 0),
                    CornerRadius = new CornerRadius(6),
                    Background = new SolidColorBrush(ParseColor(hex)),
                    BorderBrush = (Brush)Application.Current.Resources["SwTileBorderBrush"],
                    BorderThickness = new Thickness(1),
                    Tag = hex,
                };
                // Each closure captures its own hex, so every button applies its own colour.
                b.Click += (_, _) => SetColor2(hex);
                Color2Presets.Children.Add(b);
            }
        }

        private void SetColor2(string hex)
        {
            OverlayXhExtra.Color2 = hex;
            Color2Box.Text = OverlayXhExtra.Color2;   // normalized
            Changed();
        }

        /// <summary>
        /// The typed text is applied when focus leaves or on Enter, not on every keystroke.
        /// </summary>
        private void Color2Box_LostFocus(object sender, RoutedEventArgs e) => SetColor2(Color2Box.Text);
        // TextBox only commits on Enter / focus loss.
        private void Color2Box_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            if (e.Key == Windows.System.VirtualKey.Enter) SetColor2(Color2Box.Text);
        }

        // ---------- Resolution scaling & line stretch ----------

        private void BuildStretch()
        {
            // These labels are matched by index to the entries of OverlayXhExtra.Stretches.
            var keys = new[] { "overlay_xhx_stretch_none", "overlay_xhx_stretch_43_169", "overlay_xhx_stretch_43_1610", "overlay_xhx_stretch_54_169" };
            for (int i = 0; i < OverlayXhExtra.Stretches.Length; i++)
            {
                // Item1 is the stored stretch value. It becomes the button Tag that Bind compares
                // against.
                var value = OverlayXhExtra.Stretches[i].Item1;
                var rb = new RadioButton
                {
                    GroupName = "XhStretch",
                    Tag = value,
                    Content = LangExtension.Get(keys[i]),
                    Style = (Style)Application.Current.Resources["SwSeg"],
                };
                // This uses Click rather than Checked, so Bind setting IsChecked does not reach
                // it. _syncing is checked as well.
                rb.Click += (s, _) =>
                {
                    if (_syncing || s is not RadioButton r || r.Tag is not string tag) return;
                    OverlayXhExtra.Stretch = tag;
                    Changed();
                };
                _stretchButtons.Add(rb);
                StretchHost.Children.Add(rb);
            }
        }

        private void Res_Toggled(object sender, RoutedEventArgs e)
        {
            // Toggled also fires when Bind sets IsOn, so this guard keeps loading from writing the
            // value back.
            if (_syncing) return;
            OverlayXhExtra.ResScale = ResSwitch.IsOn;
            Changed();
        }

        // ---------- Preview ----------

        private async Task PaintPreviewAsync()
        {
            // A finished render only touches the Image if nothing newer was requested meanwhile.
            var rev = ++_previewRev;
            // This is the pixel size of the preview bitmap.
            const int box = 160;
            var img = await RenderAsync(box, null);
            // Example: if requests 1 and 2 overlap and request 1 finishes last, its rev is 1 while
            // _previewRev is 2, so its image is dropped. A failed render that finishes in time
            // sets Source to null.
            if (rev == _previewRev) Preview.Source = img;
        }

        // Renders the crosshair to a bitmap, encodes it to PNG in memory and loads
        // it into a BitmapImage; any failure yields no image.
        private static async Task<ImageSource?> RenderAsync(int box, string? shape)
        {
            try
            {
                WinDrawing.Bitmap bmp;
                // Pinned to the 1080 reference for this one render.
                var savedHeight = OverlayLayeredSurface.XhGameHeight;
                // The surface's game height is static and is read during rendering, so it is
                // overridden only for this call.
                OverlayLayeredSurface.XhGameHeight = 1080;
                try
                {
                    bmp = OverlayLayeredSurface.RenderCrosshairPreview(box, shape);
                }
                finally
                {
                    // The finally block restores the height even when rendering throws.
                    OverlayLayeredSurface.XhGameHeight = savedHeight;
                }

                // The bitmap and stream are disposed only after SetSourceAsync has finished
                // reading the stream.
                using (bmp)
                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, WinImaging.ImageFormat.Png);
                    // Save leaves the position at the end, so the stream is rewound for the
                    // decoder.
                    ms.Position = 0;
                    var img = new BitmapImage();
                    await img.SetSourceAsync(ms.AsRandomAccessStream());
                    return img;
                }
            }
            catch
            {
                // Failures in rendering, encoding or decoding all end up here.
                return null;
            }
        }

        private static Windows.UI.Color ParseColor(string hex)
        {
            // NormalizeColor is given "#2FEA15" as a fallback. Alpha is always 255. Example:
            // "#FF4D4D" gives R 255, G 77, B 77.
            var clean = OverlayPrefs.NormalizeColor(hex, "#2FEA15").TrimStart('#');
            return Windows.UI.Color.FromArgb(255,
                Convert.ToByte(clean.Substring(0, 2), 16),
                Convert.ToByte(clean.Substring(2, 2), 16),
                Convert.ToByte(clean.Substring(4, 2), 16));
        }
    }
}
