/*
 * Declares the view's mutable state (flags, counters, selected tile references, cancellation
 * sources and a dispatcher timer), shared with the rest of this partial class, plus static regular
 * expressions compiled once for all instances.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Text.RegularExpressions;
using System.Threading;
using lanneren.Services;
using Border = Microsoft.UI.Xaml.Controls.Border;
using UserControl = Microsoft.UI.Xaml.Controls.UserControl;
#pragma warning disable CA1854 // Prefer the 'IDictionary.TryGetValue(TKey, out TValue)' method
namespace lanneren.Views
{
    public sealed partial class OptimizeGamesV : UserControl
    {
        private bool _isProLicense;
        private bool _gamesCatalogBusy;
        private int _gamesCatalogGen;

        #region CS2 config (raw)

        private GameCardItem? _selected;
        private string? _pendingOpenGameId;
        private bool _cs2ApplyingDocument;
        private bool _cs2ReadyToSave;
        private bool _suppressMonitorSave;
        private bool _suppressSteamVrSave;
        private int _cs2SaveGen;

        // Minecraft picker state (visual tiles instead of dropdowns)
        private Border? _selectedMcVersionTile;
        private Border? _selectedLodBiasTile;
        private bool _lodBiasEnabled;
        private Border? _selectedMcModBaseTile;
        private Border? _selectedMcCategoryChip;
        private int _mcLoaderShowSeq;
        private CancellationTokenSource? _mcLoaderPrefetchCts;

        private CancellationTokenSource? _detailLoadCts;
        private bool _lockStart;
        private bool _paneAnimBusy;
        private bool _catalogBrowse;
        private bool _gamesCatalogTiles;
        private bool _entered;
        private Storyboard? _enterStoryboard;
        private bool _refreshingGamesCatalog;

        private static string LodBiasGameSettingPrefix = "lodbiasgame:";

        private int _cs2HighlightGen;
        /// <summary>
        /// Matches a line whose first non-blank word is one of the listed commands or any sv_ or
        /// mat_ identifier, ignoring case; for example "  Exec autoexec" and "sv_cheats 1" match,
        /// "cl_radar 1" does not, and the word boundary stops "mapper" matching as "map".
        /// </summary>
        private static readonly Regex Cs2CommandRegex = new(
            "^\\s*(?:exec|alias|bind|bindtoggle|changelevel|map|setinfo|sv_[A-Za-z0-9_]+|mat_[A-Za-z0-9_]+)\\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
        /// <summary>
        /// Matches a double-quoted span in which a backslash escapes the next character, so "say
        /// \"hi\"" is taken as one string instead of ending at the escaped quote.
        /// </summary>
        private static readonly Regex Cs2StringRegex = new Regex("\"(?:\\\\.|[^\\\\\"])*\"", RegexOptions.Compiled);
        /// <summary>
        /// Matches an unsigned integer or decimal such as 60 or 1.5 standing between word
        /// boundaries.
        /// </summary>
        private static readonly Regex Cs2NumberRegex = new Regex("\\b[-+]?\\d+(?:\\.\\d+)?\\b", RegexOptions.Compiled);
        // Line comments.
        private static readonly Regex Cs2CommentRegex = new Regex(
            @"(?m)^\s*//.*|(?:(?<=\s)|^)#[^`n]*",
            RegexOptions.Compiled);

        private DispatcherTimer? _cs2SaveCountdownTimer;
        private DateTime _cs2SaveDueAtUtc;
        private string _cs2LastSeenText = "";
        #endregion
    }
}
