/*
 * Parses and formats the comma-separated setting that picks which temp folders are targeted, and
 * maps each id to its folder path. Parse turns raw text into a set of known lowercase ids, Join
 * turns a set back into setting text, and Folder resolves one id to a path.
 */
namespace lanneren.Engine.Management;

public static class BasicTempTargets
{

    public static string SettingKey = "basicTempTargets";

    public static string DefaultValue = "user,windows";

    private static string NoneValue = "none";

    public static readonly string[] All = { "user", "windows" };

    public static HashSet<string> Parse(string raw)
    {
        var recognized = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Null or blank input yields both ids, while input such as " User , ,bogus" yields only
        // {"user"}.
        foreach (var token in (string.IsNullOrWhiteSpace(raw) ? "user,windows" : raw)
                     .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Unknown tokens are dropped; matching ignores case and stores the lowercase id.
            if (All.Contains(token, StringComparer.OrdinalIgnoreCase)) recognized.Add(token.ToLowerInvariant());
        }
        return recognized;
    }

    public static string Join(IEnumerable<string> ids)
    {
        // Output follows the order of All, not the input order, so {"Windows","user"} becomes
        // "user,windows".
        var joined = string.Join(",", All.Where(a => ids.Contains(a, StringComparer.OrdinalIgnoreCase)));
        // Parse drops "none" as unknown, so it reads back as an empty set rather than the
        // defaults.
        return joined.Length == 0 ? "none" : joined;
    }

    /// <summary>
    /// Matching is case-sensitive, and any id other than "user" maps to SystemRoot\Temp, with
    /// C:\Windows used when SystemRoot is unset.
    /// </summary>
    public static string Folder(string id) => id switch
    {
        "user" => Path.GetTempPath(),
        _ => Path.Combine(Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows", "Temp")
    };
}
