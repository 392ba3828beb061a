namespace lanneren.Engine;

public sealed partial class McLoaderIds
{
    /// <summary>A loader id is present when it is not blank and not a "null"/"none"/"0" placeholder.</summary>
    private static bool IsValidId(string? id)
    {
        string t = (id ?? "").Trim();
        return t.Length > 0
               && !t.Equals("null", System.StringComparison.OrdinalIgnoreCase)
               && !t.Equals("none", System.StringComparison.OrdinalIgnoreCase)
               && t != "0";
    }
}
