/*
 * Converts a mouse sensitivity from one game to another and keeps the card's inputs, results and
 * saved source in step. LoadAsync fetches the game list, and Fill restores the pickers, DPI,
 * sensitivity and FOV boxes from stored settings. Every edit then runs Calculate and Save. The
 * _syncing flag wraps each change the code makes to its own controls, so the change handlers skip
 * those events. A saved "main" source can be loaded into the source side, and the source panel can
 * be folded away. The sensitivity box is hooked after it loads so that either decimal separator is
 * rewritten to the current culture's.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using lanneren.Engine.Management;
using lanneren.Services;
using CoreStrings = lanneren.Core.LangExtension;

namespace lanneren.Views;

public sealed partial class SensCalcCard : UserControl
{
    /// <summary>
    /// Set while code changes selections or values itself; Game_Changed, Input_Changed and
    /// Cm360Slider_Changed return early on it, so Calculate moving the slider does not feed back
    /// into the sensitivity.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Loaded can fire again when the card re-enters the tree; this limits the automatic load to
    /// the first time, and later reloads go through Refresh_Click.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// True when the source card is hidden in favour of the saved main; PaintMain resets it
    /// whenever no main exists.
    /// </summary>
    private bool _folded;
    /// <summary>
    /// Inner TextBox of SensBox's template, set in SensBox_Loaded; while null, the separator
    /// handling does nothing.
    /// </summary>
    private TextBox? _sensInput;
    /// <summary>
    /// Guards the TextChanging handler against reacting to text that this class writes itself.
    /// </summary>
    private bool _rewriting;
    private IReadOnlyList<SensGame> _games = System.Array.Empty<SensGame>();

    public SensCalcCard()
    {
        InitializeComponent();
        // The load task is discarded, so the constructor and Loaded do not wait for the data.
        Loaded += (_, _) => { if (!_loaded) { _loaded = true; _ = LoadAsync(false); } };
    }

    private async Task LoadAsync(bool force)
    {
        StatusText.Text = CoreStrings.Get("sens_loading");
        // force is passed straight through; Refresh_Click passes true and the first load passes
        // false.
        IReadOnlyList<SensGame> games = await SensCalcData.LoadAsync(force);
        Fill(games);
        StatusText.Text = games.Count == 0 ? CoreStrings.Get("sens_no_data") : string.Format(CoreStrings.Get("sens_games_count"), games.Count);
    }

    private void Fill(IReadOnlyList<SensGame> games)
    {
        _syncing = true;
        // Names are captured before ItemsSource is replaced so a refresh keeps the same games; on
        // first load nothing is selected, and the stored name or the default is used.
        string from = (FromGame.SelectedItem as SensGame)?.Name ?? Read("SensFromGame", "Counter-Strike 2");
        string to = (ToGame.SelectedItem as SensGame)?.Name ?? Read("SensToGame", "Valorant");
        _games = games;
        FromGame.ItemsSource = games; ToGame.ItemsSource = games;
        // Fallback chain: the remembered name, then a prefix match on "Counter-Strike", then the
        // first game. The To side falls back to the second game, so with a single game it stays
        // null and Calculate shows dashes.
        FromGame.SelectedItem = Find(from) ?? Find("Counter-Strike") ?? games.FirstOrDefault();
        ToGame.SelectedItem = Find(to) ?? Find("Valorant") ?? games.Skip(1).FirstOrDefault();
        // Stored values fill only boxes that are still empty (NaN), so a refresh keeps what the
        // user typed.
        if (double.IsNaN(SensBox.Value)) SensBox.Value = ReadNumber("SensValue", 1);
        if (double.IsNaN(FromDpi.Value)) FromDpi.Value = ReadNumber("SensFromDpi", 800);
        if (double.IsNaN(ToDpi.Value)) ToDpi.Value = ReadNumber("SensToDpi", 800);
        // FillFov rebuilds a list only when the game differs from its Tag, so a refresh of the
        // same games leaves the chosen FOV alone.
        FillFov(FromGame, FromFovWrap, FromFov, (int)ReadNumber("SensFromFov", 0));
        FillFov(ToGame, ToFovWrap, ToFov, (int)ReadNumber("SensToFov", 0));
        _syncing = false;
        // The fold state is restored only when a main exists; ApplyMain recalculates and saves on
        // its own, otherwise Calculate runs directly.
        _folded = HasMain() && Read("SensSourceFolded", "") == "1";
        if (_folded) ApplyMain(); else Calculate();
        ApplyFold();
        PaintMain();
    }

    /// <summary>
    /// An exact case-insensitive match wins, else the first name that starts with the text, e.g.
    /// "Counter-Strike" finds "Counter-Strike 2". Blank input returns null, because an empty prefix
    /// would match every game.
    /// </summary>
    private SensGame? Find(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        return _games.FirstOrDefault(g => string.Equals(g.Name, name, System.StringComparison.OrdinalIgnoreCase))
            ?? _games.FirstOrDefault(g => g.Name.StartsWith(name, System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The picker lists every integer from MinFov to MaxFov inclusive, e.g. 80..110 gives 31 items.
    /// Tag records the game the list was built for; callers clear it to force a rebuild. wanted is
    /// kept only if it lies in range, else DefaultFov is chosen.
    /// </summary>
    private static void FillFov(ComboBox gameBox, FrameworkElement wrap, ComboBox fovBox, int wanted)
    {
        SensGame? game = gameBox.SelectedItem as SensGame;
        if (game == null || !game.HasFov || game.MaxFov < game.MinFov)
        {
            wrap.Visibility = Visibility.Collapsed;
            fovBox.ItemsSource = null;
            return;
        }
        wrap.Visibility = Visibility.Visible;
        var items = Enumerable.Range(game.MinFov, game.MaxFov - game.MinFov + 1).ToList();
        if (fovBox.Tag as string != game.Name)
        {
            fovBox.Tag = game.Name;
            fovBox.ItemsSource = items;
            fovBox.SelectedItem = items.Contains(wanted) ? wanted : game.DefaultFov;
        }
    }

    /// <summary>
    /// Yields 0 when no FOV is chosen, including when the picker is hidden.
    /// </summary>
    private static int Fov(ComboBox box) => box.SelectedItem is int v ? v : 0;

    private void Game_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_syncing) return;
        _syncing = true;
        // Passing 0 lets a newly chosen game fall to its DefaultFov; the side whose game did not
        // change keeps its list and selection.
        FillFov(FromGame, FromFovWrap, FromFov, 0); FillFov(ToGame, ToFovWrap, ToFov, 0);
        _syncing = false;
        Calculate(); Save();
    }

    /// <summary>
    /// Typed with an object argument so one handler can serve the different value-changed events of
    /// the inputs.
    /// </summary>
    private void Input_Changed(object sender, object e)
    {
        if (_syncing) return;
        Calculate(); Save();
    }

    private void Calculate()
    {
        double sens = SensBox.Value;
        double fromDpi = FromDpi.Value;
        double toDpi = ToDpi.Value;
        // The !(x > 0) form also rejects NaN from an empty NumberBox, so an empty box shows dashes
        // instead of a number.
        if (FromGame.SelectedItem is not SensGame fromGame || ToGame.SelectedItem is not SensGame toGame || !(sens > 0) || !(fromDpi > 0) || !(toDpi > 0))
        {
            ResultText.Text = "-";
            EdpiBefore.Text = "-";
            EdpiAfter.Text = "-";
            Cm360Text.Text = "-";
            return;
        }
        double converted = SensCalcData.Convert(sens, fromGame, Fov(FromFov), toGame, Fov(ToFov), fromDpi, toDpi);
        string rounded = SensCalcData.Round(converted);
        ResultText.Text = rounded.Length > 0 ? rounded : "-";
        // eDPI is DPI times sensitivity, e.g. 800 × 1.13 = 904.
        EdpiBefore.Text = System.Math.Round(fromDpi * sens).ToString(System.Globalization.CultureInfo.CurrentCulture);
        EdpiAfter.Text = double.IsFinite(converted) ? System.Math.Round(toDpi * converted).ToString(System.Globalization.CultureInfo.CurrentCulture) : "-";
        // cm/360 is computed from the source side alone, using the yaw for the source game and its
        // FOV.
        double cm = SensCalcData.Cm360(fromDpi, sens, SensCalcData.Yaw(fromGame, Fov(FromFov)));
        if (double.IsFinite(cm) && cm > 0)
        {
            Cm360Text.Text = cm.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + " cm";
            _syncing = true;
            // The slider spans 5 to 100, so a 150 cm result reads "150.0 cm" in the text while the
            // slider sits at 100.
            Cm360Slider.Value = System.Math.Clamp(cm, 5, 100);
            _syncing = false;
        }
        else Cm360Text.Text = CoreStrings.Get("sens_cm360_infinite");
    }

    private void Cm360Slider_Changed(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_syncing || FromGame.SelectedItem is not SensGame g || !(FromDpi.Value > 0)) return;
        // Inverse of Calculate: the slider's centimetres give a source sensitivity for the current
        // DPI and yaw, rounded the same way as the result text.
        double s = SensCalcData.SensFromCm360(e.NewValue, FromDpi.Value, SensCalcData.Yaw(g, Fov(FromFov)));
        if (!double.IsFinite(s) || s <= 0) return;
        _syncing = true;
        SensBox.Value = double.Parse(SensCalcData.Round(s), System.Globalization.CultureInfo.InvariantCulture);
        _syncing = false;
        Calculate(); Save();
    }

    private void Swap_Click(object sender, RoutedEventArgs e)
    {
        if (FromGame.SelectedItem is not SensGame fromGame || ToGame.SelectedItem is not SensGame toGame) return;
        // The conversion is taken before anything moves, so after the swap the new source
        // sensitivity is the old result.
        double converted = SensCalcData.Convert(SensBox.Value, fromGame, Fov(FromFov), toGame, Fov(ToFov), FromDpi.Value, ToDpi.Value);
        int fromFov = Fov(FromFov), toFov = Fov(ToFov);
        double fromDpi = FromDpi.Value;
        _syncing = true;
        FromGame.SelectedItem = toGame; ToGame.SelectedItem = fromGame;
        FromDpi.Value = ToDpi.Value; ToDpi.Value = fromDpi;
        // Clearing both Tags forces both FOV lists to be rebuilt even when the game is the same,
        // so each side takes the other's previous FOV.
        FromFov.Tag = null; ToFov.Tag = null;
        FillFov(FromGame, FromFovWrap, FromFov, toFov); FillFov(ToGame, ToFovWrap, ToFov, fromFov);
        // If the conversion is not a finite positive number, the old sensitivity stays in the box.
        if (double.IsFinite(converted) && converted > 0) SensBox.Value = double.Parse(SensCalcData.Round(converted), System.Globalization.CultureInfo.InvariantCulture);
        _syncing = false;
        Calculate(); Save();
    }

    private async void Copy_Click(object sender, RoutedEventArgs e)
    {
        string text = ResultText.Text;
        // The dash placeholder and an empty result are never copied.
        if (text == "-" || text == "") return;
        Windows.ApplicationModel.DataTransfer.DataPackage package = new();
        package.SetText(text);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        CopyGlyph.Glyph = "\uE73E";
        CopyText.Text = CoreStrings.Get("sens_copied");
        // The button shows its copied state for 1.4 seconds and then reverts.
        await System.Threading.Tasks.Task.Delay(1400);
        CopyGlyph.Glyph = "\uE8C8";
        CopyText.Text = CoreStrings.Get("sens_copy");
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await LoadAsync(true);
    }

    /// <summary>
    /// Stores the current source side as the main; the game name is written directly because Write
    /// only takes numbers.
    /// </summary>
    private void SaveMain_Click(object sender, RoutedEventArgs e)
    {
        SensGame? g = FromGame.SelectedItem as SensGame;
        if (g == null || !(SensBox.Value > 0) || !(FromDpi.Value > 0)) return;
        try
        {
            UserDataVault.UpsertSettingValue("SensMainGame", g.Name);
            Write("SensMainValue", SensBox.Value);
            Write("SensMainDpi", FromDpi.Value);
            Write("SensMainFov", Fov(FromFov));
        }
        catch { return; }
        PaintMain();
    }

    private void LoadMain_Click(object sender, RoutedEventArgs e) => ApplyMain();

    private void Fold_Click(object sender, RoutedEventArgs e)
    {
        if (!HasMain()) return;
        // Folding loads the main into the source side; unfolding leaves the current values in
        // place.
        _folded = !_folded;
        if (_folded) ApplyMain();
        try { UserDataVault.UpsertSettingValue("SensSourceFolded", _folded ? "1" : "0"); } catch { }
        ApplyFold();
    }

    private void ApplyMain()
    {
        // Nothing changes unless the stored game resolves through Find and both the stored value
        // and DPI are positive.
        SensGame? game = Find(Read("SensMainGame", ""));
        if (game == null) return;
        double sens = ReadNumber("SensMainValue", 0);
        double dpi = ReadNumber("SensMainDpi", 0);
        if (!(sens > 0) || !(dpi > 0)) return;
        int fov = (int)ReadNumber("SensMainFov", 0);
        _syncing = true;
        FromGame.SelectedItem = game;
        // Clearing Tag makes the stored FOV apply even when the main game is already selected.
        FromFov.Tag = null;
        FillFov(FromGame, FromFovWrap, FromFov, fov);
        SensBox.Value = sens;
        FromDpi.Value = dpi;
        _syncing = false;
        // Ending with Save makes the main's values the current stored source settings as well.
        Calculate(); Save();
    }

    private void ApplyFold()
    {
        SourceCard.Visibility = _folded ? Visibility.Collapsed : Visibility.Visible;
        FoldGlyph.Glyph = _folded ? "\uE70D" : "\uE70E";
        string key = _folded ? "sens_main_unfold" : "sens_main_fold";
        string fallback = _folded ? "Show source" : "Collapse source";
        FoldText.Text = CoreStrings.Get(key, fallback);
        // The button's accessible name follows its label, so it changes with the fold state.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(FoldBtn, FoldText.Text);
    }

    private void PaintMain()
    {
        bool has = HasMain();
        LoadMainBtn.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        FoldBtn.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        // Without a main, both buttons are hidden and the card is forced unfolded, so the source
        // inputs stay reachable.
        if (!has) { _folded = false; SourceCard.Visibility = Visibility.Visible; MainSummary.Text = CoreStrings.Get("sens_main_empty", "Save the sensitivity you convert from. For example CS2 1.13."); MainSummary.Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SwMutedBrush"]; return; }
        string game = Read("SensMainGame", "");
        // The value shows up to four decimals and the DPI is rounded, e.g. "Counter-Strike 2  ·
        // 1.13  ·  800 DPI".
        string sens = ReadNumber("SensMainValue", 0).ToString("0.####", System.Globalization.CultureInfo.CurrentCulture);
        string dpi = System.Math.Round(ReadNumber("SensMainDpi", 0)).ToString(System.Globalization.CultureInfo.CurrentCulture);
        MainSummary.Text = game + "  ·  " + sens + "  ·  " + dpi + " DPI";
        MainSummary.Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SwFgBrush"];
        ApplyFold();
    }

    private static bool HasMain()
    {
        // The stored DPI is not checked here; ApplyMain checks it before applying.
        if (Read("SensMainGame", "").Length == 0) return false;
        return ReadNumber("SensMainValue", 0) > 0;
    }

    private void SensBox_Loaded(object sender, RoutedEventArgs e)
    {
        // The default formatter parses by culture on every keystroke and rejects a decimal
        // typed with the other separator; the flexible one accepts "." and "," and a
        // trailing separator.
        SensBox.NumberFormatter = new SensFlexFormatter();
        // ApplyTemplate builds the template now, so the inner TextBox exists for the search.
        SensBox.ApplyTemplate();
        _sensInput = FindTextBox(SensBox);
        if (_sensInput == null) return;
        _sensInput.TextChanging += SensInput_TextChanging;
        SensBox.PreviewKeyDown += SensBox_PreviewKeyDown;
    }

    private void SensInput_TextChanging(TextBox sender, TextBoxTextChangingEventArgs args)
    {
        if (_rewriting) return;
        // The separator that does not match this PC's settings is read by the culture
        // parser as a thousands group and dropped, so "800.5" would become 8005.
        // Rewrite the field onto the expected separator while typing; only touches
        // input that carries the wrong one or more than one separator.
        char dec = DecimalChar();
        char wrong = dec == ',' ? '.' : ',';
        string text = sender.Text ?? "";
        // Only the wrong separator or a second separator triggers a rewrite. With ',' as the
        // culture's separator, "800.5" becomes "800,5" and "1,2,3" becomes "1,23".
        if (!text.Contains(wrong) && text.Count(c => c == dec) <= 1) return;
        _rewriting = true;
        int caret = sender.SelectionStart;
        sender.Text = OneSeparator(text, dec, wrong);
        // The caret is clamped because the rewrite can shorten the text.
        sender.SelectionStart = System.Math.Min(caret, sender.Text.Length);
        _rewriting = false;
    }

    private void SensBox_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (_sensInput == null) return;
        char dec = DecimalChar();
        // The numpad decimal key and the period key type '.', the comma key (188) types ',';
        // either one stands for this culture's decimal separator.
        bool isDecKey = e.Key == VirtualKey.Decimal || (int)e.Key == 190;
        bool isCommaKey = (int)e.Key == 188;
        if (!isDecKey && !isCommaKey) return;
        // which is the char code of the separator the key would type; when it already matches the
        // culture, the key is left to the box.
        int which = isDecKey ? 46 : 44;
        if (which == dec) return;
        e.Handled = true;
        // The key is swallowed either way, so a field that already has a separator never gets a
        // second one.
        if (_sensInput.Text?.Contains(dec) == true) return;
        int start = _sensInput.SelectionStart;
        int len = _sensInput.SelectionLength;
        string text = _sensInput.Text ?? "";
        // A caret outside the text falls back to appending at the end.
        if (start < 0 || start > text.Length) start = text.Length;
        _rewriting = true;
        // The typed separator replaces any selected text.
        _sensInput.Text = text.Remove(start, System.Math.Min(len, text.Length - start)).Insert(start, dec.ToString());
        _sensInput.SelectionStart = start + 1;
        _rewriting = false;
    }

    private static char DecimalChar()
    {
        string d = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
        // Only the first character of the culture's separator is used, and '.' is used if the
        // separator is empty.
        return d.Length > 0 ? d[0] : '.';
    }

    /// <summary>
    /// Maps other to dec and keeps only the first separator, e.g. "1.2,3" with dec '.' gives
    /// "1.23".
    /// </summary>
    private static string OneSeparator(string text, char dec, char other)
    {
        var sb = new System.Text.StringBuilder(text.Length);
        bool seen = false;
        foreach (char c in text)
        {
            char ch = c == other ? dec : c;
            if (ch == dec)
            {
                if (seen) continue;
                seen = true;
            }
            sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Depth-first search that returns the first TextBox in child order.
    /// </summary>
    private static TextBox? FindTextBox(DependencyObject root)
    {
        int count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i);
            if (child is TextBox tb) return tb;
            TextBox? inner = FindTextBox(child);
            if (inner != null) return inner;
        }
        return null;
    }

    /// <summary>
    /// Vault errors are ignored; non-finite values are skipped by Write, so an empty box keeps the
    /// previously stored value.
    /// </summary>
    private void Save()
    {
        try
        {
            if (FromGame.SelectedItem is SensGame fg) UserDataVault.UpsertSettingValue("SensFromGame", fg.Name);
            if (ToGame.SelectedItem is SensGame tg) UserDataVault.UpsertSettingValue("SensToGame", tg.Name);
            Write("SensValue", SensBox.Value);
            Write("SensFromDpi", FromDpi.Value);
            Write("SensToDpi", ToDpi.Value);
            Write("SensFromFov", Fov(FromFov));
            Write("SensToFov", Fov(ToFov));
        }
        catch { }
    }

    private static void Write(string key, double value)
    {
        // Invariant culture makes the stored text parse in ReadNumber regardless of the PC's
        // culture.
        if (double.IsFinite(value)) UserDataVault.UpsertSettingValue(key, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    private static string Read(string key, string fallback)
    {
        try
        {
            // An uninitialised vault, a missing or empty value, or an exception all yield the
            // fallback.
            string value = UserDataVault.IsInitialized ? (UserDataVault.GetSettingValue(key) ?? "") : "";
            return value.Length > 0 ? value : fallback;
        }
        catch { return fallback; }
    }

    private static double ReadNumber(string key, double fallback)
    {
        // Unparsable, zero or negative values yield the fallback, so a stored FOV of 0 reads back
        // as the fallback.
        if (!double.TryParse(Read(key, ""), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value) || !(value > 0)) return fallback;
        return value;
    }
}
