using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;

namespace lanneren.Engine.Management
{
    public static partial class ProSettingsProfileStore
    {
        /// <summary>
        /// Fixed id that marks the default profile; EnsureDefault and Upsert treat a profile as the
        /// default if it has this id or is flagged IsDefault.
        /// </summary>
        private const string DefaultProfileId = "default";
        private const string DefaultProfileName = "Default";

        /// <summary>Возвращает все профили из хранилища.</summary>
        public static IReadOnlyList<ProSettingsProfile> GetAll()
        {
            // The default profile is created and stored before reading, so the result always
            // includes it. Each entry is cloned, so editing a returned profile changes nothing
            // until it is passed to Upsert or SaveAll.
            EnsureDefault();
            return ProDataVault.GetSettingsProfiles()
                .Select(profile => profile.Clone())
                .ToList();
        }

        /// <summary>Находит профиль по идентификатору.</summary>
        public static ProSettingsProfile? FindById(string id)
        {
            // A blank or null id resolves to the default profile rather than null. An unknown id
            // returns null.
            if (string.IsNullOrWhiteSpace(id))
                return GetDefault();

            return GetAll()
                .FirstOrDefault(profile => string.Equals(profile.Id, id, StringComparison.Ordinal));
        }

        /// <summary>Возвращает профиль по умолчанию.</summary>
        public static ProSettingsProfile GetDefault()
        {
            EnsureDefault();
            // Matches either the IsDefault flag or the default id, so a profile with only one of
            // them still counts.
            return GetAll()
                .First(profile => profile.IsDefault || profile.Id == DefaultProfileId);
        }

        /// <summary>Возвращает идентификатор активного профиля для редактирования.</summary>
        public static string GetActiveEditProfileId()
        {
            EnsureDefault();
            var activeProfileId = ProDataVault.GetActiveEditProfileId();
            if (string.IsNullOrWhiteSpace(activeProfileId))
                return DefaultProfileId;

            // A stored id that no longer matches a profile, for example after Delete, falls back
            // to "default" instead of pointing at nothing.
            return FindById(activeProfileId)?.Id ?? DefaultProfileId;
        }

        /// <summary>Сохраняет идентификатор активного профиля для редактирования.</summary>
        public static void SetActiveEditProfileId(string? profileId)
        {
            EnsureDefault();
            // A null id goes through FindById's blank-id branch and resolves to the default
            // profile. An unknown id yields null and is stored as "default".
            var profile = FindById(profileId!);
            ProDataVault.SetActiveEditProfileId(profile?.Id ?? DefaultProfileId);
        }

        /// <summary>Создаёт или обновляет профиль в хранилище.</summary>
        public static void Upsert(ProSettingsProfile profile)
        {
            if (profile is null)
                return;

            var profiles = GetAll().ToList();
            // Profiles are matched by exact, case-sensitive id: "Game" and "game" are different
            // profiles.
            var index = profiles.FindIndex(item => string.Equals(item.Id, profile.Id, StringComparison.Ordinal));

            ProSettingsProfile storedProfile;
            if (index >= 0)
            {
                storedProfile = profile.Clone();
                profiles[index] = storedProfile;
            }
            else
            {
                storedProfile = profile.Clone();
                profiles.Add(storedProfile);
            }

            // A profile that is flagged default or uses the default id gets both the flag and the
            // id, so either marker alone becomes a full default profile.
            if (storedProfile.IsDefault || storedProfile.Id == DefaultProfileId)
            {
                storedProfile.IsDefault = true;
                storedProfile.Id = DefaultProfileId;
            }

            SaveAll(profiles);
        }

        /// <summary>Сохраняет переданный набор профилей.</summary>
        public static void SaveAll(IEnumerable<ProSettingsProfile> profiles)
        {
            // A null sequence is treated as empty. Profiles are cloned so later changes to the
            // caller's objects do not reach the vault.
            var normalizedProfiles = (profiles ?? Enumerable.Empty<ProSettingsProfile>())
                .Select(profile => profile.Clone())
                .ToList();
            EnsureDefaultInList(normalizedProfiles);
            ProDataVault.SetSettingsProfiles(normalizedProfiles);
        }

        /// <summary>Удаляет профиль по идентификатору, если удаление разрешено.</summary>
        public static bool Delete(string id)
        {
            // The default profile cannot be deleted, and a blank id is rejected.
            if (string.IsNullOrWhiteSpace(id) || string.Equals(id, DefaultProfileId, StringComparison.Ordinal))
                return false;

            var profiles = GetAll()
                .Where(profile => !string.Equals(profile.Id, id, StringComparison.Ordinal))
                .ToList();
            SaveAll(profiles);
            // Returns true even when no profile had this id, because the remaining list is saved
            // either way.
            return true;
        }

        /// <summary>Записывает текущие настройки приложения в профиль по умолчанию.</summary>
        public static void CaptureDefaultFromApp(App currentApp)
        {
            var profile = GetDefault();
            // Only the settings are replaced; the stored process names stay as they are.
            profile.Settings = ProSettingsSnapshot.CaptureFromApp(currentApp);
            profile.IsDefault = true;
            profile.Id = DefaultProfileId;
            if (string.IsNullOrWhiteSpace(profile.Name))
                profile.Name = DefaultProfileName;

            Upsert(profile);
        }

        /// <summary>Убеждается, что профиль по умолчанию существует.</summary>
        private static void EnsureDefault()
        {
            // A null result from the vault is treated as an empty list.
            var profiles = ProDataVault.GetSettingsProfiles() ?? new List<ProSettingsProfile>();
            var changed = false;

            if (!profiles.Any(profile => profile.IsDefault || profile.Id == DefaultProfileId))
            {
                // A missing default profile is seeded from the running application's current
                // settings and placed at index 0.
                var currentApp = Application.Current as App;
                profiles.Insert(0, new ProSettingsProfile
                {
                    Id = DefaultProfileId,
                    Name = DefaultProfileName,
                    IsDefault = true,
                    ProcessNames = new List<string>(),
                    Settings = ProSettingsSnapshot.CaptureFromApp(currentApp!)
                });
                changed = true;
            }

            if (MigrateProfileLists(profiles))
                changed = true;

            // The vault is written only when a default was added or the migration step reports a
            // change, so ordinary reads do not write.
            if (changed)
                ProDataVault.SetSettingsProfiles(profiles);
        }

        /// <summary>Нормализует имя процесса.</summary>
        public static string NormalizeProcess(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var normalized = value.Trim();
            // Trims the value and removes one trailing ".exe", ignoring case. For example, "
            // Game.EXE " becomes "Game", while "tool.exe.exe" becomes "tool.exe".
            return normalized.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? normalized.Substring(0, normalized.Length - 4)
                : normalized;
        }
    }
}
