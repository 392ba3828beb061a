/*
 * Turns a zone layout into absolute screen rectangles for one monitor's work area, and finds which
 * of those rectangles holds a point. A layout is either a list of fractional rectangles or a
 * weighted grid of rows and columns. Any fractional rectangle takes precedence over the grid.
 * Compute converts either form to pixel cells and then shrinks each one by the spacing, and ZoneAt
 * resolves overlapping cells to the smallest. Defaults builds the built-in layouts, all as
 * fractional rectangles, with names from a localisation lookup that falls back to English text.
 */
namespace lanneren.Services.Zones;

/// <summary>Obszar w absolutnych współrzędnych ekranu.</summary>
internal readonly record struct ZoneRect(int X, int Y, int W, int H)
{
    /// <summary>
    /// Right and Bottom are exclusive: X=100, W=50 gives Right=150, and Contains rejects px=150.
    /// </summary>
    public int Right => X + W;
    public int Bottom => Y + H;

    /// <summary>Czy punkt (bezwzględny) leży w prostokącie — granice lewa/górna wł., prawa/dolna wył.</summary>
    public bool Contains(int px, int py) => px >= X && px < Right && py >= Y && py < Bottom;
}

/// <summary>Strefa o współrzędnych frakcjonalnych (0..1) względem obszaru roboczego monitora.</summary>
internal sealed class ZoneFraction
{
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; }
    public double H { get; set; }
}

/// <summary>Układ stref — siatka (wiersze×kolumny wag) lub własne prostokąty. Per monitor.</summary>
internal sealed class ZoneLayout
{
    /// <summary>Domyślny układ poziomy.</summary>
    public static string DefaultId = "full";

    /// <summary>Domyślny układ dla monitora pionowego.</summary>
    public static string DefaultPortraitId = "rows3";

    /// <summary>
    /// A fresh layout gets a random 32-hex-digit id (format "N" has no hyphens); the built-in
    /// layouts replace it with fixed ids such as "full".
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";

    /// <summary>Wagi wierszy siatki (wysokość = proporcja do sumy).</summary>
    public List<double> Rows { get; set; } = new();

    /// <summary>Wagi kolumn siatki (szerokość = proporcja do sumy).</summary>
    public List<double> Columns { get; set; } = new();

    /// <summary>Własne prostokąty frakcjonalne; gdy niepuste, zastępują siatkę.</summary>
    public List<ZoneFraction> Custom { get; set; } = new();

    /// <summary>
    /// Whether the custom fraction rectangles should be used.
    /// Keyed off the fractions themselves, not <see cref="Rows"/>.
    /// </summary>
    public bool IsCustom => Custom.Count > 0;

    /// <summary>Ile stref ma ten układ.</summary>
    public int ZoneCount => IsCustom ? Custom.Count : Math.Max(1, Rows.Count) * Math.Max(1, Columns.Count);

    public System.Nullable<int> Spacing { get; set; }
    /// <summary>Per-układ skrót 1-9 wybierający ten układ (gdy włączone). Null = brak.</summary>
    public System.Nullable<int> Hotkey { get; set; }
    /// <summary>
    /// Returns one cell per zone in absolute coordinates, in Custom order or row by row for the
    /// grid. The spacing is clamped to 0..100 first.
    /// </summary>
    public List<ZoneRect> Compute(ZoneRect work, int spacing)
    {
        spacing = Math.Clamp(spacing, 0, 100);
        List<ZoneRect> cells = new();
        if (IsCustom)
        {
            foreach (ZoneFraction f in Custom)
            {
                // Each edge is clamped to 0..1 on its own, so a zone running past the work area is
                // cut off rather than shifted: X=0.8, W=0.5 on a 1000-wide area gives x=800 and
                // xr=1000.
                int x = work.X + (int)Math.Round(Math.Clamp(f.X, 0, 1) * work.W);
                int y = work.Y + (int)Math.Round(Math.Clamp(f.Y, 0, 1) * work.H);
                int xr = work.X + (int)Math.Round(Math.Clamp(f.X + f.W, 0, 1) * work.W);
                int yb = work.Y + (int)Math.Round(Math.Clamp(f.Y + f.H, 0, 1) * work.H);
                // A minimum size of 1 keeps zero-size or inverted fractions from producing empty
                // or negative rectangles.
                cells.Add(Inset(new ZoneRect(x, y, Math.Max(1, xr - x), Math.Max(1, yb - y)), work, spacing));
            }
        }
        else
        {
            // Each edge list has one entry more than its weights. Cells are added row-major, so
            // cell (r, c) sits at index r * columnCount + c.
            List<int> rows = Edges(Rows, work.Y, work.H), cols = Edges(Columns, work.X, work.W);
            for (int r = 0; r + 1 < rows.Count; r++)
                for (int c = 0; c + 1 < cols.Count; c++)
                    cells.Add(Inset(new ZoneRect(cols[c], rows[r], cols[c + 1] - cols[c],
                        rows[r + 1] - rows[r]), work, spacing));
        }
        return cells;
    }

    /// <summary>Indeks najmniejszej strefy zawierającej punkt; -1 gdy żadna go nie zawiera.</summary>
    public static int ZoneAt(System.Collections.Generic.IReadOnlyList<ZoneRect> zones, int x, int y)
    {
        // A strict less-than keeps the earliest zone among equal areas. The area uses long so that
        // W*H cannot overflow int.
        int best = -1;
        long bestArea = long.MaxValue;
        for (int i = 0; i < zones.Count; i++)
            if (zones[i].Contains(x, y))
            {
                long area = (long)zones[i].W * zones[i].H;
                if (area < bestArea) { best = i; bestArea = area; }
            }
        return best;
    }

    /// <summary>Krawędzie wierszy/kolumn z listy wag (proporcjonalnie do sumy; puste → 1 strefa).</summary>
    private static List<int> Edges(List<double> parts, int start, int length)
    {
        // Zero and negative weights are dropped. If nothing remains, a single weight of 1 yields
        // one span over the whole length.
        List<double> p = parts.Where(v => v > 0).ToList();
        if (p.Count == 0) p.Add(1);
        double total = p.Sum();
        List<int> e = new() { start };
        double acc = 0;
        for (int i = 0; i < p.Count - 1; i++)
        {
            acc += p[i];
            // Weights [1, 2, 1] with start 0 and length 1000 give total 4 and edges 0, 250, 750,
            // 1000.
            e.Add(start + (int)Math.Round(length * acc / total));
        }

        // The last edge is set exactly rather than computed, so rounding can never leave a gap or
        // overshoot at the far side.
        e.Add(start + length);
        return e;
    }

    /// <summary>Pełny odstęp przy krawędziach obszaru i połowa odstępu przy krawędziach wewnętrznych.</summary>
    private static ZoneRect Inset(ZoneRect z, ZoneRect work, int spacing)
    {
        // Edges flush with the work area get the full spacing and inner edges get half. With
        // spacing 10, neighbours leave 5+5=10 between them. Odd values round down: 7 gives 3+3=6.
        // Flushness is exact equality after rounding.
        int p = z.X == work.X ? spacing : spacing / 2;
        int t = z.Y == work.Y ? spacing : spacing / 2;
        int r = z.Right == work.Right ? spacing : spacing / 2;
        int b = z.Bottom == work.Bottom ? spacing : spacing / 2;
        // A spacing larger than the cell would make the size negative, so it is clamped to 1.
        int w = Math.Max(1, z.W - p - r);
        int h = Math.Max(1, z.H - t - b);
        return new ZoneRect(z.X + p, z.Y + t, w, h);
    }

    /// <summary>Układy domyślne; skróty 1-9.</summary>
    public static List<ZoneLayout> Defaults()
    {
        List<ZoneLayout> list = new();

        // Hotkeys 1 to 9 follow list order, and rows3, which DefaultPortraitId names, gets 0
        // instead.
        list.Add(Fr("full", N("zones_l_full", "Full screen"), 1, (0, 0, 1, 1)));
        list.Add(Fr("cols2", N("zones_l_cols2", "2 columns"), 2,
            (0, 0, 0.5, 1), (0.5, 0, 0.5, 1)));
        list.Add(Fr("rows2", N("zones_l_rows2", "2 rows"), 3,
            (0, 0, 1, 0.5), (0, 0.5, 1, 0.5)));
        list.Add(Fr("cols3", N("zones_l_cols3", "3 columns"), 4,
            (0, 0, 0.3333, 1), (0.3333, 0, 0.3333, 1), (0.6666, 0, 0.3334, 1)));
        list.Add(Fr("main60", N("zones_l_main60", "Left 60% + 2 on the right"), 5,
            (0.00, 0.00, 0.615, 1.00), (0.615, 0.00, 0.385, 0.50), (0.615, 0.50, 0.385, 0.50)));
        list.Add(Fr("grid4", N("zones_l_grid4", "2 × 2 grid"), 6,
            (0.0, 0.0, 0.5, 0.5), (0.0, 0.5, 0.5, 0.5), (0.5, 0.0, 0.5, 0.5), (0.5, 0.5, 0.5, 0.5)));
        list.Add(Fr("left2", N("zones_l_left2", "2 on the left + right 60%"), 7,
            (0.00, 0.00, 0.4126, 0.50), (0.00, 0.50, 0.4126, 0.50), (0.4126, 0.00, 0.5874, 1.00)));
        list.Add(Fr("main43", N("zones_l_main43", "Left 43% + 2 on the right"), 8,
            (0.00, 0.00, 0.4275, 1.00), (0.4275, 0.00, 0.5725, 0.50), (0.4275, 0.50, 0.5725, 0.50)));
        list.Add(Fr("right2", N("zones_l_right2", "2 on the left + right 68%"), 9,
            (0.0000, 0.0000, 0.3246, 0.6027), (0.3246, 0.0000, 0.6754, 1.0000), (0.0000, 0.6027, 0.3246, 0.3973)));
        list.Add(Fr("rows3", N("zones_l_rows3", "3 rows (portrait)"), 0,
            (0.0000, 0.0000, 1.00, 0.3253), (0.00, 0.3253, 1.00, 0.3434), (0.00, 0.6687, 1.00, 0.3313)));

        return list;
    }

    /// <summary>
    /// Only Custom is filled and Rows and Columns stay empty, so every built-in layout has IsCustom
    /// set.
    /// </summary>
    private static ZoneLayout Fr(string id, string name, int hotkey,
        params (double X, double Y, double W, double H)[] zones) => new()
    {
        Id = id,
        Name = name,
        Hotkey = hotkey,
        Custom = zones.Select(z => new ZoneFraction { X = z.X, Y = z.Y, W = z.W, H = z.H }).ToList()
    };

    /// <summary>
    /// Any exception from the lookup falls back to the given English name, so Defaults still
    /// succeeds when localisation is unavailable.
    /// </summary>
    private static string N(string key, string fallback)
    {
        try { return Core.LangExtension.Get(key, fallback); }
        catch { return fallback; }
    }
}
