namespace lanneren.Services;

// The key naming of friends' shared settings ("section.group.Name"): the catalog titles a key it
// does not list by its last segment.
internal static partial class FriendsDiff
{
    /// <summary>The part after the last '.', or the whole key when it has none.</summary>
    public static string ShortName(string key)
    {
        key ??= "";
        return key.Substring(key.LastIndexOf('.') + 1);
    }
}
