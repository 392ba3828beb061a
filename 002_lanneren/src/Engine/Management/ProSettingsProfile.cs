/*
 * Holds a settings profile with an id, a name, a default flag, a list of process names and a
 * settings snapshot.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace lanneren.Engine.Management
{
    public sealed partial class ProSettingsProfile
    {
        public static string DefaultId = "default";
        
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public bool IsDefault { get; set; }
        /// <summary>
        /// Starts empty rather than null, as do Id, Name and Settings.
        /// </summary>
        public List<string> ProcessNames { get; set; } = new();
        public ProSettingsSnapshot Settings { get; set; } = new();
    }
}
