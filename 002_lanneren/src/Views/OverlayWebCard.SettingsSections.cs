/*
 * Builds the card's Settings sections for extensions, import from another browser and the default
 * browser, along with the page's move prompt and the overflow menu. ExtSection routes the text
 * box, the file and folder pickers and the consent panel into one install closure kept in
 * _extInstall. After consent, that closure calls itself again with a force suffix. ImportSection
 * and the prompt's cards both run ImportAsync, which reads the source's data on a worker thread
 * and returns a one-line summary. MoveCta keeps that line in _ctaStatus, and the prompt shows it
 * after RefreshAll rebuilds it. OpenSettingsAt can preselect a source through the _importPick
 * picker that ImportSection stores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Services;

namespace lanneren.Views;

/// <summary>The embedded browser card: toolbar, address bar and the web view itself.</summary>
public sealed partial class OverlayWebCard
{
  /// <summary>An extension's Settings section: store search (or a direct CRX/ZIP path or
  /// folder) to install from - signed packages preferred, unsigned accepted with a warning. The
  /// InPrivate session does not load extensions, but the surface stays the same.</summary>
  private FrameworkElement ExtSection()
  {
    var stack = new StackPanel { Spacing = 8, Children = { Hint("overlay_web_ext_hint") } };
    var input = new TextBox { PlaceholderText = LangExtension.Get("overlay_web_ext_input"), Width = ChatWidth };
    AutomationProperties.SetAutomationId(input, "WebExtInput");
    AutomationProperties.SetName(input, LangExtension.Get("overlay_web_ext_input"));
    var add = new Button { Content = LangExtension.Get("overlay_web_ext_add"), Style = Res("SwAccentButton") as Style };
    AutomationProperties.SetAutomationId(add, "WebExtAdd");
    var status = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Brush("SwMutedBrush") };
    AutomationProperties.SetAutomationId(status, "WebExtStatus");
    // An error paints the status in the danger brush, and any later non-error call puts the muted
    // brush back, so the colour always matches the latest message.
    void ShowStatus(string message, bool error)
    {
      status.Text = message;
      status.Foreground = Brush(error ? "SwDangerBrush" : "SwMutedBrush");
    }
    var inputRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
    inputRow.Children.Add(input);
    inputRow.Children.Add(add);
    stack.Children.Add(inputRow);
    var pickFile = new Button { Content = LangExtension.Get("overlay_web_ext_from_file", "From file (ZIP / CRX)"), Style = Res("SwGhostButton") as Style };
    AutomationProperties.SetAutomationId(pickFile, "WebExtFromFile");
    var pickFolder = new Button { Content = LangExtension.Get("overlay_web_ext_from_folder", "From folder"), Style = Res("SwGhostButton") as Style };
    AutomationProperties.SetAutomationId(pickFolder, "WebExtFromFolder");
    var sourceRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
    sourceRow.Children.Add(pickFile);
    sourceRow.Children.Add(pickFolder);
    // The store shortcut is added only outside the private session; the file and folder pickers
    // appear in both.
    if (!_private)
      sourceRow.Children.Add(StoreButton("overlay_web_ext_store", "https://chromewebstore.google.com/", "WebExtStore"));
    stack.Children.Add(sourceRow);
    stack.Children.Add(status);
    // Unsigned packages need one explicit yes.
    var consent = new Border
    {
      Visibility = Visibility.Collapsed,
      Padding = new Thickness(12),
      CornerRadius = new CornerRadius(8),
      BorderThickness = new Thickness(1),
      BorderBrush = Brush("SwWarnBrush"),
      Background = Brush("SwWarnSoftBrush"),
    };
    AutomationProperties.SetAutomationId(consent, "WebExtConsent");
    stack.Children.Add(consent);
    var list = new StackPanel { Spacing = 4 };
    stack.Children.Add(list);
    var update = new Button { Content = LangExtension.Get("overlay_web_ext_update"), Style = Res("SwGhostButton") as Style };
    var fromChrome = new Button { Content = LangExtension.Get("overlay_web_ext_chrome", "Move settings from Chrome"), Style = Res("SwGhostButton") as Style };
    AutomationProperties.SetAutomationId(fromChrome, "WebExtFromChrome");
    fromChrome.Click += (_, _) => PromptSettingsImport();
    var extFoot = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
    extFoot.Children.Add(update);
    if (!_private)
      extFoot.Children.Add(fromChrome);
    stack.Children.Add(extFoot);

    add.Click += (_, _) =>
    {
      ShowStatus("", false);
      // ParseRef returns either an error message as a string or a reference. A string is shown as
      // an error and nothing is installed; any other result goes to the install closure through
      // ToString.
      var parsed = OverlayWebStore.ParseRef(input.Text);
      if (parsed is string message)
      {
        ShowStatus(message, true);
        return;
      }
      _extInstall(parsed.ToString());
      // The box is cleared without waiting for the install closure to finish.
      input.Text = "";
    };
    pickFile.Click += async (_, _) =>
    {
      // A null path shows an error only when the paired view reports a PickError; otherwise the
      // status is left as it was.
      var path = await WebView.PickPathAsync(PickerMode.File, new[] { ".crx", ".zip" });
      if (path != null) _extInstall(path);
      else if (WebView.Pair?.PickError is { } error) ShowStatus(error, true);
    };
    pickFolder.Click += async (_, _) =>
    {
      var path = await WebView.PickPathAsync(PickerMode.Folder);
      if (path != null) _extInstall(path);
      else if (WebView.Pair?.PickError is { } error) ShowStatus(error, true);
    };
    // The click handlers above read this field when clicked, not when built, so assigning it here
    // still reaches them. Each build of the section replaces the closure with one bound to that
    // build's status, list and consent controls.
    _extInstall = async value =>
    {
      ShowStatus(LangExtension.Get("overlay_web_ext_installing"), false);
      // Only Add is disabled while installing. The finally turns it back on even when InstallAsync
      // throws.
      add.IsEnabled = false;
      try
      {
        switch (await OverlayWeb.InstallAsync(value))
        {
          case OverlayExtInstall.Installed ok:
            ShowStatus(ok.Unsigned
              ? string.Format(LangExtension.Get("overlay_web_ext_unsigned"), ok.Name)
              : string.Format(LangExtension.Get("overlay_web_ext_installed"), ok.Name), false);
            FillExtList(list);
            break;
          case OverlayExtInstall.NeedsConsent need:
            // Detail is appended after " - " only when it is non-empty.
            ShowStatus(string.IsNullOrEmpty(need.Detail) ? need.Message : need.Message + " - " + need.Detail, true);
            // The consent panel is built only when the result carries an unsigned package;
            // otherwise only the status message appears.
            if (need.Unsigned != null)
            {
              // Signed installs reuse the store consent: same surface, same vocabulary.
              consent.Child = Consent(
                LangExtension.Get("overlay_web_consent_title"),
                string.Format(LangExtension.Get(need.Force ? "overlay_web_consent_force" : "overlay_web_ext_unsigned_need"),
                  need.Unsigned.Name),
                TitlePermissions(need.Unsigned.Permissions, false),
                LangExtension.Get("overlay_web_consent_add"),
                () => _extInstall(value + (value.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? " force" : ":force")));
              consent.Visibility = Visibility.Visible;
            }
            break;
          case OverlayExtInstall.Failed fail:
            ShowStatus(fail.Message, true);
            break;
        }
      }
      finally
      {
        add.IsEnabled = true;
      }
    };
    // UpdateAllAsync is given the store's ConsentNeed as its resolver. Its returned text replaces
    // the checking message as a non-error status, and the list is rebuilt afterwards.
    update.Click += async (_, _) =>
    {
      ShowStatus(LangExtension.Get("overlay_web_store_update_checking"), false);
      update.IsEnabled = false;
      ShowStatus(await OverlayWeb.UpdateAllAsync(resolver: OverlayWebStore.ConsentNeed), false);
      update.IsEnabled = true;
      FillExtList(list);
    };
    // The list is filled once when the section is built; installs and updates refill it later.
    FillExtList(list);
    return stack;
  }

  /// <summary>Imports a source's bookmark tree and returns how many entries were taken over.</summary>
  private static int ImportTree(OverlayWebImport.Source source)
  {
    // Runs on the calling thread and returns ImportMarks' count; the folder list is passed along,
    // but its size is not reported.
    var (bookmarks, folders) = OverlayWebImport.Bookmarks(source);
    return OverlayWebPrefs.ImportMarks(bookmarks, folders);
  }

  /// <summary>Runs one import: bookmarks and history when asked, then the source's extensions.
  /// Returns a one-line summary.</summary>
  private static async Task<string> ImportAsync(OverlayWebImport.Source source, bool marks, bool history)
  {
    int bookmarked = 0, folders = 0, names = 0, info = 0, missing = 0;
    if (marks)
    {
      // The read runs on a worker thread; ImportMarks runs after the await. folders counts the
      // folders as read, not as imported.
      var (bookmarks, folderList) = await Task.Run(() => OverlayWebImport.Bookmarks(source));
      bookmarked = OverlayWebPrefs.ImportMarks(bookmarks, folderList);
      folders = folderList.Count;
    }

    if (history)
    {
      // renamed is the constant 0 in this tuple, so names stays 0 and the names clause below is
      // not added by this method.
      var (added, renamed) = (await Task.Run(() => OverlayWebImport.History(source)), 0);
      names = renamed;
      info = OverlayWebPrefs.ImportHistory(added);
    }

    var imported = 0;
    // Extensions are imported on every run, whatever the bookmark and history flags say; a run
    // with both false imports only extensions. The source's files are read on a worker thread;
    // the installs stay on the UI thread, which the engine's views (AnyCore) belong to.
    foreach (var found in source.Firefox ? new List<OverlayWebImport.Found>() : await Task.Run(() => OverlayWebImport.Extensions(source)))
    {
      // Every result other than Installed counts as missing, NeedsConsent included. For example, 5
      // found with 3 installed, 1 needing consent and 1 failed gives imported 3 and missing 2.
      if (await OverlayWeb.InstallAsync(found.StoreId) is not OverlayExtInstall.Installed) missing++;
      else imported++;
    }

    // Bookmarks with no folders take the plain message, which shows the bookmark count alone.
    var summary = bookmarked == 0 ? ""
      : string.Format(LangExtension.Get(folders > 0 ? "overlay_web_import_done_folders" : "overlay_web_import_done_marks"),
          bookmarked, folders);
    // Only the history clause checks for an empty summary before its space. The clauses after it
    // always add one, so a run that only installs extensions returns text with a leading space.
    if (info > 0) summary += (summary == "" ? "" : " ") + string.Format(LangExtension.Get("overlay_web_history_done"), info);
    if (names > 0) summary += " " + string.Format(LangExtension.Get("overlay_web_names_done"), names);
    if (imported > 0) summary += " " + string.Format(LangExtension.Get("overlay_web_ext_done"), imported);
    if (missing > 0) summary += " " + string.Format(LangExtension.Get("overlay_web_ext_missing"), missing);
    return summary;
  }

  /// <summary>Settings section: pick another browser and move its bookmarks, via the shared
  /// OverlayWebImport helper.</summary>
  private FrameworkElement ImportSection()
  {
    var panel = new StackPanel { Spacing = 8 };
    panel.Children.Add(Hint("overlay_web_import_hint"));
    // With no sources, the section shows the none hint and returns before creating the picker, so
    // _importPick is not set by this build.
    var sources = OverlayWebImport.Sources();
    if (sources.Count == 0)
    {
      panel.Children.Add(Hint("overlay_web_import_none"));
      return panel;
    }
    var pick = new ComboBox { MinWidth = 220 };
    foreach (var source in sources) pick.Items.Add(source.Name);
    pick.SelectedIndex = 0;
    AutomationProperties.SetAutomationId(pick, "WebImportSource");
    // Kept so that OpenSettingsAt can preselect a source by index.
    _importPick = pick;
    var go = new Button { Content = LangExtension.Get("overlay_web_import_go", "Import"), Style = Res("SwAccentButton") as Style };
    AutomationProperties.SetAutomationId(go, "WebImportGo");
    var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
    row.Children.Add(pick);
    row.Children.Add(go);
    panel.Children.Add(row);
    var marks = new CheckBox { Content = LangExtension.Get("overlay_web_import_marks", "Bookmarks"), IsChecked = true };
    var histCheck = new CheckBox { Content = LangExtension.Get("overlay_web_import_history", "History"), IsChecked = true };
    var checks = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
    checks.Children.Add(marks);
    checks.Children.Add(histCheck);
    panel.Children.Add(checks);
    var status = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Brush("SwMutedBrush") };
    AutomationProperties.SetAutomationId(status, "WebImportStatus");
    panel.Children.Add(status);
    var exts = new StackPanel { Spacing = 4 };
    panel.Children.Add(exts);
    pick.SelectionChanged += (_, _) =>
    {
      status.Text = "";
      // sources is the list captured when the section was built, so SelectedIndex points into the
      // same list the items came from.
      FillExtRows(exts, sources[pick.SelectedIndex]);
    };
    FillExtRows(exts, sources[0]);
    go.Click += async (_, _) =>
    {
      // At least one box must be ticked. This stops ImportAsync from running with both flags
      // false, which would import only extensions.
      if (!marks.IsChecked.GetValueOrDefault() && !histCheck.IsChecked.GetValueOrDefault())
      {
        status.Text = LangExtension.Get("overlay_web_import_pick");
        return;
      }
      go.IsEnabled = false;
      status.Text = LangExtension.Get("overlay_web_import_working");
      // The source is captured before the await, so the failure message names the source that
      // actually ran.
      var source = sources[pick.SelectedIndex];
      try
      {
        // The import reads the source's files on a worker thread (ImportAsync); the checkbox
        // states are read here on the UI thread before the work starts.
        status.Text = await ImportAsync(
          source, marks.IsChecked.GetValueOrDefault(), histCheck.IsChecked.GetValueOrDefault());
        // The catch absorbs any exception from the import and shows it with the source name; go is
        // enabled again in both paths.
        RefreshAll();
      }
      catch (Exception ex) { status.Text = string.Format(LangExtension.Get("overlay_web_import_failed_from"), source.Name, ex.Message); }
      go.IsEnabled = true;
    };
    return panel;
  }

  /// <summary>Default-browser settings: one button registers the links, then opens Default apps.</summary>
  private static FrameworkElement DefaultSection()
  {
    var panel = new StackPanel { Spacing = 8 };
    // IsDefault is read once at build; the hint, caption and style all follow from it, and the
    // section does not change after the click.
    bool on = OverlayWebDefault.IsDefault();
    panel.Children.Add(Hint(on ? "overlay_web_default_on" : "overlay_web_default_hint"));
    var button = new Button
    {
      Content = LangExtension.Get(on ? "overlay_web_default_change" : "overlay_web_default_set"),
      Style = Res(on ? "SwGhostButton" : "SwAccentButton") as Style,
    };
    AutomationProperties.SetAutomationId(button, "WebDefaultSet");
    // MoveCta's default card makes the same call.
    button.Click += (_, _) => OverlayWebDefault.RegisterAndOpenSettings();
    panel.Children.Add(button);
    return panel;
  }

  /// <summary>A ghost button with an icon and a caption that opens a store page in the card.</summary>
  private Button StoreButton(string key, string url, string automationId)
  {
    var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
    content.Children.Add(new FontIcon
    {
      Glyph = "\uE719",
      FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
      FontSize = 14,
      Foreground = Brush("SwAccBrush"),
      VerticalAlignment = VerticalAlignment.Center,
    });
    content.Children.Add(new TextBlock { Text = LangExtension.Get(key), VerticalAlignment = VerticalAlignment.Center });
    var button = new Button { Content = content, Style = Res("SwGhostButton") as Style };
    AutomationProperties.SetAutomationId(button, automationId);
    // The store page opens inside this card rather than in an outside browser.
    button.Click += (_, _) => NavigateTo(url);
    return button;
  }

  /// <summary>Opens the Settings overlay on one category; an import source can be preselected.</summary>
  private void OpenSettingsAt(string category, Func<FrameworkElement> section, int source = -1)
  {
    // The category is set first so it is in place when OpenSettings runs.
    _settingsCat = category;
    OpenSettings();
    // The default -1 skips preselection, as does an index outside the picker's current items.
    // Setting SelectedIndex fires the picker's SelectionChanged, which clears the status and
    // rebuilds the extension rows.
    if (source >= 0 && _importPick != null && source < _importPick.Items.Count)
      _importPick.SelectedIndex = source;
    // The settings content is refreshed at low priority, after the dispatcher's pending work;
    // TryEnqueue's result is not checked.
    DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
    {
      RefreshSettings(section);
    });
  }

  /// <summary>The page's "move from another browser" prompt until dismissed: one-click imports
  /// from the detected sources plus extension and store shortcuts.</summary>
  private FrameworkElement MoveCta()
  {
    // A null result means no prompt in overlay mode, in the private session, or once Hide has been
    // pressed.
    if (_overlay || _private || OverlayWebPrefs.MoveHidden) return null;
    var cards = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center };
    List<OverlayWebImport.Source> sources;
    // Any exception from Sources is treated as no sources, so the default, extension and store
    // cards still appear.
    try { sources = OverlayWebImport.Sources(); } catch { sources = new(); }
    // At most three import cards, from the first three sources in Sources order. Each card
    // disables itself, imports bookmarks and history, and stores the summary for the rebuilt
    // prompt.
    foreach (var src in sources.Take(3))
      cards.Children.Add(CtaCard("\uE896", string.Format(LangExtension.Get("overlay_web_cta_import", "Import from {0}"), src.Name),
        "WebCtaImport_" + src.Key, async card =>
      {
        card.IsEnabled = false;
        _ctaStatus = await ImportAsync(src, true, true);
        RefreshAll();
      }));
    if (!OverlayWebDefault.IsDefault())
      cards.Children.Add(CtaCard("\uE774", LangExtension.Get("overlay_web_cta_default", "Set as the default browser"),
        "WebCtaDefault", _ => OverlayWebDefault.RegisterAndOpenSettings()));

    // This is the index of the first non-Firefox source in this snapshot. The card calls Sources
    // again when clicked and takes the element at that index, or null if the list has become
    // shorter.
    int withExtensions = sources.FindIndex(s => !s.Firefox);
    cards.Children.Add(CtaCard("\uEA86", LangExtension.Get("overlay_web_cta_ext", "Add extensions"),
      "WebCtaExt", async card =>
    {
      card.IsEnabled = false;
      var source = withExtensions >= 0 ? OverlayWebImport.Sources().ElementAtOrDefault(withExtensions) : null;
      // With both flags false, ImportAsync installs only the source's extensions.
      var summary = source == null ? "" : await ImportAsync(source, false, false);
      // Trim removes the space left by an empty summary. With no source, the text is the plain
      // extension hint.
      _ctaStatus = $"{summary} {LangExtension.Get(source == null
        ? "overlay_web_ext_hint" : "overlay_web_cta_ext_later")}".Trim();
      RefreshAll();
    }));
    cards.Children.Add(CtaCard("\uE719", LangExtension.Get("overlay_web_cta_store", "Extensions and themes (Chrome Web Store)"),
      "WebCtaStore", _ => NavigateTo("https://chromewebstore.google.com/")));

    var title = new Grid { ColumnSpacing = 8 };
    title.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    title.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    title.Children.Add(new TextBlock
    {
      Text = LangExtension.Get("overlay_web_cta_title", "Move to the LanneRen browser"),
      FontSize = 14, FontFamily = Res("SwFontSemiBold") as FontFamily, Foreground = Brush("SwFgBrush"),
      VerticalAlignment = VerticalAlignment.Center,
    });
    var hide = new Button { Content = LangExtension.Get("overlay_web_cta_hide", "Hide"), Style = Res("SwGhostButton") as Style, FontSize = 12 };
    AutomationProperties.SetAutomationId(hide, "WebCtaHide");
    // Hiding also clears the status line, and the next build returns null at its first check.
    hide.Click += (_, _) => { OverlayWebPrefs.MoveHidden = true; _ctaStatus = null; RefreshAll(); };
    Grid.SetColumn(hide, 1);
    title.Children.Add(hide);
    var lead = new TextBlock
    {
      Text = LangExtension.Get("overlay_web_cta_lead", "Bookmarks, history and extensions from your current browser in one click. Passwords and sign-ins stay there - sign in once and the browser remembers you."),
      FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Brush("SwDimBrush"),
    };
    var panel = new StackPanel { Spacing = 8 };
    panel.Children.Add(title);
    panel.Children.Add(lead);
    panel.Children.Add(cards);
    // The status line stays across rebuilds until Hide clears it.
    if (_ctaStatus != null)
      panel.Children.Add(new TextBlock { Text = _ctaStatus, FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Brush("SwMutedBrush") });
    return new Border
    {
      Child = panel,
      MaxWidth = 640,
      Padding = new Thickness(16, 12, 16, 14),
      CornerRadius = new CornerRadius(10),
      Background = Brush("SwCardBrush"), BorderBrush = Brush("SwLineBrush"), BorderThickness = new Thickness(1),
    };
  }

  /// <summary>The overlay's flyout menu: new tab and window, the pinnable toolbar entries, page commands, settings.</summary>
  private Flyout MoreMenu()
  {
    var panel = new StackPanel { Spacing = 0, Width = 320 };
    // The presenter style gives the flyout the popup brush, a one-pixel line border and padding of
    // 4.
    var style = new Style(typeof(FlyoutPresenter));
    style.Setters.Add(new Setter(BackgroundProperty, Brush("SwPopupBrush")));
    style.Setters.Add(new Setter(BorderBrushProperty, Brush("SwLineBrush")));
    style.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(1)));
    style.Setters.Add(new Setter(PaddingProperty, new Thickness(4)));
    var flyout = new Flyout
    {
      Content = panel,
      FlyoutPresenterStyle = style,
      Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.BottomEdgeAlignedRight,
    };
    // The pinnable entries (WireMoreFlyout: the toolbar's pins that PaintNav reads), then the
    // page commands and the window's own items below them.
    WireMoreFlyout(flyout, panel);
    flyout.Opening += (_, _) =>
    {
      // These page commands are added in the Opening handler.
      Item(panel, "\uE948", "overlay_web_more_cookies", OpenCookies);
      Item(panel, "\uE8B1", "overlay_web_more_archive", Archive);
      // Export returns a line and a second value, and both are passed on to Tip.
      Item(panel, "\uE8A5", "overlay_web_more_export", () => { var (line, open) = Export(); Tip(line, open); });
      Item(panel, "\uE774", "overlay_web_more_saveas", SaveAs);
      // The close entry appears only in the private session.
      if (_private) Item(panel, "\uE8E5", "overlay_web_close", Close);
      Item(panel, "\uE946", "overlay_web_more_about", () => OverlayWeb.About());
    };
    return flyout;
  }
}
