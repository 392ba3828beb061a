/*
 * Defines a read-only value pairing a state string with a game string, with value-based equality.
 */
namespace lanneren.Services {
    internal static partial class FriendsPresence {
        public readonly record struct Value(string State, string Game);
    }

    internal static class FriendsLocalCache {
    }

    internal static partial class NotificationFormat {
    }
}
