/*
 * Builds the tray context menu of this WPF window and keeps it current. On load it reads the tray
 * configuration off the UI thread and inserts five fixed action rows and one row per configured
 * item ahead of Separator. It then starts a 250 ms timer that keeps re-syncing row visibility and
 * enabled state from the App's optimize and optimizePro flags, the packaged-task check and whether
 * a LanneRen_Hub window is open. Rows are told apart by element-name prefix, INT_ for configured
 * items and GAME_ for game rows, so each rebuild removes only the rows it owns. Clicking a
 * configured or game row starts a process, a shortcut or an addon, chosen from the item's fields.
 * The fixed rows run an optimization profile, toggle the mobile server or clean memory, each
 * behind an error dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Models;
using MessageBox = System.Windows.MessageBox;

namespace lanneren;

public partial class TaskbarIcon : Window
{
    /// <summary>
    /// Runs the startup sequence once the window has loaded. The menu is built before
    /// SyncCockpitTrayMenuItems and the timer run, because both act on rows that
    /// RebuildTrayMenuAsync creates. ConfigureAwait(true) resumes on the UI thread, which the menu
    /// edits need. Any exception stops the rest of the sequence and shows a single configuration
    /// dialog, so a failed load leaves the timer unstarted.
    /// </summary>
    private async void TaskbarIcon_Loaded(object sender, RoutedEventArgs e)
    {
        AdminPrivileges.EnsureElevated();
        new TrayTopmostOnBlurController(this);
        try
        {
            await RebuildTrayMenuAsync().ConfigureAwait(true);
            SyncCockpitTrayMenuItems();
            UpdateTrayMiniStatusStyle(App.Current as App);
            WarmUpTrayContextMenuVisuals();
            EnsureTaskBarCheckTimer();
        }
        catch(Exception errorMsg)
        {
            MessageBox.Show("Error loading configuration: " + errorMsg.Message,
                            "Configuration Error",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Reads the configuration on a thread-pool thread so file work does not block the UI, then
    /// resumes on the UI thread to edit Main_TaskBar_Menu. GenerateMenuItems calls
    /// EnsureBasicMenuItems again, and that second call adds nothing because rows are only created
    /// while their fields are null.
    /// </summary>
    private async Task RebuildTrayMenuAsync()
    {
        var configItems = await Task.Run(TrayConfigManager.LoadConfiguration).ConfigureAwait(true);

        EnsureBasicMenuItems();

        GenerateMenuItems(configItems);
    }
    /// <summary>
    /// Unlike GenerateMenuItems, this appends configured rows after every existing item rather than
    /// at Separator. It also does not remove existing INT_ rows first.
    /// </summary>
    private async Task PreloadTrayMenuAsync()
    {
        try
        {
            EnsureBasicMenuItems();

            var configItems = await Task.Run(TrayConfigManager.LoadConfiguration).ConfigureAwait(true);

            var existingCount = Main_TaskBar_Menu.Items.Count;

            // The index starts at the old count, so configuration item k lands at existingCount +
            // k. With 7 existing rows and 3 items, the inserts go to 7, 8 and 9, which keeps the
            // configuration order at the end of the menu.
            for (int i = existingCount; i < configItems.Count + existingCount; i++)
            {
                var configItem = configItems[i - existingCount];

                var menuItem = CreateMenuItem(configItem, "INT_" + configItem.Name);

                Main_TaskBar_Menu.Items.Insert(i, menuItem);
            }
        }
        catch(Exception errorMsg)
        {
            // Concatenating the exception itself puts its full ToString text, stack trace
            // included, into the dialog.
            MessageBox.Show("Preload error: " + errorMsg);
        }
    }
    public void Reload_TaskBar_Menu()
    {
        // Queues the rebuild on the dispatcher and returns at once, so the menu edits run on the
        // UI thread. The lambda becomes an async void Action, so an exception from the rebuild is
        // raised on the dispatcher instead of reaching the caller.
        Dispatcher.BeginInvoke(new Action(async () => { await RebuildTrayMenuAsync().ConfigureAwait(true); }));
    }
    /// <summary>
    /// Replaces game rows with the given list. Each name passes through ToElementName with the
    /// GAME_ prefix so it equals the element name that CreateMenuItem stored for the row.
    /// </summary>
    public void UpdateGameMenu(List<(string name, string addons, string command, string imgPath)> games)
    {
        var gameNames = games.Select(g => ToElementName($"GAME_{g.name}")).ToHashSet();

        // Walking backwards keeps RemoveAt from shifting rows that are still to be checked. This
        // pass drops every row whose game is being sent again, so re-adding it later does not
        // duplicate it.
        for (int i = Main_TaskBar_Menu.Items.Count - 1; i >= 0; i--)
        {
            if (Main_TaskBar_Menu.Items[i] is MenuItem item && gameNames.Contains(item.Name))
                Main_TaskBar_Menu.Items.RemoveAt(i);
        }
        // Every name in this set is also in gameNames, so the first pass has already removed its
        // row. The second pass therefore removes every remaining GAME_MANUAL_ row. For example,
        // with list [A, MANUAL_B] and rows GAME_A, GAME_C, GAME_MANUAL_B and GAME_MANUAL_D, the
        // passes remove all of these except GAME_C, and A and MANUAL_B are then added back.
        var currentManualNames = new HashSet<string>(
            games.Where(g => g.name.StartsWith("MANUAL_"))
                 .Select(g => ToElementName($"GAME_{g.name}")));

        for (int i = Main_TaskBar_Menu.Items.Count - 1; i >= 0; i--)
        {
            if (Main_TaskBar_Menu.Items[i] is MenuItem item)
            {
                string name = item.Name;
                if (name.StartsWith("GAME_MANUAL_") && !currentManualNames.Contains(name))
                    Main_TaskBar_Menu.Items.RemoveAt(i);
            }
        }
        // Games go directly above Separator, or at the end when it is missing. Incrementing idx
        // keeps the list order: with Separator at 9, three games land at 9, 10 and 11, and
        // Separator moves to 12.
        int idx = Main_TaskBar_Menu.Items.IndexOf(Separator);
        if (idx == -1) idx = Main_TaskBar_Menu.Items.Count;

        foreach (var (name, addons, command, imgPath) in games)
        {
            AddGameToMenu(name, addons, command, imgPath, idx);
            idx++; 
        }
        // The separator shows only while at least one game row was added from this list.
        Separator.Visibility = games.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// Wraps the game tuple in an ITrayItem so game rows share the click and icon logic of
    /// configured rows. The addons value becomes Type, which decides which launch path the click
    /// handler takes.
    /// </summary>
    private void AddGameToMenu(string name, string addons, string command, string imgPath, int insertIndex)
    {
        var item = new ITrayItem
        {
            Name = name,
            Type = addons,
            Command = command,
            ImgorPath = imgPath
        };

        var menuItem = CreateMenuItem(item, $"GAME_{name}");

        Main_TaskBar_Menu.Items.Insert(insertIndex, menuItem);
    }
    /// <summary>
    /// Removes at most the first row with the matching name and does nothing when none matches.
    /// Separator visibility is left as it was.
    /// </summary>
    public void RemoveGameFromMenu(string name)
    {
        // The match is on the element name that AddGameToMenu gives the row, not on the visible
        // header, so rows match whatever their header holds.
        var itemToRemove = Main_TaskBar_Menu.Items.OfType<MenuItem>().FirstOrDefault(i => i.Name == ToElementName($"GAME_{name}"));

        if (itemToRemove != null)
        {
            Main_TaskBar_Menu.Items.Remove(itemToRemove);
        }
    }
    /// <summary>
    /// Creates each fixed row only while its field is null, so calls after the first add nothing.
    /// Each insert goes to Separator's current index, which pushes Separator down, so the rows end
    /// up directly above it in creation order: Light Boost, Deep Boost, Mobile Controller, Ram
    /// Cleaner Pro, Cockpit Stats. With no Separator they are appended at the end.
    /// </summary>
    private void EnsureBasicMenuItems()
    {
        if (OptimizeBasic == null)
        {
            OptimizeBasic = new MenuItem
            {
                Header = "⚡ Light Boost",
                Name = "OptimizeBasic",
                FontSize = 28,
                FontWeight = FontWeights.SemiBold,
                FontFamily = new FontFamily("Segoe UI Variable Display"),
                Margin = new Thickness(8, 8, 8, 0),
                Padding = new Thickness(12, 8, 12, 8)
            };
            // The async lambda is not awaited by WPF. The awaited method catches its own
            // exceptions and shows them in a dialog.
            OptimizeBasic.Click += async (sender, e) => await OptimizeBasic_ClickAsync();

            int idx = Main_TaskBar_Menu.Items.IndexOf(Separator);
            if (idx == -1) idx = Main_TaskBar_Menu.Items.Count;
            Main_TaskBar_Menu.Items.Insert(idx, OptimizeBasic);
        }

        if (OptimizePro == null)
        {
            OptimizePro = new MenuItem
            {
                Header = "⚡ Deep Boost",
                Name = "OptimizePro",
                FontSize = 28,
                FontWeight = FontWeights.SemiBold,
                FontFamily = new FontFamily("Segoe UI Variable Display"),
                Margin = new Thickness(8, 8, 8, 0),
                Padding = new Thickness(12, 8, 12, 8)
            };
            OptimizePro.Click += async (sender, e) => await OptimizePro_ClickAsync();

            int idx = Main_TaskBar_Menu.Items.IndexOf(Separator);
            if (idx == -1) idx = Main_TaskBar_Menu.Items.Count;
            Main_TaskBar_Menu.Items.Insert(idx, OptimizePro);
        }

        if (MobileServer == null)
        {
            MobileServer = new MenuItem
            {
                Header = "📱 Mobile Controller",
                Name = "MobileServer",
                FontSize = 28,
                FontWeight = FontWeights.SemiBold,
                FontFamily = new FontFamily("Segoe UI Variable Display"),
                Margin = new Thickness(8, 8, 8, 0),
                Padding = new Thickness(12, 8, 12, 8)
            };
            MobileServer.Click += async (sender, e) => await MobileServer_ClickAsync();

            int idx = Main_TaskBar_Menu.Items.IndexOf(Separator);
            if (idx == -1) idx = Main_TaskBar_Menu.Items.Count;
            Main_TaskBar_Menu.Items.Insert(idx, MobileServer);
        }

        if (RamCleanerPro == null)
        {
            RamCleanerPro = new MenuItem
            {
                Header = "🧹 Ram Cleaner Pro",
                Name = "RamCleanerPro",
                FontSize = 28,
                FontWeight = FontWeights.SemiBold,
                FontFamily = new FontFamily("Segoe UI Variable Display"),
                Margin = new Thickness(8, 8, 8, 0),
                Padding = new Thickness(12, 8, 12, 8)
            };
            RamCleanerPro.Click += async (sender, e) => await RamClean_ClickAsync();

            int idx = Main_TaskBar_Menu.Items.IndexOf(Separator);
            if (idx == -1) idx = Main_TaskBar_Menu.Items.Count;
            Main_TaskBar_Menu.Items.Insert(idx, RamCleanerPro);
        }

        if (TrayMiniStatus == null)
        {
            // The status row is created disabled and gets no click handler. Only
            // SyncCockpitTrayMenuItems and WarmUpTrayContextMenuVisuals change its state.
            TrayMiniStatus = new MenuItem
            {
                Header = "📊 Cockpit Stats",
                Name = "TrayMiniStatus",
                FontSize = 28,
                FontWeight = FontWeights.SemiBold,
                FontFamily = new FontFamily("Segoe UI Variable Display"),
                Margin = new Thickness(8, 8, 8, 0),
                Padding = new Thickness(12, 8, 12, 8),
                Background = new SolidColorBrush(Colors.Black),
                IsEnabled = false
            };

            int idx = Main_TaskBar_Menu.Items.IndexOf(Separator);
            if (idx == -1) idx = Main_TaskBar_Menu.Items.Count;
            Main_TaskBar_Menu.Items.Insert(idx, TrayMiniStatus);
        }
    }
    /// <summary>
    /// Removes all INT_ rows, makes sure the fixed rows exist, then inserts the configured items as
    /// one block at Separator. With Separator at 5 and three items, they take 5, 6 and 7, so they
    /// sit between the fixed rows and Separator.
    /// </summary>
    private void GenerateMenuItems(ObservableCollection<ITrayItem> configItems)
    {
        for (int i = Main_TaskBar_Menu.Items.Count - 1; i >= 0; i--)
        {
            if (Main_TaskBar_Menu.Items[i] is MenuItem item && item.Name.StartsWith("INT_"))
                Main_TaskBar_Menu.Items.RemoveAt(i);
        }

        EnsureBasicMenuItems();

        int insertIndex = Main_TaskBar_Menu.Items.IndexOf(Separator);
        if (insertIndex == -1) insertIndex = Main_TaskBar_Menu.Items.Count;

        for (int i = 0; i < configItems.Count; i++)
        {
            var configItem = configItems[i];
            var menuItem = CreateMenuItem(configItem, "INT_" + configItem.Name);

            Main_TaskBar_Menu.Items.Insert(insertIndex + i, menuItem);
        }

        // Applies the current flag state at once, so new rows do not wait for the next timer tick.
        SyncCockpitTrayMenuItems();
    }
    /// <summary>
    /// Returns null when the dialog constructor throws, so callers must check for null before using
    /// the result.
    /// </summary>
    private static Ookii.Dialogs.Wpf.VistaOpenFileDialog? CreateOpenFileDialogIgnoreErrors()
    {
        try { return new Ookii.Dialogs.Wpf.VistaOpenFileDialog(); }
        catch { return null; }
    }
    /// <summary>
    /// Keeps each ASCII letter, digit and underscore and turns every other character into '_', so
    /// the length never changes. For example, "GAME_My Game-2" becomes "GAME_My_Game_2". Distinct
    /// inputs such as "a b" and "a-b" map to the same name.
    /// </summary>
    private static string ToElementName(string value)
    {
        return new string(value.Select(c => (c < 128 && char.IsLetterOrDigit(c)) || c == '_' ? c : '_').ToArray());
    }
    /// <summary>
    /// Builds one row: a text header, a click handler that picks a launch path, and an optional
    /// icon shown to the left of the text. The row's element name is the sanitized NameMenuItem,
    /// which is what the prefix-based removals match.
    /// </summary>
    private MenuItem CreateMenuItem(ITrayItem configItem, string NameMenuItem)
    {
        var headerText = new TextBlock
        {
            Text = configItem.Name,
            FontSize = 28,
            FontWeight = FontWeights.SemiBold,
            FontFamily = new FontFamily("Segoe UI Variable Display"),
            VerticalAlignment = VerticalAlignment.Center
        };

        MenuItem menuItem = new MenuItem
        {
            Header = headerText,
            Name = ToElementName(NameMenuItem),
            Margin = new Thickness(8, 8, 8, 0),
            Padding = new Thickness(12, 8, 12, 8)
        };

        // The handler checks the paths in this order and stops at the first match: a Shortcut
        // object with the main run button not hidden, an item that is itself a Shortcut, a command
        // starting with brw;, a Type other than App, and finally a plain executable.
        menuItem.Click += (sender, e) =>
        {
            if (configItem.Shortcut != null && !configItem.HideMainRunButton)
            {
                try
                {
                    // The runas verb asks the shell for elevation, which needs UseShellExecute set
                    // to true. The same RunAsAdmin flag also starts the window hidden, and an
                    // empty verb means the default open action.
                    System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = configItem.Shortcut.Path,
                        Arguments = configItem.Shortcut.Arguments,
                        UseShellExecute = true,
                        WindowStyle = configItem.Shortcut.RunAsAdmin ? System.Diagnostics.ProcessWindowStyle.Hidden : System.Diagnostics.ProcessWindowStyle.Normal,
                        WorkingDirectory = configItem.Shortcut.WorkingDirectory,
                        Verb = configItem.Shortcut.RunAsAdmin ? "runas" : ""
                    };

                    System.Diagnostics.Process.Start(startInfo);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error launching \"" + configItem.Name + "\": " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                return;
            }

            // This path parses Command, not the Shortcut property. Split with a count of 2 cuts
            // only at the first ';': "C:\x\a.exe;--a;--b" gives the file "C:\x\a.exe" and the
            // arguments "--a;--b". Without a ';' the arguments are empty, and Split always returns
            // at least one element.
            if (configItem is Shortcut shortcutItem)
            {
                string[] parameters = configItem.Command.Split(new char[] { ';' }, 2);
                string filePath = parameters.Length > 0 ? parameters[0] : "";
                string command = parameters.Length > 1 ? parameters[1] : "";

                try
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo
                    {
                        FileName = filePath,
                        Arguments = command,
                        UseShellExecute = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        WorkingDirectory = Path.GetDirectoryName(filePath) ?? string.Empty,
                        Verb = shortcutItem.RunAsAdmin ? "runas" : string.Empty
                    };

                    Process.Start(startInfo);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Shortcut launching error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                return;
            }

            // The prefix match ignores case, and the rest after the 4 characters is trimmed to
            // form the URL, so "BRW;  x " gives "x". An item that is not an Addons instance makes
            // the null-conditional call skip, and nothing starts.
            if (configItem.Command.StartsWith("brw;", StringComparison.OrdinalIgnoreCase))
            {
                string url = configItem.Command.Substring(4).Trim();
                var browser = configItem as Addons;
                // The returned task is discarded, so the click does not wait for the start or
                // report its errors.
                _ = browser?.StartApp(
                    configItem.Name,
                    configItem.ImgorPath,
                    url,
                    false,
                    StartAppHelper.GetSavedWindowPlacement("SINGLE_TASK_INSTANCE"),
                    "SINGLE_TASK_INSTANCE",
                    StartAppHelper.GetSavedBrowserMode(),
                    string.Empty
                );
                return;
            }

            // Any Type other than exactly "App", null included, starts through a new Addons. Only
            // Type "Addon" asks for single-instance by default. Placement and browser mode come
            // from the Resolve helpers given null, not from the saved values that the brw; path
            // reads.
            if (configItem.Type != "App")
            {
                var addon = new Addons();
                bool singleDefault = configItem.Type == "Addon";
                _ = addon.StartApp(
                    configItem.Name,
                    configItem.ImgorPath,
                    configItem.Command,
                    singleDefault,
                    StartAppHelper.ResolveWindowPlacement(null, "SINGLE_TASK_INSTANCE"),
                    "SINGLE_TASK_INSTANCE",
                    StartAppHelper.ResolveBrowserMode(null),
                    string.Empty
                );
                return;
            }

            // Fallback for App items: the same first-';' split as the shortcut path, with no
            // elevation verb.
            string[] parts = configItem.Command.Split(new char[] { ';' }, 2);
            string exePath = parts.Length > 0 ? parts[0] : "";
            string cmd = parts.Length > 1 ? parts[1] : "";

            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = cmd,
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = Path.GetDirectoryName(exePath) ?? string.Empty
                };

                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error launching file: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        };

        // "empty" is a sentinel for no icon. Relative paths are resolved against the application
        // base directory, and a missing file leaves the text-only header.
        if (configItem.ImgorPath != null && configItem.ImgorPath != "empty")
        {
            string filePath = configItem.ImgorPath;
            if (!Path.IsPathRooted(filePath))
                filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, filePath);

            if (File.Exists(filePath))
            {
                string extension = Path.GetExtension(filePath).ToLower();
                var image = new Image
                {
                    Width = 32,
                    Height = 32,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    Margin = new Thickness(0, 0, 8, 0)
                };

                // GIF files are set through the animated-GIF library's attached property so they
                // animate inside the Image.
                if (extension == ".gif")
                {
                    var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(filePath, UriKind.Absolute);
                    bitmap.EndInit();
                    WpfAnimatedGif.ImageBehavior.SetAnimatedSource(image, bitmap);
                }
                else if (extension == ".ico")
                {
                    // Takes the first frame of the icon file. OnLoad reads the file completely
                    // while the decoder is being created.
                    image.Source = System.Windows.Media.Imaging.BitmapDecoder.Create(
                        new Uri(filePath),
                        System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                        System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
                }
                else
                {
                    if(extension == ".exe")
                    {
                        try
                        {
                            // The associated icon is saved into a memory stream and rewound to
                            // position 0 before BitmapImage reads it. OnLoad decodes it at
                            // EndInit. Any failure is swallowed and leaves the Image without a
                            // source.
                            System.Drawing.Icon smallIcon = System.Drawing.Icon.ExtractAssociatedIcon(filePath);
                            var stream = new System.IO.MemoryStream();
                            smallIcon.Save(stream);
                            stream.Seek(0, System.IO.SeekOrigin.Begin);

                            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                            bitmap.BeginInit();
                            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                            bitmap.StreamSource = stream;
                            bitmap.EndInit();

                            image.Source = bitmap;
                        }
                        catch { }
                    }
                    else 
                    {
                        // This branch leaves a BitmapImage with UriSource set, the form that
                        // SyncCockpitTrayMenuItems matches by file name. The .exe and .ico
                        // branches produce sources without a file URI, so their rows are never
                        // matched there.
                        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                        bitmap.BeginInit();
                        bitmap.UriSource = new Uri(filePath);
                        bitmap.EndInit();
                        image.Source = bitmap;
                    }
                }

                var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                panel.Children.Add(image);
                // The TextBlock is still the MenuItem's header, and a WPF element can have only
                // one logical parent. Clearing Header first lets it be added to the StackPanel
                // without an exception.
                menuItem.Header = null;
                panel.Children.Add(headerText);
                menuItem.Header = panel;
            }
        }

        return menuItem;
    }
    /// <summary>
    /// Returns silently while the hub window is active and refuses to run when the reported major
    /// OS version is below 10. The overlay stays up while RunWorkProfile is awaited.
    /// </summary>
    private async Task OptimizeBasic_ClickAsync()
    {
        if (LanneRen_Hub.IsHubWindowActive)
        {
            return;
        }
        if (Environment.OSVersion.Version.Major < 10)
        {
            MessageBox.Show("Unsupported Windows version, the program needs 10+.",
                            "Unsupported OS", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            var overlay = new UIAnimatedOverlayController(this);
            // Both objects get the App's optimize and optimizePro values as they are at this
            // moment. The values are bools, so later flag changes do not reach them.
            var shield = new Controllers.OptimizationShield(((App)Application.Current).optimize, ((App)Application.Current).optimizePro);
            var optimizeBasic = new Optimization(((App)Application.Current).optimize, ((App)Application.Current).optimizePro);

            overlay.Show();

            _ = await optimizeBasic.RunWorkProfile(shield);

            overlay.Close();


        }
        catch (Exception errorMsg)
        {
            MessageBox.Show("Error executing the optimization process:\n" + errorMsg.Message,
                            "Optimization Error",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
        }
    }
    /// <summary>
    /// Same checks, overlay and constructor arguments as OptimizeBasic_ClickAsync. Here the result
    /// of RunWorkProfile is awaited without a discard.
    /// </summary>
    private async Task OptimizePro_ClickAsync()
    {
        if (LanneRen_Hub.IsHubWindowActive)
        {
            return;
        }
        if (Environment.OSVersion.Version.Major < 10)
        {
            MessageBox.Show("Unsupported Windows version, the program needs 10+.",
                            "Unsupported OS", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            var overlay = new UIAnimatedOverlayController(this);
            var shield = new Controllers.OptimizationShield(((App)Application.Current).optimize, ((App)Application.Current).optimizePro);
            var optimizePro = new Optimization(((App)Application.Current).optimize, ((App)Application.Current).optimizePro);

            overlay.Show();

            await optimizePro.RunWorkProfile(shield);

            overlay.Close();

        }
        catch(Exception errorMsg)
        {
            MessageBox.Show
                            (
                                "Error executing the optimization process:\n" + errorMsg.Message,
                                "Optimization Error",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error
                            );
        }
    }
    /// <summary>
    /// Toggles the mobile server: it starts the server when CheckServerStatus returns false and
    /// stops it otherwise. A null _mobileServer throws despite the null-forgiving operator, and the
    /// catch shows that exception's message.
    /// </summary>
    private async Task MobileServer_ClickAsync()
    {
        try
        {
            Mobile_server _mobileServer = ((App)Application.Current)._mobileServer!;

            if (((App)Application.Current)._mobileServer!.CheckServerStatus() == false)
            {
                _mobileServer.StartServer();
            }
            else
            {
                _mobileServer.StopServer();
            }
        }
        catch(Exception errorMsg)
        {
            MessageBox.Show(errorMsg.Message, "Error");
        }
    }
    /// <summary>
    /// Constructs a RamClean and discards it. Any exception from the constructor is shown in a
    /// dialog.
    /// </summary>
    private void RamClean_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            new RamClean();
        }catch(Exception errorMsg)
        {
            MessageBox.Show(errorMsg.Message,"Error");
        }
    }
    /// <summary>
    /// Packages the running assembly as an elevated app entry with the embedded icon and returns
    /// quietly when the icon resource is missing. It saves the package, adds it to the tray
    /// configuration, then rebuilds the menu so the new row appears. The entry's name is the same
    /// TXKEY value that SyncCockpitTrayMenuItems checks with TaskExistsAsync.
    /// </summary>
    private async Task BtnIcon_ClickAsync(object sender, RoutedEventArgs e)
    {
        AdminPrivileges.EnsureElevated();

        var stream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Sys/LanneRen.ico"));
        if (stream == null) return;

        try
        {
            var appPackageData = new lanneren.Models.AppPackageData
            {
                Name = CoolAnimationHelper.TXKEY("task_LanneRen_Hub_header"),
                Path = this.GetType().Assembly.Location,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                RunAsAdmin = true,
                Arguments = "",
                IconBytes = stream.ToByteArray()
            };

            await TrayAppPackageManager.SaveAppPackageAsync(appPackageData);
            await TrayConfigManager.AddItemToConfigAsync(appPackageData).ConfigureAwait(true);
            await RebuildTrayMenuAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error packaging app: " + ex.Message);
        }
    }
    /// <summary>
    /// Awaits RamCleaner and shows any exception in a memory error dialog.
    /// </summary>
    private async Task RamClean_ClickAsync()
    {
        try
        {
            		await RamCleaner();
        }
        catch(Exception errorMsg)
        {
            MessageBox.Show( errorMsg.Message,
                            "Memory Error",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
        }
    }
    /// <summary>
    /// The window's foreground is green when either flag is set and red otherwise. A null app
    /// counts as both flags false.
    /// </summary>
    private void UpdateTrayMiniStatusStyle(App? app)
    {
        bool active = app?.optimize ?? false;
        bool proActive = app?.optimizePro ?? false;

        this.Foreground = active || proActive
            ? Brushes.Green 
            : Brushes.Red;
    }
    /// <summary>
    /// Searches the visual tree depth-first and tests each child before descending into it. It
    /// returns the first T whose Name equals childName, or simply the first T when childName is
    /// null or empty. For a StackPanel holding [Image, TextBlock] with T = Image and no name, it
    /// returns the Image at index 0.
    /// </summary>
    public static T? FindChild<T>(DependencyObject parent, string childName) where T : DependencyObject
    {
        if (parent == null) return null;

        T? foundChild = null;
        int childrenCount = VisualTreeHelper.GetChildrenCount(parent);

        for (int i = 0; i < childrenCount; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T && (string.IsNullOrEmpty(childName) || (child is FrameworkElement fe && fe.Name == childName)))
            {
                foundChild = (T)child;
                break;
            }

            foundChild = FindChild<T>(child, childName);
            if (foundChild != null) break;
        }
        return foundChild;
    }
    /// <summary>
    /// Forces every MenuItem visible and enabled, the disabled status row included, and swallows
    /// any error. The state rules are applied again by SyncCockpitTrayMenuItems, which the timer
    /// calls every 250 ms.
    /// </summary>
    private async void WarmUpTrayContextMenuVisuals()
    {
        try
        {
            foreach (var childItem in Main_TaskBar_Menu.Items)
            {
                if (childItem is MenuItem item)
                {
                    item.Visibility = Visibility.Visible;
                    item.IsEnabled = true;
                }
            }
        }
        catch
        {
        }
    }
    /// <summary>
    /// Applies the visibility rules for the tray rows from the two App flags, the packaged-task
    /// check and whether a hub window is open. Callers do not wait for it, so a call from the timer
    /// can still be waiting on TaskExistsAsync when the next tick starts another. The empty catch
    /// leaves any partly applied state until the next call.
    /// </summary>
    internal async void SyncCockpitTrayMenuItems()
    {
        UpdateTrayMiniStatusStyle(App.Current as App);
        try
        {
            bool isOptimized = ((App)Application.Current).optimize;
            bool isOptimizedPro = ((App)Application.Current).optimizePro;
            bool isPackaged = await TaskbarManager.TaskExistsAsync(CoolAnimationHelper.TXKEY("task_LanneRen_Hub_header"));

            // Rows whose icon file has one of these names follow the flags. With optimize true, a
            // row showing Start.png is collapsed and one showing highPerformanceMonitor.png is
            // shown. The dictionary's default comparer matches file names with case.
            var mapping = new Dictionary<string?, Visibility>
            {
                { "highPerformanceMonitor.png", isOptimized ? Visibility.Visible : Visibility.Collapsed },
                { "loader.png", isOptimizedPro ? Visibility.Visible : Visibility.Collapsed },
                { "Start.png", isOptimized ? Visibility.Collapsed : Visibility.Visible },
                { "StartDeep.png", isOptimizedPro ? Visibility.Collapsed : Visibility.Visible }
            };

            foreach (var child in Main_TaskBar_Menu.Items)
            {
                if (child is MenuItem m && m.Header is StackPanel sp)
                {
                    var img = FindChild<Image>(sp, null);
                    // Only icons loaded from a file URI take part. Other rows keep their
                    // visibility.
                    if (img?.Source is System.Windows.Media.Imaging.BitmapImage bitmap && bitmap.UriSource != null)
                    {
                        string fileName = System.IO.Path.GetFileName(bitmap.UriSource.LocalPath);
                        if (mapping.TryGetValue(fileName, out Visibility vis)) m.Visibility = vis;
                    }
                }
            }

            // When any flag is set, each boost row stays shown only if its own flag is set, and
            // both are disabled. For example, optimize true and optimizePro false leaves Light
            // Boost visible but disabled and Deep Boost collapsed. With no flags, both rows are
            // shown and enabled.
            if (isOptimized || isOptimizedPro)
            {

                if (OptimizeBasic  != null) { OptimizeBasic.Visibility = isOptimized ? Visibility.Visible : Visibility.Collapsed; OptimizeBasic.IsEnabled = false; }
                if (OptimizePro  != null){ OptimizePro.Visibility = isOptimizedPro ? Visibility.Visible : Visibility.Collapsed; OptimizePro.IsEnabled = false; }
            }
            else
            {
                if (OptimizeBasic  != null) { OptimizeBasic.Visibility = Visibility.Visible; OptimizeBasic.IsEnabled = true; }
                if (OptimizePro  != null) { OptimizePro.Visibility = Visibility.Visible; OptimizePro.IsEnabled = true; }
            }

            // These two rows are always shown and enabled at this point, and the hub branch below
            // may hide them again.
            if (RamCleanerPro != null) { RamCleanerPro.Visibility = Visibility.Visible; RamCleanerPro.IsEnabled = true;}
            if (MobileServer != null) { MobileServer.Visibility = Visibility.Visible; MobileServer.IsEnabled = true; }
            var target = Application.Current.Windows
                .OfType<LanneRen_Hub>()
                .FirstOrDefault();
            // With a hub window open and the task packaged, the method stops here, keeping the row
            // states set above and leaving the status row as it was.
            if (target != null && isPackaged)
            {
                return;
            }
            else
            {
                // No hub, no flags and a packaged task: the status row is hidden and disabled.
                if (target == null && !isOptimized && !isOptimizedPro && isPackaged)
                { 
                    if (TrayMiniStatus != null) { TrayMiniStatus.Visibility = Visibility.Collapsed; TrayMiniStatus.IsEnabled = false;}
                }
                else if (target != null)
                {
                    if (TrayMiniStatus != null) TrayMiniStatus.Visibility = Visibility.Collapsed;
                    if (OptimizeBasic != null) OptimizeBasic.Visibility = Visibility.Collapsed;
                    if (OptimizePro != null) OptimizePro.Visibility = Visibility.Collapsed;
                    if (RamCleanerPro != null) RamCleanerPro.Visibility = Visibility.Collapsed;
                    if (MobileServer != null) MobileServer.Visibility = Visibility.Collapsed;
                }
            }

            // Reached only without the early return. With no hub and any flag set, the status row
            // shows as a disabled, read-only line.
            if(target == null && (isOptimized || isOptimizedPro))
            {
                if (TrayMiniStatus != null) { TrayMiniStatus.Visibility = Visibility.Visible; TrayMiniStatus.IsEnabled = false; }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// DispatcherTimer ticks on the UI thread, so each sync edits the menu on the thread that owns
    /// it. The timer is kept only by its closures and is stopped when the application exits.
    /// </summary>
    private void EnsureTaskBarCheckTimer()
    {
        try
        {
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };
            timer.Tick += (_, _) => SyncCockpitTrayMenuItems();
            timer.Start();

            Application.Current.Exit += (_, _) =>
            {
                try
                {
                    timer.Stop();
                }
                catch
                {
                }
            };
        }
        catch
        {
        }
    }
    /// <summary>
    /// Colors the fixed rows: each boost row is green when its flag is set and red otherwise, the
    /// mobile row is green while the server reports running, and Ram Cleaner Pro is always red.
    /// Every boost row ends visible.
    /// </summary>
    internal async Task CheckForAll()
    {
        try
        {
            App? appInstance = Application.Current as App;
            if (appInstance == null || (!appInstance.optimize && !appInstance.optimizePro))
            {
                if (OptimizeBasic != null)
                {
                    OptimizeBasic.Visibility = Visibility.Visible;
                    OptimizeBasic.Foreground = Brushes.Red;
                }
                if (OptimizePro != null)
                {
                    OptimizePro.Visibility = Visibility.Visible;
                    OptimizePro.Foreground = Brushes.Red;
                }
            }
            else if (appInstance.optimize && appInstance.optimizePro == false)
            {
                if (OptimizeBasic != null)
                {
                    OptimizeBasic.Visibility = Visibility.Visible;
                    OptimizePro.Visibility = Visibility.Visible;
                    OptimizeBasic.Foreground = Brushes.Green;
                    OptimizePro.Visibility = Visibility.Collapsed;
                }
                if (OptimizePro != null)
                {
                    OptimizePro.Visibility = Visibility.Visible;
                    OptimizePro.Foreground = Brushes.Red;
                }
            }
            else if (appInstance.optimize == false && appInstance.optimizePro)
            {
                if (OptimizePro != null)
                {
                    OptimizeBasic!.Visibility = Visibility.Visible;
                    OptimizePro.Visibility = Visibility.Visible;
                    OptimizePro.Foreground = Brushes.Green;
                    OptimizeBasic.Visibility = Visibility.Collapsed;
                }
                if (OptimizeBasic != null)
                {
                    OptimizeBasic.Visibility = Visibility.Visible;
                    OptimizeBasic.Foreground = Brushes.Red;
                }
            }
            else if (appInstance.optimize && appInstance.optimizePro)
            {
                if (OptimizeBasic != null)
                {
                    OptimizeBasic.Visibility = Visibility.Visible;
                    OptimizeBasic.Foreground = Brushes.Green;

                }

                if (OptimizePro != null)
                {
                    OptimizePro.Visibility = Visibility.Visible;
                    OptimizePro.Foreground = Brushes.Green;
                }
            }

            // A null _mobileServer throws here, and the empty catch swallows it after the boost
            // rows are already colored.
            if (MobileServer != null)
            {
                App app = ((App)Application.Current)!;


                MobileServer.Foreground = app._mobileServer!.CheckServerStatus()

                ? Brushes.Green

                : Brushes.Red;
            }

            if (RamCleanerPro != null)
            {
                RamCleanerPro.Foreground = Brushes.Red;
            }
        }
        catch
        {
        }
    }
    /// <summary>
    /// Sets visibility as well as color. Each branch ends in the same state as in CheckForAll: for
    /// example, optimizePro alone leaves both boost rows visible, Deep Boost green and Light Boost
    /// red.
    /// </summary>
    internal async Task CheckForAllJustColor()
    {
        try
        {
            App? appInstance = Application.Current as App;
            if (appInstance == null || (!appInstance.optimize && !appInstance.optimizePro))
            {
                if (OptimizeBasic != null)
                {
                    OptimizeBasic.Visibility = Visibility.Visible;
                    OptimizeBasic.Foreground = Brushes.Red;
                }
                if (OptimizePro != null)
                {
                    OptimizePro.Visibility = Visibility.Visible;
                    OptimizePro.Foreground = Brushes.Red;
                }
            }
            else if (appInstance.optimize && appInstance.optimizePro == false)
            {
                if (OptimizeBasic != null)
                {
                    OptimizeBasic.Visibility = Visibility.Visible;
                    OptimizePro.Visibility = Visibility.Visible;
                    OptimizeBasic.Foreground = Brushes.Green;
                    OptimizePro.Visibility = Visibility.Collapsed;
                }
                if (OptimizePro != null)
                {
                    OptimizePro.Visibility = Visibility.Visible;
                    OptimizePro.Foreground = Brushes.Red;
                }
            }
            else if (appInstance.optimize == false && appInstance.optimizePro)
            {
                if (OptimizePro != null)
                {
                    if (OptimizePro != null)
                    {
                        OptimizePro.Visibility = Visibility.Visible;
                        OptimizePro.Foreground = Brushes.Green;

                    }
                    OptimizeBasic!.Visibility = Visibility.Visible;
                    OptimizePro.Visibility = Visibility.Visible;
                    OptimizePro.Foreground = Brushes.Green;
                    OptimizeBasic.Visibility = Visibility.Collapsed;
                }
                if (OptimizeBasic != null)
                {
                    OptimizeBasic.Visibility = Visibility.Visible;
                    OptimizeBasic.Foreground = Brushes.Red;
                }
            }
            else if (appInstance.optimize && appInstance.optimizePro)
            {
                if (OptimizeBasic != null)
                {
                    OptimizeBasic.Visibility = Visibility.Visible;
                    OptimizeBasic.Foreground = Brushes.Green;
                }

                if (OptimizePro != null)
                {
                    OptimizePro.Visibility = Visibility.Visible;
                    OptimizePro.Foreground = Brushes.Green;
                }
            }

            if (MobileServer != null)
            {
                App app = ((App)Application.Current)!;


                MobileServer.Foreground = app._mobileServer!.CheckServerStatus()

                ? Brushes.Green

                : Brushes.Red;
            }

            if (RamCleanerPro != null)
            {
                RamCleanerPro.Foreground = Brushes.Red;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Writes a log line through a task that is started separately and not awaited. It then decides
    /// whether to prepare helper processes, optionally starts the media player pair, and opens the
    /// game session last.
    /// </summary>
    internal async Task RunGAME(string TaskName, Boolean flag)
    {
        new System.Threading.Tasks.Task(async () =>
        {
            try
            {
                Task shell = StartAppHelper.WriteInShell("LanneRen ► GameLauncher manual starting:\nGameExe:" + TaskName + "\nStoped MediaServer:" + flag + " processes?");
            }
            catch
            {
            }
        }).Start();

        try
        {
            // flag stays true only when license_type is non-empty, not "Trial", and IsOptimizedPro
            // returns false. An exception in this check leaves flag as the caller passed it.
            if (!string.IsNullOrEmpty(((App)Application.Current).license_type) && ((App)Application.Current).license_type != "Trial")
            {
                bool optimizePro = await Process.IsOptimizedPro();

                if (optimizePro == true)
                {
                    flag = false;
                }
            }
            else
            {
                flag = false;
            }
        }
        catch
        {
        }

        // Suspends and trims the two TabTip processes, each step ignoring failures. It then
        // handles the media player and the server in turn: CheckAndRunProcess, then
        // PreventServiceProcessClose keyed on the game's file name without its extension. After
        // the ConfigureAwait(false) awaits, the rest of the method can continue off the UI thread.
        if (flag == true)
        {
            try
            {
                await ProcessSuspender.SuspendAsync("TabTip").ConfigureAwait(false);
                await ProcessSuspender.SuspendAsync("TabTip32").ConfigureAwait(false);
            }
            catch
            {
            }

            try
            {
                ProcessSuspender.TrimWorkingSet("TabTip");
                ProcessSuspender.TrimWorkingSet("TabTip32");
            }
            catch
            {
            }

            await StartAppHelper.CheckAndRunProcess("Jellyfin Media Player", @"C:\Program Files\Jellyfin Media Player\JellyfinMediaPlayer.exe");
            await StartAppHelper.PreventServiceProcessClose("Jellyfin Media Player", Path.GetFileNameWithoutExtension(TaskName));

            await StartAppHelper.CheckAndRunProcess("Jellyfin Server", @"C:\Program Files\Jellyfin\Server\jellyfin.exe");
            await StartAppHelper.PreventServiceProcessClose("Jellyfin Server", Path.GetFileNameWithoutExtension(TaskName));
        }
        else if (flag == true && ProcessSuspender.IsAppRunning("Jellyfin Media Player"))
        {
            await StartAppHelper.PreventServiceProcessClose("Jellyfin Media Player", Path.GetFileNameWithoutExtension(TaskName));
        }
        else if (flag == true && ProcessSuspender.IsAppRunning("Jellyfin Server"))
        {
            await StartAppHelper.PreventServiceProcessClose("Jellyfin Server", Path.GetFileNameWithoutExtension(TaskName));
        }

        // Profiles are looked up by the lower-cased TaskName. A missing profile makes the
        // comparison with true false, so the step is skipped.
        if (new GameProfileStore().GetById(TaskName.ToLower())?.RequireMediaPlayerStop == true)
        {
            await StartAppHelper.CheckAndRunProcess(CoolAnimationHelper.TXKEY("Grubby_Player"), @"C:\Program Files\Plex\Plex Media Server\Plex Media Server.exe");
            await StartAppHelper.PreventServiceProcessClose(CoolAnimationHelper.TXKEY("Grubby_Player"), Path.GetFileNameWithoutExtension(TaskName));
        }

        // The game session starts only after all helper steps above have been awaited.
        await GameSessionManager.Start(TaskName);
    }
}
