using System;

namespace lanneren.Engine.Management
{
    public static partial class ProSettingsProfileStore
    {
        public static string DefaultId => DefaultProfileId;

        /// <summary>Stores a new custom profile with a copy of <paramref name="settings"/> and returns it.</summary>
        public static ProSettingsProfile CreateCustom(string name, ProSettingsSnapshot settings)
        {
            var profile = new ProSettingsProfile
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = string.IsNullOrWhiteSpace(name) ? DefaultProfileName : name.Trim(),
                IsDefault = false,
                Settings = (settings ?? new ProSettingsSnapshot()).Clone()
            };
            Upsert(profile);
            return profile;
        }
    }
}
