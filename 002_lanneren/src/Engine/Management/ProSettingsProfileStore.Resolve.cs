namespace lanneren.Engine.Management
{
    public static partial class ProSettingsProfileStore
    {
        /// <summary>The profile a game process runs with: the first non-default profile that lists
        /// it (name compared without ".exe", case ignored), otherwise the default profile.</summary>
        public static ProSettingsProfile ResolveForProcess(string? process)
        {
            var name = NormalizeProcess(process);
            if (name.Length > 0)
                foreach (var p in GetAll())
                    if (!p.IsDefault && p.ProcessNames != null
                        && p.ProcessNames.Exists(n => NormalizeProcess(n).Equals(name, StringComparison.OrdinalIgnoreCase)))
                        return p;
            return GetDefault();
        }
    }
}
