/*
 * Shared limits and UTC timestamps for a static partial class.
 */
namespace lanneren.Services;

internal static partial class FriendsCardBuilder
{
    private const int MaxGames       = 10;
    private const double MinSessionSec = 60.0;

    /// <summary>
    /// Both timestamps default to DateTime.MinValue until assigned.
    /// </summary>
    private static DateTime _lastSessionUtc;
    private static DateTime _lastUploadUtc;
}
