using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace lanneren.Services;

internal static partial class FriendsApi
{
    /// <summary>Language the server answers in: "pl" for a Polish UI, else "en".</summary>
    public static string Lang() => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "pl" ? "pl" : "en";

    /// <summary>An action about one friend (their public id in "pid").</summary>
    public static Task<FriendsResult> ByPid(string action, string pid, Dictionary<string, string> fields = null)
    {
        fields ??= new Dictionary<string, string>();
        fields["pid"] = pid ?? "";
        return CallAsync(action, fields);
    }
}
