using System;
using System.Collections.Generic;
using System.Linq;

namespace lanneren.Engine.Management
{
    public static partial class ProSettingsProfileStore
    {
        /// <summary>Makes sure exactly one profile is the default: the first flagged or reserved-id one, else a new one.</summary>
        private static void EnsureDefaultInList(List<ProSettingsProfile> profiles)
        {
            var def = profiles.FirstOrDefault(p => p.IsDefault || p.Id == DefaultProfileId);
            if (def == null)
            {
                def = new ProSettingsProfile { Id = DefaultProfileId, Name = DefaultProfileName, IsDefault = true };
                profiles.Insert(0, def);
            }
            def.IsDefault = true;
            def.Id = DefaultProfileId;
            foreach (var p in profiles)
            {
                if (!ReferenceEquals(p, def) && (p.IsDefault || p.Id == DefaultProfileId))
                {
                    p.IsDefault = false;
                    if (p.Id == DefaultProfileId) p.Id = Guid.NewGuid().ToString("N");
                }
            }
        }

        /// <summary>
        /// Brings stored process lists to the current form (trimmed, no ".exe", no repeats) and
        /// gives a profile without settings an empty snapshot; true when anything changed.
        /// </summary>
        private static bool MigrateProfileLists(List<ProSettingsProfile> profiles)
        {
            bool changed = false;
            foreach (var p in profiles)
            {
                if (p.Settings == null) { p.Settings = new ProSettingsSnapshot(); changed = true; }
                var names = (p.ProcessNames ?? new List<string>())
                    .Select(NormalizeProcess)
                    .Where(n => n.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (p.ProcessNames == null || !names.SequenceEqual(p.ProcessNames, StringComparer.Ordinal))
                {
                    p.ProcessNames = names;
                    changed = true;
                }
            }
            return changed;
        }
    }
}
