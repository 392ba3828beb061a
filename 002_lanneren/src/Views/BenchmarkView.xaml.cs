using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using lanneren.Services;
using lanneren.Services.Bench;

namespace lanneren.Views;

/// <summary>Бенч: карточки тестов, результат, таб «Ранг», таб «История»
/// и таб «Настройки». Установка и обновление бенча идут через BenchService.</summary>
public sealed partial class BenchmarkView : UserControl
{
    /// <summary>
    /// Arena runs use their own shorter set of durations; Value is in seconds and the middle entry
    /// is the standard length.
    /// </summary>
    static readonly (int Value, string Label)[] ArenaDurations = [(12, "короткий, 12 с"), (18, "обычный, 18 с"), (30, "длинный, 30 с")];
    /// <summary>
    /// Durations in seconds for single and stress tests: 15, 30 or 60.
    /// </summary>
    static readonly (int Value, string Label)[] Durations = [(15, "короткий, 15 с"), (30, "обычный, 30 с"), (60, "долгий, 60 с")];
    /// <summary>
    /// History filter ids; "all" comes first and stands for no filter.
    /// </summary>
    static readonly string[] HistoryCats = ["all", "cpu", "ram", "gpu", "disk", "net", "dpc", "arena", "apps"];
    /// <summary>
    /// Each row maps a category id to the board caption and the server suite name; suite names
    /// carry a version suffix, so a server-side version bump means editing this table.
    /// </summary>
    static readonly (string CatId, string Board, string Suite)[] RankBoards =
    [
        ("ram-hardware", "Ранг · RAM HT ИИ", "ram-hardware-ht-ai-v2"),
        ("cpu-hardware", "Ранг · CPU HT ИИ", "cpu-hardware-ht-ai-v2"),
        ("memory-core", "Ранг · Memory Core", "memory-core-v2"),
        ("memory-arena", "Ранг · Memory Arena", "memory-arena-v2"),
        ("cpu-arena", "Ранг · CPU Arena", "cpu-arena-v2"),
        ("gpu-arena", "Ранг · GPU Arena", "gpu-arena-v2"),
        ("gpu", "Ранг · GPU HT ИИ", "gpu-hardware-ht-ai-v2"),
        ("cpu", "Ранг · CPU Metal", "cpu-benchmark-v2"),
        ("ram", "Ранг · Memory Suite", "memory-suite-v2"),
    ];
    // первый набор из списка досок
    static string FirstSuite = "ram-hardware-ht-ai-v2";

    // таймеры дебаунса строк ввода: поиск вкладки «Ранг» и строка сравнения в «Настройках»
    DispatcherQueueTimer? _searchTimer, _prefTimer;
    // порядковый номер последнего запроса ранга: запоздавший ответ не перетирает новый
    int _rankReq;

    // вкладка «Настройки»: программная загрузка полей и признак действия пользователя
    bool _prefLoading, _prefTouched;

    // программная загрузка селекторов и признак ручного выбора набора
    bool _suiteSync, _suitePicked;

    /// <summary>
    /// Medal colours as RGB triples; six entries, so any index past the sixth has to wrap or clamp.
    /// </summary>
    static readonly Windows.UI.Color[] Medal =
        [Color(16, 185, 129), Color(77, 74, 255), Color(240, 184, 42), Color(111, 97, 198), Color(20, 184, 166), Color(137, 132, 237)];

    // подписи частей результата по ключам
    static readonly (string Key, string Label)[] RankParts =
        [("p", "производительных ядер"), ("phys", "физических ядер"), ("rt", "потоков"),
        ("single", "один поток"), ("rl", "load ×"), ("ms", "мс"), ("arena", "Миф. арена"),
        ("progress", "%"), ("hours", "ч HT ИИ®С А.Р.И.Н.А™"), ("ext", "ext15"),
        ("full_mops", "MOPS ядра f10"), ("k", "K ядро f6"), ("r", "Rijndael CBC"), ("l", "LIFO"),
        ("v", "volume"), ("v30", "±30%"), ("corr", "корр"), ("k2", "линейность"), ("btl", "пробелов"),
        ("match_pct", "CPU-15-LOAD() Gen6®"), ("matched", "благородность"), ("base", "база ×"), ("mt", "нагруз."),
        ("cmp", "сжатие"), ("shm", "Shmoo"), ("gc", "GC3D HT"),
        ("pair", "пар ECC"), ("dirty", "с ошибками"), ("actions", "действия ЕЭС"), ("auto", "С4 %")];

    /// <summary>
    /// Cancels a running package install; stays null when nothing is installing.
    /// </summary>
    CancellationTokenSource? _installCts;
    /// <summary>
    /// Installed package manifest, while _latest holds the one reported by the server; comparing
    /// the two decides whether an update is offered.
    /// </summary>
    BenchManifest? _manifest;
    BenchManifest? _latest;
    bool _chooseVersion, _verSync;

    bool _showUpdate;
    // синхронизация выбора в ActiveVersion — не сам себя переключает
    bool _activeSync;

    // идёт проверка обновлений
    bool _checking;

    // синхронизация выбора в ProUseSwitch — не сам себя переключает
    bool _proUseSync;

    /// <summary>
    /// Pulse animation kept in a field so it can be stopped later.
    /// </summary>
    Storyboard? _pulse;

    /// <summary>
    /// Parses a path-markup string into a Geometry at run time, the same conversion XAML applies to
    /// a Data attribute; it throws on malformed markup.
    /// </summary>
    static Geometry Geo(string data) => (Geometry)XamlBindingHelper.ConvertValue(typeof(Geometry), data);
}
