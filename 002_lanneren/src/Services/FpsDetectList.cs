/*
 * Keeps a user-maintained set of process names that FPS detection should treat as games, and
 * offers visible windows as candidates to add. The set is loaded lazily from FpsSessionVault on
 * first use once the vault is initialized. Every change writes the full new list to the vault
 * first, then swaps in a freshly normalized set, clears FpsGameProbe's known names and raises
 * Changed. All input goes through Normalize, so quoted paths and bare names compare equal,
 * ignoring case.
 */
using System.Runtime.InteropServices;
using System.Text;
using lanneren.Engine;
using lanneren.Engine.Management;

namespace lanneren.Services;

/// <summary>
/// Area is width times height in pixels of the chosen window, used to keep the largest window per
/// process.
/// </summary>
internal readonly record struct FpsDetectChoice(string Name, string Title, long Area);

/// <summary>
/// User-added FPS detection names: processes that run but are not recognised as a game. Capped at
/// <see cref="MaxNames"/>. Process-shaped names only.
/// </summary>
internal static class FpsDetectList
{
    public const int MaxNames = 48;

    /// <summary>
    /// Becomes true once Ensure loads; until the vault is initialized the set stays empty, so Has
    /// returns false and Names returns nothing.
    /// </summary>
    private static bool _loaded;
    private static HashSet<string> _set = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Raised after an add or remove, but not after the initial load.
    /// </summary>
    public static event Action Changed;

    public static bool Has(string name)
    {
        Ensure();
        string norm = Normalize(name);
        return norm.Length > 0 && _set.Contains(norm);
    }

    public static IReadOnlyList<string> Names()
    {
        Ensure();
        // The returned list is a sorted copy, unaffected by later swaps of _set.
        var list = _set.ToList();
        list.Sort(StringComparer.OrdinalIgnoreCase);
        return list;
    }

    /// <summary>True only on a genuine add. Rejects junk, self, and the hard-excluded system names.</summary>
    public static bool TryAdd(string raw, out string reason)
    {
        Ensure();
        string norm = Normalize(raw);
        if (norm.Length == 0)
        {
            reason = "empty";
            return false;
        }

        // After normalization, more than 64 characters or any character outside ASCII letters,
        // digits, '.', '_' and '-' is rejected.
        if (norm.Length > 64 || norm.Any(c => !IsNameChar(c)))
        {
            reason = "bad";
            return false;
        }

        if (norm.Equals("lanneren", StringComparison.OrdinalIgnoreCase)
            || ProHardExcludes.IsLocked(norm)
            || ProHardExcludes.IsEssential(norm))
        {
            reason = "blocked";
            return false;
        }

        if (_set.Contains(norm))
        {
            reason = "dup";
            return false;
        }

        if (_set.Count >= MaxNames)
        {
            reason = "full";
            return false;
        }

        // Builds a new list instead of mutating _set; the vault is written before the in-memory
        // set is replaced.
        var next = new List<string>(_set) { norm };
        FpsSessionVault.SetDetect(next);
        Publish(next);
        reason = "";
        return true;
    }

    public static void Remove(string name)
    {
        Ensure();
        string norm = Normalize(name);
        if (norm.Length == 0 || !_set.Contains(norm)) return;
        var next = _set.Where(x => !x.Equals(norm, StringComparison.OrdinalIgnoreCase)).ToList();
        FpsSessionVault.SetDetect(next);
        Publish(next);
    }

    /// <summary>
    /// Visible windows and the process that owns each, one row per process, sorted by title. Windows with no
    /// owner (empty name) or without decent area are dropped.
    /// </summary>
    public static List<FpsDetectChoice> WindowChoices()
    {
        var best = new Dictionary<string, FpsDetectChoice>(StringComparer.OrdinalIgnoreCase);
        // The callback returns true to continue enumerating, so a rejected window only skips
        // itself.
        EnumWindows((IntPtr hwnd, IntPtr _) =>
        {
            if (!IsWindowVisible(hwnd) || IsIconic(hwnd)) return true;
            if (GetWindowRect(hwnd, out var r))
            {
                int w = r.Right - r.Left;
                int h = r.Bottom - r.Top;
                // If GetWindowRect fails, this size filter is skipped and the area below ends up
                // 0.
                if (w < 160 || h < 80) return true;
            }

            // A zero thread id means the window lookup failed; pids 4 and below are skipped as
            // well.
            if (GetWindowThreadProcessId(hwnd, out uint pid) == 0 || pid <= 4) return true;
            string name = FpsGameProbe.TrySnapshotExeName((int)pid);
            name = Normalize(name);
            if (name.Length == 0
                || name.Equals("lanneren", StringComparison.OrdinalIgnoreCase)
                || ProHardExcludes.IsLocked(name)
                || ProHardExcludes.IsEssential(name)) return true;

            string title = WindowTitle(hwnd);
            long area = 0;
            if (GetWindowRect(hwnd, out var r2))
                area = (long)Math.Max(0, r2.Right - r2.Left) * Math.Max(0, r2.Bottom - r2.Top);

            // One row per owner, biggest window wins.
            if (best.TryGetValue(name, out var have) && have.Area >= area) return true;
            best[name] = new FpsDetectChoice(name, title, area);
            return true;
        }, IntPtr.Zero);

        var list = best.Values.ToList();
        list.Sort((a, b) => string.Compare(
            string.IsNullOrWhiteSpace(a.Title) ? a.Name : a.Title,
            string.IsNullOrWhiteSpace(b.Title) ? b.Name : b.Title,
            StringComparison.CurrentCultureIgnoreCase));
        // The cap is applied after sorting, so the first 60 rows by title remain.
        if (list.Count > 60) list.RemoveRange(60, list.Count - 60);
        return list;
    }

    private static void Ensure()
    {
        if (_loaded || !FpsSessionVault.IsInitialized) return;
        _loaded = true;
        Publish(FpsSessionVault.GetDetect(), notify: false);
    }

    private static void Publish(IEnumerable<string> names, bool notify = true)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string n in names)
        {
            string norm = Normalize(n);
            if (norm.Length > 0) set.Add(norm);
        }

        // Replaces the reference rather than clearing the old set.
        _set = set;
        FpsGameProbe.ForgetKnown(); // pick up the new name on the next poll
        if (notify) Changed?.Invoke();
    }

    internal static string Normalize(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        // Example: "\"C:\\Games\\Foo.exe\"" becomes Foo.exe before the final normalization; a
        // trailing slash leaves the string whole.
        string s = raw.Trim().Trim('"');
        int slash = Math.Max(s.LastIndexOf('\\'), s.LastIndexOf('/'));
        if (slash >= 0 && slash < s.Length - 1) s = s[(slash + 1)..];
        return ProcessSkipLists.NormalizeName(s);
    }

    private static bool IsNameChar(char c)
    {
        return char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '-';
    }

    private delegate bool EnumProc(IntPtr hwnd, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumProc lpEnumFunc, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hwnd, out Rect lpRect);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hwnd, StringBuilder lpString, int nMaxCount);

    private static string WindowTitle(IntPtr hwnd)
    {
        // Titles longer than the 260-character buffer are truncated.
        var sb = new StringBuilder(260);
        GetWindowText(hwnd, sb, sb.Capacity);
        return sb.ToString().Trim();
    }
}
