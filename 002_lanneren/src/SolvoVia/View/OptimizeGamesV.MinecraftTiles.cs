/*
 * Builds a three-step Minecraft picker inside a WPF user control: category chips, then version
 * tiles for the chosen category, then mod-loader tiles for the chosen version. The constructor
 * calls RefreshMinecraftVersionTiles, which resets all selection state, rebuilds chips from
 * _mcVersionsByCategory and starts a background loader prefetch. Clicking a version tile stores
 * minecraft_version and runs ShowModChooserAsync. That method may bring up embedded Python while
 * it fetches loader ids, falls back to a local cache on a transient fetch failure, and adds one
 * tile per available loader through AddMcCategoryChip, which also files versions into the category
 * dictionary. Selecting a loader tile writes at most one of forgeid, fabricid or neoforgeid, and
 * the fields and tile panels are touched on the UI thread.
 */
using Hardware.Info;
using lanneren.Core;
using lanneren.Engine;
using System;
using System.Management.Automation;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace lanneren.SolvoVia.View
{
    public partial class OptimizeGamesV : UserControl, IDisposable, ITabUiCancellable, ITrayRestorable
    {
        /// <summary>
        /// Orders version strings numerically by their runs of digits, so "1.9" sorts before
        /// "1.13", which an ordinal string comparison would reverse.
        /// </summary>
        private sealed class McVersionComparer : IComparer<string>
        {
            public static readonly McVersionComparer Instance = new();

            public int Compare(string? x, string? y)
            {
                // Case-insensitive equality short-circuits here, and this also returns 0 when both
                // arguments are null.
                if (string.Equals(x, y, StringComparison.OrdinalIgnoreCase))
                    return 0;

                // A null string sorts before any non-null one.
                if (x is null) return -1;
                if (y is null) return 1;

                var left = ParseVersion(x);
                var right = ParseVersion(y);
                // The shorter list is padded with zeros, so "1.20" and "1.20.0" compare equal,
                // while "1.9" against "1.13" stops at the second part because 9 < 13.
                var count = Math.Max(left.Count, right.Count);

                for (var i = 0; i < count; i++)
                {
                    var lv = i < left.Count ? left[i] : 0;
                    var rv = i < right.Count ? right[i] : 0;
                    if (lv != rv) return lv.CompareTo(rv);
                }

                return 0;
            }

            /// <summary>
            /// Collects each run of digits and ignores every other character. For example,
            /// "1.21-pre2" is joined as "1.21.2." and parsed to [1, 21, 2]. A string with no digits
            /// gives an empty list, which compares like all zeros, and a run too long for int
            /// becomes 0.
            /// </summary>
            private static List<int> ParseVersion(string version)
            {
                var acc = new StringBuilder();
                var chars = version.ToCharArray();

                for (var i = 0; i < chars.Length; i++)
                {
                    if (!char.IsDigit(chars[i]))
                        continue;

                    var end = i;
                    while (end < chars.Length && char.IsDigit(chars[end]))
                        end++;

                    acc.Append(version.Substring(i, end - i)).Append('.');
                    // The loop's own i++ then steps past the character at end, which is a
                    // non-digit or past the array, so no digit is lost.
                    i = end;
                }

                return acc
                    .ToString()
                    .Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(v => int.TryParse(v, out var n) ? n : 0)
                    .ToList();
            }
        }

        public OptimizeGamesV()
        {
            InitializeComponent();

            // Category labels in display order: chips are created in this order, and only for
            // categories that hold at least one version.
            _mcCategoryOrder = new List<string> { "1.1+", "1.9+", "1.13+", "1.16+", "1.17+", "1.19+", "1.20+", "1.21+", "26.2+" };
            _mcVersionsByCategory = new Dictionary<string, List<string>>();

            RefreshMinecraftVersionTiles();
        }

        /// <summary>
        /// Clears tiles, selection references, the category dictionary and all loader ids before
        /// rebuilding, so nothing from an earlier pass survives.
        /// </summary>
        private void RefreshMinecraftVersionTiles()
        {
            MinecraftVersionTiles.Children.Clear();
            _selectedMcVersionTile = null;
            _selectedMcCategoryChip = null;
            _selectedMcCategory = null;
            _mcVersionsByCategory.Clear();
            minecraft_version = "";
            forgeid = "";
            fabricid = "";
            neoforgeid = "";

            // The full version list only feeds the background prefetch here; tiles come from the
            // category dictionary.
            var versions = MinecraftVersionList.GetLatestFirst();

            RebuildCategoryChips();
            // Selects the first chip, read back from its Tag, without animation when at least one
            // category chip exists.
            if (MinecraftVersionCategoryChips.Children.Count > 0 &&
                MinecraftVersionCategoryChips.Children[0] is Border firstCategory &&
                firstCategory.Tag is string firstCategoryName)
            {
                SelectMinecraftCategory(firstCategoryName, animate: false);
            }
            UpdateMinecraftVersionSearchHint();
            StartMcLoaderPrefetch(versions);
        }

        /// <summary>
        /// Skips categories with no entry or an empty list, so an empty dictionary produces no
        /// chips.
        /// </summary>
        private void RebuildCategoryChips()
        {
            MinecraftVersionCategoryChips.Children.Clear();
            foreach (var category in _mcCategoryOrder)
            {
                if (!_mcVersionsByCategory.TryGetValue(category, out var versions) || versions.Count == 0)
                    continue;

                var chip = CreateMinecraftCategoryTile(category);
                MinecraftVersionCategoryChips.Children.Add(chip);
            }
        }

        /// <summary>Background resolve McLoader ids so we can group tiles by loader availability.</summary>
        private void StartMcLoaderPrefetch(IList<string> versions)
        {
            // Cancels any earlier prefetch so that only the newest run holds a live token. The new
            // source also serves as the gate checked in ApplyMinecraftTileSelection.
            _mcLoaderPrefetchCts?.Cancel();
            _mcLoaderPrefetchCts = new CancellationTokenSource();
            var ct = _mcLoaderPrefetchCts.Token;
            // The task is not awaited, so this method returns at once. ToList hands the prefetch
            // its own copy of the versions.
            _ = PrefetchMcLoadersAsync(versions.ToList(), ct);
        }

        /// <summary>
        /// Returns early for a blank category or one with no versions, leaving the current tiles
        /// untouched.
        /// </summary>
        private void SelectMinecraftCategory(string category, bool animate)
        {
            if (string.IsNullOrWhiteSpace(category)) return;
            if (!_mcVersionsByCategory.TryGetValue(category, out var versions) || versions.Count == 0) return;

            _selectedMcCategory = category;
            // A new category invalidates the chosen version and loader, so their tiles and ids are
            // reset before version tiles are rebuilt.
            MinecraftModBaseTiles.Children.Clear();
            _selectedMcModBaseTile = null;
            minecraft_version = "";
            forgeid = "";
            fabricid = "";
            neoforgeid = "";

            MinecraftVersionTiles.Children.Clear();
            _selectedMcVersionTile = null;

            foreach (var v in versions)
            {
                var tile = CreateMinecraftTile(v, animate);
                MinecraftVersionTiles.Children.Add(tile);
            }

            foreach (var child in MinecraftVersionCategoryChips.Children)
            {
                if (child is not Border b) continue;

                // A chip counts as selected when its Tag matches the category ignoring case. The
                // matching chip is recorded in _selectedMcCategoryChip.
                var selected = b.Tag is string name && string.Equals(name, category, StringComparison.OrdinalIgnoreCase);
                b.Background = selected ? McTileSelectedBgBrush : McTileBgBrush;
                b.BorderBrush = selected ? McTileSelectedBorderBrush : McTileBorderBrush;

                if (selected)
                    _selectedMcCategoryChip = b;
            }

            UpdateMinecraftVersionSearchHint();
        }

        /// <summary>
        /// The corner radius of 999 exceeds the chip height, which draws a pill. The Tag carries
        /// the category name that SelectMinecraftCategory compares against.
        /// </summary>
        private Border CreateMinecraftCategoryTile(string categoryName)
        {
            var tile = new Border
            {
                Background = McTileBgBrush,
                BorderBrush = McTileBorderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(14, 8, 14, 8),
                Margin = new Thickness(0, 0, 8, 0),
                Cursor = Cursors.Hand,
                Tag = categoryName,
                Child = new TextBlock
                {
                    Text = categoryName,
                    Foreground = McTileTextBrush,
                    FontSize = 13,
                    FontWeight = FontWeights.Normal
                }
            };

            // Hover only swaps the background; leaving restores the normal brush whatever the
            // selection state.
            tile.MouseEnter += (_, _) => tile.Background = McTileSelectedBgBrush;
            tile.MouseLeave += (_, _) => tile.Background = McTileBgBrush;
            tile.MouseLeftButtonUp += (_, _) =>
            {
                SelectMinecraftCategory(categoryName, animate: true);
            };

            return tile;
        }

        /// <summary>
        /// The Tag holds the version id, which ApplyMinecraftTileSelection reads back as
        /// minecraft_version.
        /// </summary>
        private Border CreateMinecraftTile(string versionId, bool animate)
        {
            var tile = new Border
            {
                Background = McTileBgBrush,
                BorderBrush = McTileBorderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(6, 6, 6, 6),
                Margin = new Thickness(0, 0, 8, 8),
                Cursor = Cursors.Hand,
                Tag = versionId,
                Child = new TextBlock
                {
                    Text = versionId,
                    Foreground = McTileTextBrush,
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };

            tile.MouseEnter += (_, _) => tile.Background = McTileSelectedBgBrush;
            tile.MouseLeave += (_, _) => tile.Background = McTileBgBrush;
            tile.MouseLeftButtonUp += (_, _) =>
            {
                ApplyMinecraftTileSelection(tile, animate: true);
            };

            return tile;
        }

        /// <summary>
        /// Keeps one version tile highlighted at a time by restoring the previous tile's brushes
        /// before styling the new one.
        /// </summary>
        private void ApplyMinecraftTileSelection(Border tile, bool animate)
        {
            if (_selectedMcVersionTile != null)
            {
                _selectedMcVersionTile.Background = McTileBgBrush;
                _selectedMcVersionTile.BorderBrush = McTileBorderBrush;
            }

            _selectedMcVersionTile = tile;
            tile.Background = McTileSelectedBgBrush;
            tile.BorderBrush = McTileSelectedBorderBrush;

            if (animate)
            {
                // Both brushes are cast to SolidColorBrush to read their colors, so another brush
                // type here would throw. The fade runs from the normal to the selected color over
                // 170 ms.
                var animation = new ColorAnimation(
                    fromValue: ((SolidColorBrush)McTileBgBrush).Color,
                    toValue: ((SolidColorBrush)McTileSelectedBgBrush).Color,
                    duration: TimeSpan.FromMilliseconds(170)
                );
                tile.Background.BeginAnimation(SolidColorBrush.ColorProperty, animation);
            }

            // A new version makes any earlier loader choice meaningless, so all loader ids and
            // mod-base tiles are reset.
            var version = tile.Tag as string ?? "";
            minecraft_version = version;
            forgeid = "";
            fabricid = "";
            neoforgeid = "";
            MinecraftModBaseTiles.Children.Clear();
            _selectedMcModBaseTile = null;

            // The mod chooser opens only after StartMcLoaderPrefetch has created a token source.
            // CancelTabUiWork cancels that source but leaves it assigned.
            if (!string.IsNullOrWhiteSpace(version) && _mcLoaderPrefetchCts != null)
            {
                _ = ShowModChooserAsync();
            }
        }

        /// <summary>
        /// Finds the version in MinecraftVersionList.Versions and returns its two neighbours,
        /// wrapping at the ends. With a list [a, b, c], "a" gives "c or b". A blank or unlisted
        /// version gives null.
        /// </summary>
        private static string? GetMinecraftVersionCategory(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
                return null;

            for (var i = 0; i < MinecraftVersionList.Versions.Length; i++)
            {
                if (!string.Equals(MinecraftVersionList.Versions[i], version, StringComparison.OrdinalIgnoreCase))
                    continue;

                var left = i > 0 ? MinecraftVersionList.Versions[i - 1] : MinecraftVersionList.Versions[MinecraftVersionList.Versions.Length - 1];
                var right = i < MinecraftVersionList.Versions.Length - 1 ? MinecraftVersionList.Versions[i + 1] : MinecraftVersionList.Versions[0];
                return $"{left} or {right}";
            }

            return null;
        }

        /// <summary>
        /// The hint depends only on whether a category is currently selected.
        /// </summary>
        private void UpdateMinecraftVersionSearchHint()
        {
            MinecraftVersionSearchHint.Text = string.IsNullOrWhiteSpace(_selectedMcCategory)
                ? "Choose Find version first — then pick your version below."
                : $"Selected: {_selectedMcCategory}. Now pick Version below.";
        }


        /// <summary>
        /// Starts the chooser without awaiting it; it returns immediately when no version is
        /// selected.
        /// </summary>
        private void OptimizeBtnClick_Click(object sender, RoutedEventArgs e)
        {
            _ = ShowModChooserAsync();
        }

        /// <summary>
        /// Shows loader choices for minecraft_version. The awaits resume on the UI context captured
        /// by the calling event handler, which is why the tile panel can be changed after them.
        /// </summary>
        private async Task ShowModChooserAsync()
        {
            if (string.IsNullOrEmpty(minecraft_version)) return;

            var root = AppDomain.CurrentDomain.BaseDirectory ?? "";
            // When Python is not needed, the bootstrap step is replaced by an already-completed
            // success result, so the later code needs no separate branch.
            var pythonWanted = McLoaderInstaller.CoreResolveTimeRequiresPython(minecraft_version);

            // --- 1. Run embedded‑Python bring‑up AND the McLoader HTTP fetch IN
            //         PARALLEL. Independent (bootstrap writes python/.runtime, the
            //         fetch writes the shared loader-id cache) so there is no
            //         contention.
            var bootstrapTask = pythonWanted
                ? Task.Run(() => McLoaderInstaller.BootstrapPythonForVersion(root, minecraft_version))
                : Task.FromResult<(bool, string)>((true, Engine.DiagnosticLog.LocalTime("login.noPython")));

            // The fetch starts before the bootstrap is awaited, so both run at the same time.
            var fetchTask = Engine.McLoaderIdsFetcher.GetAsync(minecraft_version);

            // --- 2. Await bring‑up FIRST so the "preparing Python…" notice and a
            //         bring-up failure is detected early.
            if (pythonWanted)
            {
                // The "preparing" notice and the panel are shown only while Python is being
                // brought up.
                MinecraftModBaseTiles.Children.Clear();
                MinecraftModBaseTiles.Children.Add(new TextBlock
                {
                    Text = Engine.DiagnosticLog.LocalTime("login.preparingPython"),
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#AEB9C5")!),
                    FontSize = 13,
                });
                ChooseModBase.Visibility = Visibility.Visible;

                var (bootOk, bootDetail) = await bootstrapTask;
                if (!bootOk)
                {
                    MinecraftModBaseTiles.Children.Clear();
                    MinecraftModBaseTiles.Children.Add(new TextBlock
                    {
                        Text = Engine.DiagnosticLog.LocalTime("login.pythonMissing", bootDetail ?? ""),
                        Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF8A80")!),
                        FontSize = 13,
                    });
                    return; // do NOT render mod-base tiles until Python is LIVE.
                }
            }

            // --- 3. Await the fetch and clear the "preparing" notice.
            var fetched = await fetchTask;
            // Removes the Python notice, or clears the panel in the no-Python case, before any
            // loader tiles are added.
            MinecraftModBaseTiles.Children.Clear();

            // Resolve the NeoForge id once — used by every branch below.
            var neoForgeIdFound = NeoForgeFinder.FindNeoForgeVersion(minecraft_version);

            // On a transient failure the cache is used instead of the response. A non-transient
            // response is treated as authoritative even when it reports no loaders.
            if (fetched.IsTransientFetchFailure)
            {
                // ── NETWORK FAILURE PATH ──
                // The fetch failed; fall back to the cache.
                var cached = Engine.McLoaderIdsCache.Get(minecraft_version);

                // With neither a fetch nor cached ids, a single message is shown and no tiles are
                // offered.
                if (!cached.HasAny)
                {
                    // No network AND no usable local data.
                    MinecraftModBaseTiles.Children.Add(new TextBlock
                    {
                        Text = Engine.DiagnosticLog.LocalTime("login.netUnavailableNoCache"),
                        Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFD2A4")!),
                        FontSize = 13,
                        TextWrapping = TextWrapping.Wrap,
                    });
                    ChooseModBase.Visibility = Visibility.Visible;
                    return;
                }

                // Cache has data — use it, but mark it as possibly stale.
                if (cached.HasForge && !string.IsNullOrWhiteSpace(cached.ForgeId))
                    AddMcCategoryChip(cached.ForgeId!, "Forge");
                if (neoForgeIdFound != null)
                    AddMcCategoryChip(neoForgeIdFound, "NeoForge");
                if (cached.HasFabric && !string.IsNullOrWhiteSpace(cached.FabricId))
                    AddMcCategoryChip(cached.FabricId!, "Fabric");
                if (cached.HasQuilt && !string.IsNullOrWhiteSpace(cached.QuiltId))
                    AddMcCategoryChip(cached.QuiltId!, "Quilt");

                // On the cache path, "Optimize Only" is added only when no loader tile was
                // produced.
                if (MinecraftModBaseTiles.Children.Count == 0)
                {
                    var tile = CreateMcModBaseTile("Optimize Only", null);
                    tile.IsEnabled = true;
                    tile.Opacity = 1;
                    MinecraftModBaseTiles.Children.Add(tile);
                    if (MinecraftModBaseTiles.Children.Count >= 1) SelectMinecraftModBaseTile((Border)MinecraftModBaseTiles.Children[0]);
                }

                // Inserting the stale-data notice at index 0 moves every tile down by one.
                MinecraftModBaseTiles.Children.Insert(0, new TextBlock
                {
                    Text = Engine.DiagnosticLog.LocalTime("login.netUnavailableCacheUsed"),
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFD2A4")!),
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 6),
                });

                // Index 1 is now the first tile, either a loader chip or "Optimize Only", so this
                // selection replaces the one made above.
                if (MinecraftModBaseTiles.Children.Count >= 2 && MinecraftModBaseTiles.Children[1] is Border first0)
                    SelectMinecraftModBaseTile(first0);

                ChooseModBase.Visibility = Visibility.Visible;
                return;
            }

            // ── NORMAL PATH: authoritative response (possibly "no loaders") ──
            if (fetched.HasForge && !string.IsNullOrWhiteSpace(fetched.ForgeId))
                AddMcCategoryChip(fetched.ForgeId!, "Forge");

            if (neoForgeIdFound != null)
                AddMcCategoryChip(neoForgeIdFound, "NeoForge");

            if (fetched.HasFabric && !string.IsNullOrWhiteSpace(fetched.FabricId))
                AddMcCategoryChip(fetched.FabricId!, "Fabric");

            if (fetched.HasQuilt && !string.IsNullOrWhiteSpace(fetched.QuiltId))
                AddMcCategoryChip(fetched.QuiltId!, "Quilt");

            // "Optimize Only" is always offered.
            {
                // On the normal path this tile is always appended after any loader chips.
                var tile = CreateMcModBaseTile("Optimize Only", null);
                tile.IsEnabled = true;
                tile.Opacity = 1;
                MinecraftModBaseTiles.Children.Add(tile);
                if (MinecraftModBaseTiles.Children.Count >= 1) SelectMinecraftModBaseTile((Border)MinecraftModBaseTiles.Children[0]);
            }

            // Children[0] is the first loader chip when one exists, otherwise "Optimize Only".
            // Both selection calls pick that same tile, and only Borders are present because the
            // panel was cleared.
            if (MinecraftModBaseTiles.Children.Count >= 1 && MinecraftModBaseTiles.Children[0] is Border first002)
                SelectMinecraftModBaseTile(first002);

            ChooseModBase.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Add a loader chip, filing its version under the Fabric/Quilt-style category.
        /// </summary>
        private void AddMcCategoryChip(string version, string loader)
        {
            // Falls back to the trimmed raw version when normalization returns null. The resulting
            // string is what gets filed under a category.
            var normalized = MinecraftVersionList.NormalizeOptimizationVersion(version) ?? version.Trim();
            var category = FabricQuiltCategory(normalized);

            // The category list is created on first use.
            if (!_mcVersionsByCategory.TryGetValue(category, out var versions))
            {
                versions = new List<string>();
                _mcVersionsByCategory[category] = versions;
            }

            // Duplicates are skipped, so two loaders reporting the same normalized version add one
            // entry.
            if (!versions.Contains(normalized))
                versions.Add(normalized);

            // For loader "Fabric" and version "1.20.1" this gives tooltip "1.20.1 (+Fabric)", when
            // normalization leaves the version unchanged, and Tag "Fabric (1.20.1)" built from the
            // raw version.
            var chip = CreateMcModBaseTile(loader, $"{normalized} (+{loader})");
            // A NeoForge chip keeps the bare Tag "NeoForge", so selecting it resolves the id
            // through NeoForgeFinder.
            if (loader != "NeoForge")
                chip.Tag = $"{loader} ({version})";
            MinecraftModBaseTiles.Children.Add(chip);
        }

        /// <summary>
        /// Highlights one mod-base tile and turns its Tag into the loader id fields. It is called
        /// both by tile clicks and by ShowModChooserAsync.
        /// </summary>
        private void SelectMinecraftModBaseTile(Border tile)
        {
            if (_selectedMcModBaseTile != null)
            {
                _selectedMcModBaseTile.Background = McTileBgBrush;
                _selectedMcModBaseTile.BorderBrush = McTileBorderBrush;
            }

            _selectedMcModBaseTile = tile;
            tile.Background = McTileSelectedBgBrush;
            tile.BorderBrush = McTileSelectedBorderBrush;

            // A Tag that is not a string is treated as empty and matches no branch, leaving all
            // ids cleared.
            var label = tile.Tag as string ?? "";

            // Clear previous selections — only the chosen loader's ID gets set
            // so Optimize uses exactly the loader the user picked.
            forgeid = "";
            fabricid = "";
            neoforgeid = "";

            // The tile Tag may hold the bare loader name, for example "Forge". In that case the
            // version comes from minecraft_version, or for NeoForge from NeoForgeFinder. A label
            // such as "Fabric (x)", set on Forge, Fabric and Quilt chips, uses the id inside the parentheses.
            if (label == "Forge" || label.StartsWith("Forge ("))
                forgeid = label == "Forge"
                    ? minecraft_version
                    : LoaderIdFromLabel(label);
            else if (label == "NeoForge" || label.StartsWith("NeoForge ("))
                neoforgeid = label.StartsWith("NeoForge ")
                    ? label.Split(new[] { " (" }, StringSplitOptions.RemoveEmptyEntries)[0]
                    : (NeoForgeFinder.FindNeoForgeVersion(minecraft_version) ?? "");
            else if (label == "Fabric" || label.StartsWith("Fabric ("))
                fabricid = label.StartsWith("Fabric ")
                    ? LoaderIdFromLabel(label)
                    : minecraft_version;
            else if (label == "Quilt" || label.StartsWith("Quilt ("))
                fabricid = label.StartsWith("Quilt ")
                    ? LoaderIdFromLabel(label)
                    : minecraft_version;
            // "Optimize Only" label → nothing set, which is the intended default.
        }

        /// <summary>
        /// Returns everything after the first " (" with trailing ')' characters removed. For
        /// example, "Forge (1.20.1)" finds " (" at 5, starts at 7 and yields "1.20.1". If " (" is
        /// absent, IndexOf gives -1, so the substring starts at index 1.
        /// </summary>
        private static string LoaderIdFromLabel(string label)
        {
            var start = label.IndexOf(" (", StringComparison.Ordinal) + 2;
            return label.Substring(start).TrimEnd(')');
        }

        /// <summary>
        /// Tag starts as the label, for example "Forge" or "Optimize Only", and AddMcCategoryChip
        /// may overwrite it. A null tooltip shows none.
        /// </summary>
        private Border CreateMcModBaseTile(string label, string? tooltip)
        {
            var tile = new Border
            {
                Background = McTileBgBrush,
                BorderBrush = McTileBorderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(16, 10, 16, 10),
                Margin = new Thickness(0, 0, 8, 8),
                Cursor = Cursors.Hand,
                ToolTip = tooltip,
                Tag = label,
                Child = new TextBlock
                {
                    Text = label,
                    Foreground = McTileTextBrush,
                    FontSize = 13,
                    FontWeight = FontWeights.Normal
                }
            };

            tile.MouseEnter += (_, _) => tile.Background = McTileSelectedBgBrush;
            tile.MouseLeave += (_, _) => tile.Background = McTileBgBrush;
            tile.MouseLeftButtonUp += (_, _) =>
            {
                SelectMinecraftModBaseTile(tile);
            };

            return tile;
        }

        /// <summary>
        /// Only the prefetch token is cancelled; tiles, selections and loader ids stay as they are.
        /// </summary>
        public void CancelTabUiWork()
        {
            _mcLoaderPrefetchCts?.Cancel();
        }

        public void PrepareForTrayRestore()
        {
            // Only the loader tiles and their selection reference are dropped; minecraft_version
            // and the loader id fields keep their values.
            MinecraftModBaseTiles.Children.Clear();
            _selectedMcModBaseTile = null;
        }
    }
}
