/*
 * Builds the FiveM part of the game-optimization view: rows for installed Citizen files and for
 * mod entries with Remove and Install buttons, plus handlers that install a Citizen file picked
 * from a list, clear the FiveM cache and back up the mod folder. Mod installs and removals join a
 * file name onto the folder from optimizeGames.GetModPath through ResolvePathInModsFolder, which
 * rejects any result outside that folder. After a change, the view refreshes by re-running
 * Choose_Citizen_SelectionChanged or by calling _games.ListCfgFilesBorders for the selected game.
 * Errors are caught and shown through NotificationWindow.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Services;
using Windows.UI;

namespace lanneren.Views;

public sealed partial class OptimizeGamesV : UserControl
{
    /// <summary>
    /// Builds a one-line row with the file's name and a Remove button; the button deletes the file
    /// synchronously and then re-runs the Citizen selection handler, which does nothing unless a
    /// list item past the placeholder at index 0 is selected.
    /// </summary>
    private FrameworkElement CreateCitizenInstalledRow(string name, string filename)
    {
        var mainPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 5, 0, 5),
        };
        mainPanel.Children.Add(new TextBlock
        {
            Text = name,
            Foreground = new SolidColorBrush(Color.FromArgb(255, 228, 228, 228)),
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 20, 0),
        });
        var remove = new Button
        {
            Content = IsPl() ? "Usuń" : "Remove",
            Style = TryGetStyle("RemoveButton"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        remove.Click += (_, _) =>
        {
            try
            {
                var modsPath = optimizeGames.GetModPath();
                var filePath = ResolvePathInModsFolder(modsPath, filename);
                // A name that resolves outside the mods folder, or a file that is already gone, is
                // skipped silently, and the refresh below still runs.
                if (filePath != null && File.Exists(filePath)) File.Delete(filePath);
                Choose_Citizen_SelectionChanged(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                NotificationWindow.Show(ex.Message, NotificationWindowTypes.red);
            }
        };
        mainPanel.Children.Add(remove);
        return mainPanel;
    }

    /// <summary>
    /// Lays out three columns (auto icon, star-sized text, auto buttons); Remove is visible only
    /// when installed, and Install only when the mod is not installed, not unknown and has a
    /// non-blank URL, so installed=false with unknown=true shows neither button.
    /// </summary>
    private Grid CreateFivemModRow(string title, string about, string filename, string url, bool installed, bool unknown)
    {
        var grid = new Grid
        {
            Margin = new Thickness(22, 14, 22, 14),
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var iconPath = unknown ? "addon_games/unknown.png" : "addon_games/mod_icon.png";
        var iconPanel = new StackPanel { Margin = new Thickness(10, 0, 15, 0) };
        // A failed icon load is ignored, leaving an empty panel so the text and buttons keep their
        // columns.
        try
        {
            iconPanel.Children.Add(new Image
            {
                Source = EmbeddedAssets.GetBitmap(iconPath, 0),
                Width = 33,
                Height = 40,
            });
        }
        catch
        {
        }

        Grid.SetColumn(iconPanel, 0);
        grid.Children.Add(iconPanel);

        var textPanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(10, 0, 10, 0),
        };
        textPanel.Children.Add(new TextBlock
        {
            Text = title,
            Foreground = new SolidColorBrush(Color.FromArgb(255, 228, 228, 228)),
            FontSize = 19,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 5),
        });
        if (!string.IsNullOrWhiteSpace(about))
        {
            textPanel.Children.Add(new TextBlock
            {
                Text = about,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 228, 228, 228)),
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 270,
            });
        }

        Grid.SetColumn(textPanel, 1);
        grid.Children.Add(textPanel);

        var actionsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
        };
        var remove = new Button
        {
            Content = IsPl() ? "Usuń" : "Remove",
            Style = TryGetStyle("RemoveButton"),
            Visibility = installed ? Visibility.Visible : Visibility.Collapsed,
        };
        var install = new Button
        {
            Content = IsPl() ? "Zainstaluj" : "Install",
            Style = TryGetStyle("InstallButton"),
            Visibility = installed || unknown || string.IsNullOrWhiteSpace(url) ? Visibility.Collapsed : Visibility.Visible,
        };
        // The row list is refreshed only when a file was actually deleted; false means the name
        // resolved outside the folder or the file did not exist.
        remove.Click += async (_, _) =>
        {
            try
            {
                var removed = await RemoveFivemModWithProgressAsync(filename);
                if (removed)
                    Choose_Citizen_SelectionChanged(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                NotificationWindow.Show(ex.Message, NotificationWindowTypes.red);
            }
        };
        install.Click += async (_, _) =>
        {
            // Install needs a selected game because the refresh afterwards lists that game's
            // files; _selected is checked again after the download since it can change while the
            // await is pending.
            if (_selected == null) return;
            try
            {
                var installedFile = await InstallFivemFileAsync(url, filename, false);
                if (installedFile && _selected != null)
                    await _games.ListCfgFilesBorders(_selected);
            }
            catch (Exception ex)
            {
                NotificationWindow.Show(ex.Message, NotificationWindowTypes.red);
            }
        };
        actionsPanel.Children.Add(remove);
        actionsPanel.Children.Add(install);
        Grid.SetColumn(actionsPanel, 2);
        grid.Children.Add(actionsPanel);

        return grid;
    }

    /// <summary>
    /// Looks in this control's resources first, then the application's; returns null when neither
    /// holds a Style under the key, so the button keeps its default style.
    /// </summary>
    private Style? TryGetStyle(string key)
    {
        if (Resources.TryGetValue(key, out var localStyle) && localStyle is Style style)
            return style;

        if (Application.Current?.Resources.TryGetValue(key, out var appStyle) == true
            && appStyle is Style appGlobalStyle)
            return appGlobalStyle;

        return null;
    }

    /// <summary>
    /// Example: modsPath "C:\Mods" and "a.rpf" give "C:\Mods\a.rpf", which starts with "C:\Mods\"
    /// and is returned; "..\x.rpf" gives "C:\x.rpf" and returns null. The trailing separator stops
    /// "C:\ModsOther\a.rpf" from matching "C:\Mods", and an empty modsPath falls back to the
    /// current directory.
    /// </summary>
    private static string? ResolvePathInModsFolder(string modsPath, string fileName)
    {
        var baseFull = Path.GetFullPath(string.IsNullOrEmpty(modsPath) ? "." : modsPath);
        var full = Path.GetFullPath(Path.Combine(baseFull, fileName));
        var prefix = Path.EndsInDirectorySeparator(baseFull) ? baseFull : baseFull + Path.DirectorySeparatorChar;
        return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? full : null;
    }

    /// <summary>
    /// Runs without awaiting anything; returns true only when the resolved file existed and was
    /// deleted.
    /// </summary>
    private async Task<bool> RemoveFivemModWithProgressAsync(string filename)
    {
        var modsPath = optimizeGames.GetModPath();
        var filePath = ResolvePathInModsFolder(modsPath, filename);
        if (filePath == null || !File.Exists(filePath))
            return false;

        File.Delete(filePath);
        return true;
    }

    /// <summary>
    /// The file name comes from the hint, else from the last segment of the URL path, else a fixed
    /// default; for example a blank hint with ".../files/mod.rpf?v=1" gives "mod.rpf". A relative
    /// URL makes new Uri throw, which reaches the caller's catch. An existing file returns true
    /// with no download, and a name outside the mods folder returns false.
    /// </summary>
    private async Task<bool> InstallFivemFileAsync(string url, string fileNameHint, bool replaceCitizen)
    {
        var modsPath = optimizeGames.GetModPath();
        Directory.CreateDirectory(modsPath);
        var fileName = string.IsNullOrWhiteSpace(fileNameHint)
            ? Path.GetFileName(new Uri(url).AbsolutePath)
            : fileNameHint;
        if (string.IsNullOrWhiteSpace(fileName))
            fileName = "fivem_addon.rpf";
        var filePath = ResolvePathInModsFolder(modsPath, fileName);
        if (filePath == null)
            return false;
        if (File.Exists(filePath))
            return true;

        // A one-hour timeout replaces HttpClient's 100-second default so long downloads are not
        // cut off.
        using var client = new HttpClient { Timeout = TimeSpan.FromHours(1) };
        await using var stream = await client.GetStreamAsync(url);
        // The bytes go to a ".part" file that takes the mod's name only once complete, so a failed
        // or aborted download is never taken for an installed mod by the exists check above.
        var tmp = filePath + ".part";
        await using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            await stream.CopyToAsync(fs);
        File.Move(tmp, filePath, overwrite: true);
        return true;
    }

    /// <summary>
    /// Returns the mods path only when that directory exists; a missing folder or an exception from
    /// GetModPath both yield an empty string.
    /// </summary>
    private async Task<string> ResolveFivemModsFolderAsync()
    {
        try
        {
            var path = optimizeGames.GetModPath();
            if (Directory.Exists(path))
                return path;
        }
        catch
        {
        }

        return string.Empty;
    }

    /// <summary>
    /// Index 0 of the combo box is a placeholder, so list entries are offset by one: SelectedIndex
    /// 3 reads _fivemCitizenList[2]. Each entry is pipe-separated with at least five fields, read
    /// as 1 name, 2 description, 3 image URL and 4 download URL; the stored name later serves as
    /// the install file name.
    /// </summary>
    private void Choose_Citizen_SelectionChanged(object sender, EventArgs e)
    {
        if (Choose_Citizen is null || Choose_Citizen.SelectedIndex <= 0) return;
        var i = Choose_Citizen.SelectedIndex - 1;
        if (i < 0 || i >= _fivemCitizenList.Count) return;
        var parts = _fivemCitizenList[i].Split('|');
        if (parts.Length < 5) return;
        if (Fivem_citizen_name is not null) Fivem_citizen_name.Text = parts[1];
        if (Fivem_citizen_about is not null) Fivem_citizen_about.Text = parts[2];
        _currentCitizenUrl = parts[4];
        _currentCitizenName = parts[1];
        SetVis(InstallCitizenSingle, true);
        SetVis(Fivem_citizen_current_to_install_from_list, true);
        // The image is replaced only for an absolute URI; a failed load is ignored and the
        // previous image stays.
        if (Fivem_citizen_img is not null && Uri.TryCreate(parts[3], UriKind.Absolute, out var u))
        {
            try
            {
                Fivem_citizen_img.Source = new BitmapImage(u);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Uses the entry's name as the file name hint, so the file is saved under that name; a false
    /// result means the name resolved outside the mods folder, and an already-present file counts
    /// as success.
    /// </summary>
    private async void Fivem_install_citizen_click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_currentCitizenUrl))
            {
                NotificationWindow.Show(IsPl()
                    ? "Brak pliku Citizen do instalacji."
                    : "Failed to install Citizen.",
                    NotificationWindowTypes.yellow);
                return;
            }
            var installed = await InstallFivemFileAsync(_currentCitizenUrl, _currentCitizenName, true);
            if (!installed)
            {
                NotificationWindow.Show(IsPl()
                    ? "Nie udało się pobrać pliku."
                    : "Failed to install Citizen.",
                    NotificationWindowTypes.yellow);
                return;
            }
            NotificationWindow.Show(IsPl()
                ? "Plik Citizen został zainstalowany."
                : "Citizen instalation finished",
                NotificationWindowTypes.green);
        }
        catch (Exception ex)
        {
            NotificationWindow.Show(ex.Message, NotificationWindowTypes.red);
        }
    }

    /// <summary>
    /// Deletes the cache folder recursively; a folder that does not exist still reports success.
    /// </summary>
    private async void FiveM_Clear_cache_click(object sender, RoutedEventArgs e)
    {
        var cachePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FiveM",
            "FiveM.app",
            "data",
            "cache");
        try
        {
            if (Directory.Exists(cachePath))
            {
                Directory.Delete(cachePath, true);
            }
            NotificationWindow.Show(IsPl()
                ? "Cache FiveM został wyczyszczony."
                : "FiveM cache cleared successfully.",
                NotificationWindowTypes.green);
        }
        catch (Exception ex)
        {
            NotificationWindow.Show(ex.Message, NotificationWindowTypes.red);
        }
    }

    /// <summary>
    /// Passes the selected game's Id and Name to ModToGame with the "backupfolder" action, using
    /// empty strings where either is null.
    /// </summary>
    private void BackupModFolderClick(object sender, RoutedEventArgs e)
    {
        if (_selected is null) return;
        _games.ModToGame(_selected.Id ?? "", "backupfolder", "none", _selected.Name ?? "");
    }

    /// <summary>
    /// A null AppCurrent or language gives false, so English text is shown.
    /// </summary>
    private static bool IsPl() => string.Equals(AppCurrent?.language, "pl-PL", StringComparison.OrdinalIgnoreCase);
}
