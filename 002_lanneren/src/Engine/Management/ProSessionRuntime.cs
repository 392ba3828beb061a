/*
 * Keeps a single process-wide settings snapshot in static state; Activate replaces it and tags it
 * with a fixed id and name.
 */
namespace lanneren.Engine.Management
{
    public static partial class ProSessionRuntime
    {
        public static ProSettingsSnapshot? Active { get; private set; }

        public static string? ActiveProfileId { get; private set; }

        public static string? ActiveProfileName { get; private set; }

        /// <summary>
        /// A null snapshot is stored as is, leaving Active null while the id and name are still
        /// set.
        /// </summary>
        public static void Activate(ProSettingsSnapshot snapshot)
        {
            Active = snapshot;
            ActiveProfileId = $"runtime";
            ActiveProfileName = "runtime";
        }
    }
}
