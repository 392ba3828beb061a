namespace lanneren.Engine.Management
{
    /// <summary>
    /// Where the game catalog cache lives. The first commit hid these names; these are the
    /// program's own encrypted names, not the hidden ones.
    /// </summary>
    internal static class EngineManagementRemoteAccount
    {
        internal static readonly string ENGMGMT_SHARD_FOLDER = "cache";
        internal static readonly string ENGMGMT_SHARD_TITLE = Encryption.Encrypt("games.lite");
    }
}
