using System.Collections.Generic;

namespace lanneren.Engine.Management
{
    public sealed partial class ProSettingsProfile
    {
        /// <summary>A deep copy: its lists and snapshot can change without touching this one.</summary>
        public ProSettingsProfile Clone() => new ProSettingsProfile
        {
            Id = Id,
            Name = Name,
            IsDefault = IsDefault,
            ProcessNames = new List<string>(ProcessNames ?? new List<string>()),
            Settings = (Settings ?? new ProSettingsSnapshot()).Clone()
        };
    }
}
