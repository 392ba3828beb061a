/*
 * Turns request and comment rows from a JSON response into objects that WinUI can bind to.
 * RequestCard.From reads a request once. Later, UpdateFrom copies the changing fields from a
 * freshly parsed card into the existing instance, and each change is announced through
 * PropertyChanged. Every change to vote counts goes through SetCounts, so the score text, the
 * brushes and My are always raised together. Snapshot and Restore let a caller put back the counts
 * after ApplyLocalVote. RequestComment is built once, with the viewer's admin and login state
 * passed in, and only exposes computed display values.
 */
using Microsoft.UI;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core;
using lanneren.Services;
using lanneren.Views;

namespace lanneren.Engine.Windows;

/// <summary>Jedna karta prosby na liscie. Wszystko co sie zmienia (glos, status,
/// notatka, komentarze) jest zglaszane przez <see cref="PropertyChanged"/>.</summary>
public sealed class RequestCard : INotifyPropertyChanged
{
    public int Id { get; private set; }

    public string Cat { get; private set; } = "other";
    public string Title { get; private set; } = "";
    public string Body { get; private set; } = "";
    public string Author { get; private set; } = "";
    /// <summary>Login autora — pokazywany obok widocznego nicku, gdy sie roznia
    /// (patrz <see cref="MetaText"/>).</summary>
    public string Login { get; private set; } = "";
    public long Created { get; private set; }
    public bool IsInApp { get; private set; }
    public bool IsMine { get; private set; }

    public bool Pinned { get; private set; }
    public bool Hidden { get; private set; }

    /// <summary>Odznaki autora prosby.</summary>
    public bool AuthorOg { get; private set; }
    public bool AuthorPro { get; private set; }
    public bool AuthorVerified { get; private set; }

    /// <summary>
    /// Each read calls FriendBadges.Row again with the three badge flags and a size of 14.
    /// </summary>
    public FrameworkElement AuthorBadges =>
        FriendBadges.Row(AuthorVerified, AuthorOg, AuthorPro, 14d);

    /// <summary>
    /// Only an integer value of exactly 1 counts as set, so 0, 2 or -1 all give false.
    /// </summary>
    internal static bool BadgeFlag(JsonElement e, string key) => RequestsApi.Int(e, key) == 1;

    public Visibility PinnedVisibility => Pinned ? Visibility.Visible : Visibility.Collapsed;
    public Visibility HiddenVisibility => Hidden ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// This is a plain auto-property, so setting it raises no PropertyChanged.
    /// </summary>
    public bool Busy { get; set; }

    public string CatLabel => RequestsWindow.CatLabel(Cat);
    /// <summary>
    /// A new brush is built on every read. The background uses the same category color through
    /// Soft, so both brushes always share one hue.
    /// </summary>
    public Brush CatFg => new SolidColorBrush(CatColor(Cat));
    public Brush CatBg => new SolidColorBrush(Soft(CatColor(Cat)));

    public string StatusLabel => RequestsWindow.StatusLabel(_status);
    public Brush StatusFg => new SolidColorBrush(StatusColor(_status));
    public Brush StatusBg => new SolidColorBrush(Soft(StatusColor(_status)));

    public string CatAndStatus => CatLabel + " · " + StatusLabel;

    public Visibility InAppVisibility => IsInApp ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// A body of only whitespace is treated as empty. Body's setter raises nothing, so UpdateFrom
    /// raises this property explicitly.
    /// </summary>
    public Visibility BodyVisibility => string.IsNullOrWhiteSpace(Body) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>"Nick" albo "Nick (Ty)" + " [login]" gdy sie roznia
    /// + " · x min temu".</summary>
    public string MetaText => Author + (IsMine ? " (" + LangExtension.Get("req_you", "Ty") + ")" : "")
        + ((Login.Length > 0 && !Login.Equals(Author, StringComparison.OrdinalIgnoreCase)) ? " [" + Login + "]" : "")
        + " · " + RequestsWindow.Ago(Created);

    /// <summary>
    /// From may set this field to "" from the JSON, and it then replaces that with "new". This
    /// keeps the default used by StatusLabel and StatusColor.
    /// </summary>
    private string _status = "new";
    public string Status
    {
        get => _status;
        private set
        {
            // An equal value returns early, so refreshing with an unchanged status raises nothing.
            // Only the derived label and brushes are announced, not Status itself.
            if (_status == value) return;
            _status = value;
            OnPropertyChanged(nameof(StatusLabel));
            OnPropertyChanged(nameof(StatusFg));
            OnPropertyChanged(nameof(StatusBg));
        }
    }

    private string _note = "";
    public string Note
    {
        get => _note;
        private set
        {
            // Both Note and NoteVisibility are raised, because a note that becomes blank must also
            // hide its row.
            if (_note == value) return;
            _note = value;
            OnPropertyChanged(nameof(Note));
            OnPropertyChanged(nameof(NoteVisibility));
        }
    }
    public Visibility NoteVisibility => string.IsNullOrWhiteSpace(_note) ? Visibility.Collapsed : Visibility.Visible;

    private int _comments;
    /// <summary>Liczba komentarzy pod prosba.</summary>
    public int Comments
    {
        get => _comments;
        set
        {
            // Only CommentsText is announced, since that is the value the view shows.
            if (_comments == value) return;
            _comments = value;
            OnPropertyChanged(nameof(CommentsText));
        }
    }
    public string CommentsText => _comments.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// _my holds the viewer's own vote: 1 for up, -1 for down, 0 for none. SetCounts clamps it into
    /// that range.
    /// </summary>
    private int _score, _ups, _downs, _my;
    public int My => _my;
    public string ScoreText => _score.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// The score takes the color of the viewer's vote. With no vote it falls back to the theme
    /// foreground resource.
    /// </summary>
    public Brush ScoreBrush => _my switch
    {
        1 => new SolidColorBrush(UpColor),
        -1 => new SolidColorBrush(DownColor),
        _ => Res("SwFgBrush")
    };
    public Brush UpBrush => _my == 1 ? new SolidColorBrush(UpColor) : Res("SwDimBrush");
    public Brush DownBrush => _my == -1 ? new SolidColorBrush(DownColor) : Res("SwDimBrush");

    /// <summary>
    /// The object initializer writes the backing fields directly, so no PropertyChanged fires and
    /// the setters' equality checks are skipped. inCatalog may be null, in which case IsInApp stays
    /// false.
    /// </summary>
    public static RequestCard From(JsonElement e, Func<string, bool> inCatalog)
    {
        var card = new RequestCard
        {
            Id = RequestsApi.Int(e, "id"),
            Cat = RequestsApi.Str(e, "cat"),
            Title = RequestsApi.Str(e, "title"),
            Body = RequestsApi.Str(e, "body"),
            Author = RequestsApi.Str(e, "author"),
            Created = RequestsApi.Long(e, "created"),
            _status = RequestsApi.Str(e, "status"),
            _note = RequestsApi.Str(e, "note"),
            _score = RequestsApi.Int(e, "score"),
            _ups = RequestsApi.Int(e, "ups"),
            _downs = RequestsApi.Int(e, "downs"),
            _my = RequestsApi.Int(e, "my"),
            _comments = RequestsApi.Int(e, "comments"),
            IsMine = RequestsApi.Int(e, "mine") == 1,
            Login = RequestsApi.Str(e, "login"),
            Pinned = RequestsApi.Int(e, "pinned") == 1,
            Hidden = RequestsApi.Int(e, "hidden") == 1,
            AuthorOg = BadgeFlag(e, "og"),
            AuthorPro = BadgeFlag(e, "pro"),
            AuthorVerified = BadgeFlag(e, "verified")
        };
        if (string.IsNullOrEmpty(card._status)) card._status = "new";
        // IsInApp is true only for the "game" category whose title the inCatalog callback accepts.
        // For example, a "game" titled X is marked only if inCatalog("X") returns true.
        card.IsInApp = card.Cat == "game" && inCatalog != null && inCatalog(card.Title);
        return card;
    }

    /// <summary>Podmiana zawartości karty (treść, status, notatka, liczba komentarzy,
    /// głosy) po odświeżeniu listy — karta zostaje tą samą instancją, więc układ nie skacze.</summary>
    public void UpdateFrom(RequestCard src)
    {
        // Only the body, status, note, comment count and votes are refreshed. Id, Title, Cat, the
        // author fields, Created, Pinned and Hidden keep the values From first read.
        Body = src.Body;
        Status = src.Status;
        Note = src.Note;
        Comments = src.Comments;
        CopyVotesFrom(src);
        OnPropertyChanged(nameof(BodyVisibility));
    }

    /// <summary>Migawka liczników głosów, do przywrócenia przez <see cref="Restore"/>.</summary>
    public (int score, int ups, int downs, int my) Snapshot() => (_score, _ups, _downs, _my);

    /// <summary>
    /// Goes through SetCounts, so a rollback re-raises the score and thumb brushes just like a new
    /// vote.
    /// </summary>
    public void Restore((int score, int ups, int downs, int my) s) => SetCounts(s.score, s.ups, s.downs, s.my);

    /// <summary>Lokalna korekta liczników o nowy głos użytkownika.</summary>
    public void ApplyLocalVote(int target)
    {
        // The viewer's previous vote is removed before the target is added. For example, with ups
        // 5, downs 2, my 1 and target -1: ups become 5-1=4, downs become 2+1=3, the score is 1 and
        // my is -1.
        int ups = _ups - (_my == 1 ? 1 : 0) + (target == 1 ? 1 : 0);
        int downs = _downs - (_my == -1 ? 1 : 0) + (target == -1 ? 1 : 0);
        // The score is recomputed as ups minus downs rather than adjusted from the stored _score.
        SetCounts(ups - downs, ups, downs, target);
    }

    /// <summary>Kopiuje liczniki głosów z innej wersji karty.</summary>
    public void CopyVotesFrom(RequestCard src) => SetCounts(src._score, src._ups, src._downs, src._my);

    /// <summary>Wpisuje liczniki i od razu odświeża kolory wyniku oraz kciukow
    /// (ScoreBrush/UpBrush/DownBrush zaleza od _my).</summary>
    public void SetCounts(int score, int ups, int downs, int my)
    {
        // Ups and downs are floored at 0 and my is clamped to -1..1, so my 2 becomes 1. The score
        // is stored exactly as given.
        _score = score; _ups = Math.Max(0, ups); _downs = Math.Max(0, downs); _my = Math.Clamp(my, -1, 1);
        OnPropertyChanged(nameof(ScoreText));
        OnPropertyChanged(nameof(ScoreBrush));
        OnPropertyChanged(nameof(UpBrush));
        OnPropertyChanged(nameof(DownBrush));
        OnPropertyChanged(nameof(My));
    }

    internal static Brush Res(string key)
    {
        // Any failure during the lookup is swallowed. A missing key, a resource that is not a
        // Brush, or an exception all lead to the gray brush.
        try { if (Application.Current.Resources[key] is Brush b) return b; }
        catch { }
        return new SolidColorBrush(Colors.Gray);
    }

    /// <summary>
    /// The up color is the same value that StatusColor uses for "done".
    /// </summary>
    private static readonly global::Windows.UI.Color UpColor = global::Windows.UI.Color.FromArgb(0xFF, 0x35, 0xD3, 0x8B);
    private static readonly global::Windows.UI.Color DownColor = global::Windows.UI.Color.FromArgb(0xFF, 0x8C, 0x9B, 0xFF);

    /// <summary>Półprzezroczyste tło dla kategorii/statusu.</summary>
    private static global::Windows.UI.Color Soft(global::Windows.UI.Color c) => global::Windows.UI.Color.FromArgb(0x26, c.R, c.G, c.B);

    /// <summary>
    /// "other" and any unknown category share the default color. StatusColor uses that same default
    /// for "new".
    /// </summary>
    private static global::Windows.UI.Color CatColor(string cat) => cat switch
    {
        "game" => global::Windows.UI.Color.FromArgb(0xFF, 0x5B, 0xA8, 0xFF),
        "app" => global::Windows.UI.Color.FromArgb(0xFF, 0xB4, 0x8C, 0xFF),
        "feature" => global::Windows.UI.Color.FromArgb(0xFF, 0x3D, 0xD6, 0xC6),
        "bug" => global::Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x7A, 0x7A),
        _ => global::Windows.UI.Color.FromArgb(0xFF, 0x9A, 0xA5, 0xB8),
    };

    /// <summary>
    /// Unknown statuses, including "new", fall to the shared default color.
    /// </summary>
    private static global::Windows.UI.Color StatusColor(string status) => status switch
    {
        "planned" => global::Windows.UI.Color.FromArgb(0xFF, 0x5B, 0xA8, 0xFF),
        "progress" => global::Windows.UI.Color.FromArgb(0xFF, 0xF0, 0xB2, 0x43),
        "done" => global::Windows.UI.Color.FromArgb(0xFF, 0x35, 0xD3, 0x8B),
        "rejected" => global::Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x7A, 0x7A),
        _ => global::Windows.UI.Color.FromArgb(0xFF, 0x9A, 0xA5, 0xB8),
    };

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Every caller in this class passes an explicit nameof, so the caller-member default is never
    /// relied on here.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>Jeden komentarz w widoku szczegolow prosby.</summary>
public sealed class RequestComment
{
    public int Id { get; init; }
    public string Author { get; init; } = "";
    public string Body { get; init; } = "";
    public bool IsTeam { get; init; }
    public bool Hidden { get; init; }
    public bool ViewerIsAdmin { get; init; }
    public bool IsMine { get; init; }

    /// <summary>Login autora wpisu — pokazywany obok nicku, gdy sie roznia.</summary>
    public string Login { get; init; } = "";

    public long Created { get; init; }
    public int Reports { get; init; }
    public bool ViewerLoggedIn { get; init; }
    public bool AuthorOg { get; init; }
    public bool AuthorPro { get; init; }
    public bool AuthorVerified { get; init; }

    /// <summary>Przycisk zgłoszenia wpisu: tylko dla
    /// zalogowanego, nie-właściciela, nie-admina.</summary>
    public Visibility ReportVisibility => ViewerLoggedIn && !IsMine && !ViewerIsAdmin ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Reads the same three badge flags as RequestCard and uses the same size of 14.
    /// </summary>
    public FrameworkElement AuthorBadges => FriendBadges.Row(AuthorVerified, AuthorOg, AuthorPro, 14d);

    /// <summary>
    /// Matches RequestCard.MetaText for the nick, "(you)" and login parts; for example, login "ala"
    /// under author "Ala" adds nothing because the comparison ignores case. Only an admin viewer
    /// sees the report count, and only when it is above zero.
    /// </summary>
    public string AuthorText => Author + (IsMine ? " (" + LangExtension.Get("req_you", "Ty") + ")" : "")
        + ((Login.Length > 0 && !Login.Equals(Author, StringComparison.OrdinalIgnoreCase)) ? " [" + Login + "]" : "")
        + ((ViewerIsAdmin && Reports > 0) ? "  ⚑ " + Reports.ToString(CultureInfo.InvariantCulture) : "");
    public string When => RequestsWindow.Ago(Created);
    public Visibility TeamVisibility => IsTeam ? Visibility.Visible : Visibility.Collapsed;
    public Visibility AdminVisibility => ViewerIsAdmin ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The label offers the opposite of the current state: restore for a hidden comment, hide for a
    /// visible one.
    /// </summary>
    public string HideLabel => Hidden ? LangExtension.Get("req_admin_unhide", "Przywróć") : LangExtension.Get("req_admin_hide_comment", "Ukryj");
    /// <summary>
    /// Hidden comments stay in the list and are drawn at half opacity.
    /// </summary>
    public double Opacity => Hidden ? .5 : 1;
    /// <summary>
    /// Comments whose JSON row had admin set to 1 get the accent background; all others get the
    /// card brush.
    /// </summary>
    public Brush Background => RequestCard.Res(IsTeam ? "SwAccSoftBrush" : "SwCardBrush");

    /// <summary>
    /// The viewer flags come from the caller, not from the JSON, so the same row renders
    /// differently for admins and anonymous viewers.
    /// </summary>
    public static RequestComment From(JsonElement e, bool viewerIsAdmin, bool viewerLoggedIn) => new()
    {
        Id = RequestsApi.Int(e, "id"),
        Author = RequestsApi.Str(e, "author"),
        Body = RequestsApi.Str(e, "body"),
        IsTeam = RequestsApi.Int(e, "admin") == 1,
        Hidden = RequestsApi.Int(e, "hidden") == 1,
        ViewerIsAdmin = viewerIsAdmin,
        IsMine = RequestsApi.Int(e, "mine") == 1,
        Login = RequestsApi.Str(e, "login"),
        Reports = RequestsApi.Int(e, "reports"),
        ViewerLoggedIn = viewerLoggedIn,
        Created = RequestsApi.Long(e, "created"),
        AuthorOg = RequestCard.BadgeFlag(e, "og"),
        AuthorPro = RequestCard.BadgeFlag(e, "pro"),
        AuthorVerified = RequestCard.BadgeFlag(e, "verified")
    };
}
